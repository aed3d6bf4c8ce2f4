/*
 * Presents one locally installed workshop mod: it holds init-only metadata (id, name, folder,
 * size, required flag) and derives display text, badge colours, initials, an accent colour and a
 * readable size from it. The three optional async callbacks become commands, and each command is
 * enabled only when its callback was supplied and the current operation state allows it. Callers
 * drive a per-item operation through SetOperationProgress (busy, with a percent or an
 * indeterminate bar), SetOperationStatus (a result label, optionally still busy) and
 * ClearOperationState (back to the default badge and actions). Each of these overwrites the
 * transient label, brush and progress fields, then raises change notifications for every derived
 * property.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FenriTra.App.Infrastructure;

namespace FenriTra.App.ViewModels;

public sealed class LocalWorkshopModViewModel : ViewModelBase
{
    /// <summary>
    /// These record whether a callback was passed, and SetActionAvailability ANDs every request
    /// with them, so an action without a callback can never become enabled.
    /// </summary>
    private readonly bool _hasOpenWorkshopAction;
    private readonly bool _hasRepairAction;
    private readonly bool _hasDeleteAction;

    public string WorkshopId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FolderPath { get; init; } = string.Empty;
    public string FolderName { get; init; } = string.Empty;
    public LocalWorkshopModViewModel(
        Func<LocalWorkshopModViewModel, Task>? openWorkshopAsync = null,
        Func<LocalWorkshopModViewModel, Task>? repairAsync = null,
        Func<LocalWorkshopModViewModel, Task>? deleteAsync = null)
    {
        _hasOpenWorkshopAction = openWorkshopAsync is not null;
        _hasRepairAction = repairAsync is not null;
        _hasDeleteAction = deleteAsync is not null;
        // Initial availability equals callback presence, which matches what
        // ResetActionAvailability later restores.
        _canOpenWorkshopAction = _hasOpenWorkshopAction;
        _canRepairAction = _hasRepairAction;
        _canDeleteAction = _hasDeleteAction;
        // Executing invokes the callback with this item, or completes at once when none was given.
        // Can-execute reads the CanX property, so any change to it must be followed by
        // RaiseCanExecuteChanged for the UI to notice.
        OpenWorkshopCommand = new AsyncRelayCommand(
            () => openWorkshopAsync?.Invoke(this) ?? Task.CompletedTask,
            () => CanOpenWorkshopAction);
        RepairCommand = new AsyncRelayCommand(
            () => repairAsync?.Invoke(this) ?? Task.CompletedTask,
            () => CanRepairAction);
        DeleteCommand = new AsyncRelayCommand(
            () => deleteAsync?.Invoke(this) ?? Task.CompletedTask,
            () => CanDeleteAction);
    }

    public long SizeBytes { get; init; }
    public bool IsRequiredForSelectedServer { get; init; }
    public AsyncRelayCommand OpenWorkshopCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    /// <summary>
    /// Current availability. After construction these are written only through
    /// SetActionAvailability.
    /// </summary>
    private bool _canOpenWorkshopAction;
    private bool _canRepairAction;
    private bool _canDeleteAction;
    /// <summary>
    /// A null or whitespace transient label or brush means EffectiveStatusLabel and StatusBrush
    /// fall back to the Required/Local defaults.
    /// </summary>
    private string? _transientStatusLabel;
    private string? _transientStatusBrush;
    private double _operationProgressPercent;
    private bool _hasOperationProgress;
    private bool _isOperationProgressIndeterminate;
    private bool _isOperationInProgress;
    private string _previewImageSource = string.Empty;
    private string _operationProgressDetails = string.Empty;

    public string PreviewImageSource
    {
        get => _previewImageSource;
        set
        {
            // SetProperty reports true only on a real change, and HasPreviewImage is derived from
            // this value, so it is re-announced here.
            if (SetProperty(ref _previewImageSource, value))
            {
                RaisePropertyChanged(nameof(HasPreviewImage));
            }
        }
    }

    public bool HasPreviewImage => !string.IsNullOrWhiteSpace(PreviewImageSource);
    public string SizeText => FormatBytes(SizeBytes);
    public string RequiredBadgeText => IsRequiredForSelectedServer ? "Required" : "Local";
    public string RequiredBadgeBrush => IsRequiredForSelectedServer ? "#F0C96A" : "#5C6C61";
    /// <summary>
    /// When the folder name is blank, the raw untrimmed workshop id is shown instead.
    /// </summary>
    public string PathLabel => string.IsNullOrWhiteSpace(FolderName)
        ? WorkshopId
        : FolderName;
    public string DisplayTitle => ResolveDisplayTitle(Name, FolderName, WorkshopId);
    public string WorkshopIdLabel => string.IsNullOrWhiteSpace(WorkshopId)
        ? string.Empty
        : WorkshopId.Trim();
    public string FolderHint => WorkshopIdLabel;
    public string PreviewInitials => BuildInitials(DisplayTitle);
    public string PreviewAccentBrush => BuildAccentBrush(WorkshopId);
    /// <summary>
    /// Concatenates WorkshopId as stored, not the trimmed WorkshopIdLabel.
    /// </summary>
    public string WorkshopUrl => "https://steamcommunity.com/sharedfiles/filedetails/?id=" + WorkshopId;

    public bool IsOperationInProgress
    {
        get => _isOperationInProgress;
        // On a change, bindings for the status label and brush and all three commands are told to
        // re-read.
        private set
        {
            if (SetProperty(ref _isOperationInProgress, value))
            {
                RaisePropertyChanged(nameof(EffectiveStatusLabel));
                RaisePropertyChanged(nameof(StatusBrush));
                OpenWorkshopCommand.RaiseCanExecuteChanged();
                RepairCommand.RaiseCanExecuteChanged();
                DeleteCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanOpenWorkshopAction => _canOpenWorkshopAction;
    public bool CanRepairAction => _canRepairAction;
    public bool CanDeleteAction => _canDeleteAction;

    /// <summary>
    /// A non-blank transient label wins. Otherwise the text matches RequiredBadgeText.
    /// </summary>
    public string EffectiveStatusLabel =>
        !string.IsNullOrWhiteSpace(_transientStatusLabel)
            ? _transientStatusLabel
            : IsRequiredForSelectedServer
                ? "Required"
                : "Local";

    public string StatusBrush =>
        string.IsNullOrWhiteSpace(_transientStatusBrush)
            ? (IsRequiredForSelectedServer ? "#F0C96A" : "#5C6C61")
            : _transientStatusBrush;

    /// <summary>
    /// The bar shows when a numeric percent was supplied or the operation is indeterminate.
    /// </summary>
    public bool ShowOperationProgress => _hasOperationProgress || _isOperationProgressIndeterminate;
    public double OperationProgressPercent => _operationProgressPercent;
    public bool IsOperationProgressIndeterminate => _isOperationProgressIndeterminate;
    /// <summary>
    /// Indeterminate shows no text. Otherwise, for example, 0.4 gives "&lt;1%", 0 gives "0%", 42.36
    /// gives "42.4%" (the "0.#" format keeps at most one decimal), and 100 gives "100%".
    /// </summary>
    public string OperationProgressText =>
        _isOperationProgressIndeterminate
            ? string.Empty
            : _operationProgressPercent > 0 && _operationProgressPercent < 1
                ? "<1%"
                : $"{_operationProgressPercent:0.#}%";
    public string OperationProgressDetails => _operationProgressDetails;

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached. For example, 1536 gives "1.5
    /// KB" and 1023 gives "1023 B", printing the raw integer. Negative input never enters the loop
    /// and prints as bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        double length = bytes;
        var index = 0;
        while (length >= 1024d && index < sizes.Length - 1)
        {
            length /= 1024d;
            index++;
        }

        return index == 0 ? $"{bytes} {sizes[index]}" : $"{length:0.##} {sizes[index]}";
    }

    /// <summary>
    /// Always marks the item busy. A null percent stores 0 and hides the determinate bar unless
    /// isIndeterminate is set, and other values are clamped, so 150 becomes 100. With lockActions
    /// true, all three actions are disabled. With false, those that have callbacks stay enabled.
    /// </summary>
    public void SetOperationProgress(
        double? percent,
        string statusLabel,
        string brush,
        string? details = null,
        bool isIndeterminate = false,
        bool lockActions = true)
    {
        var clampedPercent = percent is null ? 0d : Math.Clamp(value: percent.Value, min: 0d, max: 100d);
        IsOperationInProgress = true;
        SetActionAvailability(
            canOpenWorkshop: !lockActions,
            canRepair: !lockActions,
            canDelete: !lockActions);
        // All fields are written before any notification is raised, so bindings re-reading one
        // property see the new values of the others.
        _hasOperationProgress = percent is not null;
        _operationProgressPercent = clampedPercent;
        _isOperationProgressIndeterminate = isIndeterminate;
        _operationProgressDetails = details ?? string.Empty;
        _transientStatusLabel = statusLabel;
        _transientStatusBrush = brush;
        RaisePropertyChanged(nameof(EffectiveStatusLabel));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(ShowOperationProgress));
        RaisePropertyChanged(nameof(OperationProgressPercent));
        RaisePropertyChanged(nameof(IsOperationProgressIndeterminate));
        RaisePropertyChanged(nameof(OperationProgressText));
        RaisePropertyChanged(nameof(OperationProgressDetails));
    }

    /// <summary>
    /// Ends progress display and shows a result label. Actions are enabled only when neither
    /// lockActions nor keepBusy is set, so keepBusy disables them even if lockActions is false.
    /// </summary>
    public void SetOperationStatus(
        string label,
        string brush,
        string? details = null,
        bool keepBusy = false,
        bool lockActions = false)
    {
        IsOperationInProgress = keepBusy;
        var allowActions = !lockActions && !keepBusy;
        SetActionAvailability(
            canOpenWorkshop: allowActions,
            canRepair: allowActions,
            canDelete: allowActions);
        // Progress is zeroed so OperationProgressText reads "0%" and ShowOperationProgress is
        // false.
        _hasOperationProgress = false;
        _operationProgressPercent = 0d;
        _isOperationProgressIndeterminate = false;
        _operationProgressDetails = details ?? string.Empty;
        _transientStatusLabel = label;
        _transientStatusBrush = brush;
        RaisePropertyChanged(nameof(EffectiveStatusLabel));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(ShowOperationProgress));
        RaisePropertyChanged(nameof(OperationProgressPercent));
        RaisePropertyChanged(nameof(IsOperationProgressIndeterminate));
        RaisePropertyChanged(nameof(OperationProgressText));
        RaisePropertyChanged(nameof(OperationProgressDetails));
    }

    /// <summary>
    /// Nulls the transient label and brush so the Required/Local defaults return, and restores
    /// every action whose callback exists.
    /// </summary>
    public void ClearOperationState()
    {
        IsOperationInProgress = false;
        ResetActionAvailability();
        _hasOperationProgress = false;
        _operationProgressPercent = 0d;
        _isOperationProgressIndeterminate = false;
        _operationProgressDetails = string.Empty;
        _transientStatusLabel = null;
        _transientStatusBrush = null;
        RaisePropertyChanged(nameof(EffectiveStatusLabel));
        RaisePropertyChanged(nameof(StatusBrush));
        RaisePropertyChanged(nameof(ShowOperationProgress));
        RaisePropertyChanged(nameof(OperationProgressPercent));
        RaisePropertyChanged(nameof(IsOperationProgressIndeterminate));
        RaisePropertyChanged(nameof(OperationProgressText));
        RaisePropertyChanged(nameof(OperationProgressDetails));
    }

    private void ResetActionAvailability()
    {
        SetActionAvailability(
            canOpenWorkshop: _hasOpenWorkshopAction,
            canRepair: _hasRepairAction,
            canDelete: _hasDeleteAction);
    }

    /// <summary>
    /// Each request is ANDed with callback presence. SetProperty raises PropertyChanged for the
    /// named CanX property, and only the commands whose flag actually changed get
    /// RaiseCanExecuteChanged.
    /// </summary>
    private void SetActionAvailability(bool canOpenWorkshop, bool canRepair, bool canDelete)
    {
        var openWorkshopChanged = SetProperty(ref _canOpenWorkshopAction, _hasOpenWorkshopAction && canOpenWorkshop, nameof(CanOpenWorkshopAction));
        var repairChanged = SetProperty(ref _canRepairAction, _hasRepairAction && canRepair, nameof(CanRepairAction));
        var deleteChanged = SetProperty(ref _canDeleteAction, _hasDeleteAction && canDelete, nameof(CanDeleteAction));

        if (openWorkshopChanged)
        {
            OpenWorkshopCommand.RaiseCanExecuteChanged();
        }

        if (repairChanged)
        {
            RepairCommand.RaiseCanExecuteChanged();
        }

        if (deleteChanged)
        {
            DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Splits on space, underscore, hyphen and plus, then uppercases the first letter of up to two
    /// parts, so "Better_Inventory mod" gives "BI". Blank input gives "MOD". Input made only of
    /// separators, such as "--", yields no parts and falls through to its first three characters
    /// uppercased.
    /// </summary>
    private static string BuildInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "MOD";
        }

        var parts = name
            .Split([' ', '_', '-', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part.Length > 0)
            .Take(2)
            .ToArray();
        if (parts.Length == 0)
        {
            return name.Length < 3
                ? name.ToUpperInvariant()
                : name[..3].ToUpperInvariant();
        }

        return string.Concat(parts.Select(part => char.ToUpperInvariant(part[0])));
    }

    /// <summary>
    /// Precedence: the name unless it equals the id (trimmed, case-insensitive); then the folder
    /// name unless it equals the id or is generic; then the name even if it equals the id; then any
    /// non-blank folder name; then the trimmed id. For example, name "123", folder "addons" and id
    /// "123" fail the first two checks, and "123" is returned by the third.
    /// </summary>
    private static string ResolveDisplayTitle(string name, string folderName, string workshopId)
    {
        var normalizedWorkshopId = workshopId?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(name) &&
            !string.Equals(name.Trim(), normalizedWorkshopId, StringComparison.OrdinalIgnoreCase))
        {
            return name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(folderName) &&
            !string.Equals(folderName.Trim(), normalizedWorkshopId, StringComparison.OrdinalIgnoreCase) &&
            !IsGenericFolderName(folderName))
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

        return normalizedWorkshopId;
    }

    /// <summary>
    /// True only for a trimmed, case-insensitive match to addons, keys or meta.
    /// </summary>
    private static bool IsGenericFolderName(string value)
    {
        return value?.Trim() switch
        {
            null or "" => false,
            var normalized when normalized.Equals("addons", StringComparison.OrdinalIgnoreCase) => true,
            var normalized when normalized.Equals("keys", StringComparison.OrdinalIgnoreCase) => true,
            var normalized when normalized.Equals("meta", StringComparison.OrdinalIgnoreCase) => true,
            _ => false
        };
    }

    /// <summary>
    /// Sums the UTF-16 code units of the id, so the same id always gets the same colour. For
    /// example, "12" sums to 49+50=99, and 99 % 6 = 3 selects "#415E80". A blank id gives seed 0
    /// and the first entry.
    /// </summary>
    private static string BuildAccentBrush(string workshopId)
    {
        string[] palette =
        [
            "#915F1D",
            "#6F7C2E",
            "#3B6B54",
            "#415E80",
            "#6B4A7B",
            "#7B4A4A"
        ];
        var seed = string.IsNullOrWhiteSpace(workshopId)
            ? 0
            : workshopId.Aggregate(0, (current, character) => current + character);
        return palette[Math.Abs(seed) % palette.Length];
    }
}
