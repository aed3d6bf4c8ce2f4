// Stand-in for the launcher's backend, the monitor API at InternalSettings.MonitorApiBaseUrl, which
// can't be had on these machines. It serves the routes ServerCatalogService and ContactService call,
// on the address it is given (--urls http://127.0.0.1:5080), from servers.json beside it: search,
// filters and paging over the servers, facets gathered from them, lookup by id or game endpoint,
// each server's mods, and player metrics bucketed from samples made from each server's daily
// player curve, timed back from now. Contact messages are appended as JSON lines to the file named
// by --contactLog (default contact-messages.jsonl beside it). It ignores the launcher token.
using System.Text.Json;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;

// Loads servers.json once at start-up into an in-memory list, sets each server's ReportedModCount
// from the length of its mod list, and answers every GET route from that list without changing it.
// Player metrics are rebuilt on each request from the current UTC time, so later calls can shift
// the window and the newest bucket. Only the contact route writes, appending under a lock so
// concurrent posts add whole lines.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var servers = JsonSerializer.Deserialize<List<StandInServer>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json")),
    JsonSerializerOptions.Web)!;
foreach (var entry in servers)
{
    entry.Server.ReportedModCount = entry.Mods.Count;
}

var contactLogPath = app.Configuration["contactLog"] ?? Path.Combine(AppContext.BaseDirectory, "contact-messages.jsonl");
var contactLogLock = new object();

app.MapGet("/servers", (string? search, string? profile, string? status, string? viewMode, string? map, string? country, string? mod, int? page, int? pageSize) =>
{
    var matches = servers
        .Where(entry => IsBlankOrIn(search, entry.Server.Name)
            && ServerProfileMatcher.MatchesProfile(entry.Server, profile)
            && IsBlankOrEqual(status, entry.Server.Status)
            && IsBlankOrIn(viewMode, $"{entry.Server.Name} {entry.Server.Category} {string.Join(' ', entry.Server.Tags)}")
            && IsBlankOrEqual(map, entry.Server.MapName)
            && IsBlankOrEqual(country, entry.Server.CountryCode)
            && (string.IsNullOrWhiteSpace(mod) || entry.Mods.Any(item => IsBlankOrEqual(mod, item.Name) || IsBlankOrEqual(mod, item.WorkshopId))))
        .Select(entry => entry.Server)
        .OrderByDescending(server => server.CurrentPlayers ?? -1)
        .ThenBy(server => server.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();
    var pageNumber = Math.Max(1, page ?? 1);
    var size = Math.Clamp(pageSize ?? 20, 1, 100);
    return new ServerCatalogPage
    {
        Items = matches.Skip((pageNumber - 1) * size).Take(size).ToList(),
        TotalItems = matches.Count,
        Page = pageNumber,
        PageSize = size
    };
});

app.MapGet("/servers/facets", () => new ServerCatalogFacets
{
    Statuses = Distinct(servers.Select(entry => entry.Server.Status)),
    Maps = Distinct(servers.Select(entry => entry.Server.MapName)),
    Countries = Distinct(servers.Select(entry => entry.Server.CountryCode)),
    Mods = Distinct(servers.SelectMany(entry => entry.Mods).Select(item => item.Name))
});

app.MapGet("/servers/lookup", (string? ip, int? port) =>
    servers.FirstOrDefault(entry => entry.Server.IP == ip?.Trim() && entry.Server.Port == port) is { } found
        ? Results.Ok(found.Server)
        : Results.NotFound());

app.MapGet("/servers/{id}", (string id) =>
    Find(id) is { } found ? Results.Ok(found.Server) : Results.NotFound());

app.MapGet("/servers/{id}/mods", (string id) =>
    Find(id) is { } found ? Results.Ok(found.Mods) : Results.NotFound());

app.MapGet("/servers/{id}/metrics/players", (string id, string? range, string? bucket) =>
{
    var found = Find(id);
    if (found is null)
    {
        return Results.NotFound();
    }

    TimeSpan? rangeLength = range switch
    {
        "24h" => TimeSpan.FromHours(24),
        "7d" => TimeSpan.FromDays(7),
        "30d" => TimeSpan.FromDays(30),
        "90d" => TimeSpan.FromDays(90),
        _ => null
    };
    if (rangeLength is null || bucket is not ("hour" or "day"))
    {
        return Results.BadRequest(new { message = "range must be 24h, 7d, 30d or 90d, and bucket hour or day." });
    }

    var until = DateTimeOffset.UtcNow;
    var since = until - rangeLength.Value;
    var bucketTicks = (bucket == "hour" ? TimeSpan.FromHours(1) : TimeSpan.FromDays(1)).Ticks;
    var series = Samples(found, until)
        .Where(sample => sample.At > since)
        .GroupBy(sample => new DateTimeOffset(sample.At.UtcTicks - sample.At.UtcTicks % bucketTicks, TimeSpan.Zero))
        .Select(group =>
        {
            var counts = group.Where(sample => sample.Players is not null).Select(sample => (double)sample.Players!.Value).ToList();
            return new ServerPlayerMetricsPoint
            {
                BucketStart = group.Key,
                SampleCount = group.Count(),
                PlayerSampleCount = counts.Count,
                OnlineSampleCount = group.Count(sample => sample.Online),
                AvgPlayers = counts.Count > 0 ? Math.Round(counts.Average(), 2) : 0,
                MinPlayers = counts.DefaultIfEmpty().Min(),
                MaxPlayers = counts.DefaultIfEmpty().Max(),
                LastPlayers = counts.LastOrDefault(),
                LastCapturedAt = group.Last().At
            };
        })
        .ToList();
    var withPlayers = series.Where(point => point.PlayerSampleCount > 0).ToList();
    var playerSampleCount = series.Sum(point => point.PlayerSampleCount);
    var peak = withPlayers.MaxBy(point => point.MaxPlayers);
    return Results.Ok(new ServerPlayerMetricsSnapshot
    {
        ServerId = found.Server.Id,
        Range = range!,
        Bucket = bucket,
        Since = since,
        Until = until,
        Summary = new ServerPlayerMetricsSummary
        {
            BucketCount = series.Count,
            SampleCount = series.Sum(point => point.SampleCount),
            PlayerSampleCount = playerSampleCount,
            OnlineSampleCount = series.Sum(point => point.OnlineSampleCount),
            AvgPlayers = playerSampleCount > 0 ? Math.Round(withPlayers.Sum(point => point.AvgPlayers * point.PlayerSampleCount) / playerSampleCount, 2) : 0,
            PeakPlayers = peak?.MaxPlayers ?? 0,
            PeakBucketAt = peak?.BucketStart,
            LatestPlayers = withPlayers.LastOrDefault()?.LastPlayers ?? 0,
            LatestBucketAt = withPlayers.LastOrDefault()?.BucketStart
        },
        Series = series
    });
});

app.MapPost("/contact", (ContactMessage contact) =>
{
    if (string.IsNullOrWhiteSpace(contact.Message))
    {
        return Results.BadRequest(new { message = "A message is required." });
    }

    var line = JsonSerializer.Serialize(contact with { ReceivedAtUtc = DateTimeOffset.UtcNow }, JsonSerializerOptions.Web);
    lock (contactLogLock)
    {
        File.AppendAllText(contactLogPath, line + Environment.NewLine);
    }

    return Results.Ok(new { message = "Thank you, your message was received." });
});

app.Run();

StandInServer? Find(string id) =>
    servers.FirstOrDefault(entry => string.Equals(entry.Server.Id, id, StringComparison.OrdinalIgnoreCase));

static bool IsBlankOrEqual(string? wanted, string value) =>
    string.IsNullOrWhiteSpace(wanted) || string.Equals(wanted.Trim(), value, StringComparison.OrdinalIgnoreCase);

static bool IsBlankOrIn(string? wanted, string text) =>
    string.IsNullOrWhiteSpace(wanted) || text.Contains(wanted.Trim(), StringComparison.OrdinalIgnoreCase);

static List<string> Distinct(IEnumerable<string> values) =>
    values.Where(value => !string.IsNullOrWhiteSpace(value))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToList();

// One sample every SampleMinutes over the last Days, on slots counted from the epoch so that the
// same instant always gets the same count: the curve's value for that UTC hour plus a small
// variation, and the server's current count for the newest slot. Samples in the last
// OfflineForHours hours are offline and carry no count.
static IEnumerable<PlayerSample> Samples(StandInServer entry, DateTimeOffset now)
{
    var stepTicks = TimeSpan.FromMinutes(entry.Players.SampleMinutes).Ticks;
    var newestSlot = now.UtcTicks / stepTicks;
    var slotCount = TimeSpan.FromDays(entry.Players.Days).Ticks / stepTicks;
    for (var slot = newestSlot - slotCount + 1; slot <= newestSlot; slot++)
    {
        var at = new DateTimeOffset(slot * stepTicks, TimeSpan.Zero);
        var online = now - at >= TimeSpan.FromHours(entry.Players.OfflineForHours);
        var players = slot == newestSlot && entry.Server.CurrentPlayers is { } current
            ? current
            : Math.Clamp(entry.Players.Hourly[at.Hour] + (int)(slot % 7) - 3, 0, entry.Server.MaxPlayers ?? int.MaxValue);
        yield return new PlayerSample(at, online ? players : null, online);
    }
}

sealed record StandInServer(LauncherServer Server, List<RequiredMod> Mods, PlayerHistory Players);

sealed record PlayerHistory(int SampleMinutes, int Days, int[] Hourly, int OfflineForHours);

sealed record PlayerSample(DateTimeOffset At, int? Players, bool Online);

sealed record ContactMessage(string? Category, string? Message, string? Email, string? PlayerName, DateTimeOffset? ReceivedAtUtc = null);
