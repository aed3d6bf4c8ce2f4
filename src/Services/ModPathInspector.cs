/*
 * Decides whether a path holds installed mod content. ResolveExistingPath returns the first
 * candidate that passes IsUsableInstalledPath. That check accepts any existing file, or a
 * directory where it or one of its first four subfolders has a mod signature, or which holds a
 * .pbo file anywhere beneath.
 */
using System.Linq;

namespace FenriTra.App.Services;

internal static class ModPathInspector
{
    /// <summary>
    /// Returns null when no candidate qualifies, including an empty argument list.
    /// </summary>
    public static string? ResolveExistingPath(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (IsUsableInstalledPath(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public static bool IsUsableInstalledPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (System.IO.File.Exists(path))
        {
            return true;
        }

        if (!System.IO.Directory.Exists(path))
        {
            return false;
        }

        try
        {
            if (HasDayZModSignature(path))
            {
                return true;
            }

            // Only the first four subdirectories in enumeration order are probed, and that order
            // is not sorted.
            foreach (var childDirectory in System.IO.Directory.EnumerateDirectories(path).Take(4))
            {
                if (HasDayZModSignature(childDirectory))
                {
                    return true;
                }
            }

            // Recursive last-resort scan that stops at the first .pbo found.
            return System.IO.Directory.EnumerateFiles(path, "*.pbo", System.IO.SearchOption.AllDirectories).Take(1).Any();
        }
        catch
        {
            try
            {
                // If enumeration throws, for example on a denied subfolder, any non-empty
                // directory is accepted.
                return System.IO.Directory.EnumerateFileSystemEntries(path).Any();
            }
            catch
            {
                return false;
            }
        }
    }

    private static bool HasDayZModSignature(string directory)
    {
        if (!System.IO.Directory.Exists(directory))
        {
            return false;
        }

        // A signature is a mod.cpp or meta.cpp file, an addons folder with a .pbo, or a keys
        // folder with a .bikey, checked in that order.
        if (System.IO.File.Exists(System.IO.Path.Combine(directory, "mod.cpp"))
            || System.IO.File.Exists(System.IO.Path.Combine(directory, "meta.cpp")))
        {
            return true;
        }

        var addons = System.IO.Path.Combine(directory, "addons");
        if (System.IO.Directory.Exists(addons)
            && System.IO.Directory.EnumerateFiles(addons, "*.pbo", System.IO.SearchOption.TopDirectoryOnly).Take(1).Any())
        {
            return true;
        }

        var keys = System.IO.Path.Combine(directory, "keys");
        return System.IO.Directory.Exists(keys)
            && System.IO.Directory.EnumerateFiles(keys, "*.bikey", System.IO.SearchOption.TopDirectoryOnly).Take(1).Any();
    }
}
