/*
 * Drives the main window's overlay panels for server info, mods, contact and settings, plus the
 * background loads those panels start. Opening the info overlay refreshes server details, loads
 * player statistics for the chosen range and lazily fetches the required mod list. Each result is
 * written back onto the ServerViewModel and followed by property-change and command-state
 * notifications. Deferred mod loads are shared per server id through a task dictionary and an
 * attempted-id set, both guarded by one lock. Settings edits go from a fresh SettingsViewModel
 * through ApplySettingsAsync, which saves and reapplies state, then starts storage and validation
 * refreshes without awaiting them.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Loads player metrics for one server and range, skipping the fetch when that range is already
    /// loaded unless forceRefresh is set. While a load is running, a second call only records the
    /// newly selected range, and the running call's trailing check then loads it. Example: the user
    /// picks "7d" while "24h" is loading; the second call stores "7d" and returns, and when "24h"
    /// finishes the selected range differs, so a load for "7d" follows.
    /// </summary>
    private async Task EnsurePlayerStatisticsLoadedAsync(ServerViewModel server, string? requestedRange = null, bool forceRefresh = false)
    {
        if (server == null || string.IsNullOrWhiteSpace(server.Id))
        {
            return;
        }

        // An explicit requestedRange wins over the server's stored selection; null or unknown
        // values normalize to "24h".
        var normalizedRange = NormalizePlayerStatisticsRange(requestedRange ?? server.SelectedPlayerStatisticsRange);
        var bucket = ResolvePlayerStatisticsBucket(normalizedRange);
        // The range counts as loaded only when the held snapshot's Range matches, compared without
        // case.
        var rangeAlreadyLoaded = server.PlayerStatistics != null &&
            string.Equals(server.PlayerStatistics.Range, normalizedRange, StringComparison.OrdinalIgnoreCase);

        if (!forceRefresh && rangeAlreadyLoaded)
        {
            server.SetPlayerStatisticsRange(normalizedRange);
            server.ClearPlayerStatisticsError();
            return;
        }

        if (server.IsPlayerStatisticsLoading)
        {
            server.SetPlayerStatisticsRange(normalizedRange);
            return;
        }

        server.MarkPlayerStatisticsLoading(normalizedRange, forceRefresh || !rangeAlreadyLoaded);
        try
        {
            // A null snapshot means the service has no data for this server, which is reported
            // differently from a thrown failure.
            var snapshot = await _serverCatalogService.GetPlayerMetricsAsync(server.Model, normalizedRange, bucket);
            if (snapshot == null)
            {
                server.SetPlayerStatisticsError("Player statistics are not available for this server.");
            }
            else
            {
                server.ApplyPlayerStatistics(snapshot);
            }
        }
        catch (Exception ex)
        {
            // Fetch failures are logged and turned into a UI error rather than rethrown, so
            // fire-and-forget callers such as SetInfoOverlayTab see no faulted task from the
            // fetch.
            _loggingService.Warn($"Failed to load player statistics for {server.Name} ({server.Id}): {ex.Message}");
            server.SetPlayerStatisticsError("Player statistics are temporarily unavailable.");
        }

        // The selected range may have changed while awaiting; load the latest one.
        if (!string.Equals(server.SelectedPlayerStatisticsRange, normalizedRange, StringComparison.OrdinalIgnoreCase))
        {
            // The follow-up call omits forceRefresh, so it fetches only if the newly selected
            // range is not already loaded.
            await EnsurePlayerStatisticsLoadedAsync(server, server.SelectedPlayerStatisticsRange);
        }
    }

    /// <summary>Clamps a UI range token to one of the four supported ranges.</summary>
    private static string NormalizePlayerStatisticsRange(string? range)
    {
        // Input is trimmed and lower-cased before matching: " 30D " becomes "30d", while "1y", an
        // empty string or null all fall back to "24h".
        return range?.Trim().ToLowerInvariant() switch
        {
            "7d" => "7d",
            "30d" => "30d",
            "90d" => "90d",
            _ => "24h",
        };
    }

    private static string ResolvePlayerStatisticsBucket(string range)
    {
        // The 24h range is grouped by hour and the 7d, 30d and 90d ranges by day; normalizing
        // again lets raw input be passed directly.
        return NormalizePlayerStatisticsRange(range) == "24h" ? "hour" : "day";
    }

    private async Task ExecuteMainActionAsync()
    {
        // Launch is refused for a missing or offline server; IsLaunchInProgress is checked only by
        // CanExecuteMainAction, not here.
        if (SelectedServer == null || !SelectedServer.IsOnline)
        {
            return;
        }

        await PlayAsync();
    }

    private async Task OpenSelectedServerInfoAsync()
    {
        if (SelectedServer == null)
        {
            return;
        }

        // Opening the overlay always returns to the Info tab, and the change notification is
        // raised only when the tab actually differs.
        if (!string.Equals(_activeInfoOverlayTab, InfoOverlayTabInfo, StringComparison.Ordinal))
        {
            _activeInfoOverlayTab = InfoOverlayTabInfo;
            RaisePropertyChanged(nameof(ActiveInfoOverlayTab));
        }
        // Details, statistics and the mod list are awaited in order before the panel is shown, so
        // the overlay opens with those loads finished or failed. The Workshop image fetch is not
        // awaited and gets a ToList copy of Mods rather than the live collection.
        await RefreshServerDetailsAsync(SelectedServer);
        await EnsurePlayerStatisticsLoadedAsync(SelectedServer);
        await EnsureServerRequiredModsLoadedAsync(SelectedServer);
        _ = PopulateSteamWorkshopImagesAsync(SelectedServer.Mods.ToList());

        // The panel switch comes after all awaited loads, so the overlay stays closed until they
        // complete.
        _activePanel = "Info";
        RaiseOverlayStateChanged();
    }

    /// <summary>
    /// Called from the view when a tab is picked. SetProperty's result tells whether the tab really
    /// changed. Every load it starts is fire-and-forget. Info ensures statistics, which costs no
    /// fetch when the range is loaded, and refreshes details only on an actual change while the
    /// overlay is open. Mods triggers the lazy mod load and Workshop images. Promotion refreshes
    /// details on a change.
    /// </summary>
    public void SetInfoOverlayTab(string? tab)
    {
        var normalizedTab = NormalizeInfoOverlayTab(tab);
        var tabChanged = SetProperty(ref _activeInfoOverlayTab, normalizedTab, nameof(ActiveInfoOverlayTab));
        if (SelectedServer == null)
        {
            return;
        }

        if (normalizedTab == InfoOverlayTabInfo)
        {
            _ = EnsurePlayerStatisticsLoadedAsync(SelectedServer);
            if (IsInfoOpen && tabChanged)
            {
                _ = RefreshServerDetailsAsync(SelectedServer);
            }
            return;
        }

        if (normalizedTab == InfoOverlayTabMods)
        {
            _ = EnsureServerRequiredModsLoadedAsync(SelectedServer);
            _ = PopulateSteamWorkshopImagesAsync(SelectedServer.Mods.ToList());
        }

        // Reached for both Mods and Promotion, but only the Promotion tab passes this check.
        if (IsInfoOpen && tabChanged && normalizedTab == InfoOverlayTabPromotion)
        {
            _ = RefreshServerDetailsAsync(SelectedServer);
        }
    }

    private static string NormalizeInfoOverlayTab(string? tab)
    {
        // The tab constants are matched after trimming and lower-casing; any other value,
        // including null, selects the Info tab.
        return tab?.Trim().ToLowerInvariant() switch
        {
            InfoOverlayTabMods => InfoOverlayTabMods,
            InfoOverlayTabPromotion => InfoOverlayTabPromotion,
            _ => InfoOverlayTabInfo,
        };
    }

    /// <summary>
    /// The install folder is tried first, checking DayZ_BE.exe, DayZ_x64.exe and DayZ.exe in that
    /// order, and the first file that exists is returned. The configured executable path is used
    /// only when none of those exist. An empty string means neither source yielded a file. Example:
    /// a folder containing only DayZ_x64.exe returns that path even when DayZExecutablePath is also
    /// set.
    /// </summary>
    private static string ResolveConfiguredDayZExecutablePath(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.DayZInstallPath) && Directory.Exists(settings.DayZInstallPath))
        {
            var fromFolder = new[]
            {
                Path.Combine(settings.DayZInstallPath, "DayZ_BE.exe"),
                Path.Combine(settings.DayZInstallPath, "DayZ_x64.exe"),
                Path.Combine(settings.DayZInstallPath, "DayZ.exe"),
            }.FirstOrDefault(File.Exists);
            if (!string.IsNullOrWhiteSpace(fromFolder))
            {
                return fromFolder;
            }
        }

        if (!string.IsNullOrWhiteSpace(settings.DayZExecutablePath) && File.Exists(settings.DayZExecutablePath))
        {
            return settings.DayZExecutablePath;
        }

        return string.Empty;
    }

    private async Task RefreshServerDetailsAsync(ServerViewModel server)
    {
        if (server == null || string.IsNullOrWhiteSpace(server.Id))
        {
            return;
        }

        try
        {
            // A null snapshot leaves the server untouched and skips every notification.
            var snapshot = await _serverCatalogService.LoadServerDetailsAsync(server.Model);
            if (snapshot == null)
            {
                return;
            }

            server.ApplyCatalogSnapshot();
            server.RefreshProfileClaimState();
            RefreshCachedServerSnapshots(server);
            // The await may finish after the selection has moved on, so selected-server properties
            // are raised only if this server is still selected.
            if (ReferenceEquals(server, SelectedServer))
            {
                RaisePropertyChanged(nameof(ReadySummary));
                RaisePropertyChanged(nameof(SelectedServerStatusLine));
                RaisePropertyChanged(nameof(MainActionButtonText));
                RefreshCommandStates();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown, so callers that discard the task see no faulted
            // task from the refresh.
            _loggingService.Warn($"Server details refresh failed for '{server.Name}' ({server.Id}): {ex.Message}");
        }
    }

    /// <summary>
    /// Returns at once when the server already has mods in either the view model or the model,
    /// since there is nothing to fetch. Under the lock, a caller joins an in-flight load for the
    /// same id. Otherwise only the first call for an id starts a load, because Add returns false
    /// once the id is recorded, so later calls after completion return without loading again.
    /// </summary>
    private Task EnsureServerRequiredModsLoadedAsync(ServerViewModel server, CancellationToken cancellationToken = default)
    {
        if (server == null ||
            string.IsNullOrWhiteSpace(server.Id) ||
            server.Mods.Count > 0 ||
            server.Model.RequiredMods.Count > 0)
        {
            return Task.CompletedTask;
        }

        Task loadTask;
        lock (_serverModLoadTasksGate)
        {
            if (_serverModLoadTasks.TryGetValue(server.Id, out var existingTask))
            {
                return AwaitServerModLoadAsync(server.Id, existingTask, cancellationToken);
            }

            if (!_attemptedServerModLoadIds.Add(server.Id))
            {
                return Task.CompletedTask;
            }

            // The task is created and stored while the lock is held, so a concurrent caller finds
            // it in the dictionary instead of starting a second load. Its synchronous start,
            // including SetModCatalogLoading(true), also runs under the lock.
            loadTask = LoadDeferredServerModsAsync(server, cancellationToken);
            _serverModLoadTasks[server.Id] = loadTask;
        }

        return AwaitServerModLoadAsync(server.Id, loadTask, cancellationToken);
    }

    /// <summary>
    /// Every caller, including those that joined, awaits the same load task.
    /// LoadDeferredServerModsAsync catches every exception, so awaiting it does not throw, and the
    /// caller's own token is honoured only by the check afterwards. The finally block removes the
    /// dictionary entry only if it still holds this exact task, so a newer load for the same id is
    /// never evicted. Later waiters find nothing left to remove.
    /// </summary>
    private async Task AwaitServerModLoadAsync(string serverId, Task loadTask, CancellationToken cancellationToken = default)
    {
        try
        {
            await loadTask;
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            lock (_serverModLoadTasksGate)
            {
                if (_serverModLoadTasks.TryGetValue(serverId, out var currentTask) &&
                    ReferenceEquals(currentTask, loadTask))
                {
                    _serverModLoadTasks.Remove(serverId);
                }
            }
        }
    }

    private async Task LoadDeferredServerModsAsync(ServerViewModel server, CancellationToken cancellationToken = default)
    {
        // The loading flag is raised first and cleared in the finally block on every path,
        // including the early returns and failures.
        server.SetModCatalogLoading(true);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var requiredMods = await _serverCatalogService.LoadRequiredModsAsync(server.Model, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // When the helper says the current catalog should be kept, nothing is replaced or
            // counted, and the outcome is logged as an empty result.
            if (ShouldPreserveExistingModCatalog(server, requiredMods))
            {
                _loggingService.Warn($"Deferred server mod load returned an empty mod list for '{server.Name}' ({server.Id}); keeping the previous reported mod state.");
                return;
            }

            // An empty result that was not preserved clears the mod list and sets the reported
            // count to zero before refreshing caches and the UI.
            if (requiredMods.Count == 0)
            {
                server.ReplaceRequiredMods(Array.Empty<RequiredMod>());
                server.SetReportedModCount(0);
                RefreshCachedServerSnapshots(server);
                if (ReferenceEquals(server, SelectedServer))
                {
                    RefreshSelectedServerUiState();
                }

                _loggingService.Debug($"Deferred server mod load returned no mods for '{server.Name}' ({server.Id}).");
                return;
            }

            server.ReplaceRequiredMods(requiredMods);
            // The reported count only grows: a reported 12 with 10 loaded stays 12, while a null
            // or 8 becomes 10.
            if (!server.Model.ReportedModCount.HasValue || server.Model.ReportedModCount.Value < requiredMods.Count)
            {
                server.Model.ReportedModCount = requiredMods.Count;
            }

            RefreshCachedServerSnapshots(server);
            if (ReferenceEquals(server, SelectedServer))
            {
                RefreshSelectedServerUiState();
            }

            _loggingService.Info($"Deferred server mod load completed for '{server.Name}' with {requiredMods.Count} mods.");
        }
        catch (Exception ex)
        {
            // Cancellation lands here too, because OperationCanceledException is an Exception, and
            // is logged as a warning like any other failure.
            _loggingService.Warn($"Deferred server mod load failed for '{server.Name}' ({server.Id}): {ex.Message}");
        }
        finally
        {
            server.SetModCatalogLoading(false);
        }
    }

    /// <summary>
    /// Launch is blocked while the catalog is loading, deferred or unverifiable, or when any mod is
    /// missing or outdated.
    /// </summary>
    private static bool HasBlockingLaunchModState(ServerViewModel server)
    {
        return server.IsModCatalogLoading ||
               server.HasDeferredModCatalog ||
               server.IsModListUnavailableFromQuery ||
               server.MissingCount > 0 ||
               server.OutdatedCount > 0;
    }

    /// <summary>
    /// Checks only whether the mod list itself is known, ignoring the missing and outdated counts.
    /// </summary>
    private static bool HasBlockingLaunchCatalogState(ServerViewModel server)
    {
        return server.IsModCatalogLoading ||
               server.HasDeferredModCatalog ||
               server.IsModListUnavailableFromQuery;
    }

    /// <summary>
    /// The first matching cause wins, in this order: loading or deferred catalog, unverifiable
    /// list, unknown mods, manual actions, then missing and outdated counts. Example: UnknownCount
    /// 2 and MissingCount 3 produce the unknown-mods message, and the missing count is not shown.
    /// </summary>
    private static string BuildLaunchBlockedMessage(ServerViewModel server, int manualActionCount = 0)
    {
        if (server.IsModCatalogLoading || server.HasDeferredModCatalog)
        {
            return $"Cannot launch {server.Name}: server mod list is still loading.";
        }

        if (server.IsModListUnavailableFromQuery)
        {
            return $"Cannot launch {server.Name}: the required mod list could not be verified.";
        }

        if (server.UnknownCount > 0)
        {
            return $"Cannot launch {server.Name}: {server.UnknownCount} mods could not be verified. Check DayZ and Workshop paths, then validate again.";
        }

        if (manualActionCount > 0)
        {
            return $"Cannot launch {server.Name}: {manualActionCount} mods still need manual action in Steam or Workshop before launch.";
        }

        return $"Cannot launch {server.Name}: {server.MissingCount} missing, {server.OutdatedCount} outdated mods. Download or repair mods first.";
    }

    /// <summary>
    /// A launch or validation result is current only when the same server instance is still
    /// selected and the validation version has not advanced since the work began.
    /// </summary>
    private bool IsLaunchSelectionCurrent(ServerViewModel server, int expectedSelectionVersion)
    {
        return ReferenceEquals(server, SelectedServer) &&
               expectedSelectionVersion == _selectedServerValidationVersion;
    }

    private void ShowLaunchPreparationIndicator(ServerViewModel server, string details, double percent, bool indeterminate = false)
    {
        StatusText = $"{details} for {server.Name}";
        LiveDownloadIndicatorTitle = $"Preparing {server.Name}";
        LiveDownloadIndicatorDetails = details;
        // Percent is clamped to 0 through 100, so 120 shows as 100 and -5 as 0; this indicator is
        // always cancelable.
        LiveDownloadIndicatorPercent = Math.Clamp(percent, 0, 100);
        IsLiveDownloadIndicatorIndeterminate = indeterminate;
        IsLiveDownloadIndicatorCancelable = true;
        IsLiveDownloadIndicatorVisible = true;
    }

    private void ShowServerValidationIndicator(ServerViewModel server, string details, double percent, bool indeterminate = false, bool cancellable = true)
    {
        // Unlike the preparation indicator, the status text shows the details without the server
        // name, cancelling is optional, and each update is written to the mod debug log.
        StatusText = details;
        LiveDownloadIndicatorTitle = $"Verifying {server.Name}";
        LiveDownloadIndicatorDetails = details;
        LiveDownloadIndicatorPercent = Math.Clamp(percent, 0, 100);
        IsLiveDownloadIndicatorIndeterminate = indeterminate;
        IsLiveDownloadIndicatorCancelable = cancellable;
        IsLiveDownloadIndicatorVisible = true;
        _loggingService.ModDebug(
            $"LIVEIND verify-show server={server.Name} percent={Math.Clamp(percent, 0d, 100d):0.#} indeterminate={indeterminate} details={details}");
    }

    private void ShowRepairIndicator(ServerViewModel server, string details, double percent, bool indeterminate = false)
    {
        // From a non-UI thread the update is posted to the application dispatcher at Background
        // priority and not awaited; with no current Application, or on the UI thread, it runs
        // directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(
                () => ShowRepairIndicatorCore(server, details, percent, indeterminate),
                System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        ShowRepairIndicatorCore(server, details, percent, indeterminate);
    }

    /// <summary>
    /// Clears the indicator after the delay whatever is showing by then, so an indicator shown
    /// during the wait is cleared too. The empty catch keeps the discarded task from faulting.
    /// </summary>
    private async Task ClearLiveIndicatorAfterDelayAsync(int delayMs = 1800)
    {
        try
        {
            await Task.Delay(delayMs);
            ClearLiveDownloadIndicator();
            _loggingService.ModDebug($"LIVEIND clear-after-delay delayMs={delayMs}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Raises the same selected-server properties and command states that RefreshServerDetailsAsync
    /// raises inline.
    /// </summary>
    private void RefreshSelectedServerUiState()
    {
        RaisePropertyChanged(nameof(ReadySummary));
        RaisePropertyChanged(nameof(SelectedServerStatusLine));
        RaisePropertyChanged(nameof(MainActionButtonText));
        RefreshCommandStates();
    }

    private async Task OpenModsAsync()
    {
        // Local mods are loaded before the panel switches, so the Mods panel opens with the list
        // already read.
        await LoadLocalModsAsync();
        _activePanel = "Mods";
        RaiseOverlayStateChanged();
    }

    private async Task OpenContactAsync()
    {
        // Any status left from an earlier submission is cleared before the panel opens; the
        // awaited completed task only keeps the async signature.
        _contactStatusMessage = string.Empty;
        _contactStatusIsError = false;
        RaisePropertyChanged(nameof(ContactStatusMessage));
        RaisePropertyChanged(nameof(ContactStatusIsError));
        _activePanel = "Contact";
        RaiseOverlayStateChanged();
        await Task.CompletedTask;
    }

    public async Task SubmitContactAsync(string? category, string? message, string? email)
    {
        // The submitting flag stops a second send while one is in flight. A blank or whitespace
        // message is rejected without a call to the contact service.
        if (_isContactSubmitting)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            _contactStatusMessage = "The message cannot be empty.";
            _contactStatusIsError = true;
            RaisePropertyChanged(nameof(ContactStatusMessage));
            RaisePropertyChanged(nameof(ContactStatusIsError));
            return;
        }

        _isContactSubmitting = true;
        _contactStatusMessage = "Sending...";
        _contactStatusIsError = false;
        RaisePropertyChanged(nameof(IsContactSubmitting));
        RaisePropertyChanged(nameof(ContactStatusMessage));
        RaisePropertyChanged(nameof(ContactStatusIsError));

        try
        {
            // The service's message is shown whether or not it succeeded, and its Success value
            // decides the error styling.
            var result = await _contactService.SubmitAsync(category, message, email, PlayerName);
            _contactStatusMessage = result.Message;
            _contactStatusIsError = !result.Success;
        }
        catch (Exception ex)
        {
            _loggingService.Error("Contact submission failed unexpectedly.", ex);
            _contactStatusMessage = "An error occurred while sending the message.";
            _contactStatusIsError = true;
        }
        finally
        {
            // The flag is cleared and all three notifications are raised on every path, so the
            // form is usable again after success, failure or an exception.
            _isContactSubmitting = false;
            RaisePropertyChanged(nameof(IsContactSubmitting));
            RaisePropertyChanged(nameof(ContactStatusMessage));
            RaisePropertyChanged(nameof(ContactStatusIsError));
        }
    }

    private async Task OpenSettingsAsync(string? noticeMessage = null)
    {
        // Each open builds a fresh editor from the current settings and detaches the handler from
        // any previous editor, so that editor's close can no longer apply or close anything.
        if (SettingsEditor != null)
        {
            SettingsEditor.CloseRequested -= OnSettingsCloseRequested;
        }

        var editor = new SettingsViewModel(_settings);
        editor.AttachFilePicker(_filePickerService);
        editor.NoticeMessage = noticeMessage ?? string.Empty;
        editor.CloseRequested += OnSettingsCloseRequested;
        // The window follows the slider while the panel is open.
        editor.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SettingsViewModel.UiScalePercent))
            {
                RaisePropertyChanged(nameof(UiScalePercent));
            }
        };
        SettingsEditor = editor;
        _activePanel = "Settings";
        RaiseOverlayStateChanged();
        await Task.CompletedTask;
    }

    /// <summary>
    /// As an async void event handler, this catches failures from ApplySettingsAsync itself. The
    /// handler is removed first, so a repeated close request from the same editor is ignored. Only
    /// a true result saves; false or null discards the edits, and the panel returns to Home in
    /// every case.
    /// </summary>
    private async void OnSettingsCloseRequested(object? sender, bool? result)
    {
        if (sender is not SettingsViewModel editor)
        {
            return;
        }

        editor.CloseRequested -= OnSettingsCloseRequested;
        try
        {
            if (result == true)
            {
                await ApplySettingsAsync(editor);
            }
        }
        catch (Exception ex)
        {
            _loggingService.Error("Apply settings on close failed.", ex);
        }

        SettingsEditor = null;
        _activePanel = "Home";
        RaiseOverlayStateChanged();
    }

    /// <summary>
    /// Saves the open editor without closing the panel; returns false when no editor is open.
    /// </summary>
    public async Task<bool> SaveSettingsEditorAsync()
    {
        var editor = SettingsEditor;
        if (editor == null)
        {
            return false;
        }

        await ApplySettingsAsync(editor);
        return true;
    }

    public async Task RefreshDayZAppDataStorageAsync(string? overridePath = null)
    {
        // Path precedence is the explicit override, then the editor's unsaved value, then the
        // saved setting.
        var effectivePath = overridePath;
        if (string.IsNullOrWhiteSpace(effectivePath))
        {
            effectivePath = SettingsEditor?.DayZAppDataPath;
        }
        if (string.IsNullOrWhiteSpace(effectivePath))
        {
            effectivePath = _settings.DayZAppDataPath;
        }

        // A missing or nonexistent folder reports "0 B". The size is computed on a worker thread,
        // and a failure shows "n/a".
        if (string.IsNullOrWhiteSpace(effectivePath) || !Directory.Exists(effectivePath))
        {
            DayZAppDataStorageText = "0 B";
            return;
        }

        try
        {
            var sizeBytes = await Task.Run(() => CalculateDirectorySize(effectivePath));
            DayZAppDataStorageText = FormatBytes(sizeBytes);
        }
        catch (Exception ex)
        {
            _loggingService.Warn($"Failed to refresh DayZ AppData storage usage for '{effectivePath}': {ex.Message}");
            DayZAppDataStorageText = "n/a";
        }
    }

    /// <summary>
    /// Uses the same path precedence as the storage refresh and searches every subfolder for each
    /// name pattern. A pattern whose enumeration fails is skipped, and a file that cannot be
    /// deleted is logged and skipped. Returns the deleted count and the formatted freed size, which
    /// is "0 B" when no folder is available.
    /// </summary>
    public async Task<(int Deleted, string Freed)> ClearDayZLogFilesAsync(string? overridePath = null)
    {
        var path = overridePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            path = SettingsEditor?.DayZAppDataPath;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            path = _settings.DayZAppDataPath;
        }

        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return (0, "0 B");
        }

        string[] patterns =
        {
            "script_*",
            "FROZEN_workbenchApp_*",
            "DayZ_x64_*",
            "crash_*",
            "workbenchApp_*",
        };

        int deletedFiles = 0;
        long freedBytes = 0;

        foreach (var pattern in patterns)
        {
            IEnumerable<string> files;
            try
            {
                // Matches are copied into a list before deleting, so removing files does not
                // disturb the directory enumeration.
                files = Directory.EnumerateFiles(path, pattern, SearchOption.AllDirectories).ToList();
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                try
                {
                    var info = new FileInfo(file);
                    if (info.Exists)
                    {
                        freedBytes += info.Length;
                    }

                    File.Delete(file);
                    deletedFiles++;
                }
                catch (Exception ex)
                {
                    _loggingService.Debug($"Failed to delete log file '{file}': {ex.Message}");
                }
            }
        }

        // The storage text is refreshed from the same path that was cleaned, so it reflects the
        // deletions.
        await RefreshDayZAppDataStorageAsync(path);
        return (deletedFiles, FormatBytes(freedBytes));
    }

    public bool OpenDayZAppDataFolder(out string message, string? overridePath = null)
    {
        var path = overridePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            path = SettingsEditor?.DayZAppDataPath;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            path = _settings.DayZAppDataPath;
        }

        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            message = "DayZ AppData folder is not available.";
            return false;
        }

        try
        {
            // Shell execution opens the folder in the system's default file browser instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            });
            message = $"Opened: {path}";
            return true;
        }
        catch (Exception ex)
        {
            _loggingService.Error($"Failed to open DayZ AppData folder '{path}'.", ex);
            message = $"Failed to open DayZ AppData folder: {ex.Message}";
            return false;
        }
    }

    private static bool TryOpenSteamUri(string uri, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(uri))
        {
            errorMessage = "Steam URI is empty.";
            return false;
        }

        try
        {
            // With shell execution the URI goes to whatever handler is registered for its scheme;
            // an empty URI is rejected before any process start.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    private async Task ApplySettingsAsync(SettingsViewModel settingsViewModel)
    {
        var previousSettings = _settings;
        // The editor's values replace the settings, but favorites and the last selected and
        // connected server ids are carried over from the previous settings. Favorites are trimmed,
        // blanks dropped and case-insensitive duplicates removed, keeping the first: [" A ", "a",
        // ""] becomes ["A"].
        _settings = settingsViewModel.ToSettings();
        _settings.FavoriteServerIds = previousSettings.FavoriteServerIds
            .Where(serverId => !string.IsNullOrWhiteSpace(serverId))
            .Select(serverId => serverId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _settings.FavoriteServers = null;
        _settings.LastSelectedServerId = previousSettings.LastSelectedServerId;
        _settings.LastConnectedServerId = previousSettings.LastConnectedServerId;
        _settings.LastConnectedServer = null;
        // The new settings are already in memory before the save; if saving throws, the logging
        // and runtime steps below are skipped.
        await _appSettingsService.SaveAsync(_settings);
        _loggingService.Info("Configuration saved.");
        ApplyConfiguredLoggingSettings();
        ApplySettingsToRuntimeState();
        RefreshDayZFileStatusFromSettings();
        _loggingService.Debug("Settings were saved through the inline settings panel.");
        StatusText = "Settings saved";
        // Both follow-up tasks are discarded, and each wrapper logs its own failures. Validation
        // gets the current selection version, so it can tell whether the selection changed while
        // it ran.
        _ = RefreshDayZAppDataStorageAfterSettingsSaveAsync(_settings.DayZAppDataPath);
        if (SelectedServer != null)
        {
            _ = ValidateSelectedServerAfterSettingsSaveAsync(_selectedServerValidationVersion);
        }
    }

    private void CloseOverlay()
    {
        // Closing this way detaches the editor without applying it, so unsaved settings edits are
        // discarded.
        if (SettingsEditor != null)
        {
            SettingsEditor.CloseRequested -= OnSettingsCloseRequested;
            SettingsEditor = null;
        }

        _activePanel = "Home";
        RaiseOverlayStateChanged();
    }

    private void ApplyConfiguredLoggingSettings()
    {
        // Each logging setting is applied in its own try, so a bad log directory does not stop the
        // debug flag from being applied.
        try
        {
            _loggingService.SetLogDirectory(_settings.LogPath);
        }
        catch (Exception ex)
        {
            _loggingService.Error("Failed to apply configured log directory. Using safe fallback logging path instead.", ex);
        }

        try
        {
            _loggingService.SetDebugLoggingEnabled(_settings.EnableDebugLogging);
        }
        catch (Exception ex)
        {
            _loggingService.Error("Failed to apply debug logging setting.", ex);
        }
    }

    private void ApplySettingsToRuntimeState()
    {
        // The last-connected preview is cleared whenever settings are applied to runtime state.
        _playerName = _settings.IngameName;
        SetLastConnectedServerPreview(null);
        RaisePropertyChanged(nameof(PlayerName));
        RaisePropertyChanged(nameof(UiScalePercent));
    }

    /// <summary>
    /// Unlike the save path, which starts the storage refresh without waiting, this awaits it after
    /// applying runtime state.
    /// </summary>
    private async Task ApplySettingsToRuntimeStateAsync()
    {
        ApplySettingsToRuntimeState();
        await RefreshDayZAppDataStorageAsync(_settings.DayZAppDataPath);
    }

    private async Task RefreshDayZAppDataStorageAfterSettingsSaveAsync(string? path)
    {
        try
        {
            await RefreshDayZAppDataStorageAsync(path);
        }
        catch (Exception ex)
        {
            _loggingService.Warn($"Post-save DayZ AppData storage refresh failed: {ex.Message}");
        }
    }

    private async Task ValidateSelectedServerAfterSettingsSaveAsync(int selectionVersion)
    {
        try
        {
            // Passes the selection version captured at save time, so the validation can detect a
            // selection change made while it ran.
            await ValidateSelectedServerCoreAsync(
                queueMissingOrOutdated: false,
                expectedSelectionVersion: selectionVersion,
                includeQueryDiscovery: true);
        }
        catch (Exception ex)
        {
            _loggingService.Warn($"Post-save selected server validation failed: {ex.Message}");
        }
    }

    private void RefreshCommandStates()
    {
        // Every bound command re-queries CanExecute, including the paging buttons, since overlay
        // and selection changes can affect them.
        MainActionCommand.RaiseCanExecuteChanged();
        ValidateModsCommand.RaiseCanExecuteChanged();
        UpdateModsCommand.RaiseCanExecuteChanged();
        PlayCommand.RaiseCanExecuteChanged();
        InfoCommand.RaiseCanExecuteChanged();
        CloseOverlayCommand.RaiseCanExecuteChanged();
        FirstPageCommand.RaiseCanExecuteChanged();
        PreviousPageCommand.RaiseCanExecuteChanged();
        PageButton1Command.RaiseCanExecuteChanged();
        PageButton2Command.RaiseCanExecuteChanged();
        PageButton3Command.RaiseCanExecuteChanged();
        PageButton4Command.RaiseCanExecuteChanged();
        PageButton5Command.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        LastPageCommand.RaiseCanExecuteChanged();
    }

    private bool CanExecuteMainAction()
    {
        return !IsLaunchInProgress &&
               SelectedServer != null &&
               SelectedServer.IsOnline;
    }

    private void RaiseLastConnectedServerChanged()
    {
        RaisePropertyChanged(nameof(LastConnectedServerId));
        RaisePropertyChanged(nameof(LastConnectedServerSnapshot));
    }

    private ServerViewModel CreateServerViewModel(LauncherServer server)
    {
        // Each server row gets this view model's own handlers as its callbacks, so row actions run
        // against the shared main state.
        return new ServerViewModel(
            server,
            ReinstallModAsync,
            OpenServerModWorkshopAsync,
            PlayServerAsync,
            ToggleServerFavoriteAsync,
            ToggleServerExpanded,
            ToggleServerInfoExpanded,
            ToggleServerPlayerStatisticsExpanded,
            ToggleServerModsExpanded,
            SubscribeServerModsAsync,
            RepairServerModsAsync,
            DeleteServerModsAsync,
            CopyServerModsAsync);
    }

    private void SetLastConnectedServerPreview(ServerViewModel? server)
    {
        // A server already in the loaded list only has its favorite flag refreshed and is not kept
        // as the preview, so the preview holds only a server missing from the list.
        if (server != null && IsServerInLoadedList(server))
        {
            server.SetFavorite(IsFavoriteServerId(server.Id));
            server = null;
        }

        server?.SetFavorite(IsFavoriteServerId(server.Id));
        LastConnectedServerPreview = server;
        RaisePropertyChanged(nameof(FilteredServers));
    }

    private bool IsServerInLoadedList(ServerViewModel server)
    {
        // A server counts as loaded if the same instance or a case-insensitive id match is in
        // Servers.
        return Servers.Any(candidate => ReferenceEquals(candidate, server) ||
            string.Equals(candidate.Id, server.Id, StringComparison.OrdinalIgnoreCase));
    }

    private void SyncLastConnectedServerPreviewFavorite(LauncherServer server, bool isFavorite)
    {
        // Keeps the preview's favorite star in step when the matching server is toggled elsewhere.
        if (LastConnectedServerPreview == null ||
            !ServerMatches(LastConnectedServerPreview.Model, server))
        {
            return;
        }

        LastConnectedServerPreview.SetFavorite(isFavorite);
        RaisePropertyChanged(nameof(FilteredServers));
    }

    private void RaiseOverlayStateChanged()
    {
        RaisePropertyChanged(nameof(IsOverlayOpen));
        RaisePropertyChanged(nameof(IsSettingsOpen));
        RaisePropertyChanged(nameof(IsModsOpen));
        RaisePropertyChanged(nameof(IsInfoOpen));
        RaisePropertyChanged(nameof(IsContactOpen));
        RaisePropertyChanged(nameof(OverlayTitle));
        RefreshCommandStates();
    }

    private int FindFavoriteServerIndex(string serverId)
    {
        // Linear, case-insensitive scan of the favorite ids; -1 means not found.
        for (var i = 0; i < _settings.FavoriteServerIds.Count; i++)
        {
            if (string.Equals(_settings.FavoriteServerIds[i], serverId, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private bool IsFavoriteServerId(string serverId)
    {
        // Blank ids are never treated as favorites, and the scan is skipped for them.
        return !string.IsNullOrWhiteSpace(serverId) &&
               FindFavoriteServerIndex(serverId) >= 0;
    }

    private bool ShouldHideServerFromList(ServerViewModel server)
    {
        if (server == null)
        {
            return false;
        }

        // A favorite whose id equals the last-connected id is hidden. A server matching a favorite
        // preview is also hidden, but only while some other server stays visible. Example: with
        // the preview favorited and the search matching only that server, it stays visible.
        if (server.IsFavorite &&
            !string.IsNullOrWhiteSpace(LastConnectedServerId) &&
            string.Equals(server.Id, LastConnectedServerId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return LastConnectedServerPreview is { IsFavorite: true } &&
               HasAlternateVisibleServer(server) &&
               ServerMatches(server.Model, LastConnectedServerPreview.Model);
    }

    private bool HasAlternateVisibleServer(ServerViewModel excludedServer)
    {
        if (LastConnectedServerPreview == null)
        {
            return false;
        }

        // Another server qualifies only if it is not the excluded one, does not match the preview
        // and passes the current search.
        return Servers.Any(candidate =>
            !ReferenceEquals(candidate, excludedServer) &&
            !ServerMatches(candidate.Model, LastConnectedServerPreview.Model) &&
            MatchesSearch(candidate));
    }
}
