using System.Security.Cryptography;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

/// <summary>
/// Checks every required file of the manifest under the game root against its signed size and hash.
/// </summary>
public sealed class IntegrityService
{
    private readonly LauncherPaths _paths;
    private readonly LauncherLogger _logger;

    public IntegrityService(LauncherPaths paths, LauncherLogger logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task<IntegrityResult> CheckAsync(LauncherManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var result = new IntegrityResult();
        progress?.Report(0);
        foreach (var file in manifest.RequiredFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = _paths.ResolveGamePath(file.Path);
            // A size of 0 or less is not signed, so only the hash decides for that file.
            if (!File.Exists(path))
            {
                result.Issues.Add(new IntegrityIssue { File = file, Status = "missing", Details = "File not found." });
            }
            else if (file.Size > 0 && new FileInfo(path).Length is var length && length != file.Size)
            {
                result.Issues.Add(new IntegrityIssue { File = file, Status = "size", Details = $"Expected {file.Size} bytes, found {length}." });
            }
            else if (await ComputeSha256Async(path, cancellationToken).ConfigureAwait(false) is var hash
                     && !string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                result.Issues.Add(new IntegrityIssue { File = file, Status = "hash", Details = $"Expected {file.Sha256}, found {hash}." });
            }

            result.CheckedFiles++;
            progress?.Report(result.CheckedFiles * 100.0 / manifest.RequiredFiles.Count);
        }

        progress?.Report(100);
        if (!result.IsClean)
        {
            _logger.Warn($"Integrity check found {result.Issues.Count} issue(s) in {result.CheckedFiles} file(s).");
        }
        return result;
    }

    /// <summary>
    /// Upper-case hex, as Convert.ToHexString gives it.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
