/*
 * Manages Steam Workshop items through the Steamworks client: it reports install and freshness
 * status from the local content folder, ACF data and optional live details, downloads or
 * subscribes items, and unsubscribes them. Each operation that starts a Steam client session takes
 * the single-slot _steamClientGate, puts the folder holding steam_api64.dll on the process PATH,
 * and initializes the client. It then shuts the client down again before releasing the gate, so
 * this class holds at most one session at a time. Download batches run one ID at a time, report
 * through IProgress, and after Steam finishes poll for the item's folder on disk. Per-ID cancel
 * flags and a one-way shutdown flag are shared between the public cancel and shutdown calls and a
 * running download, which checks them before each item, inside Steam's progress callback and while
 * polling.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Collections.Concurrent;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

[SuppressMessage("Design", "CA1515:Consider making public types internal", Justification = "Service implementations are constructed by composition roots and tests outside this assembly.")]
public sealed class SteamWorkshopService : ISteamWorkshopService
{
    /// <summary>
    /// Upper bound for WaitForInstalledWorkshopFolderAsync after Steam reports a finished download;
    /// with the one-second poll interval below that is roughly 240 folder checks before giving up
    /// with null.
    /// </summary>
    private static readonly TimeSpan DownloadVerificationTimeout = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan DownloadVerificationPollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Applied to a linked token around DownloadAsync; when it fires first, the download is treated
    /// as handed off to the Steam client rather than as failed.
    /// </summary>
    private static readonly TimeSpan SteamworksDownloadHandoffTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Progress callbacks arriving within this window after the last emitted report are dropped,
    /// unless the progress value has reached 1.
    /// </summary>
    private static readonly TimeSpan SteamworksDownloadProgressDebounce = TimeSpan.FromMilliseconds(150);

    private readonly ILoggingService _loggingService;
    private readonly IAppSettingsService _appSettingsService;
    /// <summary>
    /// Used as a one-way flag, 0 then 1, set through Interlocked.Exchange and read through
    /// Volatile.Read so the running download sees it from any thread.
    /// </summary>
    private int _shutdownRequested;

    /// <summary>
    /// Serializes every Steam client init and shutdown in this class; Steamworks.SteamClient is
    /// static, so two overlapping sessions would init and shut down the same client under each
    /// other.
    /// </summary>
    private readonly SemaphoreSlim _steamClientGate = new(1, 1);
    /// <summary>
    /// Used as a concurrent set, so the byte value carries no meaning. Keys are trimmed IDs, and a
    /// key's presence means a stop was requested for that item.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _cancelRequestedWorkshops = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// IDs whose download is currently inside DownloadWithSteamClientAsync, used by
    /// PrepareForShutdown to know which items to flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _activeSteamClientWorkshops = new(StringComparer.OrdinalIgnoreCase);

    public SteamWorkshopService(ILoggingService loggingService, IAppSettingsService appSettingsService)
    {
        _loggingService = loggingService;
        _appSettingsService = appSettingsService;
    }
    public void RequestCancelDownload(string workshopId)
    {
        if (string.IsNullOrWhiteSpace(workshopId))
        {
            return;
        }

        // Setting a flag for an ID that is not downloading is harmless; the next request for that
        // ID drops it.
        _cancelRequestedWorkshops[workshopId.Trim()] = 1;
    }

    public void PrepareForShutdown()
    {
        // Only the first call proceeds; later calls see the old value 1 and return without logging
        // or waiting on the gate again.
        if (Interlocked.Exchange(ref _shutdownRequested, 1) == 1)
        {
            return;
        }

        // A snapshot of the keys is taken so the loop is not affected by downloads finishing and
        // removing themselves meanwhile.
        List<string> activeWorkshopIds = _activeSteamClientWorkshops.Keys.ToList();
        foreach (string workshopId in activeWorkshopIds)
        {
            _cancelRequestedWorkshops[workshopId] = 1;
        }

        if (activeWorkshopIds.Count > 0)
        {
            _loggingService.Info($"Application shutdown requested. Canceling {activeWorkshopIds.Count} active Steam Workshop download(s).");
        }
        else
        {
            _loggingService.Debug("Application shutdown requested. Releasing Steam Workshop client.");
        }

        // This is a blocking wait of up to 3 seconds. If a download still holds the gate, the
        // client is not shut down here; that operation's own finally block shuts it down once the
        // shutdown flag makes it stop.
        if (_steamClientGate.Wait(TimeSpan.FromSeconds(3)))
        {
            try
            {
                TryShutdownSteamClient();
            }
            finally
            {
                _steamClientGate.Release();
            }
        }
        else
        {
            _loggingService.Warn("Skipped Steam client shutdown because a Steam Workshop operation is still in progress.");
        }
    }

    public async Task<WorkshopItemStatusResult> CheckWorkshopItemStatus(string workshopId, CancellationToken cancellationToken = default, bool forceFreshnessCheck = false)
    {
        IReadOnlyDictionary<string, WorkshopItemStatusResult> statuses = await CheckWorkshopItemStatuses(new[] { workshopId }, cancellationToken, forceFreshnessCheck);
        // The fallback result is used when the ID was dropped during normalization, for example a
        // blank ID, or is otherwise absent from the returned map.
        return statuses.TryGetValue(workshopId, out WorkshopItemStatusResult? status)
            ? status
            : new WorkshopItemStatusResult
            {
                WorkshopId = workshopId,
                Message = "Workshop item status is unavailable."
            };
    }

    public async Task<IReadOnlyDictionary<string, WorkshopItemStatusResult>> CheckWorkshopItemStatuses(IReadOnlyCollection<string> workshopIds, CancellationToken cancellationToken = default, bool forceFreshnessCheck = false)
    {
        // Blank IDs are discarded and duplicates collapse, so the result has one entry per
        // distinct trimmed ID; unlike the download path, non-numeric IDs are kept here.
        List<string> normalizedIds = workshopIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedIds.Count == 0)
        {
            return new Dictionary<string, WorkshopItemStatusResult>(StringComparer.OrdinalIgnoreCase);
        }

        AppSettings settings = await _appSettingsService.LoadAsync(cancellationToken);
        IReadOnlyDictionary<string, SteamPublishedFileDetail> liveDetails = new Dictionary<string, SteamPublishedFileDetail>(StringComparer.OrdinalIgnoreCase);
        // Live details are fetched only on request. Otherwise liveDetails stays empty, and each
        // status is built from the ACF data and the folder check alone.
        if (forceFreshnessCheck)
        {
            try
            {
                liveDetails = await SteamPublishedFileService.GetDetailsAsync(normalizedIds, cancellationToken);
                _loggingService.ModDebug($"WORKSHOP live freshness query returned {liveDetails.Count}/{normalizedIds.Count} item(s).");
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _loggingService.Warn("Live Steam Workshop freshness query failed; falling back to local ACF. Reason: " + ex.Message);
            }
        }

        // Each status is built independently, and an ID with no live detail gets null, which makes
        // BuildLocalWorkshopItemStatus use the ACF values only; no Steam client session or gate is
        // involved.
        return normalizedIds.ToDictionary(
            id => id,
            id => BuildLocalWorkshopItemStatus(settings, id, liveDetails.TryGetValue(id, out SteamPublishedFileDetail? detail) ? detail : null),
            StringComparer.OrdinalIgnoreCase);
    }

    public async Task<bool> QueueWorkshopDownload(string workshopId, IProgress<WorkshopDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(workshopId))
        {
            return false;
        }

        IReadOnlyDictionary<string, bool> results = await QueueWorkshopDownloads(new[] { workshopId }, progress, cancellationToken);
        // The batch keys are trimmed IDs, so the lookup trims too. An ID containing a non-digit is
        // filtered out by the batch and therefore yields false.
        return results.TryGetValue(workshopId.Trim(), out bool success) && success;
    }

    public async Task<IReadOnlyDictionary<string, bool>> QueueWorkshopDownloads(IReadOnlyCollection<string> workshopIds, IProgress<WorkshopDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only all-digit IDs survive, because each one is later parsed into a numeric
        // published-file ID; an ID like "12a4" is silently left out of the result.
        List<string> normalizedIds = workshopIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Where(id => id.All(char.IsDigit))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedIds.Count == 0)
        {
            return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        // During shutdown every valid ID is reported as failed without touching the gate or the
        // Steam client.
        if (IsShutdownRequested())
        {
            _loggingService.Debug("QueueWorkshopDownloads skipped because application shutdown is in progress.");
            return normalizedIds.ToDictionary(id => id, _ => false, StringComparer.OrdinalIgnoreCase);
        }

        // A stop left from an earlier batch, for an item that had already finished there, must not
        // cancel this new request.
        foreach (string id in normalizedIds)
        {
            _cancelRequestedWorkshops.TryRemove(id, out _);
        }

        // Settings are loaded after the stale flags are cleared, so a cancel issued during this
        // await still applies to the new batch.
        AppSettings settings = await _appSettingsService.LoadAsync(cancellationToken);

        foreach (string id in normalizedIds)
        {
            // Every ID is reported as queued up front, because the batch then processes items one
            // at a time and later items may wait a long time for their turn.
            progress?.Report(WorkshopDownloadProgress.Queued(id, "Starting Steam Workshop download...", true));
        }

        _loggingService.Info($"Starting Steam client workshop download for {normalizedIds.Count} items.");
        IReadOnlyDictionary<string, bool> steamClientResults = await QueueSteamClientDownloadsAsync(settings, normalizedIds, progress, cancellationToken);
        // Counts only true entries; canceled, skipped and failed items are all false.
        int successCount = steamClientResults.Count(pair => pair.Value);
        _loggingService.Info($"Steam client workshop download completed for {successCount}/{normalizedIds.Count} items.");

        return steamClientResults;
    }

    public async Task<WorkshopUnsubscribeResult> UnsubscribeWorkshopItem(string workshopId, CancellationToken cancellationToken = default)
    {
        // An empty or non-digit ID is rejected before settings are loaded or the gate is taken.
        if (string.IsNullOrWhiteSpace(workshopId) || !workshopId.Trim().All(char.IsDigit))
        {
            return new WorkshopUnsubscribeResult(workshopId, false, false, "Invalid Workshop ID.");
        }

        string normalizedWorkshopId = workshopId.Trim();
        // The digit check alone does not bound the size; a value above ulong's maximum, such as
        // 18446744073709551616, fails here and is reported as invalid.
        if (!ulong.TryParse(normalizedWorkshopId, out ulong numericWorkshopId))
        {
            return new WorkshopUnsubscribeResult(normalizedWorkshopId, false, false, "Invalid Workshop ID.");
        }

        if (IsShutdownRequested())
        {
            return new WorkshopUnsubscribeResult(normalizedWorkshopId, false, false, "Application is shutting down.");
        }

        AppSettings settings = await _appSettingsService.LoadAsync(cancellationToken);

        // WaitAsync sits outside the try, so a cancellation while waiting throws before the gate
        // is held and the finally block never releases a slot it did not take.
        await _steamClientGate.WaitAsync(cancellationToken);
        try
        {
            EnsureSteamApiSearchPath(settings);

            if (!TryInitializeSteamClient(out string failureReason))
            {
                _loggingService.Warn($"Steam unsubscribe unavailable for workshop {normalizedWorkshopId}: {failureReason}");
                return new WorkshopUnsubscribeResult(normalizedWorkshopId, false, false, failureReason);
            }

            // Relies on the implicit conversion from ulong to PublishedFileId.
            Steamworks.Data.PublishedFileId publishedFileId = numericWorkshopId;
            Steamworks.Ugc.Item? item;
            try
            {
                item = await Steamworks.SteamUGC.QueryFileAsync(publishedFileId);
            }
            catch (Exception ex)
            {
                _loggingService.Warn($"Steam unsubscribe query failed for workshop {normalizedWorkshopId}: {ex.Message}");
                return new WorkshopUnsubscribeResult(normalizedWorkshopId, false, false, "Steam query failed: " + ex.Message);
            }

            if (item is null)
            {
                return new WorkshopUnsubscribeResult(normalizedWorkshopId, false, false, "Steam could not find this workshop item.");
            }

            Steamworks.Ugc.Item itemValue = item.Value;
            // An item that is already unsubscribed is reported as a success, so callers get the
            // same outcome whether or not Steam had to act.
            if (!itemValue.IsSubscribed)
            {
                _loggingService.Info($"Workshop {normalizedWorkshopId} was already unsubscribed.");
                return new WorkshopUnsubscribeResult(normalizedWorkshopId, true, false, "Workshop item was already unsubscribed.");
            }

            bool unsubscribed;
            try
            {
                unsubscribed = await itemValue.Unsubscribe();
            }
            catch (Exception ex)
            {
                _loggingService.Warn($"Steam unsubscribe failed for workshop {normalizedWorkshopId}: {ex.Message}");
                return new WorkshopUnsubscribeResult(normalizedWorkshopId, false, true, "Steam unsubscribe failed: " + ex.Message);
            }

            if (!unsubscribed)
            {
                return new WorkshopUnsubscribeResult(normalizedWorkshopId, false, true, "Steam unsubscribe was denied for this workshop item.");
            }

            _loggingService.Info($"Unsubscribed from Steam Workshop item {normalizedWorkshopId}.");
            return new WorkshopUnsubscribeResult(normalizedWorkshopId, true, true, "Unsubscribed from Steam Workshop.");
        }
        finally
        {
            // The client is shut down before the gate is released, so the next gate holder always
            // starts from an uninitialized client, including after every early return above.
            TryShutdownSteamClient();
            _steamClientGate.Release();
        }
    }

    public async Task<IReadOnlyList<WorkshopItemStatusResult>> ValidateWorkshopItems(CancellationToken cancellationToken = default)
    {
        AppSettings settings = await _appSettingsService.LoadAsync(cancellationToken);
        // Without a configured, existing content root there is nothing to scan, and an empty list
        // is returned instead of an error.
        if (string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath) || !Directory.Exists(settings.SteamWorkshopContentPath))
        {
            _loggingService.Info("Workshop validation skipped because workshop content path is unavailable.");
            return [];
        }

        // Each usable subfolder becomes an Installed and Subscribed result named after the folder.
        // The folder name is not checked to be numeric, and no ACF or live data is consulted.
        List<WorkshopItemStatusResult> results = Directory.EnumerateDirectories(settings.SteamWorkshopContentPath)
            .Where(IsUsableWorkshopFolder)
            .Select(path => new WorkshopItemStatusResult
            {
                WorkshopId = Path.GetFileName(path),
                Status = WorkshopItemStatus.Installed,
                SubscriptionState = SubscriptionState.Subscribed,
                InstallState = InstallState.Installed,
                InstalledFolder = path,
                Message = "Workshop item folder detected during bulk validation."
            })
            .ToList();

        _loggingService.Info($"Workshop bulk validation scanned {results.Count} local workshop folders.");
        return results;
    }

    public async Task<string?> GetInstalledWorkshopFolder(string workshopId, CancellationToken cancellationToken = default)
    {
        AppSettings settings = await _appSettingsService.LoadAsync(cancellationToken);
        return ResolveInstalledWorkshopFolder(settings, workshopId);
    }

    public async Task<bool> SupportsAutomatedDownloads(CancellationToken cancellationToken = default)
    {
        // During shutdown the probe reports false without starting a session.
        if (IsShutdownRequested())
        {
            return false;
        }

        AppSettings settings = await _appSettingsService.LoadAsync(cancellationToken);
        await _steamClientGate.WaitAsync(cancellationToken);
        try
        {
            EnsureSteamApiSearchPath(settings);
            // This is a full init and login check used only as a probe. On success the session is
            // closed straight away, and on a not-logged-in failure TryInitializeSteamClient has
            // already closed it.
            bool supports = TryInitializeSteamClient(out string failureReason);
            if (supports)
            {
                TryShutdownSteamClient();
            }
            else
            {
                _loggingService.ModDebug("STEAMWORKS support probe failed => " + failureReason);
            }

            _loggingService.ModDebug($"WORKSHOP supportsAutomatedDownloads={supports} steamClientOnly=true");
            return supports;
        }
        finally
        {
            _steamClientGate.Release();
        }
    }

    private async Task<IReadOnlyDictionary<string, bool>> QueueSteamClientDownloadsAsync(AppSettings settings, IReadOnlyList<string> workshopIds, IProgress<WorkshopDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // Every ID starts as false, so any item not reached, for example because init fails, stays
        // false in the result.
        Dictionary<string, bool> result = workshopIds.ToDictionary(id => id, _ => false, StringComparer.OrdinalIgnoreCase);
        if (workshopIds.Count == 0)
        {
            return result;
        }

        // WaitAsync is outside the try for the same reason as in UnsubscribeWorkshopItem:
        // cancellation before acquiring must not release the gate.
        await _steamClientGate.WaitAsync(cancellationToken);
        try
        {
            EnsureSteamApiSearchPath(settings);

            // When init fails no item is attempted; each ID gets an OpenSteam report with the
            // reason, and all stay false.
            if (!TryInitializeSteamClient(out string failureReason))
            {
                _loggingService.Warn("Steam client fallback unavailable: " + failureReason);
                foreach (string id in workshopIds)
                {
                    progress?.Report(WorkshopDownloadProgress.OpenSteam(id, failureReason));
                }

                return result;
            }

            try
            {
                _loggingService.Info($"Steam client fallback started for {workshopIds.Count} workshop items.");
                // Items run strictly one after another inside a single client session.
                foreach (string workshopId in workshopIds)
                {
                    // A caller cancellation throws out of the loop. The inner finally still shuts
                    // the client down and the outer one releases the gate, but no partial result
                    // is returned.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Consuming the flag here both skips the item and clears the flag, so it
                    // cannot carry over into a later batch.
                    if (ConsumeCancelRequest(workshopId))
                    {
                        progress?.Report(WorkshopDownloadProgress.Skipped(workshopId, "Download canceled by user."));
                        result[workshopId] = false;
                        continue;
                    }

                    bool success = await DownloadWithSteamClientAsync(settings, workshopId, progress, cancellationToken);
                    result[workshopId] = success;
                }
            }
            finally
            {
                // The session is shut down whether the loop completes or throws, before the outer
                // finally releases the gate.
                TryShutdownSteamClient();
            }

            return result;
        }
        finally
        {
            _steamClientGate.Release();
        }
    }

    private async Task<bool> DownloadWithSteamClientAsync(AppSettings settings, string workshopId, IProgress<WorkshopDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        if (IsShutdownRequested())
        {
            progress?.Report(WorkshopDownloadProgress.Skipped(workshopId, "Application is shutting down."));
            return false;
        }

        // This is checked again because a flag set from another thread after the loop's own check
        // is still caught here, before any Steam call is made.
        if (ConsumeCancelRequest(workshopId))
        {
            progress?.Report(WorkshopDownloadProgress.Skipped(workshopId, "Download canceled by user."));
            return false;
        }

        // This cannot fail for IDs coming from QueueWorkshopDownloads except on ulong overflow,
        // since those are already all digits.
        if (!ulong.TryParse(workshopId, out ulong numericWorkshopId))
        {
            progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Invalid Workshop ID."));
            return false;
        }

        Steamworks.Data.PublishedFileId publishedFileId = numericWorkshopId;
        // The item is registered before the first await, so a PrepareForShutdown arriving during
        // the query or download finds it and flags it. The outer finally removes it on every exit
        // path.
        _activeSteamClientWorkshops[workshopId] = 1;
        try
        {
            progress?.Report(WorkshopDownloadProgress.Queued(workshopId, "Retrying with Steam client...", true));

            Steamworks.Ugc.Item? item;
            try
            {
                item = await Steamworks.SteamUGC.QueryFileAsync(publishedFileId);
            }
            catch (Exception ex)
            {
                _loggingService.Warn($"Steam client query failed for workshop {workshopId}: {ex.Message}");
                progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Steam query failed: " + ex.Message));
                return false;
            }

            if (item is null)
            {
                progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Steam could not find this workshop item."));
                return false;
            }

            Steamworks.Ugc.Item itemValue = item.Value;
            // An unsubscribed item is subscribed first. A thrown error or a false result ends the
            // attempt as failed before any download is requested.
            if (!itemValue.IsSubscribed)
            {
                progress?.Report(WorkshopDownloadProgress.Downloading(workshopId, "Subscribing with Steam account...", null, null, null, true));
                bool subscribed;
                try
                {
                    subscribed = await itemValue.Subscribe();
                }
                catch (Exception ex)
                {
                    _loggingService.Warn($"Steam subscribe failed for workshop {workshopId}: {ex.Message}");
                    progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Steam subscribe failed: " + ex.Message));
                    return false;
                }

                if (!subscribed)
                {
                    progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Steam subscription was denied for this workshop item."));
                    return false;
                }
            }

            // These locals are captured by the progress callback and persist across its calls.
            // MinValue guarantees the first callback passes the debounce, and -1 keeps the
            // drop-detection rule from firing on the first report.
            DateTime lastProgressEmit = DateTime.MinValue;
            double lastReportedRawPercent = -1;
            bool isValidationPhase = false;
            using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source cancels on either the caller's token or the ten-minute handoff
                // timeout; the catch filters below tell the two apart.
                timeoutCts.CancelAfter(SteamworksDownloadHandoffTimeout);
                progress?.Report(WorkshopDownloadProgress.SteamClient(workshopId, "Steam accepted the download request. Watch Steam for download progress.", true));
                bool downloaded;
                try
                {
                    downloaded = await itemValue.DownloadAsync(progressValue =>
                    {
                        // Throwing from the callback is how a user cancel or shutdown stops the
                        // wait. If that exception surfaces from DownloadAsync, the first catch
                        // below turns it into a skip.
                        if (IsCancelRequested(workshopId))
                        {
                            throw new OperationCanceledException($"Workshop download canceled for {workshopId}.");
                        }

                        DateTime nowUtc = DateTime.UtcNow;
                        // Reports within 150 ms of the last emitted one are dropped, but a value
                        // of 1 or more always passes so the final state is never lost.
                        if (progressValue < 1 && nowUtc - lastProgressEmit < SteamworksDownloadProgressDebounce)
                        {
                            return;
                        }

                        lastProgressEmit = nowUtc;

                        long downloadedBytes = itemValue.DownloadBytesDownloaded;
                        long totalBytes = itemValue.DownloadBytesTotal;

                        double rawPercent = Math.Clamp(progressValue * 100.0, 0, 100);
                        double percent = rawPercent;

                        // Byte counts can only raise the shown percent while the download is
                        // incomplete. For example, a progress value of 0.40 with 500 of 1000 bytes
                        // gives raw 40 but shows 50.
                        if (downloadedBytes >= 0 && totalBytes > 0)
                        {
                            double byteDerivedPercent = Math.Clamp((downloadedBytes * 100.0) / totalBytes, 0, 100);
                            if (downloadedBytes < totalBytes && byteDerivedPercent > percent)
                            {
                                percent = byteDerivedPercent;
                            }
                        }

                        // Used below to detect the case where all bytes are present but the
                        // progress value has not yet reached 1.
                        bool bytesComplete = totalBytes > 0 && downloadedBytes >= totalBytes;

                        // Some Steam downloads report progress hugging 1.0 at the end while bytes are already complete.
                        // After completion, callbacks can drop from ~95% back to 0% — treat that as validation.
                        if (!isValidationPhase)
                        {
                            // Once set, validation mode stays on for the rest of this download. A
                            // raw value of 99.6, from progress 0.996, switches it on.
                            if (rawPercent >= 99.5)
                            {
                                isValidationPhase = true;
                            }
                            else if (bytesComplete && rawPercent < 100)
                            {
                                // For example, 1000 of 1000 bytes received while the progress
                                // value still reads 0.80 (raw 80) counts as validation.
                                isValidationPhase = true;
                            }
                            else if (lastReportedRawPercent >= 95 && rawPercent + 5 < lastReportedRawPercent)
                            {
                                // A sharp fall after a high value marks validation. With a last
                                // reported raw of 97 and a new raw of 10, 10 + 5 < 97, so the
                                // phase switches.
                                isValidationPhase = true;
                            }
                        }

                        // In validation, only a raw value strictly between 0 and 100 is shown, so
                        // 42 displays as 42% while 0 or 100 become null. Outside validation, the
                        // byte-adjusted percent is always shown.
                        double? displayPercent = isValidationPhase
                            ? rawPercent > 0 && rawPercent < 100 ? rawPercent : null
                            : percent;
                        // Only a validation report without a number is marked indeterminate;
                        // download reports always carry a percent.
                        bool isIndeterminate = isValidationPhase && displayPercent is null;

                        progress?.Report(
                            isValidationPhase
                                ? WorkshopDownloadProgress.Validating(
                                    workshopId,
                                    displayPercent.HasValue
                                        ? $"Steam client validating {displayPercent.Value:0.#}%"
                                        : "Steam client validating...",
                                    displayPercent,
                                    downloadedBytes > 0 ? downloadedBytes : null,
                                    totalBytes > 0 ? totalBytes : null,
                                    isIndeterminate)
                                : WorkshopDownloadProgress.Downloading(
                                    workshopId,
                                    $"Steam client download {percent:0.#}%",
                                    displayPercent,
                                    downloadedBytes > 0 ? downloadedBytes : null,
                                    totalBytes > 0 ? totalBytes : null,
                                    isIndeterminate));

                        // This updates only for reports that were emitted, so the drop check
                        // compares against the last value actually shown, not against debounced
                        // callbacks.
                        lastReportedRawPercent = rawPercent;
                    }, 250, timeoutCts.Token);
                }
                catch (OperationCanceledException) when (IsCancelRequested(workshopId))
                {
                    ConsumeCancelRequest(workshopId);
                    progress?.Report(WorkshopDownloadProgress.Skipped(workshopId, IsShutdownRequested() ? "Application is shutting down." : "Download canceled by user."));
                    return false;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    _loggingService.Info($"Steam client accepted workshop {workshopId}; continuing download in Steam client after handoff timeout.");
                    progress?.Report(WorkshopDownloadProgress.SteamClient(workshopId, "Steam accepted the download. It will continue in the Steam client.", true));
                    return true;
                }
                catch (Exception ex)
                {
                    _loggingService.Warn($"Steam client download failed for workshop {workshopId}: {ex.Message}");
                    progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Steam client download failed: " + ex.Message));
                    return false;
                }

                if (!downloaded)
                {
                    progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Steam client did not complete the workshop download."));
                    return false;
                }

                // The indeterminate validating report covers the folder polling that follows,
                // which can take up to the verification timeout.
                progress?.Report(WorkshopDownloadProgress.Validating(workshopId, "Checking installed workshop files...", null, null, null, true));

                string? installedFolder;
                try
                {
                    // This gives up to 4 minutes for the folder to appear on disk, checking once a
                    // second, because Steam can report completion before the files are visible.
                    // Without a content path there is no folder to wait for.
                    installedFolder = string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath)
                        ? null
                        : await WaitForInstalledWorkshopFolderAsync(settings, workshopId, DownloadVerificationTimeout, cancellationToken);
                }
                catch (OperationCanceledException) when (IsCancelRequested(workshopId))
                {
                    ConsumeCancelRequest(workshopId);
                    progress?.Report(WorkshopDownloadProgress.Skipped(workshopId, IsShutdownRequested() ? "Application is shutting down." : "Download canceled by user."));
                    return false;
                }

                // From here all three outcomes return true, since Steam already reported the
                // download as complete; they differ only in how much local confirmation the
                // message can give.
                if (!string.IsNullOrWhiteSpace(installedFolder))
                {
                    progress?.Report(WorkshopDownloadProgress.Completed(workshopId, "Download completed. Installed at: " + installedFolder, 100));
                    return true;
                }

                // With no content path, the folder wait was skipped, so success rests on Steam's
                // report alone.
                if (string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath))
                {
                    progress?.Report(WorkshopDownloadProgress.Completed(workshopId, "Download finished in Steam client. Set Workshop content path for local validation.", 100));
                    return true;
                }

                // The content path is set, but the folder did not become usable within the
                // timeout.
                progress?.Report(WorkshopDownloadProgress.Completed(workshopId, "Steam client finished. Local workshop files were not confirmed yet; they may still be syncing.", 100));
                return true;
            }
        }
        finally
        {
            _activeSteamClientWorkshops.TryRemove(workshopId, out _);
        }
    }

    private void EnsureSteamApiSearchPath(AppSettings settings)
    {
        // Candidates are checked in order: the directory of the configured SteamPath, the two
        // standard Steam install folders, then the app's own folder; the first that contains
        // steam_api64.dll wins.
        List<string> candidateDirectories = new();

        if (!string.IsNullOrWhiteSpace(settings.SteamPath))
        {
            string? steamDirectory = Path.GetDirectoryName(settings.SteamPath);
            if (!string.IsNullOrWhiteSpace(steamDirectory))
            {
                candidateDirectories.Add(steamDirectory);
            }
        }

        candidateDirectories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        candidateDirectories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"));
        candidateDirectories.Add(AppContext.BaseDirectory);

        string? steamApiDirectory = candidateDirectories
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .FirstOrDefault(path => File.Exists(Path.Combine(path, "steam_api64.dll")));

        // When no candidate has the library, PATH is left unchanged, and the following init
        // attempt reports its own failure.
        if (string.IsNullOrWhiteSpace(steamApiDirectory))
        {
            return;
        }

        string currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // The existing PATH is split on ';' and compared case-insensitively, so repeated calls do
        // not keep prepending the same folder.
        bool alreadyPresent = currentPath
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(part => string.Equals(part, steamApiDirectory, StringComparison.OrdinalIgnoreCase));

        if (alreadyPresent)
        {
            return;
        }

        // The folder is prepended, and only for this process, so the native Steam library found
        // here is located through PATH ahead of any other copy.
        Environment.SetEnvironmentVariable("PATH", steamApiDirectory + ";" + currentPath, EnvironmentVariableTarget.Process);
        _loggingService.ModDebug("STEAMWORKS added steam_api64 search path => " + steamApiDirectory);
    }

    private bool TryInitializeSteamClient(out string failureReason)
    {
        failureReason = string.Empty;
        // Init runs only when no client is already valid; a client left valid is reused.
        if (!Steamworks.SteamClient.IsValid)
        {
            try
            {
                // The app ID comes from SteamAppManifestInspector.DayZAppId and is parsed with
                // uint.Parse.
                Steamworks.SteamClient.Init(uint.Parse(SteamAppManifestInspector.DayZAppId), true);
                _loggingService.ModDebug("STEAMWORKS SteamClient.Init completed.");
            }
            catch (Exception ex)
            {
                // The exception text goes only to the debug log; callers get a fixed message
                // telling the user to start Steam.
                _loggingService.Debug("STEAMWORKS SteamClient.Init failed: " + ex.Message);

                failureReason = "Steam client fallback failed to initialize. Start Steam and try again.";
                return false;
            }
        }

        // Checked again because Init can return without throwing and still leave the client
        // invalid.
        if (!Steamworks.SteamClient.IsValid)
        {
            failureReason = "Steam client fallback is unavailable because Steam API is not initialized.";
            return false;
        }

        // A client that started but is not signed in is shut down here, so a failed check leaves
        // no session open after the gate is released.
        if (!Steamworks.SteamClient.IsLoggedOn)
        {
            TryShutdownSteamClient();
            failureReason = "Steam client is not logged in. Sign in to Steam and retry.";
            return false;
        }

        return true;
    }

    private void TryShutdownSteamClient()
    {
        // With no valid client there is nothing to close. Callers can therefore call this freely
        // in finally blocks, even after a failed init.
        if (!Steamworks.SteamClient.IsValid)
        {
            return;
        }

        // Shutdown errors are logged and swallowed, so a failed shutdown never hides the result or
        // exception of the operation that called it.
        try
        {
            Steamworks.SteamClient.Shutdown();
            _loggingService.ModDebug("STEAMWORKS SteamClient.Shutdown completed.");
        }
        catch (Exception ex)
        {
            _loggingService.Debug("STEAMWORKS SteamClient.Shutdown failed: " + ex.Message);
        }
    }

    private WorkshopItemStatusResult BuildLocalWorkshopItemStatus(AppSettings settings, string workshopId, SteamPublishedFileDetail? liveDetail = null)
    {
        string? installedFolder = ResolveInstalledWorkshopFolder(settings, workshopId);
        SteamWorkshopAcfEntry? acfEntry = SteamWorkshopAcfInspector.TryRead(settings, workshopId);
        // A missing ACF entry leaves the subscription Unknown rather than NotSubscribed, because
        // absence from the local ACF data proves nothing either way.
        SubscriptionState subscriptionState = acfEntry is null ? SubscriptionState.Unknown : SubscriptionState.Subscribed;
        bool needsUpdate = acfEntry?.NeedsUpdate == true;
        bool hasFreshness = acfEntry?.HasLatestMetadata == true;
        DateTimeOffset? remoteUpdatedAtUtc = acfEntry?.LatestUpdatedAtUtc;

        // Live data, when present with metadata, overrides the ACF freshness verdict. A manifest
        // mismatch decides first, for example installed "A" versus live "B" gives true; only when
        // either manifest is blank does the method fall back to comparing the installed and live
        // update times.
        if (liveDetail?.HasMetadata == true)
        {
            string installedManifest = acfEntry?.InstalledManifestId ?? string.Empty;
            DateTimeOffset? installedUpdated = acfEntry?.InstalledUpdatedAtUtc;

            needsUpdate = !string.IsNullOrWhiteSpace(installedManifest)
                && !string.IsNullOrWhiteSpace(liveDetail.ManifestId)
                && !string.Equals(installedManifest, liveDetail.ManifestId, StringComparison.Ordinal)
                ? true
                : installedUpdated.HasValue && liveDetail.TimeUpdatedUtc is DateTimeOffset liveUpdated && installedUpdated.Value < liveUpdated;
            // With live metadata freshness is always known, even when no ACF entry exists; in that
            // case needsUpdate ends up false because both installed values are empty.
            hasFreshness = true;
            // The live update time is preferred, but the ACF value is kept when live data has
            // none.
            remoteUpdatedAtUtc = liveDetail.TimeUpdatedUtc ?? remoteUpdatedAtUtc;

            _loggingService.ModDebug(
                $"WORKSHOP live {workshopId} installedManifest={(string.IsNullOrWhiteSpace(installedManifest) ? "<none>" : installedManifest)} liveManifest={(string.IsNullOrWhiteSpace(liveDetail.ManifestId) ? "<none>" : liveDetail.ManifestId)} installedUpdated={installedUpdated?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} liveUpdated={liveDetail.TimeUpdatedUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} needsUpdate={needsUpdate}");
        }
        else if (acfEntry is not null)
        {
            _loggingService.ModDebug(
                $"WORKSHOP acf {workshopId} installedManifest={(string.IsNullOrWhiteSpace(acfEntry.InstalledManifestId) ? "<none>" : acfEntry.InstalledManifestId)} latestManifest={(string.IsNullOrWhiteSpace(acfEntry.LatestManifestId) ? "<none>" : acfEntry.LatestManifestId)} installedUpdated={acfEntry.InstalledUpdatedAtUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} latestUpdated={acfEntry.LatestUpdatedAtUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} needsUpdate={needsUpdate}");
        }

        // A usable folder means installed, and an Unknown subscription is promoted to Subscribed
        // because the content is present.
        if (!string.IsNullOrWhiteSpace(installedFolder))
        {
            return new WorkshopItemStatusResult
            {
                WorkshopId = workshopId,
                Status = WorkshopItemStatus.Installed,
                SubscriptionState = subscriptionState == SubscriptionState.Unknown ? SubscriptionState.Subscribed : subscriptionState,
                InstallState = needsUpdate ? InstallState.NeedsUpdate : InstallState.Installed,
                InstalledFolder = installedFolder,
                RemoteUpdatedAtUtc = remoteUpdatedAtUtc,
                HasFreshnessMetadata = hasFreshness,
                Message = needsUpdate
                    ? "Steam reports a newer Workshop revision than the installed copy."
                    : "Workshop content folder is present locally."
            };
        }

        // Without a folder, Missing and NotInstalled are claimed only when a content root is
        // configured to look in; otherwise both states stay Unknown.
        bool hasWorkshopRoot = !string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath);
        return new WorkshopItemStatusResult
        {
            WorkshopId = workshopId,
            Status = hasWorkshopRoot ? WorkshopItemStatus.Missing : WorkshopItemStatus.Unknown,
            SubscriptionState = subscriptionState,
            InstallState = hasWorkshopRoot ? InstallState.NotInstalled : InstallState.Unknown,
            RemoteUpdatedAtUtc = remoteUpdatedAtUtc,
            HasFreshnessMetadata = hasFreshness,
            Message = !hasWorkshopRoot
                ? "Workshop content path is not configured."
                : subscriptionState == SubscriptionState.Subscribed
                    ? "Workshop item is subscribed but missing from the local content folder."
                    : "Workshop item is missing from the local content folder."
        };
    }

    /// <summary>
    /// Returns null when no content root is set or when the candidate folder is not usable
    /// according to ModPathInspector.
    /// </summary>
    private static string? ResolveInstalledWorkshopFolder(AppSettings settings, string workshopId)
    {
        if (string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath))
        {
            return null;
        }

        // The folder is expected directly under the content root, named after the workshop ID.
        string folder = Path.Combine(settings.SteamWorkshopContentPath, workshopId);
        return ModPathInspector.IsUsableInstalledPath(folder) ? folder : null;
    }

    private async Task<string?> WaitForInstalledWorkshopFolderAsync(AppSettings settings, string workshopId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        // The loop checks at least once, even with a zero timeout, because the deadline comparison
        // is inclusive.
        while (DateTime.UtcNow <= deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A user stop or shutdown is raised as an OperationCanceledException so the caller's
            // filtered catch can report a skip.
            if (IsCancelRequested(workshopId))
            {
                throw new OperationCanceledException($"Workshop download canceled for {workshopId}.");
            }

            string? resolved = ResolveInstalledWorkshopFolder(settings, workshopId);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }

            // Task.Delay throws on the caller's token, which ends polling early with a
            // cancellation exception.
            await Task.Delay(DownloadVerificationPollInterval, cancellationToken);
        }

        // Returns null only after the deadline passes without the folder becoming usable.
        return null;
    }

    private bool IsCancelRequested(string? workshopId)
    {
        // Shutdown cancels every item, whatever its ID.
        if (IsShutdownRequested())
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(workshopId))
        {
            return false;
        }

        return _cancelRequestedWorkshops.ContainsKey(workshopId.Trim());
    }

    private bool IsShutdownRequested() => Volatile.Read(ref _shutdownRequested) == 1;

    /// <summary>
    /// Returns true only if a flag existed and this call removed it, so a given request is acted on
    /// once.
    /// </summary>
    private bool ConsumeCancelRequest(string? workshopId)
    {
        if (string.IsNullOrWhiteSpace(workshopId))
        {
            return false;
        }

        return _cancelRequestedWorkshops.TryRemove(workshopId.Trim(), out _);
    }

    private static bool IsUsableWorkshopFolder(string? path)
    {
        return ModPathInspector.IsUsableInstalledPath(path);
    }
}
