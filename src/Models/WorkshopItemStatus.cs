namespace FenriTra.App.Models;

/// <summary>
/// Coarse status; finer detail is carried in WorkshopItemStatusResult.
/// </summary>
public enum WorkshopItemStatus
{
    Unknown = 0,
    Installed = 1,
    Missing = 2,
    Queued = 3
}

/// <summary>
/// High-level state of a single Steam Workshop item as observed by the local launcher.
/// </summary>
public sealed class WorkshopItemStatusResult
{
    public string WorkshopId { get; set; } = string.Empty;
    public WorkshopItemStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Extended subscription/install state.
    /// </summary>
    public SubscriptionState SubscriptionState { get; set; }

    public InstallState InstallState { get; set; }

    public string? InstalledFolder { get; set; }

    public DateTimeOffset? RemoteUpdatedAtUtc { get; set; }

    /// <summary>
    /// When false, RemoteUpdatedAtUtc cannot be used to judge whether the install is current.
    /// </summary>
    public bool HasFreshnessMetadata { get; set; }
}

/// <summary>
/// Workshop item state emitted by a provider.
/// </summary>
public sealed class WorkshopModStateSnapshot
{
    public string WorkshopId { get; init; } = string.Empty;
    public SubscriptionState SubscriptionState { get; init; }
    public InstallState InstallState { get; init; }
    public string? InstalledFolder { get; init; }
    public DateTimeOffset? RemoteUpdatedAtUtc { get; init; }
    public bool HasFreshnessMetadata { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// WasSubscribed lets a caller tell a real unsubscribe apart from a request for an item that was
/// not subscribed.
/// </summary>
public sealed record WorkshopUnsubscribeResult(
    string WorkshopId,
    bool Success,
    bool WasSubscribed,
    string Message);
