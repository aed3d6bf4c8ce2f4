/*
 * Checks each required mod of a server against the local disk, Steam's local workshop records,
 * stored per-mod state and the workshop provider, and returns one result per mod in load order.
 * Two public entry points share one core loop and differ only in whether workshop API freshness
 * and the expected manifest id take part. For each mod the loop reports progress, resolves an
 * install folder, combines remote, persisted, launch and local Steam data, and derives a coarse
 * state and an install state through an ordered chain of overrides. It then builds a details
 * string and saves the outcome, so the next run can reuse the folder it found. Static helpers
 * compute the latest write time, compare manifest ids and match workshop folders by normalized
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class ModValidationService : IModValidationService
{
    /// <summary>
    /// Applied after each progress report, and only when a listener is attached; with two reports
    /// per mod, ten mods add about 3.2 seconds of visible pacing.
    /// </summary>
    private static readonly TimeSpan VisibleProgressDelay = TimeSpan.FromMilliseconds(160);

    private readonly ILoggingService _loggingService;
    private readonly IWorkshopProvider _workshopProvider;
    private readonly IModStateRepository _modStateRepository;
    private readonly ILaunchProfileService _launchProfileService;

    public ModValidationService(
        ILoggingService loggingService,
        IWorkshopProvider workshopProvider,
        IModStateRepository modStateRepository,
        ILaunchProfileService launchProfileService)
    {
        _loggingService = loggingService;
        _workshopProvider = workshopProvider;
        _modStateRepository = modStateRepository;
        _launchProfileService = launchProfileService;
    }

    /// <summary>
    /// Full mode: a forced freshness check is requested when the setting allows it, the target time
    /// is the later of the manifest and workshop times, and the expected manifest id takes part in
    /// the comparison.
    /// </summary>
    public Task<IReadOnlyList<ModValidationResult>> ValidateServerAsync(
        LauncherServer server,
        AppSettings settings,
        CancellationToken cancellationToken = default,
        IProgress<ModValidationProgress>? progress = null)
    {
        return ValidateServerCoreAsync(server, settings, useApiFreshness: true, cancellationToken, progress);
    }

    /// <summary>
    /// Client-only mode: no forced freshness check, the workshop time alone is the target, and the
    /// expected manifest id is blanked, so manifest match and mismatch can never fire.
    /// </summary>
    public Task<IReadOnlyList<ModValidationResult>> ValidateServerClientOnlyAsync(
        LauncherServer server,
        AppSettings settings,
        CancellationToken cancellationToken = default,
        IProgress<ModValidationProgress>? progress = null)
    {
        return ValidateServerCoreAsync(server, settings, useApiFreshness: false, cancellationToken, progress);
    }

    private async Task<IReadOnlyList<ModValidationResult>> ValidateServerCoreAsync(
        LauncherServer server,
        AppSettings settings,
        bool useApiFreshness,
        CancellationToken cancellationToken = default,
        IProgress<ModValidationProgress>? progress = null)
    {
        var results = new List<ModValidationResult>();
        _loggingService.Info(useApiFreshness
            ? $"Starting mod validation for server '{server.Name}'."
            : $"Starting client-only mod validation for server '{server.Name}'.");

        // OrderBy is a stable sort, so mods with equal LoadOrder keep their RequiredMods order;
        // progress indexes and results follow this list.
        var orderedMods = server.RequiredMods
            .OrderBy(x => x.LoadOrder)
            .ToList();

        // One batch lookup for the non-blank ids, deduplicated case-insensitively; a mod whose id
        // is not in the returned dictionary gets a single GetStateAsync call inside the loop.
        var remoteStates = await _workshopProvider.GetStatesAsync(
            orderedMods
                .Select(mod => mod.WorkshopId)
                .Where(workshopId => !string.IsNullOrWhiteSpace(workshopId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            cancellationToken,
            forceFreshnessCheck: useApiFreshness && settings.EnableSteamWorkshopFreshnessCheck);

        for (var index = 0; index < orderedMods.Count; index++)
        {
            // Checked once per mod, so cancellation takes effect between mods, and the exception
            // means the partial result list is not returned.
            cancellationToken.ThrowIfCancellationRequested();
            var mod = orderedMods[index];
            // One-based for display, e.g. the third of five mods reports 3 of 5.
            var reportedIndex = index + 1;

            // This first report carries no state; the second report, sent after the result is
            // built, adds the computed state.
            progress?.Report(new ModValidationProgress(
                server.Name,
                mod.Name,
                mod.WorkshopId,
                reportedIndex,
                orderedMods.Count));

            await DelayForVisibleProgressAsync(progress, cancellationToken);

            // Verify Steam/install state before showing an up-to-date green card.
            // Manifest versions are useful for update comparison, but never prove
            // that Steam has completed the installed content.
            var hasValidWorkshopId = !string.IsNullOrWhiteSpace(mod.WorkshopId)
                && mod.WorkshopId.All(char.IsDigit);
            // Settings-based search; its candidate list goes only to the debug log, and its
            // resolved path is the first source offered below.
            var resolution = ResolveInstalledPathDetailed(mod, settings);
            var remoteState = remoteStates.TryGetValue(mod.WorkshopId, out var cachedRemoteState)
                ? cachedRemoteState
                : await _workshopProvider.GetStateAsync(mod.WorkshopId, cancellationToken, forceFreshnessCheck: useApiFreshness && settings.EnableSteamWorkshopFreshnessCheck);
            var persistedState = await _modStateRepository.GetAsync(mod.WorkshopId, cancellationToken);
            var launchState = await _launchProfileService.GetLaunchStateAsync(
                mod.WorkshopId,
                defaultEnabled: true,
                cancellationToken);

            // A blank stored folder is passed as null rather than as an empty path.
            var lastKnownInstallFolder = string.IsNullOrWhiteSpace(persistedState?.LastKnownInstallFolder)
                ? null
                : persistedState.LastKnownInstallFolder;
            // Three sources are offered in order: the settings-based match, the folder reported by
            // the workshop provider, and the folder saved by the previous run. A null result
            // drives the Missing/Unknown state and the install-state corrections below.
            var resolvedPath = ModPathInspector.ResolveExistingPath(
                resolution.ResolvedPath,
                remoteState.InstalledFolder,
                lastKnownInstallFolder);
            // Local evidence of the last content change is the later of the disk write time and
            // Steam's recorded install time, e.g. disk 10:00 and Steam 11:00 give 11:00.
            var localLastWriteUtc = resolvedPath is null ? null : GetLatestWriteUtc(resolvedPath);
            var localSteamState = ResolveLocalWorkshopState(settings, mod.WorkshopId);
            var localSteamUpdatedAtUtc = localSteamState?.InstalledUpdatedAtUtc;
            var localSteamManifestId = localSteamState?.SteamManifestId ?? string.Empty;
            var localObservedUpdatedAtUtc = MaxTimestamp(localLastWriteUtc, localSteamUpdatedAtUtc);
            // In full mode, a manifest time of 12:00 and a workshop time of 09:00 give a 12:00
            // target. The target is shown and returned, but the outdated check below compares
            // against the workshop time only.
            var expectedUpdateUtc = useApiFreshness
                ? ResolveExpectedUpdateUtc(mod.UpdatedAtUtc, remoteState.RemoteUpdatedAtUtc)
                : remoteState.RemoteUpdatedAtUtc;
            var expectedSteamManifestId = useApiFreshness
                ? mod.SteamManifestId
                : string.Empty;
            // Both flags are false whenever either id is blank, and at most one of them can be
            // true.
            var steamManifestMatches = HasMatchingSteamManifestId(expectedSteamManifestId, localSteamManifestId);
            var steamManifestMismatch = HasMismatchedSteamManifestId(expectedSteamManifestId, localSteamManifestId);
            // An empty truth level counts as authoritative here, and in BuildDetails, so an
            // Outdated result caused by a mismatch under an empty level gets the manifest wording.
            var manifestTruthAuthoritative = useApiFreshness
                && (IsAuthoritativeTruthLevel(mod.TruthLevel)
                    || string.IsNullOrWhiteSpace(mod.TruthLevel));
            var hasFreshnessMetadata = remoteState.HasFreshnessMetadata;
            // Needs provider metadata and both times, e.g. local 10:00 against remote 11:00 counts
            // as outdated, while a missing local time never does.
            var isOutdatedByFreshness = hasFreshnessMetadata
                && remoteState.RemoteUpdatedAtUtc.HasValue
                && localObservedUpdatedAtUtc.HasValue
                && localObservedUpdatedAtUtc.Value < remoteState.RemoteUpdatedAtUtc.Value;

            // Unknown whenever neither the game path nor the workshop path is configured, even if
            // a folder came from the provider or the stored state; Missing only for digit-only ids
            // with no folder.
            var state = string.IsNullOrWhiteSpace(settings.DayZInstallPath) && string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath)
                ? ModInstallState.Unknown
                : resolvedPath is null
                    ? hasValidWorkshopId ? ModInstallState.Missing : ModInstallState.Unknown
                    : ModInstallState.Installed;

            var installState = remoteState.InstallState;
            var lastKnownError = persistedState?.LastKnownError ?? string.Empty;
            var pendingRemovalAfterGameExit = persistedState?.PendingRemovalAfterGameExit ?? false;

            // The upgrades apply only to an Installed mod and run in order, so once one sets
            // Outdated the later checks no longer match. A manifest mismatch counts only in full
            // mode with an authoritative or empty truth level.
            if (state == ModInstallState.Installed && steamManifestMismatch && manifestTruthAuthoritative)
            {
                state = ModInstallState.Outdated;
                installState = InstallState.NeedsUpdate;
            }

            if (state == ModInstallState.Installed && isOutdatedByFreshness)
            {
                state = ModInstallState.Outdated;
                installState = InstallState.NeedsUpdate;
            }

            // The provider's own NeedsUpdate report also marks an installed mod Outdated.
            if (state == ModInstallState.Installed && installState == InstallState.NeedsUpdate)
            {
                state = ModInstallState.Outdated;
            }

            // A folder found on disk overrides a provider report of Unknown or NotInstalled.
            if (resolvedPath is not null
                && installState is InstallState.Unknown or InstallState.NotInstalled)
            {
                installState = state == ModInstallState.Outdated ? InstallState.NeedsUpdate : InstallState.Installed;
            }

            // The reverse case: the provider says Installed but no folder was found, so the
            // install state follows the local search; the coarse state stays Missing or Unknown.
            if (resolvedPath is null && installState == InstallState.Installed)
            {
                installState = InstallState.NotInstalled;
            }

            // Pending removal replaces every install state set above, but leaves the coarse state
            // unchanged.
            if (pendingRemovalAfterGameExit)
            {
                installState = InstallState.PendingRemovalAfterGameExit;
            }

            // Debug lines record every candidate and each input to the decision, so a wrong
            // verdict can be traced afterwards from the log.
            _loggingService.ModDebug(
                $"VALIDATE {mod.Name} [{mod.WorkshopId}] candidates={string.Join(" | ", resolution.Candidates)}");
            _loggingService.ModDebug(
                $"VALIDATE {mod.Name} [{mod.WorkshopId}] resolved={resolvedPath ?? "<none>"} subscriptionState={remoteState.SubscriptionState} installState={installState} launchState={launchState} localFileWrite={localLastWriteUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} localWorkshopUpdate={localSteamUpdatedAtUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} localWrite={localObservedUpdatedAtUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} manifestUpdate={mod.UpdatedAtUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} workshopUpdate={remoteState.RemoteUpdatedAtUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} expectedUpdate={expectedUpdateUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "<none>"} expectedSteamManifest={(string.IsNullOrWhiteSpace(expectedSteamManifestId) ? "<none>" : expectedSteamManifestId)} localSteamManifest={(string.IsNullOrWhiteSpace(localSteamManifestId) ? "<none>" : localSteamManifestId)} truthLevel={(string.IsNullOrWhiteSpace(mod.TruthLevel) ? "<none>" : mod.TruthLevel)} useApiFreshness={useApiFreshness} freshnessMetadata={remoteState.HasFreshnessMetadata} state={state}");

            // UpdatedAtUtc holds the freshness target rather than the manifest time, and
            // LocalLastWriteUtc holds the combined local time rather than the raw disk write.
            var result = new ModValidationResult
            {
                WorkshopId = mod.WorkshopId,
                FolderName = mod.FolderName,
                Name = mod.Name,
                State = state,
                SubscriptionState = remoteState.SubscriptionState,
                InstallState = installState,
                LaunchState = launchState,
                ResolvedPath = resolvedPath,
                Details = BuildDetails(
                    resolvedPath,
                    state,
                    installState,
                    launchState,
                    mod,
                    localObservedUpdatedAtUtc,
                    expectedUpdateUtc,
                    remoteState.RemoteUpdatedAtUtc,
                    localSteamManifestId,
                    steamManifestMatches,
                    steamManifestMismatch,
                    hasFreshnessMetadata,
                    remoteState.Message,
                    pendingRemovalAfterGameExit),
                VersionTag = mod.VersionTag,
                UpdatedAtUtc = expectedUpdateUtc,
                LocalLastWriteUtc = localObservedUpdatedAtUtc,
                LastKnownError = lastKnownError,
                PendingRemovalAfterGameExit = pendingRemovalAfterGameExit
            };

            results.Add(result);
            progress?.Report(new ModValidationProgress(
                server.Name,
                mod.Name,
                mod.WorkshopId,
                reportedIndex,
                orderedMods.Count,
                state));

            await DelayForVisibleProgressAsync(progress, cancellationToken);

            // Saved after the result is reported. The saved folder becomes the third path source
            // on the next run, and a null path is stored as empty, which that run then treats as
            // null. The error and pending-removal values are written back unchanged.
            await _modStateRepository.SaveAsync(new PersistedModState
            {
                WorkshopId = mod.WorkshopId,
                LaunchState = launchState,
                LastKnownInstallFolder = resolvedPath ?? string.Empty,
                PendingRemovalAfterGameExit = pendingRemovalAfterGameExit,
                LastKnownError = lastKnownError
            }, cancellationToken);
        }

        _loggingService.Info($"Mod validation finished for server '{server.Name}'.");
        return results;
    }

    /// <summary>
    /// Without a listener this returns at once, so headless callers add no delay; the delay honors
    /// cancellation.
    /// </summary>
    private static Task DelayForVisibleProgressAsync(
        IProgress<ModValidationProgress>? progress,
        CancellationToken cancellationToken)
    {
        return progress is null
            ? Task.CompletedTask
            : Task.Delay(VisibleProgressDelay, cancellationToken);
    }

    /// <summary>
    /// Picks the later time when both exist, otherwise whichever exists, and null when neither
    /// does.
    /// </summary>
    private static DateTimeOffset? ResolveExpectedUpdateUtc(DateTimeOffset? manifestUpdatedAtUtc, DateTimeOffset? remoteUpdatedAtUtc)
    {
        if (manifestUpdatedAtUtc.HasValue && remoteUpdatedAtUtc.HasValue)
        {
            return manifestUpdatedAtUtc.Value >= remoteUpdatedAtUtc.Value
                ? manifestUpdatedAtUtc
                : remoteUpdatedAtUtc;
        }

        return remoteUpdatedAtUtc ?? manifestUpdatedAtUtc;
    }

    /// <summary>
    /// Candidates in order: workshop root/id, workshop root/id/folder (only when the folder name
    /// differs from the id), game root/folder, game root/id. The workshop entries require a
    /// digit-only id.
    /// </summary>
    private static ModResolution ResolveInstalledPathDetailed(RequiredMod mod, AppSettings settings)
    {
        var candidates = new List<string>();
        var hasValidWorkshopId = !string.IsNullOrWhiteSpace(mod.WorkshopId)
            && mod.WorkshopId.All(char.IsDigit);

        if (!string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath)
            && hasValidWorkshopId)
        {
            candidates.Add(Path.Combine(settings.SteamWorkshopContentPath, mod.WorkshopId));
            if (!string.IsNullOrWhiteSpace(mod.FolderName) && !string.Equals(mod.FolderName, mod.WorkshopId, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(Path.Combine(settings.SteamWorkshopContentPath, mod.WorkshopId, mod.FolderName));
            }
        }

        if (!string.IsNullOrWhiteSpace(settings.DayZInstallPath))
        {
            if (!string.IsNullOrWhiteSpace(mod.FolderName))
            {
                candidates.Add(Path.Combine(settings.DayZInstallPath, mod.FolderName));
            }

            if (hasValidWorkshopId)
            {
                candidates.Add(Path.Combine(settings.DayZInstallPath, mod.WorkshopId));
            }
        }

        // The first candidate that ModPathInspector accepts wins.
        var resolvedPath = candidates.FirstOrDefault(ModPathInspector.IsUsableInstalledPath);

        // The name-based fallback runs only when nothing matched and the id is not digit-only. A
        // found directory is still listed as a candidate for the log, even if it then proves
        // unusable.
        if (resolvedPath is null
            && !hasValidWorkshopId
            && !string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath)
            && Directory.Exists(settings.SteamWorkshopContentPath))
        {
            resolvedPath = ResolveWorkshopDirectoryByName(settings.SteamWorkshopContentPath, mod);
            if (!string.IsNullOrWhiteSpace(resolvedPath))
            {
                candidates.Add(resolvedPath);
                if (!ModPathInspector.IsUsableInstalledPath(resolvedPath))
                {
                    resolvedPath = null;
                }
            }
        }

        return new ModResolution
        {
            Candidates = candidates,
            ResolvedPath = resolvedPath
        };
    }

    /// <summary>
    /// Walks the workshop root in enumeration order and returns the first directory that matches by
    /// its own name, by its first nested subdirectory's name, or by the name in its mod.cpp. Blank
    /// names are dropped, so an empty normalized directory name never matches.
    /// </summary>
    private static string? ResolveWorkshopDirectoryByName(string workshopRoot, RequiredMod mod)
    {
        var desiredNames = new[]
        {
            NormalizeComparableText(mod.Name),
            NormalizeComparableText(mod.FolderName)
        }
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

        foreach (var directory in Directory.EnumerateDirectories(workshopRoot))
        {
            var directoryName = NormalizeComparableText(Path.GetFileName(directory));
            if (desiredNames.Contains(directoryName, StringComparer.OrdinalIgnoreCase))
            {
                return directory;
            }

            // Only the first nested subdirectory the enumeration yields is compared.
            var firstNestedDirectory = Directory.EnumerateDirectories(directory).FirstOrDefault();
            if (firstNestedDirectory is not null)
            {
                var nestedDirectoryName = NormalizeComparableText(Path.GetFileName(firstNestedDirectory));
                if (desiredNames.Contains(nestedDirectoryName, StringComparer.OrdinalIgnoreCase))
                {
                    return directory;
                }
            }

            var displayName = ReadDisplayNameFromModCpp(directory);
            if (string.IsNullOrWhiteSpace(displayName))
            {
                continue;
            }

            var normalizedDisplayName = NormalizeComparableText(displayName);
            if (desiredNames.Contains(normalizedDisplayName, StringComparer.OrdinalIgnoreCase))
            {
                return directory;
            }
        }

        return null;
    }

    /// <summary>
    /// Carries the candidate list alongside the result so the debug log can show every path that
    /// was tried.
    /// </summary>
    private sealed class ModResolution
    {
        public List<string> Candidates { get; init; } = new();
        public string? ResolvedPath { get; init; }
    }

    /// <summary>
    /// A file path gives its own write time, and a missing path gives null. A directory gives the
    /// newest of its own time, its top-level files, up to 32 .pbo files in addons, and up to 8
    /// subdirectories with their mod.cpp and up to 32 nested .pbo files. The caps bound the work on
    /// large mods.
    /// </summary>
    private static DateTimeOffset? GetLatestWriteUtc(string path)
    {
        if (File.Exists(path))
        {
            return File.GetLastWriteTimeUtc(path);
        }

        if (!Directory.Exists(path))
        {
            return null;
        }

        var latest = Directory.GetLastWriteTimeUtc(path);

        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly))
            {
                var write = File.GetLastWriteTimeUtc(file);
                if (write > latest)
                {
                    latest = write;
                }
            }

            var addons = Path.Combine(path, "addons");
            if (Directory.Exists(addons))
            {
                foreach (var pbo in Directory.EnumerateFiles(addons, "*.pbo", SearchOption.TopDirectoryOnly).Take(32))
                {
                    var write = File.GetLastWriteTimeUtc(pbo);
                    if (write > latest)
                    {
                        latest = write;
                    }
                }
            }

            foreach (var directory in Directory.EnumerateDirectories(path).Take(8))
            {
                var dirWrite = Directory.GetLastWriteTimeUtc(directory);
                if (dirWrite > latest)
                {
                    latest = dirWrite;
                }

                var modCpp = Path.Combine(directory, "mod.cpp");
                if (File.Exists(modCpp))
                {
                    var modCppWrite = File.GetLastWriteTimeUtc(modCpp);
                    if (modCppWrite > latest)
                    {
                        latest = modCppWrite;
                    }
                }

                var nestedAddons = Path.Combine(directory, "addons");
                if (!Directory.Exists(nestedAddons))
                {
                    continue;
                }

                foreach (var pbo in Directory.EnumerateFiles(nestedAddons, "*.pbo", SearchOption.TopDirectoryOnly).Take(32))
                {
                    var write = File.GetLastWriteTimeUtc(pbo);
                    if (write > latest)
                    {
                        latest = write;
                    }
                }
            }
        }
        catch
        {
            // Ignore file system race conditions while a mod is being installed or removed.
        }

        return latest;
    }

    /// <summary>
    /// Returns null when there is no entry, or when the entry has neither an install time nor a
    /// manifest id; the caller then relies on the disk write time alone and compares against an
    /// empty manifest id.
    /// </summary>
    private static LocalWorkshopState? ResolveLocalWorkshopState(AppSettings settings, string workshopId)
    {
        var entry = SteamWorkshopAcfInspector.TryRead(settings, workshopId);
        if (entry is null)
        {
            return null;
        }

        if (!entry.InstalledUpdatedAtUtc.HasValue && string.IsNullOrWhiteSpace(entry.InstalledManifestId))
        {
            return null;
        }

        return new LocalWorkshopState
        {
            InstalledUpdatedAtUtc = entry.InstalledUpdatedAtUtc,
            SteamManifestId = entry.InstalledManifestId
        };
    }

    private sealed class LocalWorkshopState
    {
        public DateTimeOffset? InstalledUpdatedAtUtc { get; init; }
        public string SteamManifestId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Null only when both inputs are null; equal values return the left one.
    /// </summary>
    private static DateTimeOffset? MaxTimestamp(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (!left.HasValue)
        {
            return right;
        }

        if (!right.HasValue)
        {
            return left;
        }

        return left.Value >= right.Value ? left : right;
    }

    /// <summary>
    /// The text always begins with the launch and install states, then lists the known paths,
    /// versions, times and manifest ids. It adds at most one verdict line, chosen by the first
    /// matching branch, then the pending-removal note and the provider message, all joined with " |
    /// ".
    /// </summary>
    private static string BuildDetails(
        string? resolvedPath,
        ModInstallState state,
        InstallState installState,
        LaunchState launchState,
        RequiredMod mod,
        DateTimeOffset? localLastWriteUtc,
        DateTimeOffset? expectedUpdateUtc,
        DateTimeOffset? remoteUpdatedAtUtc,
        string localSteamManifestId,
        bool steamManifestMatches,
        bool steamManifestMismatch,
        bool hasFreshnessMetadata,
        string? providerMessage,
        bool pendingRemovalAfterGameExit)
    {
        var details = new List<string>
        {
            $"Launch: {launchState}",
            $"Install: {installState}"
        };

        if (!string.IsNullOrWhiteSpace(resolvedPath))
            details.Add($"Resolved local path: {resolvedPath}");

        if (!string.IsNullOrWhiteSpace(mod.VersionTag))
            details.Add($"Manifest version: {mod.VersionTag}");

        if (mod.UpdatedAtUtc.HasValue)
            details.Add($"Manifest update: {mod.UpdatedAtUtc:yyyy-MM-dd HH:mm} UTC");

        if (remoteUpdatedAtUtc.HasValue)
            details.Add($"Workshop latest: {remoteUpdatedAtUtc:yyyy-MM-dd HH:mm} UTC");

        if (expectedUpdateUtc.HasValue)
            details.Add($"Freshness target: {expectedUpdateUtc:yyyy-MM-dd HH:mm} UTC");

        if (localLastWriteUtc.HasValue)
            details.Add($"Local write: {localLastWriteUtc:yyyy-MM-dd HH:mm} UTC");

        if (!string.IsNullOrWhiteSpace(mod.SteamManifestId))
            details.Add($"Expected Steam manifest: {mod.SteamManifestId}");

        if (!string.IsNullOrWhiteSpace(localSteamManifestId))
            details.Add($"Local Steam manifest: {localSteamManifestId}");

        if (state == ModInstallState.Outdated)
        {
            // Uses the same authority rule as the loop, but without the mode check; in client-only
            // mode the mismatch flag is always false, so the branch is not reached.
            if (steamManifestMismatch && (IsAuthoritativeTruthLevel(mod.TruthLevel) || string.IsNullOrWhiteSpace(mod.TruthLevel)))
            {
                details.Add("Steam manifest does not match the authoritative server manifest.");
            }
            else
            {
                // The Steam wording needs both NeedsUpdate and provider metadata; otherwise the
                // outdated verdict is phrased as older than the target.
                details.Add(installState == InstallState.NeedsUpdate && hasFreshnessMetadata
                    ? "Steam reports this mod needs an update."
                    : "Local mod appears older than the required freshness target.");
            }
        }
        else if (steamManifestMatches)
        {
            details.Add("Steam manifest matches the server manifest.");
        }
        else if (steamManifestMismatch)
        {
            details.Add("Steam manifest differs from the server manifest, but the manifest is not authoritative.");
        }
        else if (!IsAuthoritativeTruthLevel(mod.TruthLevel)
            && expectedUpdateUtc.HasValue
            && localLastWriteUtc.HasValue
            && localLastWriteUtc.Value < expectedUpdateUtc.Value)
        {
            details.Add("Server reports a newer best-effort freshness target, but launch is not blocked.");
        }

        if (pendingRemovalAfterGameExit)
        {
            details.Add("Removal is pending and may complete after the game exits.");
        }

        if (!string.IsNullOrWhiteSpace(providerMessage))
            details.Add(providerMessage!);

        return string.Join(" | ", details);
    }

    /// <summary>
    /// Ids are trimmed and compared ordinally, so " 123 " matches "123", but the comparison is
    /// case-sensitive; a blank id on either side gives false.
    /// </summary>
    private static bool HasMatchingSteamManifestId(string expectedSteamManifestId, string localSteamManifestId)
    {
        return !string.IsNullOrWhiteSpace(expectedSteamManifestId)
            && !string.IsNullOrWhiteSpace(localSteamManifestId)
            && string.Equals(expectedSteamManifestId.Trim(), localSteamManifestId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// The exact counterpart of the match check: false when either id is blank, and true only when
    /// both are present and differ after trimming.
    /// </summary>
    private static bool HasMismatchedSteamManifestId(string expectedSteamManifestId, string localSteamManifestId)
    {
        return !string.IsNullOrWhiteSpace(expectedSteamManifestId)
            && !string.IsNullOrWhiteSpace(localSteamManifestId)
            && !string.Equals(expectedSteamManifestId.Trim(), localSteamManifestId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches "authoritative" after trimming, ignoring case; null and any other value give false.
    /// </summary>
    private static bool IsAuthoritativeTruthLevel(string? truthLevel)
    {
        return string.Equals(truthLevel?.Trim(), "authoritative", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers mod.cpp at the top of the directory, otherwise the first one found at any depth. It
    /// returns the text between the first and last quote of the first line beginning with "name"
    /// that has a quoted value, e.g. name = "My Mod"; gives My Mod.
    /// </summary>
    private static string? ReadDisplayNameFromModCpp(string workshopDirectory)
    {
        var directModCpp = Path.Combine(workshopDirectory, "mod.cpp");
        var matchedModCpp = File.Exists(directModCpp)
            ? directModCpp
            : Directory.EnumerateFiles(workshopDirectory, "mod.cpp", SearchOption.AllDirectories).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(matchedModCpp))
        {
            return null;
        }

        foreach (var rawLine in File.ReadLines(matchedModCpp))
        {
            var line = rawLine.Trim();
            // The prefix test also accepts longer keys that begin with "name", so the first such
            // line with quotes wins.
            if (!line.StartsWith("name", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var firstQuote = line.IndexOf('"');
            var lastQuote = line.LastIndexOf('"');
            if (firstQuote >= 0 && lastQuote > firstQuote)
            {
                return line.Substring(firstQuote + 1, lastQuote - firstQuote - 1).Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Lowercases the text, rewrites one phrase to a short form, then keeps only letters and
    /// digits. For example "Fallen Titan Core" becomes "fallentitan core", then "fta core", then
    /// "ftacore"; blank input gives an empty string.
    /// </summary>
    private static string NormalizeComparableText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var normalized = raw.ToLowerInvariant()
            .Replace("fallen titan", "fallentitan", StringComparison.Ordinal)
            .Replace("fallentitan", "fta", StringComparison.Ordinal);

        return new string(normalized.Where(char.IsLetterOrDigit).ToArray());
    }
}
