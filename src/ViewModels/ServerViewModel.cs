/*
 * Wraps one LauncherServer record for a server list: it copies display values out of the model,
 * builds mod item view models ordered by load order, and exposes commands that forward to
 * delegates supplied by the owner. Query results, catalog snapshots and the pending state all
 * write into or read from the model and then rebuild the status, ping, player, map and mod count
 * texts and brushes. Mod list changes (replacement, unavailability, validation) rebuild or update
 * Mods and then raise notifications for every derived count and command state by hand, because
 * those values are computed on read. Player statistics state (range, loading, error, snapshot) is
 * driven from outside through the Mark/Set/Apply methods, and AdoptUiStateFrom carries that state
 * and the expand and favorite flags over from an older instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;

namespace FenriTra.App.ViewModels
{
    /// <summary>
    /// SetProperty from ViewModelBase returns a bool that some setters and methods use to decide
    /// whether to raise dependent notifications.
    /// </summary>
    public sealed class ServerViewModel : ViewModelBase
    {
        /// <summary>
        /// Every delegate is optional; a null delegate makes the matching command's can-execute
        /// return false and its execute a no-op.
        /// </summary>
        private readonly Func<ModItemViewModel, Task>? _reinstallAsync;
        private readonly Func<ModItemViewModel, Task>? _openWorkshopAsync;
        private readonly Func<ServerViewModel, Task>? _playAsync;
        private readonly Func<ServerViewModel, Task>? _toggleFavoriteAsync;
        private readonly Action<ServerViewModel>? _toggleExpandAction;
        private readonly Action<ServerViewModel>? _toggleInfoAction;
        private readonly Action<ServerViewModel>? _togglePlayerStatisticsAction;
        private readonly Action<ServerViewModel>? _toggleModsExpandedAction;
        private readonly Func<ServerViewModel, Task>? _subscribeModsAsync;
        private readonly Func<ServerViewModel, Task>? _repairModsAsync;
        private readonly Func<ServerViewModel, Task>? _deleteModsAsync;
        private readonly Func<ServerViewModel, Task>? _copyModsAsync;
        private bool _isFavorite;
        private bool _isOnline;
        private bool _isLocked;
        /// <summary>
        /// Has no setter; only ReplaceRequiredMods and MarkModListUnavailableFromQuery change it,
        /// and both raise its notification and every value that depends on it themselves.
        /// </summary>
        private bool _isModListUnavailableFromQuery;
        private bool _isModCatalogLoading;
        private bool _isExpanded;
        private bool _isInfoExpanded;
        private bool _isModsExpanded;
        private bool _isPlayerStatisticsExpanded;
        private bool _isPlayerStatisticsLoading;
        private string _displayName;
        private string _description;
        /// <summary>
        /// Placeholder texts shown until ApplyCatalogSnapshot, MarkQueryPending or ApplyQueryResult
        /// replaces them; the constructor calls ApplyCatalogSnapshot, so these are overwritten at
        /// once.
        /// </summary>
        private string _serverStatusText = "Checking...";
        private string _pingText = "--";
        private string _playerCountText = "--/--";
        private string _mapName = "--";
        private string _modCountText;
        /// <summary>
        /// Same neutral color that MarkQueryPending uses and that CreatePingBrush returns when
        /// there is no usable ping.
        /// </summary>
        private Brush _serverStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8D2C0"));
        private Brush _pingBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8D2C0"));
        private ServerPlayerMetricsSnapshot? _playerStatistics;
        /// <summary>
        /// Matches the fallback of NormalizePlayerStatisticsRange, so the stored range is always
        /// one of the four normalized values.
        /// </summary>
        private string _selectedPlayerStatisticsRange = "24h";
        private string _playerStatisticsError = string.Empty;

        /// <summary>
        /// reinstallAsync and openWorkshopAsync are both handed to each mod item here and kept in
        /// fields so ReplaceRequiredMods can give the same delegates to rebuilt items.
        /// </summary>
        public ServerViewModel(
            LauncherServer model,
            Func<ModItemViewModel, Task>? reinstallAsync = null,
            Func<ModItemViewModel, Task>? openWorkshopAsync = null,
            Func<ServerViewModel, Task>? playAsync = null,
            Func<ServerViewModel, Task>? toggleFavoriteAsync = null,
            Action<ServerViewModel>? toggleExpandAction = null,
            Action<ServerViewModel>? toggleInfoAction = null,
            Action<ServerViewModel>? togglePlayerStatisticsAction = null,
            Action<ServerViewModel>? toggleModsExpandedAction = null,
            Func<ServerViewModel, Task>? subscribeModsAsync = null,
            Func<ServerViewModel, Task>? repairModsAsync = null,
            Func<ServerViewModel, Task>? deleteModsAsync = null,
            Func<ServerViewModel, Task>? copyModsAsync = null)
        {
            Model = model;
            _reinstallAsync = reinstallAsync;
            _openWorkshopAsync = openWorkshopAsync;
            _playAsync = playAsync;
            _toggleFavoriteAsync = toggleFavoriteAsync;
            _toggleExpandAction = toggleExpandAction;
            _toggleInfoAction = toggleInfoAction;
            _togglePlayerStatisticsAction = togglePlayerStatisticsAction;
            _toggleModsExpandedAction = toggleModsExpandedAction;
            _subscribeModsAsync = subscribeModsAsync;
            _repairModsAsync = repairModsAsync;
            _deleteModsAsync = deleteModsAsync;
            _copyModsAsync = copyModsAsync;
            _displayName = model.Name;
            _description = model.Description;
            // Mods is ordered by LoadOrder, but Model.RequiredMods keeps its incoming order until
            // ReplaceRequiredMods stores a sorted copy.
            Mods = new ObservableCollection<ModItemViewModel>(model.RequiredMods
                .OrderBy(x => x.LoadOrder)
                .Select(x => new ModItemViewModel(x, reinstallAsync, openWorkshopAsync)));
            // Must follow the Mods assignment because BuildModCountText reads Mods.Count.
            _modCountText = BuildModCountText();
            // When the delegate is null the lambda returns Task.CompletedTask so the async command
            // always has a task to await.
            PlayCommand = new AsyncRelayCommand(() => _playAsync?.Invoke(this) ?? Task.CompletedTask, () => _playAsync != null);
            ToggleFavoriteCommand = new AsyncRelayCommand(() => _toggleFavoriteAsync?.Invoke(this) ?? Task.CompletedTask, () => _toggleFavoriteAsync != null);
            ToggleExpandedCommand = new RelayCommand(() => _toggleExpandAction?.Invoke(this), () => _toggleExpandAction != null);
            ToggleInfoCommand = new RelayCommand(() => _toggleInfoAction?.Invoke(this), () => _toggleInfoAction != null);
            TogglePlayerStatisticsCommand = new RelayCommand(
                () => _togglePlayerStatisticsAction?.Invoke(this),
                () => _togglePlayerStatisticsAction != null);
            // Unlike the mod action commands below, this one stays enabled when the query reported
            // the list as unavailable, so the panel can still be opened to show that state.
            ToggleModsExpandedCommand = new RelayCommand(
                () => _toggleModsExpandedAction?.Invoke(this),
                () => _toggleModsExpandedAction != null && (Mods.Count > 0 || HasDeferredModCatalog || IsModCatalogLoading || IsModListUnavailableFromQuery));
            // Can-execute is evaluated on demand from Mods and the loading and deferred flags, so
            // every method that changes those inputs calls RaiseCanExecuteChanged on these
            // commands.
            SubscribeModsCommand = new AsyncRelayCommand(
                () => _subscribeModsAsync?.Invoke(this) ?? Task.CompletedTask,
                () => _subscribeModsAsync != null && (Mods.Count > 0 || HasDeferredModCatalog || IsModCatalogLoading));
            RepairModsCommand = new AsyncRelayCommand(
                () => _repairModsAsync?.Invoke(this) ?? Task.CompletedTask,
                () => _repairModsAsync != null && (Mods.Count > 0 || HasDeferredModCatalog || IsModCatalogLoading));
            DeleteModsCommand = new AsyncRelayCommand(
                () => _deleteModsAsync?.Invoke(this) ?? Task.CompletedTask,
                () => _deleteModsAsync != null && (Mods.Count > 0 || HasDeferredModCatalog || IsModCatalogLoading));
            CopyModsCommand = new AsyncRelayCommand(
                () => _copyModsAsync?.Invoke(this) ?? Task.CompletedTask,
                () => _copyModsAsync != null && (Mods.Count > 0 || HasDeferredModCatalog || IsModCatalogLoading));
            // Runs last, after Mods and the commands exist, because it reads Mods through
            // BuildModCountText and sets the initial status, ping and brush values from the model.
            ApplyCatalogSnapshot();
        }

        public LauncherServer Model { get; }
        public ObservableCollection<ModItemViewModel> Mods { get; }
        public AsyncRelayCommand PlayCommand { get; }
        public AsyncRelayCommand ToggleFavoriteCommand { get; }
        public RelayCommand ToggleExpandedCommand { get; }
        public RelayCommand ToggleInfoCommand { get; }
        public RelayCommand TogglePlayerStatisticsCommand { get; }
        public RelayCommand ToggleModsExpandedCommand { get; }
        public AsyncRelayCommand SubscribeModsCommand { get; }
        public AsyncRelayCommand RepairModsCommand { get; }
        public AsyncRelayCommand DeleteModsCommand { get; }
        public AsyncRelayCommand CopyModsCommand { get; }
        public string Id => Model.Id;
        public string Name
        {
            get => _displayName;
            private set => SetProperty(ref _displayName, value);
        }
        public string Description
        {
            get => _description;
            private set => SetProperty(ref _description, value);
        }
        public string Category => Model.Category;
        /// <summary>
        /// Recomputed from the model on every read; LocationName and LocationFlagEmoji chain from
        /// it. For a model CountryCode of "de" this gives "DE", the RegionInfo English name
        /// "Germany" and the two regional indicator characters for D and E.
        /// </summary>
        public string CountryCode => ResolveCountryCode(Model);
        public string LocationName => ResolveLocationName(CountryCode);
        public string LocationFlagEmoji => BuildFlagEmoji(CountryCode);
        /// <summary>
        /// With no country code the text is just "Unknown", without the globe that BuildFlagEmoji
        /// would return.
        /// </summary>
        public string LocationDisplay => string.IsNullOrWhiteSpace(CountryCode) ? "Unknown" : $"{LocationFlagEmoji} {LocationName}";
        public string IpAddress => Model.IP;
        public int Port => Model.Port;
        public int QueryPort => Model.QueryPort;
        public int RConPort => Model.RConPort;
        public string ConnectionLabel => $"{Model.IP}:{Model.Port}";
        public string QueryEndpointLabel => $"{Model.IP}:{Model.QueryPort}";
        public string RConEndpointLabel => $"{Model.IP}:{Model.RConPort}";
        /// <summary>
        /// A relative banner path is resolved against the application base directory; HasBanner
        /// then hits the file system on every read.
        /// </summary>
        public string BannerImagePath => Path.IsPathRooted(Model.BannerImage)
            ? Model.BannerImage
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, Model.BannerImage));
        public bool HasBanner => File.Exists(BannerImagePath);
        public bool IsPromoted => Model.IsPromoted;
        public bool IsCachedFavoriteSnapshot => Model.IsCachedFavoriteSnapshot;
        public IReadOnlyList<string> Tags => Model.Tags;
        /// <summary>
        /// An empty tag list shows "-"; otherwise tags are joined with " | ".
        /// </summary>
        public string TagsText => Model.Tags.Count == 0 ? "-" : string.Join(" | ", Model.Tags);
        public string ServerIdText => string.IsNullOrWhiteSpace(Model.Id) ? "-" : Model.Id;
        public string ManifestSourceText => string.IsNullOrWhiteSpace(Model.ModManifestSource) ? "-" : Model.ModManifestSource;
        public string LockStateText => IsLocked ? "Locked" : "Open";
        public bool? IsServerProfileClaimed => Model.IsServerProfileClaimed;
        public bool? IsServerProfileVerified => Model.IsServerProfileVerified;
        public string ProfileLogoUrl => Model.ProfileLogoUrl;
        public string ProfileDescriptionShort => Model.ProfileDescriptionShort;
        public string ProfileDescriptionLong => Model.ProfileDescriptionLong;
        public string ProfileDiscordUrl => Model.ProfileDiscordUrl;
        public string ProfileYouTubeUrl => Model.ProfileYouTubeUrl;
        /// <summary>
        /// Only an explicit false shows the prompt; null, meaning the claim state is not known,
        /// hides it like true does.
        /// </summary>
        public bool ShouldShowClaimServerPrompt => Model.IsServerProfileClaimed == false;
        public bool IsFavorite
        {
            get => _isFavorite;
            private set => SetProperty(ref _isFavorite, value);
        }
        public bool IsModListUnavailableFromQuery => _isModListUnavailableFromQuery;
        public bool IsModCatalogLoading
        {
            get => _isModCatalogLoading;
            private set => SetProperty(ref _isModCatalogLoading, value);
        }
        /// <summary>
        /// True when the server reported a positive mod count but no mod entries are loaded, no
        /// load is in progress and the query has not marked the list unavailable. Example:
        /// ReportedModCount 12, Mods empty, not loading gives true; once ReplaceRequiredMods adds
        /// entries it becomes false. It depends on four inputs, so each method that changes one of
        /// them raises this name.
        /// </summary>
        public bool HasDeferredModCatalog =>
            !IsModListUnavailableFromQuery &&
            !IsModCatalogLoading &&
            Mods.Count == 0 &&
            Model.ReportedModCount is > 0;
        /// <summary>
        /// The four counts skip optional mods, so an optional mod in any state never appears in
        /// ValidationSummary.
        /// </summary>
        public int InstalledCount => Mods.Count(x => !x.Optional && x.State == ModInstallState.Installed);
        public int MissingCount => Mods.Count(x => !x.Optional && x.State == ModInstallState.Missing);
        public int OutdatedCount => Mods.Count(x => !x.Optional && x.State == ModInstallState.Outdated);
        public int UnknownCount => Mods.Count(x => !x.Optional && x.State == ModInstallState.Unknown);
        /// <summary>
        /// The unavailable message replaces the counts entirely, since Mods is empty in that state.
        /// </summary>
        public string ValidationSummary => _isModListUnavailableFromQuery
            ? "Mods unavailable from query"
            : $"Ready: {InstalledCount}  Missing: {MissingCount}  Outdated: {OutdatedCount}  Unknown: {UnknownCount}";
        /// <summary>
        /// Zero and negative reported counts become null, so callers only see a positive number or
        /// nothing.
        /// </summary>
        public int? ReportedModCount => Model.ReportedModCount is > 0 ? Model.ReportedModCount : null;
        /// <summary>
        /// Counts reported mods with no loaded entry: reported 10 with 7 loaded gives 3; reported
        /// 10 with 12 loaded gives 0 instead of a negative number.
        /// </summary>
        public int UnresolvedReportedModsCount =>
            ReportedModCount is > 0 && ReportedModCount.Value > Mods.Count
                ? ReportedModCount.Value - Mods.Count
                : 0;
        public bool HasUnresolvedReportedMods => UnresolvedReportedModsCount > 0;
        public string ModsHeaderText => $"SERVER MOD LIST ({Mods.Count})";
        public string SubscribeButtonText => $"Subscribe ({Mods.Count})";
        public bool IsOnline
        {
            get => _isOnline;
            private set => SetProperty(ref _isOnline, value);
        }
        /// <summary>
        /// LockStateText is derived from IsLocked, so it is raised only when the lock flag actually
        /// changes.
        /// </summary>
        public bool IsLocked
        {
            get => _isLocked;
            private set
            {
                if (SetProperty(ref _isLocked, value))
                {
                    RaisePropertyChanged(nameof(LockStateText));
                }
            }
        }
        /// <summary>
        /// The expand flags have public setters so the owner's toggle actions and AdoptUiStateFrom
        /// can set them; the commands themselves do not flip them.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }
        public bool IsInfoExpanded
        {
            get => _isInfoExpanded;
            set => SetProperty(ref _isInfoExpanded, value);
        }
        public bool IsPlayerStatisticsExpanded
        {
            get => _isPlayerStatisticsExpanded;
            set => SetProperty(ref _isPlayerStatisticsExpanded, value);
        }
        public bool IsModsExpanded
        {
            get => _isModsExpanded;
            set => SetProperty(ref _isModsExpanded, value);
        }
        public bool IsPlayerStatisticsLoading
        {
            get => _isPlayerStatisticsLoading;
            private set => SetProperty(ref _isPlayerStatisticsLoading, value);
        }
        public string SelectedPlayerStatisticsRange
        {
            get => _selectedPlayerStatisticsRange;
            private set => SetProperty(ref _selectedPlayerStatisticsRange, value);
        }
        public string PlayerStatisticsError
        {
            get => _playerStatisticsError;
            private set => SetProperty(ref _playerStatisticsError, value);
        }
        public ServerPlayerMetricsSnapshot? PlayerStatistics
        {
            get => _playerStatistics;
            private set => SetProperty(ref _playerStatistics, value);
        }
        public string ServerStatusText
        {
            get => _serverStatusText;
            private set => SetProperty(ref _serverStatusText, value);
        }
        public string PingText
        {
            get => _pingText;
            private set => SetProperty(ref _pingText, value);
        }
        public string PlayerCountText
        {
            get => _playerCountText;
            private set => SetProperty(ref _playerCountText, value);
        }
        public string MapName
        {
            get => _mapName;
            private set => SetProperty(ref _mapName, value);
        }
        public string ModCountText
        {
            get => _modCountText;
            private set => SetProperty(ref _modCountText, value);
        }
        public Brush ServerStatusBrush
        {
            get => _serverStatusBrush;
            private set => SetProperty(ref _serverStatusBrush, value);
        }
        public Brush PingBrush
        {
            get => _pingBrush;
            private set => SetProperty(ref _pingBrush, value);
        }

        /// <summary>
        /// A null range keeps the current range (normalized again); clearSnapshot false leaves the
        /// previous snapshot visible while the new one loads. Any earlier error is cleared so the
        /// loading state is not shown together with a stale message.
        /// </summary>
        public void MarkPlayerStatisticsLoading(string? range = null, bool clearSnapshot = false)
        {
            SelectedPlayerStatisticsRange = NormalizePlayerStatisticsRange(range ?? SelectedPlayerStatisticsRange);
            if (clearSnapshot)
            {
                PlayerStatistics = null;
            }

            IsPlayerStatisticsLoading = true;
            PlayerStatisticsError = string.Empty;
        }

        /// <summary>
        /// Null or unrecognized ranges fall back to "24h" through NormalizePlayerStatisticsRange.
        /// </summary>
        public void SetPlayerStatisticsRange(string? range)
        {
            SelectedPlayerStatisticsRange = NormalizePlayerStatisticsRange(range);
        }

        public void SetFavorite(bool isFavorite)
        {
            IsFavorite = isFavorite;
        }

        /// <summary>
        /// Copies UI state from an earlier instance for the same server; a null source leaves this
        /// instance untouched. The statistics state is taken by precedence: a snapshot wins over
        /// loading, loading over an error, and with none of these any error here is cleared.
        /// </summary>
        public void AdoptUiStateFrom(ServerViewModel? source)
        {
            if (source is null)
            {
                return;
            }

            SetFavorite(source.IsFavorite);
            IsExpanded = source.IsExpanded;
            IsInfoExpanded = source.IsInfoExpanded;
            IsModsExpanded = source.IsModsExpanded;
            IsPlayerStatisticsExpanded = source.IsPlayerStatisticsExpanded;
            SetPlayerStatisticsRange(source.SelectedPlayerStatisticsRange);
            if (source.PlayerStatistics is not null)
            {
                ApplyPlayerStatistics(source.PlayerStatistics);
            }
            else if (source.IsPlayerStatisticsLoading)
            {
                // Loading is restarted with the source's range and without clearing, so any
                // snapshot already on this instance stays.
                MarkPlayerStatisticsLoading(source.SelectedPlayerStatisticsRange);
            }
            else if (!string.IsNullOrWhiteSpace(source.PlayerStatisticsError))
            {
                SetPlayerStatisticsError(source.PlayerStatisticsError);
            }
            else
            {
                ClearPlayerStatisticsError();
            }
        }

        /// <summary>
        /// The profile properties read straight from Model with no backing fields, so after the
        /// model's profile values change elsewhere this must be called for bindings to pick them
        /// up.
        /// </summary>
        public void RefreshProfileClaimState()
        {
            RaisePropertyChanged(nameof(IsServerProfileClaimed));
            RaisePropertyChanged(nameof(IsServerProfileVerified));
            RaisePropertyChanged(nameof(ProfileLogoUrl));
            RaisePropertyChanged(nameof(ProfileDescriptionShort));
            RaisePropertyChanged(nameof(ProfileDescriptionLong));
            RaisePropertyChanged(nameof(ProfileDiscordUrl));
            RaisePropertyChanged(nameof(ProfileYouTubeUrl));
            RaisePropertyChanged(nameof(ShouldShowClaimServerPrompt));
        }

        /// <summary>
        /// Uses SetProperty directly to get its result: if the flag did not change it returns early
        /// and raises nothing, otherwise it refreshes HasDeferredModCatalog and every mod command's
        /// can-execute.
        /// </summary>
        public void SetModCatalogLoading(bool isLoading)
        {
            if (!SetProperty(ref _isModCatalogLoading, isLoading, nameof(IsModCatalogLoading)))
            {
                return;
            }

            RaisePropertyChanged(nameof(HasDeferredModCatalog));
            SubscribeModsCommand.RaiseCanExecuteChanged();
            RepairModsCommand.RaiseCanExecuteChanged();
            DeleteModsCommand.RaiseCanExecuteChanged();
            ToggleModsExpandedCommand.RaiseCanExecuteChanged();
            CopyModsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Writes the new count into the model and always raises the dependent values, even when
        /// the count is unchanged; ApplyQueryResult calls it when a query infers a mod count.
        /// </summary>
        public void SetReportedModCount(int? reportedModCount)
        {
            Model.ReportedModCount = reportedModCount;
            RaisePropertyChanged(nameof(ReportedModCount));
            RaisePropertyChanged(nameof(UnresolvedReportedModsCount));
            RaisePropertyChanged(nameof(HasUnresolvedReportedMods));
            RaisePropertyChanged(nameof(HasDeferredModCatalog));
            ModCountText = BuildModCountText();
            SubscribeModsCommand.RaiseCanExecuteChanged();
            RepairModsCommand.RaiseCanExecuteChanged();
            DeleteModsCommand.RaiseCanExecuteChanged();
            ToggleModsExpandedCommand.RaiseCanExecuteChanged();
            CopyModsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A snapshot ends the loading state and clears any error, so success, loading and error
        /// are not shown at once.
        /// </summary>
        public void ApplyPlayerStatistics(ServerPlayerMetricsSnapshot playerStatistics)
        {
            PlayerStatistics = playerStatistics;
            IsPlayerStatisticsLoading = false;
            PlayerStatisticsError = string.Empty;
        }

        /// <summary>
        /// A null message becomes empty and text is trimmed; the existing snapshot is kept and
        /// loading ends.
        /// </summary>
        public void SetPlayerStatisticsError(string message)
        {
            PlayerStatisticsError = message?.Trim() ?? string.Empty;
            IsPlayerStatisticsLoading = false;
        }

        /// <summary>
        /// Writes only when an error is present, so no change notification is raised when there is
        /// nothing to clear.
        /// </summary>
        public void ClearPlayerStatisticsError()
        {
            if (!string.IsNullOrWhiteSpace(PlayerStatisticsError))
            {
                PlayerStatisticsError = string.Empty;
            }
        }

        /// <summary>
        /// Matching is case-insensitive after trimming: " 7D " gives "7d"; null, empty or any other
        /// value such as "1y" gives "24h".
        /// </summary>
        private static string NormalizePlayerStatisticsRange(string? range)
        {
            return range?.Trim().ToLowerInvariant() switch
            {
                "7d" => "7d",
                "30d" => "30d",
                "90d" => "90d",
                _ => "24h",
            };
        }

        /// <summary>
        /// Results are matched to mods by WorkshopId ignoring case; when several results share an
        /// id, only the first is used. A mod with no matching result has its transient status
        /// cleared instead of keeping an older validation.
        /// </summary>
        public void ApplyValidation(IEnumerable<ModValidationResult> results)
        {
            var resultsByMod = results
                .GroupBy(x => x.WorkshopId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var mod in Mods)
            {
                if (resultsByMod.TryGetValue(mod.WorkshopId, out var matchingResult))
                {
                    mod.ApplyValidation(matchingResult);
                }
                else
                {
                    mod.ClearTransientStatus();
                }
            }

            // The counts and summary are computed from each mod's state, so they can only be
            // raised after the loop has updated every mod.
            RaisePropertyChanged(nameof(InstalledCount));
            RaisePropertyChanged(nameof(MissingCount));
            RaisePropertyChanged(nameof(OutdatedCount));
            RaisePropertyChanged(nameof(UnknownCount));
            RaisePropertyChanged(nameof(ValidationSummary));
            RaisePropertyChanged(nameof(ModsHeaderText));
            RaisePropertyChanged(nameof(SubscribeButtonText));
            ModCountText = BuildModCountText();
            SubscribeModsCommand.RaiseCanExecuteChanged();
            RepairModsCommand.RaiseCanExecuteChanged();
            DeleteModsCommand.RaiseCanExecuteChanged();
            CopyModsCommand.RaiseCanExecuteChanged();
            ToggleModsExpandedCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(HasDeferredModCatalog));
        }

        /// <summary>
        /// Replaces the mod list with the given mods sorted by LoadOrder, both in the model and in
        /// Mods; new item view models are created, so per-item state from earlier validation does
        /// not carry over.
        /// </summary>
        public void ReplaceRequiredMods(IEnumerable<RequiredMod> requiredMods)
        {
            // Cleared first so that BuildModCountText, the summary and HasDeferredModCatalog below
            // see the new list as available.
            _isModListUnavailableFromQuery = false;
            Model.RequiredMods = requiredMods.OrderBy(x => x.LoadOrder).ToList();
            Mods.Clear();
            foreach (var mod in Model.RequiredMods)
            {
                Mods.Add(new ModItemViewModel(mod, _reinstallAsync, _openWorkshopAsync));
            }

            RaisePropertyChanged(nameof(InstalledCount));
            RaisePropertyChanged(nameof(MissingCount));
            RaisePropertyChanged(nameof(OutdatedCount));
            RaisePropertyChanged(nameof(UnknownCount));
            RaisePropertyChanged(nameof(ValidationSummary));
            RaisePropertyChanged(nameof(IsModListUnavailableFromQuery));
            RaisePropertyChanged(nameof(ModsHeaderText));
            RaisePropertyChanged(nameof(SubscribeButtonText));
            RaisePropertyChanged(nameof(UnresolvedReportedModsCount));
            RaisePropertyChanged(nameof(HasUnresolvedReportedMods));
            ModCountText = BuildModCountText();
            SubscribeModsCommand.RaiseCanExecuteChanged();
            RepairModsCommand.RaiseCanExecuteChanged();
            DeleteModsCommand.RaiseCanExecuteChanged();
            CopyModsCommand.RaiseCanExecuteChanged();
            ToggleModsExpandedCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(HasDeferredModCatalog));
        }

        /// <summary>
        /// Empties both the model list and Mods and sets the flag, so ModCountText falls back to
        /// the reported count or "mods unknown" and HasDeferredModCatalog turns false. The mod
        /// action commands then stay enabled only while a catalog load is running;
        /// ToggleModsExpandedCommand stays enabled through the flag.
        /// </summary>
        public void MarkModListUnavailableFromQuery()
        {
            _isModListUnavailableFromQuery = true;
            Model.RequiredMods = new List<RequiredMod>();
            Mods.Clear();
            RaisePropertyChanged(nameof(IsModListUnavailableFromQuery));
            RaisePropertyChanged(nameof(InstalledCount));
            RaisePropertyChanged(nameof(MissingCount));
            RaisePropertyChanged(nameof(OutdatedCount));
            RaisePropertyChanged(nameof(UnknownCount));
            RaisePropertyChanged(nameof(ValidationSummary));
            RaisePropertyChanged(nameof(ModsHeaderText));
            RaisePropertyChanged(nameof(SubscribeButtonText));
            RaisePropertyChanged(nameof(UnresolvedReportedModsCount));
            RaisePropertyChanged(nameof(HasUnresolvedReportedMods));
            ModCountText = BuildModCountText();
            SubscribeModsCommand.RaiseCanExecuteChanged();
            RepairModsCommand.RaiseCanExecuteChanged();
            DeleteModsCommand.RaiseCanExecuteChanged();
            CopyModsCommand.RaiseCanExecuteChanged();
            ToggleModsExpandedCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(HasDeferredModCatalog));
        }

        /// <summary>
        /// Each model field is overwritten only on a successful query that returned a non-blank or
        /// non-null value, so failed or partial queries keep the last known name, description, map
        /// and player counts.
        /// </summary>
        public void ApplyQueryResult(ServerQueryDiscoveryResult result)
        {
            if (result.Success && !string.IsNullOrWhiteSpace(result.ServerName))
            {
                Model.Name = result.ServerName!.Trim();
            }

            if (result.Success && !string.IsNullOrWhiteSpace(result.Description))
            {
                Model.Description = result.Description!.Trim();
            }

            if (result.Success && !string.IsNullOrWhiteSpace(result.MapName))
            {
                Model.MapName = result.MapName!.Trim();
            }

            if (result.Success && result.PlayerCount.HasValue)
            {
                Model.CurrentPlayers = result.PlayerCount;
            }

            if (result.Success && result.MaxPlayers.HasValue)
            {
                Model.MaxPlayers = result.MaxPlayers;
            }

            if (result.Success)
            {
                // On success the password flag is always taken from the result, unlike the
                // optional fields above.
                Model.IsPasswordProtected = result.IsPasswordProtected;
                if (result.InferredModCount.HasValue)
                {
                    // Goes through SetReportedModCount so its notifications and command refreshes
                    // run as well.
                    SetReportedModCount(result.InferredModCount);
                }

                // Negative pings are ignored and the previous client ping is kept; the client ping
                // is preferred over the API ping when displaying.
                if (result.PingMilliseconds is { } pingMilliseconds && pingMilliseconds >= 0)
                {
                    Model.ClientPingMilliseconds = pingMilliseconds;
                }
            }

            // Online needs both a successful query and an online result; the status string written
            // to the model is what ApplyCatalogSnapshot reads later.
            IsOnline = result.Success && result.IsOnline;
            Model.Status = IsOnline ? "online" : "offline";
            var displayedPingMilliseconds = ResolveDisplayedPingMilliseconds();
            // Both branches refresh the same values from the model; they differ only in the status
            // text and status brush, so an offline server still shows its last known ping, players
            // and map.
            if (IsOnline)
            {
                Name = Model.Name;
                Description = Model.Description;
                IsLocked = Model.IsPasswordProtected;
                ServerStatusText = Model.IsPasswordProtected ? "Online Locked" : "Online";
                PingText = BuildPingText(displayedPingMilliseconds);
                PlayerCountText = BuildPlayerCountText();
                MapName = BuildMapNameText();
                ServerStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Model.IsPasswordProtected ? "#F0C96A" : "#9FD49F"));
                PingBrush = CreatePingBrush(displayedPingMilliseconds);
            }
            else
            {
                Name = Model.Name;
                Description = Model.Description;
                IsLocked = Model.IsPasswordProtected;
                ServerStatusText = "Offline";
                PingText = BuildPingText(displayedPingMilliseconds);
                PlayerCountText = BuildPlayerCountText();
                MapName = BuildMapNameText();
                ServerStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF7E91"));
                PingBrush = CreatePingBrush(displayedPingMilliseconds);
            }

            ModCountText = BuildModCountText();
            RaisePropertyChanged(nameof(HasDeferredModCatalog));
        }

        /// <summary>
        /// Shows "Checking..." with the neutral brush but leaves IsOnline unchanged, and refreshes
        /// the other texts from the model's current values.
        /// </summary>
        public void MarkQueryPending()
        {
            Name = Model.Name;
            Description = Model.Description;
            IsLocked = Model.IsPasswordProtected;
            ServerStatusText = "Checking...";
            var pingMilliseconds = ResolveDisplayedPingMilliseconds();
            PingText = BuildPingText(pingMilliseconds);
            PlayerCountText = BuildPlayerCountText();
            MapName = BuildMapNameText();
            ServerStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8D2C0"));
            PingBrush = CreatePingBrush(pingMilliseconds);
            ModCountText = BuildModCountText();
            RaisePropertyChanged(nameof(HasDeferredModCatalog));
        }

        /// <summary>
        /// Statuses "online", "discovered" and "degraded" count as online, ignoring case; any other
        /// value, including null, counts as offline. Called from the constructor and usable again
        /// after the model is refreshed from a catalog.
        /// </summary>
        public void ApplyCatalogSnapshot()
        {
            Name = Model.Name;
            Description = Model.Description;
            IsLocked = Model.IsPasswordProtected;
            IsOnline = string.Equals(Model.Status, "online", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Model.Status, "discovered", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Model.Status, "degraded", StringComparison.OrdinalIgnoreCase);
            ServerStatusText = IsOnline ? (Model.IsPasswordProtected ? "Online Locked" : "Online") : "Offline";
            var pingMilliseconds = ResolveDisplayedPingMilliseconds();
            PingText = BuildPingText(pingMilliseconds);
            PlayerCountText = BuildPlayerCountText();
            MapName = BuildMapNameText();
            ServerStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(IsOnline ? "#9FD49F" : "#FF7E91"));
            PingBrush = CreatePingBrush(pingMilliseconds);
            ModCountText = BuildModCountText();
            RaisePropertyChanged(nameof(HasDeferredModCatalog));
        }

        /// <summary>
        /// Null or negative pings get the neutral brush. Otherwise the bands are under 150, 150 to
        /// 199, 200 to 299 and 300 or more; for example 199 lands in the second band and 200 in the
        /// third.
        /// </summary>
        private static Brush CreatePingBrush(long? pingMilliseconds)
        {
            if (pingMilliseconds is null || pingMilliseconds.Value < 0)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8D2C0"));
            }

            var colorHex = pingMilliseconds.Value switch
            {
                < 150 => "#63D686",
                < 200 => "#DFFF58",
                < 300 => "#F0C96A",
                _ => "#FF7E91"
            };

            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        }

        /// <summary>
        /// When the query marked the list unavailable, a positive reported count gives for example
        /// "5 mods" and anything else "mods unknown". Otherwise loaded entries win over the
        /// reported count: 3 loaded with 12 reported gives "3 mods"; none loaded with no report
        /// gives "0 mods".
        /// </summary>
        private string BuildModCountText()
        {
            if (_isModListUnavailableFromQuery)
            {
                return Model.ReportedModCount is > 0 ? $"{Model.ReportedModCount} mods" : "mods unknown";
            }

            var displayedCount = Mods.Count > 0 ? Mods.Count : (Model.ReportedModCount ?? 0);
            return displayedCount > 0 ? $"{displayedCount} mods" : "0 mods";
        }

        /// <summary>
        /// The client-measured ping takes precedence; the API ping is used only when no client ping
        /// is stored.
        /// </summary>
        private long? ResolveDisplayedPingMilliseconds()
        {
            return Model.ClientPingMilliseconds ?? Model.ApiPingMilliseconds;
        }

        /// <summary>
        /// 42 gives "42 ms"; null or negative values give "--".
        /// </summary>
        private static string BuildPingText(long? pingMilliseconds)
        {
            return pingMilliseconds is null || pingMilliseconds.Value < 0
                ? "--"
                : $"{pingMilliseconds.Value} ms";
        }

        /// <summary>
        /// Both values are required: 7 players with an unknown maximum still gives "--/--".
        /// </summary>
        private string BuildPlayerCountText()
        {
            return Model.CurrentPlayers.HasValue && Model.MaxPlayers.HasValue
                ? $"{Model.CurrentPlayers.Value}/{Model.MaxPlayers.Value}"
                : "--/--";
        }

        private string BuildMapNameText()
        {
            return !string.IsNullOrWhiteSpace(Model.MapName)
                ? Model.MapName!
                : "--";
        }

        /// <summary>
        /// A non-blank model CountryCode is used as given, trimmed and upper-cased, without a
        /// length check. Otherwise the first tag of exactly two letters is used: tags "PvP" and
        /// "us" give "US". Null tags are skipped, and with no match the result is empty.
        /// </summary>
        private static string ResolveCountryCode(LauncherServer model)
        {
            if (!string.IsNullOrWhiteSpace(model.CountryCode))
            {
                return model.CountryCode.Trim().ToUpperInvariant();
            }

            foreach (var tag in model.Tags)
            {
                var normalized = tag?.Trim().ToUpperInvariant() ?? string.Empty;
                if (normalized.Length == 2 && normalized.All(char.IsLetter))
                {
                    return normalized;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// RegionInfo throws for codes it does not recognize; any such failure falls back to
        /// showing the code itself.
        /// </summary>
        private static string ResolveLocationName(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return "Unknown";
            }

            try
            {
                return new RegionInfo(countryCode).EnglishName;
            }
            catch
            {
                return countryCode;
            }
        }

        /// <summary>
        /// Each letter maps to a Unicode regional indicator symbol starting at U+1F1E6 for 'A';
        /// "US" gives U+1F1FA followed by U+1F1F8, which fonts with flag support draw as one flag.
        /// Values that are not exactly two letters, such as a longer model CountryCode, get the
        /// globe instead.
        /// </summary>
        private static string BuildFlagEmoji(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return "🌍";
            }

            var normalized = countryCode.Trim().ToUpperInvariant();
            if (normalized.Length != 2 || !normalized.All(char.IsLetter))
            {
                return "🌍";
            }

            var first = char.ConvertFromUtf32(0x1F1E6 + (normalized[0] - 'A'));
            var second = char.ConvertFromUtf32(0x1F1E6 + (normalized[1] - 'A'));
            return first + second;
        }
    }
}
