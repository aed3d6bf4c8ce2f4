/*
 * A mutable filter and paging request for the server catalog, in which every string filter starts
 * empty.
 */
namespace FenriTra.App.Models;

public sealed class ServerCatalogQuery
{
    public string Search { get; set; } = string.Empty;
    public string NameProfile { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string ViewMode { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string Mod { get; set; } = string.Empty;
    /// <summary>
    /// These paging defaults match ServerCatalogPage's: page 1 with 20 items per page.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
