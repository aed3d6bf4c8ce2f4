/*
 * Presents one required mod, layering a temporary status overlay over its last validation result.
 * ApplyValidation stores the lasting install, subscription and state values and removes any
 * overlay. SetDownloadProgress and SetTransientStatus place a label, brush, progress values and
 * start/stop flags on top, and ClearTransientStatus removes them. EffectiveStatusLabel,
 * StatusBrush, CanStartDownload and CanStopDownload read both layers, which is why each of these
 * methods re-announces them. Display title, initials and accent colour are derived from the
 * model's name, folder name and workshop id.
 */
using System.Runtime.CompilerServices;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using InstallState = FenriTra.App.Models.InstallState;
using SubscriptionState = FenriTra.App.Models.SubscriptionState;

namespace FenriTra.App.ViewModels;

public sealed class ModItemViewModel : ViewModelBase
{
    private readonly string _workshopUrl;
    private ModInstallState _state;
    private SubscriptionState _subscriptionState;
    private InstallState _installState;
    private string? _resolvedPath;
    /// <summary>
    /// Overlay label and brush; both are null when no temporary status is shown, which
    /// ClearTransientStatus checks before doing any work.
    /// </summary>
    private string? _transientStatusLabel;
    private string? _transientStatusBrush;
    private double _downloadProgressPercent;
    private string _previewImageSource = string.Empty;
    private bool _hasDownloadProgress;
    private bool _isDownloadProgressIndeterminate;
    /// <summary>
    /// Set only by the overlay methods and reset to false by ClearTransientStatus; they gate
    /// CanStartDownload and CanStopDownload.
    /// </summary>
    private bool _isDownloadStartBlocked;
    private bool _canStopDownload;
    private string _details = "Not validated yet.";
    private string _downloadProgressDetails = string.Empty;

    public ModItemViewModel(RequiredMod model, Func<ModItemViewModel, Task>? reinstallAsync = null, Func<ModItemViewModel, Task>? openWorkshopAsync = null)
    {
        Model = model;
        // Builds the Steam workshop page address from the id as given, without checking that the
        // id is numeric.
        _workshopUrl = $"https://steamcommunity.com/sharedfiles/filedetails/?id={model.WorkshopId}";
        // Each command can run only when its callback was supplied and the id is numeric;
        // ApplyValidation re-queries this through RaiseCanExecuteChanged.
        ReinstallCommand = new AsyncRelayCommand(
            () => reinstallAsync?.Invoke(this) ?? Task.CompletedTask,
            () => reinstallAsync is not null && HasRealWorkshopId);
        OpenWorkshopCommand = new AsyncRelayCommand(
            () => openWorkshopAsync?.Invoke(this) ?? Task.CompletedTask,
            () => openWorkshopAsync is not null && HasRealWorkshopId);
    }

    public RequiredMod Model { get; }

    public string Name => Model.Name;
    public string WorkshopId => Model.WorkshopId;
    /// <summary>
    /// "123456" counts as a real id, while an empty id or one containing letters does not, which
    /// hides the bracketed id and disables downloads and both commands.
    /// </summary>
    public bool HasRealWorkshopId => !string.IsNullOrWhiteSpace(Model.WorkshopId) && Model.WorkshopId.All(char.IsDigit);
    public string DisplayTitle => ResolveDisplayTitle(Model.Name, Model.FolderName, Model.WorkshopId);
    public string WorkshopIdLabel => string.IsNullOrWhiteSpace(Model.WorkshopId) ? string.Empty : Model.WorkshopId.Trim();
    /// <summary>
    /// For example "Trader [123456]"; an id that fails the numeric check shows the title alone.
    /// </summary>
    public string DisplayNameWithId => HasRealWorkshopId ? $"{DisplayTitle} [{WorkshopIdLabel}]" : DisplayTitle;
    public string FolderName => Model.FolderName;
    public bool Optional => Model.Optional;
    public int LoadOrder => Model.LoadOrder;
    public string PreviewImageSource
    {
        get => _previewImageSource;
        set
        {
            // HasPreviewImage is re-announced only when the stored value actually changed.
            if (SetProperty(ref _previewImageSource, value))
            {
                RaisePropertyChanged(nameof(HasPreviewImage));
            }
        }
    }
    public bool HasPreviewImage => !string.IsNullOrWhiteSpace(PreviewImageSource);
    public string PreviewInitials => BuildInitials(DisplayTitle);
    public string PreviewAccentBrush => BuildAccentBrush(WorkshopId);
    public SubscriptionState SubscriptionState
    {
        get => _subscriptionState;
        private set => SetProperty(ref _subscriptionState, value);
    }
    public InstallState InstallState
    {
        get => _installState;
        private set
        {
            // The install state feeds CanStartDownload, so both download flags are re-announced
            // with it.
            if (SetProperty(ref _installState, value))
            {
                RaisePropertyChanged(nameof(CanStartDownload));
                RaisePropertyChanged(nameof(CanStopDownload));
            }
        }
    }
    public AsyncRelayCommand ReinstallCommand { get; }
    public AsyncRelayCommand OpenWorkshopCommand { get; }
    public string WorkshopUrl => _workshopUrl;
    public ModInstallState State
    {
        get => _state;
        set
        {
            if (SetProperty(ref _state, value))
            {
                RaisePropertyChanged(nameof(StatusLabel));
                RaisePropertyChanged(nameof(EffectiveStatusLabel));
                RaisePropertyChanged(nameof(StatusBrush));
                RaisePropertyChanged(nameof(CanStartDownload));
                RaisePropertyChanged(nameof(CanStopDownload));
            }
        }
    }
    public string? ResolvedPath
    {
        get => _resolvedPath;
        set => SetProperty(ref _resolvedPath, value);
    }
    public string Details
    {
        get => _details;
        set => SetProperty(ref _details, value);
    }
    /// <summary>
    /// Needs a numeric id and no overlay block, plus either layer reporting missing or outdated.
    /// State Installed with InstallState NeedsUpdate still allows a start.
    /// </summary>
    public bool CanStartDownload => HasRealWorkshopId
        && !_isDownloadStartBlocked
        && (State is ModInstallState.Missing or ModInstallState.Outdated
            || InstallState is InstallState.NotInstalled or InstallState.NeedsUpdate);
    public bool CanStopDownload => HasRealWorkshopId && _canStopDownload;
    /// <summary>
    /// Missing splits on subscription wording; any other value, including the default, reads
    /// "Checking".
    /// </summary>
    public string StatusLabel => State switch
    {
        ModInstallState.Installed => "Ready",
        ModInstallState.Missing => SubscriptionState == SubscriptionState.NotSubscribed ? "Not Subscribed" : "Missing",
        ModInstallState.Outdated => "Needs Update",
        _ => "Checking"
    };

    public string StatusBrush
    {
        get
        {
            // Checks run in order: "Not Subscribed" and any label starting with "Missing" pick
            // their brush first, so an overlay brush cannot override them. Otherwise the overlay
            // brush applies when progress or an overlay label is present and the brush is not
            // blank, and the State mapping is the last fallback.
            var effectiveStatus = string.IsNullOrWhiteSpace(_transientStatusLabel) ? StatusLabel : _transientStatusLabel.Trim();
            if (string.Equals(effectiveStatus, "Not Subscribed", StringComparison.OrdinalIgnoreCase))
            {
                return "#ffb14a";
            }

            if (effectiveStatus.StartsWith("Missing", StringComparison.OrdinalIgnoreCase))
            {
                return SubscriptionState == SubscriptionState.NotSubscribed ? "#ffb14a" : "#ff7a7a";
            }

            if ((ShowDownloadProgress || !string.IsNullOrWhiteSpace(_transientStatusLabel)) && !string.IsNullOrWhiteSpace(_transientStatusBrush))
            {
                return _transientStatusBrush;
            }

            return State switch
            {
                ModInstallState.Installed => "#62d689",
                ModInstallState.Missing => SubscriptionState == SubscriptionState.NotSubscribed ? "#ffb14a" : "#ff7a7a",
                ModInstallState.Outdated => "#ffb14a",
                _ => "#f0c96a"
            };
        }
    }
    /// <summary>
    /// Unlike StatusBrush, the overlay label is returned untrimmed.
    /// </summary>
    public string EffectiveStatusLabel => string.IsNullOrWhiteSpace(_transientStatusLabel) ? StatusLabel : _transientStatusLabel;
    /// <summary>
    /// True when a percent was supplied or progress is indeterminate; a null percent with
    /// isIndeterminate false hides the bar.
    /// </summary>
    public bool ShowDownloadProgress => _hasDownloadProgress || _isDownloadProgressIndeterminate;
    public double DownloadProgressPercent => _downloadProgressPercent;
    public bool IsDownloadProgressIndeterminate => _isDownloadProgressIndeterminate;
    /// <summary>
    /// Empty while indeterminate; 0.4 shows "&lt;1%", 37 shows "37%", 42.5 shows "42.5%".
    /// </summary>
    public string DownloadProgressText => _isDownloadProgressIndeterminate
        ? string.Empty
        : _downloadProgressPercent > 0d && _downloadProgressPercent < 1d
            ? "<1%"
            : $"{_downloadProgressPercent:0.#}%";
    public string DownloadProgressDetails => _downloadProgressDetails;

    public void ApplyValidation(ModValidationResult result)
    {
        // The overlay is cleared first so the newly validated state is not hidden behind an old
        // download label.
        ClearTransientStatus();

        State = result.State;
        SubscriptionState = result.SubscriptionState;
        InstallState = result.InstallState;
        ResolvedPath = result.ResolvedPath;
        Details = result.Details;
        // The State setter already raises these when the state changes. Raising them again covers
        // a subscription-only change, which alters the "Missing" wording and its colour.
        RaisePropertyChanged(nameof(StatusLabel));
        RaisePropertyChanged(nameof(EffectiveStatusLabel));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(CanStartDownload));
        RaisePropertyChanged(nameof(CanStopDownload));
        ReinstallCommand.RaiseCanExecuteChanged();
        OpenWorkshopCommand.RaiseCanExecuteChanged();
    }

    public void SetDownloadProgress(
        double? percent,
        string statusLabel,
        string brush,
        string? details = null,
        bool isIndeterminate = false,
        bool blockStart = true,
        bool canStop = true)
    {
        // Clamped to 0..100, so 120 becomes 100 and -5 becomes 0; a null percent stores 0 and
        // marks no numeric progress.
        var clampedPercent = percent is null ? 0d : Math.Clamp(percent.Value, 0d, 100d);
        _hasDownloadProgress = percent is not null;
        _downloadProgressPercent = clampedPercent;
        _isDownloadProgressIndeterminate = isIndeterminate;
        // The defaults block new starts and allow stopping, matching a download in progress.
        _isDownloadStartBlocked = blockStart;
        _canStopDownload = canStop;
        _downloadProgressDetails = details ?? string.Empty;
        _transientStatusLabel = statusLabel;
        _transientStatusBrush = brush;
        RaisePropertyChanged(nameof(EffectiveStatusLabel));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(CanStartDownload));
        RaisePropertyChanged(nameof(CanStopDownload));
        RaisePropertyChanged(nameof(ShowDownloadProgress));
        RaisePropertyChanged(nameof(DownloadProgressPercent));
        RaisePropertyChanged(nameof(IsDownloadProgressIndeterminate));
        RaisePropertyChanged(nameof(DownloadProgressText));
        RaisePropertyChanged(nameof(DownloadProgressDetails));
    }

    public void SetTransientStatus(string label, string brush, string? details = null, bool blockStart = false, bool canStop = false)
    {
        // Unlike SetDownloadProgress, this drops any progress bar; Details is replaced only when
        // non-blank details are given, otherwise the existing text stays.
        _hasDownloadProgress = false;
        _downloadProgressPercent = 0d;
        _isDownloadProgressIndeterminate = false;
        _isDownloadStartBlocked = blockStart;
        _canStopDownload = canStop;
        _downloadProgressDetails = string.Empty;
        _transientStatusLabel = label;
        _transientStatusBrush = brush;
        if (!string.IsNullOrWhiteSpace(details))
        {
            Details = details;
        }
        RaisePropertyChanged(nameof(EffectiveStatusLabel));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(CanStartDownload));
        RaisePropertyChanged(nameof(CanStopDownload));
        RaisePropertyChanged(nameof(ShowDownloadProgress));
        RaisePropertyChanged(nameof(DownloadProgressPercent));
        RaisePropertyChanged(nameof(IsDownloadProgressIndeterminate));
        RaisePropertyChanged(nameof(DownloadProgressText));
        RaisePropertyChanged(nameof(DownloadProgressDetails));
    }

    public void ClearTransientStatus()
    {
        // Returns early when there is no overlay, so the unconditional call from ApplyValidation
        // raises no extra notifications.
        if (_transientStatusLabel is null && _transientStatusBrush is null && !_hasDownloadProgress && !_isDownloadProgressIndeterminate && string.IsNullOrWhiteSpace(_downloadProgressDetails))
        {
            return;
        }

        _hasDownloadProgress = false;
        _downloadProgressPercent = 0d;
        _isDownloadProgressIndeterminate = false;
        _isDownloadStartBlocked = false;
        _canStopDownload = false;
        _downloadProgressDetails = string.Empty;
        _transientStatusLabel = null;
        _transientStatusBrush = null;
        RaisePropertyChanged(nameof(EffectiveStatusLabel));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(CanStartDownload));
        RaisePropertyChanged(nameof(CanStopDownload));
        RaisePropertyChanged(nameof(ShowDownloadProgress));
        RaisePropertyChanged(nameof(DownloadProgressPercent));
        RaisePropertyChanged(nameof(IsDownloadProgressIndeterminate));
        RaisePropertyChanged(nameof(DownloadProgressText));
        RaisePropertyChanged(nameof(DownloadProgressDetails));
    }

    private static string ResolveDisplayTitle(string? name, string? folderName, string workshopId)
    {
        var trimmedWorkshopId = workshopId?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name.Trim(), trimmedWorkshopId, StringComparison.OrdinalIgnoreCase))
        {
            return name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(folderName)
            && !string.Equals(folderName.Trim(), trimmedWorkshopId, StringComparison.OrdinalIgnoreCase)
            && !IsGenericFolderName(folderName))
        {
            return folderName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            return name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(folderName))
        {
            return folderName.Trim();
        }

        return trimmedWorkshopId;
    }

    /// <summary>
    /// These names are skipped only at the second step of ResolveDisplayTitle and can still be
    /// returned by its folder-name fallback.
    /// </summary>
    private static bool IsGenericFolderName(string? value)
        => value?.Trim() switch
        {
            null or { Length: 0 } => false,
            var trimmed when trimmed.Equals("addons", StringComparison.OrdinalIgnoreCase) => true,
            var trimmed when trimmed.Equals("keys", StringComparison.OrdinalIgnoreCase) => true,
            var trimmed when trimmed.Equals("meta", StringComparison.OrdinalIgnoreCase) => true,
            _ => false
        };

    /// <summary>
    /// Takes the first letter of up to two parts split on space, hyphen or underscore, so
    /// "Community Online Tools" gives "CO"; a blank name or one made only of separators gives
    /// "MOD".
    /// </summary>
    private static string BuildInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "MOD";
        }

        var initials = name.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => char.ToUpperInvariant(part[0]))
            .ToArray();
        return initials.Length > 0 ? new string(initials) : "MOD";
    }

    private static string BuildAccentBrush(string workshopId)
    {
        if (string.IsNullOrWhiteSpace(workshopId))
        {
            // Fallback colour for a blank id.
            return "#465";
        }

        // A deterministic hash, so the same id always gets the same palette entry. For id "1":
        // 17*31+49 = 576 and 576 % 6 = 0, which selects "#456B87".
        var hash = 17;
        foreach (var ch in workshopId)
        {
            hash = unchecked((hash * 31) + ch);
        }

        string[] palette = ["#456B87", "#6B5A45", "#4C6B45", "#6B4545", "#5B4D78", "#466864"];
        return palette[Math.Abs(hash) % palette.Length];
    }

}
