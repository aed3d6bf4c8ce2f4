/*
 * The init-only outcome of querying a server directly. It holds success and online flags, optional
 * ping and player figures, descriptive strings, a rules dictionary, the discovered mods and
 * inferred workshop IDs. Each collection defaults to an empty instance, so unset results read as
 * empty.
 */
namespace FenriTra.App.Models;

public sealed class ServerQueryDiscoveryResult
{
    public bool Success { get; init; }
    public bool IsOnline { get; init; }
    /// <summary>
    /// Nullable figures keep a missing measurement apart from zero, so a result can leave
    /// PingMilliseconds null.
    /// </summary>
    public long? PingMilliseconds { get; init; }
    public int? PlayerCount { get; init; }
    public int? MaxPlayers { get; init; }
    public bool IsPasswordProtected { get; init; }
    public string ServerName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string MapName { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string> Rules { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<DiscoveredServerMod> DiscoveredMods { get; init; } = Array.Empty<DiscoveredServerMod>();
    public IReadOnlyList<string> InferredWorkshopIds { get; init; } = Array.Empty<string>();
    public int? InferredModCount { get; init; }
    public string Message { get; init; } = string.Empty;
}
