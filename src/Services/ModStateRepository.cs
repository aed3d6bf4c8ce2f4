/*
 * Keeps a per-mod launch state in one JSON file under the user's local application data folder.
 * The public methods take a single semaphore and then call LoadInternalAsync, which reads the file
 * as a JSON array of states. If the file holds the older dictionary layout instead,
 * LoadInternalAsync rewrites it as an array. If it cannot parse the file at all, it sets the file
 * aside and returns nothing. Saves read every state, replace one entry and write the whole list
 * back through a temporary file.
 */
using System.IO;
using System.Text.Json;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class ModStateRepository : IModStateRepository
{
    /// <summary>
    /// Shape of one value in the older file, which was a JSON object keyed by string. It is read
    /// only during migration and never written.
    /// </summary>
    private sealed class LegacyPersistedModState
    {
        public string WorkshopId { get; set; } = string.Empty;

        public LaunchState LaunchState { get; set; } = LaunchState.Enabled;

        public string LastKnownInstallFolder { get; set; } = string.Empty;

        public bool PendingRemovalAfterGameExit { get; set; }

        public string LastKnownError { get; set; } = string.Empty;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly string AppDataDataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OrbitalForge",
        "FenriTra",
        "Data");

    private static readonly string StateFilePath = Path.Combine(AppDataDataRoot, "mod-state.json");

    private static readonly string TemporaryStateFilePath = StateFilePath + ".tmp";

    /// <summary>
    /// Allows one load or save at a time per instance, because a load can itself rewrite or move
    /// the file.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Looks the id up in the loaded dictionary, which ignores case, so "ABC" finds an entry stored
    /// as "abc". Returns null when the id is absent.
    /// </summary>
    public async Task<PersistedModState?> GetAsync(string workshopId, CancellationToken cancellationToken = default)
    {
        var states = await GetAllAsync(cancellationToken);
        return states.TryGetValue(workshopId, out var state) ? state : null;
    }

    public async Task<IReadOnlyDictionary<string, PersistedModState>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return await LoadInternalAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(PersistedModState state, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Copies the loaded states and sets this one under its id. Because the comparer
            // ignores case, "abc" replaces an existing "ABC" instead of adding a second entry.
            var states = new Dictionary<string, PersistedModState>(await LoadInternalAsync(cancellationToken), StringComparer.OrdinalIgnoreCase)
            {
                [state.WorkshopId] = state
            };

            Directory.CreateDirectory(AppDataDataRoot);

            // The states are written to a temporary file that replaces the state file only once
            // complete, so a cancelled or failed save leaves the saved states as they were.
            await using (var stream = File.Create(TemporaryStateFilePath))
            {
                // The list is sorted by WorkshopId, so the file order does not depend on the order
                // of saves.
                await JsonSerializer.SerializeAsync(
                    stream,
                    states.Values
                        .OrderBy(item => item.WorkshopId)
                        .ToList(),
                    JsonOptions,
                    cancellationToken);
            }

            File.Move(TemporaryStateFilePath, StateFilePath, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns an empty dictionary when the file is missing or holds only whitespace. It tries the
    /// array layout first. A file in the object layout makes that attempt throw JsonException,
    /// which leads to the legacy attempt.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, PersistedModState>> LoadInternalAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(StateFilePath))
        {
            return new Dictionary<string, PersistedModState>(StringComparer.OrdinalIgnoreCase);
        }

        var rawJson = await File.ReadAllTextAsync(StateFilePath, cancellationToken);
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return new Dictionary<string, PersistedModState>(StringComparer.OrdinalIgnoreCase);
        }

        var current = TryParseCurrentSchema(rawJson);
        if (current is not null)
        {
            // Entries with a blank WorkshopId are dropped before building the case-insensitive
            // dictionary.
            return current
                .Where(item => !string.IsNullOrWhiteSpace(item.WorkshopId))
                .ToDictionary(item => item.WorkshopId, StringComparer.OrdinalIgnoreCase);
        }

        var legacy = TryParseLegacySchema(rawJson);
        if (legacy is not null)
        {
            // Ids that differ only in case collapse to one entry, and the last entry in the group
            // is kept. The result is sorted so that the rewritten file is stable.
            var migratedStates = legacy
                .Where(item => !string.IsNullOrWhiteSpace(item.WorkshopId))
                .GroupBy(item => item.WorkshopId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .OrderBy(item => item.WorkshopId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Writes the array layout at once, so the next load takes the current-schema path.
            await SaveAllInternalAsync(migratedStates, cancellationToken);

            return migratedStates.ToDictionary(item => item.WorkshopId, StringComparer.OrdinalIgnoreCase);
        }

        // Reached when neither layout parses, or when the legacy object is null or empty: for
        // example "{}" or "null".
        await QuarantineCorruptStateFileAsync(cancellationToken);
        return new Dictionary<string, PersistedModState>(StringComparer.OrdinalIgnoreCase);
    }

    private static List<PersistedModState>? TryParseCurrentSchema(string rawJson)
    {
        try
        {
            return JsonSerializer.Deserialize<List<PersistedModState>>(rawJson, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static List<PersistedModState>? TryParseLegacySchema(string rawJson)
    {
        try
        {
            var legacy = JsonSerializer.Deserialize<Dictionary<string, LegacyPersistedModState>>(rawJson, JsonOptions);
            // An empty or null legacy object counts as unreadable, so LoadInternalAsync
            // quarantines it.
            if (legacy is null || legacy.Count == 0)
            {
                return null;
            }

            var migrated = new List<PersistedModState>(legacy.Count);
            foreach (var entry in legacy)
            {
                // A null value in the object still yields an entry whose id is taken from the key
                // alone.
                var value = entry.Value ?? new LegacyPersistedModState();
                var workshopId = ResolveLegacyWorkshopId(entry.Key, value.WorkshopId);
                if (string.IsNullOrWhiteSpace(workshopId))
                {
                    continue;
                }

                migrated.Add(new PersistedModState
                {
                    WorkshopId = workshopId,
                    LaunchState = value.LaunchState,
                    LastKnownInstallFolder = value.LastKnownInstallFolder ?? string.Empty,
                    PendingRemovalAfterGameExit = value.PendingRemovalAfterGameExit,
                    LastKnownError = value.LastKnownError ?? string.Empty
                });
            }

            return migrated;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same temporary-file-then-move sequence as SaveAsync, but it writes the given list as is,
    /// without locking. The caller already holds the lock.
    /// </summary>
    private static async Task SaveAllInternalAsync(IReadOnlyList<PersistedModState> states, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppDataDataRoot);

        await using (var stream = File.Create(TemporaryStateFilePath))
        {
            await JsonSerializer.SerializeAsync(stream, states, JsonOptions, cancellationToken);
        }

        File.Move(TemporaryStateFilePath, StateFilePath, overwrite: true);
    }

    private static async Task QuarantineCorruptStateFileAsync(CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(AppDataDataRoot);

            // The archive name uses the local time to the second, so two quarantines within the
            // same second leave only the later archive.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var archivePath = Path.Combine(AppDataDataRoot, $"mod-state.corrupt-{timestamp}.json");
            File.Move(StateFilePath, archivePath, overwrite: true);
            // Leaves an empty JSON array behind, so the next load parses as the current schema
            // with no entries.
            await File.WriteAllTextAsync(StateFilePath, "[]", cancellationToken);
        }
        catch
        {
            // Best effort only. If quarantine fails, the launcher falls back to an empty state.
        }
    }

    /// <summary>
    /// A non-blank stored WorkshopId wins, trimmed. Otherwise the id is the part of the key after
    /// its last colon, so "group:12345" gives "12345". A key ending in a colon, such as "abc:", is
    /// kept whole, because nothing follows the separator.
    /// </summary>
    private static string ResolveLegacyWorkshopId(string key, string? legacyWorkshopId)
    {
        if (!string.IsNullOrWhiteSpace(legacyWorkshopId))
        {
            return legacyWorkshopId.Trim();
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var separatorIndex = key.LastIndexOf(':');
        return separatorIndex >= 0 && separatorIndex < key.Length - 1
            ? key[(separatorIndex + 1)..].Trim()
            : key.Trim();
    }
}
