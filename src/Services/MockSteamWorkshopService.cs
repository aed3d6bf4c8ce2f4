/*
 * Imitates the workshop service with no real download capability; installed state comes only from
 * folders passed to RegisterInstalledWorkshopFolder. Status checks report Installed and Subscribed
 * for registered IDs and Missing and NotSubscribed otherwise. Download requests always report
 * failure through progress and return false, while unsubscribe always reports success.
 * Cancellation tokens and the freshness flag are accepted but never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class MockSteamWorkshopService : ISteamWorkshopService
{
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Case-insensitive keys, so IDs differing only in letter case share one registered folder.
    /// </summary>
    private readonly Dictionary<string, string> _registeredInstalledPaths = new(StringComparer.OrdinalIgnoreCase);

    public MockSteamWorkshopService(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    /// <summary>
    /// Nothing runs in the background, so there is nothing to cancel or shut down.
    /// </summary>
    public void RequestCancelDownload(string workshopId)
    {
    }

    public void PrepareForShutdown()
    {
    }

    public Task<WorkshopItemStatusResult> CheckWorkshopItemStatus(string workshopId, CancellationToken cancellationToken = default, bool forceFreshnessCheck = false)
    {
        _loggingService.Info($"Workshop placeholder status check for item {workshopId}.");
        // A null path for unregistered IDs drives every state field below.
        _registeredInstalledPaths.TryGetValue(workshopId, out var installedPath);

        return Task.FromResult(new WorkshopItemStatusResult
        {
            WorkshopId = workshopId,
            Status = installedPath is null ? WorkshopItemStatus.Missing : WorkshopItemStatus.Installed,
            SubscriptionState = installedPath is null ? SubscriptionState.NotSubscribed : SubscriptionState.Subscribed,
            InstallState = installedPath is null ? InstallState.NotInstalled : InstallState.Installed,
            InstalledFolder = installedPath,
            Message = "Placeholder workshop service executed. Replace with real Steam integration later."
        });
    }

    public async Task<IReadOnlyDictionary<string, WorkshopItemStatusResult>> CheckWorkshopItemStatuses(IReadOnlyCollection<string> workshopIds, CancellationToken cancellationToken = default, bool forceFreshnessCheck = false)
    {
        var result = new Dictionary<string, WorkshopItemStatusResult>(StringComparer.OrdinalIgnoreCase);

        // Blank IDs are skipped and items are checked one after another; IDs differing only in
        // case collapse into one result key.
        foreach (var id in workshopIds.Where(id => !string.IsNullOrWhiteSpace(id)))
        {
            result[id] = await CheckWorkshopItemStatus(id, cancellationToken, forceFreshnessCheck);
        }

        return result;
    }

    public Task<bool> QueueWorkshopDownload(string workshopId, IProgress<WorkshopDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        _loggingService.Info($"Workshop placeholder download queued for item {workshopId}.");
        // Failure is reported before returning false, so progress listeners always see a terminal
        // state.
        progress?.Report(WorkshopDownloadProgress.Failed(workshopId, "Mock workshop service cannot start real downloads."));
        return Task.FromResult(false);
    }

    public Task<IReadOnlyDictionary<string, bool>> QueueWorkshopDownloads(IReadOnlyCollection<string> workshopIds, IProgress<WorkshopDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var queued = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Every non-blank ID maps to false, without a log line, unlike the single-item call.
        foreach (var id in workshopIds.Where(id => !string.IsNullOrWhiteSpace(id)))
        {
            queued[id] = false;
            progress?.Report(WorkshopDownloadProgress.Failed(id, "Mock workshop service cannot start real downloads."));
        }

        return Task.FromResult<IReadOnlyDictionary<string, bool>>(queued);
    }

    public Task<WorkshopUnsubscribeResult> UnsubscribeWorkshopItem(string workshopId, CancellationToken cancellationToken = default)
    {
        _loggingService.Info($"Workshop placeholder unsubscribe requested for item {workshopId}.");
        // Reports success and WasSubscribed regardless of registration, and leaves the registered
        // folder in place, so later status checks still show Installed.
        return Task.FromResult(new WorkshopUnsubscribeResult(
            WorkshopId: workshopId,
            Success: true,
            WasSubscribed: true,
            Message: "Mock workshop service accepted unsubscribe."));
    }

    public Task<IReadOnlyList<WorkshopItemStatusResult>> ValidateWorkshopItems(CancellationToken cancellationToken = default)
    {
        _loggingService.Info("Workshop placeholder bulk validation executed.");
        // Covers only registered items; ToList snapshots them, so later registrations do not
        // change the returned list.
        return Task.FromResult<IReadOnlyList<WorkshopItemStatusResult>>(
            _registeredInstalledPaths.Select(pair => new WorkshopItemStatusResult
            {
                WorkshopId = pair.Key,
                Status = WorkshopItemStatus.Installed,
                SubscriptionState = SubscriptionState.Subscribed,
                InstallState = InstallState.Installed,
                InstalledFolder = pair.Value,
                Message = "Placeholder workshop validation result."
            }).ToList());
    }

    public Task<string?> GetInstalledWorkshopFolder(string workshopId, CancellationToken cancellationToken = default)
    {
        _registeredInstalledPaths.TryGetValue(workshopId, out var installedPath);
        return Task.FromResult(installedPath);
    }

    /// <summary>
    /// Always false, telling callers not to rely on automated downloads here.
    /// </summary>
    public Task<bool> SupportsAutomatedDownloads(CancellationToken cancellationToken = default) => Task.FromResult(false);

    public void RegisterInstalledWorkshopFolder(string workshopId, string installedPath)
    {
        // Replaces any path already registered for the same ID.
        _registeredInstalledPaths[workshopId] = installedPath;
    }
}
