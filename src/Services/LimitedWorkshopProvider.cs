/*
 * Adapts the Steam workshop status check to the workshop provider interface. A batch of IDs is
 * passed to the Steam service, and each returned status is mapped into a snapshot. A single lookup
 * goes through the batch path and returns a placeholder snapshot with a message when its ID is
 * missing from the results.
 */
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class LimitedWorkshopProvider : IWorkshopProvider
{
    private readonly ISteamWorkshopService _steamWorkshopService;

    public LimitedWorkshopProvider(ISteamWorkshopService steamWorkshopService)
    {
        _steamWorkshopService = steamWorkshopService;
    }

    public async Task<WorkshopModStateSnapshot> GetStateAsync(string workshopId, CancellationToken cancellationToken = default, bool forceFreshnessCheck = false)
    {
        var states = await GetStatesAsync([workshopId], cancellationToken, forceFreshnessCheck);
        // The result dictionary ignores case, so an ID that differs from the returned key only in
        // case still matches.
        return states.TryGetValue(workshopId, out var state)
            ? state
            : new WorkshopModStateSnapshot
            {
                WorkshopId = workshopId,
                Message = "Workshop state unavailable."
            };
    }

    public async Task<IReadOnlyDictionary<string, WorkshopModStateSnapshot>> GetStatesAsync(
        IReadOnlyCollection<string> workshopIds,
        CancellationToken cancellationToken = default,
        bool forceFreshnessCheck = false)
    {
        var results = await _steamWorkshopService.CheckWorkshopItemStatuses(workshopIds, cancellationToken, forceFreshnessCheck);
        return results.ToDictionary(
            pair => pair.Key,
            pair => MapState(pair.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Explicit subscription and install states from Steam win; the coarse Status is used only when
    /// they are Unknown. Installed implies Subscribed and Installed, while Missing gives
    /// NotInstalled and leaves subscription Unknown. For example, Status Missing with both states
    /// Unknown maps to subscription Unknown and install NotInstalled.
    /// </summary>
    private static WorkshopModStateSnapshot MapState(WorkshopItemStatusResult status)
    {
        return new WorkshopModStateSnapshot
        {
            WorkshopId = status.WorkshopId,
            SubscriptionState = status.SubscriptionState != SubscriptionState.Unknown
                ? status.SubscriptionState
                : status.Status switch
                {
                    WorkshopItemStatus.Installed => SubscriptionState.Subscribed,
                    WorkshopItemStatus.Missing => SubscriptionState.Unknown,
                    _ => SubscriptionState.Unknown
                },
            InstallState = status.InstallState != InstallState.Unknown || status.Status == WorkshopItemStatus.Installed
                ? (status.InstallState != InstallState.Unknown
                    ? status.InstallState
                    : status.Status switch
                    {
                        WorkshopItemStatus.Installed => InstallState.Installed,
                        WorkshopItemStatus.Missing => InstallState.NotInstalled,
                        _ => InstallState.Unknown
                    })
                : (status.Status == WorkshopItemStatus.Missing ? InstallState.NotInstalled : InstallState.Unknown),
            InstalledFolder = status.InstalledFolder,
            RemoteUpdatedAtUtc = status.RemoteUpdatedAtUtc,
            HasFreshnessMetadata = status.HasFreshnessMetadata,
            Message = status.Message
        };
    }
}
