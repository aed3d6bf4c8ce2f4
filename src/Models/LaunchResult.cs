/*
 * Init-only outcome of a launch attempt, holding a success flag, an executable path, an argument
 * string and a message.
 */
namespace FenriTra.App.Models;

public sealed class LaunchResult
{
    public bool Success { get; init; }
    public string ExecutablePath { get; init; } = string.Empty;
    public string Arguments { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
