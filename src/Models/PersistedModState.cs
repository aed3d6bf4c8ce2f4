/*
 * A per-mod state record that shares LaunchState, LastKnownError and PendingRemovalAfterGameExit
 * with ModValidationResult and defaults LaunchState to Enabled in the same way.
 */
namespace FenriTra.App.Models;

public sealed class PersistedModState
{
    public string WorkshopId { get; set; } = string.Empty;
    public LaunchState LaunchState { get; set; } = LaunchState.Enabled;
    public string LastKnownInstallFolder { get; set; } = string.Empty;
    public string LastKnownError { get; set; } = string.Empty;
    public bool PendingRemovalAfterGameExit { get; set; }
}
