/*
 * A mutable entry for one mod a server needs, holding its identity, version markers, an optional
 * flag and a load order.
 */
namespace FenriTra.App.Models;

public sealed class RequiredMod
{
    public string WorkshopId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FolderName { get; set; } = string.Empty;
    public string VersionTag { get; set; } = string.Empty;
    public bool Optional { get; set; }
    /// <summary>
    /// LoadOrder defaults to 0 and Optional to false, so an entry with neither set reads as a
    /// mandatory mod at position 0.
    /// </summary>
    public int LoadOrder { get; set; }
    /// <summary>
    /// The update time and revision are nullable, so an absent value stays apart from 0.
    /// </summary>
    public DateTimeOffset? UpdatedAtUtc { get; set; }
    public long? Revision { get; set; }
    public string SteamManifestId { get; set; } = string.Empty;
    public string TruthLevel { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}
