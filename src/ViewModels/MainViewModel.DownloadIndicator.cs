/*
 * Turns Workshop download progress reports into status text and a live download indicator, and
 * runs the manual update and Play flows that queue those downloads. UpdateLiveDownloadStatusText
 * takes one report plus the latest report for each workshop id in the batch. It always sets
 * StatusText, then fills the indicator fields unless the current batch is suppressed, using the
 * percent, size and message helpers below. A batch version counter is incremented by
 * BeginLiveDownloadIndicatorBatch and by every clear, so a delayed clear scheduled for an older
 * batch does nothing. PlayAsync runs its guards, prepares the server (load, optional manifest
 * refresh, queue downloads, revalidate) and launches, then clears the indicator only when no
 * Workshop batch is still active.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Each call sets StatusText first, then updates the indicator. A batch of more than one id
    /// gets one combined summary whatever the stage. A single id goes through failed, completed,
    /// skipped, Steam client and active-stage branches in that order, and the first match returns.
    /// </summary>
    private void UpdateLiveDownloadStatusText(
        ModItemViewModel mod,
        WorkshopDownloadProgress progress,
        IReadOnlyList<string> orderedWorkshopIds,
        IReadOnlyDictionary<string, List<ModItemViewModel>> groups,
        IReadOnlyDictionary<string, WorkshopDownloadProgress> latestProgressById)
    {
        var stage = progress.NormalizedStage;
        var stageText = WorkshopDownloadProgress.GetStageLabel(stage);
        // A null percent means the report has no measurable progress. The clamped copy is only
        // used to build the text, with 0 standing in for null.
        var processedPercent = ResolveWorkshopProgressPercent(progress);
        var clampedProcessedPercent = processedPercent is { } rawPercent
            ? Math.Clamp(rawPercent, 0, 100)
            : 0;
        // Under the "0.#" format a value such as 0.04 would print as "0 %", so every value
        // strictly between 0 and 1 shows "<1 %". A value of 42.36 shows "42.4 %", and a null
        // percent gives empty text.
        var percentText = processedPercent is null
            ? string.Empty
            : clampedProcessedPercent is > 0 and < 1
                ? "<1 %"
                : $"{clampedProcessedPercent:0.#} %";
        var sizeText = FormatWorkshopProgressSize(progress);
        // Cancel stays possible while any id has no report yet or a non-terminal latest report. An
        // empty id list gives false.
        var canCancel = orderedWorkshopIds.Any(workshopId =>
            !latestProgressById.TryGetValue(workshopId, out var latestGroupProgress)
            || !IsWorkshopProgressTerminal(latestGroupProgress));
        // Counts ids whose latest report is terminal. Skipped and OpenSteam reports count as
        // processed here, not only completed or failed ones.
        var processedCount = orderedWorkshopIds.Count(workshopId =>
            latestProgressById.TryGetValue(workshopId, out var latestGroupProgress)
            && IsWorkshopProgressTerminal(latestGroupProgress));
        // Only a multi-mod batch averages across ids. A single id uses this report's own percent.
        var batchPercent = orderedWorkshopIds.Count > 1
            ? ResolveWorkshopBatchPercent(orderedWorkshopIds, latestProgressById)
            : processedPercent;
        // Byte counts are preferred over the free-text message when both exist.
        var detailsText = string.IsNullOrWhiteSpace(sizeText)
            ? ClipProgressMessage(progress.Message)
            : sizeText;
        var batchSummaryText = orderedWorkshopIds.Count > 1
            ? $"{processedCount}/{orderedWorkshopIds.Count} mods processed"
            : string.Empty;

        // The flags are checked in this order, so the first one that matches decides the status
        // line.
        if (progress.IsFailed)
        {
            StatusText = "Mod download failed: " + mod.Name;
        }
        else if (progress.IsCompleted)
        {
            StatusText = "Mod updated: " + mod.Name;
        }
        else if (stage == WorkshopDownloadStage.Skipped)
        {
            StatusText = "Mod download skipped: " + mod.Name;
        }
        else if (stage == WorkshopDownloadStage.Preparing)
        {
            StatusText = orderedWorkshopIds.Count > 1
                ? "Preparing workshop downloads: " + mod.Name
                : "Preparing workshop download: " + mod.Name;
        }
        else
        {
            // A known percent wins over the size or message details in the status line.
            var statusDetails = string.IsNullOrWhiteSpace(percentText)
                ? detailsText
                : percentText;

            StatusText = string.IsNullOrWhiteSpace(statusDetails)
                ? "Updating mod " + mod.Name
                : "Updating mod " + mod.Name + ": " + statusDetails;
        }

        // Suppression only stops indicator updates, because StatusText has already been written
        // above.
        if (_suppressLiveDownloadIndicatorForCurrentBatch)
        {
            return;
        }

        // Multi-mod batches return from this block, so the per-stage branches below only ever
        // describe a single-mod batch.
        if (orderedWorkshopIds.Count > 1)
        {
            var summaryParts = new List<string>
            {
                mod.Name,
                stageText
            };

            if (!string.IsNullOrWhiteSpace(detailsText))
            {
                summaryParts.Add(detailsText);
            }

            if (!string.IsNullOrWhiteSpace(batchSummaryText))
            {
                summaryParts.Add(batchSummaryText);
            }

            LiveDownloadIndicatorTitle = "Updating mods";
            // For example, the mod name, its stage label, "5 / 10 MB" and "1/3 mods processed" are
            // joined with " | ". Empty details or summary parts are left out.
            LiveDownloadIndicatorDetails = string.Join(" | ", summaryParts);
            LiveDownloadIndicatorPercent = batchPercent;
            // The bar becomes indeterminate only when no id in the batch has a measurable or
            // terminal report.
            IsLiveDownloadIndicatorIndeterminate = batchPercent is null;
            IsLiveDownloadIndicatorCancelable = canCancel;
            IsLiveDownloadIndicatorVisible = true;
            return;
        }

        if (progress.IsFailed)
        {
            // A failure keeps the last known percent on a determinate bar and turns off cancel.
            LiveDownloadIndicatorTitle = "Failed updating mod " + mod.Name;
            LiveDownloadIndicatorDetails = string.IsNullOrWhiteSpace(detailsText)
                ? "Workshop download failed."
                : detailsText;
            LiveDownloadIndicatorPercent = processedPercent;
            IsLiveDownloadIndicatorIndeterminate = false;
            IsLiveDownloadIndicatorCancelable = false;
            IsLiveDownloadIndicatorVisible = true;
            return;
        }

        if (progress.IsCompleted)
        {
            LiveDownloadIndicatorTitle = "Updated mod " + mod.Name;
            LiveDownloadIndicatorDetails = string.IsNullOrWhiteSpace(detailsText)
                ? "Completed"
                : detailsText;
            // Completion always shows 100, whatever percent the report carried.
            LiveDownloadIndicatorPercent = 100;
            IsLiveDownloadIndicatorIndeterminate = false;
            IsLiveDownloadIndicatorCancelable = false;
            IsLiveDownloadIndicatorVisible = true;
            return;
        }

        if (stage == WorkshopDownloadStage.Skipped)
        {
            LiveDownloadIndicatorTitle = "Skipped mod " + mod.Name;
            LiveDownloadIndicatorDetails = "Download skipped by user.";
            LiveDownloadIndicatorPercent = null;
            IsLiveDownloadIndicatorIndeterminate = false;
            IsLiveDownloadIndicatorCancelable = false;
            IsLiveDownloadIndicatorVisible = true;
            return;
        }

        // The Steam client stage is always shown as indeterminate, even when a percent is known,
        // and falls back to text pointing the user at Steam.
        if (stage == WorkshopDownloadStage.SteamClient)
        {
            LiveDownloadIndicatorTitle = "Steam downloading " + mod.Name;
            LiveDownloadIndicatorDetails = string.IsNullOrWhiteSpace(detailsText)
                ? "Steam accepted the download. Progress is visible in Steam."
                : detailsText;
            LiveDownloadIndicatorPercent = processedPercent;
            IsLiveDownloadIndicatorIndeterminate = true;
            IsLiveDownloadIndicatorCancelable = canCancel;
            IsLiveDownloadIndicatorVisible = true;
            return;
        }

        // Any stage not handled above and not Downloading, Validating or Preparing leaves the
        // indicator fields as they were.
        if (stage is not (WorkshopDownloadStage.Downloading or WorkshopDownloadStage.Validating or WorkshopDownloadStage.Preparing))
        {
            return;
        }

        LiveDownloadIndicatorTitle = "Updating mod " + mod.Name;
        // With no size or message, Validating gets its own wording and Downloading or Preparing
        // get "Downloading...".
        LiveDownloadIndicatorDetails = string.IsNullOrWhiteSpace(detailsText)
            ? stage == WorkshopDownloadStage.Validating
                ? "Validating installed files..."
                : "Downloading..."
            : detailsText;
        LiveDownloadIndicatorPercent = processedPercent;
        IsLiveDownloadIndicatorIndeterminate = processedPercent is null;
        IsLiveDownloadIndicatorCancelable = canCancel;
        IsLiveDownloadIndicatorVisible = true;
    }

    /// <summary>
    /// Resets the indicator and the batch state together, on the UI thread.
    /// </summary>
    private void ClearLiveDownloadIndicator()
    {
        void Apply()
        {
            // Raising the version makes any pending version-checked delayed clear see a mismatch
            // and skip itself.
            Interlocked.Increment(ref _liveDownloadIndicatorBatchVersion);
            IsLiveDownloadIndicatorVisible = false;
            LiveDownloadIndicatorTitle = string.Empty;
            LiveDownloadIndicatorDetails = string.Empty;
            LiveDownloadIndicatorPercent = null;
            IsLiveDownloadIndicatorIndeterminate = false;
            IsLiveDownloadIndicatorCancelable = false;
            // Emptying the active ids is what lets PlayAsync's finally block treat no Workshop
            // batch as running.
            _activeWorkshopDownloadBatchIds.Clear();
            _suppressLiveDownloadIndicatorForCurrentBatch = false;
            _loggingService.ModDebug($"LIVEIND cleared");
        }

        // Off the UI thread, the reset is queued at Background priority and this method returns
        // before it runs. Without a current Application the dispatcher is null and the reset runs
        // inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(Apply, System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        Apply();
    }

    /// <summary>
    /// Clears after a fixed delay, 1800 ms by default, with no batch version check, so it also
    /// clears an indicator that a newer batch has taken over. Exceptions are swallowed because
    /// callers do not await it.
    /// </summary>
    private async Task ClearRepairIndicatorAfterDelayAsync(int delayMs = 1800)
    {
        try
        {
            await Task.Delay(delayMs);
            ClearLiveDownloadIndicator();
            _loggingService.ModDebug($"LIVEIND repair-clear-after-delay delayMs={delayMs}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the new batch version, which is meant to be passed to
    /// ScheduleLiveDownloadIndicatorClear. The id set is replaced with a new case-insensitive set,
    /// and cancel is enabled only when the set is non-empty.
    /// </summary>
    private int BeginLiveDownloadIndicatorBatch(IReadOnlyCollection<string> workshopIds)
    {
        var batchVersion = Interlocked.Increment(ref _liveDownloadIndicatorBatchVersion);
        _activeWorkshopDownloadBatchIds = new HashSet<string>(workshopIds, StringComparer.OrdinalIgnoreCase);
        _suppressLiveDownloadIndicatorForCurrentBatch = false;
        IsLiveDownloadIndicatorCancelable = _activeWorkshopDownloadBatchIds.Count > 0;
        return batchVersion;
    }

    /// <summary>
    /// Clears suppression so this message is shown even for a suppressed batch. Cancel is disabled
    /// while the cancellation is pending. A single-mod batch names the mod, or uses "mod download"
    /// when the name is null.
    /// </summary>
    private void ShowLiveDownloadCancellationPendingIndicator(int batchCount, string? modName)
    {
        _suppressLiveDownloadIndicatorForCurrentBatch = false;
        LiveDownloadIndicatorTitle = batchCount == 1
            ? "Stopping " + (modName ?? "mod download")
            : "Stopping workshop downloads";
        LiveDownloadIndicatorDetails = batchCount == 1
            ? "Waiting for Steam client cancellation confirmation..."
            : $"Waiting for Steam client cancellation confirmation for {batchCount} mods...";
        LiveDownloadIndicatorPercent = null;
        IsLiveDownloadIndicatorIndeterminate = true;
        IsLiveDownloadIndicatorCancelable = false;
        IsLiveDownloadIndicatorVisible = true;
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, and its own try/catch absorbs failures.
    /// </summary>
    private void ScheduleLiveDownloadIndicatorClear(int expectedBatchVersion)
    {
        _ = ClearLiveDownloadIndicatorAfterDelayAsync(expectedBatchVersion);
    }

    /// <summary>
    /// Clears only if no batch began and no clear ran during the delay, since both raise the
    /// version. For example, a batch that started at version 5 schedules a clear; a new batch then
    /// raises the version to 6, so after the delay 6 != 5 and the method returns.
    /// </summary>
    private async Task ClearLiveDownloadIndicatorAfterDelayAsync(int expectedBatchVersion)
    {
        try
        {
            await Task.Delay(LiveDownloadIndicatorCompletionDelay);
            if (Volatile.Read(ref _liveDownloadIndicatorBatchVersion) != expectedBatchVersion)
            {
                return;
            }

            ClearLiveDownloadIndicator();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Preparing, OpenSteam, Failed and Downloaded never yield a percent. Otherwise an explicit
    /// Percent is used, and failing that the byte ratio: 512 of 2048 bytes gives 25.
    /// </summary>
    private static double? ResolveWorkshopProgressPercent(WorkshopDownloadProgress progress)
    {
        var stage = progress.NormalizedStage;
        if (stage == WorkshopDownloadStage.Preparing ||
            stage == WorkshopDownloadStage.OpenSteam ||
            stage == WorkshopDownloadStage.Failed ||
            stage == WorkshopDownloadStage.Downloaded)
        {
            return null;
        }

        // A Validating report without its own percent returns null and never falls back to byte
        // counts.
        if (stage == WorkshopDownloadStage.Validating && progress.Percent is null)
        {
            return null;
        }

        if (progress.Percent.HasValue)
        {
            return Math.Clamp(progress.Percent.Value, 0, 100);
        }

        // Requiring a total above zero prevents division by zero.
        if (progress.BytesDownloaded.HasValue &&
            progress.BytesTotal.HasValue &&
            progress.BytesTotal.Value > 0)
        {
            return Math.Clamp(
                (progress.BytesDownloaded.Value * 100d) / progress.BytesTotal.Value,
                0,
                100);
        }

        return null;
    }

    /// <summary>
    /// A report is terminal when it is flagged completed or failed, or when its stage is Skipped,
    /// OpenSteam, Failed or Downloaded.
    /// </summary>
    private static bool IsWorkshopProgressTerminal(WorkshopDownloadProgress progress)
    {
        if (progress.IsCompleted || progress.IsFailed)
        {
            return true;
        }

        var stage = progress.NormalizedStage;
        return stage == WorkshopDownloadStage.Skipped ||
               stage == WorkshopDownloadStage.OpenSteam ||
               stage == WorkshopDownloadStage.Failed ||
               stage == WorkshopDownloadStage.Downloaded;
    }

    /// <summary>
    /// Averages over every id in the batch, so ids with no report or no percent add 0. For example,
    /// three ids where one is terminal (100), one reports 50 and one has no report give 150 / 3 =
    /// 50. The result is null when the list is empty or nothing was measured.
    /// </summary>
    private static double? ResolveWorkshopBatchPercent(
        IReadOnlyList<string> orderedWorkshopIds,
        IReadOnlyDictionary<string, WorkshopDownloadProgress> latestProgressById)
    {
        if (orderedWorkshopIds.Count == 0)
        {
            return null;
        }

        double totalPercent = 0;
        var measuredAny = false;

        foreach (var workshopId in orderedWorkshopIds)
        {
            if (!latestProgressById.TryGetValue(workshopId, out var progress))
            {
                continue;
            }

            if (IsWorkshopProgressTerminal(progress))
            {
                totalPercent += 100;
                measuredAny = true;
                continue;
            }

            var percent = ResolveWorkshopProgressPercent(progress);
            if (percent is not { } processedPercent)
            {
                continue;
            }

            totalPercent += processedPercent;
            measuredAny = true;
        }

        if (!measuredAny)
        {
            return null;
        }

        return Math.Clamp(totalPercent / orderedWorkshopIds.Count, 0, 100);
    }

    /// <summary>
    /// Uses the byte sizes, then the clipped message, then a fixed waiting text, so the result is
    /// never empty.
    /// </summary>
    private static string FormatWorkshopProgressDetails(WorkshopDownloadProgress progress)
    {
        var sizeText = FormatWorkshopProgressSize(progress);
        if (!string.IsNullOrWhiteSpace(sizeText))
        {
            return sizeText;
        }

        var messageText = ClipProgressMessage(progress.Message);
        if (!string.IsNullOrWhiteSpace(messageText))
        {
            return messageText;
        }

        return "Waiting for Workshop download output...";
    }

    /// <summary>
    /// Returns empty unless both byte counts exist and the total is positive.
    /// </summary>
    private static string FormatWorkshopProgressSize(WorkshopDownloadProgress progress)
    {
        if (!progress.BytesDownloaded.HasValue ||
            !progress.BytesTotal.HasValue ||
            progress.BytesTotal.Value <= 0)
        {
            return string.Empty;
        }

        return FormatBytePair(progress.BytesDownloaded.Value, progress.BytesTotal.Value);
    }

    /// <summary>
    /// The unit is chosen from the total only, and the downloaded count is divided by the same
    /// power of 1024, so both numbers share one unit. For example, 524288 of 1572864 bytes gives
    /// "0.5 / 1.5 MB". Totals under 1024 print as raw integers in B.
    /// </summary>
    private static string FormatBytePair(long downloaded, long total)
    {
        var units = new[] { "B", "KB", "MB", "GB", "TB" };
        var scaledTotal = (double)total;
        var unitIndex = 0;

        // Scaling stops at TB, so larger totals are shown as large TB figures.
        while (scaledTotal >= 1024 && unitIndex < units.Length - 1)
        {
            scaledTotal /= 1024;
            unitIndex++;
        }

        var divisor = Math.Pow(1024, unitIndex);
        var scaledDownloaded = downloaded / divisor;
        var totalText = unitIndex == 0
            ? $"{total}"
            : $"{scaledTotal:0.#}";
        var downloadedText = unitIndex == 0
            ? $"{downloaded}"
            : $"{scaledDownloaded:0.#}";

        return $"{downloadedText} / {totalText} {units[unitIndex]}";
    }

    /// <summary>
    /// Collapses each run of whitespace, including newlines, into a single space and trims the
    /// result. Text longer than 88 characters is cut to 88 and "..." is added. Null or blank input
    /// gives an empty string.
    /// </summary>
    private static string ClipProgressMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        var normalized = System.Text.RegularExpressions.Regex.Replace(message, @"\s+", " ").Trim();
        return normalized.Length <= 88
            ? normalized
            : normalized[..88] + "...";
    }

    /// <summary>
    /// Passes the current validation version and asks for missing or outdated mods to be queued,
    /// with query discovery included.
    /// </summary>
    private async Task UpdateModsAsync()
    {
        if (SelectedServer is null)
        {
            return;
        }

        _loggingService.Info("Manual mod update requested for '" + SelectedServer.Name + "'.");

        await ValidateSelectedServerCoreAsync(
            queueMissingOrOutdated: true,
            expectedSelectionVersion: _selectedServerValidationVersion,
            includeQueryDiscovery: true);
    }

    /// <summary>
    /// Handles servers one at a time: it loads required mods, runs query discovery, validates, and
    /// queues required mods that are missing or outdated. Both counters add up across all servers
    /// for the final status line.
    /// </summary>
    private async Task UpdateAllModsAsync()
    {
        if (Servers.Count == 0)
        {
            return;
        }

        _loggingService.Info("Manual update requested for all configured servers.");

        var originalSelection = SelectedServer;
        var automatedRefreshCount = 0;
        var manualDownloadCount = 0;

        // A copy is walked, so a list refresh while this runs does not end the loop.
        foreach (var server in Servers.ToList())
        {
            await EnsureServerRequiredModsLoadedAsync(server);
            await DiscoverServerQueryAsync(server, updateModDiscovery: true);

            // A server whose query gives no mod list is skipped before validation and queueing.
            if (server.IsModListUnavailableFromQuery)
            {
                continue;
            }

            var validationResults = await _modValidationService.ValidateServerAsync(server.Model, _settings);
            server.ApplyValidation(validationResults);

            var modsToRefresh = server.Mods
                .Where(mod => !mod.Optional &&
                              mod.State is ModInstallState.Missing or ModInstallState.Outdated)
                .ToList();

            // The result maps each workshop id to whether it was queued automatically. Ids that
            // are missing from the map or mapped to false count as manual downloads.
            var queueResult = await _steamWorkshopService.QueueWorkshopDownloads(modsToRefresh
                .Select(mod => mod.WorkshopId)
                .ToList());

            foreach (var mod in modsToRefresh)
            {
                if (queueResult.TryGetValue(mod.WorkshopId, out var queuedAutomatically) &&
                    queuedAutomatically)
                {
                    automatedRefreshCount++;
                }
                else
                {
                    manualDownloadCount++;
                }
            }

            // Because automatedRefreshCount adds up across servers, this revalidation runs for any
            // server with mods to refresh once any automatic queueing has happened so far,
            // including on an earlier server.
            if (modsToRefresh.Count > 0 && automatedRefreshCount > 0)
            {
                validationResults = await _modValidationService.ValidateServerAsync(server.Model, _settings);
                server.ApplyValidation(validationResults);
            }
        }

        // Restores the selection held before the loop, or falls back to the first server when
        // there was none.
        SelectedServer = originalSelection ?? Servers.FirstOrDefault();
        // Started downloads take priority in the message, then manual ones, then the up-to-date
        // text.
        StatusText = automatedRefreshCount > 0
            ? $"Started {automatedRefreshCount} mod downloads across all servers"
            : manualDownloadCount > 0
                ? $"Automatic download is unavailable for {manualDownloadCount} mods across all servers. Use Open Steam on each mod for manual Workshop download."
                : "All configured servers are already up to date";
    }

    /// <summary>
    /// The guards run in this order: install folder, launch already running, a selected server,
    /// then the Steam state of DayZ. Any of them returns before IsLaunchInProgress is set, so none
    /// leaves it stuck on.
    /// </summary>
    private async Task PlayAsync()
    {
        if (RequiresDayZSetupPrompt())
        {
            StatusText = "Set the DayZ install folder before launching a server.";
            await OpenSettingsAsync(
                "Set the DayZ install folder before starting a server.");
            return;
        }

        if (IsLaunchInProgress)
        {
            StatusText = "DayZ launch is already in progress.";
            return;
        }

        var targetServer = SelectedServer;
        if (targetServer is null)
        {
            return;
        }

        if (!EnsureDayZSteamVersionReadyForLaunch())
        {
            return;
        }

        // Bumping the version makes validations started earlier fail their
        // IsLaunchSelectionCurrent checks. This launch keeps the new value to detect later
        // selection changes.
        var launchSelectionVersion = ++_selectedServerValidationVersion;
        var liveIndicatorOperationCancellationSource = BeginLiveIndicatorOperationCancellation();
        var launchCancellationToken = liveIndicatorOperationCancellationSource.Token;

        IsLaunchInProgress = true;
        try
        {
            var readyForLaunch = await PrepareSelectedServerForLaunchAsync(
                targetServer,
                launchSelectionVersion,
                launchCancellationToken);
            // A failed preparation or a selection change during the awaits ends the launch
            // quietly, since the preparation has already set any status text.
            if (!readyForLaunch ||
                !IsLaunchSelectionCurrent(targetServer, launchSelectionVersion))
            {
                return;
            }

            launchCancellationToken.ThrowIfCancellationRequested();
            ShowLaunchPreparationIndicator(
                targetServer,
                "Starting DayZ...",
                100,
                indeterminate: false);

            // Selection is persisted before LaunchAsync, so it is saved even when the launch
            // itself reports failure.
            _settings.LastSelectedServerId = targetServer.Id;
            _settings.LastConnectedServerId = targetServer.Id;
            _settings.LastConnectedServer = null;
            SetLastConnectedServerPreview(targetServer);
            RaiseLastConnectedServerChanged();
            RefreshCachedServerSnapshots(targetServer);
            await SaveLastSelectedServerAsync();

            // Passes mods in Unknown, Installed or Outdated state, plus every optional mod
            // whatever its state, ordered by LoadOrder. Required mods in any other state, such as
            // Missing, are left out.
            var enabledMods = targetServer.Mods
                .Where(mod => mod.State is ModInstallState.Unknown or ModInstallState.Installed or ModInstallState.Outdated ||
                              mod.Optional)
                .OrderBy(mod => mod.LoadOrder)
                .Select(mod => mod.Model)
                .ToList();

            var result = await _launcherService.LaunchAsync(
                targetServer.Model,
                enabledMods,
                _settings);

            StatusText = result.Message;
        }
        catch (OperationCanceledException) when (launchCancellationToken.IsCancellationRequested)
        {
            StatusText = "Launch canceled for " + targetServer.Name;
        }
        finally
        {
            // Always releases the cancellation source and the in-progress flag. The indicator is
            // cleared only when no Workshop batch is active, so that batch's progress stays
            // visible.
            EndLiveIndicatorOperationCancellation(liveIndicatorOperationCancellationSource);

            IsLaunchInProgress = false;
            if (_activeWorkshopDownloadBatchIds.Count == 0)
            {
                ClearLiveDownloadIndicator();
            }
            else
            {
                _loggingService.ModDebug($"LIVEIND kept after launch flow reason=active-workshop-batch count={_activeWorkshopDownloadBatchIds.Count}");
            }

            RefreshSelectedServerUiState();
        }
    }

    /// <summary>
    /// Returns true only when the server can launch. The indicator steps through 10, 25 and 90.
    /// After each await, cancellation and the selection version are checked again, so a stale or
    /// canceled preparation returns false or throws.
    /// </summary>
    private async Task<bool> PrepareSelectedServerForLaunchAsync(
        ServerViewModel server,
        int expectedSelectionVersion,
        CancellationToken cancellationToken)
    {
        ShowLaunchPreparationIndicator(
            server,
            "Loading server details...",
            10,
            indeterminate: false);
        await EnsureServerRequiredModsLoadedAsync(server, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsLaunchSelectionCurrent(server, expectedSelectionVersion))
        {
            return false;
        }

        // When a refresh is needed, a failed refresh falls back to cached data. It blocks the
        // launch only when neither the view model nor the model holds any mods. The exception
        // filter lets cancellation propagate instead of being logged.
        if (ShouldRefreshServerValidationBeforeLaunch(server))
        {
            // The Empty default is what Changed is read from below when the refresh throws.
            var manifestRefresh = ServerManifestRefreshResult.Empty;
            try
            {
                manifestRefresh = await RefreshServerManifestAsync(server, cancellationToken);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                _loggingService.Warn("Manifest refresh failed before launch for '" + server.Name + "'. Using cached manifest if available. Reason: " + exception.Message);
                if (server.Mods.Count == 0 && server.Model.RequiredMods.Count == 0)
                {
                    StatusText = "Cannot launch " + server.Name + ": manifest refresh failed and no cached mod list is available.";
                    RefreshSelectedServerUiState();
                    return false;
                }
            }

            if (!IsLaunchSelectionCurrent(server, expectedSelectionVersion))
            {
                return false;
            }

            if (manifestRefresh.Changed)
            {
                StatusText = $"API manifest changed for {server.Name}: {manifestRefresh.ChangedRequiredCount} mod update(s).";
                RefreshSelectedServerUiState();
            }
            else
            {
                _loggingService.ModDebug("VALIDATE launch-api-manifest-current server=" + server.Name);
            }
        }
        else
        {
            _loggingService.ModDebug("VALIDATE launch-cache-hit server=" + server.Name + " lastValidatedAt=" + (GetLastServerValidationTimestamp(server)?.ToString("O") ?? "<none>"));
        }

        // Catalog-level blocking is checked before any downloads are queued.
        if (HasBlockingLaunchCatalogState(server))
        {
            StatusText = BuildLaunchBlockedMessage(server, 0);
            RefreshSelectedServerUiState();
            return false;
        }

        var modsToRefresh = server.Mods
            .Where(mod => !mod.Optional &&
                          mod.State is ModInstallState.Missing or ModInstallState.Outdated)
            .OrderBy(mod => mod.LoadOrder)
            .ToList();

        // With nothing to download, the launch is ready without a second validation pass.
        if (modsToRefresh.Count == 0)
        {
            StatusText = "Launch ready for " + server.Name;
            RefreshSelectedServerUiState();
            return true;
        }

        ShowLaunchPreparationIndicator(
            server,
            $"Updating {modsToRefresh.Count} required mods...",
            25,
            indeterminate: true);
        cancellationToken.ThrowIfCancellationRequested();

        // No cancellation token is passed to the queue call, so cancellation is only observed
        // after it returns.
        var queueResult = await QueueWorkshopDownloadsWithProgressAsync(modsToRefresh);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsLaunchSelectionCurrent(server, expectedSelectionVersion))
        {
            return false;
        }

        var automatedRefreshCount = 0;
        var manualDownloadCount = 0;

        foreach (var mod in modsToRefresh)
        {
            if (queueResult.TryGetValue(mod.WorkshopId, out var queuedAutomatically) &&
                queuedAutomatically)
            {
                automatedRefreshCount++;
            }
            else
            {
                manualDownloadCount++;
            }
        }

        // If any single required mod could not be queued automatically, the whole launch is
        // blocked.
        if (manualDownloadCount > 0)
        {
            StatusText = BuildLaunchBlockedMessage(server, manualDownloadCount);
            RefreshSelectedServerUiState();
            return false;
        }

        ShowLaunchPreparationIndicator(
            server,
            "Rechecking installed mods...",
            90,
            indeterminate: true);
        // Installed state is checked again after the downloads, and the mod-level block check
        // below uses that refreshed state.
        await RevalidateSelectedServerForLaunchAsync(
            server,
            expectedSelectionVersion,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsLaunchSelectionCurrent(server, expectedSelectionVersion))
        {
            return false;
        }

        if (HasBlockingLaunchModState(server))
        {
            StatusText = BuildLaunchBlockedMessage(server, 0);
            RefreshSelectedServerUiState();
            return false;
        }

        StatusText = automatedRefreshCount > 0
            ? $"Launch ready for {server.Name}. Updated {automatedRefreshCount} mods."
            : "Launch ready for " + server.Name;
        RefreshSelectedServerUiState();
        return true;
    }

    /// <summary>
    /// Returns false only when the manifest is found and reports DayZ as not ready. A disabled
    /// check or a missing manifest lets the launch go on, with a disabled or warning file status.
    /// </summary>
    private bool EnsureDayZSteamVersionReadyForLaunch()
    {
        if (!_settings.EnableDayZVersionCheckBeforeLaunch)
        {
            SetDayZFileStatus(
                "DayZ launch check is disabled.",
                "Play will not check Steam update state before starting DayZ.",
                "disabled");
            return true;
        }

        var check = SteamAppManifestInspector.CheckDayZ(_settings);
        if (!check.ManifestFound)
        {
            SetDayZFileStatus(
                "DayZ Steam manifest was not found.",
                "The update check was skipped because Steam appmanifest_221100.acf could not be located.",
                "warning");
            _loggingService.Debug(check.Message);
            return true;
        }

        if (check.IsReady)
        {
            SetDayZFileStatus(
                string.IsNullOrWhiteSpace(check.BuildId)
                    ? "DayZ files are ready."
                    : "DayZ files are ready. Steam build " + check.BuildId + ".",
                BuildDayZManifestDetails(check),
                "ready");
            _loggingService.Debug(check.Message + " Manifest: " + check.ManifestPath);
            return true;
        }

        // Launch is blocked here whether or not Steam opened. Only the status wording and severity
        // differ.
        var opened = TryOpenSteamUri(SteamInstallDayZUri, out var error);
        StatusText = opened
            ? "DayZ update is required. Steam download has been requested."
            : "DayZ update is required, but Steam could not be opened: " + error;
        SetDayZFileStatus(
            opened
                ? "DayZ update is required."
                : "DayZ update is required, but Steam could not be opened.",
            opened
                ? BuildDayZManifestDetails(check) + " Steam download has been requested."
                : BuildDayZManifestDetails(check) + " Steam error: " + error,
            opened ? "warning" : "error");
        // Missing manifest values are logged as "n/a" so the warning line is always complete.
        _loggingService.Warn(check.Message + " stateFlags=" + (check.StateFlags?.ToString() ?? "n/a") + " bytes=" + (check.BytesDownloaded?.ToString() ?? "n/a") + "/" + (check.BytesToDownload?.ToString() ?? "n/a") + " manifest=" + check.ManifestPath);
        return false;
    }
}
