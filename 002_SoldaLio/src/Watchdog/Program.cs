/*
 * Runs as a watchdog beside the game. Main finds the installation root, checks the hash-pinned
 * signed manifest with ReadManifest, compares critical files in CheckIntegrity, loads process
 * rules and then loops in WatchAsync. WatchAsync starts a HeartbeatLease whose expiry callback
 * completes a TaskCompletionSource, and each pass checks that signal, runs the process scan and
 * counts game clients. Every stop path goes through StopGameAsync, which reports to the server
 * before it kills the clients that GameClients finds. The exit code is 0 when no client remains, 1
 * when an exception reaches Main and 2 when the game was stopped.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SoldaLio.Launcher.Services;
using SoldaLio.Runtime;
using Microsoft.Win32;

namespace SoldaLio.Watchdog;

/// <summary>
/// Runs beside the game that the launcher started: it reads the environment the launcher gives its
/// children, checks the signed runtime manifest's critical files, keeps the heartbeat lease and
/// scans processes every 3 s. A detection, an integrity issue or an expired lease stops the game.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The loop's sleep between passes; a lease expiry ends that sleep early.
    /// </summary>
    internal static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// These are process names without extension, as Process.GetProcessesByName expects.
    /// </summary>
    private static readonly string[] ClientNames = { "Conquer", "SoldaLioGame", "conquerloader" };

    private static async Task<int> Main()
    {
        // An unset or empty variable falls back to the watchdog's own directory.
        var root = Environment.GetEnvironmentVariable("SOLDALIO_LAUNCHER_ROOT") is { Length: > 0 } launcherRoot
            ? launcherRoot
            : AppContext.BaseDirectory;
        var logger = new WatchdogLogger(root);
        try
        {
            logger.Info("Watchdog started for " + root);
            // The client timeout matches the lease's per-request limit of 10 s, so heartbeats,
            // rule fetches and reports are all bounded by it.
            using var http = new HttpClient { Timeout = HeartbeatLease.RequestTimeout };
            var manifest = ReadManifest(
                Environment.GetEnvironmentVariable("SOLDALIO_MANIFEST_PATH"),
                Environment.GetEnvironmentVariable("SOLDALIO_MANIFEST_SHA256"));
            logger.Info($"Runtime manifest verified: {manifest.RequiredFiles.Count} required file(s).");

            var issues = CheckIntegrity(root, manifest);
            // Any issue stops the game before rules are fetched or the lease is started.
            if (issues.Count > 0)
            {
                return await StopGameAsync(http, root, logger, "watchdog_integrity",
                    string.Join(", ", issues.Select(issue => $"{issue.Path}:{issue.Status} ({issue.Details})"))).ConfigureAwait(false);
            }
            logger.Info("Critical files verified.");

            var rules = await FetchRulesAsync(http, logger).ConfigureAwait(false);
            // An unset session variable is sent as an empty string in each heartbeat.
            return await WatchAsync(http, root, logger, rules,
                Environment.GetEnvironmentVariable("SOLDALIO_LAUNCHER_SESSION") ?? "").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.Error("Watchdog stopped: " + ex.Message);
            // Exceptions from manifest checks, integrity reads or the watch loop all end here
            // without killing any client.
            return 1;
        }
    }

    /// <summary>
    /// The file must be the one the launcher hashed, and only its verified payload is read.
    /// </summary>
    internal static RuntimeManifest ReadManifest(string? path, string? expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException("Runtime manifest not found.");

        var bytes = File.ReadAllBytes(path);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case. A null
        // expected hash never matches.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Runtime manifest does not match the hash the launcher gave.");

        // The envelope is verified first, and only the verified payload string is deserialized
        // into the manifest.
        return JsonSerializer.Deserialize<RuntimeManifest>(ManifestSignature.Verify(Encoding.UTF8.GetString(bytes)))
               ?? throw new InvalidOperationException("Runtime manifest is empty.");
    }

    /// <summary>
    /// Each critical file that is missing or differs in size or SHA-256 is an issue.
    /// </summary>
    internal static List<IntegrityIssue> CheckIntegrity(string root, RuntimeManifest manifest)
    {
        var issues = new List<IntegrityIssue>();
        // Files not marked Critical are neither checked nor reported.
        foreach (var file in manifest.RequiredFiles.Where(file => file.Critical))
        {
            // Both separator styles are first turned into '/' and then into the platform
            // separator. For example, "data\ini\a.dat" becomes "data/ini/a.dat" on Linux.
            var path = Path.Combine(root, file.Path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                issues.Add(new IntegrityIssue(file.Path, "missing", "File not found."));
                continue;
            }

            var size = new FileInfo(path).Length;
            // The cheap size check runs first, so a file of the wrong length is never hashed.
            if (size != file.Size)
            {
                issues.Add(new IntegrityIssue(file.Path, "size", $"Expected {file.Size} bytes, found {size}."));
                continue;
            }

            using var stream = File.OpenRead(path);
            // The hash is read from the stream, so the whole file is never loaded into memory.
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                issues.Add(new IntegrityIssue(file.Path, "hash", $"Expected {file.Sha256}, found {hash}."));
        }
        return issues;
    }

    /// <summary>
    /// A failed or not-ok answer leaves the scanner's built-in rules alone.
    /// </summary>
    internal static async Task<IReadOnlyList<BlacklistedProcess>> FetchRulesAsync(HttpClient http, WatchdogLogger logger)
    {
        try
        {
            var response = await http.GetFromJsonAsync<ProcessRulesResponse>(
                LauncherConstants.ResolveApiBaseUrl() + "/process-rules.php").ConfigureAwait(false);
            if (response is { Ok: true })
            {
                logger.Info($"Loaded {response.Rules.Count} remote process rule(s).");
                return response.Rules;
            }
            logger.Warn("Process rules response is not ok; using the built-in rules.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException or NotSupportedException)
        {
            logger.Warn("Process rules unavailable, using the built-in rules: " + ex.Message);
        }
        // Every caught failure and every not-ok answer yields an empty list. Other exception types
        // propagate to Main.
        return Array.Empty<BlacklistedProcess>();
    }

    /// <summary>
    /// Posts { event, session } to the heartbeat endpoint; a 2xx answer is accepted.
    /// </summary>
    internal static Func<string, CancellationToken, Task<bool>> SendHeartbeat(HttpClient http, string session) =>
        async (eventName, cancellationToken) =>
        {
            using var response = await http.PostAsJsonAsync(
                LauncherConstants.ResolveApiBaseUrl() + "/heartbeat.php",
                new { @event = eventName, session },
                cancellationToken).ConfigureAwait(false);
            // A non-2xx status gives false, while network errors and cancellation surface as
            // exceptions for the lease to handle.
            return response.IsSuccessStatusCode;
        };

    /// <summary>
    /// Ends with 0 once no game client of this root runs; a detection or an expired lease stops
    /// the game.
    /// </summary>
    internal static async Task<int> WatchAsync(HttpClient http, string root, WatchdogLogger logger, IReadOnlyList<BlacklistedProcess> rules, string session)
    {
        var expired = new TaskCompletionSource();
        // Disposing the lease at the end of the loop cancels its background task and awaits it.
        await using var lease = new HeartbeatLease(SendHeartbeat(http, session), () => expired.TrySetResult());
        var scanner = new ProcessScanner();
        while (true)
        {
            // The check runs at the top of every pass, so an expiry is acted on before another
            // scan.
            if (expired.Task.IsCompleted)
                return await StopGameAsync(http, root, logger, "watchdog_lease_expired", "No heartbeat was accepted in time.").ConfigureAwait(false);

            if (scanner.Scan(rules) is { } detected)
            {
                return await StopGameAsync(http, root, logger, "blocked_process_watchdog",
                    $"{detected.DisplayName} (process={detected.ProcessName}, pid={detected.ProcessId}, matchedBy={detected.MatchedBy}): {detected.Reason}").ConfigureAwait(false);
            }

            var clients = GameClients(root);
            // Only the count is needed, so each returned Process is disposed at once to release
            // its handle.
            clients.ForEach(client => client.Dispose());
            if (clients.Count == 0)
            {
                logger.Info("No game client of this installation runs; watchdog finished.");
                return 0;
            }

            // Whichever comes first, the 3 s delay or the lease expiry, starts the next pass. On
            // expiry, that pass stops the game.
            await Task.WhenAny(expired.Task, Task.Delay(ScanInterval)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The same clients as the launcher's: these names, with their image directly in root.
    /// </summary>
    internal static List<Process> GameClients(string root)
    {
        // Trimming the trailing separator lets a root given with or without one compare equal to
        // Path.GetDirectoryName.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var clients = new List<Process>();
        foreach (var process in ClientNames.SelectMany(Process.GetProcessesByName))
        {
            try
            {
                var path = process.MainModule?.FileName;
                // Only an image directly in root matches. The same name in a subfolder or another
                // installation is ignored.
                if (!string.IsNullOrWhiteSpace(path) &&
                    string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), folder, StringComparison.OrdinalIgnoreCase))
                {
                    clients.Add(process);
                    continue;
                }
            }
            catch
            {
                // A process without a readable image path is not a client of this installation.
            }
            // Non-matching processes are disposed here. Matching ones are owned by the caller, who
            // must dispose them.
            process.Dispose();
        }
        return clients;
    }

    /// <summary>
    /// Reports why, ends the game clients of this root with their trees and gives the exit code.
    /// </summary>
    internal static async Task<int> StopGameAsync(HttpClient http, string root, WatchdogLogger logger, string eventName, string reason)
    {
        logger.Error($"Stopping the game: {eventName}. {reason}");
        try
        {
            // The report is sent before any kill. A failed or refused report is logged and the
            // clients are still stopped, while other exception types skip the kill loop and reach
            // Main.
            using var response = await http.PostAsJsonAsync(
                LauncherConstants.ResolveApiBaseUrl() + "/report.php",
                new LauncherReport { Event = eventName, Severity = "warning", Message = reason }).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                logger.Warn($"Report {eventName} was not accepted.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            logger.Warn($"Report {eventName} could not be sent: {ex.Message}");
        }

        foreach (var client in GameClients(root))
        {
            using (client)
            {
                try
                {
                    // entireProcessTree also ends child processes the client started. A process
                    // that has already exited or is denied lands in the catch.
                    client.Kill(entireProcessTree: true);
                    logger.Warn($"Stopped {client.ProcessName} (pid {client.Id}).");
                }
                catch (Exception ex)
                {
                    logger.Warn($"Could not stop {client.ProcessName}: {ex.Message}");
                }
            }
        }
        // This is returned even when no client was found or a kill failed.
        return 2;
    }
}

/// <summary>
/// Keeps a server-accepted heartbeat no older than Grace and calls the expired callback once that
/// budget runs out. Its background task starts in the constructor and stops through StopAsync or
/// DisposeAsync.
/// </summary>
internal sealed class HeartbeatLease : IAsyncDisposable
{
    /// <summary>
    /// The longest time allowed without an accepted heartbeat, counted from construction until the
    /// first acceptance.
    /// </summary>
    internal static readonly TimeSpan Grace = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private readonly CancellationTokenSource _shutdown = new();

    internal Task Completion { get; }

    internal HeartbeatLease(
        Func<string, CancellationToken, Task<bool>> send,
        Action expired,
        TimeProvider? clock = null)
    {
        // The loop starts right away, and Completion holds it so shutdown can await it.
        Completion = RunAsync(send, expired, clock ?? TimeProvider.System);
    }

    private async Task RunAsync(
        Func<string, CancellationToken, Task<bool>> send,
        Action expired,
        TimeProvider clock)
    {
        // Grace counts from construction, so a server that never accepts ends the lease after
        // about 60 s.
        var lastAccepted = clock.GetTimestamp();
        // The first request says "started"; after the first accepted one, every later request says
        // "heartbeat".
        var eventName = "started";
        try
        {
            while (true)
            {
                _shutdown.Token.ThrowIfCancellationRequested();
                var remaining = Grace - clock.GetElapsedTime(lastAccepted);
                if (remaining <= TimeSpan.Zero)
                    break;

                var accepted = false;
                // A request may take no longer than the remaining grace. For example, with 4 s
                // left the timeout is 4 s rather than 10 s.
                using (var requestTimeout = new CancellationTokenSource(Min(RequestTimeout, remaining), clock))
                using (var request = CancellationTokenSource.CreateLinkedTokenSource(
                    _shutdown.Token, requestTimeout.Token))
                {
                    try
                    {
                        // WaitAsync cancels the wait even if send ignores its token.
                        accepted = await send(eventName, request.Token)
                            .WaitAsync(request.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
                    {
                        // Local timeout: still bounded by Grace.
                    }
                    catch (HttpRequestException)
                    {
                        // Server offline, overload, or network interruption: same bounded budget.
                    }
                }

                _shutdown.Token.ThrowIfCancellationRequested();
                // A request that finished after the grace ran out does not save the lease, even if
                // it was accepted.
                if (clock.GetElapsedTime(lastAccepted) >= Grace)
                    break;

                if (accepted)
                {
                    lastAccepted = clock.GetTimestamp();
                    eventName = "heartbeat";
                }

                remaining = Grace - clock.GetElapsedTime(lastAccepted);
                if (remaining <= TimeSpan.Zero)
                    break;
                // The wait is capped at the remaining grace, so an expiry is noticed on time: with
                // 7 s left it waits 7 s instead of 10 s.
                await Task.Delay(Min(Interval, remaining), clock, _shutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // A requested shutdown ends quietly, without calling expired.
            return;
        }
        catch
        {
            // Any other failure still signals expiry before Completion faults, so a caller
            // awaiting Completion through StopAsync sees that exception.
            expired();
            throw;
        }

        // The loop reaches this point only when the grace has run out.
        if (!_shutdown.IsCancellationRequested)
            expired();
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right)
        => left <= right ? left : right;

    internal async Task StopAsync()
    {
        // Cancelling wakes a pending delay or request, and awaiting Completion lets the loop
        // finish before the source is disposed.
        _shutdown.Cancel();
        await Completion.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs even when Completion faulted, so the cancellation source is always released.
            _shutdown.Dispose();
        }
    }
}
