/*
 * Brings an installed game client in line with a launcher manifest by verifying files, downloading
 * a hash-checked ZIP patch or single-file repairs, installing them through PatchTransaction and
 * verifying again. UpdateOrRepairAsync drives the whole pass while holding the maintenance lock:
 * it recovers an interrupted transaction, checks integrity, purges old cache files, downloads,
 * installs and re-checks. Downloads go to a ".download" temp file, resume with HTTP Range requests
 * when possible, are checked against the signed size and SHA-256 and only then are moved into
 * place. ProgressScaler maps each phase's 0–100 progress onto one shared 0–100 bar.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

public sealed class PatchService(HttpClient httpClient, LauncherPaths paths, IntegrityService integrityService, LauncherLogger logger)
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly LauncherPaths _paths = paths;
    private readonly IntegrityService _integrityService = integrityService;
    private readonly LauncherLogger _logger = logger;
    /// <summary>
    /// Built from the same paths; it supplies the operation lock and the runtime checks called
    /// before any download, publish or purge.
    /// </summary>
    private readonly InstallationMaintenance _maintenance = new(paths);
    /// <summary>
    /// Awaited once per pass, after verification and before any download, and only when the check
    /// found issues.
    /// </summary>
    public Func<IntegrityResult, Task>? IntegrityIssuesFoundAsync { get; set; }
    /// <summary>
    /// Receives the user-facing status lines; they are reported only when a listener is set.
    /// </summary>
    public IProgress<string>? Activity { get; set; }

    public async Task<IntegrityResult> UpdateOrRepairAsync(LauncherManifest manifest, bool forcePackage, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var activityProgress = new ProgressScaler(progress);
        // Held until the method returns, so recovery, purge, download, install and the final check
        // all run under one lock.
        using var operationLock = _maintenance.Acquire();
        var transaction = new PatchTransaction(_paths, _logger) { Activity = Activity };
        var operation = System.Diagnostics.Stopwatch.StartNew();
        _logger.Info($"Client maintenance started. Target={manifest.LatestVersion}; forcePackage={forcePackage}.");
        Activity?.Report("Comprobando si hay una actualización interrumpida...");
        // Recovery runs before the first integrity check, so the check sees the client as left by
        // any earlier interrupted install.
        await transaction.RecoverAsync(cancellationToken);
        string? patchArchive = null;
        Activity?.Report("Verificando los archivos del juego...");
        var integrity = await _integrityService.CheckAsync(manifest, new Progress<double>(activityProgress.ReportVerifyProgress), cancellationToken);
        // While a runtime is active nothing is downloaded or installed here. If work would be
        // needed, RequireClosedRuntime is called first; otherwise the check result is returned as
        // is, with progress at 100.
        if (_maintenance.HasActiveRuntime())
        {
            if (forcePackage || !integrity.IsClean)
            {
                _maintenance.RequireClosedRuntime();
            }
            activityProgress.progress?.Report(100);
            return integrity;
        }
        // A damaged or outdated Play.exe stops the pass before any purge, download or install
        // takes place.
        if (integrity.Issues.Any(x => string.Equals(x.File.Path, "Play.exe", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Play.exe requiere su actualizador. Cerra el launcher y volve a abrirlo para completar la actualizacion.");
        }
        // Older interrupted updates and abandoned large downloads should not keep
        // consuming a user's disk after they start a clean maintenance pass.
        PurgeObsoletePatchPackages();
        // The outer forcePackage test adds nothing once !integrity.IsClean is required, so the
        // callback runs exactly when the check found issues.
        if ((forcePackage || !integrity.IsClean) && !integrity.IsClean && IntegrityIssuesFoundAsync is not null)
        {
            await IntegrityIssuesFoundAsync(integrity);
        }
        // A forced run or a dirty client downloads the package only when the manifest names one.
        // Without a package, patchArchive stays null and the transaction must rely on the per-file
        // repair callback.
        if ((forcePackage || !integrity.IsClean) && manifest.Package is not null && !string.IsNullOrWhiteSpace(manifest.Package.Url))
        {
            Activity?.Report("Descargando el parche del juego...");
            patchArchive = await AcquirePatchAsync(manifest, new Progress<double>(activityProgress.ReportDownloadProgress), cancellationToken);
        }
        // Install also runs for a clean client when the manifest lists files to delete. The final
        // check replaces the first result, so what is returned reflects the client after
        // installing.
        if (forcePackage || !integrity.IsClean || manifest.DeletedFiles.Count > 0)
        {
            await transaction.InstallAsync(manifest, patchArchive, AcquireRepairFileAsync, new Progress<double>(activityProgress.ReportInstallProgress), cancellationToken);
            Activity?.Report("Verificación final del cliente actualizado...");
            integrity = await _integrityService.CheckAsync(manifest, new Progress<double>(activityProgress.ReportFinalProgress), cancellationToken);
        }
        if (integrity.IsClean)
        {
            // A verified install or repair no longer needs the patch archive or any
            // hash-named repair cache. Both are safe cache entries, not user data.
            if (patchArchive is not null)
            {
                DeletePatchCacheFile(patchArchive, "verified patch package");
            }
            // Filtering on a valid hash first matters because RepairCachePath throws for any file
            // without one.
            foreach (var file in manifest.RequiredFiles.Where(x => IsValidSha256(x.Sha256)))
            {
                DeletePatchCacheFile(RepairCachePath(file), "verified repair cache");
            }
        }
        activityProgress.progress?.Report(100);
        _logger.Info($"Client maintenance finished. Clean={integrity.IsClean}; elapsedMs={operation.ElapsedMilliseconds}.");
        return integrity;
    }

    /// <summary>
    /// Purges cache files before new downloads. The ".download" temp files are spared unless older
    /// than seven days, so a recent partial download can still resume.
    /// </summary>
    private void PurgeObsoletePatchPackages()
    {
        _maintenance.RequireClosedRuntime();
        // The pattern also matches "patch-*.download" files; those are skipped here and left to
        // the age check in the second loop.
        foreach (var path in Directory.EnumerateFiles(_paths.PatchDirectory, "patch-*.*", SearchOption.TopDirectoryOnly))
        {
            if (!path.EndsWith(".download", StringComparison.OrdinalIgnoreCase))
            {
                DeletePatchCacheFile(path, "obsolete patch package");
            }
        }
        foreach (var path in Directory.EnumerateFiles(_paths.PatchDirectory, "*.download", SearchOption.TopDirectoryOnly))
        {
            if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-7))
            {
                DeletePatchCacheFile(path, "stale partial download");
            }
        }
    }

    /// <summary>
    /// Cleanup is best effort: IO, access and InvalidOperation errors are logged as warnings and
    /// the pass continues.
    /// </summary>
    private void DeletePatchCacheFile(string path, string label)
    {
        try
        {
            PatchTransaction.EnsureNoReparsePoints(path);
            if (File.Exists(path))
            {
                File.Delete(path);
                _logger.Info($"Removed {label} {Path.GetFileName(path)}.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.Warn($"Could not remove {label} {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Exactly 64 hex digits in either case; null or any other length is rejected.
    /// </summary>
    private static bool IsValidSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private string RepairCachePath(RequiredFile file)
    {
        if (!IsValidSha256(file.Sha256))
        {
            throw new InvalidOperationException("La descarga no tiene un hash firmado válido.");
        }
        // Upper-casing the hash maps the same digest written in either case to one cache file
        // name.
        return Path.Combine(_paths.PatchDirectory, "direct-" + file.Sha256.ToUpperInvariant());
    }

    private async Task<string> AcquirePatchAsync(LauncherManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var package = manifest.Package!;
        if (!string.Equals(package.Type.TrimStart('.'), "zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("El tipo de paquete no es compatible; se requiere ZIP.");
        }
        // The name depends only on the target version, so a retry for the same version reuses its
        // ".download" temp file and can resume.
        var target = Path.Combine(_paths.PatchDirectory, $"patch-{manifest.LatestVersion}.zip");
        await DownloadFileAsync(package.Url, target, package.Size, package.Sha256, progress, cancellationToken);
        // The archive is hashed again after the download. A mismatch deletes it and throws, so no
        // unverified archive is handed to the install.
        var hash = await IntegrityService.ComputeSha256Async(target, cancellationToken);
        if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(target);
            throw new InvalidOperationException($"Patch package hash mismatch. Expected {package.Sha256}, found {hash}.");
        }
        _logger.Info("Preparing verified patch package " + Path.GetFileName(target));
        return target;
    }

    private async Task AcquireRepairFileAsync(RequiredFile file, string destination, CancellationToken cancellationToken)
    {
        var cachePath = RepairCachePath(file);
        PatchTransaction.EnsureNoReparsePoints(cachePath);
        // The cached copy is reused only if it exists, matches the signed size when that size is
        // above zero, and matches the signed hash; otherwise it is downloaded again.
        if (!File.Exists(cachePath) || file.Size > 0 && new FileInfo(cachePath).Length != file.Size || !string.Equals(await IntegrityService.ComputeSha256Async(cachePath, cancellationToken), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            await DownloadFileAsync(SecureUrl(file.Url), cachePath, file.Size, file.Sha256, null, cancellationToken);
        }
        // Overwrite is false, so the call throws if the destination already exists; the cache copy
        // stays for later repairs until a clean pass deletes it.
        File.Copy(cachePath, destination, false);
    }

    private async Task DownloadFileAsync(string url, string destination, long expectedSize, string expectedHash, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        _maintenance.RequireClosedRuntime();
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            throw new InvalidOperationException("La descarga no tiene un hash firmado.");
        }
        PatchTransaction.EnsureNoReparsePoints(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var tempPath = destination + ".download";
        PatchTransaction.EnsureNoReparsePoints(tempPath);
        var existing = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0L;
        // A temp file left complete and correct by an earlier run is published without any network
        // request.
        if (expectedSize > 0 && existing == expectedSize && string.Equals(await IntegrityService.ComputeSha256Async(tempPath, cancellationToken), expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            PublishDownloadedFile(tempPath, destination);
            progress?.Report(100);
            return;
        }
        // Never keep a partial file that has already reached its signed size;
        // it cannot be resumed safely and may otherwise loop forever.
        if (expectedSize > 0 && existing >= expectedSize)
        {
            File.Delete(tempPath);
            existing = 0;
        }
        await DownloadFileAsync(url, destination, tempPath, expectedSize, expectedHash, existing, progress, true, cancellationToken);
    }

    /// <summary>
    /// Does the HTTP transfer into tempPath. allowRangeRetry lets a bad resume restart once from
    /// byte zero; the restart passes false, so at most one restart happens.
    /// </summary>
    private async Task DownloadFileAsync(string url, string destination, string tempPath, long expectedSize, string expectedHash, long existingLength, IProgress<double>? progress, bool allowRangeRetry, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, SecureUrl(url));
        if (existingLength > 0)
        {
            // Asks for bytes from existingLength to the end, e.g. "bytes=1000-" when 1000 bytes
            // are already on disk.
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
        }
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A stale partial row can disagree with the server's current artifact
        // size. Do not keep re-sending the same impossible byte range forever;
        // discard it once and start the signed download from byte zero.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existingLength > 0 && allowRangeRetry)
        {
            File.Delete(tempPath);
            response.Dispose();
            await DownloadFileAsync(url, destination, tempPath, expectedSize, expectedHash, 0, progress, false, cancellationToken);
            return;
        }
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // Range checks defend against stitching a corrupt server response
            // into a malformed local archive. The signed hash remains the sole
            // authority and is verified again before the archive is published.
            var contentRange = response.Content.Headers.ContentRange;
            // With 1000 bytes on disk and a signed size of 5000, only "bytes 1000-4999/5000"
            // passes. A response starting elsewhere, ending early or giving another total is
            // rejected.
            if (existingLength <= 0 ||
                contentRange?.Unit != "bytes" ||
                contentRange.From != existingLength ||
                contentRange.To is null ||
                contentRange.To < contentRange.From ||
                contentRange.Length is null ||
                (expectedSize > 0 && contentRange.Length != expectedSize) ||
                contentRange.To != contentRange.Length - 1)
            {
                if (existingLength > 0 && allowRangeRetry)
                {
                    response.Dispose();
                    File.Delete(tempPath);
                    await DownloadFileAsync(url, destination, tempPath, expectedSize, expectedHash, 0, progress, false, cancellationToken);
                    return;
                }
                throw new InvalidOperationException("El servidor devolvió un rango de descarga inválido.");
            }
        }
        else if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new InvalidOperationException("El servidor devolvió un estado inesperado para la descarga.");
        }
        // A 200 answer to a range request carries the whole body, so the old partial file is
        // deleted and writing starts over.
        var isResume = existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!isResume && File.Exists(tempPath))
        {
            File.Delete(tempPath);
            existingLength = 0;
        }
        // Without a signed size the total is estimated from the bytes on disk plus Content-Length,
        // e.g. 0 + 2000 = 2000; a total of zero means no progress is reported.
        var total = expectedSize > 0 ? expectedSize : existingLength + (response.Content.Headers.ContentLength ?? 0);
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Append keeps the resumed prefix; Create truncates for a full download. No other process
        // may share the file while writing.
        await using var output = new FileStream(tempPath, isResume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[128 * 1024];
        var read = existingLength;
        while (true)
        {
            var count = await DownloadBody.ReadAsync(body, buffer, cancellationToken);
            if (count <= 0)
            {
                break;
            }
            await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            read += count;
            // Checked after each chunk, so a body larger than the signed size stops the write loop
            // at once.
            if (expectedSize > 0 && read > expectedSize)
            {
                throw new InvalidOperationException("La descarga supera el tamaño firmado; se conserva el archivo instalado.");
            }
            if (total > 0)
            {
                progress?.Report(Math.Min(100, read * 100.0 / total));
            }
        }
        // Closed before hashing so every written byte is flushed and the file is not held open
        // during the hash read.
        output.Close();
        // Only a sized download can fail here. The temp file is kept, so the next attempt can
        // resume from it.
        if (expectedSize > 0 && read != expectedSize)
        {
            throw new InvalidOperationException("La descarga quedó incompleta; se conserva el archivo instalado.");
        }
        var hash = await IntegrityService.ComputeSha256Async(tempPath, cancellationToken);
        if (!string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempPath);
            throw new InvalidOperationException("El hash descargado no coincide con el manifest firmado; se conserva el archivo instalado.");
        }
        PublishDownloadedFile(tempPath, destination);
        _logger.Info("Downloaded " + Path.GetFileName(destination));
    }

    private void PublishDownloadedFile(string source, string destination)
    {
        _maintenance.RequireClosedRuntime();
        PatchTransaction.EnsureNoReparsePoints(source);
        PatchTransaction.EnsureNoReparsePoints(destination);
        // The move overwrites any existing destination, replacing the old file only after the new
        // one has passed size and hash checks.
        File.Move(source, destination, true);
    }

    /// <summary>
    /// Rewrites two fixed URL prefixes onto the https patch host; any other URL passes through
    /// unchanged.
    /// </summary>
    private static string SecureUrl(string url) =>
        url.Replace("https://legacy-patch.example/", "https://patch.example/", StringComparison.OrdinalIgnoreCase)
           .Replace("http://patch.example/", "https://patch.example/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Phase bands: verify covers 0–15, download 15–60, install 60–90 and final verify 90–100. For
    /// example, a download at 50 reports 15 + 50 × 0.45 = 37.5.
    /// </summary>
    private sealed class ProgressScaler
    {
        public readonly IProgress<double>? progress;

        public ProgressScaler(IProgress<double>? progress)
        {
            this.progress = progress;
        }

        public void ReportVerifyProgress(double value)
        {
            progress?.Report(value * 0.15);
        }

        public void ReportDownloadProgress(double value)
        {
            progress?.Report(15 + value * 0.45);
        }

        public void ReportInstallProgress(double value)
        {
            progress?.Report(60 + value * 0.30);
        }

        public void ReportFinalProgress(double value)
        {
            progress?.Report(90 + value * 0.10);
        }
    }
}
