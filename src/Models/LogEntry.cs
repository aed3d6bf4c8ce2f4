/*
 * One log line whose timestamp defaults to local creation time and whose level defaults to INFO.
 */
namespace FenriTra.App.Models;

public sealed class LogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Level { get; init; } = "INFO";
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Pads the level to width 5, so INFO gives "[14:03:07] INFO  text" and messages line up.
    /// </summary>
    public string DisplayText => $"[{Timestamp:HH:mm:ss}] {Level,-5} {Message}";
}
