/*
 * Tests SettingsViewModel against real folders under the temp path. It covers which game
 * executable an install folder resolves to, browsing through a fake picker, the result raised on
 * save or cancel, the settings handed back, and how out-of-range values are corrected. xUnit
 * builds the class anew for each test and disposes it afterwards, so each test gets its own root
 * folder, which is removed at the end.
 */
using FenriTra.App.Models;
using FenriTra.App.Services;
using FenriTra.App.ViewModels;

namespace FenriTra.App.Tests;

/// <summary>
/// The settings editor: finding the game's executable from the install folder, and the settings it
/// hands back on save.
/// </summary>
public sealed class SettingsViewModelTests : IDisposable
{
    /// <summary>
    /// A GUID in N format makes the root unique, so parallel runs never share folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fenritra-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// Empty files are enough, since only their presence in the folder matters to the resolution.
    /// </summary>
    private string CreateInstall(string name, params string[] executables)
    {
        var folder = Path.Combine(_root, name);
        Directory.CreateDirectory(folder);
        foreach (var executable in executables)
        {
            File.WriteAllText(Path.Combine(folder, executable), string.Empty);
        }

        return folder;
    }

    [Fact]
    public void InstallFolderDecidesTheExecutable()
    {
        // With all three present, the _x64 one wins, and it replaces the executable path passed in
        // the settings at construction.
        var install = CreateInstall("game", "DayZ.exe", "DayZ_BE.exe", "DayZ_x64.exe");
        var editor = new SettingsViewModel(new AppSettings { DayZInstallPath = install, DayZExecutablePath = @"C:\old\DayZ.exe" });
        Assert.Equal(Path.Combine(install, "DayZ_x64.exe"), editor.DayZExecutablePath);

        var plain = CreateInstall("plain", "DayZ.exe");
        editor.DayZInstallPath = plain;
        Assert.Equal(Path.Combine(plain, "DayZ.exe"), editor.DayZExecutablePath);

        // A folder without a known executable leaves the last one in place.
        editor.DayZInstallPath = CreateInstall("empty");
        Assert.Equal(Path.Combine(plain, "DayZ.exe"), editor.DayZExecutablePath);
    }

    [Fact]
    public void BrowsingForTheInstallFolderResolvesItsExecutable()
    {
        var install = CreateInstall("picked", "DayZ_BE.exe");
        // The fake returns its Folder for any folder pick and null for every file pick.
        var picker = new FakePicker { Folder = install };
        var editor = new SettingsViewModel(new AppSettings());
        // The picker must be attached before any browse command runs.
        editor.AttachFilePicker(picker);

        editor.BrowseDayZInstallPathCommand.Execute(null);
        Assert.Equal(install, editor.DayZInstallPath);
        Assert.Equal(Path.Combine(install, "DayZ_BE.exe"), editor.DayZExecutablePath);

        // A cancelled picker keeps the path.
        picker.Folder = null;
        // Browsing the workshop path with a cancelled pick leaves it empty, the value it had from
        // the default settings.
        editor.BrowseWorkshopPathCommand.Execute(null);
        editor.BrowseDayZInstallPathCommand.Execute(null);
        Assert.Equal(install, editor.DayZInstallPath);
        Assert.Equal(string.Empty, editor.SteamWorkshopContentPath);
    }

    [Fact]
    public void SaveHandsBackTheEditedSettingsAndLeavesTheSourceAlone()
    {
        var source = new AppSettings { IngameName = "Survivor", SteamWorkshopContentPath = "/steam/workshop", NoSplash = true };
        var editor = new SettingsViewModel(source);
        bool? closedWith = null;
        // The event's result is true after save and false after cancel.
        editor.CloseRequested += (_, result) => closedWith = result;

        editor.IngameName = "Bambi";
        editor.UnsubscribeWorkshopOnModDelete = false;
        editor.SaveCommand.Execute(null);
        // ToSettings builds new settings from the editor. The source still holds its old name, so
        // edits never reach it.
        var saved = editor.ToSettings();

        Assert.True(closedWith);
        Assert.Equal("Bambi", saved.IngameName);
        Assert.Equal("/steam/workshop", saved.SteamWorkshopContentPath);
        Assert.True(saved.NoSplash);
        Assert.False(saved.UnsubscribeWorkshopOnModDelete);
        Assert.Equal("Survivor", source.IngameName);

        editor.CancelCommand.Execute(null);
        Assert.False(closedWith);
    }

    [Fact]
    public void OutOfRangeValuesAreCorrectedOnLoadAndOnEdit()
    {
        // On load, 150 comes down to the maximum of 100, zero threads becomes 10, and the channel
        // is trimmed and lowercased.
        var editor = new SettingsViewModel(new AppSettings { UiScalePercent = 150, QueryThreads = 0, LauncherUpdateChannel = " Beta " });
        Assert.Equal(100, editor.UiScalePercent);
        Assert.Equal(10, editor.QueryThreads);
        Assert.Equal("beta", editor.LauncherUpdateChannel);

        // On edit, 50 goes up to the minimum of 70 and -5 becomes 1, unlike the 10 that zero gave
        // on load. An unknown channel falls back to stable, and a null notice becomes empty.
        editor.UiScalePercent = 50;
        editor.QueryThreads = -5;
        editor.LauncherUpdateChannel = "nightly";
        editor.NoticeMessage = null!;
        var saved = editor.ToSettings();

        Assert.Equal(70, saved.UiScalePercent);
        Assert.Equal(1, saved.QueryThreads);
        Assert.Equal("stable", saved.LauncherUpdateChannel);
        Assert.Equal(string.Empty, editor.NoticeMessage);
    }

    private sealed class FakePicker : IFilePickerService
    {
        public string? Folder { get; set; }

        public string? PickFolder(string title, string initialPath) => Folder;

        public string? PickFile(string title, string filter, string initialPath) => null;
    }
}
