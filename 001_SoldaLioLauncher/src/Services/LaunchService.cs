/*
 * Finds, counts, starts and kills game client processes that run from the game root directory.
 * GetRunningClientProcesses is the base for the other helpers: it looks up processes by three
 * names and keeps only those whose executable sits directly in GameRoot, and each caller disposes
 * what it gets. Launch picks an executable, writes the verified manifest envelope to disk, sets
 * environment variables for the session token, paths and envelope hash, and starts the process
 * through a shared runtime job under _runtimeLock. CloseOwnedClients sets _closed and disposes
 * that job, after which Launch throws and WaitForNewStableClientAsync returns false.
 * WaitForNewStableClientAsync polls every 500 ms for clients missing from a baseline ID set and
 * lets StartupObserver decide the outcome.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows;
using AssetDescriptors;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

using System.ComponentModel;

public sealed class LaunchService
{
    private readonly LauncherPaths _paths;
    private readonly LauncherLogger _logger;
    /// <summary>
    /// Created on the first Launch and disposed by CloseOwnedClients; it is only read or replaced
    /// while _runtimeLock is held.
    /// </summary>
    private SoldaLio.Runtime.RuntimeProcessJob? _runtimeJob;
    /// <summary>
    /// Set once by CloseOwnedClients and never cleared; read and written only under _runtimeLock.
    /// </summary>
    private bool _closed;
    private readonly object _runtimeLock = new();

    public LaunchService(LauncherPaths paths, LauncherLogger logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// GetRunningClientProcesses hands the matched handles to the caller, so they are disposed here
    /// once counted.
    /// </summary>
    public int CountRunningClients()
    {
        var processes = GetRunningClientProcesses();
        var count = processes.Count;
        foreach (var process in processes) process.Dispose();
        return count;
    }

    /// <summary>
    /// The result can serve as the baseline set for WaitForNewStableClientAsync or
    /// TerminateRunningClientsExcept; every handle is released before returning.
    /// </summary>
    public HashSet<int> GetRunningClientProcessIds()
    {
        var processes = GetRunningClientProcesses();
        var ids = processes.Select(process => process.Id).ToHashSet();
        foreach (var process in processes) process.Dispose();
        return ids;
    }

    /// <summary>
    /// Returns undisposed Process objects that the caller must dispose; rejected or unreadable ones
    /// are disposed here. A process matches only if its main module lies directly in GameRoot,
    /// compared case-insensitively: with GameRoot C:\Game, C:\Game\Conquer.exe matches and
    /// C:\Game\bin\Conquer.exe does not.
    /// </summary>
    public List<Process> GetRunningClientProcesses()
    {
        var names = new[] { "Conquer", "SoldaLioGame", "conquerloader" };
        var processes = names.SelectMany(Process.GetProcessesByName);
        var matched = new List<Process>();
        foreach (var process in processes)
        {
            try
            {
                var path = process.MainModule?.FileName;
                // GameRoot is trimmed of trailing separators so that a root like C:\Game\ still
                // equals the C:\Game returned for the module's directory.
                if (!string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(_paths.GameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    matched.Add(process);
                    continue;
                }
            }
            catch
            {
                // Some protected system processes never expose an image path.
            }
            // Reached when the path did not match or could not be read; the handle is not
            // returned, so it is released here.
            process.Dispose();
        }
        return matched;
    }

    /// <summary>
    /// Kills each matched client with its child tree. A failed kill is logged and skipped, so the
    /// return value counts only processes actually killed.
    /// </summary>
    public int TerminateRunningClients(string reason)
    {
        var processes = GetRunningClientProcesses();
        var terminated = 0;
        foreach (var process in processes)
        {
            try
            {
                // Processes that already exited are skipped and not counted.
                if (process.HasExited) continue;
                process.Kill(entireProcessTree: true);
                terminated++;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Could not terminate {process.ProcessName}: {ex.Message}");
            }
            finally
            {
                process.Dispose();
            }
        }
        if (terminated > 0) _logger.Warn($"Terminated {terminated} game client process(es). Reason={reason}");
        return terminated;
    }

    /// <summary>
    /// Same as TerminateRunningClients but spares the given IDs; for example, a baseline from
    /// GetRunningClientProcessIds means only clients started after it are killed.
    /// </summary>
    public int TerminateRunningClientsExcept(IReadOnlySet<int> protectedProcessIds, string reason)
    {
        var processes = GetRunningClientProcesses();
        var terminated = 0;
        foreach (var process in processes)
        {
            try
            {
                if (protectedProcessIds.Contains(process.Id)) continue;
                if (process.HasExited) continue;
                process.Kill(entireProcessTree: true);
                terminated++;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Could not terminate {process.ProcessName}: {ex.Message}");
            }
            finally
            {
                process.Dispose();
            }
        }
        if (terminated > 0) _logger.Warn($"Terminated {terminated} new game client process(es). Reason={reason}");
        return terminated;
    }

    /// <summary>
    /// Returns true only when StartupObserver reports Stable and false for any other final state.
    /// Cancellation throws from ThrowIfCancellationRequested or Task.Delay, and a CloseOwnedClients
    /// call makes the next poll return false.
    /// </summary>
    public async Task<bool> WaitForNewStableClientAsync(
        IReadOnlySet<int> baselineProcessIds,
        TimeSpan startTimeout,
        TimeSpan stableDuration,
        CancellationToken cancellationToken)
    {
        var tracker = new StartupObserver(startTimeout, stableDuration);
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_runtimeLock)
            {
                if (_closed) return false;
            }
            var running = GetRunningClientProcesses();
            var candidates = new List<ClientSnapshot>();
            foreach (var process in running)
            {
                try
                {
                    // Only processes that are absent from the baseline and still running become
                    // candidates, each identified by ID plus its start time in UTC ticks.
                    if (!baselineProcessIds.Contains(process.Id) && !process.HasExited)
                        candidates.Add(new ClientSnapshot(process.Id, process.StartTime.ToUniversalTime().Ticks));
                }
                catch (InvalidOperationException)
                {
                    // The process disappeared between enumeration and metadata access.
                }
                catch (Win32Exception)
                {
                    // The process rejected metadata access.
                }
                finally
                {
                    process.Dispose();
                }
            }

            // stopwatch.Elapsed is the total time since the call began, not since the previous
            // poll.
            var state = tracker.Evaluate(stopwatch.Elapsed, candidates);
            if (state != ClientStartupState.Waiting)
            {
                _logger.Info($"Game startup observation: {state}; elapsedMs={stopwatch.ElapsedMilliseconds}; newClients={candidates.Count}.");
                return state == ClientStartupState.Stable;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }
    }

    /// <summary>
    /// A null loader is a no-op. Otherwise the tree is killed and the method waits up to 3000 ms,
    /// throwing if the loader is still alive. The catch filter swallows an
    /// InvalidOperationException only when the loader has exited by then, which also covers that
    /// timeout throw if the process ended in the meantime.
    /// </summary>
    public void TerminateFailedLaunch(Process? loader)
    {
        if (loader is null) return;
        try
        {
            if (!loader.HasExited)
            {
                loader.Kill(entireProcessTree: true);
                if (!loader.WaitForExit(3000)) throw new InvalidOperationException("No se pudo cerrar el intento anterior. Cerrá Play antes de volver a intentar.");
                _logger.Warn("Stopped loader tree for failed launch attempt.");
            }
        }
        catch (InvalidOperationException) when (loader.HasExited)
        {
            // Already exited between the HasExited check and WaitForExit.
        }
    }

    public Process Launch(LauncherManifest manifest, string sessionToken)
    {
        return Launch(manifest, sessionToken, null);
    }

    /// <summary>
    /// Any mismatch between the manifest and the assets argument throws before a process starts: a
    /// non-null RequestDigest means the manifest is encrypted and needs assets, and a plain
    /// manifest must get none. ClearEnvironment runs once before the variables are filled and again
    /// in finally, whether Start succeeded or threw.
    /// </summary>
    public Process Launch(LauncherManifest manifest, string sessionToken, AssetLaunchContext? assets)
    {
        var executable = ResolveLaunchExecutable(manifest);
        var envelopePath = WriteVerifiedManifestEnvelope(manifest);
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = _paths.GameRoot,
            UseShellExecute = false
        };
        var encrypted = AssetLaunchContext.RequestDigest(manifest) is not null;
        AssetLaunchContext.ClearEnvironment(startInfo);
        if (encrypted && assets is null) throw new InvalidOperationException("Faltan las claves de contenido de esta sesion.");
        if (!encrypted && assets is not null) throw new InvalidOperationException("El manifiesto no autoriza datos cifrados.");
        startInfo.Environment["SOLDALIO_LAUNCHER_SESSION"] = sessionToken;
        startInfo.Environment["SOLDALIO_LAUNCHER_ROOT"] = _paths.GameRoot;
        startInfo.Environment["SOLDALIO_MANIFEST_PATH"] = envelopePath;
        // Hashes the same UTF-8 text written to envelopePath without a BOM, so this uppercase hex
        // digest matches the file's bytes.
        startInfo.Environment["SOLDALIO_MANIFEST_SHA256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(manifest.VerifiedEnvelopeJson)));
        Process process;
        try
        {
            assets?.Apply(startInfo, manifest, sessionToken);
            // Checking _closed and starting under the same lock keeps CloseOwnedClients from
            // disposing the job between the check and Start.
            lock (_runtimeLock)
            {
                if (_closed) throw new InvalidOperationException("El launcher se esta cerrando.");
                _runtimeJob ??= new SoldaLio.Runtime.RuntimeProcessJob();
                process = _runtimeJob.Start(startInfo);
            }
        }
        finally
        {
            AssetLaunchContext.ClearEnvironment(startInfo);
        }
        _logger.Info($"Started {Path.GetFileName(executable)}");
        return process;
    }

    /// <summary>
    /// An empty or whitespace envelope throws before anything is written. Otherwise the text goes
    /// to a uniquely named temp file, which is then moved over runtime-manifest.json, so the target
    /// is replaced in one step rather than written in place.
    /// </summary>
    private string WriteVerifiedManifestEnvelope(LauncherManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.VerifiedEnvelopeJson))
        {
            throw new InvalidOperationException("No se puede iniciar sin el manifiesto firmado verificado.");
        }
        var path = Path.Combine(_paths.DataDirectory, "runtime-manifest.json");
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, manifest.VerifiedEnvelopeJson, new System.Text.UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
        return path;
    }

    /// <summary>
    /// Cannot be undone: from here on Launch throws and WaitForNewStableClientAsync returns false.
    /// </summary>
    public void CloseOwnedClients()
    {
        lock (_runtimeLock)
        {
            _closed = true;
            _runtimeJob?.Dispose();
            _runtimeJob = null;
        }
    }

    /// <summary>
    /// The first existing file wins: the manifest's LaunchExecutable, then SoldaLioLoader.exe,
    /// conquerloader.exe and Conquer.exe in the game root. ResolveGamePath throws on an empty,
    /// rooted or escaping manifest entry, which stops the search before any fallback. The not-found
    /// error names the manifest's path.
    /// </summary>
    private string ResolveLaunchExecutable(LauncherManifest manifest)
    {
        var selected = _paths.ResolveGamePath(manifest.LaunchExecutable);
        if (File.Exists(selected))
        {
            return selected;
        }

        var authorizedLoader = _paths.ResolveGamePath("SoldaLioLoader.exe");
        if (File.Exists(authorizedLoader))
        {
            return authorizedLoader;
        }

        var legacyLoader = _paths.ResolveGamePath("conquerloader.exe");
        if (File.Exists(legacyLoader))
        {
            return legacyLoader;
        }

        var conquer = _paths.ResolveGamePath("Conquer.exe");
        if (File.Exists(conquer))
        {
            return conquer;
        }

        throw new FileNotFoundException("No launch executable was found.", selected);
    }
}
