/*
 * Main-window view model for a game server launcher, declared partial, so its members also live in
 * other files. It holds the server list, the filter choices, paging, the selected server, the
 * overlay panels and the live download indicator. InitializeAsync loads settings and the mod image
 * cache, starts a facets load alongside the first refresh, then starts the ping timer and the
 * deferred start-up follow-up. A list load goes from the catalog service, through manifest sync
 * and favourite pinning, into new row view models that take over UI state from the old rows.
 * Paging and search commands only change _currentPage or filters and then call QueueRefresh, and
 * BuildServerCatalogQuery turns that state into the next request.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;
using FenriTra.App.ViewModels;
using WinForms = System.Windows.Forms;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Public view-mode values. ResolveApiViewModeFilter sends them to the API unchanged, and
    /// MatchesViewMode looks for them as substrings in a server's name, category and tags.
    /// </summary>
    public const string View1pp = "1pp";
    public const string View3pp = "3pp";
    /// <summary>
    /// Keys for the info overlay tabs; _activeInfoOverlayTab starts on the info tab.
    /// </summary>
    private const string InfoOverlayTabInfo = "info";
    private const string InfoOverlayTabMods = "mods";
    private const string InfoOverlayTabPromotion = "promotion";
    /// <summary>
    /// Status colours kept as #RRGGBB hex strings.
    /// </summary>
    private const string StatusBrushSuccess = "#62d689";
    private const string StatusBrushError = "#ff7a7a";
    private const string StatusBrushCaution = "#ffb14a";
    private const string StatusBrushWarning = "#f0c96a";
    private const string StatusBrushInfo = "#7ab8f5";
    /// <summary>
    /// Display values for SelectedProfileFilter. ResolveApiNameProfileFilter maps each one to a
    /// lowercase API token, and ProfileAll maps to an empty string, which means no profile filter.
    /// </summary>
    public const string ProfileAll = "All";
    public const string ProfilePvp = "PvP";
    public const string ProfilePve = "PvE";
    public const string ProfilePvpPve = "PvP/PvE";
    public const string ProfileOfficial = "Official";
    /// <summary>
    /// Every catalog query asks for this page size. _pageSize is then overwritten by whatever page
    /// size the response reports.
    /// </summary>
    private const int FixedServerPageSize = InternalSettings.MonitorApiPageSize;
    private const string SteamInstallDayZUri = "steam://install/" + SteamAppManifestInspector.DayZAppId;

    private readonly ILoggingService _loggingService;
    private readonly IAppSettingsService _appSettingsService;
    private readonly IServerCatalogService _serverCatalogService;
    private readonly IServerManifestSyncService _serverManifestSyncService;
    private readonly IServerQueryService _serverQueryService;
    private readonly ISteamWorkshopService _steamWorkshopService;
    private readonly IModValidationService _modValidationService;
    private readonly ILauncherService _launcherService;
    private readonly IContactService _contactService;
    private readonly IFilePickerService _filePickerService;
    /// <summary>
    /// Created in the constructor, but started only at the end of InitializeAsync, after the first
    /// refresh.
    /// </summary>
    private readonly DispatcherTimer _pagePingTimer;
    /// <summary>
    /// Both paths sit under a fixed folder in the local application data folder: a directory for
    /// cached mod images and a JSON index file next to it.
    /// </summary>
    private readonly string _modImageCacheDirectory;
    private readonly string _modImageCachePath;
    /// <summary>
    /// Has an initial and maximum count of 1, so it admits one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Separate lock objects, so each guarded piece of state can be locked on its own.
    /// </summary>
    private readonly object _refreshCancellationGate = new();
    private readonly object _queuedRefreshGate = new();
    private readonly object _selectedValidationCancellationGate = new();
    private readonly object _liveIndicatorOperationCancellationGate = new();
    /// <summary>
    /// In the code shown, this lock guards both _serverModLoadTasks and _attemptedServerModLoadIds,
    /// which LoadServersAsync clears together under it.
    /// </summary>
    private readonly object _serverModLoadTasksGate = new();
    /// <summary>
    /// Keyed by server id without regard to case. LoadServersAsync empties it on every list load,
    /// so entries never carry over from one loaded list to the next.
    /// </summary>
    private readonly Dictionary<string, Task> _serverModLoadTasks = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _attemptedServerModLoadIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _serverValidationCompletedAtUtcById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A concurrent dictionary used as a set; only the keys matter and the byte values are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _serverValidationInFlightIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults until InitializeAsync loads the file, so bindings that read settings never see
    /// null.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Replaced as a whole in InitializeAsync by whatever LoadModImageCacheAsync returns.
    /// </summary>
    private Dictionary<string, string> _modImageCache = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _activeWorkshopDownloadBatchIds = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _refreshCancellationSource;
    private CancellationTokenSource? _selectedValidationCancellationSource;
    private CancellationTokenSource? _liveIndicatorOperationCancellationSource;
    private ServerViewModel? _selectedServer;
    private ServerViewModel? _lastConnectedServerPreview;
    private ServerViewModel? _startupDeferredSelectedServer;
    private SettingsViewModel? _settingsEditor;
    private string _serverSearchText = string.Empty;
    /// <summary>
    /// Filters start at "All", which BuildServerCatalogQuery treats as no filter for that field.
    /// </summary>
    private string _selectedStatusFilter = "All";
    private string _selectedMapFilter = "All";
    private string _selectedCountryFilter = "All";
    private string _selectedModFilter = "All";
    private string _selectedViewModeFilter = "All";
    private string _selectedProfileFilter = ProfileAll;
    /// <summary>
    /// The profile token the current list was fetched with. MatchesProfile compares against it to
    /// skip local profile matching when the server already applied that profile.
    /// </summary>
    private string _loadedProfileFilter = string.Empty;
    private string _modSearchText = string.Empty;
    private string _statusText = string.Empty;
    private string _playerName = string.Empty;
    private string _activePanel = "Home";
    private string _activeInfoOverlayTab = InfoOverlayTabInfo;
    private string _contactStatusMessage = string.Empty;
    private string _liveDownloadIndicatorTitle = string.Empty;
    private string _liveDownloadIndicatorDetails = string.Empty;
    private double? _liveDownloadIndicatorPercent;
    /// <summary>
    /// Placeholder text until the real size is computed.
    /// </summary>
    private string _dayZAppDataStorageText = "0 B";
    private string _dayZFileStatusText = "DayZ file status is unknown.";
    private string _dayZFileStatusDetails = string.Empty;
    private string _dayZFileStatusKind = "unknown";
    /// <summary>
    /// Paging state taken from the last catalog response and read by TotalPages, HasNextPage and
    /// the page buttons.
    /// </summary>
    private long _totalServerItems;
    private int _currentPage = 1;
    private int _pageSize = FixedServerPageSize;
    /// <summary>
    /// Page numbers shown on the five page buttons; 0 means the button is hidden.
    /// </summary>
    private int _pageButton1;
    private int _pageButton2;
    private int _pageButton3;
    private int _pageButton4;
    private int _pageButton5;
    private int _serverListLoadingCount;
    /// <summary>
    /// Counters that mark a new generation of work. In the code shown, LoadServersAsync bumps
    /// _pagePingRefreshVersion on each list load.
    /// </summary>
    private int _refreshRequestVersion;
    private int _modCountRefreshVersion;
    private int _refreshEnrichmentVersion;
    private int _visibleServerValidationVersion;
    private int _pagePingRefreshVersion;
    private int _nextPagePingServerIndex;
    private int _selectedServerValidationVersion;
    private int _liveDownloadIndicatorBatchVersion;
    private bool _isServerListLoading;
    private bool _hasQueuedRefreshRequest;
    private bool _isQueuedRefreshWorkerRunning;
    private bool _isPagePingRefreshInProgress;
    /// <summary>
    /// True until the start-up settle delay ends; a server selected before then is validated by
    /// RunDeferredStartupFollowUpAsync instead of at once.
    /// </summary>
    private bool _deferStartupFollowUpWork = true;
    private bool _startupApiModRefreshQueued;
    private bool _suppressNextSelectedServerSelectionValidation;
    private bool _suppressLiveDownloadIndicatorForCurrentBatch;
    private bool _isLiveDownloadIndicatorVisible;
    private bool _isLiveDownloadIndicatorIndeterminate;
    private bool _isLiveDownloadIndicatorCancelable;
    private bool _isPreparingForShutdown;
    private bool _contactStatusIsError;
    private bool _isContactSubmitting;
    private bool _isLaunchInProgress;

    /// <summary>
    /// Only stores the services, builds the cache paths, creates the commands with their enable
    /// checks, and wires the ping timer without starting it. No I/O happens until InitializeAsync.
    /// </summary>
    public MainViewModel(
        ILoggingService loggingService,
        IAppSettingsService appSettingsService,
        IServerCatalogService serverCatalogService,
        IServerManifestSyncService serverManifestSyncService,
        IServerQueryService serverQueryService,
        ISteamWorkshopService steamWorkshopService,
        IModValidationService modValidationService,
        ILauncherService launcherService,
        IContactService contactService,
        IFilePickerService filePickerService)
    {
        _loggingService = loggingService;
        _appSettingsService = appSettingsService;
        _serverCatalogService = serverCatalogService;
        _serverManifestSyncService = serverManifestSyncService;
        _serverQueryService = serverQueryService;
        _steamWorkshopService = steamWorkshopService;
        _modValidationService = modValidationService;
        _launcherService = launcherService;
        _contactService = contactService;
        _filePickerService = filePickerService;

        // The application's data root under the local application data folder.
        var appDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyviRio", "FenriTra");
        _modImageCacheDirectory = Path.Combine(appDataRoot, "ModImages");
        _modImageCachePath = Path.Combine(appDataRoot, "mod-image-cache.json");

        MainActionCommand = new AsyncRelayCommand(ExecuteMainActionAsync, CanExecuteMainAction);
        PlayCommand = new AsyncRelayCommand(PlayAsync);
        ValidateModsCommand = new AsyncRelayCommand(ValidateSelectedServerAsync);
        UpdateModsCommand = new AsyncRelayCommand(UpdateModsAsync);
        // Enabled only while Servers is non-empty. LoadServersAsync raises CanExecuteChanged after
        // it replaces the list.
        UpdateAllModsCommand = new AsyncRelayCommand(UpdateAllModsAsync, () => Servers.Count > 0);
        InfoCommand = new AsyncRelayCommand(OpenSelectedServerInfoAsync);
        CloseOverlayCommand = new RelayCommand(CloseOverlay);
        SearchCommand = new AsyncRelayCommand(SearchServersAsync);
        ResetFiltersCommand = new AsyncRelayCommand(ResetServerFiltersAsync);
        SettingsCommand = new AsyncRelayCommand(() => OpenSettingsAsync());
        ModsCommand = new AsyncRelayCommand(OpenModsAsync);
        ContactCommand = new AsyncRelayCommand(OpenContactAsync);
        // First and Previous share the HasPreviousPage check, and Next and Last share HasNextPage.
        // RefreshPaginationBindings re-raises all of them after each load.
        FirstPageCommand = new AsyncRelayCommand(GoToFirstPageAsync, () => HasPreviousPage);
        PreviousPageCommand = new AsyncRelayCommand(GoToPreviousPageAsync, () => HasPreviousPage);
        NextPageCommand = new AsyncRelayCommand(GoToNextPageAsync, () => HasNextPage);
        LastPageCommand = new AsyncRelayCommand(GoToLastPageAsync, () => HasNextPage);
        // Each page button is enabled only for a page in range that is not the current one, so a
        // hidden button holding 0 is always disabled.
        PageButton1Command = new AsyncRelayCommand(GoToPageButton1Async, () => CanGoToPage(PageButton1));
        PageButton2Command = new AsyncRelayCommand(GoToPageButton2Async, () => CanGoToPage(PageButton2));
        PageButton3Command = new AsyncRelayCommand(GoToPageButton3Async, () => CanGoToPage(PageButton3));
        PageButton4Command = new AsyncRelayCommand(GoToPageButton4Async, () => CanGoToPage(PageButton4));
        PageButton5Command = new AsyncRelayCommand(GoToPageButton5Async, () => CanGoToPage(PageButton5));

        _pagePingTimer = new DispatcherTimer { Interval = PagePingRefreshInterval };
        _pagePingTimer.Tick += OnPagePingTimerTick;
    }

    /// <summary>
    /// Holds the loaded page plus any pinned favourites. ReplaceLoadedServers refills it on each
    /// load rather than merging.
    /// </summary>
    public ObservableCollection<ServerViewModel> Servers { get; } = new();

    public ObservableCollection<LocalWorkshopModViewModel> LocalMods { get; } = new();

    /// <summary>
    /// Each option list starts with "All", so a valid selection exists before LoadServerFacetsAsync
    /// fills in the real values.
    /// </summary>
    public ObservableCollection<string> ServerStatusFilterOptions { get; } = new() { "All" };

    public ObservableCollection<string> ServerMapFilterOptions { get; } = new() { "All" };

    public ObservableCollection<string> ServerCountryFilterOptions { get; } = new() { "All" };

    public ObservableCollection<string> ServerModFilterOptions { get; } = new() { "All" };

    public AsyncRelayCommand MainActionCommand { get; }

    public AsyncRelayCommand PlayCommand { get; }

    public AsyncRelayCommand ValidateModsCommand { get; }

    public AsyncRelayCommand UpdateModsCommand { get; }

    public AsyncRelayCommand UpdateAllModsCommand { get; }

    public AsyncRelayCommand InfoCommand { get; }

    public RelayCommand CloseOverlayCommand { get; }

    public AsyncRelayCommand SearchCommand { get; }

    public AsyncRelayCommand ResetFiltersCommand { get; }

    public AsyncRelayCommand SettingsCommand { get; }

    public AsyncRelayCommand ModsCommand { get; }

    public AsyncRelayCommand ContactCommand { get; }

    public AsyncRelayCommand FirstPageCommand { get; }

    public AsyncRelayCommand PreviousPageCommand { get; }

    public AsyncRelayCommand NextPageCommand { get; }

    public AsyncRelayCommand LastPageCommand { get; }

    public AsyncRelayCommand PageButton1Command { get; }

    public AsyncRelayCommand PageButton2Command { get; }

    public AsyncRelayCommand PageButton3Command { get; }

    public AsyncRelayCommand PageButton4Command { get; }

    public AsyncRelayCommand PageButton5Command { get; }

    /// <summary>
    /// A new server is validated at once, unless the launch path asked to skip that one selection,
    /// or start-up is still settling, in which case RunDeferredStartupFollowUpAsync validates it.
    /// </summary>
    public ServerViewModel? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // Setting the same server again does nothing: no notifications and no validation.
            if (!SetProperty(ref _selectedServer, value))
            {
                return;
            }

            // These values are computed from the selection, so they are re-raised on every change.
            RaisePropertyChanged(nameof(SelectedServerStatusLine));
            RaisePropertyChanged(nameof(MainActionButtonText));
            RaisePropertyChanged(nameof(ReadySummary));
            RefreshCommandStates();
            // Clearing the selection updates the bindings but starts no validation.
            if (value is null)
            {
                return;
            }

            // A one-shot flag: it is cleared here, so it skips exactly one selection.
            if (_suppressNextSelectedServerSelectionValidation)
            {
                _suppressNextSelectedServerSelectionValidation = false;
                return;
            }

            // During start-up only the latest selected server is remembered; a later selection
            // overwrites an earlier one.
            if (_deferStartupFollowUpWork)
            {
                _startupDeferredSelectedServer = value;
                return;
            }

            QueueSelectedServerSelectionValidation();
        }
    }

    public string ServerSearchText
    {
        get => _serverSearchText;
        set
        {
            // Null becomes an empty string, so the Trim calls in MatchesSearch and
            // BuildServerCatalogQuery never see null. Raising FilteredServers re-filters the
            // loaded rows locally; no catalog request is made until a refresh runs.
            if (SetProperty(ref _serverSearchText, value ?? string.Empty))
            {
                RaisePropertyChanged(nameof(FilteredServers));
            }
        }
    }

    public string SelectedStatusFilter
    {
        get => _selectedStatusFilter;
        // The filter setters only store the value. The API query is rebuilt from them when the
        // next refresh calls BuildServerCatalogQuery.
        set => SetProperty(ref _selectedStatusFilter, value);
    }

    public string SelectedMapFilter
    {
        get => _selectedMapFilter;
        set => SetProperty(ref _selectedMapFilter, value);
    }

    public string SelectedCountryFilter
    {
        get => _selectedCountryFilter;
        set => SetProperty(ref _selectedCountryFilter, value);
    }

    public string SelectedModFilter
    {
        get => _selectedModFilter;
        set => SetProperty(ref _selectedModFilter, value);
    }

    public string SelectedViewModeFilter
    {
        get => _selectedViewModeFilter;
        set => SetProperty(ref _selectedViewModeFilter, value);
    }

    public string SelectedProfileFilter
    {
        get => _selectedProfileFilter;
        set => SetProperty(ref _selectedProfileFilter, value);
    }

    public bool IsServerListLoading
    {
        get => _isServerListLoading;
        private set => SetProperty(ref _isServerListLoading, value);
    }

    /// <summary>
    /// Read-only for bindings. The navigation methods write _currentPage directly, and
    /// RefreshPaginationBindings raises the change after a load.
    /// </summary>
    public int CurrentPage => _currentPage;

    /// <summary>
    /// The ceiling of total over page size: 45 servers at 20 a page give 3 pages.
    /// </summary>
    public int TotalPages => (int)((_totalServerItems + _pageSize - 1) / _pageSize);

    public long TotalServerItems => _totalServerItems;

    public bool HasPreviousPage => CurrentPage > 1;

    /// <summary>
    /// False when there are no items, because TotalPages is then 0 and CurrentPage is at least 1
    /// after a load.
    /// </summary>
    public bool HasNextPage => CurrentPage < TotalPages;

    /// <summary>
    /// Math.Max keeps an empty result readable: 0 servers shows "Page 1 of 1 (0 servers)".
    /// </summary>
    public string PageSummary => $"Page {CurrentPage} of {Math.Max(1, TotalPages)} ({TotalServerItems} servers)";

    public int PageButton1 => _pageButton1;

    public int PageButton2 => _pageButton2;

    public int PageButton3 => _pageButton3;

    public int PageButton4 => _pageButton4;

    public int PageButton5 => _pageButton5;

    /// <summary>
    /// Visible only when UpdatePageButtons gave the button a page number.
    /// </summary>
    public bool IsPageButton1Visible => PageButton1 > 0;

    public bool IsPageButton2Visible => PageButton2 > 0;

    /// <summary>
    /// Reads the selected server's own summary; SelectedServer re-raises this on every change.
    /// </summary>
    public string ReadySummary => SelectedServer?.ValidationSummary ?? "No server selected";

    public ServerViewModel? LastConnectedServerPreview
    {
        get => _lastConnectedServerPreview;
        private set
        {
            if (SetProperty(ref _lastConnectedServerPreview, value))
            {
                // The snapshot may fall back to this preview, so it is re-raised whenever the
                // preview changes.
                RaisePropertyChanged(nameof(LastConnectedServerSnapshot));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        // Other types in the same assembly can set this directly.
        internal set => SetProperty(ref _statusText, value);
    }

    public bool IsLiveDownloadIndicatorVisible
    {
        get => _isLiveDownloadIndicatorVisible;
        private set => SetProperty(ref _isLiveDownloadIndicatorVisible, value);
    }

    public bool IsLiveDownloadIndicatorIndeterminate
    {
        get => _isLiveDownloadIndicatorIndeterminate;
        private set => SetProperty(ref _isLiveDownloadIndicatorIndeterminate, value);
    }

    public bool IsLiveDownloadIndicatorCancelable
    {
        get => _isLiveDownloadIndicatorCancelable;
        private set => SetProperty(ref _isLiveDownloadIndicatorCancelable, value);
    }

    public string LiveDownloadIndicatorTitle
    {
        get => _liveDownloadIndicatorTitle;
        private set => SetProperty(ref _liveDownloadIndicatorTitle, value);
    }

    public string LiveDownloadIndicatorDetails
    {
        get => _liveDownloadIndicatorDetails;
        private set => SetProperty(ref _liveDownloadIndicatorDetails, value);
    }

    public double? LiveDownloadIndicatorPercent
    {
        get => _liveDownloadIndicatorPercent;
        private set => SetProperty(ref _liveDownloadIndicatorPercent, value);
    }

    /// <summary>
    /// Any panel name other than "Home" counts as an open overlay, even one OverlayTitle does not
    /// know and shows with an empty title.
    /// </summary>
    public bool IsOverlayOpen => !string.Equals(_activePanel, "Home", StringComparison.Ordinal);

    public bool IsSettingsOpen => string.Equals(_activePanel, "Settings", StringComparison.Ordinal);

    public bool IsModsOpen => string.Equals(_activePanel, "Mods", StringComparison.Ordinal);

    public bool IsInfoOpen => string.Equals(_activePanel, "Info", StringComparison.Ordinal);

    public bool IsContactOpen => string.Equals(_activePanel, "Contact", StringComparison.Ordinal);

    public string OverlayTitle => _activePanel switch
    {
        "Info" => "Server Info",
        "Mods" => "Local Mods",
        "Contact" => "Contact",
        "Settings" => "Settings",
        _ => string.Empty
    };

    public string ActiveInfoOverlayTab => _activeInfoOverlayTab;

    public SettingsViewModel? SettingsEditor
    {
        get => _settingsEditor;
        private set
        {
            if (SetProperty(ref _settingsEditor, value))
            {
                // UiScalePercent reads the editor's value first, so swapping the editor changes
                // the scale shown.
                RaisePropertyChanged(nameof(UiScalePercent));
            }
        }
    }

    public string ContactStatusMessage => _contactStatusMessage;

    public bool ContactStatusIsError => _contactStatusIsError;

    public bool IsContactSubmitting => _isContactSubmitting;

    /// <summary>
    /// Each change is stored as the in-game name and saved at once.
    /// </summary>
    public string PlayerName
    {
        get => _playerName;
        set
        {
            if (!SetProperty(ref _playerName, value))
            {
                return;
            }

            // The name is written into the shared settings first, then saved on every accepted
            // change. The save task is discarded, so the setter never waits for it.
            _settings.IngameName = value;
            _ = SavePlayerNameAsync();
        }
    }

    public string ModSearchText
    {
        get => _modSearchText;
        set
        {
            if (SetProperty(ref _modSearchText, value))
            {
                RaisePropertyChanged(nameof(FilteredLocalMods));
            }
        }
    }

    /// <summary>
    /// The same sequence as FilteredServers, because paging is done by the catalog request and not
    /// in memory.
    /// </summary>
    private IEnumerable<ServerViewModel> PagedServers => FilteredServers;

    private IEnumerable<ServerViewModel> FavoriteServers => Servers.Where(server => server.IsFavorite);

    public bool IsPageButton3Visible => PageButton3 > 0;

    public bool IsPageButton4Visible => PageButton4 > 0;

    public bool IsPageButton5Visible => PageButton5 > 0;

    /// <summary>
    /// Each Current flag also needs the button to be visible, so a hidden button holding 0 never
    /// counts as current.
    /// </summary>
    public bool IsPageButton1Current => IsPageButton1Visible && PageButton1 == CurrentPage;

    public bool IsPageButton2Current => IsPageButton2Visible && PageButton2 == CurrentPage;

    public bool IsPageButton3Current => IsPageButton3Visible && PageButton3 == CurrentPage;

    public bool IsPageButton4Current => IsPageButton4Visible && PageButton4 == CurrentPage;

    public bool IsPageButton5Current => IsPageButton5Visible && PageButton5 == CurrentPage;

    public string SelectedServerStatusLine => SelectedServer is null
        ? "Nincs szerver kivalasztva"
        : $"{SelectedServer.ServerStatusText} | Ping: {SelectedServer.PingText}";

    public int LocalModCount => LocalMods.Count;

    /// <summary>
    /// Adds up the sizes of all local mods, not only those that pass the search, before formatting.
    /// </summary>
    public string LocalModsStorageText => FormatBytes(LocalMods.Sum(mod => mod.SizeBytes));

    /// <summary>
    /// The editor's value wins while settings are being edited, and the result is kept between 70
    /// and 100: a stored 120 shows as 100 and a 50 as 70.
    /// </summary>
    public int UiScalePercent => Math.Clamp(SettingsEditor?.UiScalePercent ?? _settings.UiScalePercent, 70, 100);

    public string LastConnectedServerId => _settings.LastConnectedServerId;

    /// <summary>
    /// Prefers the loaded server whose id matches the last connected id, falls back to the preview,
    /// and passes that server's Model to CreateServerSnapshot.
    /// </summary>
    public LauncherServer? LastConnectedServerSnapshot => CreateServerSnapshot((FindLoadedServerById(LastConnectedServerId) ?? LastConnectedServerPreview)?.Model);

    public string DayZAppDataStorageText
    {
        get => _dayZAppDataStorageText;
        private set => SetProperty(ref _dayZAppDataStorageText, value);
    }

    public string DayZFileStatusText
    {
        get => _dayZFileStatusText;
        private set => SetProperty(ref _dayZFileStatusText, value);
    }

    public string DayZFileStatusDetails
    {
        get => _dayZFileStatusDetails;
        private set => SetProperty(ref _dayZFileStatusDetails, value);
    }

    public string DayZFileStatusKind
    {
        get => _dayZFileStatusKind;
        private set => SetProperty(ref _dayZFileStatusKind, value);
    }

    /// <summary>
    /// Keeps the rows that match the search and are not hidden, then sorts favourites (0) before
    /// promoted servers (1) before the rest (2). Within each group the original index keeps catalog
    /// order: for rows [A plain, B promoted, C favourite, D promoted] the result is C, B, D, A.
    /// </summary>
    public IEnumerable<ServerViewModel> FilteredServers => Servers
        .Select((server, index) => new { server, index })
        .Where(item => MatchesSearch(item.server) && !ShouldHideServerFromList(item.server))
        .OrderBy(item => GetServerPriority(item.server))
        .ThenBy(item => item.index)
        .Select(item => item.server);

    /// <summary>
    /// An empty or whitespace search shows every local mod; otherwise it matches the display title
    /// without regard to case.
    /// </summary>
    public IEnumerable<LocalWorkshopModViewModel> FilteredLocalMods => LocalMods
        .Where(mod => string.IsNullOrWhiteSpace(ModSearchText) || mod.DisplayTitle.Contains(ModSearchText, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The checks run in a fixed order and the first match wins. For example, an offline server
    /// with missing mods shows "Server Offline", and a server with both unknown and missing mods
    /// shows "Verify Mods".
    /// </summary>
    public string MainActionButtonText
    {
        get
        {
            if (IsLaunchInProgress)
            {
                return "Starting...";
            }

            var server = SelectedServer;
            if (server is null)
            {
                return "PLAY";
            }

            if (!server.IsOnline)
            {
                return "Server Offline";
            }

            if (server.IsModCatalogLoading || server.HasDeferredModCatalog)
            {
                return "Check Mods";
            }

            if (server.IsModListUnavailableFromQuery || server.UnknownCount > 0)
            {
                return "Verify Mods";
            }

            if (server.MissingCount > 0 || server.OutdatedCount > 0)
            {
                return "Update & Play";
            }

            return "PLAY";
        }
    }

    public bool IsLaunchInProgress
    {
        get => _isLaunchInProgress;
        private set
        {
            // Only a real change re-raises the button text and re-evaluates the command states.
            if (!SetProperty(ref _isLaunchInProgress, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(MainActionButtonText));
            RefreshCommandStates();
        }
    }

    public async Task InitializeAsync()
    {
        try
        {
            // Settings load first because every later step, including the logging setup and the
            // refresh, reads _settings.
            _settings = await _appSettingsService.LoadAsync();
            _modImageCache = await LoadModImageCacheAsync();

            _loggingService.Info($"Config load complete from {_appSettingsService.SettingsFilePath}.");
            // Runs before the Debug lines below, so those lines are written under the configured
            // logging settings.
            ApplyConfiguredLoggingSettings();
            _loggingService.Debug($"App base directory: {AppContext.BaseDirectory}");
            _loggingService.Debug($"DayZ install path: {_settings.DayZInstallPath}");
            _loggingService.Debug($"DayZ executable path: {_settings.DayZExecutablePath}");
            _loggingService.Debug($"Steam path: {_settings.SteamPath}");
            _loggingService.Debug($"Workshop path: {_settings.SteamWorkshopContentPath}");
            _loggingService.Debug($"Profile path: {_settings.DayZProfilePath}");
            _loggingService.Debug($"DayZ AppData path: {_settings.DayZAppDataPath}");
            _loggingService.Debug($"Launcher options: NoSplash={_settings.NoSplash}, NoBenchmark={_settings.NoBenchmark}, NoPause={_settings.NoPause}, WindowMode={_settings.WindowMode}, ScriptDebug={_settings.ScriptDebug}, SkipBattlEye={_settings.SkipBattlEye}, RunAsAdmin={_settings.RunAsAdmin}, DiscordPresence={_settings.DiscordPresence}, QueryThreads={_settings.QueryThreads}, WorkshopFreshnessCheck={_settings.EnableSteamWorkshopFreshnessCheck}");
            _loggingService.Debug($"Additional parameters: {_settings.AdditionalParameters}");
            _loggingService.Debug($"Additional mods: {_settings.AdditionalMods}");
            RefreshDayZFileStatusFromSettings();

            await ApplySettingsToRuntimeStateAsync();

            // The facets load starts without being awaited and runs alongside the first refresh.
            // Its task is then handed to CompleteStartupFacetsLoadAsync so a failure is logged
            // rather than lost.
            var facetsLoadTask = LoadServerFacetsAsync();
            _loggingService.Info("Automatic refresh triggered on startup.");
            await RefreshAsync();
            await RefreshLastConnectedServerPreviewFromCatalogAsync();
            // Pinging starts only once the first list is loaded.
            _pagePingTimer.Start();
            _ = CompleteStartupFacetsLoadAsync(facetsLoadTask);
            // Started without being awaited; it validates any server selected while
            // _deferStartupFollowUpWork was still set.
            _ = RunDeferredStartupFollowUpAsync();
        }
        catch (Exception exception)
        {
            // A failure in any step above ends start-up here. Settings keep whatever was loaded
            // before the failure, or the defaults if loading itself failed.
            _loggingService.Error("Application initialization failed.", exception);
            StatusText = "Initialization failed";
        }
    }

    /// <summary>
    /// True when no DayZ executable path can be resolved from the current settings.
    /// </summary>
    public bool RequiresDayZSetupPrompt() =>
        string.IsNullOrWhiteSpace(ResolveConfiguredDayZExecutablePath(_settings));

    /// <summary>
    /// Awaits the start-up facets task and turns any failure into a warning log, so the
    /// fire-and-forget call in InitializeAsync never throws.
    /// </summary>
    private async Task CompleteStartupFacetsLoadAsync(Task facetsLoadTask)
    {
        try
        {
            await facetsLoadTask;
        }
        catch (Exception exception)
        {
            _loggingService.Warn($"Deferred server facets load failed after startup: {exception.Message}");
        }
    }

    private async Task LoadServersAsync(ServerCatalogQuery? query = null, CancellationToken cancellationToken = default)
    {
        // The previous rows, the selected server's snapshot and its id are captured before any
        // await. They are used to carry UI state over to the new rows and to restore the
        // selection.
        var previousServers = Servers.ToList();
        var previousSelectedServerSnapshot = CreateServerSnapshot(SelectedServer?.Model);
        var previousSelectedServerId = SelectedServer?.Id ?? string.Empty;

        // Cancellation is checked between each stage, so a superseded load stops before it touches
        // Servers.
        cancellationToken.ThrowIfCancellationRequested();
        var serverPage = await _serverCatalogService.LoadAsync(query, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var syncedServers = await _serverManifestSyncService.SyncAsync(serverPage.Items, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // May put favourite servers from outside the catalog page at the front; see
        // BuildDisplayServerListAsync.
        var displayServers = await BuildDisplayServerListAsync(syncedServers, query, cancellationToken);

        // Favourite ids are compared without regard to case, the same as server ids elsewhere.
        var favorites = new HashSet<string>(_settings.FavoriteServerIds, StringComparer.OrdinalIgnoreCase);
        var loadedServers = new List<ServerViewModel>(displayServers.Count);

        foreach (var item in displayServers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var viewModel = CreateServerViewModel(item);
            // A new row that matches an old one takes over the old row's UI state, so reloading
            // the page does not reset it.
            var previousServer = FindMatchingServer(previousServers, item);
            if (previousServer is not null)
            {
                viewModel.AdoptUiStateFrom(previousServer);
            }

            viewModel.SetFavorite(favorites.Contains(viewModel.Id));
            RefreshCachedServerSnapshots(viewModel);
            loadedServers.Add(viewModel);
        }

        // The last cancellation check. From here on the task maps, the list, the paging and the
        // selection are all updated together.
        cancellationToken.ThrowIfCancellationRequested();

        lock (_serverModLoadTasksGate)
        {
            _serverModLoadTasks.Clear();
            _attemptedServerModLoadIds.Clear();
        }
        // Bumping the ping version and going back to index 0 makes page pinging start over on the
        // new list.
        _pagePingRefreshVersion++;
        _nextPagePingServerIndex = 0;

        // Records which profile the server already applied, for MatchesProfile. An empty string
        // means none.
        _loadedProfileFilter = query?.NameProfile?.Trim() ?? string.Empty;
        ReplaceLoadedServers(loadedServers);
        RaisePropertyChanged(nameof(FilteredServers));

        // The response is clamped: a page of 0 becomes 1, a page size of 0 becomes 1 so TotalPages
        // never divides by zero, and a negative total becomes 0.
        _currentPage = Math.Max(1, serverPage.Page);
        _pageSize = Math.Max(1, serverPage.PageSize);
        _totalServerItems = Math.Max(0, serverPage.TotalItems);
        RefreshPaginationBindings();

        var hasActiveCatalogFilters = HasActiveServerCatalogFilters(query);
        // The selection falls back in order: the previously selected server, then the last
        // selected id from settings, then the first row. The first row is used only when no
        // catalog filter is active, so a filtered list with no match leaves nothing selected.
        SelectedServer = FindMatchingServer(loadedServers, previousSelectedServerSnapshot, previousSelectedServerId)
            ?? loadedServers.FirstOrDefault(server => string.Equals(server.Id, _settings.LastSelectedServerId, StringComparison.OrdinalIgnoreCase))
            ?? (!hasActiveCatalogFilters ? loadedServers.FirstOrDefault() : null);

        RefreshLastConnectedServerFromLoadedServers();

        // The term comes from the query, not the text box. When the search was turned into a
        // country code, Search is empty and the message leaves out the term.
        var term = query?.Search.Trim() ?? string.Empty;
        StatusText = loadedServers.Count == 0
            ? "No servers configured"
            : term.Length > 0
                ? $"Loaded {loadedServers.Count} servers for \"{term}\""
                : $"Loaded {loadedServers.Count} servers";
        UpdateAllModsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Clears the list and refills it in order, so bindings see one reset followed by one add per
    /// server.
    /// </summary>
    private void ReplaceLoadedServers(IReadOnlyList<ServerViewModel> nextServers)
    {
        Servers.Clear();
        foreach (var server in nextServers)
        {
            Servers.Add(server);
        }
    }

    /// <summary>
    /// Goes back to page 1 and returns at once; the new list arrives whenever the queued refresh
    /// runs.
    /// </summary>
    private async Task SearchServersAsync()
    {
        _currentPage = 1;
        QueueRefresh();
        await Task.CompletedTask;
    }

    private async Task<IReadOnlyList<LauncherServer>> BuildDisplayServerListAsync(
        IReadOnlyList<LauncherServer> servers,
        ServerCatalogQuery? query,
        CancellationToken cancellationToken)
    {
        // Favourites are pinned only on an unfiltered first page when favourites exist. A null
        // query counts as page 1 with no filters.
        if (servers.Count == 0 || HasActiveServerCatalogFilters(query) || query?.Page is > 1 || _settings.FavoriteServerIds.Count == 0)
        {
            return servers;
        }

        var displayServers = new List<LauncherServer>(servers.Count + _settings.FavoriteServerIds.Count);
        var favoriteSnapshots = await LoadMissingFavoriteServerSnapshotsAsync(servers, cancellationToken);
        displayServers.AddRange(favoriteSnapshots);
        // Catalog rows that ServerMatches pairs with a pinned snapshot are dropped, so a server
        // does not appear twice. For example, with favourites A (already on the page) and B (not
        // on it), only B is fetched and put in front, while A stays in its catalog position.
        displayServers.AddRange(servers.Where(server => !favoriteSnapshots.Any(favorite => ServerMatches(favorite, server))));
        return displayServers;
    }

    /// <summary>
    /// Fetches the details of each favourite that is missing from the loaded page, one at a time,
    /// syncs them, and marks each result as a cached favourite snapshot. Ids already present, blank
    /// ids and duplicates are skipped.
    /// </summary>
    private async Task<IReadOnlyList<LauncherServer>> LoadMissingFavoriteServerSnapshotsAsync(
        IReadOnlyList<LauncherServer> loadedServers,
        CancellationToken cancellationToken)
    {
        var snapshots = new List<LauncherServer>();
        foreach (var favoriteServerId in _settings.FavoriteServerIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Ids are trimmed before use, so " 123 " is looked up as "123".
            var normalizedServerId = favoriteServerId?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedServerId)
                || loadedServers.Any(server => string.Equals(server.Id, normalizedServerId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            try
            {
                var details = await _serverCatalogService.LoadServerDetailsAsync(new LauncherServer
                {
                    Id = normalizedServerId
                }, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Favourites whose details are not usable are skipped without a log entry.
                if (!HasUsableServerDetails(details))
                {
                    continue;
                }

                var syncedDetails = await _serverManifestSyncService.SyncAsync([details], cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Falls back to the unsynced details when the sync returns nothing.
                var resolvedDetails = syncedDetails.FirstOrDefault() ?? details;
                var snapshot = CreateServerSnapshot(resolvedDetails, isCachedFavoriteSnapshot: true);
                if (snapshot is not null && snapshots.All(existing => !ServerMatches(existing, snapshot)))
                {
                    snapshots.Add(snapshot);
                }
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is not OperationCanceledException)
            {
                _loggingService.Warn($"Failed to load favorite server '{normalizedServerId}' for default list pinning. Reason: {exception.Message}");
            }
        }

        return snapshots;
    }

    /// <summary>
    /// A query counts as filtered when any of its text fields is non-blank. Page and page size do
    /// not count, and a null query means no filters.
    /// </summary>
    private static bool HasActiveServerCatalogFilters(ServerCatalogQuery? query) =>
        query is not null
        && (!string.IsNullOrWhiteSpace(query.Search)
            || !string.IsNullOrWhiteSpace(query.NameProfile)
            || !string.IsNullOrWhiteSpace(query.Status)
            || !string.IsNullOrWhiteSpace(query.ViewMode)
            || !string.IsNullOrWhiteSpace(query.Map)
            || !string.IsNullOrWhiteSpace(query.CountryCode)
            || !string.IsNullOrWhiteSpace(query.Mod));

    /// <summary>
    /// Resets every filter through its setter, so bindings update, then goes back to page 1 and
    /// queues a refresh.
    /// </summary>
    private async Task ResetServerFiltersAsync()
    {
        ServerSearchText = string.Empty;
        SelectedStatusFilter = "All";
        SelectedMapFilter = "All";
        SelectedCountryFilter = "All";
        SelectedModFilter = "All";
        SelectedProfileFilter = ProfileAll;
        SelectedViewModeFilter = "All";
        _currentPage = 1;
        QueueRefresh();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the option lists from the catalog facets. Any current selection that is no longer
    /// offered, compared without regard to case, goes back to "All". No refresh is queued here.
    /// </summary>
    private async Task LoadServerFacetsAsync()
    {
        var facets = await _serverCatalogService.GetFacetsAsync();
        ReplaceOptions(ServerStatusFilterOptions, facets.Statuses);
        ReplaceOptions(ServerMapFilterOptions, facets.Maps);
        ReplaceOptions(ServerCountryFilterOptions, facets.Countries);
        ReplaceOptions(ServerModFilterOptions, facets.Mods);

        if (!ServerStatusFilterOptions.Contains(SelectedStatusFilter, StringComparer.OrdinalIgnoreCase))
        {
            SelectedStatusFilter = "All";
        }

        if (!ServerMapFilterOptions.Contains(SelectedMapFilter, StringComparer.OrdinalIgnoreCase))
        {
            SelectedMapFilter = "All";
        }

        if (!ServerCountryFilterOptions.Contains(SelectedCountryFilter, StringComparer.OrdinalIgnoreCase))
        {
            SelectedCountryFilter = "All";
        }

        if (!ServerModFilterOptions.Contains(SelectedModFilter, StringComparer.OrdinalIgnoreCase))
        {
            SelectedModFilter = "All";
        }
    }

    /// <summary>
    /// Turns the current filter state into an API query. Selections of "All" become empty strings,
    /// and the page number is at least 1.
    /// </summary>
    private ServerCatalogQuery BuildServerCatalogQuery()
    {
        var search = ServerSearchText.Trim();
        // The search text is treated as a possible country code only while the country filter is
        // "All".
        var countryCodeFromSearch = IsAllFilter(SelectedCountryFilter)
            ? ResolveCountryCodeFromSearchTerm(search)
            : string.Empty;

        return new ServerCatalogQuery
        {
            Search = string.IsNullOrWhiteSpace(countryCodeFromSearch) ? search : string.Empty,
            NameProfile = ResolveApiNameProfileFilter(),
            Status = IsAllFilter(SelectedStatusFilter) ? string.Empty : SelectedStatusFilter.Trim(),
            ViewMode = ResolveApiViewModeFilter(),
            Map = IsAllFilter(SelectedMapFilter) ? string.Empty : SelectedMapFilter.Trim(),
            CountryCode = IsAllFilter(SelectedCountryFilter)
                ? countryCodeFromSearch
                : SelectedCountryFilter.Trim().ToUpperInvariant(),
            Mod = IsAllFilter(SelectedModFilter) ? string.Empty : SelectedModFilter.Trim(),
            Page = Math.Max(1, _currentPage),
            PageSize = FixedServerPageSize
        };
    }

    /// <summary>
    /// Maps the display profile to its API token, compared without regard to case. ProfileAll or
    /// any other value returns an empty string, meaning no filter.
    /// </summary>
    private string ResolveApiNameProfileFilter()
    {
        if (string.Equals(SelectedProfileFilter, ProfilePvp, StringComparison.OrdinalIgnoreCase))
        {
            return "pvp";
        }

        if (string.Equals(SelectedProfileFilter, ProfilePve, StringComparison.OrdinalIgnoreCase))
        {
            return "pve";
        }

        if (string.Equals(SelectedProfileFilter, ProfilePvpPve, StringComparison.OrdinalIgnoreCase))
        {
            return "pvp_pve";
        }

        if (string.Equals(SelectedProfileFilter, ProfileOfficial, StringComparison.OrdinalIgnoreCase))
        {
            return "official";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the constant rather than the user's text, so "1PP" is sent as "1pp". Any other value
    /// gives an empty string.
    /// </summary>
    private string ResolveApiViewModeFilter()
    {
        if (string.Equals(SelectedViewModeFilter, View1pp, StringComparison.OrdinalIgnoreCase))
        {
            return View1pp;
        }

        if (string.Equals(SelectedViewModeFilter, View3pp, StringComparison.OrdinalIgnoreCase))
        {
            return View3pp;
        }

        return string.Empty;
    }

    /// <summary>
    /// Local matching on the loaded rows. A blank term matches everything; otherwise the term is
    /// matched as a substring, without regard to case, against name, map, connection label, country
    /// code, location fields and mod titles, and also as a resolved country code.
    /// </summary>
    private bool MatchesSearch(ServerViewModel server)
    {
        var term = ServerSearchText.Trim();
        if (term.Length == 0)
        {
            return true;
        }

        var countryCodeFromSearch = ResolveCountryCodeFromSearchTerm(term);
        return server.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || server.MapName.Contains(term, StringComparison.OrdinalIgnoreCase)
            || server.ConnectionLabel.Contains(term, StringComparison.OrdinalIgnoreCase)
            || server.CountryCode.Contains(term, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(countryCodeFromSearch) && string.Equals(server.CountryCode, countryCodeFromSearch, StringComparison.OrdinalIgnoreCase))
            || server.LocationName.Contains(term, StringComparison.OrdinalIgnoreCase)
            || server.LocationDisplay.Contains(term, StringComparison.OrdinalIgnoreCase)
            || server.Mods.Any(mod => mod.DisplayTitle.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Passes every server when no profile is chosen, or when the current list was already fetched
    /// with the same profile. Otherwise it defers to ServerProfileMatcher on the server's model.
    /// </summary>
    private bool MatchesProfile(ServerViewModel server)
    {
        var selectedApiProfile = ResolveApiNameProfileFilter();
        if (string.IsNullOrWhiteSpace(selectedApiProfile))
        {
            return true;
        }

        if (string.Equals(_loadedProfileFilter, selectedApiProfile, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ServerProfileMatcher.MatchesProfile(server.Model, selectedApiProfile);
    }

    /// <summary>
    /// Looks for "1pp" or "3pp" anywhere in the name, category and tags combined. The switch
    /// compares with the exact constants, so values other than those two pass every server.
    /// </summary>
    private bool MatchesViewMode(ServerViewModel server)
    {
        if (string.Equals(SelectedViewModeFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var combined = $"{server.Name} {server.Category} {server.TagsText}";
        return SelectedViewModeFilter switch
        {
            View1pp => combined.Contains("1pp", StringComparison.OrdinalIgnoreCase),
            View3pp => combined.Contains("3pp", StringComparison.OrdinalIgnoreCase),
            _ => true
        };
    }

    /// <summary>
    /// Sort key for FilteredServers: favourites come first even when they are also promoted.
    /// </summary>
    private static int GetServerPriority(ServerViewModel server)
    {
        if (server.IsFavorite)
        {
            return 0;
        }

        return server.IsPromoted ? 1 : 2;
    }

    /// <summary>
    /// Each paging method checks its guard, moves _currentPage and queues a refresh. CurrentPage
    /// itself is raised only after the load completes.
    /// </summary>
    private async Task GoToFirstPageAsync()
    {
        if (!HasPreviousPage)
        {
            return;
        }

        _currentPage = 1;
        QueueRefresh();
        await Task.CompletedTask;
    }

    private async Task GoToPreviousPageAsync()
    {
        if (!HasPreviousPage)
        {
            return;
        }

        _currentPage--;
        QueueRefresh();
        await Task.CompletedTask;
    }

    private async Task GoToNextPageAsync()
    {
        if (!HasNextPage)
        {
            return;
        }

        _currentPage++;
        QueueRefresh();
        await Task.CompletedTask;
    }

    private async Task GoToLastPageAsync()
    {
        if (!HasNextPage)
        {
            return;
        }

        // Jumps to the last page as computed from the most recent response.
        _currentPage = TotalPages;
        QueueRefresh();
        await Task.CompletedTask;
    }

    private async Task GoToPageButton1Async() => await GoToPageInternalAsync(PageButton1);

    private async Task GoToPageButton2Async() => await GoToPageInternalAsync(PageButton2);

    private async Task GoToPageButton3Async() => await GoToPageInternalAsync(PageButton3);

    private async Task GoToPageButton4Async() => await GoToPageInternalAsync(PageButton4);

    private async Task GoToPageButton5Async() => await GoToPageInternalAsync(PageButton5);

    /// <summary>
    /// Public entry for outside callers; it applies the same range check as the page buttons.
    /// </summary>
    public async Task NavigateToPageAsync(int page)
    {
        await GoToPageInternalAsync(page);
    }

    private async Task GoToPageInternalAsync(int page)
    {
        if (!CanGoToPage(page))
        {
            return;
        }

        _currentPage = page;
        QueueRefresh();
        await Task.CompletedTask;
    }

    /// <summary>
    /// For example, with 3 pages on page 2, pages 1 and 3 are allowed while 2, 4 and 0 are refused.
    /// </summary>
    private bool CanGoToPage(int page)
    {
        return page > 0
               && page <= TotalPages
               && page != CurrentPage;
    }

    private void RefreshPaginationBindings()
    {
        // The buttons are recomputed first so the notifications below report the new values.
        UpdatePageButtons();
        RaisePropertyChanged(nameof(CurrentPage));
        RaisePropertyChanged(nameof(TotalPages));
        RaisePropertyChanged(nameof(TotalServerItems));
        RaisePropertyChanged(nameof(HasPreviousPage));
        RaisePropertyChanged(nameof(HasNextPage));
        RaisePropertyChanged(nameof(PageSummary));
        RaisePropertyChanged(nameof(PageButton1));
        RaisePropertyChanged(nameof(PageButton2));
        RaisePropertyChanged(nameof(PageButton3));
        RaisePropertyChanged(nameof(PageButton4));
        RaisePropertyChanged(nameof(PageButton5));
        RaisePropertyChanged(nameof(IsPageButton1Visible));
        RaisePropertyChanged(nameof(IsPageButton2Visible));
        RaisePropertyChanged(nameof(IsPageButton3Visible));
        RaisePropertyChanged(nameof(IsPageButton4Visible));
        RaisePropertyChanged(nameof(IsPageButton5Visible));
        RaisePropertyChanged(nameof(IsPageButton1Current));
        RaisePropertyChanged(nameof(IsPageButton2Current));
        RaisePropertyChanged(nameof(IsPageButton3Current));
        RaisePropertyChanged(nameof(IsPageButton4Current));
        RaisePropertyChanged(nameof(IsPageButton5Current));
        FirstPageCommand.RaiseCanExecuteChanged();
        PreviousPageCommand.RaiseCanExecuteChanged();
        PageButton1Command.RaiseCanExecuteChanged();
        PageButton2Command.RaiseCanExecuteChanged();
        PageButton3Command.RaiseCanExecuteChanged();
        PageButton4Command.RaiseCanExecuteChanged();
        PageButton5Command.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        LastPageCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Centres a window of five pages on the current page and shifts it at either end. With 10
    /// pages on page 1 it shows 1 to 5; on page 9, start 7 gives end 10, then start becomes 6, so 6
    /// to 10. With 3 pages on page 2 it shows 1, 2, 3 and zeros the last two buttons, which hides
    /// them.
    /// </summary>
    private void UpdatePageButtons()
    {
        const int visibleButtons = 5;
        var totalPages = TotalPages;
        // No pages means all buttons are hidden.
        if (totalPages <= 0)
        {
            _pageButton1 = 0;
            _pageButton2 = 0;
            _pageButton3 = 0;
            _pageButton4 = 0;
            _pageButton5 = 0;
            return;
        }

        var start = Math.Max(1, CurrentPage - 2);
        var end = Math.Min(totalPages, start + visibleButtons - 1);
        start = Math.Max(1, end - visibleButtons + 1);

        var buttons = new int[visibleButtons];
        // Stops at end, so with fewer than five pages the remaining slots keep 0.
        for (int index = 0, page = start; page <= end && index < visibleButtons; page++, index++)
        {
            buttons[index] = page;
        }

        _pageButton1 = buttons[0];
        _pageButton2 = buttons[1];
        _pageButton3 = buttons[2];
        _pageButton4 = buttons[3];
        _pageButton5 = buttons[4];
    }

    private static void AddPingTargetServer(ServerViewModel? server, List<ServerViewModel> targets, HashSet<string> seenIds)
    {
        // seenIds.Add both checks for a repeat and records the id, so null servers, blank ids and
        // repeated ids are never added.
        if (server is null || string.IsNullOrWhiteSpace(server.Id) || !seenIds.Add(server.Id))
        {
            return;
        }

        targets.Add(server);
    }

    /// <summary>
    /// The key used when a server has no endpoint: its trimmed id, prefixed so it cannot collide
    /// with an "addr:" key.
    /// </summary>
    private static string NormalizeServerMergeKey(LauncherServer server) => "id:" + (server.Id?.Trim() ?? string.Empty);

    /// <summary>
    /// Leaves StatusText to the repair flow, which sets its own wording before each step.
    /// </summary>
    private void ShowRepairIndicatorCore(ServerViewModel server, string details, double percent, bool indeterminate)
    {
        LiveDownloadIndicatorTitle = $"Repairing {server.Name}";
        LiveDownloadIndicatorDetails = details;
        // Clamped to 0 to 100: a call with 140 shows 100, and one with -5 shows 0.
        LiveDownloadIndicatorPercent = Math.Clamp(percent, 0, 100);
        IsLiveDownloadIndicatorIndeterminate = indeterminate;
        // A repair can always be cancelled from the indicator.
        IsLiveDownloadIndicatorCancelable = true;
        IsLiveDownloadIndicatorVisible = true;
        // Logs the clamped percentage, the same value the indicator shows.
        _loggingService.ModDebug(
            $"LIVEIND repair-show server={server.Name} percent={Math.Clamp(percent, 0d, 100d):0.#} indeterminate={indeterminate} details={details}");
    }
}
