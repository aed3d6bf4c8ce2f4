/*
 * Checks a server's mods against the local install and can queue Workshop downloads for required
 * mods that are missing or outdated. It also runs delayed re-checks, a one-time startup freshness
 * scan and manifest reloads. Full and client-only validation share one in-flight id set, so only
 * one validation runs per server at a time. Long runs capture _selectedServerValidationVersion and
 * compare it again after each await, dropping results when the selection moved on. Status text and
 * property notifications are raised only while the server being worked on is still SelectedServer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;
using FenriTra.App.Views;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Entry point for full validation of the current selection. If SelectedServer is null it does
    /// nothing. If a full or client-only validation for the same server id is already running, the
    /// call returns at once without waiting for it. The id is freed in the finally block, so an
    /// exception or cancellation inside the run still lets later validations start.
    /// </summary>
    private async Task ValidateSelectedServerCoreAsync(
        bool queueMissingOrOutdated,
        int? expectedSelectionVersion = null,
        bool includeQueryDiscovery = true,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var guardServer = SelectedServer;
        if (guardServer is null)
        {
            return;
        }

        // TryAdd fails when the id is already present, so the second caller logs and exits rather
        // than running a parallel validation against the same server.
        if (!_serverValidationInFlightIds.TryAdd(guardServer.Id, 0))
        {
            _loggingService.ModDebug($"VALIDATE core-skip server={guardServer.Name} reason=validation-already-in-flight");
            return;
        }

        try
        {
            await ValidateSelectedServerCoreInnerAsync(
                queueMissingOrOutdated,
                expectedSelectionVersion,
                includeQueryDiscovery,
                cancellationToken);
        }
        finally
        {
            _serverValidationInFlightIds.TryRemove(guardServer.Id, out _);
        }
    }

    /// <summary>
    /// Runs in this order: load required mods, optional query discovery, validation, then optional
    /// download queueing with a second validation. After each await that may let the selection
    /// change, the run stops early when expectedSelectionVersion no longer matches. The server is
    /// read once here, so later steps keep working on it even if the selection changes.
    /// </summary>
    private async Task ValidateSelectedServerCoreInnerAsync(
        bool queueMissingOrOutdated,
        int? expectedSelectionVersion = null,
        bool includeQueryDiscovery = true,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var targetServer = SelectedServer;
        if (targetServer is null)
        {
            return;
        }

        _loggingService.ModDebug(
            $"VALIDATE start server={targetServer.Name} queueMissingOrOutdated={queueMissingOrOutdated} includeQueryDiscovery={includeQueryDiscovery} expectedSelectionVersion={expectedSelectionVersion?.ToString() ?? "<null>"} currentSelectionVersion={_selectedServerValidationVersion}");

        // Mods are loaded before any check, so validation below has a required-mod list to
        // compare.
        await EnsureServerRequiredModsLoadedAsync(targetServer);
        cancellationToken.ThrowIfCancellationRequested();

        // A null expectedSelectionVersion disables these checks. For example, a run scheduled at
        // version 5 stops here if reselection has moved the counter to 6, and nothing is applied
        // to the server.
        if (expectedSelectionVersion.HasValue && expectedSelectionVersion.Value != _selectedServerValidationVersion)
        {
            _loggingService.ModDebug($"VALIDATE aborted-after-mod-load server={targetServer.Name} expectedVersion={expectedSelectionVersion.Value} currentVersion={_selectedServerValidationVersion}");
            return;
        }

        if (includeQueryDiscovery)
        {
            // Discovery can mark the server as not exposing its mod list, which is tested right
            // after.
            await DiscoverServerQueryAsync(targetServer, queueMissingOrOutdated, true, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (expectedSelectionVersion.HasValue && expectedSelectionVersion.Value != _selectedServerValidationVersion)
            {
                _loggingService.ModDebug($"VALIDATE aborted-after-query server={targetServer.Name} expectedVersion={expectedSelectionVersion.Value} currentVersion={_selectedServerValidationVersion}");
                return;
            }
        }

        // With no mod list from the query there is nothing to validate, so the run ends here. The
        // status line is changed only if the server is still selected.
        if (targetServer.IsModListUnavailableFromQuery)
        {
            if (ReferenceEquals(targetServer, SelectedServer))
            {
                StatusText = $"Mod list is not exposed by {targetServer.Name}";
                RaisePropertyChanged(nameof(ReadySummary));
                RaisePropertyChanged(nameof(SelectedServerStatusLine));
                RaisePropertyChanged(nameof(MainActionButtonText));
                RefreshCommandStates();
            }
            _loggingService.ModDebug($"VALIDATE skipped server={targetServer.Name} reason=query-mod-list-unavailable");
            return;
        }

        // This first validation honours the caller's token. The re-validation after queueing does
        // not.
        var validation = await _modValidationService.ValidateServerAsync(
            targetServer.Model,
            _settings,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // Each place that applies a validation result calls RecordServerValidation right after it.
        targetServer.ApplyValidation(validation);
        RecordServerValidation(targetServer);
        _loggingService.ModDebug($"VALIDATE applied server={targetServer.Name} total={validation.Count} installed={validation.Count(result => result.State == ModInstallState.Installed)} missing={validation.Count(result => result.State == ModInstallState.Missing)} outdated={validation.Count(result => result.State == ModInstallState.Outdated)} unknown={validation.Count(result => result.State == ModInstallState.Unknown)}");

        if (queueMissingOrOutdated)
        {
            // Only required mods count: optional mods are never queued even when missing. The `or`
            // belongs to the pattern, so State must be Missing or Outdated.
            var modsToRefresh = targetServer.Mods
                .Where(mod => !mod.Optional && mod.State is ModInstallState.Missing or ModInstallState.Outdated)
                .ToList();

            var automatedRefreshCount = 0;
            var manualActionCount = 0;
            if (modsToRefresh.Count > 0)
            {
                // For the selected server the progress-reporting queue helper is used. Otherwise
                // the Workshop service is called directly.
                if (ReferenceEquals(targetServer, SelectedServer))
                {
                    var queueResult = await QueueWorkshopDownloadsWithProgressAsync(modsToRefresh);

                    // A mod counts as automated only when the result has its WorkshopId mapped to
                    // true. An absent entry or false counts as manual. Example: three mods and
                    // results {A: true, B: false} give automated 1 and manual 2.
                    foreach (var mod in modsToRefresh)
                    {
                        if (queueResult.TryGetValue(mod.WorkshopId, out var queued) && queued)
                        {
                            automatedRefreshCount++;
                        }
                        else
                        {
                            manualActionCount++;
                        }
                    }
                }
                else
                {
                    // CancellationToken.None means the caller's token cannot abort this queue
                    // request once it starts.
                    var queueResult = await _steamWorkshopService.QueueWorkshopDownloads(
                        modsToRefresh.Select(mod => mod.WorkshopId).ToList(),
                        cancellationToken: CancellationToken.None);

                    foreach (var mod in modsToRefresh)
                    {
                        if (queueResult.TryGetValue(mod.WorkshopId, out var queued) && queued)
                        {
                            automatedRefreshCount++;
                        }
                        else
                        {
                            manualActionCount++;
                        }
                    }
                }
            }

            // This check runs even when nothing was queued, so a stale run does not overwrite the
            // new selection's status.
            if (expectedSelectionVersion.HasValue && expectedSelectionVersion.Value != _selectedServerValidationVersion)
            {
                _loggingService.ModDebug($"VALIDATE aborted-after-queue server={targetServer.Name} expectedVersion={expectedSelectionVersion.Value} currentVersion={_selectedServerValidationVersion}");
                return;
            }

            // After at least one automatic download is queued, the server is validated again so
            // states reflect the new files. The early return skips the generic "Validated"
            // message.
            if (automatedRefreshCount > 0)
            {
                var refreshedValidation = await _modValidationService.ValidateServerAsync(targetServer.Model, _settings);
                targetServer.ApplyValidation(refreshedValidation);
                RecordServerValidation(targetServer);

                if (ReferenceEquals(targetServer, SelectedServer))
                {
                    StatusText = manualActionCount > 0
                        ? $"Downloaded or updated {automatedRefreshCount} mods for {targetServer.Name}. Open Steam is still required for {manualActionCount} mods."
                        : $"Downloaded or updated {automatedRefreshCount} mods for {targetServer.Name}";
                    RaisePropertyChanged(nameof(ReadySummary));
                    RaisePropertyChanged(nameof(SelectedServerStatusLine));
                    RaisePropertyChanged(nameof(MainActionButtonText));
                    RefreshCommandStates();
                }

                _loggingService.ModDebug($"VALIDATE queued-refresh server={targetServer.Name} automatedRefreshCount={automatedRefreshCount} manualActionCount={manualActionCount}");
                return;
            }
            else if (modsToRefresh.Count > 0 && ReferenceEquals(targetServer, SelectedServer))
            {
                StatusText = $"Automatic download is unavailable for {manualActionCount} mods on {targetServer.Name}. Use Open Steam for manual Workshop download.";
                RaisePropertyChanged(nameof(ReadySummary));
                RaisePropertyChanged(nameof(SelectedServerStatusLine));
                RaisePropertyChanged(nameof(MainActionButtonText));
                RefreshCommandStates();
                _loggingService.ModDebug($"VALIDATE manual-steam-needed server={targetServer.Name} count={manualActionCount}");
                return;
            }
        }

        // Reached when no queueing was asked for, or when nothing needed refreshing.
        if (ReferenceEquals(targetServer, SelectedServer))
        {
            StatusText = $"Validated mods for {targetServer.Name}";
            RaisePropertyChanged(nameof(ReadySummary));
            RaisePropertyChanged(nameof(SelectedServerStatusLine));
            RaisePropertyChanged(nameof(MainActionButtonText));
            RefreshCommandStates();
        }

        _loggingService.ModDebug($"VALIDATE complete server={targetServer.Name}");
    }

    /// <summary>
    /// Waits delayMs (4000 ms by default) and then runs a full validation without queueing
    /// downloads. The version is captured before the wait. The run is dropped if another server is
    /// selected, or if the version counter moved, even when the same server was reselected.
    /// Task.Delay takes no token, so the full delay always elapses. Every exception is caught and
    /// logged, so a failed refresh never escapes to the caller.
    /// </summary>
    private async Task ScheduleSelectedServerValidationRefreshAsync(ServerViewModel server, string reason, int delayMs = 4000)
    {
        var selectionVersion = _selectedServerValidationVersion;
        _loggingService.ModDebug($"VALIDATE schedule server={server.Name} reason={reason} delayMs={delayMs} selectionVersion={selectionVersion}");

        try
        {
            await Task.Delay(delayMs);

            if (!ReferenceEquals(server, SelectedServer))
            {
                _loggingService.ModDebug($"VALIDATE schedule-cancelled server={server.Name} reason={reason} cause=selection-changed");
                return;
            }

            if (selectionVersion != _selectedServerValidationVersion)
            {
                _loggingService.ModDebug($"VALIDATE schedule-cancelled server={server.Name} reason={reason} cause=version-changed expected={selectionVersion} current={_selectedServerValidationVersion}");
                return;
            }

            _loggingService.ModDebug($"VALIDATE scheduled-run server={server.Name} reason={reason}");
            // The captured version is passed on so the inner version checks keep dropping results
            // if the selection changes mid-run.
            await ValidateSelectedServerCoreAsync(queueMissingOrOutdated: false, expectedSelectionVersion: selectionVersion, includeQueryDiscovery: true);
            _loggingService.ModDebug($"VALIDATE scheduled-complete server={server.Name} reason={reason}");
        }
        catch (Exception ex)
        {
            _loggingService.Error($"Scheduled validation refresh failed for '{server.Name}' ({reason}).", ex);
        }
    }

    /// <summary>
    /// Same delay and gating as the full scheduled refresh, but it runs client-only validation on
    /// the given server. After the gate no version is passed on, so a selection change during the
    /// run does not stop it.
    /// </summary>
    private async Task ScheduleSelectedServerClientValidationRefreshAsync(ServerViewModel server, string reason, int delayMs = 4000)
    {
        var selectionVersion = _selectedServerValidationVersion;
        _loggingService.ModDebug($"VALIDATE client-only-schedule server={server.Name} reason={reason} delayMs={delayMs} selectionVersion={selectionVersion}");

        try
        {
            await Task.Delay(delayMs);

            if (!ReferenceEquals(server, SelectedServer))
            {
                _loggingService.ModDebug($"VALIDATE client-only-schedule-cancelled server={server.Name} reason={reason} cause=selection-changed");
                return;
            }

            if (selectionVersion != _selectedServerValidationVersion)
            {
                _loggingService.ModDebug($"VALIDATE client-only-schedule-cancelled server={server.Name} reason={reason} cause=version-changed expected={selectionVersion} current={_selectedServerValidationVersion}");
                return;
            }

            _loggingService.ModDebug($"VALIDATE client-only-scheduled-run server={server.Name} reason={reason}");
            await ValidateServerClientOnlyAsync(server);
            _loggingService.ModDebug($"VALIDATE client-only-scheduled-complete server={server.Name} reason={reason}");
        }
        catch (Exception ex)
        {
            _loggingService.Error($"Scheduled client-only validation refresh failed for '{server.Name}' ({reason}).", ex);
        }
    }

    /// <summary>
    /// Uses the same in-flight id set as full validation, so a client-only and a full validation of
    /// one server exclude each other. A skipped call returns without waiting.
    /// </summary>
    private async Task ValidateServerClientOnlyAsync(
        ServerViewModel server,
        CancellationToken cancellationToken = default,
        IProgress<ModValidationProgress>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!_serverValidationInFlightIds.TryAdd(server.Id, 0))
        {
            _loggingService.ModDebug($"VALIDATE client-only-skip server={server.Name} reason=validation-already-in-flight");
            return;
        }

        try
        {
            await ValidateServerClientOnlyCoreAsync(server, cancellationToken, progress);
        }
        finally
        {
            _serverValidationInFlightIds.TryRemove(server.Id, out _);
        }
    }

    /// <summary>
    /// Works on any server, not only the selected one. It sets no status text and returns silently
    /// when the query does not expose a mod list. Progress, when given, goes to the validation
    /// service.
    /// </summary>
    private async Task ValidateServerClientOnlyCoreAsync(
        ServerViewModel server,
        CancellationToken cancellationToken,
        IProgress<ModValidationProgress>? progress)
    {
        await EnsureServerRequiredModsLoadedAsync(server, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        if (server.IsModListUnavailableFromQuery)
        {
            return;
        }

        var validation = await _modValidationService.ValidateServerClientOnlyAsync(
            server.Model,
            _settings,
            cancellationToken,
            progress);
        cancellationToken.ThrowIfCancellationRequested();

        server.ApplyValidation(validation);
        RecordServerValidation(server);
        _loggingService.ModDebug($"VALIDATE client-only-applied server={server.Name} total={validation.Count} installed={validation.Count(result => result.State == ModInstallState.Installed)} missing={validation.Count(result => result.State == ModInstallState.Missing)} outdated={validation.Count(result => result.State == ModInstallState.Outdated)} unknown={validation.Count(result => result.State == ModInstallState.Unknown)}");

        // Only the selected server's summary and commands need refreshing in the UI.
        if (ReferenceEquals(server, SelectedServer))
        {
            RaisePropertyChanged(nameof(ReadySummary));
            RaisePropertyChanged(nameof(SelectedServerStatusLine));
            RaisePropertyChanged(nameof(MainActionButtonText));
            RefreshCommandStates();
        }
    }

    /// <summary>
    /// The flag is set before the scan starts, so later calls in the same session only log. The
    /// task is discarded because the scan catches and logs its own errors.
    /// </summary>
    private void QueueStartupApiModRefresh()
    {
        if (_startupApiModRefreshQueued)
        {
            _loggingService.Debug("Startup API-based mod refresh was already queued for this session.");
            return;
        }

        _startupApiModRefreshQueued = true;
        _ = RunStartupApiModRefreshAsync();
    }

    /// <summary>
    /// Walks the priority servers one after another: it skips recently validated ones, reloads each
    /// manifest, validates it and adds up required missing and outdated mods. It never queues
    /// downloads. The whole loop sits in one try, so an exception on one server ends the scan for
    /// the servers after it.
    /// </summary>
    private async Task RunStartupApiModRefreshAsync()
    {
        try
        {
            if (Servers.Count == 0)
            {
                return;
            }

            var targets = GetStartupApiFreshnessTargets();
            if (targets.Count == 0)
            {
                _loggingService.Info("Startup API-based mod refresh scan skipped because no favorite, last connected, or selected server is available.");
                return;
            }

            _loggingService.Info($"Startup API-based freshness scan started for {targets.Count} important server(s).");

            var totalOutdatedCount = 0;
            var totalMissingCount = 0;
            foreach (var server in targets)
            {
                var lastValidatedAt = GetLastServerValidationTimestamp(server);
                // A server validated more recently than StartupValidationSkipWindow is left as is.
                // For example, one checked a minute ago is skipped whenever the window is longer
                // than a minute.
                if (lastValidatedAt.HasValue && DateTimeOffset.UtcNow - lastValidatedAt.Value < StartupValidationSkipWindow)
                {
                    _loggingService.ModDebug($"STARTUP freshness-skip server={server.Name} reason=recent-client-validation lastValidatedAt={lastValidatedAt.Value:O}");
                    continue;
                }

                // The manifest is reloaded first so validation compares against the current
                // required-mod list. The refresh result is not used here.
                await RefreshServerManifestAsync(server);

                if (server.IsModListUnavailableFromQuery)
                {
                    continue;
                }

                var validation = await _modValidationService.ValidateServerAsync(server.Model, _settings);
                server.ApplyValidation(validation);
                RecordServerValidation(server);

                // Optional mods are left out of both totals, matching the queueing rule in full
                // validation.
                var outdatedCount = server.Mods.Count(mod => !mod.Optional && mod.State == ModInstallState.Outdated);
                var missingCount = server.Mods.Count(mod => !mod.Optional && mod.State == ModInstallState.Missing);
                totalOutdatedCount += outdatedCount;
                totalMissingCount += missingCount;
                _loggingService.ModDebug($"STARTUP freshness server={server.Name} missing={missingCount} outdated={outdatedCount}");
            }

            _loggingService.Info($"Startup API-based freshness scan completed for {targets.Count} important server(s): missing={totalMissingCount}, outdated={totalOutdatedCount}. No automatic downloads were started.");
        }
        catch (Exception ex)
        {
            _loggingService.Error("Startup API-based mod refresh failed.", ex);
        }
    }

    /// <summary>
    /// Builds the startup scan list in priority order: selected server, last connected server, then
    /// favourites. Duplicates are dropped by key, and the first time a server appears decides its
    /// place.
    /// </summary>
    private IReadOnlyList<ServerViewModel> GetStartupApiFreshnessTargets()
    {
        var targets = new List<ServerViewModel>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(ServerViewModel? candidate)
        {
            if (candidate is null)
            {
                return;
            }

            // The merge key is used unless the server has a non-blank IP and a positive port. In
            // that case an address key replaces it. For example, " Host1 " with port 2302 becomes
            // "addr:host1:2302" (trimmed, lower-cased, and compared ignoring case).
            var key = NormalizeServerMergeKey(candidate.Model);
            var normalizedAddress = !string.IsNullOrWhiteSpace(candidate.IpAddress) && candidate.Port > 0
                ? candidate.IpAddress.Trim().ToLowerInvariant()
                : string.Empty;
            if (!string.IsNullOrWhiteSpace(normalizedAddress))
            {
                key = $"addr:{normalizedAddress}:{candidate.Port}";
            }

            if (seenKeys.Add(key))
            {
                targets.Add(candidate);
            }
        }

        Add(SelectedServer);
        // Falls back to the preview object when the last connected id is not among the loaded
        // servers. Add ignores null.
        Add(FindLoadedServerById(LastConnectedServerId) ?? LastConnectedServerPreview);
        foreach (var server in Servers.Where(server => server.IsFavorite))
        {
            Add(server);
        }

        return targets;
    }
    /// <summary>
    /// Reloads a server's required mods from the catalog service and replaces them, unless the
    /// check says the existing catalog should be kept. A null server returns Empty. The previous
    /// mod list and validation state are captured before ReplaceRequiredMods, because the diff and
    /// the validation carry-over need the state as it was before the replacement.
    /// </summary>
    private async Task<ServerManifestRefreshResult> RefreshServerManifestAsync(
        ServerViewModel? server,
        CancellationToken cancellationToken = default)
    {
        if (server is null)
        {
            return ServerManifestRefreshResult.Empty;
        }

        cancellationToken.ThrowIfCancellationRequested();

        var previousRequiredMods = server.Model.RequiredMods
            .OrderBy(mod => mod.LoadOrder)
            .Select(CloneRequiredMod)
            .ToList();
        var previousValidation = CaptureCurrentModValidation(server);
        var requiredMods = await _serverCatalogService.LoadRequiredModsAsync(server.Model, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // When the existing catalog is kept (the log reports an empty list), nothing is replaced
        // and Empty is returned, so callers see no change.
        if (ShouldPreserveExistingModCatalog(server, requiredMods))
        {
            _loggingService.Warn($"Manifest refresh returned an empty mod list for '{server.Name}' ({server.Id}); keeping the existing mod catalog.");
            return ServerManifestRefreshResult.Empty;
        }

        // The diff is built from the load-ordered previous list and the new list, before the
        // server's mods are changed.
        var refreshResult = BuildManifestRefreshResult(previousRequiredMods, requiredMods);

        server.ReplaceRequiredMods(requiredMods);
        ApplyManifestRefreshValidationState(server, previousValidation, refreshResult);
        server.SetReportedModCount(requiredMods.Count);
        RefreshCachedServerSnapshots(server);

        // UI notifications only for the selected server. Snapshots are refreshed for any server.
        if (ReferenceEquals(server, SelectedServer))
        {
            RaisePropertyChanged(nameof(ReadySummary));
            RaisePropertyChanged(nameof(SelectedServerStatusLine));
            RaisePropertyChanged(nameof(MainActionButtonText));
            RefreshCommandStates();
        }

        if (refreshResult.Changed)
        {
            _loggingService.ModDebug($"VALIDATE manifest-refresh server={server.Name} changed={refreshResult.ChangedRequiredCount} added={refreshResult.AddedRequiredCount} removed={refreshResult.RemovedRequiredCount}");
        }

        return refreshResult;
    }

    /// <summary>
    /// Turns each mod's current state into a ModValidationResult keyed by WorkshopId, ignoring
    /// case. Mods with a blank id are skipped. When ids differ only by case, the first mod in list
    /// order wins. The map is passed with the refresh diff to ApplyManifestRefreshValidationState
    /// after the mods are replaced.
    /// </summary>
    private static IReadOnlyDictionary<string, ModValidationResult> CaptureCurrentModValidation(ServerViewModel server)
    {
        return server.Mods
            .Where(mod => !string.IsNullOrWhiteSpace(mod.WorkshopId))
            .GroupBy(mod => mod.WorkshopId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    var mod = group.First();
                    return new ModValidationResult
                    {
                        WorkshopId = mod.WorkshopId,
                        FolderName = mod.FolderName,
                        Name = mod.Name,
                        State = mod.State,
                        SubscriptionState = mod.SubscriptionState,
                        InstallState = mod.InstallState,
                        ResolvedPath = mod.ResolvedPath,
                        Details = mod.Details,
                        VersionTag = mod.Model.VersionTag,
                        UpdatedAtUtc = mod.Model.UpdatedAtUtc
                    };
                },
                StringComparer.OrdinalIgnoreCase);
    }
}
