/*
 * A progress report for validating one mod of a server, at position Current of Total.
 */
namespace FenriTra.App.Models;

public sealed record ModValidationProgress(
    string ServerName,
    string ModName,
    string WorkshopId,
    int Current,
    int Total,
    ModInstallState? State = null);
