/*
 * Resolves configured path strings to absolute paths, anchoring relative ones at a caller-given
 * base directory, and trims path strings, turning blank ones into empty.
 */
using System.IO;

namespace FenriTra.App.Infrastructure;

public static class LauncherPathHelper
{
    public static string ResolvePath(string? value, string baseDirectory)
    {
        // Null, empty or whitespace-only input yields an empty string, not the base directory.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var candidate = value;
        if (!Path.IsPathRooted(candidate))
        {
            // Keep relative settings deterministic regardless of the process working directory.
            candidate = Path.Combine(baseDirectory, candidate);
        }

        // GetFullPath also collapses dot segments, so base C:\App with "..\data" gives C:\data.
        return Path.GetFullPath(candidate);
    }

    public static string NormalizeForJson(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
