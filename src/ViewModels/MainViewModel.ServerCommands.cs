/*
 * Implements the server-list actions of the main view model: DayZ install readiness reporting,
 * launching a selected or website-requested server, favorites, and bulk mod subscribe, repair,
 * delete and copy, plus expanding the panels of server cards. Most mod actions first load the
 * server's mod list and validate it, then act on the mods whose required state is Missing or
 * Outdated, and then validate again so the card reflects the result. User-facing progress goes
 * through StatusText and the repair or launch indicators. Repair owns a live-indicator
 * cancellation source for its whole run and releases it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the status it applied, so callers can act on it directly. When the pre-launch check
    /// is disabled, it builds a status locally without reading Steam and sets its last argument to
    /// the message just stored in DayZFileStatusText.
    /// </summary>
    public SteamAppManifestStatus RefreshDayZFileStatusFromSettings()
    {
        if (!_settings.EnableDayZVersionCheckBeforeLaunch)
        {
            SetDayZFileStatus("DayZ launch check is disabled.", "Play and Verify / Repair will not pre-check Steam update state.", "disabled");
            return new SteamAppManifestStatus(false, true, false, string.Empty, string.Empty, null, null, null, DayZFileStatusText);
        }

        var status = SteamAppManifestInspector.CheckDayZ(_settings);
        UpdateDayZFileStatus(status);
        return status;
    }

    /// <summary>
    /// Normalizes every field so bindings never see blank values. For example, text "  Ready "
    /// becomes "Ready", and a null or whitespace kind becomes "unknown". The kind strings this file
    /// passes are "disabled", "warning" and "ready".
    /// </summary>
    public void SetDayZFileStatus(string text, string details, string kind)
    {
        DayZFileStatusText = string.IsNullOrWhiteSpace(text) ? "DayZ file status is unknown." : text.Trim();
        DayZFileStatusDetails = string.IsNullOrWhiteSpace(details) ? string.Empty : details.Trim();
        DayZFileStatusKind = string.IsNullOrWhiteSpace(kind) ? "unknown" : kind.Trim();
    }

    /// <summary>
    /// Branch order matters: a missing manifest is reported as a warning before IsReady is
    /// consulted. Ready and not-ready cases differ only in headline and kind, and both use the same
    /// details string.
    /// </summary>
    public void UpdateDayZFileStatus(SteamAppManifestStatus status)
    {
        if (!status.ManifestFound)
        {
            SetDayZFileStatus("DayZ Steam manifest was not found.", "The update check was skipped because Steam appmanifest_221100.acf could not be located.", "warning");
            return;
        }

        if (status.IsReady)
        {
            // The Steam build number is appended only when the manifest supplied one. Otherwise
            // the headline stays generic.
            var buildText = string.IsNullOrWhiteSpace(status.BuildId) ? "DayZ files are ready." : $"DayZ files are ready. Steam build {status.BuildId}.";
            SetDayZFileStatus(buildText, BuildDayZManifestDetails(status), "ready");
            return;
        }

        var warningText = string.IsNullOrWhiteSpace(status.BuildId) ? "DayZ appears to need a Steam update." : $"DayZ Steam build {status.BuildId} is not ready.";
        SetDayZFileStatus(warningText, BuildDayZManifestDetails(status), "warning");
    }

    /// <summary>
    /// Joins whichever manifest facts are present with " | ". For example, a path, StateFlags 4 and
    /// 250000 of 1000000 bytes give "Manifest: … | StateFlags: 4 | Download: 250,000/1,000,000
    /// bytes". With no facts it falls back to the status message.
    /// </summary>
    private static string BuildDayZManifestDetails(SteamAppManifestStatus status)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(status.ManifestPath))
        {
            parts.Add("Manifest: " + status.ManifestPath);
        }

        if (status.StateFlags.HasValue)
        {
            parts.Add($"StateFlags: {status.StateFlags.Value}");
        }

        // A download line appears only when a positive byte total is pending. A null downloaded
        // count is shown as 0, and N0 formats both numbers with the current culture's group
        // separators.
        if ((status.BytesToDownload ?? 0) > 0)
        {
            parts.Add($"Download: {(status.BytesDownloaded ?? 0).ToString("N0")}/{(status.BytesToDownload ?? 0).ToString("N0")} bytes");
        }

        return parts.Count == 0 ? status.Message : string.Join(" | ", parts);
    }

    /// <summary>
    /// Polls validation until the selected server's mods stop blocking the launch, running at most
    /// 8 validation passes and waiting 7 times between them. It returns normally in every stopping
    /// case, so the caller must re-check the server's state afterwards.
    /// </summary>
    private async Task RevalidateSelectedServerForLaunchAsync(ServerViewModel server, int expectedSelectionVersion, CancellationToken cancellationToken)
    {
        const int MaxAttempts = 8;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Runs without queueing downloads or query discovery, so each pass only re-reads local
            // install state.
            await ValidateSelectedServerCoreAsync(
                queueMissingOrOutdated: false,
                expectedSelectionVersion: expectedSelectionVersion,
                includeQueryDiscovery: false,
                cancellationToken: cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // A selection change or a bumped selection version ends the loop, so a stale launch
            // never keeps polling.
            if (!IsLaunchSelectionCurrent(server, expectedSelectionVersion))
            {
                return;
            }

            if (!HasBlockingLaunchModState(server))
            {
                return;
            }

            // These three flags mean the mod catalog itself is not settled yet, so waiting for
            // installs would not help.
            var isModCatalogStillInFlight = server.IsModCatalogLoading || server.HasDeferredModCatalog || server.IsModListUnavailableFromQuery;
            // Waiting is worthwhile only while some mods are missing or outdated and none are
            // unknown. On the last attempt it stops here, before the indicator and delay, so no
            // pointless wait follows the final pass.
            if (attempt >= MaxAttempts || server.MissingCount + server.OutdatedCount <= 0 || isModCatalogStillInFlight || server.UnknownCount != 0)
            {
                return;
            }

            // Progress is held at 92 percent and marked indeterminate. The attempt counter reads,
            // for example, "(3/8)".
            ShowLaunchPreparationIndicator(
                server,
                $"Refreshing installed mods ({attempt}/{MaxAttempts})...",
                92,
                indeterminate: true);

            // The delay observes the token, so cancellation during the wait throws instead of
            // running another pass.
            await Task.Delay(LaunchPreparationRevalidationDelay, cancellationToken);
        }
    }

    /// <summary>
    /// Changes the selection without triggering its usual validation, then runs the same main
    /// action the primary button uses.
    /// </summary>
    private async Task PlayServerAsync(ServerViewModel server)
    {
        SelectServerForLaunch(server);
        await ExecuteMainActionAsync();
    }

    /// <summary>
    /// Any in-flight validation of the current selection is canceled first, even when the target is
    /// null or already selected.
    /// </summary>
    public void SelectServerForLaunch(ServerViewModel server)
    {
        CancelSelectedServerValidation("play-launch");

        if (server == null || ReferenceEquals(SelectedServer, server))
        {
            return;
        }

        // The suppress flag is raised just before the assignment, so it is already in place when
        // the SelectedServer change is handled.
        _suppressNextSelectedServerSelectionValidation = true;
        SelectedServer = server;
    }

    /// <summary>
    /// Handles a launch request arriving from the website. A request is valid with a non-blank
    /// server id, or with a non-blank IP plus a positive port. For example, an IP with port 0 and
    /// no id is rejected because port 0 is treated as absent.
    /// </summary>
    public async Task PlayExternalServerAsync(string? serverId, string? ipAddress = null, int? port = null, CancellationToken cancellationToken = default)
    {
        var normalizedServerId = serverId?.Trim() ?? string.Empty;
        var normalizedIpAddress = ipAddress?.Trim() ?? string.Empty;
        var normalizedPort = port.HasValue && port.Value > 0 ? port : null;
        if (string.IsNullOrWhiteSpace(normalizedServerId) && (string.IsNullOrWhiteSpace(normalizedIpAddress) || normalizedPort == null))
        {
            StatusText = "Website launch request did not include a valid server.";
            return;
        }

        var logServerId = string.IsNullOrWhiteSpace(normalizedServerId) ? "<none>" : normalizedServerId;
        var logIpAddress = string.IsNullOrWhiteSpace(normalizedIpAddress) ? "<none>" : normalizedIpAddress;
        _loggingService.Info($"Website launch requested. serverId={logServerId} ip={logIpAddress} port={normalizedPort?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "<none>"}");

        // Lookup by id wins. The endpoint is tried only when no loaded server matches the id, and
        // catalog loading happens only when both fail.
        var server = FindLoadedServerById(normalizedServerId) ?? FindLoadedServerByEndpoint(normalizedIpAddress, normalizedPort);
        if (server == null)
        {
            StatusText = "Loading requested server from website...";
            server = await LoadExternalServerForLaunchAsync(normalizedServerId, normalizedIpAddress, normalizedPort, cancellationToken);
        }

        if (server == null)
        {
            StatusText = "The requested server could not be found in the launcher catalog.";
            return;
        }

        // The server is selected even when it is offline, so the user still sees the card they
        // asked for.
        SelectServerForLaunch(server);
        if (!server.IsOnline)
        {
            StatusText = server.Name + " is offline, so it cannot be launched.";
            return;
        }

        // Uses PlayAsync rather than ExecuteMainActionAsync, the path taken by the in-list play
        // button.
        await PlayAsync();
    }

    /// <summary>
    /// Builds a minimal seed from the request and asks the catalog service for full details. It
    /// returns null when those details are unusable.
    /// </summary>
    private async Task<ServerViewModel?> LoadExternalServerForLaunchAsync(string serverId, string ipAddress, int? port, CancellationToken cancellationToken)
    {
        // The name is "ip:port" only when both parts are valid. Otherwise the generic "Website
        // server" label is used, and a missing port is sent as 0.
        var seed = new LauncherServer
        {
            Id = serverId,
            IP = ipAddress,
            Port = port ?? 0,
            Name = string.IsNullOrWhiteSpace(ipAddress) || !port.HasValue || port.Value <= 0
                ? "Website server"
                : $"{ipAddress}:{port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
        };

        var details = await _serverCatalogService.LoadServerDetailsAsync(seed, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!HasUsableServerDetails(details))
        {
            return null;
        }

        // Manifest sync may return nothing. In that case the unsynced details are used, so a sync
        // gap does not block the launch.
        var syncedServers = await _serverManifestSyncService.SyncAsync(new[] { details }, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var launcherServer = syncedServers.FirstOrDefault() ?? details;

        // Reuses an existing card for the same server, so a second website request never adds a
        // duplicate entry.
        var existingInstance = FindMatchingServer(Servers, launcherServer, launcherServer.Id);
        if (existingInstance != null)
        {
            return existingInstance;
        }

        var viewModel = CreateServerViewModel(launcherServer);
        viewModel.SetFavorite(IsFavoriteServerId(viewModel.Id));
        RefreshCachedServerSnapshots(viewModel);
        // New cards go to the top of the list. The total count is raised to at least the list size
        // so pagination never reports fewer items than are shown.
        Servers.Insert(0, viewModel);
        _totalServerItems = Math.Max(_totalServerItems, Servers.Count);
        RefreshPaginationBindings();
        RaisePropertyChanged(nameof(FilteredServers));
        UpdateAllModsCommand.RaiseCanExecuteChanged();
        return viewModel;
    }

    /// <summary>
    /// Toggles by whether the id is already in the saved favorites list, updating the settings
    /// list, the card and the last-connected preview together.
    /// </summary>
    private async Task ToggleServerFavoriteAsync(ServerViewModel server)
    {
        if (server == null || string.IsNullOrWhiteSpace(server.Id))
        {
            return;
        }

        var existingFavoriteIndex = FindFavoriteServerIndex(server.Id);
        if (existingFavoriteIndex >= 0)
        {
            _settings.FavoriteServerIds.RemoveAt(existingFavoriteIndex);
            server.SetFavorite(false);
            SyncLastConnectedServerPreviewFavorite(server.Model, false);
            // A card that exists only as a cached favorite has no other reason to stay listed, so
            // unfavoriting removes it. If it was selected, the first remaining server is selected,
            // or null when the list is empty.
            if (server.IsCachedFavoriteSnapshot)
            {
                var wasSelected = ReferenceEquals(SelectedServer, server);
                Servers.Remove(server);
                if (wasSelected)
                {
                    SelectedServer = Servers.FirstOrDefault();
                }
            }

            StatusText = $"{server.Name} removed from favorites";
            _loggingService.Info($"Removed favorite server '{server.Name}' ({server.Id}).");
        }
        else
        {
            var normalizedServerId = server.Id?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedServerId))
            {
                return;
            }

            // The trimmed id is stored at the front, so the newest favorite comes first.
            _settings.FavoriteServerIds.Insert(0, normalizedServerId);
            server.SetFavorite(true);
            SyncLastConnectedServerPreviewFavorite(server.Model, true);
            StatusText = $"{server.Name} added to favorites";
            _loggingService.Info($"Added favorite server '{server.Name}' ({server.Id}).");
        }

        // Saving happens after the in-memory change. If it throws, the settings list and the card
        // keep the new favorite state; only the status reports the failure, and the filtered view
        // is not refreshed.
        try
        {
            await _appSettingsService.SaveAsync(_settings);
            RaisePropertyChanged(nameof(FilteredServers));
        }
        catch (Exception ex)
        {
            _loggingService.Error("Failed to save favorite servers.", ex);
            StatusText = "Favorite servers save failed";
        }
    }

    /// <summary>
    /// Queues Workshop downloads for every required mod that is missing or outdated, in load order,
    /// after loading and validating the server's mod list.
    /// </summary>
    private async Task SubscribeServerModsAsync(ServerViewModel server)
    {
        try
        {
            await EnsureServerRequiredModsLoadedAsync(server);
            await EnsureSelectedServerValidatedForImmediateActionAsync(server);

            var modsToRefresh = server.Mods
                .Where(mod => !mod.Optional && (mod.State == ModInstallState.Missing || mod.State == ModInstallState.Outdated))
                .OrderBy(mod => mod.LoadOrder)
                .ToList();

            if (modsToRefresh.Count == 0)
            {
                StatusText = "All required mods are already ready on " + server.Name;
                return;
            }

            var automatedRefreshCount = 0;
            var manualDownloadCount = 0;
            var queueResults = await QueueWorkshopDownloadsWithProgressAsync(modsToRefresh);
            // Each mod counts as automatic only when the queue result for its Workshop id is true.
            // An absent id counts as manual. Because the list is non-empty here, exactly one of
            // the two status branches below always runs.
            foreach (var mod in modsToRefresh)
            {
                if (queueResults.TryGetValue(mod.WorkshopId, out var queued) && queued)
                {
                    automatedRefreshCount++;
                }
                else
                {
                    manualDownloadCount++;
                }
            }

            if (automatedRefreshCount > 0)
            {
                StatusText = $"Started download for {automatedRefreshCount} mods on {server.Name}";
                // Revalidation runs only when a download was actually queued, and it includes
                // query discovery so new install state is picked up.
                await ValidateSelectedServerCoreAsync(queueMissingOrOutdated: false, expectedSelectionVersion: _selectedServerValidationVersion, includeQueryDiscovery: true);
            }
            else if (manualDownloadCount > 0)
            {
                StatusText = $"Automatic download is unavailable for {manualDownloadCount} mods on {server.Name}. Use the Steam button for manual Workshop access.";
            }
        }
        catch (Exception ex)
        {
            _loggingService.Error($"Subscribe failed for '{server.Name}'.", ex);
            StatusText = "Subscribe failed for " + server.Name;
        }
    }

    /// <summary>
    /// Repair deletes the local folders of broken required mods and re-queues them through Steam,
    /// reporting progress at 5, 12, 35, 45, 55 and 100 percent. The whole run can be canceled
    /// through the live-indicator token.
    /// </summary>
    private async Task RepairServerModsAsync(ServerViewModel server)
    {
        var liveIndicatorOperationCancellationSource = BeginLiveIndicatorOperationCancellation();
        var cancellationToken = liveIndicatorOperationCancellationSource.Token;

        try
        {
            try
            {
                // Selects the server and opens only its mods panel, so the user watches per-mod
                // repair statuses.
                SelectedServer = server;
                server.IsExpanded = true;
                CollapseServerPanels(server);
                server.IsModsExpanded = true;

                StatusText = "Loading mod list for repair on " + server.Name + "...";
                ShowRepairIndicator(server, "Loading server mod list...", 5, indeterminate: true);
                await EnsureServerRequiredModsLoadedAsync(server, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                if (server.Mods.Count == 0)
                {
                    StatusText = "No server mods found for " + server.Name;
                    ShowRepairIndicator(server, "No server mods found for repair.", 100, indeterminate: false);
                    // Indicator cleanup takes no token, so the final message is still shown and
                    // cleared after a cancellation.
                    await ClearRepairIndicatorAfterDelayAsync(1800);
                    return;
                }

                StatusText = "Client-validating mods for repair on " + server.Name + "...";
                ShowRepairIndicator(server, "Client-side repair check...", 12, indeterminate: true);
                _loggingService.Info($"Bulk repair client-only validation requested for server '{server.Name}' with {server.Mods.Count} mods.");

                // Marks every mod as being checked before the validation call, so no stale status
                // shows during the check.
                foreach (var mod in server.Mods.OrderBy(mod => mod.LoadOrder))
                {
                    ApplyServerModClientCheckStatus(mod, "Checking this mod locally. API freshness data is ignored for repair.");
                }

                // Validation here is client-only, so repair decisions rest on local install state
                // rather than API freshness data.
                await ValidateServerClientOnlyAsync(server, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                ApplyClientRepairValidationStatuses(server);

                var modsNeedingRepair = server.Mods
                    .Where(mod => !mod.Optional && (mod.State == ModInstallState.Missing || mod.State == ModInstallState.Outdated))
                    .OrderBy(mod => mod.LoadOrder)
                    .ToList();

                // These counts cover required mods only, matching the filter used for the repair
                // list.
                var outdatedCount = server.Mods.Count(mod => !mod.Optional && mod.State == ModInstallState.Outdated);
                var missingCount = server.Mods.Count(mod => !mod.Optional && mod.State == ModInstallState.Missing);
                ShowRepairIndicator(server, $"Client-side check complete: {outdatedCount} updates, {missingCount} missing.", 35, indeterminate: false);

                if (modsNeedingRepair.Count == 0)
                {
                    StatusText = "Client-side repair check found no missing or outdated mods for " + server.Name;
                    ShowRepairIndicator(server, "No repair needed. Client-side check found all mods installed.", 100, indeterminate: false);
                    await ClearRepairIndicatorAfterDelayAsync(1800);
                    _loggingService.Info($"Bulk repair skipped for server '{server.Name}': client-only validation found no missing or outdated mods.");
                    return;
                }

                _loggingService.Info($"Bulk repair requested for server '{server.Name}' with {modsNeedingRepair.Count} pending mods.");

                StatusText = "Checking repair requirements for " + server.Name + "...";
                ShowRepairIndicator(server, $"Preparing repair for {modsNeedingRepair.Count} mods...", 45, indeterminate: true);

                var modsReadyToQueue = new List<ModItemViewModel>();

                // Processes mods one at a time in load order, checking cancellation before each so
                // a cancel stops before the next deletion.
                foreach (var mod in modsNeedingRepair)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    ApplyServerModPreparingStatus(mod, "Resolving local install folder.");
                    _loggingService.ModDebug($"REPAIR bulk start mod={mod.Name} workshopId={mod.WorkshopId} resolvedPath={mod.ResolvedPath ?? "<none>"}");

                    // A path already resolved by validation is preferred. The Workshop service is
                    // asked only when none is known.
                    var installedFolder = mod.ResolvedPath;
                    if (string.IsNullOrWhiteSpace(installedFolder))
                    {
                        installedFolder = await _steamWorkshopService.GetInstalledWorkshopFolder(mod.WorkshopId, cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        _loggingService.ModDebug("REPAIR bulk resolved installed folder from workshop service mod=" + mod.Name + " path=" + (installedFolder ?? "<none>"));
                    }

                    if (!string.IsNullOrWhiteSpace(installedFolder) && Directory.Exists(installedFolder))
                    {
                        ApplyServerModCleaningStatus(mod, "Removing local cache from " + installedFolder);
                        _loggingService.ModDebug("REPAIR bulk delete-start mod=" + mod.Name + " path=" + installedFolder);
                        // Deleting the existing folder forces Steam to fetch a fresh copy rather
                        // than keep the current files. If no folder exists, the mod is still
                        // queued.
                        await DeleteDirectoryAsync(installedFolder);
                        cancellationToken.ThrowIfCancellationRequested();
                        _loggingService.ModDebug("REPAIR bulk delete-complete mod=" + mod.Name + " path=" + installedFolder);
                        _loggingService.Info("Deleted local mod folder for bulk repair: " + mod.Name + " -> " + installedFolder);
                    }
                    else
                    {
                        _loggingService.ModDebug("REPAIR bulk delete-skip mod=" + mod.Name + " reason=no-local-folder");
                    }

                    ApplyServerModQueueingStatus(mod, "Requesting Workshop download.");
                    modsReadyToQueue.Add(mod);

                    // Yields after each mod so the per-mod status changes can render before the
                    // next one starts.
                    await Task.Yield();
                }

                var automatedRefreshCount = 0;
                var manualDownloadCount = 0;

                var failedDownloadCount = 0;
                _loggingService.ModDebug("REPAIR bulk queue-start server=" + server.Name + " ids=" + string.Join(",", modsReadyToQueue.Select(mod => mod.WorkshopId)));
                ShowRepairIndicator(server, "Steam client is starting Workshop downloads...", 55, indeterminate: true);
                // The queueing call takes no token, so cancellation is checked immediately before
                // and after it instead.
                cancellationToken.ThrowIfCancellationRequested();
                var queueResults = await QueueWorkshopDownloadsWithProgressAsync(modsReadyToQueue);
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var mod in modsReadyToQueue)
                {
                    // Each mod lands in one bucket: queued, failed (judged by the status the queue
                    // step left on the mod), or needing manual Steam action.
                    if (queueResults.TryGetValue(mod.WorkshopId, out var queued) && queued)
                    {
                        automatedRefreshCount++;
                        _loggingService.ModDebug("REPAIR bulk queued download mod=" + mod.Name + " workshopId=" + mod.WorkshopId);
                    }
                    else if (IsDownloadFailureStatus(mod))
                    {
                        failedDownloadCount++;
                        _loggingService.ModDebug($"REPAIR bulk download-failed mod={mod.Name} workshopId={mod.WorkshopId} details={mod.Details}");
                    }
                    else
                    {
                        manualDownloadCount++;
                        ApplyAutomaticDownloadUnavailableStatus(mod);
                        _loggingService.ModDebug("REPAIR bulk manual-action-needed mod=" + mod.Name + " workshopId=" + mod.WorkshopId);
                    }
                }

                // Outcome precedence is any queued download, then any manual action, then
                // failures. Failures are reported only when nothing was queued and nothing needs
                // manual action.
                if (automatedRefreshCount > 0)
                {
                    StatusText = manualDownloadCount > 0
                        ? $"Steam download started for {automatedRefreshCount} mods on {server.Name}. Open Steam is still required for {manualDownloadCount} mods."
                        : $"Steam download started for {automatedRefreshCount} mods on {server.Name}. Waiting for install...";
                    ShowRepairIndicator(server, "Steam download started in the Steam client. The launcher will recheck shortly.", 100, indeterminate: false);
                    _loggingService.Info($"Bulk repair queued {automatedRefreshCount} downloads for server '{server.Name}'. Delayed client-only validation refresh scheduled.");
                    // Not awaited. The client-only recheck is scheduled 4000 ms out, while the
                    // indicator clears after 3500 ms.
                    ScheduleSelectedServerClientValidationRefreshAsync(server, "bulk-repair", 4000);
                    await ClearRepairIndicatorAfterDelayAsync(3500);
                }
                else if (manualDownloadCount > 0)
                {
                    StatusText = $"Automatic download is unavailable for {manualDownloadCount} mods on {server.Name}. Use Open Steam for manual Workshop download.";
                    ShowRepairIndicator(server, "Automatic repair is unavailable for some mods. Open Steam manually.", 100, indeterminate: false);
                    await ClearRepairIndicatorAfterDelayAsync(1800);
                }
                else
                {
                    if (failedDownloadCount > 0)
                    {
                        StatusText = $"Workshop download failed for {failedDownloadCount} mods on {server.Name}. Check the mod Workshop ID/API data.";
                        ShowRepairIndicator(server, "Workshop download failed. Check Workshop ID/API data.", 100, indeterminate: false);
                    }
                    else
                    {
                        StatusText = "Repair could not start downloads for " + server.Name;
                        ShowRepairIndicator(server, "Repair could not start downloads.", 100, indeterminate: false);
                    }

                    await ClearRepairIndicatorAfterDelayAsync(1800);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                StatusText = "Repair canceled for " + server.Name;
                ShowRepairIndicator(server, "Repair canceled.", 100, indeterminate: false);
                await ClearRepairIndicatorAfterDelayAsync(1800);
            }
            catch (Exception ex)
            {
                // On failure, every mod of the server is marked failed, not only the mods being
                // repaired, and each carries the exception message.
                foreach (var mod in server.Mods)
                {
                    ApplyServerModRepairFailedStatus(mod, ex.Message);
                }

                _loggingService.Error($"Bulk repair failed for '{server.Name}'.", ex);
                StatusText = "Repair failed for " + server.Name;
                ShowRepairIndicator(server, "Repair failed.", 100, indeterminate: false);
                await ClearRepairIndicatorAfterDelayAsync(1800);
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the cancellation source is
            // always released.
            EndLiveIndicatorOperationCancellation(liveIndicatorOperationCancellationSource);
        }
    }

    /// <summary>
    /// Converts each mod's validated install state into the matching repair-check status text, in
    /// load order.
    /// </summary>
    private static void ApplyClientRepairValidationStatuses(ServerViewModel server)
    {
        foreach (var mod in server.Mods.OrderBy(mod => mod.LoadOrder))
        {
            switch (mod.State)
            {
                case ModInstallState.Outdated:
                    ApplyServerModUpdateFoundStatus(mod, "Steam reports an update is available for this mod.");
                    break;

                case ModInstallState.Missing:
                    // An unsubscribed missing mod gets the not-subscribed status. A subscribed
                    // missing mod gets a transient error-colored "Missing" label instead.
                    if (mod.SubscriptionState == SubscriptionState.NotSubscribed)
                    {
                        ApplyServerModNotSubscribedStatus(mod, "Client-side repair check did not find this mod locally.");
                    }
                    else
                    {
                        mod.SetTransientStatus("Missing", StatusBrushError, "Client-side repair check did not find this mod locally.", false, false);
                    }

                    break;

                case ModInstallState.Installed:
                    ApplyServerModClientOkStatus(mod, "Client-side repair check found this mod installed and current.");
                    break;

                default:
                    ApplyServerModUnknownStatus(mod, "Client-side repair check could not determine this mod state.");
                    break;
            }
        }
    }

    /// <summary>
    /// Unsubscribes and deletes the local folder for every mod of the server, optional ones
    /// included, then revalidates. It has no cancellation token.
    /// </summary>
    private async Task DeleteServerModsAsync(ServerViewModel server)
    {
        try
        {
            await EnsureServerRequiredModsLoadedAsync(server);
            if (server.Mods.Count == 0)
            {
                return;
            }

            SelectedServer = server;
            var deletedCount = 0;

            foreach (var mod in server.Mods.OrderBy(mod => mod.LoadOrder))
            {
                var installedFolder = mod.ResolvedPath;
                if (string.IsNullOrWhiteSpace(installedFolder))
                {
                    installedFolder = await _steamWorkshopService.GetInstalledWorkshopFolder(mod.WorkshopId);
                }

                // Unsubscribing is attempted for each mod before its folder check, so it also runs
                // for mods with no local folder.
                await TryUnsubscribeWorkshopOnDeleteAsync(mod.WorkshopId, mod.Name);

                if (!string.IsNullOrWhiteSpace(installedFolder) && Directory.Exists(installedFolder))
                {
                    _loggingService.ModDebug("DELETE bulk delete-start mod=" + mod.Name + " path=" + installedFolder);
                    await DeleteDirectoryAsync(installedFolder);
                    _loggingService.ModDebug("DELETE bulk delete-complete mod=" + mod.Name + " path=" + installedFolder);
                    _loggingService.Info("Deleted local mod folder for server mod cleanup: " + mod.Name + " -> " + installedFolder);
                    // Only removed folders are counted, so the message can report zero even after
                    // unsubscribe attempts.
                    deletedCount++;
                }
            }

            StatusText = deletedCount == 0
                ? "No local mod cache folders found for " + server.Name
                : $"Removed local cache for {deletedCount} mods on {server.Name}. Steam may restore subscribed mods later.";

            await ValidateSelectedServerCoreAsync(queueMissingOrOutdated: false, expectedSelectionVersion: _selectedServerValidationVersion, includeQueryDiscovery: true);
        }
        catch (Exception ex)
        {
            _loggingService.Error($"Delete failed for '{server.Name}'.", ex);
            StatusText = "Delete failed for " + server.Name;
        }
    }

    /// <summary>
    /// Copies the server's mods, one per line in load order, formatted as name and Workshop id, for
    /// example "Alpha [123]".
    /// </summary>
    private async Task CopyServerModsAsync(ServerViewModel server)
    {
        try
        {
            await EnsureServerRequiredModsLoadedAsync(server);
            if (server.Mods.Count == 0)
            {
                return;
            }

            var lines = server.Mods
                .OrderBy(mod => mod.LoadOrder)
                .Select(mod => $"{mod.Name} [{mod.WorkshopId}]");

            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            StatusText = $"Copied {server.Mods.Count} mods from {server.Name}";
        }
        catch (Exception ex)
        {
            _loggingService.Error($"Copy failed for '{server.Name}'.", ex);
            StatusText = "Copy failed for " + server.Name;
        }
    }

    /// <summary>
    /// Keeps at most one server card expanded at a time, including the last-connected preview,
    /// which lives outside Servers.
    /// </summary>
    private void ToggleServerExpanded(ServerViewModel server)
    {
        if (LastConnectedServerPreview is not null && !ReferenceEquals(LastConnectedServerPreview, server) && LastConnectedServerPreview.IsExpanded)
        {
            LastConnectedServerPreview.IsExpanded = false;
            CollapseServerPanels(LastConnectedServerPreview);
        }

        foreach (var otherServer in Servers)
        {
            if (!ReferenceEquals(otherServer, server) && otherServer.IsExpanded)
            {
                otherServer.IsExpanded = false;
                CollapseServerPanels(otherServer);
            }
        }

        // Opening always starts on the info panel and selects the server. Details refresh and mod
        // loading are started but not awaited, so the card opens immediately.
        server.IsExpanded = !server.IsExpanded;
        if (server.IsExpanded)
        {
            CollapseServerPanels(server);
            server.IsInfoExpanded = true;
            SelectedServer = server;
            _ = RefreshServerDetailsAsync(server);
            _ = EnsureServerRequiredModsLoadedAsync(server);
        }
        else
        {
            CollapseServerPanels(server);
        }
    }

    /// <summary>
    /// Always opens the info panel rather than flipping it. Clearing all panels first keeps exactly
    /// one panel open.
    /// </summary>
    private void ToggleServerInfoExpanded(ServerViewModel server)
    {
        CollapseServerPanels(server);
        server.IsInfoExpanded = true;
    }

    /// <summary>
    /// Opens the statistics panel and starts loading statistics without awaiting, passing no
    /// explicit range.
    /// </summary>
    private void ToggleServerPlayerStatisticsExpanded(ServerViewModel server)
    {
        CollapseServerPanels(server);
        server.IsPlayerStatisticsExpanded = true;
        _ = EnsurePlayerStatisticsLoadedAsync(server, null, false);
    }
    /// <summary>
    /// Opens the mods panel exclusively. A second call leaves it open.
    /// </summary>
    private void ToggleServerModsExpanded(ServerViewModel server)
    {
        CollapseServerPanels(server);
        server.IsModsExpanded = true;
    }

    /// <summary>
    /// Clears all three panel flags. Every caller sets at most one afterwards, which keeps the
    /// card's panels mutually exclusive.
    /// </summary>
    private static void CollapseServerPanels(ServerViewModel server)
    {
        server.IsInfoExpanded = false;
        server.IsPlayerStatisticsExpanded = false;
        server.IsModsExpanded = false;
    }

    /// <summary>
    /// Reloads statistics for the given range and returns the load task, so the caller can await
    /// completion.
    /// </summary>
    public Task SetPlayerStatisticsRangeAsync(ServerViewModel server, string range)
    {
        return EnsurePlayerStatisticsLoadedAsync(server, range, false);
    }
}
