/*
 * Tests the watchdog both as a separate process and through its static entry points. The process
 * test starts SoldaLioWatchdog.dll with environment variables naming a root, a manifest envelope
 * and that envelope's SHA-256, and expects it to stop at the signature check. The other tests
 * check integrity reporting for required files, WatchAsync against real child processes with a
 * scripted HTTP handler, and HeartbeatLease expiry under a FakeTimeProvider that the tests advance
 * by hand.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Time.Testing;
using SoldaLio.Watchdog;

namespace Watchdog.Tests;

public sealed class WatchdogTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("soldalio-watchdog-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text; it serves both for the manifest hash variable and
    /// for the snapshot hashes.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void TheStartStopsAtTheSignatureCheck()
    {
        var manifest = Path.Combine(_root, "runtime-manifest.json");
        var envelope = Envelopes.Unverifiable("{\"requiredFiles\":[]}");
        File.WriteAllText(manifest, envelope);
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SoldaLioWatchdog.dll"));
        start.Environment["SOLDALIO_LAUNCHER_ROOT"] = _root;
        start.Environment["SOLDALIO_MANIFEST_PATH"] = manifest;
        // The hash given matches the file written, so the file hash check passes and the expected
        // stop is the signature failure logged below.
        start.Environment["SOLDALIO_MANIFEST_SHA256"] = Sha(envelope);

        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60000));

        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("[ERROR] Watchdog stopped: La firma del manifiesto no es valida.",
            File.ReadAllText(Path.Combine(_root, "launcher-logs", "soldalio-watchdog.log")));
    }

    [Fact]
    public void IntegrityNamesMissingAndChangedCriticalFiles()
    {
        File.WriteAllText(Path.Combine(_root, "kept.dat"), "kept");
        Directory.CreateDirectory(Path.Combine(_root, "ini"));
        // "edited" has 6 bytes, the same as the snapshot's Size of 6, but its hash is that of
        // "signed", so the issue reported is "hash" and not a size mismatch.
        File.WriteAllText(Path.Combine(_root, "ini", "changed.dat"), "edited");
        var manifest = new RuntimeManifest
        {
            RequiredFiles =
            {
                new RequiredFileSnapshot { Path = "kept.dat", Size = 4, Sha256 = Sha("kept") },
                new RequiredFileSnapshot { Path = "ini/changed.dat", Size = 6, Sha256 = Sha("signed") },
                new RequiredFileSnapshot { Path = "missing.dat", Size = 1, Sha256 = Sha("m") },
                new RequiredFileSnapshot { Path = "optional.dat", Size = 1, Sha256 = Sha("o"), Critical = false }
            }
        };

        // kept.dat matches and optional.dat is absent but marked Critical = false, so only the
        // changed and the missing critical files are listed.
        var issues = Program.CheckIntegrity(_root, manifest);

        Assert.Equal(["ini/changed.dat:hash", "missing.dat:missing"], issues.Select(issue => $"{issue.Path}:{issue.Status}"));
    }

    [Fact]
    public async Task WatchStopsTheGameOnABlockedProcessAndFinishesOnceNoClientRuns()
    {
        using var scans = ProcessScans.Exclusive();
        var handler = new AnswerHandler(_ => AnswerHandler.Json(HttpStatusCode.OK, """{"ok":true}"""));
        var rules = new[] { new BlacklistedProcess { Name = "blockedtool", DisplayName = "Blocked tool" } };
        var started = new List<Process>();
        try
        {
            var client = ProcessScans.StartNamed(_root, "Conquer");
            started.Add(client);
            var tool = ProcessScans.StartNamed(_root, "blockedtool");
            started.Add(tool);

            // The first watch sees both the client "Conquer" and the blocked tool; it must return
            // 2 and end the client within 10 seconds. Once the tool is killed and no client runs,
            // the second watch must return 0.
            var stopped = await Program.WatchAsync(handler.Client(), _root, new WatchdogLogger(_root), rules, "session-1");
            var clientEnded = client.WaitForExit(10000);
            tool.Kill();
            tool.WaitForExit();
            var finished = await Program.WatchAsync(handler.Client(), _root, new WatchdogLogger(_root), rules, "session-1");

            Assert.Equal((2, true, 0), (stopped, clientEnded, finished));
            // Bodies and Requests share their indexes, so this keeps the bodies of requests to
            // report.php and requires exactly one.
            var report = Assert.Single(handler.Bodies.Where((_, index) => handler.Requests[index].RequestUri!.AbsolutePath.EndsWith("/report.php")));
            Assert.Contains("\"blocked_process_watchdog\"", report);
            Assert.Contains("Blocked tool (process=blockedtool", report);
        }
        finally
        {
            // Anything still running is killed even when an assertion failed, so no child process
            // outlives the test.
            foreach (var process in started.Where(process => !process.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            started.ForEach(process => process.Dispose());
        }
    }

    private static async Task AdvanceAsync(FakeTimeProvider clock, int seconds)
    {
        // The clock moves one second at a time and each step waits 10 ms of real time, so the
        // lease's timers and continuations can run between steps.
        for (var second = 0; second < seconds; second++)
        {
            clock.Advance(TimeSpan.FromSeconds(1));
            await Task.Delay(10);
        }
    }

    [Fact]
    public async Task TheLeaseExpiresOnceAfterSixtySecondsWithoutAnAcceptedSend()
    {
        var clock = new FakeTimeProvider();
        var expired = 0;
        var events = new List<string>();
        // The send callback records each event name and returns false, so no send ever counts as
        // accepted.
        await using var lease = new HeartbeatLease((name, _) => { events.Add(name); return Task.FromResult(false); }, () => expired++, clock);

        // Up to 59 seconds there is no expiry; after 61 the lease expires and Completion ends, and
        // 60 more seconds must not raise a second expiry.
        await AdvanceAsync(clock, 59);
        Assert.Equal(0, expired);
        await AdvanceAsync(clock, 2);
        await lease.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        await AdvanceAsync(clock, 60);

        Assert.Equal(1, expired);
        Assert.All(events, name => Assert.Equal("started", name));
    }

    [Fact]
    public async Task AStoppedLeaseNeverExpires()
    {
        var clock = new FakeTimeProvider();
        var expired = 0;
        var lease = new HeartbeatLease((_, _) => Task.FromResult(false), () => expired++, clock);

        await AdvanceAsync(clock, 30);
        // Disposing after 30 seconds stops the lease, so 60 more seconds never raise an expiry.
        await lease.DisposeAsync();
        await AdvanceAsync(clock, 60);

        Assert.Equal(0, expired);
    }
}
