/*
 * Every member is nullable, so a manifest can carry any subset of server fields. Where
 * LauncherServer starts its equivalents as empty strings, zeros or empty lists, null here keeps an
 * unset value apart from an empty one.
 */
namespace FenriTra.App.Models;

public sealed class ServerModManifest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? BannerImage { get; set; }
    public string? IP { get; set; }
    public int? Port { get; set; }
    public int? QueryPort { get; set; }
    public int? RConPort { get; set; }
    public List<string>? Tags { get; set; }
    public List<RequiredMod>? RequiredMods { get; set; }
}
