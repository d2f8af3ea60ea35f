/*
 * Checks whether the running launcher executable is out of date. If it is, the code downloads the
 * new launcher into the patch directory, makes sure the updater executable matches its signed size
 * and hash, and writes the verified manifest envelope next to them. It then spawns the updater
 * with this process id so the updater can swap the files after the launcher exits.
 * TryStartUpdateAsync drives the sequence, and DownloadSelfUpdateFileAsync and ExpectedFileAsync
 * handle per-file transfer and verification. A maintenance scope is held throughout, and the
 * runtime is required to be closed again before each file move and before the updater is launched.
 */
using System.Diagnostics;
using System.Text.Json;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

public sealed class SelfUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly LauncherPaths _paths;
    private readonly LauncherLogger _logger;

    /// <summary>
    /// Optional sink for the user-facing status messages; when it is null, nothing is reported.
    /// </summary>
    public IProgress<string>? Activity { get; set; }
    /// <summary>
    /// Receives a 0..100 percentage for each downloaded file, only when the expected size is
    /// positive. It starts again from zero for the updater download.
    /// </summary>
    public IProgress<double>? DownloadProgress { get; set; }

    public SelfUpdateService(HttpClient httpClient, LauncherPaths paths, LauncherLogger logger)
    {
        _httpClient = httpClient;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Returns false when nothing needs starting: a pending transaction, incomplete launcher
    /// metadata, or a launcher hash that already matches. Returns true only after the updater
    /// process has started; mismatches and download failures throw instead of returning.
    /// </summary>
    public async Task<bool> TryStartUpdateAsync(LauncherManifest manifest, CancellationToken cancellationToken)
    {
        // An unfinished self-update transaction under the game root blocks a new one, so the files
        // staged by that attempt are not overwritten.
        if (new Runtime.SelfUpdateTransaction(_paths.GameRoot).HasPending)
        {
            return false;
        }

        var info = manifest.Launcher;
        // All four URL and hash fields are required. Size and UpdaterSize may be zero, which later
        // disables the size checks in both the download and the existing-file test.
        if (info is null
            || string.IsNullOrWhiteSpace(info.Url)
            || string.IsNullOrWhiteSpace(info.Sha256)
            || string.IsNullOrWhiteSpace(info.UpdaterUrl)
            || string.IsNullOrWhiteSpace(info.UpdaterSha256))
        {
            return false;
        }

        var maintenance = new InstallationMaintenance(_paths);
        // The scope is held until the method returns, including across the updater launch.
        using var maintenanceScope = maintenance.Acquire();
        // Falls back to Play.exe in the game root when the process path is unavailable or does not
        // point to an existing file.
        var currentLauncherPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentLauncherPath) || !File.Exists(currentLauncherPath))
        {
            currentLauncherPath = _paths.ResolveGamePath("Play.exe");
        }

        Activity?.Report("Comprobando la versión del launcher instalado...");
        var currentLauncherHash = await IntegrityService.ComputeSha256Async(currentLauncherPath, cancellationToken).ConfigureAwait(false);
        // The hex comparison ignores case, so "AB12" matches "ab12".
        if (string.Equals(currentLauncherHash, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Leftover staged files are deleted only when no game runtime is active; otherwise
            // they stay for a later run.
            if (!maintenance.HasActiveRuntime())
            {
                CleanupCompletedStaging();
            }
            return false;
        }

        maintenance.RequireClosedRuntime();
        // The envelope is verified and decoded again, and its launcher block must agree field by
        // field with the manifest object passed in. URLs are compared ordinally and
        // case-sensitively, while hashes ignore case.
        var document = JsonSerializer.Deserialize<LauncherManifest>(
            Runtime.ManifestSignature.Verify(manifest.VerifiedEnvelopeJson),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var signedLauncher = document?.Launcher;
        if (signedLauncher is null
            || signedLauncher.Size != info.Size
            || signedLauncher.UpdaterSize != info.UpdaterSize
            || !string.Equals(signedLauncher.Sha256, info.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(signedLauncher.UpdaterSha256, info.UpdaterSha256, StringComparison.OrdinalIgnoreCase)
            || signedLauncher.Url != info.Url
            || signedLauncher.UpdaterUrl != info.UpdaterUrl)
        {
            throw new InvalidOperationException("La actualización no coincide con el manifest validado.");
        }

        Runtime.SelfUpdateTransaction.VerifyEnvelope(manifest.VerifiedEnvelopeJson);

        _logger.Info($"Launcher self-update required. Current={currentLauncherHash}, remote={info.Sha256}, version={info.Version}.");

        // The new launcher is staged as Play.exe.new in the patch directory. The running
        // executable is not touched here; the updater replaces it later.
        var stagedLauncherPath = Path.Combine(_paths.PatchDirectory, "Play.exe.new");
        Activity?.Report("Descargando la actualización de Play. Se reiniciará al terminar...");
        await DownloadSelfUpdateFileAsync(info.Url, stagedLauncherPath, info.Size, info.Sha256, cancellationToken).ConfigureAwait(false);

        var targetUpdaterPath = _paths.ResolveGamePath("SoldaLioUpdater.exe");
        // The updater is written straight to its final path in the game root, but only when the
        // existing copy fails the size or hash check.
        var updaterAlreadyCurrent = await ExpectedFileAsync(
            targetUpdaterPath,
            info.UpdaterSize,
            info.UpdaterSha256,
            cancellationToken).ConfigureAwait(false);
        if (!updaterAlreadyCurrent)
        {
            Activity?.Report("Descargando el componente de actualización del launcher...");
            await DownloadSelfUpdateFileAsync(
                info.UpdaterUrl,
                targetUpdaterPath,
                info.UpdaterSize,
                info.UpdaterSha256,
                cancellationToken).ConfigureAwait(false);
        }

        // Last barrier before spawning the updater.
        maintenance.RequireClosedRuntime();
        // The verified envelope JSON is written unchanged, so the updater gets the same signed
        // data this process checked. StartUpdater passes this same path on the command line.
        var transactionManifestPath = Path.Combine(_paths.PatchDirectory, "self-update-manifest.json");
        Runtime.SelfUpdateTransaction.EnsureSafePath(transactionManifestPath);
        await File.WriteAllTextAsync(
            transactionManifestPath,
            manifest.VerifiedEnvelopeJson,
            cancellationToken).ConfigureAwait(false);
        // Returning true means the updater was started; it is given this process id so it can
        // wait for the launcher to exit before the swap.
        StartUpdater(targetUpdaterPath, currentLauncherPath, stagedLauncherPath);
        return true;
    }

    /// <summary>
    /// Removes the staged launcher and its partial download. IO and permission errors are logged,
    /// and the loop moves on to the next file.
    /// </summary>
    private void CleanupCompletedStaging()
    {
        foreach (var fileName in new[] { "Play.exe.new", "Play.exe.new.download" })
        {
            var path = Path.Combine(_paths.PatchDirectory, fileName);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warn($"Could not remove completed self-update file {fileName}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Size is checked first because it is cheaper than hashing; with expectedSize 0, only the hash
    /// decides. A missing file returns false rather than throwing.
    /// </summary>
    private async Task<bool> ExpectedFileAsync(
        string path,
        long expectedSize,
        string expectedHash,
        CancellationToken cancellationToken)
    {
        Runtime.SelfUpdateTransaction.EnsureSafePath(path);
        if (!File.Exists(path))
        {
            return false;
        }

        var info = new FileInfo(path);
        if (expectedSize > 0 && info.Length != expectedSize)
        {
            return false;
        }

        var hash = await IntegrityService.ComputeSha256Async(path, cancellationToken).ConfigureAwait(false);
        return string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    private async Task DownloadSelfUpdateFileAsync(
        string url,
        string destination,
        long expectedSize,
        string expectedHash,
        CancellationToken cancellationToken)
    {
        Runtime.SelfUpdateTransaction.EnsureSafePath(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Bytes go to a ".download" sibling file and are moved over the destination only after
        // size and hash pass, so a failed transfer leaves the destination as it was. Any stale
        // temp file from an earlier attempt is deleted first.
        var temporaryPath = destination + ".download";
        Runtime.SelfUpdateTransaction.EnsureSafePath(temporaryPath);
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }

        // Rewrites one legacy host prefix and one plain-http prefix to the https host before the
        // request is made; other URLs pass through unchanged.
        var normalizedUrl = NormalizeUpdateUrl(url);

        using var request = new HttpRequestMessage(HttpMethod.Get, normalizedUrl);
        // Asks caches along the way not to serve a stored copy of the file.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true
        };

        // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
        // memory. A non-success status throws before the temp file is created.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var output = new FileStream(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None))
        {
            // The read buffer is 128 KiB.
            var buffer = new byte[131072];
            long totalBytes = 0;
            int readBytes;
            while ((readBytes = await DownloadBody.ReadAsync(input, buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                totalBytes += readBytes;
                // Stops as soon as the running total exceeds the signed size, before the extra
                // bytes are written.
                if (expectedSize > 0 && totalBytes > expectedSize)
                {
                    throw new InvalidOperationException("La descarga de Play supera el tamaño firmado; se conserva el launcher instalado.");
                }

                await output.WriteAsync(buffer.AsMemory(0, readBytes), cancellationToken).ConfigureAwait(false);
                if (expectedSize > 0)
                {
                    // For example, 65,536 of 262,144 bytes reports 25. Math.Min caps the value at
                    // 100.
                    DownloadProgress?.Report(Math.Min(100, totalBytes * 100.0 / expectedSize));
                }
            }
        }

        var fileInfo = new FileInfo(temporaryPath);
        // Catches a short body, which the loop cannot detect because it only rejects overlong
        // ones.
        if (expectedSize > 0 && fileInfo.Length != expectedSize)
        {
            throw new InvalidOperationException($"Self-update size mismatch for {Path.GetFileName(destination)}. Expected {expectedSize}, found {fileInfo.Length}.");
        }

        Activity?.Report("Verificando la actualización del launcher antes de instalarla...");
        var hash = await IntegrityService.ComputeSha256Async(temporaryPath, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Self-update hash mismatch for {Path.GetFileName(destination)}. Expected {expectedHash}, found {hash}.");
        }

        // Re-check immediately before replacing binaries. This keeps the
        // authenticated path fail-closed if the runtime changes during hashing.
        new InstallationMaintenance(_paths).RequireClosedRuntime();
        Runtime.SelfUpdateTransaction.EnsureSafePath(destination);
        // Passing true for overwrite replaces an existing destination file, such as an outdated
        // updater.
        File.Move(temporaryPath, destination, true);
        _logger.Info($"Downloaded self-update file {Path.GetFileName(destination)}.");
    }

    private static string NormalizeUpdateUrl(string url)
    {
        return url
            .Replace("https://legacy-patch.example/", "https://patch.example/", StringComparison.OrdinalIgnoreCase)
            .Replace("http://patch.example/", "https://patch.example/", StringComparison.OrdinalIgnoreCase);
    }

    private void StartUpdater(
        string updaterPath,
        string currentProcessPath,
        string stagedLauncherPath)
    {
        // The updater's log goes into the launcher logs directory.
        var logPath = Path.Combine(_paths.LogsDirectory, "soldalio-updater.log");

        var startInfo = new ProcessStartInfo
        {
            FileName = updaterPath,
            WorkingDirectory = _paths.GameRoot,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Each value is added as its own argument, so game paths containing spaces reach the
        // updater as single arguments without manual quoting.
        startInfo.ArgumentList.Add("--pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(currentProcessPath);
        startInfo.ArgumentList.Add("--source");
        startInfo.ArgumentList.Add(stagedLauncherPath);
        startInfo.ArgumentList.Add("--restart");
        startInfo.ArgumentList.Add("true");
        startInfo.ArgumentList.Add("--log");
        startInfo.ArgumentList.Add(logPath);
        startInfo.ArgumentList.Add("--manifest");
        startInfo.ArgumentList.Add(Path.Combine(_paths.PatchDirectory, "self-update-manifest.json"));

        // A null result from Process.Start becomes an exception. Disposing the Process object only
        // releases this side's handle; the updater keeps running.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("SoldaLioUpdater.exe could not be started.");
        _logger.Info($"SoldaLioUpdater.exe started for launcher self-update. pid={process.Id}.");
    }
}
