/*
 * Records each message as one line of its level and text in Lines, and ignores the directory and
 * debug switches.
 */
using System.Collections.ObjectModel;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.Tests;

/// <summary>
/// LoggingService writes through WPF's dispatcher, which doesn't load here, so services get this.
/// </summary>
internal sealed class TestLogger : ILoggingService
{
    /// <summary>
    /// Stays empty, because only Lines is filled.
    /// </summary>
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public List<string> Lines { get; } = new();

    public void SetLogDirectory(string path) { }

    public void SetDebugLoggingEnabled(bool enabled) { }

    public void Info(string message) => Add("INFO", message);

    public void Debug(string message) => Add("DEBUG", message);

    public void ModDebug(string message) => Add("MODDEBUG", message);

    public void Warn(string message) => Add("WARN", message);

    public void Error(string message) => Add("ERROR", message);

    /// <summary>
    /// Only the exception's message is kept, not its stack trace.
    /// </summary>
    public void Error(string message, Exception exception) => Add("ERROR", message + " " + exception.Message);

    private void Add(string level, string message)
    {
        // Locking on the list keeps concurrent log calls from corrupting it. Readers of Lines
        // should take the same lock.
        lock (Lines)
        {
            Lines.Add(level + " " + message);
        }
    }
}
