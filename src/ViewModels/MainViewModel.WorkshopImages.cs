/*
 * Resolves typed country names or codes to two-letter ISO region codes, finds preview images for
 * workshop mods, and collects server lists without duplicates. Country lookup builds a normalized
 * alias table once and then tries an exact match before a unique-prefix match. Mod images come
 * from a local folder scan or from scraping the Steam Workshop page and downloading the image into
 * a cache directory. A workshop-id-to-path map in _modImageCache is read by
 * LoadModImageCacheAsync, filled by the PopulateSteamWorkshopImagesAsync overloads and written
 * back by SaveModImageCacheAsync.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private static readonly TimeSpan PagePingRefreshInterval = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan StartupEnrichmentDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StartupPostLoadSettleDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan StartupValidationSkipWindow = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan VisibleServerValidationDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LaunchPreparationRevalidationDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ServerValidationFreshnessWindow = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan LiveDownloadIndicatorCompletionDelay = TimeSpan.FromMilliseconds(1800);
    /// <summary>
    /// One HttpClient instance is shared by every workshop page and image request, so connections
    /// are reused.
    /// </summary>
    private static readonly HttpClient SteamWorkshopHttpClient = new();
    /// <summary>
    /// Matches a Steam user-content image URL and stops at a quote, apostrophe, whitespace or
    /// '&gt;', so the match ends where the HTML attribute value ends.
    /// </summary>
    private static readonly Regex SteamPreviewImageRegex = new(
        "https://images\\.steamusercontent\\.com/ugc/[^\"'\\s>]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Lazy defers the scan of every installed culture until the first country lookup.
    /// Lazy&lt;T&gt; defaults to thread-safe, run-once initialization.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> CountryCodeBySearchAlias = new(BuildCountryCodeBySearchAlias);

    /// <summary>
    /// Tries an exact alias hit first, then a prefix search. The prefix search returns a code only
    /// when exactly one distinct country matches. Take(2) is enough to tell "one" from "more than
    /// one".
    /// </summary>
    private static string ResolveCountryCodeFromSearchTerm(string value)
    {
        var normalized = NormalizeCountrySearchText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (CountryCodeBySearchAlias.Value.TryGetValue(normalized, out var exactCountryCode))
        {
            return exactCountryCode;
        }

        // One- and two-letter inputs never prefix-match, so "de" resolves only through the exact
        // ISO-code alias.
        if (normalized.Length < 3)
        {
            return string.Empty;
        }

        var prefixMatches = CountryCodeBySearchAlias.Value
            .Where(pair => pair.Key.StartsWith(normalized, StringComparison.Ordinal))
            .Select(pair => pair.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();

        return prefixMatches.Count == 1 ? prefixMatches[0] : string.Empty;
    }

    /// <summary>
    /// Each specific culture contributes its region's ISO code, English name, display name and
    /// native name as aliases. Many cultures share one region, so most registrations repeat an
    /// existing alias.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildCountryCodeBySearchAlias()
    {
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            try
            {
                region = new RegionInfo(culture.Name);
            }
            catch
            {
                // Some culture names cannot form a RegionInfo and throw; those cultures are
                // skipped rather than aborting the whole table.
                continue;
            }

            RegisterCountryAlias(aliases, region.TwoLetterISORegionName, region.TwoLetterISORegionName);
            RegisterCountryAlias(aliases, region.EnglishName, region.TwoLetterISORegionName);
            RegisterCountryAlias(aliases, region.DisplayName, region.TwoLetterISORegionName);
            RegisterCountryAlias(aliases, region.NativeName, region.TwoLetterISORegionName);
        }

        return aliases;
    }

    private static void RegisterCountryAlias(
        IDictionary<string, string> aliases,
        string? alias,
        string? countryCode)
    {
        var normalizedAlias = NormalizeCountrySearchText(alias);
        // Any input whose trimmed, upper-cased code is not exactly two characters registers
        // nothing.
        var normalizedCountryCode = countryCode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedAlias) || normalizedCountryCode.Length != 2)
        {
            return;
        }

        // TryAdd keeps the first code stored for an alias. A later culture mapping the same
        // normalized name to another code is ignored.
        aliases.TryAdd(normalizedAlias, normalizedCountryCode);
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus combining marks. The marks are
    /// dropped, along with spaces and punctuation, and the rest is lower-cased. For example, " Côte
    /// d'Ivoire " becomes "cotedivoire".
    /// </summary>
    private static string NormalizeCountrySearchText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Sums the lengths of all files under the directory, recursively. A file that cannot be read
    /// is skipped, but an error from enumerating the directory itself is not caught here.
    /// </summary>
    private static long CalculateDirectorySize(string directory)
    {
        long total = 0;

        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                total += new FileInfo(file).Length;
            }
            catch
            {
            }
        }

        return total;
    }

    /// <summary>
    /// Collects png, jpg, jpeg and webp files anywhere under the folder. The name list is tried in
    /// order, and the first file whose name contains the current word wins. If no name matches, the
    /// first image in enumeration order is returned, or an empty string when there are none.
    /// </summary>
    private static string FindLocalModPreviewImage(string workshopDirectory)
    {
        var imageFiles = Directory
            .EnumerateFiles(workshopDirectory, "*", SearchOption.AllDirectories)
            .Where(path =>
            {
                var extension = Path.GetExtension(path);
                return extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                       extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                       extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                       extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        var preferredNames = new[] { "preview", "logo", "logoSmall", "picture", "cover", "header" };
        foreach (var preferredName in preferredNames)
        {
            // Matching is a case-insensitive substring test, so "logo" also matches a file named
            // "logoSmall.png".
            var match = imageFiles.FirstOrDefault(path =>
                Path.GetFileNameWithoutExtension(path).Contains(preferredName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
            {
                return match;
            }
        }

        return imageFiles.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Skips mods that already have an image. A cache entry is reused only when its path is rooted
    /// and the file still exists; otherwise the image is downloaded, one mod at a time in list
    /// order. The map is saved once at the end, and only if a download added an entry; cache hits
    /// do not change the map.
    /// </summary>
    private async Task PopulateSteamWorkshopImagesAsync(IReadOnlyList<LocalWorkshopModViewModel> mods)
    {
        var changed = false;
        foreach (var mod in mods)
        {
            if (mod.HasPreviewImage)
            {
                continue;
            }

            if (_modImageCache.TryGetValue(mod.WorkshopId, out var cachedImagePath) &&
                !string.IsNullOrWhiteSpace(cachedImagePath) &&
                Path.IsPathRooted(cachedImagePath) &&
                File.Exists(cachedImagePath))
            {
                mod.PreviewImageSource = cachedImagePath;
                continue;
            }

            var previewImagePath = await TryCacheSteamWorkshopImageAsync(mod.WorkshopId);
            if (!string.IsNullOrWhiteSpace(previewImagePath))
            {
                mod.PreviewImageSource = previewImagePath;
                _modImageCache[mod.WorkshopId] = previewImagePath;
                changed = true;
            }
        }

        if (changed)
        {
            await SaveModImageCacheAsync(_modImageCache);
        }
    }

    /// <summary>
    /// Same flow as the overload above for mod list items, except that items with a blank workshop
    /// id are skipped before any lookup.
    /// </summary>
    private async Task PopulateSteamWorkshopImagesAsync(IReadOnlyList<ModItemViewModel> mods)
    {
        var changed = false;
        foreach (var mod in mods)
        {
            if (mod.HasPreviewImage || string.IsNullOrWhiteSpace(mod.WorkshopId))
            {
                continue;
            }

            if (_modImageCache.TryGetValue(mod.WorkshopId, out var cachedImagePath) &&
                !string.IsNullOrWhiteSpace(cachedImagePath) &&
                Path.IsPathRooted(cachedImagePath) &&
                File.Exists(cachedImagePath))
            {
                mod.PreviewImageSource = cachedImagePath;
                continue;
            }

            var previewImagePath = await TryCacheSteamWorkshopImageAsync(mod.WorkshopId);
            if (!string.IsNullOrWhiteSpace(previewImagePath))
            {
                mod.PreviewImageSource = previewImagePath;
                _modImageCache[mod.WorkshopId] = previewImagePath;
                changed = true;
            }
        }

        if (changed)
        {
            await SaveModImageCacheAsync(_modImageCache);
        }
    }

    /// <summary>
    /// Downloads the workshop page, takes the first matching image URL and fetches it. The content
    /// type picks the file extension: "image/png" gives ".png", and "image/jpeg" gives ".jpg". Any
    /// other type, such as webp, returns an empty string. Any exception is logged at debug level
    /// and also yields an empty string, so callers only test for blank.
    /// </summary>
    private async Task<string> TryCacheSteamWorkshopImageAsync(string workshopId)
    {
        try
        {
            var pageHtml = await SteamWorkshopHttpClient.GetStringAsync($"https://steamcommunity.com/sharedfiles/filedetails/?id={workshopId}");
            var imageMatch = SteamPreviewImageRegex.Match(pageHtml);
            if (!imageMatch.Success)
            {
                return string.Empty;
            }

            // The URL comes from HTML, where '&' is escaped as "&amp;"; it must be unescaped or
            // the query string is wrong.
            var imageUrl = imageMatch.Value.Replace("&amp;", "&", StringComparison.Ordinal);
            // The using declaration disposes the response, and its content stream, when the method
            // returns.
            using var response = await SteamWorkshopHttpClient.GetAsync(imageUrl);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType == null)
            {
                return string.Empty;
            }

            var mediaType = response.Content.Headers.ContentType.MediaType ?? string.Empty;
            var extension = mediaType.Contains("png", StringComparison.OrdinalIgnoreCase)
                ? ".png"
                : mediaType.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || mediaType.Contains("jpg", StringComparison.OrdinalIgnoreCase)
                    ? ".jpg"
                    : string.Empty;

            if (string.IsNullOrWhiteSpace(extension))
            {
                return string.Empty;
            }

            // CreateDirectory does nothing if the folder already exists, so it is safe to call on
            // every download.
            Directory.CreateDirectory(_modImageCacheDirectory);
            var targetPath = Path.Combine(_modImageCacheDirectory, workshopId + extension);
            await using var sourceStream = await response.Content.ReadAsStreamAsync();
            // File.Create overwrites an earlier file with the same workshop id and extension.
            await using var targetStream = File.Create(targetPath);
            await sourceStream.CopyToAsync(targetStream);
            return targetPath;
        }
        catch (Exception ex)
        {
            _loggingService.Debug($"Steam workshop image lookup failed for {workshopId}: {ex.Message}");
        }

        return string.Empty;
    }

    /// <summary>
    /// A missing file, unreadable JSON or any other failure all produce an empty map, so startup
    /// never fails on a damaged cache. A file containing JSON null also ends in an empty map.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadModImageCacheAsync()
    {
        try
        {
            if (!File.Exists(_modImageCachePath))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            await using var stream = File.OpenRead(_modImageCachePath);
            var cache = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream);
            return cache ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Rewrites the whole map to the JSON file. Failures are logged and swallowed, so an unsaved
    /// cache only means images are downloaded again later.
    /// </summary>
    private async Task SaveModImageCacheAsync(Dictionary<string, string> cache)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_modImageCachePath)!);
            await using var stream = File.Create(_modImageCachePath);
            await JsonSerializer.SerializeAsync(stream, cache);
        }
        catch (Exception ex)
        {
            _loggingService.Debug($"Failed to save mod image cache: {ex.Message}");
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. Example: 1536
    /// becomes "1.5 KB", while 900 stays "900 B" with no decimals. Interpolation uses the current
    /// culture, so the decimal separator follows the user's locale.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var unitIndex = 0;

        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        return unitIndex == 0 ? $"{bytes} {units[unitIndex]}" : $"{size:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Appends to targets without clearing them, in a fixed order: the selected server, then the
    /// current page, then favorites. A server with a blank id is dropped, and a repeat id is added
    /// only once, compared case-insensitively.
    /// </summary>
    private void PopulateServerTargets(ICollection<ServerViewModel> targets)
    {
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddServer(ServerViewModel? server)
        {
            if (server == null ||
                string.IsNullOrWhiteSpace(server.Id) ||
                !seenIds.Add(server.Id))
            {
                return;
            }

            targets.Add(server);
        }

        AddServer(SelectedServer);
        foreach (var server in PagedServers)
        {
            AddServer(server);
        }

        foreach (var server in FavoriteServers)
        {
            AddServer(server);
        }
    }

    /// <summary>
    /// Uses the trimmed id as the key when one is present, otherwise the endpoint key from
    /// BuildServerIdentityKey. The "id:" and "endpoint:" prefixes keep the two kinds of key from
    /// ever colliding. A server with neither key is not added.
    /// </summary>
    private void PopulateUniqueServerTargets(ICollection<ServerViewModel> targets)
    {
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddServer(ServerViewModel? server)
        {
            if (server == null)
            {
                return;
            }

            var endpointKey = BuildServerIdentityKey(server.Model);
            var key = !string.IsNullOrWhiteSpace(server.Id)
                ? $"id:{server.Id.Trim()}"
                : !string.IsNullOrWhiteSpace(endpointKey)
                    ? $"endpoint:{endpointKey}"
                    : string.Empty;

            if (string.IsNullOrWhiteSpace(key) || !seenKeys.Add(key))
            {
                return;
            }

            targets.Add(server);
        }

        AddServer(SelectedServer);
        foreach (var server in PagedServers)
        {
            AddServer(server);
        }

        foreach (var server in FavoriteServers)
        {
            AddServer(server);
        }
    }

    /// <summary>
    /// Summarizes one manifest refresh: the set of workshop ids that changed, plus counts of added
    /// and removed required mods.
    /// </summary>
    private sealed record ServerManifestRefreshResult(
        IReadOnlySet<string> ChangedWorkshopIds,
        int AddedRequiredCount,
        int RemovedRequiredCount)
    {
        /// <summary>
        /// A shared instance with an empty case-insensitive set and zero counts.
        /// </summary>
        public static ServerManifestRefreshResult Empty { get; } = new(
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            0,
            0);

        /// <summary>
        /// True when any workshop id changed or any required mod was removed. AddedRequiredCount is
        /// not part of this test.
        /// </summary>
        public bool Changed =>
            ChangedWorkshopIds.Count > 0 ||
            RemovedRequiredCount > 0;

        /// <summary>
        /// Reports the size of the changed-id set.
        /// </summary>
        public int ChangedRequiredCount => ChangedWorkshopIds.Count;
    }
}
