namespace FenriTra.App.Models;

/// <summary>
/// NormalizeStage and GetStageLabel map these values to and from text.
/// </summary>
public enum WorkshopDownloadStage
{
    Queued = 0,
    Downloading = 1,
    Validating = 2,
    Downloaded = 3,
    Failed = 4,
    OpenSteam = 5,
    SteamClient = 6,
    Skipped = 7,
    Preparing = 8
}
