/*
 * Queries the Steam Web API for workshop item details and reduces each successful entry to an id,
 * a content manifest id and a last-update time. GetDetailsAsync cleans the requested ids, posts
 * them all in one form-encoded request through a single shared HttpClient, and walks the JSON
 * reply, skipping entries that failed or have no id. The private helpers read properties
 * tolerantly, accepting numbers or numeric strings and returning empty or null rather than
 * throwing when a value is absent or malformed.
 */
using System.Net.Http;
using System.Text.Json;

namespace FenriTra.App.Services;

public static class SteamPublishedFileService
{
    private const string Endpoint = "https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/";
    /// <summary>
    /// One client for the whole process is reused across calls; its handler comes from
    /// NetworkHttpClientFactory, and requests time out after 15 seconds.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateClient();

    private static HttpClient CreateClient()
    {
        return new HttpClient(NetworkHttpClientFactory.CreateHandler())
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public static async Task<IReadOnlyDictionary<string, SteamPublishedFileDetail>> GetDetailsAsync(
        IReadOnlyCollection<string> workshopIds,
        CancellationToken cancellationToken = default)
    {
        // Only all-digit ids pass and duplicates are removed, so "123", "123" and "abc" become a
        // single request for 123.
        var ids = workshopIds
            .Where(id => !string.IsNullOrWhiteSpace(id) && id.All(char.IsDigit))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var result = new Dictionary<string, SteamPublishedFileDetail>(StringComparer.OrdinalIgnoreCase);
        // With nothing valid to ask for, no HTTP request is made and the empty map is returned.
        if (ids.Count == 0)
        {
            return result;
        }

        // The endpoint expects a count followed by indexed fields, for example itemcount=2,
        // publishedfileids[0] and publishedfileids[1].
        var form = new List<KeyValuePair<string, string>>(ids.Count + 1)
        {
            new("itemcount", ids.Count.ToString())
        };
        for (var index = 0; index < ids.Count; index++)
        {
            form.Add(new KeyValuePair<string, string>($"publishedfileids[{index}]", ids[index]));
        }

        using var content = new FormUrlEncodedContent(form);
        using var response = await HttpClient.PostAsync(Endpoint, content, cancellationToken);
        // A non-success status throws HttpRequestException to the caller instead of returning a
        // partial result.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // A reply without the expected response.publishedfiledetails array gives an empty result
        // rather than an error.
        if (!document.RootElement.TryGetProperty("response", out var responseElement)
            || !responseElement.TryGetProperty("publishedfiledetails", out var detailsElement)
            || detailsElement.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var detailElement in detailsElement.EnumerateArray())
        {
            // Only entries whose result code is 1 are kept; any other code, or none, skips the
            // entry.
            if (!TryGetInt(detailElement, "result", out var resultCode) || resultCode != 1)
            {
                continue;
            }

            var workshopId = GetString(detailElement, "publishedfileid");
            if (string.IsNullOrWhiteSpace(workshopId))
            {
                continue;
            }

            var manifestId = GetString(detailElement, "hcontent_file");
            var timeUpdated = TryGetUnixSeconds(detailElement, "time_updated");
            // Entries are keyed by the id the API returns, and a repeated id overwrites the
            // earlier entry.
            result[workshopId] = new SteamPublishedFileDetail(workshopId, manifestId, timeUpdated);
        }

        return result;
    }

    private static string GetString(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    private static bool TryGetInt(JsonElement element, string property, out int value)
    {
        value = 0;
        if (!element.TryGetProperty(property, out var raw))
        {
            return false;
        }

        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out value))
        {
            return true;
        }

        // Also accepts a numeric string such as "1" in place of a JSON number.
        return raw.ValueKind == JsonValueKind.String && int.TryParse(raw.GetString(), out value);
    }

    private static DateTimeOffset? TryGetUnixSeconds(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var raw))
        {
            return null;
        }

        long seconds;
        // The empty branch only captures seconds from a JSON number; otherwise a numeric string is
        // tried, and anything else returns null.
        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetInt64(out seconds))
        {
        }
        else if (raw.ValueKind != JsonValueKind.String || !long.TryParse(raw.GetString(), out seconds))
        {
            return null;
        }

        // Zero or negative timestamps are treated as absent.
        if (seconds <= 0)
        {
            return null;
        }

        // Seconds beyond the range DateTimeOffset supports throw here and are reported as null.
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}

public sealed record SteamPublishedFileDetail(
    string WorkshopId,
    string ManifestId,
    DateTimeOffset? TimeUpdatedUtc)
{
    /// <summary>
    /// True when at least one of the manifest id or the update time came back.
    /// </summary>
    public bool HasMetadata => !string.IsNullOrWhiteSpace(ManifestId) || TimeUpdatedUtc is not null;
}
