/*
 * One page of server results together with the overall item total; the page starts at 1 and the
 * size at 20.
 */
namespace FenriTra.App.Models;

public sealed class ServerCatalogPage
{
    public IReadOnlyList<LauncherServer> Items { get; init; } = Array.Empty<LauncherServer>();
    public long TotalItems { get; init; }
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
}
