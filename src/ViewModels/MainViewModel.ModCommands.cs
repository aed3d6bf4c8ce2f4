/*
 * Manages a server's mod catalog and its local Workshop mod folders, as part of the main view
 * model. Server snapshots are normalized, deep-copied LauncherServer records, and they are matched
 * by Id or by an address/port key. Server-mod and local-mod commands follow the same pattern: set
 * a per-mod status, optionally unsubscribe, delete the folder on a worker thread, queue a Workshop
 * download, then reload local mods or revalidate the selected server. Every command catches its
 * own exceptions, turns them into a failed status plus StatusText, and does not rethrow. Local mod
 * names and folder names are resolved by scanning mod.cpp, meta.cpp and subfolders.
 */
using System.Diagnostics;
using System.IO;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Null-safe overload that delegates to the Id-based lookup, so callers holding a model need no
    /// check of their own; -1 means not a favorite.
    /// </summary>
    private int FindFavoriteServerIndex(LauncherServer server)
    {
        if (server == null)
        {
            return -1;
        }

        return FindFavoriteServerIndex(server.Id);
    }

    /// <summary>
    /// Re-syncs persisted favorite and last-connected settings with a live server view model once
    /// it is known. Both updates are keyed by Id; a null server or a blank Id leaves everything
    /// untouched.
    /// </summary>
    private void RefreshCachedServerSnapshots(ServerViewModel? server)
    {
        if (server == null || string.IsNullOrWhiteSpace(server.Id))
        {
            return;
        }

        // Rewriting the stored favorite Id in place keeps its list position and replaces it with
        // the trimmed form of the live Id.
        var favoriteIndex = FindFavoriteServerIndex(server.Id);
        if (favoriteIndex >= 0)
        {
            _settings.FavoriteServerIds[favoriteIndex] = server.Id.Trim();
            server.SetFavorite(true);
        }

        // The Id is compared case-insensitively and untrimmed against LastConnectedServerId; any
        // other server stops here.
        if (!string.Equals(server.Id, LastConnectedServerId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.LastConnectedServerId = server.Id.Trim();
        // The stored LastConnectedServer is cleared and the live view model becomes the preview,
        // then listeners are notified so bindings re-read it.
        _settings.LastConnectedServer = null;
        SetLastConnectedServerPreview(server);
        RaiseLastConnectedServerChanged();
    }

    /// <summary>
    /// True only when an incoming empty mod list should not wipe mods already on the server. That
    /// needs no incoming mods, no manifest revision, timestamp, source or truth level on the model,
    /// and existing required mods or a positive reported count.
    /// </summary>
    private static bool ShouldPreserveExistingModCatalog(
        ServerViewModel server,
        IReadOnlyCollection<RequiredMod> requiredMods)
    {
        if (server == null || requiredMods.Count > 0)
        {
            return false;
        }

        var incomingRevision = server.Model.ApiManifestRevision;
        var incomingGeneratedAtUtc = server.Model.ApiManifestGeneratedAtUtc;
        var incomingManifestSource = server.Model.ApiManifestSource;
        var incomingTruthLevel = server.Model.ApiManifestTruthLevel;
        // Any manifest metadata means the empty list is authoritative, so the existing catalog is
        // not kept.
        if (incomingRevision != null || incomingGeneratedAtUtc != null || !string.IsNullOrWhiteSpace(incomingManifestSource) || !string.IsNullOrWhiteSpace(incomingTruthLevel))
        {
            return false;
        }

        if (server.Model.RequiredMods.Count > 0)
        {
            return true;
        }

        // A null ReportedModCount fails the pattern, so a null or zero count with no existing mods
        // returns false.
        return server.Model.ReportedModCount is > 0;
    }

    /// <summary>
    /// Decides whether a visible server's mod list needs a reload. Cached favorite snapshots and
    /// the exact last-connected preview instance always do. Otherwise only a server with no mods
    /// and no reported count does; a reported count of 0 with no mods returns false.
    /// </summary>
    private bool ShouldRefreshVisibleServerModCatalog(ServerViewModel? server)
    {
        if (server == null)
        {
            return false;
        }

        // ReferenceEquals matches the preview object itself, not just any server sharing its Id.
        if (server.Model.IsCachedFavoriteSnapshot || ReferenceEquals(server, LastConnectedServerPreview))
        {
            return true;
        }

        if (server.Mods.Count == 0)
        {
            return server.Model.ReportedModCount == null;
        }

        return false;
    }

    /// <summary>
    /// Replacement, as opposed to merging, applies only to cached snapshots and the preview
    /// instance, the same first condition as the refresh check.
    /// </summary>
    private bool ShouldReplaceVisibleServerModCatalog(ServerViewModel server)
    {
        return server != null
            && (server.Model.IsCachedFavoriteSnapshot || ReferenceEquals(server, LastConnectedServerPreview));
    }

    /// <summary>
    /// Builds a detached, normalized copy of a server. Strings are trimmed with null mapped to
    /// empty, negative ports are clamped to 0 and the country code is upper-cased. Tags [" pvp",
    /// "PVP", ""] become ["pvp"], since blanks are dropped and duplicates are removed
    /// case-insensitively, keeping the first. Returns null when the source or its Id is missing.
    /// </summary>
    private static LauncherServer? CreateServerSnapshot(LauncherServer source, bool isCachedFavoriteSnapshot = false)
    {
        if (source == null || string.IsNullOrWhiteSpace(source.Id))
        {
            return null;
        }

        return new LauncherServer
        {
            Id = source.Id.Trim(),
            Status = source.Status?.Trim() ?? string.Empty,
            IsPromoted = source.IsPromoted,
            IsCachedFavoriteSnapshot = isCachedFavoriteSnapshot,
            Name = source.Name?.Trim() ?? string.Empty,
            Description = source.Description?.Trim() ?? string.Empty,
            IP = source.IP?.Trim() ?? string.Empty,
            Port = Math.Max(0, source.Port),
            QueryPort = Math.Max(0, source.QueryPort),
            MapName = source.MapName?.Trim() ?? string.Empty,
            CurrentPlayers = source.CurrentPlayers,
            MaxPlayers = source.MaxPlayers,
            ApiPingMilliseconds = source.ApiPingMilliseconds,
            ClientPingMilliseconds = source.ClientPingMilliseconds,
            IsPasswordProtected = source.IsPasswordProtected,
            BannerImage = source.BannerImage?.Trim() ?? string.Empty,
            Category = source.Category?.Trim() ?? string.Empty,
            CountryCode = source.CountryCode?.Trim().ToUpperInvariant() ?? string.Empty,
            RConPort = Math.Max(0, source.RConPort),
            ModManifestSource = source.ModManifestSource?.Trim() ?? string.Empty,
            UseQueryOnlyModDiscovery = source.UseQueryOnlyModDiscovery,
            ReportedModCount = source.ReportedModCount,
            ApiManifestRevision = source.ApiManifestRevision,
            ApiManifestGeneratedAtUtc = source.ApiManifestGeneratedAtUtc,
            ApiManifestTruthLevel = source.ApiManifestTruthLevel?.Trim() ?? string.Empty,
            ApiManifestSource = source.ApiManifestSource?.Trim() ?? string.Empty,
            Tags = (source.Tags ?? new List<string>())
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Select(tag => tag.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            RequiredMods = (source.RequiredMods ?? new List<RequiredMod>())
                .Where(mod => !string.IsNullOrWhiteSpace(mod.WorkshopId))
                .Select(CloneRequiredMod)
                .ToList()
        };
    }

    /// <summary>
    /// Field-by-field copy so a snapshot's mods share no instance with the source list, with
    /// strings trimmed and nulls mapped to empty.
    /// </summary>
    private static RequiredMod CloneRequiredMod(RequiredMod source)
    {
        return new RequiredMod
        {
            WorkshopId = source.WorkshopId?.Trim() ?? string.Empty,
            Name = source.Name?.Trim() ?? string.Empty,
            FolderName = source.FolderName?.Trim() ?? string.Empty,
            Optional = source.Optional,
            LoadOrder = source.LoadOrder,
            VersionTag = source.VersionTag?.Trim() ?? string.Empty,
            UpdatedAtUtc = source.UpdatedAtUtc,
            Revision = source.Revision,
            SteamManifestId = source.SteamManifestId?.Trim() ?? string.Empty,
            TruthLevel = source.TruthLevel?.Trim() ?? string.Empty,
            Source = source.Source?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Two servers match on equal non-blank Ids (case-insensitive). Failing that, they match on
    /// equal identity keys, which requires the left server to have an address. A null on either
    /// side never matches.
    /// </summary>
    private static bool ServerMatches(LauncherServer? left, LauncherServer? right)
    {
        if (left == null || right == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(left.Id) &&
            !string.IsNullOrWhiteSpace(right.Id) &&
            string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var leftIdentity = BuildServerIdentityKey(left);
        var rightIdentity = BuildServerIdentityKey(right);

        return !string.IsNullOrWhiteSpace(leftIdentity)
            && string.Equals(leftIdentity, rightIdentity, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A server is usable when it has an Id plus at least one of a name, an IP, a positive game
    /// port or a positive query port.
    /// </summary>
    private static bool HasUsableServerDetails(LauncherServer server)
    {
        return server != null
            && !string.IsNullOrWhiteSpace(server.Id)
            && (!string.IsNullOrWhiteSpace(server.Name)
                || !string.IsNullOrWhiteSpace(server.IP)
                || server.Port > 0
                || server.QueryPort > 0);
    }

    /// <summary>
    /// Builds "ADDRESS:gamePort:queryPort"; the query port falls back to the game port when it is
    /// not positive. For example, IP "myhost", Port 2302 and QueryPort 0 give "MYHOST:2302:2302". A
    /// blank address returns empty, which ServerMatches treats as no identity.
    /// </summary>
    private static string BuildServerIdentityKey(LauncherServer server)
    {
        if (server == null)
        {
            return string.Empty;
        }

        var address = server.IP?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(address))
        {
            return string.Empty;
        }

        var gamePort = Math.Max(0, server.Port);
        var queryPort = Math.Max(0, server.QueryPort > 0 ? server.QueryPort : server.Port);
        return $"{address.ToUpperInvariant()}:{gamePort}:{queryPort}";
    }

    /// <summary>
    /// Persists the whole settings object, not just the name. On failure it logs and sets a status;
    /// it never throws.
    /// </summary>
    private async Task SavePlayerNameAsync()
    {
        try
        {
            await _appSettingsService.SaveAsync(_settings);
            _loggingService.Debug($"Player name saved: {_settings.IngameName}");
        }
        catch (Exception ex)
        {
            _loggingService.Error("Failed to save player name.", ex);
            StatusText = "Player name save failed";
        }
    }

    /// <summary>
    /// Saves the full settings as well. Unlike the player-name save, a failure here is only logged
    /// and leaves StatusText unchanged.
    /// </summary>
    private async Task SaveLastSelectedServerAsync()
    {
        try
        {
            await _appSettingsService.SaveAsync(_settings);
            _loggingService.Debug($"Last selected server saved: {_settings.LastSelectedServerId}; last connected: {_settings.LastConnectedServerId}");
        }
        catch (Exception ex)
        {
            _loggingService.Error("Failed to save last selected server.", ex);
        }
    }

    /// <summary>
    /// Server-mod repair: delete the resolved local folder if it exists, then queue a fresh
    /// Workshop download. Deletion happens before queueing, so a queue failure leaves the mod
    /// without local files.
    /// </summary>
    private async Task ReinstallModAsync(ModItemViewModel mod)
    {
        try
        {
            _loggingService.Info($"Single mod repair requested: {mod.Name} [{mod.WorkshopId}]");
            ApplyServerModPreparingStatus(mod, "Repair flow started.");
            if (!string.IsNullOrWhiteSpace(mod.ResolvedPath) && Directory.Exists(mod.ResolvedPath))
            {
                ApplyServerModCleaningStatus(mod, "Removing local cache from " + mod.ResolvedPath);
                _loggingService.ModDebug("REPAIR single deleting local folder mod=" + mod.Name + " path=" + mod.ResolvedPath);
                await DeleteDirectoryAsync(mod.ResolvedPath);
                _loggingService.ModDebug("REPAIR single delete-complete mod=" + mod.Name + " path=" + mod.ResolvedPath);
                _loggingService.Info("Deleted local mod folder for reinstall: " + mod.Name + " -> " + mod.ResolvedPath);
            }
            else
            {
                _loggingService.ModDebug("REPAIR single delete-skip mod=" + mod.Name + " reason=no-local-folder");
            }
            ApplyServerModQueueingStatus(mod, "Requesting Workshop download.");
            var queued = await QueueWorkshopDownloadWithProgressAsync(mod);
            // Three outcomes: queued; not queued but the mod already shows a download failure,
            // whose details are shown; or not queued with no failure, where the Steam button is
            // suggested.
            StatusText = queued
                ? "Reinstall queued for " + mod.Name
                : IsDownloadFailureStatus(mod)
                    ? "Workshop download failed for " + mod.Name + ": " + mod.Details
                    : "Automatic redownload is unavailable for " + mod.Name + ". Use the Steam button if needed.";
            _loggingService.ModDebug($"REPAIR single queued={queued} mod={mod.Name} workshopId={mod.WorkshopId}");
            if (queued && SelectedServer != null)
            {
                _loggingService.Info($"Single mod repair queued for '{mod.Name}'. Delayed validation refresh scheduled.");
                // The refresh is not awaited. It is keyed by the workshop Id and given a 4000
                // delay argument so validation can see the download's result.
                ScheduleSelectedServerValidationRefreshAsync(SelectedServer, $"single-repair:{mod.WorkshopId}", 4000);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the folder delete, marks the mod as repair-failed
            // with the exception message.
            ApplyServerModRepairFailedStatus(mod, ex.Message);
            _loggingService.Error("Failed to reinstall mod '" + mod.Name + "'.", ex);
            StatusText = "Reinstall failed for " + mod.Name;
        }
    }

    /// <summary>
    /// Makes the given server the selection, then queues one mod's download. The StatusText choice
    /// mirrors the repair flow, and the delayed refresh targets the passed server.
    /// </summary>
    public async Task DownloadServerModAsync(ServerViewModel server, ModItemViewModel mod)
    {
        try
        {
            SelectedServer = server;
            ApplyServerModQueueingStatus(mod, "Requesting Workshop download.");
            var queued = await QueueWorkshopDownloadWithProgressAsync(mod);
            StatusText = queued
                ? "Download queued for " + mod.Name
                : IsDownloadFailureStatus(mod)
                    ? "Workshop download failed for " + mod.Name + ": " + mod.Details
                    : "Automatic download is unavailable for " + mod.Name + ".";
            if (queued)
            {
                ScheduleSelectedServerValidationRefreshAsync(server, $"single-download:{mod.WorkshopId}", 4000);
            }
        }
        catch (Exception ex)
        {
            ApplyServerModDownloadFailedStatus(mod, ex.Message);
            _loggingService.Error("Failed to download mod '" + mod.Name + "'.", ex);
            StatusText = "Download failed for " + mod.Name;
        }
    }

    /// <summary>
    /// Removes a server mod's local files. Unsubscribe runs in both branches, whenever the setting
    /// allows it, before any deletion. The selected server is then revalidated with the current
    /// _selectedServerValidationVersion.
    /// </summary>
    public async Task DeleteServerModAsync(ServerViewModel server, ModItemViewModel mod)
    {
        try
        {
            SelectedServer = server;

            ApplyServerModPreparingStatus(mod, "Resolving local install folder.");
            var installedFolder = mod.ResolvedPath;
            if (string.IsNullOrWhiteSpace(installedFolder))
            {
                // When the view model has no ResolvedPath, the Workshop service is asked where the
                // item is installed.
                installedFolder = await _steamWorkshopService.GetInstalledWorkshopFolder(mod.WorkshopId);
            }

            if (!string.IsNullOrWhiteSpace(installedFolder) && Directory.Exists(installedFolder))
            {
                await TryUnsubscribeWorkshopOnDeleteAsync(mod.WorkshopId, mod.Name);

                ApplyServerModDeletingStatus(mod, "Removing local cache from " + installedFolder);
                await DeleteDirectoryAsync(installedFolder);
                _loggingService.Info("Deleted local mod folder for server mod delete: " + mod.Name + " -> " + installedFolder);
                // The message follows the unsubscribe setting, not the unsubscribe result, which
                // is only logged.
                StatusText = _settings.UnsubscribeWorkshopOnModDelete
                    ? "Deleted local cache and requested Workshop unsubscribe for " + mod.Name
                    : "Deleted local cache for " + mod.Name;
            }
            else
            {
                await TryUnsubscribeWorkshopOnDeleteAsync(mod.WorkshopId, mod.Name);
                ApplyServerModNotFoundStatus(mod, "No local cache folder was found for this mod.");
                StatusText = _settings.UnsubscribeWorkshopOnModDelete
                    ? "No local cache found for " + mod.Name + ". Workshop unsubscribe was requested."
                    : "No local cache found for " + mod.Name;
            }

            await ValidateSelectedServerCoreAsync(false, _selectedServerValidationVersion, true);
        }
        catch (Exception ex)
        {
            ApplyServerModDeleteFailedStatus(mod, ex.Message);
            _loggingService.Error("Failed to delete server mod '" + mod.Name + "'.", ex);
            StatusText = "Delete failed for " + mod.Name;
        }
    }

    /// <summary>
    /// Runs the recursive delete on the thread pool so large folders do not block the caller. A
    /// folder already gone is a no-op; other IO errors surface through the awaited task into the
    /// caller's catch.
    /// </summary>
    private static Task DeleteDirectoryAsync(string path)
    {
        return Task.Run(() =>
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        });
    }

    /// <summary>
    /// Returns null when unsubscribe is disabled or the Id is not all digits after trimming, so "
    /// 12345 " passes and "12a" is skipped. Otherwise it returns the service result. An exception
    /// becomes an unsuccessful result carrying its message, so a delete can go on after an
    /// unsubscribe error.
    /// </summary>
    private async Task<WorkshopUnsubscribeResult?> TryUnsubscribeWorkshopOnDeleteAsync(string workshopId, string modName)
    {
        if (!_settings.UnsubscribeWorkshopOnModDelete)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(workshopId) || !workshopId.Trim().All(char.IsDigit))
        {
            _loggingService.ModDebug($"UNSUBSCRIBE skipped mod={modName} reason=invalid-workshop-id id={workshopId}");
            return null;
        }

        try
        {
            StatusText = $"Unsubscribing from Workshop for {modName}...";
            _loggingService.Info($"Workshop unsubscribe requested before deleting mod '{modName}' [{workshopId}].");

            // The untrimmed workshopId is what the service receives.
            var result = await _steamWorkshopService.UnsubscribeWorkshopItem(workshopId);
            if (result.Success)
            {
                _loggingService.Info($"Workshop unsubscribe completed for '{modName}' [{workshopId}]: {result.Message}");
            }
            else
            {
                _loggingService.Warn($"Workshop unsubscribe failed for '{modName}' [{workshopId}]: {result.Message}");
            }

            return result;
        }
        catch (Exception ex)
        {
            _loggingService.Warn($"Workshop unsubscribe threw for '{modName}' [{workshopId}]: {ex.Message}");
            return new WorkshopUnsubscribeResult(workshopId, false, true, ex.Message);
        }
    }

    /// <summary>
    /// UseShellExecute hands the Workshop URL to the OS default handler. The method is synchronous;
    /// the final await only satisfies the async signature.
    /// </summary>
    private async Task OpenServerModWorkshopAsync(ModItemViewModel mod)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = mod.WorkshopUrl,
                UseShellExecute = true
            });

            StatusText = "Opened workshop page for " + mod.Name;
        }
        catch (Exception ex)
        {
            _loggingService.Error("Failed to open workshop page for '" + mod.Name + "'.", ex);
            StatusText = "Open failed for " + mod.Name;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Same shell-open flow as the server-mod variant, for a local mod's Workshop URL.
    /// </summary>
    private async Task OpenLocalModWorkshopAsync(LocalWorkshopModViewModel mod)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = mod.WorkshopUrl,
                UseShellExecute = true
            });

            StatusText = "Opened workshop page for " + mod.Name;
        }
        catch (Exception ex)
        {
            _loggingService.Error("Failed to open workshop page for '" + mod.Name + "'.", ex);
            StatusText = "Open failed for " + mod.Name;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Local repair checks download support before touching files, so mods that cannot be
    /// re-fetched automatically keep their files. When support exists, the folder is deleted, a
    /// download is queued with live progress, and the local list is reloaded.
    /// </summary>
    private async Task RepairLocalModAsync(LocalWorkshopModViewModel mod)
    {
        try
        {
            ApplyLocalModPreparingStatus(mod, "Preparing local repair...");
            _loggingService.Info($"Local mod repair requested: {mod.Name} [{mod.WorkshopId}]");
            var supportsAutomatedDownloads = await _steamWorkshopService.SupportsAutomatedDownloads();
            _loggingService.ModDebug($"REPAIR local mod={mod.Name} supportsAutomatedDownloads={supportsAutomatedDownloads}");

            if (!supportsAutomatedDownloads)
            {
                ApplyLocalModOpenSteamStatus(mod, "Automatic repair download is unavailable.");
                // The message in this branch depends on the negated result of a progress-less
                // QueueWorkshopDownload call.
                var fallbackOpened = !await _steamWorkshopService.QueueWorkshopDownload(mod.WorkshopId);
                StatusText = fallbackOpened
                    ? $"Automatic repair download is unavailable for {mod.Name}. Local files were kept. Use the Steam button if needed."
                    : $"Repair could not start for {mod.Name}";
                return;
            }

            if (Directory.Exists(mod.FolderPath))
            {
                ApplyLocalModDeletingProgress(mod, "Removing local mod files...", StatusBrushCaution);
                _loggingService.ModDebug("REPAIR local delete-start mod=" + mod.Name + " path=" + mod.FolderPath);
                await DeleteDirectoryAsync(mod.FolderPath);
                _loggingService.ModDebug("REPAIR local delete-complete mod=" + mod.Name + " path=" + mod.FolderPath);
                _loggingService.Info("Deleted local mod folder for repair: " + mod.Name + " -> " + mod.FolderPath);
            }
            else
            {
                ApplyLocalModLocalOkStatus(mod, "No local folder needed removal.");
                _loggingService.ModDebug("REPAIR local delete-skip mod=" + mod.Name + " reason=no-local-folder");
            }

            ApplyLocalModQueuedProgress(mod, "Waiting for Workshop download output...");
            // Progress<T> posts updates to the synchronization context captured here, so
            // ApplyLocalWorkshopDownloadProgress runs on the creating context.
            var progress = new Progress<WorkshopDownloadProgress>(update => ApplyLocalWorkshopDownloadProgress(mod, update));
            var downloadQueued = await _steamWorkshopService.QueueWorkshopDownload(mod.WorkshopId, progress);
            _loggingService.ModDebug($"REPAIR local queued={downloadQueued} mod={mod.Name} workshopId={mod.WorkshopId}");
            if (!downloadQueued)
            {
                ApplyAutomaticDownloadUnavailableStatus(mod);
            }
            if (downloadQueued)
            {
                ApplyLocalModWaitingForSteamStatus(mod, "Workshop download queued. Waiting for install...");
            }
            else
            {
                ApplyLocalModOpenSteamStatus(mod, "Automatic repair download is unavailable.");
            }

            // The list reload happens whether or not the download was queued, so a deleted folder
            // is reflected either way.
            await LoadLocalModsAsync();

            if (downloadQueued && SelectedServer != null)
            {
                ScheduleSelectedServerValidationRefreshAsync(SelectedServer, $"local-repair:{mod.WorkshopId}", 4000);
            }

            // The final StatusText overwrites any status set during the download progress
            // callbacks.
            StatusText = downloadQueued
                ? $"Steam download started for {mod.Name}. Waiting for install..."
                : $"Automatic repair download is unavailable for {mod.Name}. Use the Steam button if needed.";
        }
        catch (Exception ex)
        {
            ApplyLocalModRepairFailedStatus(mod, ex.Message);
            _loggingService.Error("Failed to repair local mod '" + mod.Name + "'.", ex);
            StatusText = "Repair failed for " + mod.Name;
        }
    }

    /// <summary>
    /// Single local delete: optional unsubscribe first, then folder removal, a local list reload,
    /// and revalidation only if a server is selected.
    /// </summary>
    private async Task DeleteLocalModAsync(LocalWorkshopModViewModel mod)
    {
        try
        {
            ApplyLocalModPreparingStatus(mod, "Preparing local delete...");
            var unsubscribeResult = await TryUnsubscribeWorkshopOnDeleteAsync(mod.WorkshopId, mod.Name);

            if (Directory.Exists(mod.FolderPath))
            {
                // Mentions the unsubscribe only when it actually succeeded; a null result
                // (disabled or invalid Id) gives the plain message.
                ApplyLocalModDeletingProgress(
                    mod,
                    unsubscribeResult?.Success == true
                        ? "Unsubscribed. Removing local cache files..."
                        : "Removing local cache files...",
                    "#ff8d8d");
                _loggingService.ModDebug("DELETE local delete-start mod=" + mod.Name + " path=" + mod.FolderPath);
                await DeleteDirectoryAsync(mod.FolderPath);
                _loggingService.ModDebug("DELETE local delete-complete mod=" + mod.Name + " path=" + mod.FolderPath);
                _loggingService.Info("Deleted local mod folder: " + mod.Name + " -> " + mod.FolderPath);
            }
            else
            {
                ApplyLocalModAlreadyRemovedStatus(mod, "Local folder was already missing.");
            }

            ApplyLocalModRefreshingProgress(mod, "Refreshing local mod list...");
            await LoadLocalModsAsync();
            if (SelectedServer != null)
            {
                await ValidateSelectedServerCoreAsync(false, _selectedServerValidationVersion, true);
            }

            // This message is again driven by the setting; the non-unsubscribe wording notes that
            // Steam may restore the files.
            StatusText = _settings.UnsubscribeWorkshopOnModDelete
                ? "Removed local cache for " + mod.Name + " and requested Workshop unsubscribe."
                : "Removed local cache for " + mod.Name + ". Steam may restore it later if still subscribed.";
        }
        catch (Exception ex)
        {
            ApplyLocalModDeleteFailedStatus(mod, ex.Message);
            _loggingService.Error("Failed to delete local mod '" + mod.Name + "'.", ex);
            StatusText = "Delete failed for " + mod.Name;
        }
    }

    /// <summary>
    /// Deletes every local mod and returns counts plus a formatted freed size. The loop runs over a
    /// copy of LocalMods, so it sees a fixed set even though the list is reloaded afterwards.
    /// </summary>
    public async Task<(int DeletedCount, int FailedCount, string FreedSpace)> DeleteAllLocalModsAsync()
    {
        var snapshot = LocalMods.ToList();
        if (snapshot.Count == 0)
        {
            StatusText = "No local mods to delete";
            return (0, 0, FormatBytes(0));
        }

        var deletedCount = 0;
        var failedCount = 0;
        long freedBytes = 0;

        foreach (var mod in snapshot)
        {
            // A per-mod try lets one failure be counted and the loop go on with the remaining
            // mods.
            try
            {
                ApplyLocalModPreparingStatus(mod, "Preparing local delete...");
                var unsubscribeResult = await TryUnsubscribeWorkshopOnDeleteAsync(mod.WorkshopId, mod.Name);

                if (Directory.Exists(mod.FolderPath))
                {
                    ApplyLocalModDeletingProgress(
                        mod,
                        unsubscribeResult?.Success == true
                            ? "Unsubscribed. Removing local cache files..."
                            : "Removing local cache files...",
                        "#ff8d8d");
                    _loggingService.ModDebug("DELETE all local delete-start mod=" + mod.Name + " path=" + mod.FolderPath);
                    await DeleteDirectoryAsync(mod.FolderPath);
                    _loggingService.ModDebug("DELETE all local delete-complete mod=" + mod.Name + " path=" + mod.FolderPath);

                    _loggingService.Info("Deleted local mod folder during delete-all: " + mod.Name + " -> " + mod.FolderPath);
                    deletedCount++;
                    // Freed space is the mod's recorded SizeBytes, with negatives treated as 0,
                    // and is added only for folders actually deleted; nothing is measured on disk.
                    freedBytes += Math.Max(0L, mod.SizeBytes);
                }
                else
                {
                    // A missing folder counts as neither deleted nor failed.
                    ApplyLocalModAlreadyRemovedStatus(mod, "Local folder was already missing.");
                }
            }
            catch (Exception ex)
            {
                failedCount++;
                ApplyLocalModDeleteFailedStatus(mod, ex.Message);
                _loggingService.Error("Failed to delete local mod during delete-all '" + mod.Name + "'.", ex);
            }
        }

        await LoadLocalModsAsync();

        if (SelectedServer != null)
        {
            await ValidateSelectedServerCoreAsync(false, _selectedServerValidationVersion, true);
        }

        // For example, three mods where one folder is missing and one delete throws give "Deleted
        // 1 local mods, 1 failed". All mods missing gives "No local mods were deleted".
        StatusText = failedCount > 0
            ? $"Deleted {deletedCount} local mods, {failedCount} failed"
            : deletedCount == 0
                ? "No local mods were deleted"
                : $"Deleted {deletedCount} local mods";

        return (deletedCount, failedCount, FormatBytes(freedBytes));
    }

    /// <summary>
    /// Name lookup order: the given or discovered mod.cpp, then meta.cpp in the workshop root, then
    /// the folder name itself. A file is used only when it yields a non-blank quoted name.
    /// </summary>
    private static async Task<string> ReadLocalModNameAsync(string workshopDirectory, string? modCppPath = null)
    {
        modCppPath ??= FindPreferredLocalModCppPath(workshopDirectory);

        if (!string.IsNullOrWhiteSpace(modCppPath))
        {
            var fromModCpp = await ReadQuotedNameFieldAsync(modCppPath);
            if (!string.IsNullOrWhiteSpace(fromModCpp))
            {
                return fromModCpp;
            }
        }

        var metaPath = Path.Combine(workshopDirectory, "meta.cpp");
        if (File.Exists(metaPath))
        {
            var fromMeta = await ReadQuotedNameFieldAsync(metaPath);
            if (!string.IsNullOrWhiteSpace(fromMeta))
            {
                return fromMeta;
            }
        }

        return Path.GetFileName(workshopDirectory);
    }

    /// <summary>
    /// Returns the text between the first and last double quote on the first trimmed line starting
    /// with "name" (any case). For example, name = "My Mod"; gives My Mod. A "name" line without a
    /// quoted pair is skipped and the scan continues; no match returns null.
    /// </summary>
    private static async Task<string?> ReadQuotedNameFieldAsync(string filePath)
    {
        var lines = await File.ReadAllLinesAsync(filePath);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("name", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var firstQuote = line.IndexOf('"');
            var lastQuote = line.LastIndexOf('"');
            if (firstQuote >= 0 && lastQuote > firstQuote)
            {
                return line.Substring(firstQuote + 1, lastQuote - firstQuote - 1).Trim();
            }
        }

        return null;
    }

    private static string? FindPreferredLocalModCppPath(string workshopDirectory)
    {
        var rootPath = Path.Combine(workshopDirectory, "mod.cpp");
        if (File.Exists(rootPath))
        {
            return rootPath;
        }

        return Directory.EnumerateFiles(workshopDirectory, "mod.cpp", SearchOption.AllDirectories)
            .Select(path => new
            {
                Path = path,
                Parent = Path.GetFileName(Path.GetDirectoryName(path)),
                Depth = Path.GetRelativePath(workshopDirectory, path)
                    .Count(character => character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar)
            })
            .OrderByDescending(entry => !string.IsNullOrWhiteSpace(entry.Parent) && entry.Parent.StartsWith("@", StringComparison.Ordinal))
            .ThenBy(entry => IsGenericLocalModFolderName(entry.Parent))
            .ThenBy(entry => entry.Depth)
            .Select(entry => entry.Path)
            .FirstOrDefault();
    }

    /// <summary>
    /// Prefers the folder holding the chosen mod.cpp when it differs from the root (ignoring
    /// trailing separators and case) and is not generic. Otherwise it takes the first non-generic
    /// immediate subfolder, preferring names starting with "@". It returns null if every subfolder
    /// is generic or there are none.
    /// </summary>
    private static string? ResolveLocalModFolderName(string workshopDirectory, string? modCppPath)
    {
        if (!string.IsNullOrWhiteSpace(modCppPath))
        {
            var preferredDirectory = Path.GetDirectoryName(modCppPath);
            if (!string.IsNullOrWhiteSpace(preferredDirectory) &&
                !string.Equals(
                    preferredDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    workshopDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                var directoryName = Path.GetFileName(preferredDirectory);
                if (!string.IsNullOrWhiteSpace(directoryName) && !IsGenericLocalModFolderName(directoryName))
                {
                    return directoryName;
                }
            }
        }

        return Directory.EnumerateDirectories(workshopDirectory)
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .OrderByDescending(name => name.StartsWith("@", StringComparison.Ordinal))
            .ThenByDescending(name => !IsGenericLocalModFolderName(name))
            .FirstOrDefault(name => !IsGenericLocalModFolderName(name));
    }

    /// <summary>
    /// Only addons, keys and meta, after trimming and ignoring case, count as generic. Null or
    /// blank names are not generic.
    /// </summary>
    private static bool IsGenericLocalModFolderName(string? name)
    {
        return (name?.Trim()) switch
        {
            null or "" => false,
            var value when value.Equals("addons", StringComparison.OrdinalIgnoreCase) => true,
            var value when value.Equals("keys", StringComparison.OrdinalIgnoreCase) => true,
            var value when value.Equals("meta", StringComparison.OrdinalIgnoreCase) => true,
            _ => false
        };
    }
}
