/*
 * An immutable record describing one mod found for a server, with init-only string fields and
 * value-based equality.
 */
namespace FenriTra.App.Models;

public sealed record DiscoveredServerMod
{
    public string WorkshopId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string SourceKey { get; init; } = string.Empty;
    public string SourceValue { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Confidence { get; init; } = string.Empty;
    public bool HasRealWorkshopId => !string.IsNullOrWhiteSpace(WorkshopId) && WorkshopId.All(char.IsDigit);
}
