using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

/// <summary>
/// Reads the server catalog from the monitor API and keeps the launcher's own servers file, which
/// answers LoadAsync when the API can't be reached.
/// </summary>
public sealed class ServerCatalogService : IServerCatalogService
{
    /// <summary>
    /// The wire format is the models' own property names in camelCase, read case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private static readonly HttpClient CatalogHttpClient = new(NetworkHttpClientFactory.CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly string _apiBaseUrl;
    private readonly ILauncherAuthService _launcherAuthService;
    private readonly ILoggingService _loggingService;

    public ServerCatalogService(
        string apiBaseUrl,
        ILauncherAuthService launcherAuthService,
        ILoggingService loggingService,
        string? serversFilePath = null)
    {
        _apiBaseUrl = apiBaseUrl.TrimEnd('/') + "/";
        _launcherAuthService = launcherAuthService;
        _loggingService = loggingService;
        ServersFilePath = serversFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyviRio",
            "FenriTra",
            "Data",
            "servers.json");
    }

    public string ServersFilePath { get; }

    public async Task<ServerCatalogPage> LoadAsync(ServerCatalogQuery? query = null, CancellationToken cancellationToken = default)
    {
        query ??= new ServerCatalogQuery();
        // Empty fields are left out of the query string; page and pageSize are always sent.
        var parameters = new (string Name, string Value)[]
        {
            ("search", query.Search),
            ("profile", query.NameProfile),
            ("status", query.Status),
            ("viewMode", query.ViewMode),
            ("map", query.Map),
            ("country", query.CountryCode),
            ("mod", query.Mod),
            ("page", query.Page.ToString(CultureInfo.InvariantCulture)),
            ("pageSize", query.PageSize.ToString(CultureInfo.InvariantCulture))
        };
        var queryString = string.Join('&', parameters
            .Where(parameter => !string.IsNullOrWhiteSpace(parameter.Value))
            .Select(parameter => $"{parameter.Name}={Uri.EscapeDataString(parameter.Value.Trim())}"));

        try
        {
            return await GetAsync<ServerCatalogPage>($"servers?{queryString}", cancellationToken) ?? new ServerCatalogPage();
        }
        // Only a failed connection or a timeout counts as unreachable; an error status from the
        // API still throws.
        catch (Exception ex) when (ex is HttpRequestException { StatusCode: null }
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _loggingService.Warn($"Monitor API could not be reached ({ex.Message}). Loading servers from {ServersFilePath}.");
            return await LoadServersFileAsync(query, cancellationToken);
        }
    }

    /// <summary>
    /// Copies the API's fields into the passed instance and returns it, or returns null when the API
    /// does not know the server. RequiredMods and the launcher's own fields (the client ping and the
    /// cached-favourite mark) are left alone.
    /// </summary>
    public async Task<LauncherServer?> LoadServerDetailsAsync(LauncherServer server, CancellationToken cancellationToken = default)
    {
        // A website launch sends only the game endpoint, so a blank id is looked up by IP and port.
        var path = string.IsNullOrWhiteSpace(server.Id)
            ? $"servers/lookup?ip={Uri.EscapeDataString(server.IP.Trim())}&port={server.Port.ToString(CultureInfo.InvariantCulture)}"
            : $"servers/{Uri.EscapeDataString(server.Id.Trim())}";
        var details = await GetAsync<LauncherServer>(path, cancellationToken);
        if (details is null)
        {
            return null;
        }

        server.Id = details.Id;
        server.Status = details.Status;
        server.Name = details.Name;
        server.Description = details.Description;
        server.IP = details.IP;
        server.Port = details.Port;
        server.QueryPort = details.QueryPort;
        server.MapName = details.MapName;
        server.BannerImage = details.BannerImage;
        server.Category = details.Category;
        server.CurrentPlayers = details.CurrentPlayers;
        server.MaxPlayers = details.MaxPlayers;
        server.ApiPingMilliseconds = details.ApiPingMilliseconds;
        server.IsPasswordProtected = details.IsPasswordProtected;
        server.RConPort = details.RConPort;
        server.UseQueryOnlyModDiscovery = details.UseQueryOnlyModDiscovery;
        server.ReportedModCount = details.ReportedModCount;
        server.Tags = details.Tags;
        server.CountryCode = details.CountryCode;
        server.ModManifestSource = details.ModManifestSource;
        server.IsPromoted = details.IsPromoted;
        server.ApiManifestTruthLevel = details.ApiManifestTruthLevel;
        server.ApiManifestSource = details.ApiManifestSource;
        server.ApiManifestRevision = details.ApiManifestRevision;
        server.ApiManifestGeneratedAtUtc = details.ApiManifestGeneratedAtUtc;
        server.IsServerProfileClaimed = details.IsServerProfileClaimed;
        server.IsServerProfileVerified = details.IsServerProfileVerified;
        server.ProfileLogoUrl = details.ProfileLogoUrl;
        server.ProfileDescriptionShort = details.ProfileDescriptionShort;
        server.ProfileDescriptionLong = details.ProfileDescriptionLong;
        server.ProfileDiscordUrl = details.ProfileDiscordUrl;
        server.ProfileYouTubeUrl = details.ProfileYouTubeUrl;
        return server;
    }

    public async Task<IReadOnlyList<RequiredMod>> LoadRequiredModsAsync(LauncherServer server, CancellationToken cancellationToken = default)
    {
        var mods = await GetAsync<List<RequiredMod>>($"servers/{Uri.EscapeDataString(server.Id.Trim())}/mods", cancellationToken);
        return (mods ?? new List<RequiredMod>()).OrderBy(mod => mod.LoadOrder).ToList();
    }

    public async Task<ServerCatalogFacets> GetFacetsAsync(CancellationToken cancellationToken = default)
    {
        return await GetAsync<ServerCatalogFacets>("servers/facets", cancellationToken) ?? new ServerCatalogFacets();
    }

    public Task<ServerPlayerMetricsSnapshot?> GetPlayerMetricsAsync(
        LauncherServer server,
        string range = "24h",
        string bucket = "hour",
        CancellationToken cancellationToken = default)
    {
        return GetAsync<ServerPlayerMetricsSnapshot>(
            $"servers/{Uri.EscapeDataString(server.Id.Trim())}/metrics/players?range={Uri.EscapeDataString(range)}&bucket={Uri.EscapeDataString(bucket)}",
            cancellationToken);
    }

    public async Task SaveAsync(IEnumerable<LauncherServer> servers, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ServersFilePath)!);
        await using var stream = File.Create(ServersFilePath);
        await JsonSerializer.SerializeAsync(stream, servers.ToList(), JsonOptions, cancellationToken);
    }

    /// <summary>
    /// Returns null on 404. Each request carries the launcher token when one can be had, and a 401
    /// clears the cached token so the next request asks for a new one.
    /// </summary>
    private async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _apiBaseUrl + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var accessToken = await TryGetAccessTokenAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation("X-Launcher-Install-Id", _launcherAuthService.InstallId);
        }

        using var response = await CatalogHttpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _launcherAuthService.InvalidateCachedToken();
        }

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
    }

    /// <summary>
    /// When no token can be had (the auth backend refuses, or DPAPI is missing off Windows), the
    /// request goes without one.
    /// </summary>
    private async Task<string?> TryGetAccessTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _launcherAuthService.GetAccessTokenAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _loggingService.Debug($"Monitor API request sent without a launcher token: {ex.Message}");
            return null;
        }
    }

    private async Task<ServerCatalogPage> LoadServersFileAsync(ServerCatalogQuery query, CancellationToken cancellationToken)
    {
        var servers = new List<LauncherServer>();
        if (File.Exists(ServersFilePath))
        {
            await using var stream = File.OpenRead(ServersFilePath);
            servers = await JsonSerializer.DeserializeAsync<List<LauncherServer>>(stream, JsonOptions, cancellationToken) ?? servers;
        }

        return new ServerCatalogPage
        {
            Items = servers.Skip((query.Page - 1) * query.PageSize).Take(query.PageSize).ToList(),
            TotalItems = servers.Count,
            Page = query.Page,
            PageSize = query.PageSize
        };
    }
}
