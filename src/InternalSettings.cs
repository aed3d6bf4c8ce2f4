namespace FenriTra.App;

/// <summary>
/// Build-time settings that have no user-facing visibility requirement.
/// </summary>
internal static class InternalSettings
{
    public const string MonitorApiBaseUrl = "https://api.monitor.example";
    public const int MonitorApiPageSize = 50;
}
