/*
 * Starts the monitor API as a child dotnet process on a free loopback port, waits until it answers
 * HTTP, and runs ServerCatalogService and ContactService against it. xUnit builds the fixture once
 * for the test class and passes the same instance to every test, so the process, its base URL and
 * its folder are shared. Each test still gets its own catalog, because the test class is built
 * anew for each test. The last test points a catalog at a port where nothing listens, which
 * exercises the fallback to a saved servers file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.Tests;

/// <summary>
/// Runs the stand-in monitor API (stubs/MonitorApi, built before the tests) on a free loopback
/// port, with its contact log in a temp folder, until the class is done.
/// </summary>
public sealed class MonitorApiFixture : IDisposable
{
    /// <summary>
    /// The API process, killed along with any child processes in Dispose.
    /// </summary>
    private readonly Process _process;

    public MonitorApiFixture()
    {
        // Holds the contact log and the servers files that the catalogs write, and is deleted with
        // everything in it when the fixture is disposed.
        Folder = Directory.CreateTempSubdirectory("fenritra-monitor-api-").FullName;
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        // The API's DLL path comes from the MonitorApiDll metadata attribute on the test assembly.
        // Single throws if that key is missing or repeated, which fails the fixture before any
        // test runs.
        var dll = typeof(MonitorApiFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "MonitorApiDll").Value!;
        // Both streams are redirected and then drained in the background, so the child can't stall
        // on a full pipe while the tests run.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { dll, "--urls", BaseUrl, "--contactLog", ContactLogPath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        _process = Process.Start(startInfo)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var client = new HttpClient();
        // Polls the facets endpoint until it answers. Each HttpRequestException is retried after
        // 100 ms while fewer than 200 attempts have failed and the process is alive, so about 20
        // seconds at most. After that, or once the process has exited, the filter no longer
        // matches and the exception leaves the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Blocks on the result, since a constructor can't await.
                client.GetStringAsync(BaseUrl + "/servers/facets").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 200 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Folder { get; }

    public string BaseUrl { get; }

    public string ContactLogPath => Path.Combine(Folder, "contact.jsonl");

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port, which is released again before returning
    /// so the caller can bind it. The unreachable-API test uses one of these ports with nothing on
    /// it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Waiting for the exit before deleting the folder lets the process release the contact
        // log.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}

public sealed class MonitorApiClientTests : IClassFixture<MonitorApiFixture>
{
    private readonly MonitorApiFixture _api;
    private readonly ServerCatalogService _catalog;

    public MonitorApiClientTests(MonitorApiFixture api)
    {
        _api = api;
        // Each catalog keeps its servers file in the shared fixture folder.
        _catalog = new ServerCatalogService(api.BaseUrl, new NoTokenAuthService(), new TestLogger(), Path.Combine(api.Folder, "servers.json"));
    }

    [Fact]
    public async Task LoadAsync_GivesTheFilteredPageWithTheTotalOverAllPages()
    {
        // Two servers match both filters. With one per page, page 2 holds the second, while
        // TotalItems still counts both.
        var page = await _catalog.LoadAsync(new ServerCatalogQuery { NameProfile = "pvp", ViewMode = "1PP", Page = 2, PageSize = 1 });

        Assert.Equal(2, page.TotalItems);
        Assert.Equal(2, page.Page);
        Assert.Equal("eu-namalsk-hc", Assert.Single(page.Items).Id);
    }

    [Fact]
    public async Task LoadServerDetailsAsync_ById_CopiesIntoThePassedServerAndLeavesItsMods()
    {
        var mod = new RequiredMod { WorkshopId = "1559212036" };
        // The values set only here, the mod list and the ping, must survive the load.
        var server = new LauncherServer { Id = "us-livonia-pve", ClientPingMilliseconds = 12, RequiredMods = [mod] };

        // The API's fields are copied into this same instance, and that instance is also what
        // comes back.
        Assert.Same(server, await _catalog.LoadServerDetailsAsync(server));
        Assert.Equal("FenriTra US Livonia PvE 3PP", server.Name);
        Assert.Equal((2402, 27026, 2), (server.Port, server.QueryPort, server.ReportedModCount));
        Assert.Same(mod, Assert.Single(server.RequiredMods));
        Assert.Equal(12, server.ClientPingMilliseconds);
    }

    [Fact]
    public async Task LoadServerDetailsAsync_WithoutId_LooksUpTheEndpoint()
    {
        // With no Id, the server is found by IP and port: 2502 belongs to eu-namalsk-hc, while
        // port 9 matches none and gives null.
        var server = new LauncherServer { IP = "127.0.0.1", Port = 2502, Name = "127.0.0.1:2502" };

        Assert.Same(server, await _catalog.LoadServerDetailsAsync(server));
        Assert.Equal(("eu-namalsk-hc", "FenriTra Namalsk Hardcore"), (server.Id, server.Name));
        Assert.Null(await _catalog.LoadServerDetailsAsync(new LauncherServer { IP = "127.0.0.1", Port = 9 }));
    }

    [Fact]
    public async Task LoadRequiredModsAsync_SortsByLoadOrder()
    {
        var mods = await _catalog.LoadRequiredModsAsync(new LauncherServer { Id = "eu-chernarus-1pp" });

        Assert.Equal(["1559212036", "1564026768", "2545327648"], mods.Select(mod => mod.WorkshopId));
    }

    [Fact]
    public async Task GetFacetsAsync_GivesTheFourFilterLists()
    {
        var facets = await _catalog.GetFacetsAsync();

        Assert.Equal(["offline", "online"], facets.Statuses);
        Assert.Equal(["chernarusplus", "deerisle", "enoch", "namalsk"], facets.Maps);
        Assert.Equal(["DE", "FI", "US"], facets.Countries);
        Assert.Contains("Community-Online-Tools", facets.Mods);
    }

    [Fact]
    public async Task GetPlayerMetricsAsync_GivesTheRangeInDailyBuckets()
    {
        var snapshot = await _catalog.GetPlayerMetricsAsync(new LauncherServer { Id = "eu-chernarus-1pp" }, "7d", "day");

        Assert.NotNull(snapshot);
        Assert.Equal(("7d", "day"), (snapshot.Range, snapshot.Bucket));
        // A seven-day range cut at the current time touches eight calendar days, so seven or eight
        // daily buckets are accepted.
        Assert.InRange(snapshot.Series.Count, 7, 8);
        // The summary's sample count must equal the sum over the buckets, so no sample is left out
        // of the series.
        Assert.Equal(snapshot.Series.Sum(point => point.SampleCount), snapshot.Summary.SampleCount);
        Assert.Equal(42, snapshot.Summary.LatestPlayers);
    }

    [Fact]
    public async Task SubmitAsync_SendsTheMessageAndGivesTheApiAnswer()
    {
        var result = await new ContactService(_api.BaseUrl, new TestLogger()).SubmitAsync("bug", "The map does not load.", null, "Survivor");

        Assert.Equal(new ContactSubmitResult(true, "Thank you, your message was received."), result);
        // The API appends each accepted message to the contact log, so finding the player name
        // there shows the field reached it as JSON.
        Assert.Contains("\"playerName\":\"Survivor\"", File.ReadAllText(_api.ContactLogPath));
    }

    [Fact]
    public async Task SubmitAsync_RefusedMessage_GivesTheApiReason()
    {
        // The API refuses a blank message, and the result carries the API's own reason text.
        var result = await new ContactService(_api.BaseUrl, new TestLogger()).SubmitAsync("bug", " ", null, null);

        Assert.Equal(new ContactSubmitResult(false, "A message is required."), result);
    }

    [Fact]
    public async Task LoadAsync_ApiUnreachable_AnswersFromTheServersFile()
    {
        // A port freed just before use has nothing listening, so every request fails. The servers
        // file lives in its own subfolder so it stays apart from the shared one.
        var catalog = new ServerCatalogService(
            $"http://127.0.0.1:{MonitorApiFixture.FreePort()}",
            new NoTokenAuthService(),
            new TestLogger(),
            Path.Combine(_api.Folder, "unreachable", "servers.json"));
        await catalog.SaveAsync([new LauncherServer { Id = "a" }, new LauncherServer { Id = "b" }, new LauncherServer { Id = "c", Name = "Saved" }]);

        // Three saved servers with two per page leave only the third, Saved, on page 2, and
        // TotalItems counts all three.
        var page = await catalog.LoadAsync(new ServerCatalogQuery { Page = 2, PageSize = 2 });

        Assert.Equal(3, page.TotalItems);
        Assert.Equal("Saved", Assert.Single(page.Items).Name);
    }

    /// <summary>
    /// Gets no token, as LauncherAuthService can't here, so every request must go without one.
    /// </summary>
    private sealed class NoTokenAuthService : ILauncherAuthService
    {
        public string InstallId => string.Empty;

        /// <summary>
        /// The failure comes as a faulted task, so it surfaces when the catalog awaits the token
        /// rather than at the call itself.
        /// </summary>
        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default) =>
            Task.FromException<string?>(new InvalidOperationException("Launcher register request failed."));

        public void InvalidateCachedToken() { }
    }
}
