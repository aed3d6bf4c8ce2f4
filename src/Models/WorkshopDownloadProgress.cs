/*
 * Carries one progress report for a workshop item download, holding the stage as a display label
 * rather than as the enum. Factory methods build reports from a WorkshopDownloadStage, turning it
 * into a label through GetStageLabel and deriving the indeterminate, completed and failed flags
 * unless the caller supplies them. NormalizeStage maps a label or other free-text stage back to
 * the enum. Snapshot copies a report into a new instance, so later changes to the source don't
 * show through.
 */
namespace FenriTra.App.Models;

public sealed class WorkshopDownloadProgress
{
    public string WorkshopId { get; set; } = string.Empty;
    /// <summary>
    /// This is free text; read it through NormalizedStage, where any unrecognised text, including
    /// empty, counts as Queued.
    /// </summary>
    public string Stage { get; set; } = string.Empty;
    /// <summary>
    /// The factories leave this null unless it is given; only Completed defaults it, to 100.
    /// </summary>
    public double? Percent { get; set; }
    public long? BytesDownloaded { get; set; }
    public long? BytesTotal { get; set; }
    public bool IsIndeterminate { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsFailed { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Trims and lowercases before matching, so " Cancelled " gives Skipped; null, empty and
    /// unknown words all fall through to Queued. Several synonyms share a stage, e.g. "unavailable"
    /// and "failed" both give Failed.
    /// </summary>
    public static WorkshopDownloadStage NormalizeStage(string? stage)
    {
        return stage?.Trim().ToLowerInvariant() switch
        {
            "completed" => WorkshopDownloadStage.Downloaded,
            "downloaded" => WorkshopDownloadStage.Downloaded,
            "failed" => WorkshopDownloadStage.Failed,
            "manual" => WorkshopDownloadStage.OpenSteam,
            "open steam" => WorkshopDownloadStage.OpenSteam,
            "unavailable" => WorkshopDownloadStage.Failed,
            "steam client" => WorkshopDownloadStage.SteamClient,
            "handed off" => WorkshopDownloadStage.SteamClient,
            "handoff" => WorkshopDownloadStage.SteamClient,
            "canceled" => WorkshopDownloadStage.Skipped,
            "cancelled" => WorkshopDownloadStage.Skipped,
            "skipped" => WorkshopDownloadStage.Skipped,
            "validating" => WorkshopDownloadStage.Validating,
            "downloading" => WorkshopDownloadStage.Downloading,
            "preparing" => WorkshopDownloadStage.Preparing,
            _ => WorkshopDownloadStage.Queued
        };
    }

    /// <summary>
    /// Recomputed on each read, so it follows later changes to Stage.
    /// </summary>
    public WorkshopDownloadStage NormalizedStage => NormalizeStage(Stage);

    /// <summary>
    /// The labels must stay accepted by NormalizeStage: "Open Steam", "Steam Client" and
    /// "Downloaded" have cases of their own there, beside "manual" and "completed".
    /// </summary>
    public static string GetStageLabel(WorkshopDownloadStage stage) =>
        stage switch
        {
            WorkshopDownloadStage.Downloaded => "Downloaded",
            WorkshopDownloadStage.Failed => "Failed",
            WorkshopDownloadStage.OpenSteam => "Open Steam",
            WorkshopDownloadStage.SteamClient => "Steam Client",
            WorkshopDownloadStage.Skipped => "Skipped",
            WorkshopDownloadStage.Validating => "Validating",
            WorkshopDownloadStage.Downloading => "Downloading",
            WorkshopDownloadStage.Preparing => "Preparing",
            _ => "Queued"
        };

    /// <summary>
    /// The nullable flags let a caller override derived defaults: Queued and SteamClient stages are
    /// indeterminate, Downloaded is completed, Failed is failed. Example: Create(id, Downloading)
    /// gives IsIndeterminate false, IsCompleted false and IsFailed false.
    /// </summary>
    public static WorkshopDownloadProgress Create(
        string workshopId,
        WorkshopDownloadStage stage,
        string message = "",
        double? percent = null,
        long? bytesDownloaded = null,
        long? bytesTotal = null,
        bool? isIndeterminate = null,
        bool? isCompleted = null,
        bool? isFailed = null)
    {
        return new WorkshopDownloadProgress
        {
            WorkshopId = workshopId,
            Stage = GetStageLabel(stage),
            Percent = percent,
            BytesDownloaded = bytesDownloaded,
            BytesTotal = bytesTotal,
            IsIndeterminate = isIndeterminate ?? (stage is WorkshopDownloadStage.Queued or WorkshopDownloadStage.SteamClient),
            IsCompleted = isCompleted ?? stage == WorkshopDownloadStage.Downloaded,
            IsFailed = isFailed ?? stage == WorkshopDownloadStage.Failed,
            Message = message
        };
    }

    public static WorkshopDownloadProgress Queued(string workshopId, string message, bool isIndeterminate = true) =>
        Create(workshopId, WorkshopDownloadStage.Queued, message, isIndeterminate: isIndeterminate);

    /// <summary>
    /// The bool is passed positionally into Create's isIndeterminate slot, the seventh parameter,
    /// so Downloading reports are determinate unless the caller says otherwise.
    /// </summary>
    public static WorkshopDownloadProgress Downloading(
        string workshopId,
        string message,
        double? percent = null,
        long? bytesDownloaded = null,
        long? bytesTotal = null,
        bool isIndeterminate = false) =>
        Create(workshopId, WorkshopDownloadStage.Downloading, message, percent, bytesDownloaded, bytesTotal, isIndeterminate);

    /// <summary>
    /// Unlike Downloading, this defaults to indeterminate, though it takes the same byte counts.
    /// </summary>
    public static WorkshopDownloadProgress Validating(
        string workshopId,
        string message,
        double? percent = null,
        long? bytesDownloaded = null,
        long? bytesTotal = null,
        bool isIndeterminate = true) =>
        Create(workshopId, WorkshopDownloadStage.Validating, message, percent, bytesDownloaded, bytesTotal, isIndeterminate);

    public static WorkshopDownloadProgress SteamClient(string workshopId, string message, bool isIndeterminate = true) =>
        Create(workshopId, WorkshopDownloadStage.SteamClient, message, isIndeterminate: isIndeterminate);

    /// <summary>
    /// These explicit flags match what Create would derive for the OpenSteam stage.
    /// </summary>
    public static WorkshopDownloadProgress OpenSteam(string workshopId, string message) =>
        Create(workshopId, WorkshopDownloadStage.OpenSteam, message, isIndeterminate: false, isFailed: false);

    public static WorkshopDownloadProgress Skipped(string workshopId, string message) =>
        Create(workshopId, WorkshopDownloadStage.Skipped, message, isIndeterminate: false, isCompleted: false, isFailed: false);

    public static WorkshopDownloadProgress Failed(string workshopId, string message) =>
        Create(workshopId, WorkshopDownloadStage.Failed, message, isIndeterminate: false, isCompleted: false, isFailed: true);

    /// <summary>
    /// Percent defaults to 100, while the byte counts stay null.
    /// </summary>
    public static WorkshopDownloadProgress Completed(string workshopId, string message, double percent = 100) =>
        Create(workshopId, WorkshopDownloadStage.Downloaded, message, percent, isIndeterminate: false, isCompleted: true, isFailed: false);

    /// <summary>
    /// The null guards turn null strings, which the setters still accept at run time, into empty
    /// strings in the copy.
    /// </summary>
    public static WorkshopDownloadProgress Snapshot(WorkshopDownloadProgress source) =>
        new()
        {
            WorkshopId = source.WorkshopId ?? string.Empty,
            Stage = source.Stage ?? string.Empty,
            Percent = source.Percent,
            BytesDownloaded = source.BytesDownloaded,
            BytesTotal = source.BytesTotal,
            IsIndeterminate = source.IsIndeterminate,
            IsCompleted = source.IsCompleted,
            IsFailed = source.IsFailed,
            Message = source.Message ?? string.Empty
        };
}
