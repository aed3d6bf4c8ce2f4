using System.Runtime.CompilerServices;

namespace FenriTra.App.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Services such as ModStateRepository keep their files under the user's local app data, which
    /// on Linux is $XDG_DATA_HOME: point it at a folder of this test run before any test starts.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder("appdata"));
    }

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "fenritra-tests", name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string WriteFile(string path, string text = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}

/// <summary>
/// Records reports as they are made; Progress&lt;T&gt; would post them later on the thread pool.
/// </summary>
internal sealed class RecordingProgress<T>(Action<T>? onReport = null) : IProgress<T>
{
    public List<T> Reports { get; } = new();

    public void Report(T value)
    {
        lock (Reports)
        {
            Reports.Add(value);
        }

        onReport?.Invoke(value);
    }
}
