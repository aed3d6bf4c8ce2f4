/*
 * Per-item launch switch; Disabled is zero, so it is the default value.
 */
namespace FenriTra.App.Models;

public enum LaunchState
{
    Disabled = 0,
    Enabled = 1
}
