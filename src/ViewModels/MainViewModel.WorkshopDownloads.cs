/*
 * Tracks Steam Workshop downloads and turns the workshop service's progress reports into status
 * labels, brushes and progress bars on server mods and local workshop mods. Queuing groups mods by
 * Workshop ID and marks them queued. It then opens a live-indicator batch, filters progress
 * reports per ID, and after the service returns sets each mod's final status from the batch result
 * and the last stage seen. Cancelling asks the service to stop each active batch ID and marks
 * matching server mods as stopping, and shutdown does this before telling the service to shut
 * down. A lock-guarded field holds one cancellation source for live-indicator operations, and each
 * new one replaces and cancels the last.
 */
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Batch IDs are matched against each mod's WorkshopId, ignoring case, so here a batch ID is
    /// treated as a Workshop ID.
    /// </summary>
    public void CancelActiveWorkshopDownloads()
    {
        // With no active batches nothing happens: the status text and the live indicator are left
        // as they are.
        if (_activeWorkshopDownloadBatchIds.Count == 0)
        {
            return;
        }

        // The copy fixes the count and the first ID used for the status text below, whatever
        // happens to the active set during the cancel requests.
        var batchIds = _activeWorkshopDownloadBatchIds.ToList();
        var batchLookup = new HashSet<string>(batchIds, StringComparer.OrdinalIgnoreCase);
        foreach (var batchId in batchIds)
        {
            _steamWorkshopService.RequestCancelDownload(batchId);
        }

        // Matches mods across every server, so a mod whose Workshop ID appears on two servers gets
        // both entries marked as stopping.
        var affectedMods = Servers
            .SelectMany(server => server.Mods)
            .Where(mod => batchLookup.Contains(mod.WorkshopId))
            .ToList();
        foreach (var mod in affectedMods)
        {
            ApplyServerModStoppingStatus(mod);
        }

        // With one batch "123" and no matching mod, the text is "Stopping download for 123...";
        // with three batches it is "Stopping 3 workshop downloads...".
        StatusText = batchIds.Count == 1
            ? $"Stopping download for {affectedMods.FirstOrDefault()?.Name ?? batchIds[0]}..."
            : $"Stopping {batchIds.Count} workshop downloads...";

        // The name is null when no mod matched any batch ID.
        ShowLiveDownloadCancellationPendingIndicator(
            batchIds.Count,
            affectedMods.FirstOrDefault()?.Name);
    }

    /// <summary>
    /// The new source is installed under the gate, and the previous one is cancelled only after the
    /// gate is released, so its token callbacks never run while the lock is held. Each caller must
    /// pass the returned source to EndLiveIndicatorOperationCancellation, because that is where it
    /// gets disposed.
    /// </summary>
    private CancellationTokenSource BeginLiveIndicatorOperationCancellation()
    {
        CancellationTokenSource? previousCancellationSource;
        CancellationTokenSource cancellationSource;
        lock (_liveIndicatorOperationCancellationGate)
        {
            previousCancellationSource = _liveIndicatorOperationCancellationSource;
            _liveIndicatorOperationCancellationSource = new CancellationTokenSource();
            cancellationSource = _liveIndicatorOperationCancellationSource;
        }

        previousCancellationSource?.Cancel();
        return cancellationSource;
    }

    /// <summary>
    /// The shared field is cleared only while it still points at this source, so a newer operation
    /// that started in between keeps its own source. The given source is disposed either way.
    /// </summary>
    private void EndLiveIndicatorOperationCancellation(CancellationTokenSource cancellationSource)
    {
        lock (_liveIndicatorOperationCancellationGate)
        {
            if (ReferenceEquals(_liveIndicatorOperationCancellationSource, cancellationSource))
            {
                _liveIndicatorOperationCancellationSource = null;
            }
        }

        cancellationSource.Dispose();
    }

    /// <summary>
    /// The flag makes repeat calls return at once, so cancellation and the service shutdown run a
    /// single time. Cancel requests go out before the service's own PrepareForShutdown.
    /// </summary>
    public void PrepareForShutdown()
    {
        if (_isPreparingForShutdown)
        {
            return;
        }

        _isPreparingForShutdown = true;
        _pagePingTimer.Stop();
        if (_activeWorkshopDownloadBatchIds.Count > 0)
        {
            _loggingService.Info(
                $"Launcher shutdown requested with {_activeWorkshopDownloadBatchIds.Count} active workshop download(s).");
            CancelActiveWorkshopDownloads();
        }
        else
        {
            _loggingService.Debug("Launcher shutdown requested with no active workshop downloads.");
        }

        _steamWorkshopService.PrepareForShutdown();
    }

    /// <summary>
    /// Returns success per Workshop ID, ignoring case: true only when the service reported success
    /// for that ID. Mods without a real ID map to false and are never sent to the service.
    /// </summary>
    private async Task<Dictionary<string, bool>> QueueWorkshopDownloadsWithProgressAsync(IReadOnlyList<ModItemViewModel> mods)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (mods.Count == 0)
        {
            return result;
        }

        // Mods sharing an ID collapse into one group, so each ID is queued once. For example, A
        // and B with "123" and C with "456" give two keys, and "123" maps to [A, B].
        var groups = mods
            .Where(mod => mod.HasRealWorkshopId)
            .GroupBy(mod => mod.WorkshopId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Invalid mods are keyed by their raw WorkshopId string, so several invalid mods with the
        // same string leave a single false entry.
        foreach (var invalidMod in mods.Where(mod => !mod.HasRealWorkshopId))
        {
            ApplyServerModInvalidIdStatus(invalidMod, "This mod has no valid numeric Workshop ID.");
            result[invalidMod.WorkshopId] = false;
        }

        // When every mod was invalid, the live indicator is never touched.
        if (groups.Count == 0)
        {
            return result;
        }

        ClearLiveDownloadIndicator();
        var orderedWorkshopIds = groups.Keys.ToList();
        // The returned version identifies this batch, and the finally block uses it to schedule
        // the indicator clear.
        var liveIndicatorBatchVersion = BeginLiveDownloadIndicatorBatch(orderedWorkshopIds);
        foreach (var group in groups.Values)
        {
            foreach (var mod in group)
            {
                ApplyServerModQueuedProgressStatus(mod, "Waiting for Workshop download output...");
            }
        }

        // Each ID is seeded with an indeterminate Queued snapshot, so an ID that never reports
        // stays non-terminal in the check in the finally block.
        var latestProgressById = orderedWorkshopIds.ToDictionary(
            workshopId => workshopId,
            workshopId => WorkshopDownloadProgress.Queued(
                workshopId,
                "Waiting for Workshop download output...",
                isIndeterminate: true),
            StringComparer.OrdinalIgnoreCase);
        // These per-ID maps are captured by the progress handler, and the final-status loop reads
        // them again after the await.
        var lastStageById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lastPercentById = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var lastTickById = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var lastFailureById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var lastMessageById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Progress<T> runs this handler through the synchronization context captured at
        // construction, if one exists.
        var progress = new Progress<WorkshopDownloadProgress>(update =>
        {
            // Updates for IDs outside this batch are ignored.
            if (!groups.TryGetValue(update.WorkshopId, out var groupMods))
            {
                return;
            }

            // Missing entries read as defaults: a null stage, a percent of 0 and a default tick.
            // Because the tick is default, the first update for an ID always counts as due.
            _ = lastStageById.TryGetValue(update.WorkshopId, out var previousStage);
            _ = lastPercentById.TryGetValue(update.WorkshopId, out var previousPercent);
            _ = lastTickById.TryGetValue(update.WorkshopId, out var lastTickAt);
            // A null percent becomes -1, which stands for unknown below.
            var percent = update.Percent ?? -1;
            var normalizedStage = update.Stage?.Trim() ?? string.Empty;
            var isStageChange = !string.Equals(normalizedStage, previousStage, StringComparison.OrdinalIgnoreCase);
            // A percent change counts only at one point or more. From 42.0, a report of 42.7 is
            // dropped unless another test passes, while 43.0 is accepted.
            var isMeaningfulPercentChange =
                percent >= 0 &&
                (previousPercent < 0 || Math.Abs(percent - previousPercent) >= 1);
            var isTerminal = update.IsCompleted || update.IsFailed;
            // Otherwise an update goes through at most once every 250 ms per ID, measured from the
            // last accepted update.
            var isDue =
                lastTickAt == default ||
                (DateTime.UtcNow - lastTickAt).TotalMilliseconds >= 250;
            // Terminal updates are never dropped, so the completion or failure always reaches the
            // mods and the snapshot map.
            if (!isTerminal && !isStageChange && !isMeaningfulPercentChange && !isDue)
            {
                return;
            }

            lastStageById[update.WorkshopId] = normalizedStage;
            // An unknown percent does not overwrite the last known one.
            if (percent >= 0)
            {
                lastPercentById[update.WorkshopId] = percent;
            }

            lastTickById[update.WorkshopId] = DateTime.UtcNow;
            // The failure flag is overwritten on every accepted update, so a later non-failed
            // update clears an earlier failure.
            lastFailureById[update.WorkshopId] = update.IsFailed;
            // A blank message keeps the previous message for the failure text shown later.
            if (!string.IsNullOrWhiteSpace(update.Message))
            {
                lastMessageById[update.WorkshopId] = update.Message.Trim();
            }

            latestProgressById[update.WorkshopId] = WorkshopDownloadProgress.Snapshot(update);
            // The first mod of the group stands in for all mods sharing the ID in the status text.
            UpdateLiveDownloadStatusText(
                groupMods[0],
                update,
                orderedWorkshopIds,
                groups,
                latestProgressById);
            foreach (var mod in groupMods)
            {
                ApplyWorkshopDownloadProgress(mod, update);
            }
        });

        try
        {
            // A default token is passed, so this await cannot be cancelled through a token from
            // here.
            var batchResults = await _steamWorkshopService.QueueWorkshopDownloads(groups.Keys.ToList(), progress, default);
            foreach (var group in groups)
            {
                // An ID missing from the service's results counts as a failure.
                var succeeded = batchResults.TryGetValue(group.Key, out var ok) && ok;
                result[group.Key] = succeeded;
                if (succeeded)
                {
                    continue;
                }

                _ = lastStageById.TryGetValue(group.Key, out var lastStage);
                _ = lastFailureById.TryGetValue(group.Key, out var lastFailure);
                _ = lastMessageById.TryGetValue(group.Key, out var lastMessage);
                // For a failed ID the status is chosen in this order: a skip or cancel stage, then
                // a stage that needs manual action, then a recorded failure, and otherwise the
                // automatic-download-unavailable status. Stage names are compared ignoring case.
                var requiredManualAction =
                    string.Equals(lastStage, "manual", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(lastStage, "open steam", StringComparison.OrdinalIgnoreCase);
                var skipped = string.Equals(lastStage, "canceled", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(lastStage, "cancelled", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(lastStage, "skipped", StringComparison.OrdinalIgnoreCase);
                foreach (var mod in group.Value)
                {
                    if (skipped)
                    {
                        ApplyServerModSkippedStatus(mod, "Download skipped by user.");
                        continue;
                    }

                    if (requiredManualAction)
                    {
                        ApplyAutomaticDownloadUnavailableStatus(mod);
                        continue;
                    }

                    if (lastFailure)
                    {
                        // When no message was recorded, the generic text is used. Otherwise the
                        // last message is shortened with ClipProgressMessage.
                        ApplyServerModFailedStatus(mod, string.IsNullOrWhiteSpace(lastMessage) ? "Workshop download failed for this mod." : ClipProgressMessage(lastMessage));
                        continue;
                    }

                    // This covers a failed ID with no failure flag on record, such as one that
                    // never sent output.
                    ApplyAutomaticDownloadUnavailableStatus(mod);
                }
            }

            return result;
        }
        finally
        {
            // The finally block runs even when the service call throws. The indicator is scheduled
            // to clear only when the last snapshot of every ID is terminal. Otherwise it stays up
            // and a debug line is logged.
            var allTerminal = orderedWorkshopIds.All(workshopId =>
                latestProgressById.TryGetValue(workshopId, out var snapshot) &&
                IsWorkshopProgressTerminal(snapshot));
            if (allTerminal)
            {
                ScheduleLiveDownloadIndicatorClear(liveIndicatorBatchVersion);
            }
            else
            {
                _loggingService.ModDebug(
                    $"LIVEIND kept batchVersion={liveIndicatorBatchVersion} reason=non-terminal-steam-client");
            }
        }
    }

    /// <summary>
    /// An unsubscribed mod is told to subscribe. In every other subscription state it is told to
    /// open Steam Workshop.
    /// </summary>
    private static void ApplyAutomaticDownloadUnavailableStatus(ModItemViewModel mod)
    {
        if (mod.SubscriptionState == SubscriptionState.NotSubscribed)
        {
            ApplyServerModNotSubscribedStatus(mod, "Subscribe this mod in Steam Workshop.");
            return;
        }

        ApplyServerModOpenSteamStatus(mod, "Automatic download unavailable. Open Steam Workshop and subscribe/download.");
    }

    private static void ApplyAutomaticDownloadUnavailableStatus(LocalWorkshopModViewModel mod)
    {
        ApplyLocalModOpenSteamStatus(mod, "Automatic download unavailable. Open Steam Workshop and subscribe/download.");
    }

    /// <summary>
    /// blockStart is set, so the mod stays marked as blocked from starting until another status
    /// replaces this one.
    /// </summary>
    private static void ApplyServerModStoppingStatus(ModItemViewModel mod)
    {
        mod.SetTransientStatus("Stopping", StatusBrushWarning, "Stop requested. Waiting for Steam client response.", blockStart: true);
    }

    private static void ApplyServerModInvalidIdStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Invalid ID", StatusBrushError, details);
    }

    private static void ApplyServerModNotSubscribedStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Not Subscribed", StatusBrushCaution, details, blockStart: true);
    }

    private static void ApplyServerModPreparingStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Preparing...", StatusBrushWarning, details, blockStart: true);
    }

    private static void ApplyServerModCleaningStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Cleaning...", StatusBrushWarning, details, blockStart: true);
    }

    private static void ApplyServerModDeletingStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Deleting...", StatusBrushError, details, blockStart: true);
    }

    private static void ApplyServerModClientCheckStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Client check", StatusBrushWarning, details, blockStart: true);
    }

    private static void ApplyServerModQueueingStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Queueing download...", StatusBrushInfo, details, blockStart: true);
    }

    /// <summary>
    /// The progress value is null and indeterminate, and canStop is set so the user can stop the
    /// download while it is queued.
    /// </summary>
    private static void ApplyServerModQueuedProgressStatus(ModItemViewModel mod, string details)
    {
        mod.SetDownloadProgress(null, "Queued", StatusBrushInfo, details, isIndeterminate: true, blockStart: true, canStop: true);
    }

    private static void ApplyServerModSkippedStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Skipped", StatusBrushWarning, details);
    }

    private static void ApplyServerModFailedStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Failed", StatusBrushError, details);
    }

    private static void ApplyServerModRepairFailedStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Repair failed", StatusBrushError, details);
    }

    private static void ApplyServerModDownloadFailedStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Download failed", StatusBrushError, details);
    }

    private static void ApplyServerModDeleteFailedStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Delete failed", StatusBrushError, details);
    }

    private static void ApplyServerModUpdateFoundStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Update found", StatusBrushCaution, details);
    }

    private static void ApplyServerModClientOkStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Client OK", StatusBrushSuccess, details);
    }

    private static void ApplyServerModUnknownStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Unknown", StatusBrushWarning, details);
    }

    private static void ApplyServerModNotFoundStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Not found", StatusBrushInfo, details);
    }

    /// <summary>
    /// The progress is pinned at 100 and both blockStart and canStop are cleared, so the mod can be
    /// started again.
    /// </summary>
    private static void ApplyServerModDownloadCompleteStatus(ModItemViewModel mod, string details)
    {
        mod.SetDownloadProgress(100, "Downloaded", StatusBrushSuccess, details, blockStart: false, canStop: false);
    }

    private static void ApplyServerModOpenSteamStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Open Steam", StatusBrushCaution, details, blockStart: true);
    }

    private static void ApplyServerModSteamClientStatus(ModItemViewModel mod, string details)
    {
        mod.SetTransientStatus("Steam Client", StatusBrushInfo, details, blockStart: true);
    }

    /// <summary>
    /// keepBusy keeps the local mod marked busy while this status is shown.
    /// </summary>
    private static void ApplyLocalModPreparingStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Preparing", StatusBrushWarning, details, keepBusy: true);
    }

    /// <summary>
    /// The brush defaults to the caution brush, and callers may pass another one.
    /// </summary>
    private static void ApplyLocalModDeletingProgress(LocalWorkshopModViewModel mod, string details, string brush = StatusBrushCaution)
    {
        mod.SetOperationProgress(null, "Deleting", brush, details, isIndeterminate: true, lockActions: true);
    }

    private static void ApplyLocalModQueuedProgress(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationProgress(null, "Queued", StatusBrushInfo, details, isIndeterminate: true, lockActions: true);
    }

    private static void ApplyLocalModRefreshingProgress(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationProgress(null, "Refreshing", StatusBrushInfo, details, isIndeterminate: true, lockActions: true);
    }

    private static void ApplyLocalModOpenSteamStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Open Steam", StatusBrushCaution, details);
    }

    private static void ApplyLocalModFailedStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Failed", StatusBrushError, details);
    }

    private static void ApplyLocalModRepairFailedStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Repair failed", StatusBrushError, details);
    }

    private static void ApplyLocalModDeleteFailedStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Delete failed", StatusBrushError, details);
    }

    private static void ApplyLocalModWaitingForSteamStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Waiting for Steam", StatusBrushSuccess, details);
    }

    private static void ApplyLocalModLocalOkStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Local OK", StatusBrushInfo, details, keepBusy: true);
    }

    private static void ApplyLocalModAlreadyRemovedStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Already removed", StatusBrushInfo, details, keepBusy: true);
    }

    private static void ApplyLocalModSkippedStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationStatus("Skipped", StatusBrushWarning, details);
    }

    private static void ApplyLocalModDownloadedStatus(LocalWorkshopModViewModel mod, string details)
    {
        mod.SetOperationProgress(100, "Downloaded", StatusBrushSuccess, details, isIndeterminate: false, lockActions: true);
    }

    /// <summary>
    /// A mod counts as failed when its label is "Failed" or when it uses the error brush. So
    /// "Invalid ID", "Delete failed" and "Repair failed" also count, since they use the error
    /// brush.
    /// </summary>
    private static bool IsDownloadFailureStatus(ModItemViewModel mod)
    {
        return string.Equals(mod.EffectiveStatusLabel, "Failed", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mod.StatusBrush, StatusBrushError, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reports for another Workshop ID are ignored. Failure and completion are checked before the
    /// stage. Stages other than the four progress stages leave the status as it was.
    /// </summary>
    private static void ApplyLocalWorkshopDownloadProgress(LocalWorkshopModViewModel mod, WorkshopDownloadProgress progress)
    {
        if (!string.Equals(progress.WorkshopId, mod.WorkshopId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var normalizedStage = progress.NormalizedStage;
        var stageLabel = WorkshopDownloadProgress.GetStageLabel(normalizedStage);
        var percent = ResolveWorkshopProgressPercent(progress);
        var details = FormatWorkshopProgressDetails(progress);

        // Failure wins over completion when a report sets both.
        if (progress.IsFailed)
        {
            ApplyLocalModFailedStatus(mod, string.IsNullOrWhiteSpace(details) ? "Workshop download failed." : details);
            return;
        }

        if (progress.IsCompleted)
        {
            ApplyLocalModDownloadedStatus(mod, string.IsNullOrWhiteSpace(details) ? "Completed" : details);
            return;
        }

        if (normalizedStage == WorkshopDownloadStage.Skipped)
        {
            ApplyLocalModSkippedStatus(mod, "Download skipped by user.");
            return;
        }

        if (normalizedStage == WorkshopDownloadStage.OpenSteam)
        {
            ApplyLocalModOpenSteamStatus(mod, "Automatic download unavailable. Open Steam Workshop and subscribe/download.");
            return;
        }

        if (normalizedStage != WorkshopDownloadStage.Downloading &&
            normalizedStage != WorkshopDownloadStage.Validating &&
            normalizedStage != WorkshopDownloadStage.Queued &&
            normalizedStage != WorkshopDownloadStage.SteamClient)
        {
            return;
        }

        // Validating uses the warning brush and the other progress stages use the info brush. The
        // bar is indeterminate whenever no percent could be resolved.
        mod.SetOperationProgress(
            percent,
            stageLabel,
            normalizedStage == WorkshopDownloadStage.Validating ? StatusBrushWarning : StatusBrushInfo,
            details,
            isIndeterminate: !percent.HasValue,
            lockActions: true);
    }

    /// <summary>
    /// Server-mod version of the mapping above. It also handles the SteamClient stage as a status
    /// of its own and picks a brush for each stage.
    /// </summary>
    private void ApplyWorkshopDownloadProgress(ModItemViewModel mod, WorkshopDownloadProgress progress)
    {
        if (!string.Equals(progress.WorkshopId, mod.WorkshopId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var normalizedStage = progress.NormalizedStage;
        var stageLabel = WorkshopDownloadProgress.GetStageLabel(normalizedStage);
        // Downloading and Downloaded share the success brush. Stages not listed, such as Queued,
        // fall back to the info brush.
        var stageBrush = normalizedStage switch
        {
            WorkshopDownloadStage.Failed => StatusBrushError,
            WorkshopDownloadStage.OpenSteam => StatusBrushCaution,
            WorkshopDownloadStage.Skipped => StatusBrushWarning,
            WorkshopDownloadStage.SteamClient => StatusBrushInfo,
            WorkshopDownloadStage.Validating => StatusBrushWarning,
            WorkshopDownloadStage.Downloaded => StatusBrushSuccess,
            WorkshopDownloadStage.Downloading => StatusBrushSuccess,
            _ => StatusBrushInfo
        };
        var numericPercent = ResolveWorkshopProgressPercent(progress);
        var details = FormatWorkshopProgressDetails(progress);
        if (progress.IsFailed)
        {
            ApplyServerModFailedStatus(mod, string.IsNullOrWhiteSpace(details) ? "Workshop download failed for this mod." : details);
            return;
        }

        if (progress.IsCompleted)
        {
            // Unlike failure, completion passes the details through even when they are empty.
            ApplyServerModDownloadCompleteStatus(mod, details);
            return;
        }

        if (normalizedStage == WorkshopDownloadStage.Skipped)
        {
            ApplyServerModSkippedStatus(mod, string.IsNullOrWhiteSpace(details) ? "Download skipped by user." : details);
            return;
        }

        if (normalizedStage == WorkshopDownloadStage.OpenSteam)
        {
            ApplyServerModOpenSteamStatus(mod, string.IsNullOrWhiteSpace(details) ? "Automatic download unavailable." : details);
            return;
        }

        if (normalizedStage == WorkshopDownloadStage.SteamClient)
        {
            ApplyServerModSteamClientStatus(mod, string.IsNullOrWhiteSpace(details) ? "Download continues in Steam client." : details);
            return;
        }

        // A report that is not flagged indeterminate but has no percent is shown as determinate
        // with a null percent.
        var isIndeterminate = progress.IsIndeterminate && !numericPercent.HasValue;
        // The last two arguments are blockStart and canStop, both set while a download runs.
        mod.SetDownloadProgress(
            numericPercent,
            stageLabel,
            stageBrush,
            details,
            isIndeterminate,
            true,
            true);
    }
}
