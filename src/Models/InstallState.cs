/*
 * Local install lifecycle of a workshop item, including removal deferred until game exit.
 */
namespace FenriTra.App.Models;

public enum InstallState
{
    Unknown = 0,
    NotInstalled = 1,
    DownloadPending = 2,
    Downloading = 3,
    Installed = 4,
    NeedsUpdate = 5,
    PendingRemovalAfterGameExit = 6
}
