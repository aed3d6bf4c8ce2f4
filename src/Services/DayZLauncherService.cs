/*
 * Builds the game's command line and starts the game, pointing it at a server and a set of
 * installed mods. Each mod is resolved to the first usable folder among workshop and install-path
 * candidates. On Windows, each resolved mod is then exposed through a directory junction under a
 * folder next to the executable, so the mod switch can use short relative paths. Once that folder
 * exists, entries in it that the current launch does not use are deleted. LaunchAsync shares one
 * argument builder with BuildLaunchArguments, refuses to start while a game process is running,
 * and reports start failures as a LaunchResult.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class DayZLauncherService : ILauncherService
{
    /// <summary>
    /// Folder created beside the game executable to hold the mod junctions; it also begins each
    /// relative entry in the mod switch, so both uses have to stay in step.
    /// </summary>
    private const string JunctionRootFolderName = "!dzbl";
    private readonly ILoggingService _loggingService;

    public DayZLauncherService(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    /// <summary>
    /// Runs the same core as LaunchAsync, so junctions are created and unused ones deleted even
    /// when the caller only wants to show the arguments.
    /// </summary>
    public string BuildLaunchArguments(LauncherServer server, IEnumerable<RequiredMod> installedMods, AppSettings settings)
    {
        var executable = ResolveExecutable(settings);
        return BuildLaunchArgumentsCore(server, installedMods, settings, executable);
    }

    /// <summary>
    /// Puts the arguments in a fixed order: connect, port, mod list, profiles, name, optional
    /// flags, skipIntro, then free-form extra parameters. Each piece ends with a space that the
    /// final Trim removes. With no mods, no optional settings and no extras, the result is just the
    /// connect, port and skipIntro switches.
    /// </summary>
    private string BuildLaunchArgumentsCore(LauncherServer server, IEnumerable<RequiredMod> installedMods, AppSettings settings, string executable)
    {
        // Mods are resolved in ascending LoadOrder, and that order carries through to the
        // semicolon-separated list the game receives.
        var resolvedMods = installedMods
            .OrderBy(mod => mod.LoadOrder)
            .Select(mod => ResolveModLaunch(mod, settings))
            .ToList();

        // Diagnostic trace that records every candidate path tried for each mod and whether the
        // chosen one exists on disk.
        foreach (var resolvedMod in resolvedMods)
        {
            _loggingService.ModDebug($"LAUNCH {resolvedMod.Name} [{resolvedMod.WorkshopId}] candidates={string.Join(" | ", resolvedMod.Candidates)}");
            _loggingService.ModDebug($"LAUNCH {resolvedMod.Name} [{resolvedMod.WorkshopId}] selected={resolvedMod.ResolvedPath ?? "<fallback>"} exists={!string.IsNullOrWhiteSpace(resolvedMod.ResolvedPath) && Directory.Exists(resolvedMod.ResolvedPath)}");
        }

        // Absolute resolved paths, used only for logging; mods with no usable folder drop out here
        // and never reach the mod switch.
        var resolvedModPaths = resolvedMods
            .Select(mod => mod.ResolvedPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();

        // May replace absolute folders with relative junction paths; the executable is passed
        // because the junctions are placed next to it.
        var launchModPaths = PrepareJunctionLaunchPaths(resolvedMods, executable);

        // Extra entries from settings are appended after the resolved mods without resolution or
        // junctions, so they come last in the list.
        var additionalModArgs = ParseAdditionalMods(settings.AdditionalMods);
        if (additionalModArgs.Count > 0)
        {
            launchModPaths.AddRange(additionalModArgs);
        }

        var builder = new StringBuilder();
        builder.Append($"-connect={server.IP} ");
        builder.Append($"-port={server.Port} ");

        if (launchModPaths.Count > 0)
        {
            _loggingService.Debug($"Resolved mod launch paths: {string.Join(" | ", resolvedModPaths)}");
            _loggingService.ModDebug($"FINAL MOD ARG LIST => {string.Join(" | ", resolvedModPaths)}");
            _loggingService.ModDebug($"FINAL MOD ARG LAUNCH => {string.Join(" | ", launchModPaths)}");

            // The whole switch is quoted so folders containing spaces stay one argument; entries
            // are joined with semicolons, which is why generated junction names have that
            // character stripped.
            builder.Append($"\"-mod={string.Join(';', launchModPaths)}\" ");
        }

        if (!string.IsNullOrWhiteSpace(settings.DayZProfilePath))
        {
            // Quoted so a profile path with spaces stays a single argument; the name switch below
            // is quoted the same way.
            builder.Append($"\"-profiles={settings.DayZProfilePath}\" ");
        }

        if (!string.IsNullOrWhiteSpace(settings.IngameName))
        {
            builder.Append($"\"-name={settings.IngameName}\" ");
        }

        if (settings.NoSplash)
        {
            builder.Append("-nosplash ");
        }

        if (settings.NoBenchmark)
        {
            builder.Append("-noBenchmark ");
        }

        if (settings.NoPause)
        {
            builder.Append("-noPause ");
        }

        if (settings.WindowMode)
        {
            builder.Append("-window ");
        }

        if (settings.ScriptDebug)
        {
            builder.Append("-scriptDebug=true ");
        }

        // Passed every time, unlike the flags above, which depend on settings.
        builder.Append("-skipIntro ");

        if (!string.IsNullOrWhiteSpace(settings.AdditionalParameters))
        {
            // Appended verbatim after trimming, with no quoting or checking, so the text has to
            // already be valid command-line syntax.
            builder.Append(settings.AdditionalParameters.Trim());
            builder.Append(' ');
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Arguments are built before any check, so every returned LaunchResult, refusals included,
    /// carries the executable and arguments that would have been used. The work is synchronous and
    /// the result is wrapped with Task.FromResult.
    /// </summary>
    public Task<LaunchResult> LaunchAsync(LauncherServer server, IEnumerable<RequiredMod> installedMods, AppSettings settings, CancellationToken cancellationToken = default)
    {
        var executable = ResolveExecutable(settings);
        var arguments = BuildLaunchArgumentsCore(server, installedMods, settings, executable);
        _loggingService.Info($"Generated launch args: {arguments}");
        _loggingService.ModDebug($"EXECUTABLE => {executable}");
        _loggingService.ModDebug($"ARGUMENTS => {arguments}");

        // The returned Process is owned here and is disposed before returning the refusal.
        var running = FindRunningDayZProcess();
        if (running is not null)
        {
            var alreadyRunningMessage = $"DayZ is already running (PID {running.Id}). Close the running game before starting another one.";
            _loggingService.Warn(alreadyRunningMessage);
            running.Dispose();
            return Task.FromResult(new LaunchResult
            {
                Success = false,
                ExecutablePath = executable,
                Arguments = arguments,
                Message = alreadyRunningMessage
            });
        }

        // ResolveExecutable yields an empty string when it finds nothing, and that case ends here.
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            _loggingService.Error("DayZ install path or executable is not configured correctly.");
            return Task.FromResult(new LaunchResult
            {
                Success = false,
                ExecutablePath = executable,
                Arguments = arguments,
                Message = "DayZ install path or executable is not configured correctly."
            });
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments
            };
            // The working directory is the executable's folder, the same folder the relative
            // junction entries are placed under.
            startInfo.WorkingDirectory = Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory;
            startInfo.UseShellExecute = true;

            // Disposing the Process object only releases the handle; the started game keeps
            // running.
            using var process = Process.Start(startInfo);
            _loggingService.Info($"Launch success for server '{server.Name}'.");
            return Task.FromResult(new LaunchResult
            {
                Success = true,
                ExecutablePath = executable,
                Arguments = arguments,
                Message = "DayZ process started successfully."
            });
        }
        catch (Exception ex)
        {
            _loggingService.Error($"Launch failure for server '{server.Name}'.", ex);
            return Task.FromResult(new LaunchResult
            {
                Success = false,
                ExecutablePath = executable,
                Arguments = arguments,
                Message = ex.Message
            });
        }
    }

    /// <summary>
    /// Checks the known executable process names in order and returns the first live instance.
    /// Within one name, only the first process whose HasExited check succeeds and reports false is
    /// kept, and every other Process object is disposed at once. HasExited can throw for processes
    /// that cannot be inspected; such processes count as not running. The caller has to dispose the
    /// returned Process.
    /// </summary>
    private static Process? FindRunningDayZProcess()
    {
        foreach (var name in new[] { "DayZ_x64", "DayZ_BE", "DayZ" })
        {
            try
            {
                Process? found = null;
                foreach (var process in Process.GetProcessesByName(name))
                {
                    bool alive;
                    try
                    {
                        // The found-is-null test short-circuits, so after a match the remaining
                        // processes are not queried but are still disposed below.
                        alive = found is null && !process.HasExited;
                    }
                    catch
                    {
                        alive = false;
                    }

                    if (alive)
                    {
                        found = process;
                    }
                    else
                    {
                        process.Dispose();
                    }
                }

                if (found is not null)
                {
                    return found;
                }
            }
            catch
            {
                // ignore enumeration failures
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers executables in the configured install folder, then the explicit executable path
    /// setting, and finally an empty string that callers treat as not configured. With SkipBattlEye
    /// set, the _x64 build is tried first and the _BE executable last; otherwise the _BE executable
    /// comes first.
    /// </summary>
    private static string ResolveExecutable(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.DayZInstallPath) && Directory.Exists(settings.DayZInstallPath))
        {
            var preferred = settings.SkipBattlEye
                ? new[]
                {
                    Path.Combine(settings.DayZInstallPath, "DayZ_x64.exe"),
                    Path.Combine(settings.DayZInstallPath, "DayZ.exe"),
                    Path.Combine(settings.DayZInstallPath, "DayZ_BE.exe")
                }
                : new[]
                {
                    Path.Combine(settings.DayZInstallPath, "DayZ_BE.exe"),
                    Path.Combine(settings.DayZInstallPath, "DayZ_x64.exe"),
                    Path.Combine(settings.DayZInstallPath, "DayZ.exe")
                };

            // The first candidate that exists on disk wins.
            var found = preferred.FirstOrDefault(File.Exists);
            if (!string.IsNullOrWhiteSpace(found))
            {
                return found;
            }
        }

        if (!string.IsNullOrWhiteSpace(settings.DayZExecutablePath) && File.Exists(settings.DayZExecutablePath))
        {
            return settings.DayZExecutablePath;
        }

        return string.Empty;
    }

    private static ModLaunchPath ResolveModLaunch(RequiredMod mod, AppSettings settings)
    {
        var candidates = new List<string>();
        // Only all-digit ids are treated as workshop item folders; an empty or blank id fails the
        // whitespace test first.
        var workshopStyleId = !string.IsNullOrWhiteSpace(mod.WorkshopId) && mod.WorkshopId.All(char.IsDigit);
        if (workshopStyleId && !string.IsNullOrWhiteSpace(settings.SteamWorkshopContentPath))
        {
            candidates.Add(Path.Combine(settings.SteamWorkshopContentPath, mod.WorkshopId));

            // The nested folder is added only when it differs from the id, which avoids a
            // duplicate id\id candidate.
            if (!string.IsNullOrWhiteSpace(mod.FolderName) &&
                !string.Equals(mod.FolderName, mod.WorkshopId, StringComparison.OrdinalIgnoreCase))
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

            if (workshopStyleId)
            {
                candidates.Add(Path.Combine(settings.DayZInstallPath, mod.WorkshopId));
            }
        }

        var resolved = candidates.FirstOrDefault(ModPathInspector.IsUsableInstalledPath);
        return new ModLaunchPath
        {
            WorkshopId = mod.WorkshopId,
            Name = mod.Name,
            Candidates = candidates,
            ResolvedPath = resolved ?? string.Empty
        };
    }

    /// <summary>
    /// Returns the absolute paths unchanged when junctions cannot be used: not on Windows, no
    /// resolved mods, a missing executable or folder, or a junction root that cannot be created.
    /// Otherwise each existing mod folder gets a junction under the root and is listed by its
    /// relative path. Folders that vanished, or whose junction fails, stay absolute. Output order
    /// follows the input order.
    /// </summary>
    private List<string> PrepareJunctionLaunchPaths(IReadOnlyList<ModLaunchPath> resolvedMods, string executable)
    {
        var resolvedPaths = resolvedMods
            .Select(mod => mod.ResolvedPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();

        if (!OperatingSystem.IsWindows() || resolvedPaths.Count == 0)
        {
            return resolvedPaths;
        }

        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            return resolvedPaths;
        }

        var exeDir = Path.GetDirectoryName(executable);
        if (string.IsNullOrWhiteSpace(exeDir) || !Directory.Exists(exeDir))
        {
            return resolvedPaths;
        }

        var junctionRoot = Path.Combine(exeDir, JunctionRootFolderName);
        try
        {
            Directory.CreateDirectory(junctionRoot);
        }
        catch (Exception ex)
        {
            _loggingService.Warn($"Failed to create launch junction root '{junctionRoot}'. Falling back to direct paths.");
            _loggingService.ModDebug($"JUNCTION create-root failed path={junctionRoot} error={ex.Message}");
            return resolvedPaths;
        }

        var preparedPaths = new List<string>(resolvedPaths.Count);
        // Case-insensitive to match Windows file names; every name reserved here, even one whose
        // junction later fails, is kept out of the cleanup pass.
        var activeLinkNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var mod in resolvedMods)
        {
            var targetPath = mod.ResolvedPath;
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                continue;
            }

            // A path that is no longer a directory gets no junction and is passed through as it
            // is.
            if (!Directory.Exists(targetPath))
            {
                preparedPaths.Add(targetPath);
                continue;
            }

            var linkName = BuildUniqueJunctionName(mod, targetPath, activeLinkNames);
            var linkPath = Path.Combine(junctionRoot, linkName);
            if (EnsureDirectoryJunction(junctionRoot, linkPath, targetPath))
            {
                // Keep a relative mod path inside the DayZ root.
                preparedPaths.Add($"{JunctionRootFolderName}\\{linkName}");
            }
            else
            {
                preparedPaths.Add(targetPath);
            }
        }

        // Runs after the loop so that only names unused by this launch are removed, such as links
        // left for mods dropped since an earlier launch.
        CleanupUnusedJunctions(junctionRoot, activeLinkNames);
        return preparedPaths;
    }

    /// <summary>
    /// A failed removal of a single entry returns false quietly, and an enumeration failure is only
    /// logged, so the launch never stops here.
    /// </summary>
    private void CleanupUnusedJunctions(string junctionRoot, IReadOnlySet<string> activeLinkNames)
    {
        try
        {
            foreach (var linkDirectory in Directory.EnumerateDirectories(junctionRoot))
            {
                var name = Path.GetFileName(linkDirectory);
                if (activeLinkNames.Contains(name))
                {
                    continue;
                }

                RemoveLinkDirectory(junctionRoot, linkDirectory);
            }
        }
        catch (Exception ex)
        {
            _loggingService.ModDebug($"JUNCTION cleanup-skip root={junctionRoot} error={ex.Message}");
        }
    }

    /// <summary>
    /// Makes linkPath a junction to targetPath and reports false instead of throwing on any
    /// failure. An existing directory is reused when it already points at the target and removed
    /// otherwise. A file at the link path is deleted only if it lies inside the junction root. The
    /// junction is made by running mklink /J through cmd.exe, and success needs exit code 0 plus
    /// the directory being present afterwards.
    /// </summary>
    private bool EnsureDirectoryJunction(string junctionRoot, string linkPath, string targetPath)
    {
        try
        {
            if (Directory.Exists(linkPath))
            {
                var existingTarget = TryResolveLinkTarget(linkPath);
                if (!string.IsNullOrWhiteSpace(existingTarget) && PathsEqual(existingTarget, targetPath))
                {
                    _loggingService.ModDebug($"JUNCTION reuse link={linkPath} target={targetPath}");
                    return true;
                }

                // Removal is non-recursive, so a real folder holding files cannot be replaced, and
                // the caller then falls back to the absolute path.
                if (!RemoveLinkDirectory(junctionRoot, linkPath))
                {
                    _loggingService.ModDebug($"JUNCTION remove-failed link={linkPath}");
                    return false;
                }
            }
            else if (File.Exists(linkPath))
            {
                if (!IsPathInsideRoot(junctionRoot, linkPath))
                {
                    return false;
                }

                File.Delete(linkPath);
            }

            // Both paths are embedded in double quotes on a cmd command line; a quote would end
            // the quoting and a percent sign could trigger variable expansion, so such paths are
            // refused.
            if (linkPath.IndexOfAny(new[] { '"', '%' }) >= 0 || targetPath.IndexOfAny(new[] { '"', '%' }) >= 0)
            {
                _loggingService.ModDebug($"JUNCTION unsafe-path link={linkPath} target={targetPath}");
                return false;
            }

            var command = $"/c mklink /J \"{linkPath}\" \"{targetPath}\"";
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = command,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });

            if (process is null)
            {
                return false;
            }

            // Both redirected streams are read to the end before waiting for exit, so their text
            // is available for the failure log.
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            // The exit code alone is not relied on; the link directory also has to exist.
            if (process.ExitCode == 0 && Directory.Exists(linkPath))
            {
                _loggingService.ModDebug($"JUNCTION created link={linkPath} target={targetPath}");
                return true;
            }

            _loggingService.ModDebug($"JUNCTION create-failed link={linkPath} target={targetPath} exit={process.ExitCode} stdout={TrimForLog(stdout)} stderr={TrimForLog(stderr)}");
            return false;
        }
        catch (Exception ex)
        {
            _loggingService.ModDebug($"JUNCTION create-exception link={linkPath} target={targetPath} error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Refuses any path outside the junction root. The non-recursive delete removes a junction
    /// entry itself or an empty folder; a non-empty ordinary folder throws, which yields false.
    /// </summary>
    private static bool RemoveLinkDirectory(string junctionRoot, string path)
    {
        if (!IsPathInsideRoot(junctionRoot, path))
        {
            return false;
        }

        try
        {
            Directory.Delete(path, false);
            return !Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the absolute final target of a link, or null when the path is not a link or cannot
    /// be read. If no final target is resolved, the raw LinkTarget is used, made absolute against
    /// the link's parent folder when it is relative.
    /// </summary>
    private static string? TryResolveLinkTarget(string path)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(path);
            var resolved = directoryInfo.ResolveLinkTarget(returnFinalTarget: true);
            if (resolved is not null)
            {
                return resolved.FullName;
            }

            if (string.IsNullOrWhiteSpace(directoryInfo.LinkTarget))
            {
                return null;
            }

            return Path.IsPathRooted(directoryInfo.LinkTarget)
                ? Path.GetFullPath(directoryInfo.LinkTarget)
                : Path.GetFullPath(Path.Combine(directoryInfo.Parent?.FullName ?? string.Empty, directoryInfo.LinkTarget));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators, so C:\Mods\A\ and
    /// c:\mods\a are equal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        var normLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(normLeft, normRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both sides get exactly one trailing separator before the prefix test, so root C:\G\!dzbl
    /// does not match C:\G\!dzbl2\x, while the root itself counts as inside.
    /// </summary>
    private static bool IsPathInsideRoot(string root, string path)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildUniqueJunctionName(ModLaunchPath mod, string targetPath, HashSet<string> activeNames)
    {
        var baseName = SanitizeModName(!string.IsNullOrWhiteSpace(mod.Name)
            ? mod.Name
            : Path.GetFileName(targetPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));

        if (!baseName.StartsWith('@'))
        {
            baseName = "@" + baseName;
        }

        if (baseName.Length > 96)
        {
            baseName = baseName[..96];
        }

        var candidate = baseName;
        var suffix = 1;
        while (!activeNames.Add(candidate))
        {
            candidate = $"{baseName}_{suffix++}";
        }

        return candidate;
    }

    /// <summary>
    /// Turns colons into hyphens, then strips characters invalid in file names plus the semicolon
    /// that separates mod entries, and trims trailing dots and spaces. For example, "My Mod: v2."
    /// becomes "My Mod- v2". A blank result falls back to mod.
    /// </summary>
    private static string SanitizeModName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "mod";
        }

        var sanitized = value.Trim();
        var invalid = Path.GetInvalidFileNameChars()
            .Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*', ';' })
            .Distinct()
            .ToHashSet();

        var result = new string(sanitized
            .Replace(':', '-')
            .Where(ch => !invalid.Contains(ch))
            .ToArray()).Trim().TrimEnd('.', ' ');

        return string.IsNullOrWhiteSpace(result) ? "mod" : result;
    }

    /// <summary>
    /// Turns line breaks into spaces and caps the text at 280 characters plus an ellipsis, so
    /// process output fits on one log line.
    /// </summary>
    private static string TrimForLog(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= 280 ? normalized : normalized[..280] + "...";
    }

    private static List<string> ParseAdditionalMods(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new List<string>();
        }

        return raw
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
    }

    /// <summary>
    /// Per-mod resolution record: the candidates tried, kept for logging, and the chosen folder,
    /// which is empty when none was usable.
    /// </summary>
    private sealed class ModLaunchPath
    {
        public string WorkshopId { get; init; } = string.Empty;

        public string Name { get; init; } = string.Empty;

        public List<string> Candidates { get; init; } = new();

        public string ResolvedPath { get; init; } = string.Empty;
    }
}
