/*
 * Checks the command line that DayZLauncherService builds and the process it starts. On Linux, a
 * shell script stands in for the game and records the arguments it really received. A second test
 * checks the result when no game executable exists.
 */
using System.Runtime.Versioning;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.Tests;

public class DayZLauncherServiceTests
{
    private readonly TestLogger _logger = new();

    [Fact]
    [SupportedOSPlatform("linux")]
    public async Task LaunchStartsTheGameWithTheServerAndItsInstalledModsInLoadOrder()
    {
        var folder = TestEnvironment.NewFolder("game");
        var content = Path.Combine(folder, "workshop");
        // Only 3001 and 3002 have folders in the Workshop content path; 3003 has none and is left
        // out of the -mod list below.
        TestEnvironment.WriteFile(Path.Combine(content, "3001", "mod.cpp"));
        TestEnvironment.WriteFile(Path.Combine(content, "3002", "keys", "server.bikey"));
        // The stand-in game writes one argument a line, then moves the file into place whole.
        var game = TestEnvironment.WriteFile(Path.Combine(folder, "bin", "game"), """
            #!/bin/sh
            for arg in "$@"; do printf '%s\n' "$arg"; done > args.tmp
            mv args.tmp args.txt
            """);
        // SetUnixFileMode works only on Unix, matching the Linux mark on this test; without the
        // execute bit the script could not start.
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = new AppSettings
        {
            DayZExecutablePath = game,
            SteamWorkshopContentPath = content,
            DayZProfilePath = Path.Combine(folder, "profiles"),
            IngameName = "Survivor",
            WindowMode = true,
            AdditionalMods = "@Extra; ",
            AdditionalParameters = " -dologs "
        };
        var server = new LauncherServer { Name = "Test server", IP = "127.0.0.1", Port = 2302 };
        RequiredMod[] mods =
        [
            new() { WorkshopId = "3001", Name = "Second", LoadOrder = 2 },
            new() { WorkshopId = "3003", Name = "Not installed", LoadOrder = 3, Optional = true },
            new() { WorkshopId = "3002", Name = "First", LoadOrder = 1 }
        ];
        var service = new DayZLauncherService(_logger);
        // The installed mods come in LoadOrder, 3002 before 3001, joined by semicolons, followed
        // by AdditionalMods with its trailing "; " removed.
        var modList = $"-mod={content}/3002;{content}/3001;@Extra";

        var arguments = service.BuildLaunchArguments(server, mods, settings);
        var result = await service.LaunchAsync(server, mods, settings);

        // The string form quotes the arguments that hold paths or the name, and the trimmed extra
        // parameters come last. The process receives them unquoted, as the line comparison below
        // shows.
        Assert.Equal(
            $"-connect=127.0.0.1 -port=2302 \"{modList}\" \"-profiles={folder}/profiles\" \"-name=Survivor\" -nosplash -window -skipIntro -dologs",
            arguments);
        Assert.True(result.Success, result.Message);
        Assert.Equal(game, result.ExecutablePath);
        Assert.Equal(arguments, result.Arguments);
        var recorded = Path.Combine(folder, "bin", "args.txt");
        // The script runs on its own, so the test waits up to about five seconds (100 tries of 50
        // ms) for the file the script moves into place.
        for (var wait = 0; wait < 100 && !File.Exists(recorded); wait++)
        {
            await Task.Delay(50);
        }

        Assert.Equal(
            ["-connect=127.0.0.1", "-port=2302", modList, $"-profiles={folder}/profiles", "-name=Survivor", "-nosplash", "-window", "-skipIntro", "-dologs"],
            await File.ReadAllLinesAsync(recorded));
    }

    [Fact]
    public async Task LaunchWithoutAGameExecutableFailsButReportsTheArguments()
    {
        var settings = new AppSettings
        {
            DayZInstallPath = TestEnvironment.NewFolder("game"),
            DayZExecutablePath = Path.Combine(TestEnvironment.NewFolder("game"), "missing"),
            NoSplash = false
        };
        var server = new LauncherServer { Name = "Test server", IP = "127.0.0.1", Port = 2402 };

        var result = await new DayZLauncherService(_logger).LaunchAsync(server, [new RequiredMod { WorkshopId = "3101" }], settings);

        Assert.False(result.Success);
        // On failure no executable path is reported, yet Arguments keeps what would have been
        // passed. With NoSplash off and no profile, name or installed mod, only connect, port and
        // -skipIntro are left.
        Assert.Equal(string.Empty, result.ExecutablePath);
        Assert.Equal("-connect=127.0.0.1 -port=2402 -skipIntro", result.Arguments);
        Assert.Equal("DayZ install path or executable is not configured correctly.", result.Message);
    }
}
