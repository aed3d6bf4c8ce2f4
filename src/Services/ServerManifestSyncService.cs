/*
 * Refreshes a list of launcher servers from per-server mod manifests, which are downloaded over
 * HTTP(S) or read from a local JSON file. SyncAsync walks the servers in order and adds exactly
 * one entry per input to its result. Each entry is either the untouched server or the same
 * instance updated by ApplyManifest. LoadManifestAsync picks the transport from the source string.
 * Any failure other than cancellation is logged and leaves that server unchanged.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Linq;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class ServerManifestSyncService : IServerManifestSyncService
{
    /// <summary>
    /// Case-insensitive matching accepts manifest property names in any casing; only
    /// deserialization uses these options here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// One client is shared by all downloads, and each download is cut off after 15 seconds. A
    /// timeout throws while the caller's token is not cancelled, so SyncAsync catches it like any
    /// other failure.
    /// </summary>
    private static readonly HttpClient ManifestHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly ILoggingService _loggingService;

    public ServerManifestSyncService(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    public async Task<IReadOnlyList<LauncherServer>> SyncAsync(IReadOnlyList<LauncherServer> servers, CancellationToken cancellationToken = default)
    {
        var synced = new List<LauncherServer>();

        foreach (var server in servers)
        {
            // Servers that discover mods by query alone, or that name no manifest source, pass
            // through unchanged.
            if (server.UseQueryOnlyModDiscovery)
            {
                synced.Add(server);
                continue;
            }

            if (string.IsNullOrWhiteSpace(server.ModManifestSource))
            {
                synced.Add(server);
                continue;
            }

            // The catch filter lets exceptions escape once cancellation is requested, so a
            // cancelled sync throws instead of returning a partial list. Network, timeout and JSON
            // errors only skip the affected server.
            try
            {
                var manifest = await LoadManifestAsync(server.ModManifestSource, cancellationToken);
                // Null comes from a missing local file or a JSON body of literal null; the server
                // is kept as is and no success is logged.
                if (manifest is null)
                {
                    synced.Add(server);
                    continue;
                }

                synced.Add(ApplyManifest(server, manifest));
                _loggingService.Info($"Server manifest synchronized for '{server.Name}' from {server.ModManifestSource}.");
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _loggingService.Error($"Server manifest sync failed for '{server.Name}'.", ex);
                synced.Add(server);
            }
        }

        return synced;
    }

    private async Task<ServerModManifest?> LoadManifestAsync(string source, CancellationToken cancellationToken)
    {
        // Only absolute http or https URIs are downloaded; any other scheme or plain string is
        // treated as a filesystem path.
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            var json = await ManifestHttpClient.GetStringAsync(uri, cancellationToken);
            return JsonSerializer.Deserialize<ServerModManifest>(json, JsonOptions);
        }

        // Relative paths resolve against the application's base directory, not the working
        // directory; for example, "manifests/a.json" becomes that directory plus manifests/a.json.
        var fullPath = Path.IsPathRooted(source)
            ? source
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, source));

        if (!File.Exists(fullPath))
        {
            _loggingService.Warn($"Server manifest source not found: {fullPath}");
            return null;
        }

        await using var stream = File.OpenRead(fullPath);
        return await JsonSerializer.DeserializeAsync<ServerModManifest>(stream, JsonOptions, cancellationToken);
    }

    /// <summary>
    /// Updates and returns the same server instance. Blank strings, null ports and empty tag lists
    /// in the manifest keep the server's current values. A non-null RequiredMods list, even an
    /// empty one, replaces the server's mods.
    /// </summary>
    private static LauncherServer ApplyManifest(LauncherServer server, ServerModManifest manifest)
    {
        server.Name = string.IsNullOrWhiteSpace(manifest.Name) ? server.Name : manifest.Name!;
        server.Description = string.IsNullOrWhiteSpace(manifest.Description) ? server.Description : manifest.Description!;
        server.IP = string.IsNullOrWhiteSpace(manifest.IP) ? server.IP : manifest.IP!;
        server.Port = manifest.Port ?? server.Port;
        server.QueryPort = manifest.QueryPort ?? server.QueryPort;
        server.RConPort = manifest.RConPort ?? server.RConPort;
        server.BannerImage = string.IsNullOrWhiteSpace(manifest.BannerImage) ? server.BannerImage : manifest.BannerImage!;
        server.Category = string.IsNullOrWhiteSpace(manifest.Category) ? server.Category : manifest.Category!;
        server.Tags = manifest.Tags is { Count: > 0 } ? manifest.Tags : server.Tags;
        // Mods are copied into new RequiredMod objects sorted by LoadOrder. OrderBy is stable, so
        // mods with equal LoadOrder keep their manifest order.
        server.RequiredMods = manifest.RequiredMods is null
            ? server.RequiredMods
            : manifest.RequiredMods
                .OrderBy(mod => mod.LoadOrder)
                .Select(mod => new RequiredMod
                {
                    WorkshopId = mod.WorkshopId,
                    Name = mod.Name,
                    FolderName = mod.FolderName,
                    Optional = mod.Optional,
                    LoadOrder = mod.LoadOrder,
                    VersionTag = mod.VersionTag,
                    UpdatedAtUtc = mod.UpdatedAtUtc,
                    Revision = mod.Revision,
                    SteamManifestId = mod.SteamManifestId,
                    TruthLevel = mod.TruthLevel,
                    Source = mod.Source
                })
                .ToList();

        return server;
    }
}
