/*
 * Declares the service contracts the app's layers talk through: logging, loading and syncing the
 * server catalog, server queries, Steam Workshop status and downloads, per-item launch switches,
 * settings, access tokens, contact submissions, persisted mod state, file picking, mod validation
 * and game launching. Every Task-returning member takes an optional CancellationToken. Download
 * and validation calls report through an optional IProgress.
 */
using System.Collections.ObjectModel;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public interface ILoggingService
{
    /// <summary>
    /// ObservableCollection raises collection-change notifications as entries are added, so
    /// watchers need no separate event.
    /// </summary>
    ObservableCollection<LogEntry> Entries { get; }

    void SetLogDirectory(string path);

    void SetDebugLoggingEnabled(bool enabled);

    void Info(string message);

    void Debug(string message);

    void ModDebug(string message);

    void Warn(string message);

    void Error(string message);

    void Error(string message, Exception exception);
}

public interface IServerCatalogService
{
    string ServersFilePath { get; }

    Task<ServerCatalogPage> LoadAsync(ServerCatalogQuery? query = null, CancellationToken cancellationToken = default);

    Task<LauncherServer?> LoadServerDetailsAsync(LauncherServer server, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RequiredMod>> LoadRequiredModsAsync(LauncherServer server, CancellationToken cancellationToken = default);

    Task<ServerCatalogFacets> GetFacetsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Range and bucket are free strings defaulting to "24h" and "hour"; the nullable result means
    /// callers must handle a missing snapshot.
    /// </summary>
    Task<ServerPlayerMetricsSnapshot?> GetPlayerMetricsAsync(
        LauncherServer server,
        string range = "24h",
        string bucket = "hour",
        CancellationToken cancellationToken = default);

    Task SaveAsync(IEnumerable<LauncherServer> servers, CancellationToken cancellationToken = default);
}

public interface IServerManifestSyncService
{
    Task<IReadOnlyList<LauncherServer>> SyncAsync(IReadOnlyList<LauncherServer> servers, CancellationToken cancellationToken = default);
}

public interface IServerQueryService
{
    /// <summary>
    /// Mod discovery is on by default, so callers wanting only the basic query must pass false.
    /// </summary>
    Task<ServerQueryDiscoveryResult> DiscoverAsync(LauncherServer server, bool includeModDiscovery = true, CancellationToken cancellationToken = default);
}

public interface ISteamWorkshopService
{
    void RequestCancelDownload(string workshopId);

    void PrepareForShutdown();

    /// <summary>
    /// The token comes before forceFreshnessCheck, so forcing a check needs either a token argument
    /// or a named argument.
    /// </summary>
    Task<WorkshopItemStatusResult> CheckWorkshopItemStatus(
        string workshopId,
        CancellationToken cancellationToken = default,
        bool forceFreshnessCheck = false);

    Task<IReadOnlyDictionary<string, WorkshopItemStatusResult>> CheckWorkshopItemStatuses(
        IReadOnlyCollection<string> workshopIds,
        CancellationToken cancellationToken = default,
        bool forceFreshnessCheck = false);

    Task<bool> QueueWorkshopDownload(
        string workshopId,
        IProgress<WorkshopDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One IProgress receives reports for every requested item, and each report carries its own
    /// WorkshopId to tell them apart.
    /// </summary>
    Task<IReadOnlyDictionary<string, bool>> QueueWorkshopDownloads(
        IReadOnlyCollection<string> workshopIds,
        IProgress<WorkshopDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<WorkshopUnsubscribeResult> UnsubscribeWorkshopItem(
        string workshopId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WorkshopItemStatusResult>> ValidateWorkshopItems(CancellationToken cancellationToken = default);

    Task<string?> GetInstalledWorkshopFolder(string workshopId, CancellationToken cancellationToken = default);

    Task<bool> SupportsAutomatedDownloads(CancellationToken cancellationToken = default);
}

public interface ILaunchProfileService
{
    Task<LaunchState> GetLaunchStateAsync(string workshopId, bool defaultEnabled = true, CancellationToken cancellationToken = default);

    Task SetLaunchStateAsync(string workshopId, LaunchState launchState, CancellationToken cancellationToken = default);
}

/// <summary>
/// The provider returns WorkshopModStateSnapshot, an init-only counterpart of
/// WorkshopItemStatusResult; the single-item call may return null.
/// </summary>
public interface IWorkshopProvider
{
    Task<WorkshopModStateSnapshot?> GetStateAsync(
        string workshopId,
        CancellationToken cancellationToken = default,
        bool forceFreshnessCheck = false);

    Task<IReadOnlyDictionary<string, WorkshopModStateSnapshot>> GetStatesAsync(
        IReadOnlyCollection<string> workshopIds,
        CancellationToken cancellationToken = default,
        bool forceFreshnessCheck = false);
}

public interface IAppSettingsService
{
    string SettingsFilePath { get; }

    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}

public interface ILauncherAuthService
{
    string InstallId { get; }

    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    void InvalidateCachedToken();
}

public interface IContactService
{
    Task<ContactSubmitResult> SubmitAsync(
        string category,
        string message,
        string? email,
        string? playerName,
        CancellationToken cancellationToken = default);
}

public interface IModStateRepository
{
    Task<PersistedModState> GetAsync(string workshopId, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, PersistedModState>> GetAllAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(PersistedModState state, CancellationToken cancellationToken = default);
}

public interface IFilePickerService
{
    /// <summary>
    /// Both pickers are synchronous and return nullable strings, so callers must handle the case of
    /// no path being returned.
    /// </summary>
    string? PickFolder(string title, string initialPath);

    string? PickFile(string title, string filter, string initialPath);
}

public interface IModValidationService
{
    /// <summary>
    /// As with the workshop calls, progress follows the token, so passing it needs a token or a
    /// named argument; the client-only variant shares this exact signature.
    /// </summary>
    Task<IReadOnlyList<ModValidationResult>> ValidateServerAsync(
        LauncherServer server,
        AppSettings settings,
        CancellationToken cancellationToken = default,
        IProgress<ModValidationProgress>? progress = null);

    Task<IReadOnlyList<ModValidationResult>> ValidateServerClientOnlyAsync(
        LauncherServer server,
        AppSettings settings,
        CancellationToken cancellationToken = default,
        IProgress<ModValidationProgress>? progress = null);
}

public interface ILauncherService
{
    /// <summary>
    /// This is synchronous, so arguments can be built without launching; LaunchAsync takes the same
    /// three inputs plus a token.
    /// </summary>
    string BuildLaunchArguments(LauncherServer server, IEnumerable<RequiredMod> installedMods, AppSettings settings);

    Task<LaunchResult> LaunchAsync(
        LauncherServer server,
        IEnumerable<RequiredMod> installedMods,
        AppSettings settings,
        CancellationToken cancellationToken = default);
}
