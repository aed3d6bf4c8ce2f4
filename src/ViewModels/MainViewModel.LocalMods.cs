/*
 * Rebuilds the LocalMods list from the configured workshop content folder. Each subfolder whose
 * name is all digits and that passes the mod-signature check is read on a background thread for
 * its name, folder name, preview image and size. Each result is then wrapped in a
 * LocalWorkshopModViewModel once the await resumes. Mods required by the selected server are
 * flagged and listed first, then ordered alphabetically by display title. Count, storage text and
 * filtered view are re-announced on both the early-exit and the success path, and workshop images
 * are then fetched for a snapshot of the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FenriTra.App.Infrastructure;
using FenriTra.App.Models;
using FenriTra.App.Services;
using Path = System.IO.Path;

namespace FenriTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private async Task LoadLocalModsAsync()
    {
        // Clearing first means an unconfigured or missing folder leaves an empty list rather than
        // entries from the previous load.
        LocalMods.Clear();

        var workshopRoot = _settings.SteamWorkshopContentPath;
        if (string.IsNullOrWhiteSpace(workshopRoot) || !Directory.Exists(workshopRoot))
        {
            StatusText = "Workshop folder is not configured";
            RaisePropertyChanged(nameof(LocalModCount));
            RaisePropertyChanged(nameof(LocalModsStorageText));
            RaisePropertyChanged(nameof(FilteredLocalMods));
            return;
        }

        // With no server selected this is an empty set, so no mod is flagged as required; ids are
        // compared case-insensitively and blank ids are dropped.
        var requiredIds = SelectedServer?.Model.RequiredMods
            .Select(mod => mod.WorkshopId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Directory scanning and file reads run on a thread-pool thread and return plain tuples,
        // so the view models and LocalMods are only touched after the await.
        var loadedMods = await Task.Run(async () =>
        {
            var items = new List<(string WorkshopId, string Name, string FolderPath, string FolderName, string PreviewImageSource, long SizeBytes)>();
            foreach (var directory in Directory.EnumerateDirectories(workshopRoot))
            {
                var workshopId = Path.GetFileName(directory);
                // Only folder names made entirely of digits count as workshop ids: "123456" is
                // kept, while "backup" or "123a" is skipped silently.
                if (string.IsNullOrWhiteSpace(workshopId) || !workshopId.All(char.IsDigit))
                {
                    continue;
                }

                if (!ModPathInspector.IsUsableInstalledPath(directory))
                {
                    _loggingService.Debug($"Skipped invalid local workshop folder '{workshopId}' because it has no usable DayZ mod signature.");
                    continue;
                }

                var preferredModCppPath = FindPreferredLocalModCppPath(directory);
                var name = await ReadLocalModNameAsync(directory, preferredModCppPath);
                // Falls back to the workshop id when no folder name can be resolved.
                var folderName = ResolveLocalModFolderName(directory, preferredModCppPath) ?? workshopId;
                var previewImageSource = FindLocalModPreviewImage(directory);
                var sizeBytes = CalculateDirectorySize(directory);
                items.Add((workshopId, name, directory, folderName, previewImageSource, sizeBytes));
            }

            return items;
        });

        foreach (var mod in loadedMods)
        {
            var item = new LocalWorkshopModViewModel(OpenLocalModWorkshopAsync, RepairLocalModAsync, DeleteLocalModAsync)
            {
                WorkshopId = mod.WorkshopId,
                Name = mod.Name,
                FolderPath = mod.FolderPath,
                FolderName = mod.FolderName,
                PreviewImageSource = mod.PreviewImageSource,
                SizeBytes = mod.SizeBytes,
                IsRequiredForSelectedServer = requiredIds.Contains(mod.WorkshopId)
            };

            LocalMods.Add(item);
        }

        // Descending on a bool puts true first, so a required "Zeta" sorts before an optional
        // "Alpha"; LocalMods is then refilled in this order rather than replaced.
        var sorted = LocalMods
            .OrderByDescending(mod => mod.IsRequiredForSelectedServer)
            .ThenBy(mod => mod.DisplayTitle, StringComparer.OrdinalIgnoreCase)
            .ToList();

        LocalMods.Clear();
        foreach (var mod in sorted)
        {
            LocalMods.Add(mod);
        }

        RaisePropertyChanged(nameof(LocalModCount));
        RaisePropertyChanged(nameof(LocalModsStorageText));
        RaisePropertyChanged(nameof(FilteredLocalMods));
        StatusText = $"Loaded {LocalMods.Count} local mods";

        // Not awaited; ToList hands it a separate list, so later changes to LocalMods do not alter
        // what it walks.
        PopulateSteamWorkshopImagesAsync(LocalMods.ToList());
    }
}
