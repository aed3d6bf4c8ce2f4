/*
 * Compares old and new required-mod manifests, keeps or rebuilds per-mod validation results,
 * records when each server was last validated, merges mod lists found by server queries into the
 * manifest list, and handles cancel requests. BuildManifestRefreshResult produces the set of
 * changed workshop IDs. ApplyManifestRefreshValidationState then uses that set to decide which
 * earlier validation results carry over. DiscoverServerQueryAsync calls the query service and,
 * when mod discovery is requested, picks one source for the mod list; ApplyQueryDiscoveredMods
 * either merges query data into the manifest order or replaces the list. Cancellation reads each
 * token source under its own lock before cancelling it.
 */
using System.Windows;
using Microsoft.Win32;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Mods with a blank WorkshopId are dropped from both sides, and for an ID repeated regardless
    /// of case only the first mod is compared. An ID counts as changed when it is new or when
    /// HasRequiredModManifestChanged reports a difference; removed IDs are only counted. Example:
    /// previous {A, B} and next {b with a new Revision, C} give changed {b, C}, added 1, removed 1
    /// (A).
    /// </summary>
    private static ServerManifestRefreshResult BuildManifestRefreshResult(
        IReadOnlyList<RequiredMod> previousRequiredMods,
        IReadOnlyList<RequiredMod> nextRequiredMods)
    {
        var previousByWorkshopId = previousRequiredMods
            .Where(mod => !string.IsNullOrWhiteSpace(mod.WorkshopId))
            .GroupBy(mod => mod.WorkshopId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var nextByWorkshopId = nextRequiredMods
            .Where(mod => !string.IsNullOrWhiteSpace(mod.WorkshopId))
            .GroupBy(mod => mod.WorkshopId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Case-insensitive, so the later Contains checks in ApplyManifestRefreshValidationState
        // match IDs whatever their case.
        var changedWorkshopIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addedRequiredModCount = 0;

        foreach (var nextMod in nextByWorkshopId.Values)
        {
            if (!previousByWorkshopId.TryGetValue(nextMod.WorkshopId, out var previousMod))
            {
                changedWorkshopIds.Add(nextMod.WorkshopId);
                addedRequiredModCount++;
                continue;
            }

            if (HasRequiredModManifestChanged(previousMod, nextMod))
            {
                changedWorkshopIds.Add(nextMod.WorkshopId);
            }
        }

        var removedRequiredModCount = previousByWorkshopId.Keys.Count(workshopId => !nextByWorkshopId.ContainsKey(workshopId));
        return new ServerManifestRefreshResult(
            changedWorkshopIds,
            addedRequiredModCount,
            removedRequiredModCount);
    }

    /// <summary>
    /// Only these six fields are compared, so a change to Name, VersionTag or UpdatedAtUtc alone
    /// does not mark a mod changed. Strings are trimmed and null is treated as empty, so null, ""
    /// and " " are equal. SteamManifestId is compared case-sensitively; FolderName and TruthLevel
    /// are not.
    /// </summary>
    private static bool HasRequiredModManifestChanged(RequiredMod previous, RequiredMod next)
    {
        return previous.Optional != next.Optional
            || previous.LoadOrder != next.LoadOrder
            || !string.Equals((previous.FolderName ?? string.Empty).Trim(), (next.FolderName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            || previous.Revision != next.Revision
            || !string.Equals((previous.SteamManifestId ?? string.Empty).Trim(), (next.SteamManifestId ?? string.Empty).Trim(), StringComparison.Ordinal)
            || !string.Equals((previous.TruthLevel ?? string.Empty).Trim(), (next.TruthLevel ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the new validation list by walking the server's current mods, so results for mods no
    /// longer on the server are dropped. A mod with no earlier result that is also not in the
    /// changed set gets no entry. With no mods the method returns before ApplyValidation, leaving
    /// the server's existing validation as it is.
    /// </summary>
    private static void ApplyManifestRefreshValidationState(
        ServerViewModel server,
        IReadOnlyDictionary<string, ModValidationResult> previousValidation,
        ServerManifestRefreshResult manifestRefresh)
    {
        if (server.Mods.Count == 0)
        {
            return;
        }

        var normalizedValidation = new List<ModValidationResult>(server.Mods.Count);
        foreach (var mod in server.Mods)
        {
            if (previousValidation.TryGetValue(mod.WorkshopId, out var previous)
                && !manifestRefresh.ChangedWorkshopIds.Contains(mod.WorkshopId))
            {
                // The earlier result object is updated in place rather than copied, so these
                // display fields also change in the previousValidation dictionary.
                previous.Name = mod.Name;
                previous.FolderName = mod.FolderName;
                previous.VersionTag = mod.Model.VersionTag;
                previous.UpdatedAtUtc = mod.Model.UpdatedAtUtc;
                normalizedValidation.Add(previous);
                continue;
            }

            if (manifestRefresh.ChangedWorkshopIds.Contains(mod.WorkshopId))
            {
                // previous is null here when TryGetValue found nothing, which
                // BuildApiChangedModValidation reads as a newly added mod.
                normalizedValidation.Add(BuildApiChangedModValidation(mod, previous));
            }
        }

        server.ApplyValidation(normalizedValidation);
    }

    /// <summary>
    /// A mod last seen as Missing or NotInstalled stays Missing/NotInstalled; every other mod,
    /// including one with no earlier result, becomes Outdated/NeedsUpdate. Subscription, launch
    /// state and path carry over from the earlier result, defaulting to Unknown, Enabled and null.
    /// </summary>
    private static ModValidationResult BuildApiChangedModValidation(
        ModItemViewModel mod,
        ModValidationResult? previous)
    {
        var wasMissing = previous?.State == ModInstallState.Missing
            || previous?.InstallState == InstallState.NotInstalled;
        return new ModValidationResult
        {
            WorkshopId = mod.WorkshopId,
            FolderName = mod.FolderName,
            Name = mod.Name,
            State = wasMissing ? ModInstallState.Missing : ModInstallState.Outdated,
            SubscriptionState = previous?.SubscriptionState ?? SubscriptionState.Unknown,
            InstallState = wasMissing ? InstallState.NotInstalled : InstallState.NeedsUpdate,
            LaunchState = previous?.LaunchState ?? LaunchState.Enabled,
            ResolvedPath = previous?.ResolvedPath,
            Details = previous is null
                ? "New required mod from API manifest."
                : "API manifest changed for this mod.",
            VersionTag = mod.Model.VersionTag,
            UpdatedAtUtc = mod.Model.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Servers without an Id are not stamped, so GetLastServerValidationTimestamp returns null for
    /// them and they always count as stale before launch.
    /// </summary>
    private void RecordServerValidation(ServerViewModel server)
    {
        if (server is null || string.IsNullOrWhiteSpace(server.Id))
        {
            return;
        }

        _serverValidationCompletedAtUtcById[server.Id] = DateTimeOffset.UtcNow;
    }

    private DateTimeOffset? GetLastServerValidationTimestamp(ServerViewModel? server)
    {
        if (server is null || string.IsNullOrWhiteSpace(server.Id))
        {
            return null;
        }

        return _serverValidationCompletedAtUtcById.TryGetValue(server.Id, out var timestamp)
            ? timestamp
            : null;
    }

    /// <summary>
    /// Returns true for a null server, a server with no mods, a server never validated, or one
    /// whose last validation is at least ServerValidationFreshnessWindow old; a result exactly one
    /// window old already counts as stale because the test is &gt;=.
    /// </summary>
    private bool ShouldRefreshServerValidationBeforeLaunch(ServerViewModel server)
    {
        if (server is null || server.Mods.Count == 0)
        {
            return true;
        }

        var timestamp = GetLastServerValidationTimestamp(server);
        return !timestamp.HasValue
            || DateTimeOffset.UtcNow - timestamp.Value >= ServerValidationFreshnessWindow;
    }

    /// <summary>
    /// Cancellation is checked before the query and again after it, so a cancel that arrives during
    /// the await stops the result from being applied. A failed query is logged and returns before
    /// the cached snapshots are refreshed.
    /// </summary>
    private async Task DiscoverServerQueryAsync(
        ServerViewModel server,
        bool updateModDiscovery = false,
        bool markPending = true,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (markPending)
        {
            server.MarkQueryPending();
        }

        var queryResult = await _serverQueryService.DiscoverAsync(server.Model, updateModDiscovery, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        server.ApplyQueryResult(queryResult);
        RaisePropertyChanged(nameof(SelectedServerStatusLine));
        RaisePropertyChanged(nameof(MainActionButtonText));
        RefreshCommandStates();

        if (!queryResult.Success)
        {
            _loggingService.Warn($"Query discovery failed for {server.Name}: {queryResult.Message}");
            return;
        }

        // Captured before discovery can replace the mod list, so the mismatch warning below
        // compares the query count against the list as it was before this call.
        var manifestModCount = server.Mods.Count;
        var queryModCount = queryResult.InferredModCount;

        _loggingService.Info($"Query discovery for {server.Name}: manifest mods={manifestModCount}, query mods={queryModCount?.ToString() ?? "unknown"}, ping={queryResult.PingMilliseconds?.ToString() ?? "n/a"}ms.");

        // Without mod discovery, only the query status was applied above; the mod list is left
        // untouched.
        if (!updateModDiscovery)
        {
            RefreshCachedServerSnapshots(server);
            return;
        }

        // The mod source is chosen in order: a non-empty discovered list; otherwise the existing
        // required-mod list if one exists; otherwise an empty list when the query inferred zero
        // mods or the model reports zero (a null inferred count does not equal 0); otherwise the
        // list is marked unavailable.
        if (queryResult.DiscoveredMods.Count > 0)
        {
            ApplyQueryDiscoveredMods(server, queryResult.DiscoveredMods);
            _loggingService.ModDebug($"MOD SOURCE => query-discovered ({queryResult.DiscoveredMods.Count} mods) for {server.Name}");
        }
        else if (server.Model.RequiredMods.Count > 0)
        {
            _loggingService.Warn($"No mods were discovered from Steam query for {server.Name}; keeping existing API/manifest list ({server.Model.RequiredMods.Count} mods).");
            _loggingService.ModDebug($"MOD SOURCE => query-unavailable, kept-existing-list for {server.Name}");
        }
        else if (queryResult.InferredModCount == 0 || server.Model.ReportedModCount == 0)
        {
            server.ReplaceRequiredMods(Array.Empty<RequiredMod>());
            server.SetReportedModCount(0);
            _loggingService.ModDebug($"MOD SOURCE => verified-zero-mod-server for {server.Name}");
        }
        else
        {
            server.MarkModListUnavailableFromQuery();
            _loggingService.Warn($"No mods were discovered from Steam query for {server.Name}; no fallback list is available.");
            _loggingService.ModDebug($"MOD SOURCE => query-unavailable (no list available) for {server.Name}");
        }

        if (queryResult.InferredWorkshopIds.Count > 0)
        {
            _loggingService.ModDebug("QUERY workshop ids => " + string.Join(" | ", queryResult.InferredWorkshopIds));
            // Checked against server.Mods after discovery has been applied; IDs the query reports
            // that match no current mod are only logged, not added.
            var queryOnlyIds = queryResult.InferredWorkshopIds
                .Where(id => server.Mods.All(mod => !string.Equals(mod.WorkshopId, id, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (queryOnlyIds.Count > 0)
            {
                _loggingService.Warn("Query reported workshop IDs not present in manifest for " + server.Name + ": " + string.Join(", ", queryOnlyIds));
            }
        }

        // Skipped when the query could not infer a count.
        if (queryModCount.HasValue && queryModCount.Value != manifestModCount)
        {
            _loggingService.Warn($"Manifest/query mod count mismatch for {server.Name}: manifest={manifestModCount}, query={queryModCount.Value}");
        }

        RefreshCachedServerSnapshots(server);
    }

    /// <summary>
    /// Does nothing when the query returned no non-blank IDs. Otherwise it builds one RequiredMod
    /// per discovered entry in query order. It then either merges the query data into a
    /// manifest-backed list or replaces a query-only or empty list.
    /// </summary>
    private void ApplyQueryDiscoveredMods(
        ServerViewModel server,
        IReadOnlyList<DiscoveredServerMod> discoveredMods)
    {
        var discoveredIds = discoveredMods
            .Select(mod => mod.WorkshopId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (discoveredIds.Count == 0)
        {
            return;
        }

        // Null IDs are left out and the first mod of a repeated ID (regardless of case) is kept,
        // so the lookup is built whatever the manifest holds.
        var currentLookup = server.Model.RequiredMods
            .Where(mod => mod.WorkshopId is not null)
            .GroupBy(mod => mod.WorkshopId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // The query supplies WorkshopId, load order and a non-blank Name, and the current manifest
        // entry supplies everything else. Example: query {id "123", name "Foo"} with manifest {id
        // "123", FolderName "@foo"} gives Name "Foo", FolderName "@foo", LoadOrder = position in
        // the query + 1.
        var queryRequiredMods = discoveredMods
            .Select((mod, index) =>
            {
                currentLookup.TryGetValue(mod.WorkshopId, out var existing);
                return new RequiredMod
                {
                    WorkshopId = mod.WorkshopId,
                    Name = string.IsNullOrWhiteSpace(mod.Name) ? existing?.Name ?? mod.WorkshopId : mod.Name,
                    FolderName = existing?.FolderName ?? mod.Name ?? mod.WorkshopId,
                    Optional = existing?.Optional ?? false,
                    LoadOrder = index + 1,
                    VersionTag = existing?.VersionTag ?? string.Empty,
                    UpdatedAtUtc = existing?.UpdatedAtUtc,
                    Revision = existing?.Revision,
                    SteamManifestId = existing?.SteamManifestId ?? string.Empty,
                    TruthLevel = existing?.TruthLevel ?? string.Empty,
                    Source = existing?.Source ?? string.Empty
                };
            })
            .ToList();

        var manifestCount = server.Model.RequiredMods.Count;
        // A query that returns fewer entries than a non-empty manifest is treated as incomplete.
        // Example: manifest 10 and query 8 returns here with the list unchanged.
        if (manifestCount > 0 && queryRequiredMods.Count < manifestCount)
        {
            _loggingService.Warn($"Ignoring shorter query-discovered list for {server.Name}: current={manifestCount}, query={queryRequiredMods.Count}. Keeping API/manifest list.");
            return;
        }

        // Merge mode: the manifest keeps its entries and its LoadOrder sequence, with load orders
        // renumbered 1..n. A matching query entry only updates Name when it has one, and
        // FolderName only when the manifest's is blank. Query IDs missing from the manifest are
        // logged, never added, so the merged count always equals the manifest count.
        if (!server.Model.UseQueryOnlyModDiscovery && server.Model.RequiredMods.Count > 0)
        {
            var mergedRequiredMods = new List<RequiredMod>();
            // The query may report an ID twice; its first entry is the one merged.
            var queryLookup = queryRequiredMods
                .GroupBy(mod => mod.WorkshopId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Filled with every non-blank manifest ID, so the HashSet.Add below returns true only
            // for query IDs the manifest lacks, and only once per repeated ID.
            var manifestWorkshopIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var manifestMod in server.Model.RequiredMods.OrderBy(mod => mod.LoadOrder))
            {
                if (!string.IsNullOrWhiteSpace(manifestMod.WorkshopId)
                    && queryLookup.TryGetValue(manifestMod.WorkshopId, out var queryMod))
                {
                    mergedRequiredMods.Add(new RequiredMod
                    {
                        WorkshopId = manifestMod.WorkshopId,
                        Name = !string.IsNullOrWhiteSpace(queryMod.Name) ? queryMod.Name : manifestMod.Name,
                        FolderName = !string.IsNullOrWhiteSpace(manifestMod.FolderName) ? manifestMod.FolderName : queryMod.FolderName,
                        Optional = manifestMod.Optional,
                        LoadOrder = mergedRequiredMods.Count + 1,
                        VersionTag = manifestMod.VersionTag,
                        UpdatedAtUtc = manifestMod.UpdatedAtUtc,
                        Revision = manifestMod.Revision,
                        SteamManifestId = manifestMod.SteamManifestId,
                        TruthLevel = manifestMod.TruthLevel,
                        Source = manifestMod.Source
                    });
                    manifestWorkshopIds.Add(manifestMod.WorkshopId);
                }
                else
                {
                    mergedRequiredMods.Add(new RequiredMod
                    {
                        WorkshopId = manifestMod.WorkshopId,
                        Name = manifestMod.Name,
                        FolderName = manifestMod.FolderName,
                        Optional = manifestMod.Optional,
                        LoadOrder = mergedRequiredMods.Count + 1,
                        VersionTag = manifestMod.VersionTag,
                        UpdatedAtUtc = manifestMod.UpdatedAtUtc,
                        Revision = manifestMod.Revision,
                        SteamManifestId = manifestMod.SteamManifestId,
                        TruthLevel = manifestMod.TruthLevel,
                        Source = manifestMod.Source
                    });
                    if (!string.IsNullOrWhiteSpace(manifestMod.WorkshopId))
                    {
                        manifestWorkshopIds.Add(manifestMod.WorkshopId);
                    }
                }
            }

            var queryOnlyIds = new List<string>();
            foreach (var queryMod in queryRequiredMods)
            {
                if (!string.IsNullOrWhiteSpace(queryMod.WorkshopId)
                    && manifestWorkshopIds.Add(queryMod.WorkshopId))
                {
                    queryOnlyIds.Add(queryMod.WorkshopId);
                }
            }

            // The manifest IDs are taken in stored order while the merged IDs follow LoadOrder, so
            // a stored list whose order differs from its LoadOrder counts as changed. The Zip then
            // pairs the LoadOrder-sorted manifest with the merged entries and flags any ordinal
            // difference in Name or FolderName.
            var manifestOrderIds = server.Model.RequiredMods
                .Select(mod => mod.WorkshopId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            var mergedOrderIds = mergedRequiredMods
                .Select(mod => mod.WorkshopId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            var mergedListChanged = mergedOrderIds.Count != manifestOrderIds.Count
                || !mergedOrderIds.SequenceEqual(manifestOrderIds, StringComparer.OrdinalIgnoreCase)
                || server.Model.RequiredMods
                    .OrderBy(mod => mod.LoadOrder)
                    .Zip(mergedRequiredMods, (existing, incoming) =>
                        !string.Equals(incoming.Name, existing.Name, StringComparison.Ordinal)
                        || !string.Equals(incoming.FolderName, existing.FolderName, StringComparison.Ordinal))
                    .Any(changed => changed);
            // The list is replaced only when the merge differs, so an unchanged manifest is not
            // rewritten on every query.
            if (mergedListChanged)
            {
                server.ReplaceRequiredMods(mergedRequiredMods);
                _loggingService.Info($"Merged query-discovered mods into manifest list for {server.Name}: manifest={server.Model.RequiredMods.Count}, query={queryRequiredMods.Count}, merged={mergedRequiredMods.Count}.");
            }

            if (queryOnlyIds.Count > 0)
            {
                _loggingService.Warn("Ignored extra query-discovered workshop IDs for manifest-backed server " + server.Name + ": " + string.Join(", ", queryOnlyIds));
            }

            return;
        }

        // Query-only mode, or a manifest that was empty: the list is replaced when its ID sequence
        // differs from the de-duplicated discovered IDs. When the IDs match, it is still replaced
        // if any name differs, with entries paired by position.
        var currentOrderIds = server.Model.RequiredMods
            .Select(mod => mod.WorkshopId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToList();

        if (currentOrderIds.Count != discoveredIds.Count
            || !currentOrderIds.SequenceEqual(discoveredIds, StringComparer.OrdinalIgnoreCase))
        {
            server.ReplaceRequiredMods(queryRequiredMods);
            _loggingService.Info($"Applied {queryRequiredMods.Count} query-discovered mods for {server.Name}.");
        }
        else if (queryRequiredMods
                .Zip(server.Model.RequiredMods, (incoming, existing) =>
                    !string.Equals(incoming.Name, existing.Name, StringComparison.Ordinal))
                .Any(value => value))
        {
            server.ReplaceRequiredMods(queryRequiredMods);
            _loggingService.Info($"Refined query-discovered mod names for {server.Name}.");
        }
    }

    /// <summary>
    /// Returns false when the batch result has no entry for this mod's ID, as well as when the
    /// download failed.
    /// </summary>
    private async Task<bool> QueueWorkshopDownloadWithProgressAsync(ModItemViewModel mod)
    {
        var results = await QueueWorkshopDownloadsWithProgressAsync(new[] { mod });
        return results.TryGetValue(mod.WorkshopId, out var success) && success;
    }

    /// <summary>
    /// Blank IDs are ignored. The trimmed ID is cancelled in the workshop service, and every mod
    /// with that ID on any server, matched regardless of case, is shown as stopping. The
    /// cancellation-pending indicator is shown only when this ID is the sole download in the active
    /// batch.
    /// </summary>
    public void RequestCancelWorkshopDownload(string workshopId)
    {
        if (string.IsNullOrWhiteSpace(workshopId))
        {
            return;
        }

        var normalizedId = workshopId.Trim();
        _steamWorkshopService.RequestCancelDownload(normalizedId);

        var matchingMods = Servers
            .SelectMany(server => server.Mods)
            .Where(mod => string.Equals(mod.WorkshopId, normalizedId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var mod in matchingMods)
        {
            ApplyServerModStoppingStatus(mod);
        }

        if (matchingMods.Count > 0)
        {
            // Uses the first matching mod's name; with no match on any server the raw workshop ID
            // is shown instead.
            StatusText = $"Stopping download for {matchingMods[0].Name}...";
        }
        else
        {
            StatusText = $"Stopping download for workshop {normalizedId}...";
        }

        if (_activeWorkshopDownloadBatchIds.Count == 1
            && _activeWorkshopDownloadBatchIds.Contains(normalizedId))
        {
            ShowLiveDownloadCancellationPendingIndicator(1, matchingMods.FirstOrDefault()?.Name);
        }
    }

    /// <summary>
    /// Each token source is read under its own gate so a concurrent swap of the field is not seen
    /// half-done. When workshop downloads are active, cancellation is handed to
    /// CancelActiveWorkshopDownloads and the generic indicator below is not shown.
    /// </summary>
    public void CancelLiveIndicatorProcess()
    {
        CancellationTokenSource? refreshCancellationSource;
        lock (_refreshCancellationGate)
        {
            refreshCancellationSource = _refreshCancellationSource;
        }

        CancellationTokenSource? validationCancellationSource;
        lock (_selectedValidationCancellationGate)
        {
            validationCancellationSource = _selectedValidationCancellationSource;
        }

        CancellationTokenSource? operationCancellationSource;
        lock (_liveIndicatorOperationCancellationGate)
        {
            operationCancellationSource = _liveIndicatorOperationCancellationSource;
        }

        // Cancelled after all gates are released, because Cancel runs registered callbacks
        // synchronously and they would otherwise run while a gate is held.
        refreshCancellationSource?.Cancel();
        validationCancellationSource?.Cancel();
        operationCancellationSource?.Cancel();

        if (_activeWorkshopDownloadBatchIds.Count > 0)
        {
            CancelActiveWorkshopDownloads();
            return;
        }

        // The indicator is shown as indeterminate and not cancelable, so a second cancel cannot be
        // requested from it while this one is pending.
        StatusText = "Cancel requested...";
        LiveDownloadIndicatorTitle = "Canceling process";
        LiveDownloadIndicatorDetails = "Stopping the current launcher operation...";
        LiveDownloadIndicatorPercent = null;
        IsLiveDownloadIndicatorIndeterminate = true;
        IsLiveDownloadIndicatorCancelable = false;
        IsLiveDownloadIndicatorVisible = true;
    }
}
