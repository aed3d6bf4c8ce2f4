/*
 * Decides whether a server fits a profile filter by searching one space-joined string built from
 * its category, name and tags for keywords. The official profile also accepts names shaped like a
 * numbered region listing. A blank or unrecognised profile matches every server.
 */
using System.Linq;
using System.Text.RegularExpressions;
using FenriTra.App.Models;

namespace FenriTra.App.Infrastructure;

internal static class ServerProfileMatcher
{
    /// <summary>
    /// Matches names such as "1234 | EUROPE - DE" or "123 | US - NY | extra": three to five digits,
    /// a bar, a region word, a dash and a two- or three-letter code, with trailing text allowed
    /// only after another bar; case is ignored.
    /// </summary>
    private static readonly Regex OfficialServerNamePattern = new(
        @"^\d{3,5}\s*\|\s*(EUROPE|US|ASIA|AP|AUSTRALIA|OCEANIA|LATAM|SOUTH AMERICA|SA)\s*-\s*[A-Z]{2,3}(?:\s*\|.*)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool MatchesProfile(LauncherServer server, string? profile)
    {
        return MatchesProfile(server.Category, server.Name, server.Tags, profile);
    }

    public static bool MatchesProfile(string? category, string? name, IReadOnlyList<string>? tags, string? profile)
    {
        if (string.IsNullOrWhiteSpace(profile))
        {
            return true;
        }

        var normalizedProfile = profile.Trim().ToLowerInvariant();
        var haystack = BuildHaystack(category, name, tags);
        // These are substring tests, so a tag like "pvpve" counts as both pvp and pve, which alone
        // satisfies the "pvp_pve" profile.
        var hasPvp = haystack.Contains("pvp", StringComparison.OrdinalIgnoreCase);
        var hasPve = haystack.Contains("pve", StringComparison.OrdinalIgnoreCase);
        var hasOfficial = HasOfficialSignal(name, haystack);

        return normalizedProfile switch
        {
            "pvp" => hasPvp,
            "pve" => hasPve,
            "pvp_pve" => hasPvp && hasPve,
            "official" => hasOfficial,
            _ => true
        };
    }

    private static string BuildHaystack(string? category, string? name, IReadOnlyList<string>? tags)
    {
        var joinedTags = tags is { Count: > 0 }
            ? string.Join(' ', tags)
            : string.Empty;

        return $"{category} {name} {joinedTags}";
    }

    private static bool HasOfficialSignal(string? name, string haystack)
    {
        if (haystack.Contains("official", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var normalizedName = name?.Trim() ?? string.Empty;
        return normalizedName.Length > 0 && OfficialServerNamePattern.IsMatch(normalizedName);
    }
}
