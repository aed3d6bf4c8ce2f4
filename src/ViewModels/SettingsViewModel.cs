/*
 * Holds an editable copy of the launcher settings for a settings dialog. The constructor loads it
 * from an AppSettings, and ToSettings turns it back into a new AppSettings. Setters raise change
 * notifications through SetProperty and normalize some values on the way in: UI scale is clamped
 * to 70–100, query threads is kept at 1 or more, the update channel becomes "beta" or "stable",
 * and the notice is trimmed. Changing the install folder re-resolves the executable by probing
 * known file names. Browse commands need a picker from AttachFilePicker, and Save and Cancel only
 * raise CloseRequested.
 */
using System;
using System.Linq;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Stays null until AttachFilePicker runs. Every browse command uses ?. and ??, so when no
    /// picker is attached, or the picker returns null, the current value is kept.
    /// </summary>
    private IFilePickerService? _filePickerService;

    private string _dayZAppDataPath;
    private string _dayZInstallPath;
    private string _dayZExecutablePath;
    private string _steamPath;
    private string _steamWorkshopContentPath;
    private string _dayZProfilePath;
    private bool _noSplash;
    private bool _noBenchmark;
    private bool _noPause;
    private bool _scriptDebug;
    private bool _windowMode;
    private string _additionalParameters;
    private string _additionalMods;
    private string _ingameName;
    private bool _skipBattlEye;
    private bool _runAsAdmin;
    private bool _discordPresence;
    private int _uiScalePercent;
    private int _queryThreads;
    private string _logPath;
    private bool _enableDebugLogging;
    private bool _enableDayZVersionCheckBeforeLaunch;
    private bool _enableSteamWorkshopFreshnessCheck;
    private bool _unsubscribeWorkshopOnModDelete;
    private bool _enableLauncherAutoUpdate;
    private string _launcherUpdateChannel;
    /// <summary>
    /// This is the only field with an initializer. It is neither loaded from AppSettings nor
    /// written back by ToSettings, so its value lives only in this view model.
    /// </summary>
    private string _noticeMessage = string.Empty;

    public SettingsViewModel(AppSettings settings)
    {
        // Fields are assigned directly rather than through the setters, so the setters' side
        // effects do not run here. That is why the scale clamp and the thread fallback are
        // repeated inline below, and why executable resolution is done once at the end.
        _dayZAppDataPath = settings.DayZAppDataPath;
        _dayZInstallPath = settings.DayZInstallPath;
        _dayZExecutablePath = settings.DayZExecutablePath;
        _steamPath = settings.SteamPath;
        _steamWorkshopContentPath = settings.SteamWorkshopContentPath;
        _dayZProfilePath = settings.DayZProfilePath;
        _noSplash = settings.NoSplash;
        _noBenchmark = settings.NoBenchmark;
        _noPause = settings.NoPause;
        _scriptDebug = settings.ScriptDebug;
        _windowMode = settings.WindowMode;
        _additionalParameters = settings.AdditionalParameters;
        _additionalMods = settings.AdditionalMods;
        _ingameName = settings.IngameName;
        _skipBattlEye = settings.SkipBattlEye;
        _runAsAdmin = settings.RunAsAdmin;
        _discordPresence = settings.DiscordPresence;
        // Uses the same range as the UiScalePercent setter: a stored 120 loads as 100, and a
        // stored 50 loads as 70.
        _uiScalePercent = Math.Clamp(settings.UiScalePercent, 70, 100);
        // A stored 0 or negative count loads as 10. This differs from the setter, which raises
        // anything below 1 to 1, so a 0 typed into the dialog becomes 1, not 10.
        _queryThreads = settings.QueryThreads <= 0 ? 10 : settings.QueryThreads;
        _logPath = settings.LogPath;
        _enableDebugLogging = settings.EnableDebugLogging;
        _enableDayZVersionCheckBeforeLaunch = settings.EnableDayZVersionCheckBeforeLaunch;
        _enableSteamWorkshopFreshnessCheck = settings.EnableSteamWorkshopFreshnessCheck;
        _unsubscribeWorkshopOnModDelete = settings.UnsubscribeWorkshopOnModDelete;
        _enableLauncherAutoUpdate = settings.EnableLauncherAutoUpdate;
        // Normalized on load, so a stored " BETA " appears as "beta" and any unrecognized value
        // appears as "stable".
        _launcherUpdateChannel = NormalizeLauncherUpdateChannel(settings.LauncherUpdateChannel);

        // Neither command builds or saves settings. A subscriber receives true for Save and false
        // for Cancel, and must call ToSettings itself to get the edited values.
        SaveCommand = new RelayCommand(() => CloseRequested?.Invoke(this, true));
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, false));

        BrowseDayZInstallPathCommand = new RelayCommand(() =>
        {
            // The setter only re-resolves the executable when SetProperty reports a change. The
            // explicit call on the next lines therefore also re-probes when the same folder is
            // returned again.
            var picked = _filePickerService?.PickFolder("Select DayZ install folder", DayZInstallPath) ?? DayZInstallPath;
            DayZInstallPath = picked;
            DayZExecutablePath = ResolveDayZExecutable(picked, DayZExecutablePath);
        });

        // The filter uses the "description|pattern" form. A file chosen here is not checked
        // against the install folder, but a later change of install folder can replace it.
        BrowseDayZExecutablePathCommand = new RelayCommand(() =>
            DayZExecutablePath = _filePickerService?.PickFile("Select DayZ executable", "DayZ executable|DayZ*.exe", DayZExecutablePath) ?? DayZExecutablePath);

        BrowseSteamPathCommand = new RelayCommand(() =>
            SteamPath = _filePickerService?.PickFile("Select Steam executable", "Steam executable|steam.exe", SteamPath) ?? SteamPath);

        BrowseWorkshopPathCommand = new RelayCommand(() =>
            SteamWorkshopContentPath = _filePickerService?.PickFolder("Select Steam workshop content folder", SteamWorkshopContentPath) ?? SteamWorkshopContentPath);

        BrowseProfilePathCommand = new RelayCommand(() =>
            DayZProfilePath = _filePickerService?.PickFolder("Select DayZ profile folder", DayZProfilePath) ?? DayZProfilePath);

        BrowseDayZAppDataPathCommand = new RelayCommand(() =>
            DayZAppDataPath = _filePickerService?.PickFolder("Select DayZ AppData folder", DayZAppDataPath) ?? DayZAppDataPath);

        BrowseLogPathCommand = new RelayCommand(() =>
            LogPath = _filePickerService?.PickFolder("Select log output folder", LogPath) ?? LogPath);

        // Goes through the property after all fields are set, so the binding is notified. If the
        // saved install folder contains one of the known executables, that file replaces the saved
        // executable path; otherwise the saved path is kept.
        DayZExecutablePath = ResolveDayZExecutable(_dayZInstallPath, _dayZExecutablePath);
    }

    /// <summary>
    /// The argument is a nullable bool, but this class only ever raises true (Save) or false
    /// (Cancel).
    /// </summary>
    public event EventHandler<bool?>? CloseRequested;

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseDayZInstallPathCommand { get; }
    public RelayCommand BrowseDayZExecutablePathCommand { get; }
    public RelayCommand BrowseSteamPathCommand { get; }
    public RelayCommand BrowseWorkshopPathCommand { get; }
    public RelayCommand BrowseProfilePathCommand { get; }
    public RelayCommand BrowseDayZAppDataPathCommand { get; }
    public RelayCommand BrowseLogPathCommand { get; }

    public string DayZAppDataPath
    {
        get => _dayZAppDataPath;
        set => SetProperty(ref _dayZAppDataPath, value);
    }

    public string DayZInstallPath
    {
        get => _dayZInstallPath;
        set
        {
            // Resolution runs only when the stored folder actually changed. The current executable
            // path is passed as the fallback, so a missing folder or a folder with no known
            // executable leaves it untouched.
            if (SetProperty(ref _dayZInstallPath, value))
            {
                DayZExecutablePath = ResolveDayZExecutable(value, DayZExecutablePath);
            }
        }
    }

    public string DayZExecutablePath
    {
        get => _dayZExecutablePath;
        set => SetProperty(ref _dayZExecutablePath, value);
    }

    public string SteamPath
    {
        get => _steamPath;
        set => SetProperty(ref _steamPath, value);
    }

    public string SteamWorkshopContentPath
    {
        get => _steamWorkshopContentPath;
        set => SetProperty(ref _steamWorkshopContentPath, value);
    }

    public string DayZProfilePath
    {
        get => _dayZProfilePath;
        set => SetProperty(ref _dayZProfilePath, value);
    }

    public bool NoSplash
    {
        get => _noSplash;
        set => SetProperty(ref _noSplash, value);
    }

    public bool NoBenchmark
    {
        get => _noBenchmark;
        set => SetProperty(ref _noBenchmark, value);
    }

    public bool NoPause
    {
        get => _noPause;
        set => SetProperty(ref _noPause, value);
    }

    public bool ScriptDebug
    {
        get => _scriptDebug;
        set => SetProperty(ref _scriptDebug, value);
    }

    public bool WindowMode
    {
        get => _windowMode;
        set => SetProperty(ref _windowMode, value);
    }

    public string AdditionalParameters
    {
        get => _additionalParameters;
        set => SetProperty(ref _additionalParameters, value);
    }

    public string AdditionalMods
    {
        get => _additionalMods;
        set => SetProperty(ref _additionalMods, value);
    }

    public string IngameName
    {
        get => _ingameName;
        set => SetProperty(ref _ingameName, value);
    }

    public bool SkipBattlEye
    {
        get => _skipBattlEye;
        set => SetProperty(ref _skipBattlEye, value);
    }

    public bool RunAsAdmin
    {
        get => _runAsAdmin;
        set => SetProperty(ref _runAsAdmin, value);
    }

    public bool DiscordPresence
    {
        get => _discordPresence;
        set => SetProperty(ref _discordPresence, value);
    }

    public int UiScalePercent
    {
        get => _uiScalePercent;
        // The value is clamped before it is stored, so binding 150 stores 100 and binding 10
        // stores 70.
        set => SetProperty(ref _uiScalePercent, Math.Clamp(value, 70, 100));
    }

    public int QueryThreads
    {
        get => _queryThreads;
        // There is a lower bound of 1 but no upper bound, so any positive count is accepted as
        // given.
        set => SetProperty(ref _queryThreads, value < 1 ? 1 : value);
    }

    public string LogPath
    {
        get => _logPath;
        set => SetProperty(ref _logPath, value);
    }

    public bool EnableDebugLogging
    {
        get => _enableDebugLogging;
        set => SetProperty(ref _enableDebugLogging, value);
    }

    public bool EnableDayZVersionCheckBeforeLaunch
    {
        get => _enableDayZVersionCheckBeforeLaunch;
        set => SetProperty(ref _enableDayZVersionCheckBeforeLaunch, value);
    }

    public bool EnableSteamWorkshopFreshnessCheck
    {
        get => _enableSteamWorkshopFreshnessCheck;
        set => SetProperty(ref _enableSteamWorkshopFreshnessCheck, value);
    }

    public bool UnsubscribeWorkshopOnModDelete
    {
        get => _unsubscribeWorkshopOnModDelete;
        set => SetProperty(ref _unsubscribeWorkshopOnModDelete, value);
    }

    public bool EnableLauncherAutoUpdate
    {
        get => _enableLauncherAutoUpdate;
        set => SetProperty(ref _enableLauncherAutoUpdate, value);
    }

    public string NoticeMessage
    {
        get => _noticeMessage;
        // Null becomes an empty string, and "  text  " is stored as "text".
        set => SetProperty(ref _noticeMessage, value?.Trim() ?? string.Empty);
    }

    public string LauncherUpdateChannel
    {
        get => _launcherUpdateChannel;
        // Any input is reduced to one of two values, so the getter never returns anything but
        // "beta" or "stable".
        set => SetProperty(ref _launcherUpdateChannel, NormalizeLauncherUpdateChannel(value));
    }

    /// <summary>
    /// Until this is called, browse commands keep the existing values. Calling it again replaces
    /// the picker.
    /// </summary>
    public void AttachFilePicker(IFilePickerService filePickerService)
    {
        _filePickerService = filePickerService;
    }

    /// <summary>
    /// Builds a fresh AppSettings from the current property values on every call. NoticeMessage is
    /// not part of the result. The channel is normalized again here, although its setter already
    /// does that.
    /// </summary>
    public AppSettings ToSettings()
    {
        return new AppSettings
        {
            DayZAppDataPath = DayZAppDataPath,
            DayZInstallPath = DayZInstallPath,
            DayZExecutablePath = DayZExecutablePath,
            SteamPath = SteamPath,
            SteamWorkshopContentPath = SteamWorkshopContentPath,
            DayZProfilePath = DayZProfilePath,
            NoSplash = NoSplash,
            NoBenchmark = NoBenchmark,
            NoPause = NoPause,
            ScriptDebug = ScriptDebug,
            WindowMode = WindowMode,
            AdditionalParameters = AdditionalParameters,
            AdditionalMods = AdditionalMods,
            IngameName = IngameName,
            SkipBattlEye = SkipBattlEye,
            RunAsAdmin = RunAsAdmin,
            DiscordPresence = DiscordPresence,
            UiScalePercent = UiScalePercent,
            QueryThreads = QueryThreads,
            LogPath = LogPath,
            EnableDebugLogging = EnableDebugLogging,
            EnableDayZVersionCheckBeforeLaunch = EnableDayZVersionCheckBeforeLaunch,
            EnableSteamWorkshopFreshnessCheck = EnableSteamWorkshopFreshnessCheck,
            UnsubscribeWorkshopOnModDelete = UnsubscribeWorkshopOnModDelete,
            EnableLauncherAutoUpdate = EnableLauncherAutoUpdate,
            LauncherUpdateChannel = NormalizeLauncherUpdateChannel(LauncherUpdateChannel)
        };
    }

    /// <summary>
    /// The comparison happens after trimming and lowercasing, so " Beta " gives "beta". Null,
    /// empty, "stable" or any other text gives "stable".
    /// </summary>
    private static string NormalizeLauncherUpdateChannel(string? value)
    {
        return value?.Trim().ToLowerInvariant() == "beta"
            ? "beta"
            : "stable";
    }

    /// <summary>
    /// Probes DayZ_x64.exe, then DayZ_BE.exe, then DayZ.exe, and the first that exists wins. For
    /// example, a folder holding only DayZ_BE.exe and DayZ.exe yields DayZ_BE.exe. A blank or
    /// missing folder, or one with no match, returns fallbackPath, and a null fallback becomes an
    /// empty string.
    /// </summary>
    private static string ResolveDayZExecutable(string installPath, string fallbackPath)
    {
        if (!string.IsNullOrWhiteSpace(installPath) && System.IO.Directory.Exists(installPath))
        {
            var candidate = new[]
                {
                    System.IO.Path.Combine(installPath, "DayZ_x64.exe"),
                    System.IO.Path.Combine(installPath, "DayZ_BE.exe"),
                    System.IO.Path.Combine(installPath, "DayZ.exe")
                }
                .FirstOrDefault(System.IO.File.Exists);

            // FirstOrDefault yields null when none of the three files exist, which sends control
            // to the fallback below.
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }
        }

        return fallbackPath ?? string.Empty;
    }
}
