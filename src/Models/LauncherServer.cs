/*
 * A mutable description of one server that gathers catalog fields, connection ports, queried live
 * figures, required mods and profile links in one object. Strings and lists start empty rather
 * than null, so callers can read them without null checks unless something assigns null.
 */
namespace FenriTra.App.Models;

public sealed class LauncherServer
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    public int Port { get; set; }
    public int QueryPort { get; set; }
    public string MapName { get; set; } = string.Empty;
    public string BannerImage { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// These counts are nullable, so a missing value stays apart from zero players, and each count
    /// can be null on its own.
    /// </summary>
    public int? CurrentPlayers { get; set; }
    public int? MaxPlayers { get; set; }
    /// <summary>
    /// These are two separate ping slots, each nullable, so one can be set while the other stays
    /// null.
    /// </summary>
    public long? ApiPingMilliseconds { get; set; }
    public long? ClientPingMilliseconds { get; set; }
    public bool IsPasswordProtected { get; set; }
    public int RConPort { get; set; }
    public bool UseQueryOnlyModDiscovery { get; set; }
    /// <summary>
    /// Null here is distinct from a reported count of 0.
    /// </summary>
    public int? ReportedModCount { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<RequiredMod> RequiredMods { get; set; } = new();
    public string CountryCode { get; set; } = string.Empty;
    public string ModManifestSource { get; set; } = string.Empty;
    public bool IsPromoted { get; set; }
    public string ApiManifestTruthLevel { get; set; } = string.Empty;
    public string ApiManifestSource { get; set; } = string.Empty;
    public long? ApiManifestRevision { get; set; }
    public DateTimeOffset? ApiManifestGeneratedAtUtc { get; set; }
    public bool IsCachedFavoriteSnapshot { get; set; }
    /// <summary>
    /// These are tri-state flags: null stays distinct from false, leaving room for a value that was
    /// never set.
    /// </summary>
    public bool? IsServerProfileClaimed { get; set; }
    public bool? IsServerProfileVerified { get; set; }
    public string ProfileLogoUrl { get; set; } = string.Empty;
    public string ProfileDescriptionShort { get; set; } = string.Empty;
    public string ProfileDescriptionLong { get; set; } = string.Empty;
    public string ProfileDiscordUrl { get; set; } = string.Empty;
    public string ProfileYouTubeUrl { get; set; } = string.Empty;
}
