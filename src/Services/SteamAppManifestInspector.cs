/*
 * Decides whether the locally installed DayZ is ready to launch by finding its Steam app manifest
 * and reading a few values from it. CheckDayZ gets a path from ResolveDayZManifestPath, which
 * tries candidate steamapps folders derived from the settings in a fixed order and takes the first
 * one that holds the manifest. The manifest is then read line by line into a flat key/value map,
 * and its install state and download counters decide readiness. A missing manifest counts as
 * ready, so the check only blocks launch when a manifest exists and reports an incomplete install.
 */
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public static class SteamAppManifestInspector
{
    public const string DayZAppId = "221100";
    /// <summary>
    /// Compared for exact equality, so a StateFlags value with any other bit set alongside this one
    /// counts as not ready.
    /// </summary>
    private const ulong FullyInstalledState = 0b0100;

    public static SteamAppManifestStatus CheckDayZ(AppSettings settings)
    {
        var manifestPath = ResolveDayZManifestPath(settings);
        // Without a manifest the check cannot judge, so it reports ready and asks for no Steam
        // action instead of blocking launch.
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
        {
            return new SteamAppManifestStatus(
                ManifestFound: false,
                IsReady: true,
                RequiresSteamAction: false,
                ManifestPath: string.Empty,
                BuildId: string.Empty,
                StateFlags: null,
                BytesDownloaded: null,
                BytesToDownload: null,
                Message: "DayZ Steam manifest was not found; version check was skipped.");
        }

        var values = ReadQuotedValues(manifestPath);
        var buildId = values.TryGetValue("buildid", out var rawBuildId) ? rawBuildId : string.Empty;
        // A missing or non-numeric StateFlags stays null, and the readiness test accepts null.
        var stateFlags = values.TryGetValue("StateFlags", out var rawStateFlags) && ulong.TryParse(rawStateFlags, out var parsedStateFlags)
            ? parsedStateFlags
            : (ulong?)null;
        var bytesDownloaded = ReadLong(values, "BytesDownloaded");
        var bytesToDownload = ReadLong(values, "BytesToDownload");
        // Missing counters read as zero, so a download is partial only when a positive target
        // exists and was not reached: 400 of 1000 bytes is partial, while a missing
        // BytesToDownload never is.
        var partialDownload = bytesToDownload.GetValueOrDefault() > 0 && bytesDownloaded.GetValueOrDefault() < bytesToDownload.GetValueOrDefault();
        var ready = (!stateFlags.HasValue || stateFlags.Value == FullyInstalledState) && !partialDownload;
        var message = ready
            ? string.IsNullOrWhiteSpace(buildId)
                ? "DayZ Steam manifest is ready."
                : $"DayZ Steam build {buildId} is ready."
            : string.IsNullOrWhiteSpace(buildId)
                ? "DayZ appears to need a Steam update before launch."
                : $"DayZ Steam build {buildId} is not ready; Steam update is required.";

        return new SteamAppManifestStatus(
            ManifestFound: true,
            IsReady: ready,
            RequiresSteamAction: !ready,
            ManifestPath: manifestPath,
            BuildId: buildId,
            StateFlags: stateFlags,
            BytesDownloaded: bytesDownloaded,
            BytesToDownload: bytesToDownload,
            Message: message);
    }

    private static string ResolveDayZManifestPath(AppSettings settings)
    {
        // Candidates are produced lazily, so the directory and file checks stop at the first
        // folder that contains the manifest.
        foreach (var steamAppsPath in ResolveSteamAppsCandidates(settings))
        {
            var manifestPath = Path.Combine(steamAppsPath, $"appmanifest_{DayZAppId}.acf");
            if (File.Exists(manifestPath))
            {
                return manifestPath;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Candidate order is the install folder, then the executable's folder, then the workshop
    /// content folder, then the Steam path; the first existing match wins in
    /// ResolveDayZManifestPath.
    /// </summary>
    private static IEnumerable<string> ResolveSteamAppsCandidates(AppSettings settings)
    {
        var candidates = new List<string>();
        AddSteamAppsFromDayZPath(candidates, settings.DayZInstallPath);
        AddSteamAppsFromDayZPath(candidates, string.IsNullOrWhiteSpace(settings.DayZExecutablePath)
            ? string.Empty
            : Path.GetDirectoryName(settings.DayZExecutablePath) ?? string.Empty);

        if (!string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath))
        {
            try
            {
                var workshopContent = new DirectoryInfo(settings.SteamWorkshopContentPath);
                // Workshop content sits three levels below steamapps, so for
                // steamapps\workshop\content\221100 this climbs back up to steamapps.
                var steamAppsPath = workshopContent.Parent?.Parent?.Parent;
                if (steamAppsPath is not null)
                {
                    candidates.Add(steamAppsPath.FullName);
                }
            }
            catch
            {
            }
        }

        if (!string.IsNullOrWhiteSpace(settings.SteamPath))
        {
            try
            {
                // SteamPath is taken as a file inside the Steam folder; that folder plus
                // "steamapps" becomes the candidate.
                var steamDirectory = Path.GetDirectoryName(settings.SteamPath);
                if (!string.IsNullOrWhiteSpace(steamDirectory))
                {
                    candidates.Add(Path.Combine(steamDirectory, "steamapps"));
                }
            }
            catch
            {
            }
        }

        // Paths are made absolute before de-duplication so equivalent spellings collapse
        // case-insensitively, and folders that do not exist are dropped.
        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists);
    }

    private static void AddSteamAppsFromDayZPath(ICollection<string> candidates, string dayZPath)
    {
        if (string.IsNullOrWhiteSpace(dayZPath))
        {
            return;
        }

        // Invalid path text makes DirectoryInfo throw; any exception simply leaves this candidate
        // out.
        try
        {
            var directory = new DirectoryInfo(dayZPath);
            if (!directory.Exists)
            {
                return;
            }

            // A game folder sits at steamapps\common\<game>, so two levels up gives steamapps.
            var steamApps = directory.Parent?.Parent;
            if (steamApps is not null)
            {
                candidates.Add(steamApps.FullName);
            }
        }
        catch
        {
        }
    }

    private static Dictionary<string, string> ReadQuotedValues(string manifestPath)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadLines(manifestPath))
        {
            // For a line with a tab, "buildid", two tabs and "123", splitting on quotes and
            // dropping blank trimmed pieces leaves buildid and 123; brace lines give a single
            // piece and are ignored.
            var parts = line.Split('"', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length >= 2)
            {
                // TryAdd keeps the first occurrence, so a key repeated later in a nested section
                // does not overwrite an earlier value.
                values.TryAdd(parts[0], parts[1]);
            }
        }

        return values;
    }

    /// <summary>
    /// Null when the key is absent or its text is not a valid long.
    /// </summary>
    private static long? ReadLong(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var rawValue) && long.TryParse(rawValue, out var value)
            ? value
            : null;
    }
}

/// <summary>
/// Result of CheckDayZ; RequiresSteamAction is always the opposite of IsReady, and the nullable
/// values stay null when the manifest lacks them or they do not parse.
/// </summary>
public sealed record SteamAppManifestStatus(
    bool ManifestFound,
    bool IsReady,
    bool RequiresSteamAction,
    string ManifestPath,
    string BuildId,
    ulong? StateFlags,
    long? BytesDownloaded,
    long? BytesToDownload,
    string Message);
