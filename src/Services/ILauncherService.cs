using FenriTra.App.Models;

namespace FenriTra.App.Services;

/// <summary>
/// Builds the game's launch arguments and starts the game for a server and its installed mods.
/// </summary>
public interface ILauncherService
{
    string BuildLaunchArguments(LauncherServer server, IEnumerable<RequiredMod> installedMods, AppSettings settings);

    Task<LaunchResult> LaunchAsync(LauncherServer server, IEnumerable<RequiredMod> installedMods, AppSettings settings, CancellationToken cancellationToken = default);
}
