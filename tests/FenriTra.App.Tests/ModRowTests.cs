/*
 * Tests the two mod row view models on their own, without MainViewModel: ModItemViewModel for a
 * server's required mods and LocalWorkshopModViewModel for mods found on disk. Each test moves a
 * row through validation, download or operation state. It then checks the row's label, colour,
 * progress text and which actions are allowed. Watch records raised property names to show what a
 * binding would be told.
 */
using System.ComponentModel;
using FenriTra.App.Models;
using FenriTra.App.ViewModels;

namespace FenriTra.App.Tests;

/// <summary>
/// The server mod row: a validation result applied to it, and a download's progress and stop, as
/// MainViewModel drives them.
/// </summary>
public class ModItemViewModelTests
{
    private static ModItemViewModel CreateMod(string workshopId = "1559212036", Func<ModItemViewModel, Task>? reinstall = null) =>
        new(new RequiredMod { WorkshopId = workshopId, Name = "Community Framework", FolderName = "@CF" }, reinstall);

    /// <summary>
    /// Details carries the state's name, so a test can see that the result's details reached the
    /// row.
    /// </summary>
    private static ModValidationResult Result(ModInstallState state, SubscriptionState subscription = SubscriptionState.Subscribed) =>
        new() { State = state, SubscriptionState = subscription, Details = state.ToString() };

    private static List<string> Watch(INotifyPropertyChanged source)
    {
        var raised = new List<string>();
        // A null property name, which WPF reads as every property changing, is kept as an empty
        // string.
        source.PropertyChanged += (_, args) => raised.Add(args.PropertyName ?? string.Empty);
        return raised;
    }

    [Fact]
    public void ValidationResultSetsTheRowsStatusAndWhetherItCanDownload()
    {
        var mod = CreateMod();

        mod.ApplyValidation(Result(ModInstallState.Missing));
        Assert.Equal("Missing", mod.EffectiveStatusLabel);
        Assert.Equal("#ff7a7a", mod.StatusBrush);
        Assert.True(mod.CanStartDownload);

        // Installed reads "Ready" rather than its state name, turns green and stops allowing a
        // download.
        mod.ApplyValidation(Result(ModInstallState.Installed));
        Assert.Equal("Ready", mod.EffectiveStatusLabel);
        Assert.Equal("#62d689", mod.StatusBrush);
        Assert.False(mod.CanStartDownload);
        Assert.Equal("Installed", mod.Details);
    }

    [Fact]
    public void ChangedStateRaisesTheLabelThatIsShown()
    {
        var mod = CreateMod();
        mod.ApplyValidation(Result(ModInstallState.Missing));
        // Watching starts after the first result, so only the change from Missing to Installed is
        // recorded.
        var raised = Watch(mod);

        mod.ApplyValidation(Result(ModInstallState.Installed));

        Assert.Contains(nameof(ModItemViewModel.EffectiveStatusLabel), raised);
    }

    [Fact]
    public void MissingModThatIsNotSubscribedAsksForASubscriptionInAmber()
    {
        var mod = CreateMod();

        mod.ApplyValidation(Result(ModInstallState.Missing, SubscriptionState.NotSubscribed));

        // Not being subscribed overrides the Missing label and turns the row amber instead of red.
        Assert.Equal("Not Subscribed", mod.EffectiveStatusLabel);
        Assert.Equal("#ffb14a", mod.StatusBrush);
        // A "Missing" transient label keeps the validated colour over the brush it was given.
        mod.SetTransientStatus("Missing", "#62d689", "Client-side repair check did not find this mod locally.");
        Assert.Equal("#ffb14a", mod.StatusBrush);
    }

    [Fact]
    public void DownloadProgressBlocksAStartUntilStoppedAndValidatedAgain()
    {
        var mod = CreateMod();
        mod.ApplyValidation(Result(ModInstallState.Outdated));
        Assert.True(mod.CanStartDownload);

        // 41.26 shows with one decimal as 41.3%. While a download shows progress, the row can be
        // stopped but not started.
        mod.SetDownloadProgress(41.26, "Downloading", "#62d689", "12 / 29 MB");
        Assert.True(mod.ShowDownloadProgress);
        Assert.Equal("41.3%", mod.DownloadProgressText);
        Assert.Equal("Downloading", mod.EffectiveStatusLabel);
        Assert.False(mod.CanStartDownload);
        Assert.True(mod.CanStopDownload);

        // What a stop request shows: still blocked, no second stop, no bar.
        mod.SetTransientStatus("Stopping", "#f0c96a", "Stop requested. Waiting for Steam client response.", blockStart: true);
        Assert.False(mod.ShowDownloadProgress);
        Assert.False(mod.CanStartDownload);
        Assert.False(mod.CanStopDownload);
        Assert.Equal("Stop requested. Waiting for Steam client response.", mod.Details);

        // Only a new validation result allows a start again; Outdated reads "Needs Update".
        mod.ApplyValidation(Result(ModInstallState.Outdated));
        Assert.Equal("Needs Update", mod.EffectiveStatusLabel);
        Assert.True(mod.CanStartDownload);
    }

    /// <summary>
    /// Values below 1 percent read "&lt;1%", so a started download never shows 0%; 150 is capped at
    /// 100% and -5 is raised to 0%.
    /// </summary>
    [Theory]
    [InlineData(0.4, "<1%")]
    [InlineData(150d, "100%")]
    [InlineData(-5d, "0%")]
    public void DownloadPercentIsClampedAndNeverReadsZeroOnceStarted(double percent, string expected)
    {
        var mod = CreateMod();

        mod.SetDownloadProgress(percent, "Downloading", "#62d689");

        Assert.Equal(expected, mod.DownloadProgressText);
    }

    [Fact]
    public void IndeterminateProgressShowsABarWithoutText()
    {
        var mod = CreateMod();

        // Null with isIndeterminate gives a bar with no percent text, and the last text argument
        // becomes the progress details.
        mod.SetDownloadProgress(null, "Queued", "#7ab8f5", "Waiting for Workshop download output...", isIndeterminate: true);

        Assert.True(mod.ShowDownloadProgress);
        Assert.Equal(string.Empty, mod.DownloadProgressText);
        Assert.Equal("Waiting for Workshop download output...", mod.DownloadProgressDetails);
    }

    [Fact]
    public void ModWithoutANumericWorkshopIdCanNeitherDownloadNorReinstall()
    {
        // A folder-style id blocks download and reinstall even when a reinstall handler is given,
        // and the title with id is just the title.
        var mod = CreateMod("@CF", _ => Task.CompletedTask);

        mod.ApplyValidation(Result(ModInstallState.Missing));

        Assert.False(mod.CanStartDownload);
        Assert.False(mod.ReinstallCommand.CanExecute(null));
        Assert.Equal(mod.DisplayTitle, mod.DisplayNameWithId);
    }

    [Fact]
    public void EveryDownloadStageLabelReadsBackAsItsStage()
    {
        foreach (var stage in Enum.GetValues<WorkshopDownloadStage>())
        {
            // Every stage's label must map back to that same stage through NormalizeStage, so no
            // two stages can share a label.
            Assert.Equal(stage, WorkshopDownloadProgress.NormalizeStage(WorkshopDownloadProgress.GetStageLabel(stage)));
        }
    }
}

/// <summary>
/// The local mod row: an operation's progress locks its actions, and clearing it gives back only the
/// actions the row was built with.
/// </summary>
public class LocalWorkshopModViewModelTests
{
    [Fact]
    public void OperationLocksTheRowAndClearingRestoresItsActions()
    {
        LocalWorkshopModViewModel? repaired = null;
        // The second handler is the one RepairCommand runs, as Execute below shows.
        var mod = new LocalWorkshopModViewModel(
            _ => Task.CompletedTask,
            row =>
            {
                repaired = row;
                return Task.CompletedTask;
            })
        {
            WorkshopId = "1559212036",
            Name = "Community Framework",
            IsRequiredForSelectedServer = true
        };
        // A mod required by the selected server reads "Required" while no operation runs.
        Assert.Equal("Required", mod.EffectiveStatusLabel);

        mod.SetOperationProgress(null, "Deleting", "#ff8d8d", "Removing local cache files...", isIndeterminate: true);
        Assert.True(mod.IsOperationInProgress);
        Assert.True(mod.ShowOperationProgress);
        Assert.Equal("Deleting", mod.EffectiveStatusLabel);
        // A running operation disables the actions even though their handlers exist.
        Assert.False(mod.RepairCommand.CanExecute(null));
        Assert.False(mod.OpenWorkshopCommand.CanExecute(null));

        mod.ClearOperationState();
        Assert.False(mod.IsOperationInProgress);
        Assert.Equal("Required", mod.EffectiveStatusLabel);
        // Clearing brings back the Required label and its own brush, not the operation's red.
        Assert.Equal("#F0C96A", mod.StatusBrush);
        Assert.True(mod.RepairCommand.CanExecute(null));
        // No delete handler was given, so delete never becomes available.
        Assert.False(mod.DeleteCommand.CanExecute(null));

        mod.RepairCommand.Execute(null);
        Assert.Same(mod, repaired);
    }

    [Fact]
    public void BusyStatusDisablesEveryActionAndAFinalStatusFreesThem()
    {
        var mod = new LocalWorkshopModViewModel(_ => Task.CompletedTask, _ => Task.CompletedTask, _ => Task.CompletedTask) { WorkshopId = "1" };

        // keepBusy marks the row busy without any progress value, which is enough to disable all
        // three actions.
        mod.SetOperationStatus("Preparing", "#f0c96a", "Preparing local delete...", keepBusy: true);
        Assert.True(mod.IsOperationInProgress);
        Assert.False(mod.CanOpenWorkshopAction || mod.CanRepairAction || mod.CanDeleteAction);

        // Without keepBusy the status is final: the row is freed, the bar is hidden and the text
        // is kept as the operation's details.
        mod.SetOperationStatus("Delete failed", "#ff7a7a", "Access denied");
        Assert.False(mod.IsOperationInProgress);
        Assert.False(mod.ShowOperationProgress);
        Assert.True(mod.CanOpenWorkshopAction && mod.CanRepairAction && mod.CanDeleteAction);
        Assert.Equal("Delete failed", mod.EffectiveStatusLabel);
        Assert.Equal("Access denied", mod.OperationProgressDetails);
    }

    [Fact]
    public void ProgressPercentIsClampedAndEarlyProgressDoesNotReadZero()
    {
        var mod = new LocalWorkshopModViewModel { WorkshopId = "1" };

        // Both ends are handled as on the server mod row: 0.3 reads "<1%" and 140 is capped at
        // "100%".
        mod.SetOperationProgress(0.3, "Downloading", "#7ab8f5");
        Assert.Equal("<1%", mod.OperationProgressText);

        mod.SetOperationProgress(140, "Downloaded", "#62d689");
        Assert.Equal("100%", mod.OperationProgressText);
    }

    /// <summary>
    /// By row: a real name wins, and a name that is only the id gives way to a real folder name.
    /// The generic "addons" folder is passed over in favour of the id. With no name or folder, the
    /// id is shown trimmed.
    /// </summary>
    [Theory]
    [InlineData("Better_Ballistics Pack", "addons", "42", "Better_Ballistics Pack")]
    [InlineData("42", "@Trader", "42", "@Trader")]
    [InlineData("42", "addons", "42", "42")]
    [InlineData("", "", " 42 ", "42")]
    public void TitlePrefersARealNameOverTheIdAndGenericFolders(string name, string folderName, string workshopId, string expected)
    {
        var mod = new LocalWorkshopModViewModel { Name = name, FolderName = folderName, WorkshopId = workshopId };

        Assert.Equal(expected, mod.DisplayTitle);
    }
}
