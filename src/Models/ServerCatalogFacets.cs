/*
 * Four read-only string lists, each starting as an empty array, so a facet left unset reads as
 * empty rather than null.
 */
namespace FenriTra.App.Models;

public sealed class ServerCatalogFacets
{
    public IReadOnlyList<string> Statuses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Maps { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Countries { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Mods { get; init; } = Array.Empty<string>();
}
