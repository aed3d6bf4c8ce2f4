/*
 * Builds every service once, by hand, and passes the shared ones (logger, settings, Workshop
 * service, mod state repository) to each consumer, so all of them work on the same instances. The
 * monitor API address comes from the FENRITRA_MONITOR_API_URL environment variable when that
 * variable holds text, and otherwise from InternalSettings. Startup work waits for the window's
 * Loaded event. On exit, the view model is prepared for shutdown before the base exit runs.
 */
using System.Globalization;
using System.Windows;
using FenriTra.App.Services;
using FenriTra.App.ViewModels;
using FenriTra.App.Views;

namespace FenriTra.App;

/// <summary>
/// The composition root: creates the services, the main view model and the window, starts the
/// view model once the window has loaded, and hands a launch asked for on the command line to it.
/// </summary>
public partial class App : Application
{
    private MainViewModel? _mainViewModel;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var monitorApiUrl = Environment.GetEnvironmentVariable("FENRITRA_MONITOR_API_URL");
        // A blank or whitespace-only value counts as unset, and a set value has its surrounding
        // spaces removed.
        var apiBaseUrl = string.IsNullOrWhiteSpace(monitorApiUrl) ? InternalSettings.MonitorApiBaseUrl : monitorApiUrl.Trim();

        var loggingService = new LoggingService();
        var appSettingsService = new AppSettingsService();
        var launcherAuthService = new LauncherAuthService(loggingService);
        var serverCatalogService = new ServerCatalogService(apiBaseUrl, launcherAuthService, loggingService);
        var contactService = new ContactService(apiBaseUrl, loggingService);
        var steamWorkshopService = new SteamWorkshopService(loggingService, appSettingsService);
        var modStateRepository = new ModStateRepository();
        var launchProfileService = new LaunchProfileService(modStateRepository);
        var workshopProvider = new LimitedWorkshopProvider(steamWorkshopService);
        var modValidationService = new ModValidationService(loggingService, workshopProvider, modStateRepository, launchProfileService);

        _mainViewModel = new MainViewModel(
            loggingService,
            appSettingsService,
            serverCatalogService,
            new ServerManifestSyncService(loggingService),
            new ServerQueryService(loggingService),
            steamWorkshopService,
            modValidationService,
            new DayZLauncherService(loggingService),
            contactService,
            new FilePickerService());

        var window = new MainWindow(_mainViewModel, loggingService);
        // The command-line arguments are captured here for StartAsync, which runs only after the
        // window has loaded.
        window.Loaded += async (_, _) => await StartAsync(_mainViewModel, loggingService, e.Args);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The view model is still null if startup failed before it was created.
        _mainViewModel?.PrepareForShutdown();
        base.OnExit(e);
    }

    private static async Task StartAsync(MainViewModel viewModel, ILoggingService loggingService, string[] args)
    {
        await viewModel.InitializeAsync();
        if (viewModel.RequiresDayZSetupPrompt())
        {
            viewModel.SettingsCommand.Execute(null);
        }

        // A launch asked for from the website: "--server <id>" and/or "--connect <ip>:<port>".
        string? serverId = null;
        string? ipAddress = null;
        int? port = null;
        // The loop stops one short of the end because each flag reads the argument after it. A
        // flag given last is therefore ignored, and a repeated flag keeps its later value.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], "--server", StringComparison.OrdinalIgnoreCase))
            {
                serverId = args[index + 1];
            }
            else if (string.Equals(args[index], "--connect", StringComparison.OrdinalIgnoreCase))
            {
                var endpoint = args[index + 1];
                var separatorIndex = endpoint.LastIndexOf(':');
                // LastIndexOf splits at the final colon, so "host:2302" gives host and port 2302.
                // Text with no colon, or with a colon only at index 0, is kept whole as the
                // address with no port. A port that is not a number also leaves port null.
                ipAddress = separatorIndex > 0 ? endpoint[..separatorIndex] : endpoint;
                port = separatorIndex > 0 && int.TryParse(endpoint[(separatorIndex + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPort)
                    ? parsedPort
                    : null;
            }
        }

        // Either flag is enough to start a launch; with neither flag, only the normal startup
        // above happens.
        if (serverId is not null || ipAddress is not null)
        {
            // This runs in the window's async void Loaded handler: a monitor API failure is logged
            // and shown, and the program stays up.
            try
            {
                await viewModel.PlayExternalServerAsync(serverId, ipAddress, port);
            }
            catch (Exception exception)
            {
                loggingService.Error("Website launch failed.", exception);
                viewModel.StatusText = "Website launch failed";
            }
        }
    }
}
