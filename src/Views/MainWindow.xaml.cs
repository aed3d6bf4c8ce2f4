/*
 * Connects the main window to MainViewModel. The constructor makes the view model the binding
 * context and shows the logger's entries in the log list. Each click handler reads what it needs
 * from the clicked element's DataContext and Tag, or from named input boxes, then calls the
 * matching view model method. The handlers are async void, so a click returns to the dispatcher at
 * the first await.
 */
using System.Globalization;
using System.Windows;
using FenriTra.App.Services;
using FenriTra.App.ViewModels;

namespace FenriTra.App.Views;

/// <summary>
/// The one window; every other screen is a panel in it. Everything is bound to MainViewModel
/// except the calls that take arguments and the confirmations, which are the handlers below.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly ILoggingService _loggingService;

    public MainWindow(MainViewModel viewModel, ILoggingService loggingService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _loggingService = loggingService;
        DataContext = viewModel;
        LogList.ItemsSource = loggingService.Entries;
    }

    /// <summary>
    /// The mod row's Tag is the server whose mod list holds it.
    /// </summary>
    private async void OnDownloadServerModClick(object sender, RoutedEventArgs e)
    {
        // Both parts of the pattern must match, so a click from an element whose DataContext or
        // Tag has another type does nothing. CanStartDownload is logged as it stands, before the
        // download is asked for.
        if (sender is FrameworkElement { DataContext: ModItemViewModel mod, Tag: ServerViewModel server })
        {
            _viewModel.LogWebUiServerModAction("download", server, server.Id, mod.CanStartDownload);
            await _viewModel.DownloadServerModAsync(server, mod);
        }
    }

    private void OnStopServerModDownloadClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ModItemViewModel mod, Tag: ServerViewModel server })
        {
            _viewModel.LogWebUiServerModAction("stop", server, server.Id, mod.CanStopDownload);
            // Stopping goes by Workshop id alone; the server is used only for the log entry.
            _viewModel.RequestCancelWorkshopDownload(mod.WorkshopId);
        }
    }

    private async void OnDeleteServerModClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ModItemViewModel mod, Tag: ServerViewModel server })
        {
            // Delete always logs its action as available.
            _viewModel.LogWebUiServerModAction("delete", server, server.Id, true);
            await _viewModel.DeleteServerModAsync(server, mod);
        }
    }

    private async void OnPlayerStatisticsRangeClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ServerViewModel server, Tag: string range })
        {
            await _viewModel.SetPlayerStatisticsRangeAsync(server, range);
        }
    }

    private void OnInfoTabClick(object sender, RoutedEventArgs e)
    {
        // A sender with no string Tag passes null as the tab.
        _viewModel.SetInfoOverlayTab((sender as FrameworkElement)?.Tag as string);
    }

    private async void OnPlayLastConnectedClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure is logged and shown in the status text, as the website launch in App does,
            // so it doesn't escape this async void handler.
            await _viewModel.PlayExternalServerAsync(_viewModel.LastConnectedServerId);
        }
        catch (Exception exception)
        {
            _loggingService.Error("Play last connected server failed.", exception);
            _viewModel.StatusText = "Play last connected server failed";
        }
    }

    private async void OnGoToPageClick(object sender, RoutedEventArgs e)
    {
        // The text is parsed with the user's current culture. Text that doesn't parse does
        // nothing, while any whole number, zero or negative included, is passed on.
        if (int.TryParse(PageNumberBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var page))
        {
            await _viewModel.NavigateToPageAsync(page);
        }
    }

    private void OnCancelLiveIndicatorClick(object sender, RoutedEventArgs e)
    {
        _viewModel.CancelLiveIndicatorProcess();
    }

    private async void OnDeleteAllLocalModsClick(object sender, RoutedEventArgs e)
    {
        // The count and size in the question are read when the box opens, and nothing is deleted
        // unless Yes is chosen.
        var answer = MessageBox.Show(
            this,
            $"Delete all {_viewModel.LocalModCount} local mods ({_viewModel.LocalModsStorageText})?",
            "Delete all local mods",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await _viewModel.DeleteAllLocalModsAsync();
        // The summary shows a warning icon when any deletion failed and an information icon
        // otherwise.
        MessageBox.Show(
            this,
            $"Deleted: {result.DeletedCount}\nFailed: {result.FailedCount}\nFreed: {result.FreedSpace}",
            "Delete all local mods",
            MessageBoxButton.OK,
            result.FailedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private async void OnApplySettingsClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveSettingsEditorAsync();
    }

    private async void OnRefreshDayZAppDataStorageClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.RefreshDayZAppDataStorageAsync();
    }

    private async void OnClearDayZLogFilesClick(object sender, RoutedEventArgs e)
    {
        var (deleted, freed) = await _viewModel.ClearDayZLogFilesAsync();
        DayZToolsResultText.Text = $"Deleted {deleted} log files, freed {freed}.";
    }

    private void OnOpenDayZAppDataFolderClick(object sender, RoutedEventArgs e)
    {
        // The out message is shown whatever the outcome of opening the folder.
        _viewModel.OpenDayZAppDataFolder(out var message);
        DayZToolsResultText.Text = message;
    }

    private async void OnSendContactClick(object sender, RoutedEventArgs e)
    {
        // The three boxes' text is passed untrimmed, empty strings included.
        await _viewModel.SubmitContactAsync(ContactCategoryBox.Text, ContactMessageBox.Text, ContactEmailBox.Text);
    }
}
