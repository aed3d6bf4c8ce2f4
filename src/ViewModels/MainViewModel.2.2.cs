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
    /// <summary>
    /// One client is shared by every workshop lookup, so repeated fetches reuse connections instead
    /// of opening a new socket pool per call.
    /// </summary>
    private static readonly TimeSpan PagePingRefreshInterval = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan StartupEnrichmentDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StartupPostLoadSettleDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan StartupValidationSkipWindow = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan VisibleServerValidationDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LaunchPreparationRevalidationDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ServerValidationFreshnessWindow = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan LiveDownloadIndicatorCompletionDelay = TimeSpan.FromMilliseconds(1800);
    private static readonly HttpClient SteamWorkshopHttpClient = new();
    /// <summary>
    /// Takes the first image URL on the workshop page on the user-content host; the match ends at a
    /// quote, whitespace or '&gt;'.
    /// </summary>
    private static readonly Regex SteamPreviewImageRegex = new(
        "https://images\\.steamusercontent\\.com/ugc/[^\"'\\s>]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Built on first use only, because walking every specific culture is costly.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> CountryCodeBySearchAlias = new(BuildCountryCodeBySearchAlias);

    /// <summary>
    /// Maps free search text to a two-letter country code, or empty when nothing or more than one
    /// country matches.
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

        // Prefix matching needs three or more characters; shorter input that is not an exact alias
        // is no match.
        if (normalized.Length < 3)
        {
            return string.Empty;
        }

        // Take(2) is enough to tell one country from several, so the scan can stop at a second
        // distinct code.
        var prefixMatches = CountryCodeBySearchAlias.Value
            .Where(pair => pair.Key.StartsWith(normalized, StringComparison.Ordinal))
            .Select(pair => pair.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();

        return prefixMatches.Count == 1 ? prefixMatches[0] : string.Empty;
    }

    /// <summary>
    /// Registers each region's code, English, display and native names; the display name follows
    /// the UI culture at build time.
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
                continue;
            }

            RegisterCountryAlias(aliases, region.TwoLetterISORegionName, region.TwoLetterISORegionName);
            RegisterCountryAlias(aliases, region.EnglishName, region.TwoLetterISORegionName);
            RegisterCountryAlias(aliases, region.DisplayName, region.TwoLetterISORegionName);
            RegisterCountryAlias(aliases, region.NativeName, region.TwoLetterISORegionName);
        }

        return aliases;
    }

    /// <summary>
    /// The first code stored for an alias is kept because TryAdd never overwrites.
    /// </summary>
    private static void RegisterCountryAlias(
        IDictionary<string, string> aliases,
        string? alias,
        string? countryCode)
    {
        var normalizedAlias = NormalizeCountrySearchText(alias);
        var normalizedCountryCode = countryCode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedAlias) || normalizedCountryCode.Length != 2)
        {
            return;
        }

        aliases.TryAdd(normalizedAlias, normalizedCountryCode);
    }

    /// <summary>
    /// Strips accents via FormD, keeps only letters and digits, lower-cased: "Côte d'Ivoire"
    /// becomes "cotedivoire".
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
    /// Files whose length cannot be read are skipped, so the total can be low but the call still
    /// returns.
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
    /// First image whose name contains a preferred word, checked in list order, else any image,
    /// else empty.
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
    /// Fills missing previews from cache or the workshop page; saves the cache once, only when
    /// something new was downloaded.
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

            // A cached entry is trusted only if absolute and still present on disk; otherwise it
            // is fetched again.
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
    /// Same as above for server mod items; entries without a workshop id never reach the cache or
    /// network.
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
    /// Returns the saved path or empty; any failure is logged at debug level and swallowed.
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

            // HTML escapes '&' as "&amp;", which must be undone before requesting the URL.
            var imageUrl = imageMatch.Value.Replace("&amp;", "&", StringComparison.Ordinal);
            using var response = await SteamWorkshopHttpClient.GetAsync(imageUrl);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType == null)
            {
                return string.Empty;
            }

            var mediaType = response.Content.Headers.ContentType.MediaType ?? string.Empty;
            // Only PNG and JPEG responses are saved; other media types return empty.
            var extension = mediaType.Contains("png", StringComparison.OrdinalIgnoreCase)
                ? ".png"
                : mediaType.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || mediaType.Contains("jpg", StringComparison.OrdinalIgnoreCase)
                    ? ".jpg"
                    : string.Empty;

            if (string.IsNullOrWhiteSpace(extension))
            {
                return string.Empty;
            }

            Directory.CreateDirectory(_modImageCacheDirectory);
            var targetPath = Path.Combine(_modImageCacheDirectory, workshopId + extension);
            await using var sourceStream = await response.Content.ReadAsStreamAsync();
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

    private async Task<Dictionary<string, string>> LoadModImageCacheAsync()
    {
        try
        {
            if (!File.Exists(_modImageCachePath))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            await using var stream = File.OpenRead(_modImageCachePath);
            // JSON-loaded maps use the default case-sensitive comparer, unlike the fresh
            // ignore-case maps.
            var cache = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream);
            return cache ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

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
    /// Divides by 1024 up to TB: 1536 gives "1.5 KB"; values below 1024 print as whole bytes.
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
    /// Selected, paged and favorite servers, each id once ignoring case; servers without an id are
    /// dropped.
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
    /// Keys by id when present, else by endpoint; prefixes stop an id clashing with an equal
    /// endpoint text.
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
    /// Refresh summary; Changed ignores AddedRequiredCount, so additions must show in
    /// ChangedWorkshopIds to count.
    /// </summary>
    private sealed record ServerManifestRefreshResult(
        IReadOnlySet<string> ChangedWorkshopIds,
        int AddedRequiredCount,
        int RemovedRequiredCount)
    {
        public static ServerManifestRefreshResult Empty { get; } = new(
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            0,
            0);

        public bool Changed =>
            ChangedWorkshopIds.Count > 0 ||
            RemovedRequiredCount > 0;

        public int ChangedRequiredCount => ChangedWorkshopIds.Count;
    }
}
