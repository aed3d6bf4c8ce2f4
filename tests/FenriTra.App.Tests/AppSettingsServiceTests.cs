/*
 * Checks that AppSettingsService keeps settings across a save and a fresh load of the same file,
 * and that a missing or unparsable file loads the defaults instead of failing.
 */
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.Tests;

public class AppSettingsServiceTests
{
    [Fact]
    public async Task SavedSettingsLoadAgainWithPathsTrimmedAndResolved()
    {
        var folder = TestEnvironment.NewFolder("settings");
        // The Data folder doesn't exist yet, so the save must create it for the file checks below
        // to pass.
        var file = Path.Combine(folder, "Data", "settings.json");
        var workshop = Path.Combine(folder, "workshop");
        var service = new AppSettingsService(file);

        await service.SaveAsync(new AppSettings
        {
            SteamWorkshopContentPath = "  " + workshop + "  ",
            DayZProfilePath = "profiles",
            DayZInstallPath = "   ",
            LogPath = "MyLogs",
            WindowMode = true,
            QueryThreads = 4,
            FavoriteServerIds = ["a", "b"]
        });
        var loaded = await new AppSettingsService(file).LoadAsync();

        // The file on disk already holds the trimmed path, so trimming happens when saving.
        Assert.Contains("\"SteamWorkshopContentPath\": \"" + workshop + "\"", await File.ReadAllTextAsync(file));
        Assert.Equal(workshop, loaded.SteamWorkshopContentPath);
        // A relative profile path loads resolved against the program folder, a whitespace-only
        // install path loads as empty, and the relative log path stays as written.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "profiles"), loaded.DayZProfilePath);
        Assert.Equal(string.Empty, loaded.DayZInstallPath);
        Assert.Equal("MyLogs", loaded.LogPath);
        Assert.True(loaded.WindowMode);
        Assert.Equal(4, loaded.QueryThreads);
        Assert.Equal(["a", "b"], loaded.FavoriteServerIds);
    }

    [Fact]
    public async Task MissingOrBrokenFileGivesDefaults()
    {
        var folder = TestEnvironment.NewFolder("settings");
        // The JSON stops in the middle of a value, so it cannot be parsed.
        var broken = TestEnvironment.WriteFile(Path.Combine(folder, "broken.json"), "{ \"NoSplash\": fal");

        foreach (var file in new[] { Path.Combine(folder, "missing", "settings.json"), broken })
        {
            var loaded = await new AppSettingsService(file).LoadAsync();

            Assert.True(loaded.NoSplash);
            Assert.Equal(90, loaded.UiScalePercent);
            Assert.Equal("Logs", loaded.LogPath);
            Assert.Equal(string.Empty, loaded.SteamWorkshopContentPath);
        }
    }
}
