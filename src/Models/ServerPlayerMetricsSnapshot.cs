/*
 * Player-count history for one server. A snapshot names its range and bucket size, which default
 * to "24h" and "hour", and has an optional Since/Until window, one summary and a list of
 * per-bucket points. Summary and Series start as new empty instances, so neither is null unless it
 * is assigned null.
 */
namespace FenriTra.App.Models;

public sealed class ServerPlayerMetricsSnapshot
{
    public string ServerId { get; set; } = string.Empty;
    public string Range { get; set; } = "24h";
    public string Bucket { get; set; } = "hour";
    public DateTimeOffset? Since { get; set; }
    public DateTimeOffset? Until { get; set; }
    public ServerPlayerMetricsSummary Summary { get; set; } = new();
    public List<ServerPlayerMetricsPoint> Series { get; set; } = new();
}

/// <summary>
/// Aggregate figures: the player values are doubles so averages can be fractional, and the peak and
/// latest values each have a nullable bucket time beside them.
/// </summary>
public sealed class ServerPlayerMetricsSummary
{
    public int BucketCount { get; set; }
    public int SampleCount { get; set; }
    public int PlayerSampleCount { get; set; }
    public int OnlineSampleCount { get; set; }
    public double AvgPlayers { get; set; }
    public double PeakPlayers { get; set; }
    public DateTimeOffset? PeakBucketAt { get; set; }
    public double LatestPlayers { get; set; }
    public DateTimeOffset? LatestBucketAt { get; set; }
}

/// <summary>
/// One bucket, with sample counts split into all, player and online samples, average, min, max and
/// last player figures, and the time of the last capture.
/// </summary>
public sealed class ServerPlayerMetricsPoint
{
    public DateTimeOffset? BucketStart { get; set; }
    public int SampleCount { get; set; }
    public int PlayerSampleCount { get; set; }
    public int OnlineSampleCount { get; set; }
    public double AvgPlayers { get; set; }
    public double MinPlayers { get; set; }
    public double MaxPlayers { get; set; }
    public double LastPlayers { get; set; }
    public DateTimeOffset? LastCapturedAt { get; set; }
}
