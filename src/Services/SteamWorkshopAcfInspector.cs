/*
 * Reads Steam's workshop manifest for DayZ, a quoted key/value text file with brace blocks, and
 * turns it into one record per workshop item holding installed and latest manifest ids, update
 * times and subscription state. ResolveManifestPath finds the file two folders above the
 * configured content path. ReadAll parses it and caches the result by path and last write time, so
 * the file is parsed again only after it changes. TryRead looks up one id in that map. Parse fills
 * one EntryBuilder per item, and Build merges its fields into the public record.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

using FenriTra.App.Models;

namespace FenriTra.App.Services;

public static class SteamWorkshopAcfInspector
{
    private const string InstalledSection = "WorkshopItemsInstalled";
    private const string DetailsSection = "WorkshopItemDetails";

    /// <summary>
    /// Returned when there is no manifest or reading fails, and used as the cache's starting value,
    /// so callers never get null from ReadAll.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SteamWorkshopAcfEntry> EmptyEntries =
        new Dictionary<string, SteamWorkshopAcfEntry>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards the three cache fields below; a path plus its write time together identify which
    /// parse the cached map came from.
    /// </summary>
    private static readonly object CacheGate = new();
    private static string _cachedManifestPath = string.Empty;
    private static DateTime _cachedManifestWriteUtc;
    private static IReadOnlyDictionary<string, SteamWorkshopAcfEntry> _cachedEntries = EmptyEntries;

    public static SteamWorkshopAcfEntry? TryRead(AppSettings settings, string workshopId)
    {
        // A space or any other non-digit rejects the id before the manifest is touched.
        if (string.IsNullOrWhiteSpace(workshopId) || !workshopId.All(char.IsDigit))
        {
            return null;
        }

        var entries = ReadAll(settings);
        return entries.TryGetValue(workshopId.Trim(), out var entry)
            ? entry
            : null;
    }

    public static IReadOnlyDictionary<string, SteamWorkshopAcfEntry> ReadAll(AppSettings settings)
    {
        var manifestPath = ResolveManifestPath(settings);
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            return EmptyEntries;
        }

        try
        {
            // The time is read before parsing, so a write that lands during the parse leaves the
            // cache stamped with the older time, and the next call parses again.
            var lastWriteUtc = File.GetLastWriteTimeUtc(manifestPath);
            lock (CacheGate)
            {
                if (string.Equals(_cachedManifestPath, manifestPath, StringComparison.OrdinalIgnoreCase) &&
                    _cachedManifestWriteUtc == lastWriteUtc)
                {
                    return _cachedEntries;
                }
            }

            // Parsing runs outside the lock, so concurrent callers may each parse; whichever
            // stores last becomes the cached map.
            var parsedEntries = Parse(manifestPath);
            lock (CacheGate)
            {
                _cachedManifestPath = manifestPath;
                _cachedManifestWriteUtc = lastWriteUtc;
                _cachedEntries = parsedEntries;
            }

            return parsedEntries;
        }
        catch
        {
            return EmptyEntries;
        }
    }

    public static string? ResolveManifestPath(AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath))
        {
            return null;
        }

        try
        {
            // For a content path ending in workshop/content/<app id>, two Parent steps reach the
            // workshop folder that holds appworkshop_<id>.acf; a path too shallow for that gives
            // null.
            var appWorkshopRoot = new DirectoryInfo(settings.SteamWorkshopContentPath).Parent?.Parent;
            if (appWorkshopRoot is null)
            {
                return null;
            }

            var manifestPath = Path.Combine(appWorkshopRoot.FullName, $"appworkshop_{SteamAppManifestInspector.DayZAppId}.acf");
            return File.Exists(manifestPath) ? manifestPath : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// sectionPath holds the key that came before each open brace, so for a value inside root &gt;
    /// WorkshopItemsInstalled &gt; 123 it is [root, WorkshopItemsInstalled, 123]. currentKey
    /// carries a key-only line forward to the brace that follows it.
    /// </summary>
    private static IReadOnlyDictionary<string, SteamWorkshopAcfEntry> Parse(string manifestPath)
    {
        var entries = new Dictionary<string, EntryBuilder>(StringComparer.OrdinalIgnoreCase);
        var sectionPath = new List<string>(4);
        var currentKey = string.Empty;

        foreach (var rawLine in File.ReadLines(manifestPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("{", StringComparison.Ordinal))
            {
                sectionPath.Add(currentKey);
                currentKey = string.Empty;
                continue;
            }

            if (line.StartsWith("}", StringComparison.Ordinal))
            {
                // Extra closing braces are ignored instead of throwing on an empty list.
                if (sectionPath.Count > 0)
                {
                    sectionPath.RemoveAt(sectionPath.Count - 1);
                }

                continue;
            }

            if (!TryReadKeyValue(line, out var key, out var value))
            {
                continue;
            }

            // A line with only a key names the block that opens on the next brace line.
            if (value is null)
            {
                currentKey = key;
                continue;
            }

            // Only values directly inside an item block count; root-level values and more deeply
            // nested blocks are skipped.
            if (sectionPath.Count != 3)
            {
                continue;
            }

            var sectionName = sectionPath[1];
            var workshopId = sectionPath[2];
            if (workshopId.Length == 0 || !workshopId.All(char.IsDigit))
            {
                continue;
            }

            // The builder is created before the section name is checked, so an item under any
            // third-level section gets an entry, possibly with every field empty.
            if (!entries.TryGetValue(workshopId, out var builder))
            {
                builder = new EntryBuilder();
                entries[workshopId] = builder;
            }

            if (string.Equals(sectionName, InstalledSection, StringComparison.OrdinalIgnoreCase))
            {
                ApplyInstalledSectionValue(builder, key, value);
                continue;
            }

            if (string.Equals(sectionName, DetailsSection, StringComparison.OrdinalIgnoreCase))
            {
                ApplyDetailsSectionValue(builder, key, value);
            }
        }

        return entries.ToDictionary(
            static pair => pair.Key,
            static pair => pair.Value.Build(pair.Key),
            StringComparer.OrdinalIgnoreCase);
    }

    private static void ApplyInstalledSectionValue(EntryBuilder builder, string key, string value)
    {
        // Keys are lowered first, so "TimeUpdated" and "timeupdated" match the same case.
        switch (key.ToLowerInvariant())
        {
            case "manifest":
                builder.InstalledManifestId = value;
                break;
            case "timeupdated":
                builder.InstalledUpdatedAtUtc = ParseUnixSeconds(value);
                break;
        }
    }

    private static void ApplyDetailsSectionValue(EntryBuilder builder, string key, string value)
    {
        switch (key.ToLowerInvariant())
        {
            case "manifest":
                builder.DetailsManifestId = value;
                break;
            case "timeupdated":
                builder.DetailsUpdatedAtUtc = ParseUnixSeconds(value);
                break;
            case "latest_manifest":
                builder.LatestManifestId = value;
                break;
            case "latest_timeupdated":
                builder.LatestUpdatedAtUtc = ParseUnixSeconds(value);
                break;
            // Only the key's presence matters; its value is never read.
            case "subscribedby":
                builder.IsSubscribed = true;
                break;
        }
    }

    private static bool TryReadKeyValue(string line, out string key, out string? value)
    {
        key = string.Empty;
        value = null;

        // Splitting on quotes turns "manifest" "456" into [manifest, 456] once the whitespace
        // tokens are trimmed and dropped. A lone "AppWorkshop" yields one token, and so does "key"
        // "", because the empty value is removed; both leave value null.
        var tokens = line.Split('"', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return false;
        }

        key = tokens[0];
        if (tokens.Length >= 2)
        {
            value = tokens[1];
        }

        return key.Length > 0;
    }

    private static DateTimeOffset? ParseUnixSeconds(string rawValue)
    {
        // Non-numeric, zero and negative values become null rather than an epoch date.
        if (!long.TryParse(rawValue, out var unixSeconds) || unixSeconds <= 0)
        {
            return null;
        }

        try
        {
            // This throws for seconds past the range DateTimeOffset allows; the catch turns that
            // into null.
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        }
        catch
        {
            return null;
        }
    }

    private sealed class EntryBuilder
    {
        public string InstalledManifestId { get; set; } = string.Empty;

        public DateTimeOffset? InstalledUpdatedAtUtc { get; set; }

        public string DetailsManifestId { get; set; } = string.Empty;

        public DateTimeOffset? DetailsUpdatedAtUtc { get; set; }

        public string LatestManifestId { get; set; } = string.Empty;

        public DateTimeOffset? LatestUpdatedAtUtc { get; set; }

        public bool IsSubscribed { get; set; }

        /// <summary>
        /// Installed-section values take priority, and the details section fills in when the
        /// installed id is blank or the installed time is missing.
        /// </summary>
        public SteamWorkshopAcfEntry Build(string workshopId)
        {
            return new SteamWorkshopAcfEntry(
                workshopId,
                string.IsNullOrWhiteSpace(InstalledManifestId) ? DetailsManifestId : InstalledManifestId,
                InstalledUpdatedAtUtc ?? DetailsUpdatedAtUtc,
                LatestManifestId,
                LatestUpdatedAtUtc,
                IsSubscribed);
        }
    }
}

public sealed record SteamWorkshopAcfEntry(
    string WorkshopId,
    string InstalledManifestId,
    DateTimeOffset? InstalledUpdatedAtUtc,
    string LatestManifestId,
    DateTimeOffset? LatestUpdatedAtUtc,
    bool IsSubscribed)
{
    /// <summary>
    /// True when either the latest id or the latest time was found, even if the other is absent.
    /// </summary>
    public bool HasLatestMetadata => !string.IsNullOrWhiteSpace(LatestManifestId) || LatestUpdatedAtUtc.HasValue;

    public bool NeedsUpdate
    {
        get
        {
            // A manifest id mismatch decides alone, but only when both ids are known; otherwise
            // the check falls through to the times.
            if (!string.IsNullOrWhiteSpace(InstalledManifestId) &&
                !string.IsNullOrWhiteSpace(LatestManifestId) &&
                !string.Equals(InstalledManifestId, LatestManifestId, StringComparison.Ordinal))
            {
                return true;
            }

            // With equal or missing ids, an installed time of 1000 and a latest time of 2000 still
            // give true; a missing time on either side gives false.
            return InstalledUpdatedAtUtc.HasValue &&
                   LatestUpdatedAtUtc.HasValue &&
                   InstalledUpdatedAtUtc.Value < LatestUpdatedAtUtc.Value;
        }
    }
}
