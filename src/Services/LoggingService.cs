/*
 * Records log messages in a bounded in-memory list for the UI and in dated text files, which a
 * single background consumer writes. Every level method funnels into Write. Write adds the entry
 * to Entries, marshalled to the dispatcher thread (debug levels excepted). It also queues a
 * PendingLogEntry that captures the current directory and debug flag. The long-running task
 * started in the constructor drains that queue in order. When a write fails, it switches the
 * shared directory to a probed app-data location and retries once. A directory is used only after
 * a write probe passes; otherwise a chain of fallbacks is tried, ending at the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class LoggingService : ILoggingService
{
    /// <summary>
    /// AddEntryToUiCollection trims the oldest entries beyond this cap, so the 501st entry pushes
    /// out index 0.
    /// </summary>
    private const int MaxUiLogEntries = 500;
    /// <summary>
    /// Target for new file writes; each queued entry captures its value at Write time, and the
    /// background writer may replace it with the app-data root after a failed write.
    /// </summary>
    private string _logDirectory;
    /// <summary>
    /// Gates Debug and ModDebug and decides whether debug files are written; captured per entry, so
    /// toggling it does not affect entries already queued.
    /// </summary>
    private bool _debugLoggingEnabled;
    private static string AppDataLogRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyviRio", "FenriTra", "Logs");
    /// <summary>
    /// Unbounded hand-off between callers and the background writer, so Add does not wait for disk
    /// I/O.
    /// </summary>
    private readonly BlockingCollection<PendingLogEntry> _pendingFileWrites = new();

    public LoggingService()
    {
        _logDirectory = GetSafeDefaultLogDirectory();
        // LongRunning gives the consumer its own thread, because it blocks on the queue for the
        // life of the service.
        _ = Task.Factory.StartNew(ProcessPendingFileWrites, TaskCreationOptions.LongRunning);
    }

    public ObservableCollection<LogEntry> Entries { get; } = new();

    public void SetLogDirectory(string path)
    {
        // Blank input leaves the current directory unchanged and logs nothing.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var trimmed = path.Trim();
        // Rooted paths are kept as given; the bare name "Logs" in any case maps to the app-data
        // root; any other relative path is resolved under that root, so "custom" becomes
        // <root>\custom.
        var resolved = Path.IsPathRooted(trimmed)
            ? trimmed
            : string.Equals(trimmed, "Logs", StringComparison.OrdinalIgnoreCase)
                ? AppDataLogRoot
                : Path.GetFullPath(Path.Combine(AppDataLogRoot, trimmed));

        // The probe may substitute a fallback, so the logged message reports the directory
        // actually chosen.
        _logDirectory = EnsureWritableDirectory(resolved);
        Info($"Log path configured: {_logDirectory}");
    }

    public void SetDebugLoggingEnabled(bool enabled)
    {
        _debugLoggingEnabled = enabled;
        Info($"Debug logging {(enabled ? "enabled" : "disabled")}.");
    }

    public void Info(string message) => Write("INFO", message, null);

    public void Debug(string message)
    {
        if (!_debugLoggingEnabled)
        {
            return;
        }

        Write("DEBUG", message, null);
    }

    public void ModDebug(string message)
    {
        if (!_debugLoggingEnabled)
        {
            return;
        }

        Write("MODDBG", message, null);
    }

    public void Warn(string message) => Write("WARN", message, null);

    public void Error(string message) => Write("ERROR", message, null);

    /// <summary>
    /// The short message keeps only the exception's Message; Write then appends the full exception
    /// text, including the stack trace, on a new line.
    /// </summary>
    public void Error(string message, Exception exception) => Write("ERROR", $"{message} Exception: {exception.Message}", exception);

    private void Write(string level, string message, Exception? exception)
    {
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = exception is null ? message : $"{message}{Environment.NewLine}{exception}"
        };

        AddEntryToCollection(entry);

        try
        {
            // Directory and flag are captured now, so the file location and debug files follow the
            // settings in force when the message was logged.
            _pendingFileWrites.Add(new PendingLogEntry(entry, level, _logDirectory, _debugLoggingEnabled));
        }
        catch
        {
            // Never crash launcher because logging failed.
        }
    }

    private void AddEntryToCollection(LogEntry entry)
    {
        // DEBUG and MODDBG entries reach only the files, never the UI list.
        if (string.Equals(entry.Level, "DEBUG", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entry.Level, "MODDBG", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on its thread, the entry is added
        // directly; otherwise it is posted at Background priority so WPF bindings see collection
        // changes on the UI thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            AddEntryToUiCollection(entry);
            return;
        }

        _ = dispatcher.BeginInvoke(() => AddEntryToUiCollection(entry), DispatcherPriority.Background);
    }

    private void AddEntryToUiCollection(LogEntry entry)
    {
        Entries.Add(entry);

        while (Entries.Count > MaxUiLogEntries)
        {
            Entries.RemoveAt(0);
        }
    }

    private void ProcessPendingFileWrites()
    {
        // The enumeration blocks while the queue is empty and yields entries first-in first-out;
        // nothing here calls CompleteAdding, so the loop runs for the life of the process.
        foreach (var pending in _pendingFileWrites.GetConsumingEnumerable())
        {
            TryWriteEntry(pending);
        }
    }

    private void TryWriteEntry(PendingLogEntry pending)
    {
        try
        {
            WriteEntryFiles(pending.Entry, pending.Level, pending.Directory, pending.DebugLoggingEnabled);
        }
        catch (UnauthorizedAccessException)
        {
            try
            {
                // Access denied switches the shared directory for this and later entries, then
                // retries once; a second failure drops the entry.
                _logDirectory = EnsureWritableDirectory(AppDataLogRoot);
                WriteEntryFiles(pending.Entry, pending.Level, _logDirectory, pending.DebugLoggingEnabled);
            }
            catch
            {
                // Never crash launcher because logging failed.
            }
        }
        catch (IOException)
        {
            try
            {
                // Same recovery for I/O errors such as a locked file or a missing drive.
                _logDirectory = EnsureWritableDirectory(AppDataLogRoot);
                WriteEntryFiles(pending.Entry, pending.Level, _logDirectory, pending.DebugLoggingEnabled);
            }
            catch
            {
                // Never crash launcher because logging failed.
            }
        }
        catch
        {
            // Never crash launcher because logging failed.
        }
    }

    /// <summary>
    /// Every entry goes to the daily main file. With debug on, it also goes to the debug file, and
    /// DEBUG, MODDBG and ERROR entries go to the mod-debug file as well. For example, an ERROR with
    /// debug on writes one line to each of three files. File names use the write-time date, not the
    /// entry timestamp.
    /// </summary>
    private void WriteEntryFiles(LogEntry entry, string level, string directory, bool debugLoggingEnabled)
    {
        // Recreated on each write in case the folder was removed after it was probed.
        Directory.CreateDirectory(directory);
        File.AppendAllText(Path.Combine(directory, $"fenritra-{DateTime.Now:yyyy-MM-dd}.log"), entry.DisplayText + Environment.NewLine);
        if (debugLoggingEnabled)
        {
            File.AppendAllText(
                Path.Combine(directory, $"fenritra-debug-{DateTime.Now:yyyy-MM-dd}.log"),
                entry.DisplayText + Environment.NewLine);

            if (string.Equals(level, "MODDBG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(level, "DEBUG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(level, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                File.AppendAllText(
                    Path.Combine(directory, $"fenritra-mod-debug-{DateTime.Now:yyyy-MM-dd}.log"),
                    entry.DisplayText + Environment.NewLine);
            }
        }
    }

    private static string GetSafeDefaultLogDirectory()
    {
        return EnsureWritableDirectory(AppDataLogRoot);
    }

    /// <summary>
    /// Proves writability by creating the directory and writing, then deleting, a probe file. On
    /// any failure, each fallback is tried in order with the same probe.
    /// </summary>
    private static string EnsureWritableDirectory(string candidateDirectory)
    {
        try
        {
            Directory.CreateDirectory(candidateDirectory);
            var probeFile = Path.Combine(candidateDirectory, ".write-test");
            File.WriteAllText(probeFile, "ok");
            File.Delete(probeFile);
            return candidateDirectory;
        }
        catch
        {
            var fallbackCandidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyviRio", "FenriTra", "Logs", "fallback"),
                Path.Combine(Path.GetTempPath(), "SyviRio", "FenriTra", "Logs"),
                Path.Combine(Path.GetTempPath(), "SyviRioLauncherLogs")
            };

            foreach (var candidate in fallbackCandidates)
            {
                try
                {
                    Directory.CreateDirectory(candidate);
                    var probe = Path.Combine(candidate, ".write-test");
                    File.WriteAllText(probe, "ok");
                    File.Delete(probe);
                    return candidate;
                }
                catch
                {
                    // Try next fallback location.
                }
            }

            // Last resort, returned without a probe.
            return Path.GetTempPath();
        }
    }

    private sealed record PendingLogEntry(LogEntry Entry, string Level, string Directory, bool DebugLoggingEnabled);
}
