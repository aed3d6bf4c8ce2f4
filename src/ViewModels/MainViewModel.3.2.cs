using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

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
    /// One shared client lets workshop lookups reuse connections.
    /// </summary>
    private static readonly HttpClient SteamWorkshopHttpClient = new();
    /// <summary>
    /// First user-content image URL on the page; the match stops at a quote, whitespace or '&gt;'.
    /// </summary>
    private static readonly Regex SteamPreviewImageRegex = new("https://images\\.steamusercontent\\.com/ugc/[^\"'\\s>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Built lazily because enumerating all specific cultures is costly.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> CountryCodeBySearchAlias = new Lazy<IReadOnlyDictionary<string, string>>(BuildCountryCodeBySearchAlias);
    /// <summary>
    /// Exact alias first, then a prefix of three or more characters that must point to one country
    /// only; otherwise empty.
    /// </summary>
    private static string ResolveCountryCodeFromSearchTerm(string value)
    {
        string normalized = NormalizeCountrySearchText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (CountryCodeBySearchAlias.Value.TryGetValue(normalized, out var exactCountryCode))
        {
            return exactCountryCode;
        }

        if (normalized.Length < 3)
        {
            return string.Empty;
        }

        // Two distinct codes are enough to reject the search as ambiguous, so Take(2) stops the
        // scan.
        List<string> prefixMatches = CountryCodeBySearchAlias.Value.Where((KeyValuePair<string, string> pair) => pair.Key.StartsWith(normalized, StringComparison.Ordinal)).Select((KeyValuePair<string, string> pair) => pair.Value).Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();
        if (prefixMatches.Count != 1)
        {
            return string.Empty;
        }

        return prefixMatches[0];
    }

    /// <summary>
    /// Code, English, display and native names per region; the display name depends on the UI
    /// culture when first built.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildCountryCodeBySearchAlias()
    {
        Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            try
            {
                // Cultures without a usable region are skipped instead of failing the table.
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

    private static void RegisterCountryAlias(IDictionary<string, string> aliases, string alias, string countryCode)
    {
        string normalizedAlias = NormalizeCountrySearchText(alias);
        string normalizedCountryCode = countryCode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedAlias) || normalizedCountryCode.Length != 2)
        {
            return;
        }

        // TryAdd keeps the first region for a shared name and never replaces it.
        aliases.TryAdd(normalizedAlias, normalizedCountryCode);
    }

    private static string NormalizeCountrySearchText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // FormD plus dropping non-spacing marks removes accents: "Côte d'Ivoire" becomes
        // "cotedivoire".
        string normalized = value.Trim().Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder(normalized.Length);
        foreach (char character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Unreadable file lengths are skipped, so the sum may be low but no error escapes per file.
    /// </summary>
    private static long CalculateDirectorySize(string directory)
    {
        long total = 0L;
        foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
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

    private static string FindLocalModPreviewImage(string workshopDirectory)
    {
        List<string> imageFiles = (from path in Directory.EnumerateFiles(workshopDirectory, "*", SearchOption.AllDirectories)
            where Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".jpeg", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".webp", StringComparison.OrdinalIgnoreCase)
            select path).ToList();
        // List order is priority; "logoSmall" never wins over the earlier "logo" test, which
        // already matches it.
        string[] preferredNames = new string[6] { "preview", "logo", "logoSmall", "picture", "cover", "header" };
        foreach (string preferredName in preferredNames)
        {
            string match = imageFiles.FirstOrDefault((string path) => Path.GetFileNameWithoutExtension(path).Contains(preferredName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
            {
                return match;
            }
        }

        return imageFiles.FirstOrDefault() ?? string.Empty;
    }

    private async Task PopulateSteamWorkshopImagesAsync(IReadOnlyList<LocalWorkshopModViewModel> mods)
    {
        bool changed = false;
        foreach (LocalWorkshopModViewModel mod in mods)
        {
            // A cached file is used only when the path is absolute and still exists; a mod with a
            // preview keeps it.
            if (!mod.HasPreviewImage && _modImageCache.TryGetValue(mod.WorkshopId, out string cachedImagePath) && !string.IsNullOrWhiteSpace(cachedImagePath) && Path.IsPathRooted(cachedImagePath) && File.Exists(cachedImagePath))
            {
                mod.PreviewImageSource = cachedImagePath;
                continue;
            }

            if (mod.HasPreviewImage)
            {
                continue;
            }

            // Lookups run one at a time, so long lists wait on each page in turn.
            string previewImagePath = await TryCacheSteamWorkshopImageAsync(mod.WorkshopId);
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

    private async Task PopulateSteamWorkshopImagesAsync(IReadOnlyList<ModItemViewModel> mods)
    {
        bool changed = false;
        foreach (ModItemViewModel mod in mods)
        {
            if (mod.HasPreviewImage || string.IsNullOrWhiteSpace(mod.WorkshopId))
            {
                continue;
            }

            // Mods without a workshop id were skipped above, so only real ids are looked up here.
            if (_modImageCache.TryGetValue(mod.WorkshopId, out string cachedImagePath) && !string.IsNullOrWhiteSpace(cachedImagePath) && Path.IsPathRooted(cachedImagePath) && File.Exists(cachedImagePath))
            {
                mod.PreviewImageSource = cachedImagePath;
                continue;
            }

            string previewImagePath = await TryCacheSteamWorkshopImageAsync(mod.WorkshopId);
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

    private async Task<string> TryCacheSteamWorkshopImageAsync(string workshopId)
    {
        try
        {
            // Any network, parse or file error falls to the catch, is logged, and ends as empty.
            string pageHtml = await SteamWorkshopHttpClient.GetStringAsync("https://steamcommunity.com/sharedfiles/filedetails/?id=" + workshopId);
            Match imageMatch = SteamPreviewImageRegex.Match(pageHtml);
            if (imageMatch.Success)
            {
                // HTML escapes '&' as "&amp;"; the raw URL needs the plain character.
                string imageUrl = imageMatch.Value.Replace("&amp;", "&", StringComparison.Ordinal);
                using HttpResponseMessage response = await SteamWorkshopHttpClient.GetAsync(imageUrl);
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType == null)
                {
                    return string.Empty;
                }

                string mediaType = response.Content.Headers.ContentType.MediaType ?? string.Empty;
                // Only PNG and JPEG are stored; other types give empty and write nothing.
                string extension = (mediaType.Contains("png", StringComparison.OrdinalIgnoreCase) ? ".png" : ((mediaType.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || mediaType.Contains("jpg", StringComparison.OrdinalIgnoreCase)) ? ".jpg" : string.Empty));
                if (string.IsNullOrWhiteSpace(extension))
                {
                    return string.Empty;
                }

                Directory.CreateDirectory(_modImageCacheDirectory);
                // Named by workshop id, so a new download replaces the previous file of the same
                // type.
                string targetPath = Path.Combine(_modImageCacheDirectory, workshopId + extension);
                await using Stream sourceStream = await response.Content.ReadAsStreamAsync();
                await using FileStream targetStream = File.Create(targetPath);
                await sourceStream.CopyToAsync(targetStream);
                return targetPath;
            }
        }
        catch (Exception ex)
        {
            _loggingService.Debug("Steam workshop image lookup failed for " + workshopId + ": " + ex.Message);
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

            await using FileStream stream = File.OpenRead(_modImageCachePath);
            // A map read from JSON compares keys case-sensitively, unlike the fallback maps.
            Dictionary<string, string> cache = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream);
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
            Directory.CreateDirectory(Path.GetDirectoryName(_modImageCachePath));
            // The file is truncated before writing, so a failed write can leave it incomplete.
            await using FileStream stream = File.Create(_modImageCachePath);
            await JsonSerializer.SerializeAsync(stream, cache);
        }
        catch (Exception ex)
        {
            _loggingService.Debug("Failed to save mod image cache: " + ex.Message);
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = new string[5] { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unitIndex = 0;
        // Stops at TB: 1536 gives "1.5 KB", and sizes beyond 1024 TB stay in TB.
        while (size >= 1024.0 && unitIndex < units.Length - 1)
        {
            size /= 1024.0;
            unitIndex++;
        }

        if (unitIndex != 0)
        {
            return $"{size:0.##} {units[unitIndex]}";
        }

        return $"{bytes} {units[unitIndex]}";
    }

    private void PopulateServerTargets(ICollection<ServerViewModel> targets)
    {
        HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddServer(ServerViewModel server)
        {
            if (server != null && !string.IsNullOrWhiteSpace(server.Id) && seenIds.Add(server.Id))
            {
                targets.Add(server);
            }
        }

        // The selected server goes first so it leads the list even if repeated later.
        AddServer(SelectedServer);
        foreach (ServerViewModel server in PagedServers)
        {
            AddServer(server);
        }

        foreach (ServerViewModel server in FavoriteServers)
        {
            AddServer(server);
        }
    }

    private void PopulateUniqueServerTargets(ICollection<ServerViewModel> targets)
    {
        HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddServer(ServerViewModel server)
        {
            if (server == null)
            {
                return;
            }

            string endpointKey = BuildServerIdentityKey(server.Model);
            // Id first, else endpoint; the prefixes keep the two kinds of key from colliding in
            // one set.
            string key = (string.IsNullOrWhiteSpace(server.Id) ? (string.IsNullOrWhiteSpace(endpointKey) ? string.Empty : ("endpoint:" + endpointKey)) : ("id:" + server.Id.Trim()));
            if (!string.IsNullOrWhiteSpace(key) && seenKeys.Add(key))
            {
                targets.Add(server);
            }
        }

        AddServer(SelectedServer);
        foreach (ServerViewModel server in PagedServers)
        {
            AddServer(server);
        }

        foreach (ServerViewModel server in FavoriteServers)
        {
            AddServer(server);
        }
    }

    private sealed record ServerManifestRefreshResult(IReadOnlySet<string> ChangedWorkshopIds, int AddedRequiredCount, int RemovedRequiredCount)
    {
        /// <summary>
        /// Additions alone do not count; they are expected inside ChangedWorkshopIds.
        /// </summary>
        public bool Changed
        {
            get
            {
                if (ChangedWorkshopIds.Count <= 0)
                {
                    return RemovedRequiredCount > 0;
                }

                return true;
            }
        }

        public int ChangedRequiredCount => ChangedWorkshopIds.Count;

        public static ServerManifestRefreshResult Empty { get; } = new ServerManifestRefreshResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0, 0);
    }
}
