/*
 * A mutable per-mod result that combines several independent state fields with descriptive text, a
 * path and timestamps.
 */
namespace FenriTra.App.Models;

public sealed class ModValidationResult
{
    public string WorkshopId { get; set; } = string.Empty;
    public string FolderName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ModInstallState State { get; set; }
    /// <summary>
    /// LaunchState starts as Enabled, while State, SubscriptionState and InstallState start at
    /// their enums' zero value.
    /// </summary>
    public LaunchState LaunchState { get; set; } = LaunchState.Enabled;
    public SubscriptionState SubscriptionState { get; set; }
    public InstallState InstallState { get; set; }
    public string Details { get; set; } = string.Empty;
    public string VersionTag { get; set; } = string.Empty;
    public string LastKnownError { get; set; } = string.Empty;
    /// <summary>
    /// ResolvedPath is the only nullable string here, so null stays apart from an empty path.
    /// </summary>
    public string? ResolvedPath { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
    public DateTimeOffset? LocalLastWriteUtc { get; set; }
    public bool PendingRemovalAfterGameExit { get; set; }
}
