/*
 * Holds the launcher's user preferences as one mutable object shaped for System.Text.Json. String
 * paths and text start empty rather than null. A few switches and numbers start at values other
 * than their type's default: NoSplash, the version check, workshop unsubscribe and auto-update
 * start true, and the scale and thread counts start at 90 and 10.
 */
using System.Text.Json.Serialization;

namespace FenriTra.App.Models;

public sealed class AppSettings
{
    public string DayZAppDataPath { get; set; } = string.Empty;
    public string DayZInstallPath { get; set; } = string.Empty;
    public string DayZExecutablePath { get; set; } = string.Empty;
    public string SteamPath { get; set; } = string.Empty;
    public string SteamWorkshopContentPath { get; set; } = string.Empty;
    public string DayZProfilePath { get; set; } = string.Empty;
    public bool SkipBattlEye { get; set; }
    public bool NoSplash { get; set; } = true;
    public bool NoPause { get; set; }
    public bool WindowMode { get; set; }
    public bool ScriptDebug { get; set; }
    public bool NoBenchmark { get; set; }

    /// <summary>
    /// When this list is null, the serializer leaves the property out of the written JSON.
    /// FavoriteServerIds below starts as an empty list, so it is not null unless something sets it
    /// to null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<LauncherServer>? FavoriteServers { get; set; }
    public List<string> FavoriteServerIds { get; set; } = new();
    public string LastSelectedServerId { get; set; } = string.Empty;

    /// <summary>
    /// The same rule applies here: a null snapshot is omitted on write, while LastConnectedServerId
    /// beside it still holds an empty or set ID.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LauncherServer? LastConnectedServer { get; set; }
    public string LastConnectedServerId { get; set; } = string.Empty;
    public string AdditionalParameters { get; set; } = string.Empty;
    public string AdditionalMods { get; set; } = string.Empty;
    public string IngameName { get; set; } = string.Empty;
    /// <summary>
    /// Because System.Text.Json keeps initializer values for members missing from the input,
    /// settings JSON without these two properties leaves them at 90 and 10.
    /// </summary>
    public int UiScalePercent { get; set; } = 90;
    public int QueryThreads { get; set; } = 10;
    public bool RunAsAdmin { get; set; }
    public bool DiscordPresence { get; set; }
    public bool EnableDebugLogging { get; set; }
    public bool EnableSteamWorkshopFreshnessCheck { get; set; }
    public bool EnableDayZVersionCheckBeforeLaunch { get; set; } = true;
    public bool UnsubscribeWorkshopOnModDelete { get; set; } = true;
    public bool EnableLauncherAutoUpdate { get; set; } = true;
    public string LauncherUpdateChannel { get; set; } = "stable";
    public string LogPath { get; set; } = "Logs";
}
