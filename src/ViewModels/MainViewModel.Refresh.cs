/*
 * Refreshes the server list and runs the background work that follows it. Refresh requests are
 * merged by a queue worker and run one at a time behind a gate. A newer request cancels the older
 * one and bumps a version counter, so a superseded refresh exits early. After a load that was not
 * superseded, three fire-and-forget passes start: mod counts, ping plus selected-server
 * enrichment, and client mod validation of visible servers. Each pass has its own version counter,
 * so a newer run makes older ones stop. The file also rotates page pings, finds loaded servers,
 * rebuilds the last-connected preview, and runs manual verify and selected-server validation,
 * whose cancellation source doubles as the in-progress flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;
using FenriTra.App.Views;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using SystemColors = System.Windows.SystemColors;
using SystemParameters = System.Windows.SystemParameters;
using Window = System.Windows.Window;
using WinForms = System.Windows.Forms;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds a filter option list as "All", then "online" if asked for, then the non-blank
    /// source values with case-insensitive duplicates removed and sorted ignoring case. Example:
    /// source ["b", "A", "a", " "] gives All, A, b, because Distinct keeps the first of "A" and
    /// "a".
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<string> target, IReadOnlyList<string> source, bool includeOnlineDefault = false)
    {
        target.Clear();
        target.Add("All");

        if (includeOnlineDefault)
        {
            target.Add("online");
        }

        foreach (var value in source
                     .Where(static value => !string.IsNullOrWhiteSpace(value))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase))
        {
            // Distinct only removes duplicates within the source, so this check stops a source
            // value such as "ALL" or "Online" from repeating an entry added above.
            if (!target.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                target.Add(value);
            }
        }
    }

    /// <summary>
    /// A blank value counts the same as "All", so an unset filter means no filtering.
    /// </summary>
    private static bool IsAllFilter(string value)
    {
        return string.IsNullOrWhiteSpace(value) ||
               string.Equals(value, "All", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each call takes a new version number and swaps in a fresh cancellation source under the
    /// lock, then cancels the previous source. A refresh already running is told to stop while this
    /// one waits on the gate.
    /// </summary>
    private async Task RefreshAsync()
    {
        var requestVersion = Interlocked.Increment(ref _refreshRequestVersion);
        CancellationTokenSource? previousRefreshCancellationSource;
        CancellationTokenSource currentRefreshCancellationSource;
        lock (_refreshCancellationGate)
        {
            previousRefreshCancellationSource = _refreshCancellationSource;
            _refreshCancellationSource = new CancellationTokenSource();
            currentRefreshCancellationSource = _refreshCancellationSource;
        }

        // The cancel happens before WaitAsync so the running refresh can stop and release the
        // gate. If the order were reversed, this call would wait behind work that is about to be
        // thrown away.
        previousRefreshCancellationSource?.Cancel();
        await _refreshGate.WaitAsync();
        try
        {
            var refreshCancellationToken = currentRefreshCancellationSource.Token;
            // While this call waited, a newer request may have cancelled its token or moved the
            // version on, so it returns without starting. BeginServerListLoading has not run at
            // this point, so the loading count stays balanced.
            if (refreshCancellationToken.IsCancellationRequested || requestVersion != _refreshRequestVersion)
            {
                return;
            }

            _loggingService.Info("Refresh triggered.");
            var refreshQuery = BuildServerCatalogQuery();
            // The inner finally pairs this call with EndServerListLoading, so the loading count
            // goes back down on success, cancellation or failure.
            BeginServerListLoading(refreshQuery);
            try
            {
                await LoadServersAsync(refreshQuery, refreshCancellationToken);
                // This turns a cancellation that arrives after LoadServersAsync returns into the
                // canceled path, so the follow-up work below does not start.
                refreshCancellationToken.ThrowIfCancellationRequested();

                // A newer request increments the version before it gets to cancel this token, so
                // this check covers that short window.
                if (requestVersion != _refreshRequestVersion)
                {
                    return;
                }

                // These run only after a load that was not superseded. Each is fire-and-forget and
                // bumps its own version counter, so queuing again supersedes the earlier pass.
                QueueVisibleServerModCountRefresh();
                QueueRefreshEnrichment(_selectedServerValidationVersion);
                QueueVisibleServerClientValidation();
            }
            catch (OperationCanceledException) when (refreshCancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this refresh's own token is swallowed. Any other exception,
                // including a cancellation from some other token, goes to the caller.
                _loggingService.Debug("Refresh canceled because a newer refresh request superseded it.");
            }
            finally
            {
                EndServerListLoading();
            }
        }
        finally
        {
            // The gate is released before the source bookkeeping so a waiting refresh can start at
            // once.
            _refreshGate.Release();
            lock (_refreshCancellationGate)
            {
                // The shared field is cleared only if it still holds this call's source. A newer
                // request may already have put its own source there, and clearing that would leave
                // the newer refresh impossible to cancel.
                if (ReferenceEquals(_refreshCancellationSource, currentRefreshCancellationSource))
                {
                    _refreshCancellationSource = null;
                }
            }
            // Each call disposes only the source it created. A newer request only cancels the
            // older source and never disposes it.
            currentRefreshCancellationSource.Dispose();
        }
    }

    /// <summary>
    /// Waits for the startup settle delay, then lifts the startup deferral. It validates the server
    /// deferred at startup only if that same instance is still selected, then queues the startup
    /// API mod refresh.
    /// </summary>
    private async Task RunDeferredStartupFollowUpAsync()
    {
        try
        {
            await Task.Delay(StartupPostLoadSettleDelay);
            _deferStartupFollowUpWork = false;

            var deferredSelectedServer = _startupDeferredSelectedServer;
            // ReferenceEquals is used so that if the user picked another server during the delay,
            // the old deferred server is not validated.
            if (deferredSelectedServer is not null && ReferenceEquals(SelectedServer, deferredSelectedServer))
            {
                _loggingService.Debug($"Running deferred selected server validation for '{deferredSelectedServer.Name}'.");
                QueueSelectedServerSelectionValidation();
            }
            // The deferred server is cleared whether or not it was validated, so it is never
            // validated twice from here.
            _startupDeferredSelectedServer = null;
            QueueStartupApiModRefresh();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the returned task never faults.
            _loggingService.Error("Deferred startup follow-up work failed.", ex);
        }
    }

    /// <summary>
    /// Merges refresh requests. It sets a pending flag and starts a worker only if none is running,
    /// so many calls during one refresh collapse into a single extra pass.
    /// </summary>
    private void QueueRefresh()
    {
        var shouldStartWorker = false;

        lock (_queuedRefreshGate)
        {
            _hasQueuedRefreshRequest = true;

            if (!_isQueuedRefreshWorkerRunning)
            {
                _isQueuedRefreshWorkerRunning = true;
                shouldStartWorker = true;
            }
        }

        if (shouldStartWorker)
        {
            // Fire-and-forget is acceptable here because the worker catches and logs every refresh
            // failure itself.
            _ = ProcessQueuedRefreshesAsync();
        }
    }

    /// <summary>
    /// Each loop takes the pending flag under the lock and runs one refresh. When nothing is
    /// pending, it clears the running flag inside the same lock. A QueueRefresh call racing with
    /// that exit therefore either sets the flag before the check, so the loop runs again, or sees
    /// the worker stopped and starts a new one.
    /// </summary>
    private async Task ProcessQueuedRefreshesAsync()
    {
        while (true)
        {
            lock (_queuedRefreshGate)
            {
                if (!_hasQueuedRefreshRequest)
                {
                    _isQueuedRefreshWorkerRunning = false;
                    break;
                }

                // The flag is cleared before the refresh starts, so a request that arrives during
                // it triggers another pass. Example: three calls during one refresh cause exactly
                // one more refresh.
                _hasQueuedRefreshRequest = false;
            }

            try
            {
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                _loggingService.Error("Queued server refresh failed.", ex);
            }
        }
    }

    /// <summary>
    /// Counts overlapping loads. IsServerListLoading turns true only when the count goes from 0 to
    /// 1, but the status text is replaced on every call.
    /// </summary>
    private void BeginServerListLoading(ServerCatalogQuery query)
    {
        _serverListLoadingCount++;
        if (_serverListLoadingCount == 1)
        {
            IsServerListLoading = true;
        }

        // A null query, a null search or a whitespace-only search all give the plain "Loading
        // servers..." text.
        var searchTerm = query?.Search?.Trim() ?? string.Empty;
        StatusText = searchTerm.Length > 0 ? $"Searching servers for \"{searchTerm}\"..." : "Loading servers...";
    }

    private void EndServerListLoading()
    {
        // This guard stops an unpaired End call from taking the count below zero. Such a value
        // would keep the flag from turning off at the next real load.
        if (_serverListLoadingCount <= 0)
        {
            return;
        }

        _serverListLoadingCount--;
        if (_serverListLoadingCount == 0)
        {
            IsServerListLoading = false;
        }
    }

    /// <summary>
    /// Bumping the version makes any mod-count pass still in flight drop its remaining and late
    /// results.
    /// </summary>
    private void QueueVisibleServerModCountRefresh()
    {
        var refreshVersion = ++_modCountRefreshVersion;
        _ = RefreshVisibleServerModCountsAsync(refreshVersion);
    }

    /// <summary>
    /// Loads required mods for each visible server that ShouldRefreshVisibleServerModCatalog
    /// accepts, with at most four loads in flight. The version is checked before waiting for a
    /// slot, after getting one, and after the load, so a superseded pass stops starting loads and
    /// discards results that arrive late.
    /// </summary>
    private async Task RefreshVisibleServerModCountsAsync(int refreshVersion)
    {
        try
        {
            // Yielding makes the caller continue before the filter and the loads begin.
            await Task.Yield();

            var targets = FilteredServers
                .Where(ShouldRefreshVisibleServerModCatalog)
                .ToList();

            if (targets.Count == 0)
            {
                return;
            }

            using var throttler = new SemaphoreSlim(4, 4);
            await Task.WhenAll(targets.Select(async server =>
            {
                if (refreshVersion != _modCountRefreshVersion)
                {
                    return;
                }

                await throttler.WaitAsync();
                try
                {
                    if (refreshVersion != _modCountRefreshVersion)
                    {
                        return;
                    }

                    var mods = await _serverCatalogService.LoadRequiredModsAsync(server.Model);
                    if (refreshVersion != _modCountRefreshVersion)
                    {
                        return;
                    }

                    // When ShouldPreserveExistingModCatalog accepts the result, neither the mod
                    // list nor the reported count is touched, and the cached snapshots are not
                    // refreshed.
                    if (ShouldPreserveExistingModCatalog(server, mods))
                    {
                        _loggingService.Warn($"Visible server mod-count refresh returned an empty mod list for '{server.Name}' ({server.Id}); preserving existing catalog snapshot.");
                        return;
                    }

                    if (ShouldReplaceVisibleServerModCatalog(server))
                    {
                        server.ReplaceRequiredMods(mods);
                    }

                    // The reported count is set even when ShouldReplaceVisibleServerModCatalog
                    // kept the old list, so the count can come from a newer load than the mods
                    // shown.
                    server.SetReportedModCount(mods.Count);
                    RefreshCachedServerSnapshots(server);
                }
                catch (Exception ex)
                {
                    // A failure on one server is logged at debug level and does not stop the
                    // others. The finally below still frees the slot.
                    _loggingService.Debug($"Visible server mod-count refresh failed for '{server.Name}' ({server.Id}): {ex.Message}");
                }
                finally
                {
                    throttler.Release();
                }
            }));
        }
        catch (Exception ex)
        {
            // Catches errors from building the target list, so the fire-and-forget task never
            // faults.
            _loggingService.Error("Visible server mod-count refresh failed.", ex);
        }
    }

    private void QueueRefreshEnrichment(int selectionVersion)
    {
        var refreshVersion = ++_refreshEnrichmentVersion;
        _ = RunRefreshEnrichmentAsync(refreshVersion, selectionVersion);
    }

    private void QueueVisibleServerClientValidation()
    {
        var validationVersion = ++_visibleServerValidationVersion;
        _ = RunVisibleServerClientValidationAsync(validationVersion);
    }

    /// <summary>
    /// The delay acts as a debounce. If several validations are queued within the delay, only the
    /// last one gets past the version check.
    /// </summary>
    private async Task RunVisibleServerClientValidationAsync(int validationVersion)
    {
        try
        {
            await Task.Delay(VisibleServerValidationDelay);
            if (validationVersion != _visibleServerValidationVersion)
            {
                return;
            }

            // Takes up to one page of visible servers whose query did not mark mods unavailable
            // and that show some sign of having mods: a loaded list, required mods, a positive
            // reported count, or a deferred catalog.
            var targets = FilteredServers
                .Where(static server => !server.IsModListUnavailableFromQuery)
                .Where(static server => server.Mods.Count > 0 || server.Model.RequiredMods.Count > 0 || server.Model.ReportedModCount is > 0 || server.HasDeferredModCatalog)
                .Take(FixedServerPageSize)
                .ToList();

            if (targets.Count == 0)
            {
                return;
            }

            _loggingService.Debug($"Visible server client mod validation queued for {targets.Count} server(s).");
            // At most two client validations run at once.
            using var throttler = new SemaphoreSlim(2, 2);
            await Task.WhenAll(targets.Select(async server =>
            {
                if (validationVersion != _visibleServerValidationVersion)
                {
                    return;
                }

                var lastValidatedAt = GetLastServerValidationTimestamp(server);
                // A server validated within StartupValidationSkipWindow is skipped before it takes
                // a slot.
                if (lastValidatedAt.HasValue && DateTimeOffset.UtcNow - lastValidatedAt.Value < StartupValidationSkipWindow)
                {
                    return;
                }

                await throttler.WaitAsync();
                try
                {
                    if (validationVersion != _visibleServerValidationVersion)
                    {
                        return;
                    }

                    // If the selected server already has its own validation running, it is skipped
                    // so the two validations do not run on it at once.
                    if (ReferenceEquals(server, SelectedServer) && IsSelectedServerValidationInProgress())
                    {
                        return;
                    }

                    await ValidateServerClientOnlyAsync(server);
                }
                catch (Exception ex)
                {
                    _loggingService.Debug($"Visible server client mod validation failed for '{server.Name}' ({server.Id}): {ex.Message}");
                }
                finally
                {
                    throttler.Release();
                }
            }));
        }
        catch (Exception ex)
        {
            _loggingService.Error("Visible server client mod validation failed.", ex);
        }
    }

    /// <summary>
    /// After the delay and a version check, refreshes the page pings. It then validates the
    /// selected server unless that server's validation is already running or it was validated
    /// within StartupValidationSkipWindow.
    /// </summary>
    private async Task RunRefreshEnrichmentAsync(int refreshVersion, int selectionVersion)
    {
        try
        {
            await Task.Delay(StartupEnrichmentDelay);
            if (refreshVersion != _refreshEnrichmentVersion)
            {
                return;
            }

            await RefreshCurrentPagePingsAsync();
            // The version is checked again because the ping pass can take a while. SelectedServer
            // may also have become null during it.
            if (refreshVersion != _refreshEnrichmentVersion || SelectedServer is null)
            {
                return;
            }

            if (IsSelectedServerValidationInProgress())
            {
                _loggingService.ModDebug($"VALIDATE enrichment-skip server={SelectedServer.Name} reason=selected-validation-in-progress");
                return;
            }

            var lastValidatedAt = GetLastServerValidationTimestamp(SelectedServer);
            if (lastValidatedAt.HasValue && DateTimeOffset.UtcNow - lastValidatedAt.Value < StartupValidationSkipWindow)
            {
                _loggingService.ModDebug($"VALIDATE enrichment-skip server={SelectedServer.Name} reason=recent-validation lastValidatedAt={lastValidatedAt.Value:O}");
                return;
            }

            await ValidateServerClientOnlyAsync(SelectedServer);
        }
        catch (Exception ex)
        {
            _loggingService.Error("Deferred refresh enrichment failed.", ex);
        }
    }

    /// <summary>
    /// This is an async void timer handler, so it must catch everything. An exception that escaped
    /// would be raised on the dispatcher rather than observed.
    /// </summary>
    private async void OnPagePingTimerTick(object? sender, EventArgs e)
    {
        if (_isPagePingRefreshInProgress)
        {
            return;
        }

        try
        {
            await RefreshCurrentPagePingsAsync();
        }
        catch (Exception ex)
        {
            _loggingService.Error("Automatic page ping refresh failed.", ex);
        }
    }

    /// <summary>
    /// Pings a set of page servers, and does nothing while another ping pass runs, while the list
    /// is loading, or when nothing is loaded. The in-progress flag is set inside the try so the
    /// early return for no targets still clears it.
    /// </summary>
    private async Task RefreshCurrentPagePingsAsync(bool refreshEntireLoadedPage = false)
    {
        if (_isPagePingRefreshInProgress || IsServerListLoading || Servers.Count == 0)
        {
            return;
        }

        try
        {
            _isPagePingRefreshInProgress = true;
            // This method never changes _pagePingRefreshVersion, so only other code bumping it
            // makes the queued pings below stop.
            var refreshVersion = _pagePingRefreshVersion;

            // By default at most 8 servers are pinged. The whole-page mode uses the loaded count
            // but never fewer than 8. Example: 30 loaded gives 30, and 5 loaded gives 8, which
            // GetPagePingTargets then caps to the visible count.
            var maxTargets = refreshEntireLoadedPage ? Math.Max(Servers.Count, 8) : 8;
            IReadOnlyList<ServerViewModel> pingTargets = GetPagePingTargets(maxTargets);

            if (pingTargets.Count == 0)
            {
                return;
            }

            // A QueryThreads setting of zero or less means 4, and any other value is clamped to 1
            // to 4. Example: 10 gives 4, and 2 gives 2.
            var parallelism = Math.Clamp(
                _settings.QueryThreads <= 0 ? 4 : _settings.QueryThreads,
                1,
                4);
            using var throttler = new SemaphoreSlim(parallelism, parallelism);
            await Task.WhenAll(pingTargets.Select(async server =>
            {
                if (refreshVersion != _pagePingRefreshVersion)
                {
                    return;
                }

                await throttler.WaitAsync();
                try
                {
                    if (refreshVersion != _pagePingRefreshVersion)
                    {
                        return;
                    }

                    // This is a ping only. Mod discovery and pending markers are off, and the call
                    // cannot be cancelled by token, only skipped by the version check before it
                    // starts.
                    await DiscoverServerQueryAsync(server, updateModDiscovery: false, markPending: false, CancellationToken.None);
                }
                finally
                {
                    throttler.Release();
                }
            }));
        }
        finally
        {
            _isPagePingRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Puts the selected server first and the last-connected server second, whether loaded or only
    /// previewed. It then fills the rest with a rotating window over the visible servers, starting
    /// at _nextPagePingServerIndex. Ids already added are skipped, compared without case.
    /// </summary>
    private IReadOnlyList<ServerViewModel> GetPagePingTargets(int maxTargets)
    {
        if (maxTargets <= 0)
        {
            return Array.Empty<ServerViewModel>();
        }

        var visibleServers = FilteredServers.ToList();
        if (visibleServers.Count == 0)
        {
            // With no visible servers, only the selected server is pinged, and nothing is pinged
            // if none is selected.
            return SelectedServer is null ? Array.Empty<ServerViewModel>() : new[] { SelectedServer };
        }

        // Example: maxTargets 8 with 20 visible gives 8, and with 3 visible gives 3.
        var targetCount = Math.Min(Math.Max(1, maxTargets), visibleServers.Count);

        var targets = new List<ServerViewModel>(targetCount);
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddPingTargetServer(SelectedServer, targets, seenIds);
        AddPingTargetServer(FindLoadedServerById(LastConnectedServerId) ?? LastConnectedServerPreview, targets, seenIds);

        // The stored index is clamped because the visible list may have shrunk since the last
        // pass.
        var startIndex = Math.Clamp(_nextPagePingServerIndex, 0, Math.Max(0, visibleServers.Count - 1));
        for (var offset = 0; offset < visibleServers.Count && targets.Count < targetCount; offset++)
        {
            var server = visibleServers[(startIndex + offset) % visibleServers.Count];
            AddPingTargetServer(server, targets, seenIds);
        }

        // The window advances by targetCount, not by how many servers were added, so every pass
        // moves on. Example: 20 visible, start 16, target 8 gives next start 4, wrapping around.
        _nextPagePingServerIndex = (startIndex + targetCount) % visibleServers.Count;
        return targets;
    }

    /// <summary>
    /// Searches all loaded servers, not only the filtered ones. The id match ignores case, and a
    /// blank id returns null.
    /// </summary>
    private ServerViewModel? FindLoadedServerById(string? serverId)
    {
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return null;
        }

        return Servers.FirstOrDefault(server => string.Equals(server.Id, serverId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches on the trimmed IP, ignoring case, and accepts either the game port or the query
    /// port. A blank IP or a missing or non-positive port returns null.
    /// </summary>
    private ServerViewModel? FindLoadedServerByEndpoint(string? ipAddress, int? port)
    {
        var normalizedIpAddress = ipAddress?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedIpAddress) || !port.HasValue || port.Value <= 0)
        {
            return null;
        }

        return Servers.FirstOrDefault(server => string.Equals(server.Model.IP?.Trim(), normalizedIpAddress, StringComparison.OrdinalIgnoreCase) &&
                                                (server.Model.Port == port.Value || server.Model.QueryPort == port.Value));
    }

    private void RefreshLastConnectedServerFromLoadedServers()
    {
        // Nothing happens unless the last-connected server is among the loaded servers.
        var loadedServer = FindLoadedServerById(LastConnectedServerId);
        if (loadedServer is null)
        {
            return;
        }

        RefreshCachedServerSnapshots(loadedServer);
    }

    /// <summary>
    /// Resolves the last-connected preview. A blank id clears it. A loaded server refreshes its
    /// snapshots with no network call. Otherwise the details are fetched from the catalog by id,
    /// and the preview is built from them or cleared when they are unusable.
    /// </summary>
    private async Task RefreshLastConnectedServerPreviewFromCatalogAsync(CancellationToken cancellationToken = default)
    {
        var serverId = LastConnectedServerId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(serverId))
        {
            SetLastConnectedServerPreview(null);
            return;
        }

        var loadedServer = FindLoadedServerById(serverId);
        if (loadedServer is not null)
        {
            RefreshCachedServerSnapshots(loadedServer);
            return;
        }

        try
        {
            var details = await _serverCatalogService.LoadServerDetailsAsync(new LauncherServer { Id = serverId }, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            if (!HasUsableServerDetails(details))
            {
                SetLastConnectedServerPreview(null);
                return;
            }

            var server = CreateServerViewModel(details);
            server.SetFavorite(IsFavoriteServerId(server.Id));
            SetLastConnectedServerPreview(server);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && ex is not OperationCanceledException)
        {
            // On failure the preview is cleared rather than keeping the stale snapshot.
            // Cancellation, from the token or any OperationCanceledException, goes to the caller
            // instead.
            _loggingService.Warn($"Failed to refresh last connected server '{serverId}' from catalog. The stale local snapshot will not be used. Reason: {ex.Message}");
            SetLastConnectedServerPreview(null);
        }
    }

    /// <summary>
    /// A trimmed id match, ignoring case, wins. Only when the id is blank or unmatched is the
    /// snapshot compared with ServerMatches. A null or empty server sequence returns null.
    /// </summary>
    private static ServerViewModel? FindMatchingServer(IEnumerable<ServerViewModel>? servers, LauncherServer? serverSnapshot, string? serverId = null)
    {
        var serverList = servers?.ToList() ?? new List<ServerViewModel>();
        if (serverList.Count == 0)
        {
            return null;
        }

        var normalizedId = serverId?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(normalizedId))
        {
            var exactMatch = serverList.FirstOrDefault(server => string.Equals(server.Id, normalizedId, StringComparison.OrdinalIgnoreCase));
            if (exactMatch is not null)
            {
                return exactMatch;
            }
        }

        if (serverSnapshot is null)
        {
            return null;
        }

        return serverList.FirstOrDefault(server => ServerMatches(server.Model, serverSnapshot));
    }

    /// <summary>
    /// Runs a manual verify of the server that was selected at the start, so a later selection
    /// change does not redirect it. It checks the DayZ manifest, validates the mods, downloads
    /// outdated ones and revalidates. The indicator moves through 15, 45, mod progress from 50 to
    /// 95, then 60, 90 and 100. Every outcome clears the indicator after 1.8 seconds.
    /// </summary>
    private async Task ValidateSelectedServerAsync()
    {
        var targetServer = SelectedServer;
        var liveIndicatorOperationCancellationSource = BeginLiveIndicatorOperationCancellation();
        var cancellationToken = liveIndicatorOperationCancellationSource.Token;
        if (targetServer is not null)
        {
            ShowServerValidationIndicator(targetServer, "Checking DayZ version...", 15d, indeterminate: true, true);
        }

        // With no selection, the try/finally below is never reached, so the cancellation source
        // must be ended here.
        if (targetServer is null)
        {
            EndLiveIndicatorOperationCancellation(liveIndicatorOperationCancellationSource);
            return;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dayZStatus = RefreshDayZFileStatusFromSettings();
            _loggingService.Debug($"DayZ validation during server verify: {dayZStatus.Message}");

            // Progress<T> captures the synchronization context at construction, so these indicator
            // updates are posted back to the thread that started the verify.
            var modProgress = new Progress<ModValidationProgress>(progress =>
            {
                ShowServerValidationIndicator(
                    targetServer,
                    BuildServerModValidationProgressText(progress),
                    ResolveServerModValidationPercent(progress),
                    indeterminate: !progress.State.HasValue,
                    true);
            });

            ShowServerValidationIndicator(targetServer, "Checking installed server mods...", 45d, indeterminate: true, true);
            await ValidateServerClientOnlyAsync(targetServer, cancellationToken, modProgress);

            // The return value is not used. When nothing needs an update, the method returns false
            // without revalidating.
            await DownloadOutdatedModsForServerAsync(targetServer, cancellationToken, modProgress);

            var completedStatus = BuildServerVerifyCompletedStatus(targetServer, dayZStatus);
            ShowServerValidationIndicator(targetServer, completedStatus, 100d, false, false);
            RaisePropertyChanged(nameof(ReadySummary));
            RaisePropertyChanged(nameof(SelectedServerStatusLine));
            RaisePropertyChanged(nameof(MainActionButtonText));
            RefreshCommandStates();

            await ClearLiveIndicatorAfterDelayAsync(1800);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            ShowServerValidationIndicator(targetServer, "Verify canceled.", 100d, false, false);
            await ClearLiveIndicatorAfterDelayAsync(1800);
        }
        catch (Exception ex)
        {
            // Only real failures set StatusText. A cancellation shows "Verify canceled." in the
            // indicator only.
            _loggingService.Error($"Server validation failed for '{targetServer.Name}'.", ex);
            StatusText = $"Verify failed for {targetServer.Name}";
            ShowServerValidationIndicator(targetServer, "Verify failed.", 100d, false, false);
            await ClearLiveIndicatorAfterDelayAsync(1800);
        }
        finally
        {
            EndLiveIndicatorOperationCancellation(liveIndicatorOperationCancellationSource);
        }
    }

    /// <summary>
    /// Collects the non-optional mods that are Outdated or Unknown, in load order. It queues their
    /// workshop downloads and then revalidates. It returns true whenever any downloads were
    /// requested, whether or not any of them actually started.
    /// </summary>
    private async Task<bool> DownloadOutdatedModsForServerAsync(
        ServerViewModel server,
        CancellationToken cancellationToken,
        IProgress<ModValidationProgress> revalidateProgress)
    {
        var modsToRefresh = server.Mods
            .Where(static mod => !mod.Optional &&
                                 mod.State is ModInstallState.Outdated or ModInstallState.Unknown)
            .OrderBy(static mod => mod.LoadOrder)
            .ToList();

        if (modsToRefresh.Count == 0)
        {
            return false;
        }

        _loggingService.Info($"Manual verify found {modsToRefresh.Count} mod(s) needing update for '{server.Name}'; starting download.");
        ShowServerValidationIndicator(server, $"Updating {modsToRefresh.Count} mod(s)...", 60d, true, true);
        // The queue call does not take the token, so cancellation is only checked before and after
        // it.
        cancellationToken.ThrowIfCancellationRequested();
        var queueResults = await QueueWorkshopDownloadsWithProgressAsync(modsToRefresh);
        cancellationToken.ThrowIfCancellationRequested();

        // A mod whose id is missing from the results counts as not started. This count is only
        // logged.
        var startedCount = modsToRefresh.Count(mod => queueResults.TryGetValue(mod.WorkshopId, out var isQueued) && isQueued);
        _loggingService.ModDebug($"VALIDATE manual-download server={server.Name} requested={modsToRefresh.Count} started={startedCount}");

        ShowServerValidationIndicator(server, "Rechecking updated mods...", 90d, true, true);
        await ValidateServerClientOnlyAsync(server, cancellationToken, revalidateProgress);
        return true;
    }

    /// <summary>
    /// Checks in priority order: a required Steam action comes first, then a missing manifest. Only
    /// then is the build id used in the text, if it has one.
    /// </summary>
    private static string BuildServerVerifyCompletedStatus(ServerViewModel server, SteamAppManifestStatus dayZStatus)
    {
        if (dayZStatus.RequiresSteamAction)
        {
            return $"Validated mods for {server.Name}. DayZ update is required.";
        }

        if (!dayZStatus.ManifestFound)
        {
            return $"Validated mods for {server.Name}. DayZ version check was skipped.";
        }

        return string.IsNullOrWhiteSpace(dayZStatus.BuildId)
            ? $"Validated DayZ and mods for {server.Name}."
            : $"Validated DayZ build {dayZStatus.BuildId} and mods for {server.Name}.";
    }

    /// <summary>
    /// Falls back to the workshop id when the name is blank, and shows "checking" when no state is
    /// set. Example: current 3, total 10, no state gives "Checking mod 3/10: X (checking)".
    /// </summary>
    private static string BuildServerModValidationProgressText(ModValidationProgress progress)
    {
        var modName = string.IsNullOrWhiteSpace(progress.ModName) ? progress.WorkshopId : progress.ModName;
        var state = progress.State?.ToString().ToLowerInvariant() ?? "checking";
        return $"Checking mod {progress.Current}/{progress.Total}: {modName} ({state})";
    }

    /// <summary>
    /// A non-positive total gives 45. Otherwise the percent is a base of 52, or 50 when no state is
    /// set, plus the fraction done times 43, clamped to 50 to 95. Example: 5 of 10 with a state
    /// gives 73.5, and 10 of 10 without a state gives 93.
    /// </summary>
    private static double ResolveServerModValidationPercent(ModValidationProgress progress)
    {
        if (progress.Total <= 0)
        {
            return 45d;
        }

        var fraction = (double)Math.Clamp(progress.Current, 0, progress.Total) / progress.Total;
        return Math.Clamp((progress.State.HasValue ? 52d : 50d) + (fraction * 43d), 50d, 95d);
    }

    public void LogWebUiServerModAction(string actionName, ServerViewModel? server, string? requestedServerId, bool canExecute, string? reason = null)
    {
        var normalizedAction = string.IsNullOrWhiteSpace(actionName) ? "<unknown>" : actionName.Trim();
        var resolvedServerId = !string.IsNullOrWhiteSpace(server?.Id) ? server!.Id : (string.IsNullOrWhiteSpace(requestedServerId) ? "<none>" : requestedServerId.Trim());
        var resolvedServerName = string.IsNullOrWhiteSpace(server?.Name) ? "<unresolved>" : server!.Name;
        var selectedServerId = string.IsNullOrWhiteSpace(SelectedServer?.Id) ? "<none>" : SelectedServer!.Id;
        var selectedServerName = string.IsNullOrWhiteSpace(SelectedServer?.Name) ? "<none>" : SelectedServer!.Name;
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "<none>" : reason!.Trim();

        _loggingService.ModDebug(
            $"WEBUI server-mod-action action={normalizedAction} requestedServerId={resolvedServerId} resolvedServer={resolvedServerName} selectedServerId={selectedServerId} selectedServer={selectedServerName} canExecute={canExecute} reason={normalizedReason}");
    }

    /// <summary>
    /// Bumps the selection version and swaps in a new cancellation source, cancelling and disposing
    /// the old one. It then starts validation fire-and-forget. While that source stays in the
    /// field, IsSelectedServerValidationInProgress reports true.
    /// </summary>
    private void QueueSelectedServerValidation(bool queueMissingOrOutdated, bool includeQueryDiscovery = true)
    {
        var version = ++_selectedServerValidationVersion;

        CancellationTokenSource newCancellationSource;
        CancellationTokenSource? oldCancellationSource;
        lock (_selectedValidationCancellationGate)
        {
            oldCancellationSource = _selectedValidationCancellationSource;
            _selectedValidationCancellationSource = new CancellationTokenSource();
            newCancellationSource = _selectedValidationCancellationSource;
        }

        oldCancellationSource?.Cancel();
        // The replacer disposes the old source. The old run's finally will not touch it, because
        // the field no longer holds a source with that run's token.
        oldCancellationSource?.Dispose();

        _ = ValidateSelectedServerForVersionAsync(version, queueMissingOrOutdated, includeQueryDiscovery, newCancellationSource.Token);
    }

    private void QueueSelectedServerSelectionValidation()
    {
        QueueSelectedServerValidation(queueMissingOrOutdated: false, includeQueryDiscovery: true);
    }

    /// <summary>
    /// Detaches the current source under the lock, then cancels and disposes it outside. The
    /// in-progress check reports false straight away, even if the run is still unwinding.
    /// </summary>
    private void CancelSelectedServerValidation(string reason)
    {
        CancellationTokenSource? cancellationSource;
        lock (_selectedValidationCancellationGate)
        {
            cancellationSource = _selectedValidationCancellationSource;
            _selectedValidationCancellationSource = null;
        }

        if (cancellationSource is null)
        {
            return;
        }

        try
        {
            cancellationSource.Cancel();
            _loggingService.ModDebug($"VALIDATE canceled reason={reason}");
        }
        finally
        {
            cancellationSource.Dispose();
        }
    }

    /// <summary>
    /// Selects the server if needed and drops it from the startup deferral so the deferred
    /// follow-up will not validate it again. It then awaits validation directly with a fresh
    /// selection version. No cancellation source is registered, so
    /// IsSelectedServerValidationInProgress does not report this run, and failures go to the
    /// caller.
    /// </summary>
    private async Task EnsureSelectedServerValidatedForImmediateActionAsync(ServerViewModel server)
    {
        if (server is null)
        {
            return;
        }

        if (!ReferenceEquals(SelectedServer, server))
        {
            SelectedServer = server;
        }

        if (ReferenceEquals(_startupDeferredSelectedServer, server))
        {
            _startupDeferredSelectedServer = null;
        }

        // Show/join/mod actions are time-sensitive. Run the same targeted validation used by initial selection,
        // but do it synchronously from the caller's perspective.
        var validationVersion = ++_selectedServerValidationVersion;
        await ValidateSelectedServerCoreAsync(
            queueMissingOrOutdated: false,
            expectedSelectionVersion: validationVersion,
            includeQueryDiscovery: true);
    }

    /// <summary>
    /// A non-null source means a queued selected-server validation is running. The field is cleared
    /// by the run's own finally, by a newer queue call, or by CancelSelectedServerValidation.
    /// </summary>
    private bool IsSelectedServerValidationInProgress()
    {
        lock (_selectedValidationCancellationGate)
        {
            return _selectedValidationCancellationSource is not null;
        }
    }

    /// <summary>
    /// Wraps the core validation for a queued run. It swallows cancellation of its own token and
    /// logs any other failure. In the finally it disposes and clears the shared source only if that
    /// source's token still equals this run's token, so a newer run's source is left alone.
    /// </summary>
    private async Task ValidateSelectedServerForVersionAsync(int version, bool queueMissingOrOutdated, bool includeQueryDiscovery, CancellationToken cancellationToken)
    {
        try
        {
            await ValidateSelectedServerCoreAsync(
                queueMissingOrOutdated,
                expectedSelectionVersion: version,
                includeQueryDiscovery: includeQueryDiscovery,
                cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _loggingService.ModDebug($"Selected server validation canceled for version {version}.");
        }
        catch (Exception ex)
        {
            _loggingService.Error("Selected server validation failed.", ex);
        }
        finally
        {
            lock (_selectedValidationCancellationGate)
            {
                if (_selectedValidationCancellationSource is not null && _selectedValidationCancellationSource.Token == cancellationToken)
                {
                    _selectedValidationCancellationSource.Dispose();
                    _selectedValidationCancellationSource = null;
                }
            }
        }
    }
}
