/*
 * Covers five services: the installation maintenance lock, ending processes through a runtime job,
 * the process scan's built-in name rule, manifest fetching that retries and then stops at the
 * signature check, and report sending that logs failures instead of throwing. The HTTP services
 * get clients built on AnswerHandler, so every request and answer stays inside the process.
 */
using System.Diagnostics;
using System.Net;
using SoldaLio.Launcher.Models;
using SoldaLio.Launcher.Services;
using SoldaLio.Runtime;

namespace Play.Tests;

public sealed class ServiceTests : GameRoot
{
    [Fact]
    public void ASecondMaintenanceLockFailsWhileTheFirstIsHeld()
    {
        var maintenance = new InstallationMaintenance(Paths);

        using (maintenance.Acquire())
        {
            // A second Acquire on the same instance throws while the first is held. After the
            // first is disposed, the lock can be taken again, as the last line shows.
            Assert.Throws<MaintenanceBlockedException>(() => maintenance.Acquire());
        }
        maintenance.Acquire().Dispose();
    }

    [Fact]
    public void DisposingTheRuntimeJobEndsTheProcessesItStarted()
    {
        var job = new RuntimeProcessJob();
        // sleep would run for 30 s, so exiting within the 10 s wait below shows that disposing the
        // job ended it.
        using var process = job.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });

        job.Dispose();

        Assert.True(process.WaitForExit(10000));
    }

    [Fact]
    public void AProcessNamedLikeABuiltInRuleIsDetectedUnlessTheScanIsOff()
    {
        // Held for the whole test, so scans in other test assemblies do not see the renamed
        // process, and this scan sees none of theirs.
        using var scans = ProcessScans.Exclusive();
        var folder = Directory.CreateTempSubdirectory("soldalio-scan-").FullName;
        // A copy of sleep carrying a name that one of the scan's built-in rules matches.
        using var tool = ProcessScans.StartNamed(folder, "tinytask");
        try
        {
            var service = new ProcessScanService(Logger);

            var result = service.Scan(new LauncherSecuritySettings());
            // The same scan with ProcessScanEnabled false reports nothing, although the process is
            // still running.
            var off = service.Scan(new LauncherSecuritySettings { ProcessScanEnabled = false });

            var detection = Assert.Single(result.Detections);
            Assert.Equal(tool.Id, detection.ProcessId);
            Assert.Equal("TinyTask", detection.DisplayName);
            Assert.Contains("matchedBy=name", ProcessScanService.BuildDetectionText(result));
            Assert.Contains("TinyTask", ProcessScanService.BuildUserMessage(result));
            Assert.True(off.IsClean);
        }
        finally
        {
            tool.Kill();
            tool.WaitForExit();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task AManifestWhoseSignatureFailsIsRefusedAfterReportedRetries()
    {
        var envelope = Envelopes.Unverifiable("{\"latestVersion\":2}");
        // The first two answers have empty bodies and the third is an envelope that cannot verify.
        // The recorded waits of 300 ms and then 600 ms show the delay doubling between the three
        // attempts.
        var handler = new AnswerHandler(call => AnswerHandler.Json(HttpStatusCode.OK, call < 3 ? "" : envelope));
        var waits = new Recorder<TimeSpan>();
        var service = new ManifestService(handler.Client()) { Waiting = waits };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.FetchManifestAsync(CancellationToken.None));

        Assert.Equal("La firma del manifiesto no es valida.", error.Message);
        // The first request goes to the fixed manifest address.
        Assert.Equal("https://game-launcher.example/api/launcher/manifest.php", handler.Requests[0].RequestUri!.ToString());
        Assert.Equal([TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(600)], waits.Values);
    }

    [Fact]
    public async Task AReportThatTheServerRefusesIsLoggedNotThrown()
    {
        // Every send throws, yet SendAsync must complete and only write the failure to the log.
        var handler = new AnswerHandler(_ => throw new HttpRequestException("server down"));

        await new ReportService(handler.Client(), Logger).SendAsync(new LauncherReport { Event = "launch_failure" }, CancellationToken.None);

        Assert.Equal("https://game-launcher.example/api/launcher/report.php", handler.Requests[0].RequestUri!.ToString());
        Assert.Contains("Launcher report launch_failure could not be sent: Reporte: no se pudo conectar con el servidor.", Logger.Text);
    }
}
