/*
 * Writes one server with 40 mods to a JSON file, starts the game server process with that file on
 * a free UDP port, and queries it with ServerQueryService over UDP. The fixture's Mods list is
 * both what goes into the file and what the full query must give back, in the same order. Any loss
 * or reordering while rule chunks and packets are put back together therefore fails the first
 * test. The other tests cover a status-only query on the main port and a port that never answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.Tests;

/// <summary>
/// Runs the stand-in game server (stubs/GameServer) on a free loopback port with one server whose
/// 40 mods fill many rule chunks and a rules answer split over several packets.
/// </summary>
public sealed class GameServerFixture : IDisposable
{
    /// <summary>
    /// Holds the servers file handed to the process, and is deleted in Dispose.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("fenritra-gameserver-").FullName;
    private readonly Process _process;

    public GameServerFixture()
    {
        // Picked first, because the server record written below names it.
        QueryPort = FreeUdpPort();
        // The first id, 0x01FF0101, holds the bytes the payload escapes.
        Mods = Enumerable.Range(0, 40)
            .Select(index => (WorkshopId: index == 0 ? "33489153" : (1559212036 + index).ToString(), Name: $"Mod {index:00} with a name long enough to fill the chunks"))
            .ToList();
        // The member names here become the JSON property names exactly as written.
        var server = new
        {
            name = "Test Hardcore",
            map = "namalsk",
            players = 12,
            maxPlayers = 60,
            password = true,
            queryPort = QueryPort,
            mods = Mods.Select(mod => new { workshopId = mod.WorkshopId, name = mod.Name })
        };
        var dataPath = Path.Combine(_directory, "servers.json");
        File.WriteAllText(dataPath, JsonSerializer.Serialize(new[] { server }));

        var gameServerPath = typeof(GameServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "GameServerPath").Value!;
        // DOTNET_HOST_PATH, when set, names the dotnet executable running the tests. Otherwise
        // dotnet is found on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true
        };
        start.ArgumentList.Add(gameServerPath);
        start.ArgumentList.Add(dataPath);
        _process = Process.Start(start)!;
        // It prints a line for each server once its port is bound.
        _process.StandardOutput.ReadLine();
    }

    public int QueryPort { get; }

    public List<(string WorkshopId, string Name)> Mods { get; }

    /// <summary>
    /// Binds to port 0 so the OS picks a free UDP port, and releases it when the probe is disposed
    /// on return.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        // Kills the process with any children, then removes the temp folder and the servers file
        // in it.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
        Directory.Delete(_directory, recursive: true);
    }
}

public sealed class ServerQueryServiceTests : IClassFixture<GameServerFixture>
{
    private readonly GameServerFixture _gameServer;

    public ServerQueryServiceTests(GameServerFixture gameServer)
    {
        _gameServer = gameServer;
    }

    [Fact]
    public async Task OnlineServerGivesItsStatusAndItsModsInLoadOrder()
    {
        var service = new ServerQueryService(new TestLogger());

        // Port holds 1, where the game server doesn't listen, so success shows the query went to
        // QueryPort.
        var result = await service.DiscoverAsync(new LauncherServer { IP = "127.0.0.1", Port = 1, QueryPort = _gameServer.QueryPort });

        Assert.True(result.Success, result.Message);
        Assert.True(result.IsOnline);
        Assert.NotNull(result.PingMilliseconds);
        Assert.Equal(("Test Hardcore", "namalsk", 12, 60), (result.ServerName, result.MapName, result.PlayerCount, result.MaxPlayers));
        Assert.True(result.IsPasswordProtected);
        Assert.Equal("namalsk", result.Rules["island"]);
        // All 40 mods must come back with their names and in load order, even though they were
        // spread over many rule chunks and several packets.
        Assert.Equal(_gameServer.Mods, result.DiscoveredMods.Select(mod => (mod.WorkshopId, mod.Name)));
        Assert.Equal(_gameServer.Mods.Select(mod => mod.WorkshopId), result.InferredWorkshopIds);
        Assert.Equal(40, result.InferredModCount);
    }

    [Fact]
    public async Task WithoutModDiscoveryOnlyTheStatusIsQueriedAtThePortWhenNoQueryPortIsSet()
    {
        var service = new ServerQueryService(new TestLogger());

        // With no QueryPort, the query goes to Port. Without mod discovery no rules are asked for,
        // so Rules and the mod list stay empty and the mod count is null rather than zero.
        var result = await service.DiscoverAsync(new LauncherServer { IP = "127.0.0.1", Port = _gameServer.QueryPort }, includeModDiscovery: false);

        Assert.True(result.Success, result.Message);
        Assert.Equal(("Test Hardcore", 12), (result.ServerName, result.PlayerCount));
        Assert.Empty(result.Rules);
        Assert.Empty(result.DiscoveredMods);
        Assert.Null(result.InferredModCount);
    }

    [Fact]
    public async Task PortWhereNothingAnswersFailsWithinTheTimeout()
    {
        // The socket is bound but never read, so packets sent to it get no reply and the service
        // can only wait out its timeout.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;
        var service = new ServerQueryService(new TestLogger(), TimeSpan.FromMilliseconds(300));
        var stopwatch = Stopwatch.StartNew();

        var result = await service.DiscoverAsync(new LauncherServer { IP = "127.0.0.1", QueryPort = port });

        Assert.False(result.Success);
        Assert.False(result.IsOnline);
        Assert.Contains("no answer", result.Message);
        // With a 300 ms timeout, finishing in under two seconds shows that the passed timeout is
        // what ends the wait.
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(2));
    }
}
