using System.IO;
using System.Text.Json;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class AppSettingsService : IAppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly string DefaultSettingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyviRio",
        "FenriTra",
        "Data",
        "settings.json");

    /// <summary>
    /// Loads come from background work as well as the window, so one permit keeps a load from
    /// reading a file that a save is still writing.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Without a path the settings live beside launcher-auth.json in the user's local app data.
    /// </summary>
    public AppSettingsService(string? settingsFilePath = null)
    {
        SettingsFilePath = settingsFilePath ?? DefaultSettingsFilePath;
    }

    public string SettingsFilePath { get; }

    /// <summary>
    /// A missing or unreadable file gives the defaults rather than an exception. Path settings come
    /// back absolute, relative ones resolved against the app's folder; LogPath is left as stored.
    /// </summary>
    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            AppSettings settings;
            try
            {
                await using var stream = File.OpenRead(SettingsFilePath);
                settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions, cancellationToken) ?? new AppSettings();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                settings = new AppSettings();
            }

            MapPaths(settings, path => LauncherPathHelper.ResolvePath(path, AppContext.BaseDirectory));
            return settings;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The path settings of the instance passed in are trimmed before it is written.
    /// </summary>
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            MapPaths(settings, LauncherPathHelper.NormalizeForJson);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);

            await using var stream = File.Create(SettingsFilePath);
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static void MapPaths(AppSettings settings, Func<string, string> map)
    {
        settings.DayZAppDataPath = map(settings.DayZAppDataPath);
        settings.DayZInstallPath = map(settings.DayZInstallPath);
        settings.DayZExecutablePath = map(settings.DayZExecutablePath);
        settings.SteamPath = map(settings.SteamPath);
        settings.SteamWorkshopContentPath = map(settings.SteamWorkshopContentPath);
        settings.DayZProfilePath = map(settings.DayZProfilePath);
    }
}
