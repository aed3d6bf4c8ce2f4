/*
 * Tests mod validation and the Steam Workshop service against files laid out under TestEnvironment
 * folders. Validation reads the install folders under the Workshop content path and Steam's
 * appworkshop record beside them. The download tests set FENRITRA_STEAM_STANDIN_DIR to a folder:
 * its workshop subfolder holds the items to fetch, and its subscribed subfolder marks
 * subscriptions. Launch choices and install folders go through ModStateRepository into the
 * mod-state file under local application data. Every repository in the process reads that file, so
 * saved state carries across tests until the last test removes it.
 */
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.Tests;

/// <summary>
/// One class, so its tests run one after another: they set FENRITRA_STEAM_STANDIN_DIR, which is
/// process-wide, and share the Steam stand-in's static client and the mod-state file.
/// </summary>
public class WorkshopTests
{
    private const string StandInVariable = "FENRITRA_STEAM_STANDIN_DIR";

    private readonly TestLogger _logger = new();

    [Fact]
    public async Task ClientOnlyAndFullValidationReadInstalledMissingAndOutdatedModsFromDisk()
    {
        var root = TestEnvironment.NewFolder("steam");
        // The record file sits at steamapps/workshop, two levels above this content folder.
        // Validation is given only the content path, so it must find the record from there.
        var content = Path.Combine(root, "steamapps", "workshop", "content", "221100");
        // Only 1001 has a mod.cpp, and its folder is what full validation must resolve and store.
        var installed = TestEnvironment.WriteFile(Path.Combine(content, "1001", "mod.cpp"), "name = \"Core\";");
        // 1003 gets no folder at all, which makes it Missing.
        TestEnvironment.WriteFile(Path.Combine(content, "1002", "addons", "outdated.pbo"));
        TestEnvironment.WriteFile(Path.Combine(content, "1004", "meta.cpp"));
        // Steam's record of the app's Workshop items: 1002 has a newer revision than the one on
        // disk, and 1004's installed manifest differs from the one the server names.
        TestEnvironment.WriteFile(Path.Combine(root, "steamapps", "workshop", "appworkshop_221100.acf"), """
            "AppWorkshop"
            {
                "appid"		"221100"
                "WorkshopItemsInstalled"
                {
                    "1001"
                    {
                        "manifest"		"111"
                        "timeupdated"		"1700000000"
                    }
                    "1002"
                    {
                        "manifest"		"220"
                        "timeupdated"		"1700000000"
                    }
                    "1004"
                    {
                        "manifest"		"440"
                    }
                }
                "WorkshopItemDetails"
                {
                    "1001"
                    {
                        "subscribedby"		"7"
                        "latest_manifest"		"111"
                        "latest_timeupdated"		"1700000000"
                    }
                    "1002"
                    {
                        "subscribedby"		"7"
                        "latest_manifest"		"222"
                        "latest_timeupdated"		"1700003600"
                    }
                }
            }
            """);
        // The settings are saved and then loaded back, so validation sees them as the program
        // would read them.
        var (settingsService, validation, repository) = await CreateValidationAsync(new AppSettings { SteamWorkshopContentPath = content });
        var settings = await settingsService.LoadAsync();
        // The mods are listed out of order, and the results come back sorted by LoadOrder.
        var server = new LauncherServer
        {
            Name = "Test server",
            RequiredMods =
            [
                new RequiredMod { WorkshopId = "1004", Name = "Map", LoadOrder = 4, SteamManifestId = "444", TruthLevel = "authoritative" },
                new RequiredMod { WorkshopId = "1001", Name = "Core", LoadOrder = 1, SteamManifestId = "111", TruthLevel = "authoritative" },
                new RequiredMod { WorkshopId = "1002", Name = "Weapons", LoadOrder = 2 },
                new RequiredMod { WorkshopId = "1003", Name = "Vehicles", LoadOrder = 3 }
            ]
        };

        // Traced through the results: 1001 is installed at manifest 111, which is also the latest
        // and the server's, so it is Installed in both. 1002 is at 220 against a latest of 222, so
        // it is Outdated in both. 1003 is Missing. 1004 is at 440 while the server names 444, and
        // only the full check compares that, so it is Installed client-only and Outdated in full.
        var clientOnly = await validation.ValidateServerClientOnlyAsync(server, settings);
        var full = await validation.ValidateServerAsync(server, settings);

        Assert.Equal(["1001", "1002", "1003", "1004"], clientOnly.Select(result => result.WorkshopId));
        Assert.Equal(
            [ModInstallState.Installed, ModInstallState.Outdated, ModInstallState.Missing, ModInstallState.Installed],
            clientOnly.Select(result => result.State));
        Assert.Equal(
            [ModInstallState.Installed, ModInstallState.Outdated, ModInstallState.Missing, ModInstallState.Outdated],
            full.Select(result => result.State));
        Assert.Equal(Path.GetDirectoryName(installed), full[0].ResolvedPath);
        // The subscribedby entry in the item details makes 1001 Subscribed.
        Assert.Equal(SubscriptionState.Subscribed, full[0].SubscriptionState);
        Assert.Equal(InstallState.NeedsUpdate, full[1].InstallState);
        Assert.Equal(InstallState.NotInstalled, full[2].InstallState);
        Assert.Contains("Steam manifest does not match the authoritative server manifest.", full[3].Details);
        Assert.All(full, result => Assert.Equal(LaunchState.Enabled, result.LaunchState));
        // Full validation records in the repository where 1001 was found.
        Assert.Equal(Path.GetDirectoryName(installed), (await repository.GetAsync("1001"))!.LastKnownInstallFolder);
    }

    [Fact]
    public async Task WorkshopDownloadThenUnsubscribeGoThroughTheSteamClient()
    {
        var root = UseSteamStandIn();
        TestEnvironment.WriteFile(Path.Combine(root, "workshop", "2001", "mod.cpp"), "name = \"Downloaded\";");
        // The 200,000-byte file plus the 20-byte mod.cpp make the 200,020 bytes that the
        // Downloading report must show.
        TestEnvironment.WriteFile(Path.Combine(root, "workshop", "2001", "addons", "data.pbo"), new string('x', 200_000));
        var content = Path.Combine(root, "steamapps", "workshop", "content", "221100");
        var service = await CreateSteamServiceAsync(content);
        var progress = new RecordingProgress<WorkshopDownloadProgress>();

        Assert.True(await service.SupportsAutomatedDownloads());
        Assert.True(await service.QueueWorkshopDownload("2001", progress));

        // The item is copied at full size from the workshop folder into the content path, and a
        // marker in subscribed records the subscription.
        Assert.Equal(200_000, new FileInfo(Path.Combine(content, "2001", "addons", "data.pbo")).Length);
        Assert.True(File.Exists(Path.Combine(root, "subscribed", "2001")));
        Assert.Contains(progress.Reports, report => report.NormalizedStage == WorkshopDownloadStage.Downloading && report.BytesTotal == 200_020);
        var last = progress.Reports[^1];
        Assert.True(last.IsCompleted);
        Assert.Equal("Download completed. Installed at: " + Path.Combine(content, "2001"), last.Message);
        Assert.Equal(WorkshopItemStatus.Installed, (await service.CheckWorkshopItemStatus("2001")).Status);

        // Unsubscribing twice: the first call removes the marker and reports it was subscribed,
        // while the second still succeeds but reports it wasn't.
        var unsubscribed = await service.UnsubscribeWorkshopItem("2001");
        var again = await service.UnsubscribeWorkshopItem("2001");

        Assert.Equal((true, true), (unsubscribed.Success, unsubscribed.WasSubscribed));
        Assert.False(File.Exists(Path.Combine(root, "subscribed", "2001")));
        Assert.Equal((true, false), (again.Success, again.WasSubscribed));
    }

    [Fact]
    public async Task WithoutSteamDownloadsAskToOpenSteamAndUnsubscribeFails()
    {
        // With the variable cleared, the service finds no client, so it can't download on its own.
        Environment.SetEnvironmentVariable(StandInVariable, null);
        var service = await CreateSteamServiceAsync(Path.Combine(TestEnvironment.NewFolder("steam"), "content"));
        var progress = new RecordingProgress<WorkshopDownloadProgress>();

        Assert.False(await service.SupportsAutomatedDownloads());
        Assert.False(await service.QueueWorkshopDownload("2001", progress));
        var unsubscribed = await service.UnsubscribeWorkshopItem("2001");

        // The last report asks the user to open Steam.
        Assert.Equal(WorkshopDownloadStage.OpenSteam, progress.Reports[^1].NormalizedStage);
        Assert.False(unsubscribed.Success);
        Assert.Contains("Start Steam", unsubscribed.Message);
    }

    [Fact]
    public async Task UnknownItemFailsAndCancelDuringDownloadSkipsIt()
    {
        var root = UseSteamStandIn();
        TestEnvironment.WriteFile(Path.Combine(root, "workshop", "2002", "mod.cpp"));
        // Only 2002 exists in the workshop folder; 2999 does not.
        var service = await CreateSteamServiceAsync(Path.Combine(root, "steamapps", "workshop", "content", "221100"));
        var unknown = new RecordingProgress<WorkshopDownloadProgress>();
        // The cancel arrives once Steam has accepted the request, so the download loop's
        // progress callback is what ends it.
        var canceled = new RecordingProgress<WorkshopDownloadProgress>(report =>
        {
            if (report.NormalizedStage == WorkshopDownloadStage.SteamClient)
            {
                service.RequestCancelDownload("2002");
            }
        });

        // not-an-id is absent from the results, so ids that aren't numbers are dropped before
        // anything is queued, while 2999 is tried and fails.
        var results = await service.QueueWorkshopDownloads(["2999", "not-an-id"], unknown);
        Assert.False(await service.QueueWorkshopDownload("2002", canceled));

        Assert.Equal(["2999"], results.Keys);
        Assert.False(results["2999"]);
        Assert.Equal("Steam could not find this workshop item.", unknown.Reports[^1].Message);
        // The canceled download ends as Skipped and leaves no folder in the content path.
        Assert.Equal(WorkshopDownloadStage.Skipped, canceled.Reports[^1].NormalizedStage);
        Assert.Equal("Download canceled by user.", canceled.Reports[^1].Message);
        Assert.False(Directory.Exists(Path.Combine(root, "steamapps", "workshop", "content", "221100", "2002")));

        // A stop that comes after the download has ended does not cancel the next request; and
        // with no content path set, a finished download waits for no folder.
        service.RequestCancelDownload("2002");
        // A cancel requested while no download of the item is running is not kept for the next
        // one, so this download succeeds.
        Assert.True(await service.QueueWorkshopDownload("2002"));
        // The service with an empty content path must still finish. The 30-second limit makes a
        // wait that never ends fail the test instead of stalling the run.
        Assert.True(await (await CreateSteamServiceAsync("")).QueueWorkshopDownload("2002").WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task WithoutInstallPathsModsStayUnknownAndSavedLaunchChoiceWins()
    {
        var (_, validation, _) = await CreateValidationAsync(new AppSettings());
        // The Disabled choice goes into the shared mod-state file, and validation's own repository
        // reads it back.
        await new LaunchProfileService(new ModStateRepository()).SetLaunchStateAsync("1101", LaunchState.Disabled);
        var server = new LauncherServer
        {
            Name = "Unconfigured",
            RequiredMods = [new RequiredMod { WorkshopId = "1101", Name = "Core" }]
        };

        // Empty settings give neither a content path nor an install path.
        var result = Assert.Single(await validation.ValidateServerAsync(server, new AppSettings()));

        Assert.Equal(ModInstallState.Unknown, result.State);
        Assert.Equal(InstallState.Unknown, result.InstallState);
        Assert.Equal(LaunchState.Disabled, result.LaunchState);
        // EndsWith is used because the details may start with other text.
        Assert.EndsWith("Workshop content path is not configured.", result.Details);
    }

    [Fact]
    public async Task LaunchChoiceCancelledWhileTheStateFileIsWrittenKeepsEverySavedModState()
    {
        // This is the same file ModStateRepository reads and writes, so writing it here sets up
        // what the repository will find.
        var stateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitalForge", "FenriTra", "Data", "mod-state.json");
        // 20,000 entries make the file large enough that rewriting it takes long enough for the
        // cancel to land part-way.
        var ids = Enumerable.Range(1, 20_000).Select(id => id.ToString()).ToList();
        // The older layout, rewritten in the current one on the first read.
        TestEnvironment.WriteFile(stateFile, "{" + string.Join(",", ids.Select(id => $"\"mods:{id}\":{{}}")) + "}");
        var profiles = new LaunchProfileService(new ModStateRepository());

        // Over the older layout, then over the current one: the user cancels as soon as the file
        // is cut short.
        for (var pass = 0; pass < 2; pass++)
        {
            using var cancel = new CancellationTokenSource();
            // The size before the save lets the loop notice the moment the rewrite has cut the
            // file short.
            var length = new FileInfo(stateFile).Length;
            var save = Task.Run(() => profiles.SetLaunchStateAsync("0", LaunchState.Disabled, cancel.Token));
            // Spins without yielding until the file is shorter than before or the save has
            // finished. In the second case the cancel comes too late, and the check below still
            // runs.
            while (!save.IsCompleted && new FileInfo(stateFile).Length >= length)
            {
            }

            cancel.Cancel();
            // The save either finishes or throws OperationCanceledException. Both are accepted,
            // since only the file's contents matter.
            try
            {
                await save;
            }
            catch (OperationCanceledException)
            {
            }

            // A fresh repository reads the file from disk, and all 20,000 ids must still be there.
            // So a cancel part-way through a write must never leave a shortened file behind.
            var states = await new ModStateRepository().GetAllAsync();
            Assert.Equal(ids.Count, ids.Count(states.ContainsKey));
        }

        // Removed so the next run starts without this data.
        File.Delete(stateFile);
    }

    private static string UseSteamStandIn()
    {
        var root = TestEnvironment.NewFolder("steam");
        // The variable stays set after the test; the next test either sets it again or clears it.
        Environment.SetEnvironmentVariable(StandInVariable, root);
        return root;
    }

    private async Task<SteamWorkshopService> CreateSteamServiceAsync(string workshopContentPath)
    {
        // The service reads the content path from the saved settings file, with each call using a
        // folder of its own.
        var settingsService = new AppSettingsService(Path.Combine(TestEnvironment.NewFolder("settings"), "settings.json"));
        await settingsService.SaveAsync(new AppSettings { SteamWorkshopContentPath = workshopContentPath });
        return new SteamWorkshopService(_logger, settingsService);
    }

    /// <summary>
    /// Joined as the program joins them: the Workshop provider over the Steam service, which reads
    /// the saved settings.
    /// </summary>
    private async Task<(AppSettingsService, ModValidationService, ModStateRepository)> CreateValidationAsync(AppSettings settings)
    {
        var settingsService = new AppSettingsService(Path.Combine(TestEnvironment.NewFolder("settings"), "settings.json"));
        await settingsService.SaveAsync(settings);
        var repository = new ModStateRepository();
        var validation = new ModValidationService(
            _logger,
            new LimitedWorkshopProvider(new SteamWorkshopService(_logger, settingsService)),
            repository,
            new LaunchProfileService(repository));
        return (settingsService, validation, repository);
    }
}
