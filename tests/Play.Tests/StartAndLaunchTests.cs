/*
 * Tests what happens at start: an interrupted patch is recovered, a journal written for another
 * install root is refused, and the instance and updater locks are held. Also tests that a launch
 * is refused without a verified manifest, the startup observer's timing, and when a self-update
 * stops. LeaveApplyingPatch writes a transaction folder by hand, giving recovery a journal, a
 * saved original and a patched file to work with.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using AssetDescriptors;
using SoldaLio.Launcher.Models;
using SoldaLio.Launcher.Services;
using SoldaLio.Runtime;

namespace Play.Tests;

public sealed class StartAndLaunchTests : GameRoot
{
    /// <summary>
    /// The transaction folder inside the patch directory that PatchTransaction looks for.
    /// </summary>
    private string Transaction => Path.Combine(Paths.PatchDirectory, "transaction-v1");

    /// <summary>
    /// Leaves the state of an install that stopped after replacing a.dat: the original bytes are
    /// saved as old/000000.bin, the patched bytes are in place, and the journal is in the applying
    /// state. The sizes match the texts: "original" is 8 bytes and "patched" is 7.
    /// </summary>
    private void LeaveApplyingPatch(string root)
    {
        Directory.CreateDirectory(Path.Combine(Transaction, "old"));
        File.WriteAllText(Path.Combine(Transaction, "old", "000000.bin"), "original");
        Write("data/a.dat", "patched");
        var journal = new PatchJournal
        {
            Root = root,
            State = "applying",
            Entries = { new PatchJournalEntry { Path = "data/a.dat", OriginalExists = true, OriginalSize = 8, OriginalHash = Sha("original"), NewSize = 7, NewHash = Sha("patched") } }
        };
        // Written with default JsonSerializer options, so property names follow the class as
        // declared.
        File.WriteAllBytes(Path.Combine(Transaction, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(journal));
    }

    [Fact]
    public async Task StartRecoveryRollsAnInterruptedPatchBackAndClearsItsFolder()
    {
        LeaveApplyingPatch(Paths.GameRoot);
        var transaction = new PatchTransaction(Paths, Logger);

        // Recovery puts the saved original back and removes the transaction folder.
        await transaction.RecoverAsync(CancellationToken.None);

        Assert.Equal("original", File.ReadAllText(Game("data/a.dat")));
        Assert.False(transaction.HasPending);
        Assert.Empty(Directory.EnumerateDirectories(Paths.PatchDirectory));
    }

    [Fact]
    public async Task AJournalForAnotherRootIsRefusedAndKept()
    {
        LeaveApplyingPatch(Path.Combine(Path.GetTempPath(), "another-installation"));
        var transaction = new PatchTransaction(Paths, Logger);

        // The journal's root differs from this game root, so recovery throws and touches nothing:
        // the journal stays pending and the patched bytes remain.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transaction.RecoverAsync(CancellationToken.None));

        Assert.True(transaction.HasPending);
        Assert.Equal("patched", File.ReadAllText(Game("data/a.dat")));
    }

    [Fact]
    public void StartHoldsOneInstanceAndTheUpdateOwnerLock()
    {
        // Both disposables are released when the block ends, which is why the owner lock can be
        // taken on the last line.
        using (SelfUpdateTransaction.EnterLauncherStartup(Paths.GameRoot))
        using (new InstallationMaintenance(Paths).AcquireLauncherInstance())
        {
            // With nothing pending, the start keeps the updater's owner lock until it is released.
            Assert.Throws<IOException>(() => new SelfUpdateTransaction(Paths.GameRoot).AcquireOwner());
            // A second launcher instance on the same installation is refused with the message
            // checked next.
            var second = Assert.Throws<InvalidOperationException>(() => new InstallationMaintenance(Paths).AcquireLauncherInstance());
            Assert.Equal("Play ya está abierto en esta instalación.", second.Message);
        }
        new SelfUpdateTransaction(Paths.GameRoot).AcquireOwner().Dispose();
    }

    [Fact]
    public void LaunchRefusesAnUnverifiedManifestBeforeAnyProcessStarts()
    {
        // The loader file exists but holds text, so it could not run as a process. The asserts
        // show the launch is refused before that matters.
        Write("conquerloader.exe", "not a program");
        var launch = new LaunchService(Paths, Logger);

        // A manifest without an envelope and one whose envelope fails verification give different
        // messages, and neither writes to the log.
        var missing = Assert.Throws<InvalidOperationException>(() => launch.Launch(new LauncherManifest(), "session"));
        var unsigned = Assert.Throws<InvalidOperationException>(() =>
            launch.Launch(new LauncherManifest { VerifiedEnvelopeJson = Envelopes.Unverifiable("{}") }, "session"));

        Assert.Equal("No se puede iniciar sin el manifiesto firmado verificado.", missing.Message);
        Assert.Equal("La firma del manifiesto no es valida.", unsigned.Message);
        Assert.Empty(Logger.Text);
    }

    [Fact]
    public void StartupObserverWaitsForAClientToStayUpForTheWholeDuration()
    {
        // The first argument is the timeout of 10 s and the second is how long a client must stay
        // up, 4 s.
        var observer = new StartupObserver(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(4));
        var client = new ClientSnapshot(10, 1);
        ClientStartupState At(double seconds, params ClientSnapshot[] live) => observer.Evaluate(TimeSpan.FromSeconds(seconds), live);

        Assert.Equal(ClientStartupState.Waiting, At(1, client));
        // The client leaves and comes back: its time starts over at 3 s.
        Assert.Equal(ClientStartupState.Waiting, At(2));
        // The client reappears at 3 s, so it becomes stable at 3 + 4 = 7 s, and 6.9 s is still
        // waiting.
        Assert.Equal(ClientStartupState.Waiting, At(3, client));
        Assert.Equal(ClientStartupState.Waiting, At(6.9, client));
        Assert.Equal(ClientStartupState.Stable, At(7, client));
        // Evaluating at 6 s after 7 s throws, so times passed in must not go backwards.
        Assert.Throws<ArgumentOutOfRangeException>(() => At(6, client));
    }

    [Fact]
    public void StartupObserverTimesOutWhenNoClientAppears()
    {
        var observer = new StartupObserver(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(4));

        Assert.Equal(ClientStartupState.Waiting, observer.Evaluate(TimeSpan.FromSeconds(10), []));
        // At exactly 10 s with no client the state is still waiting; only past 10 s does it time
        // out.
        Assert.Equal(ClientStartupState.TimedOut, observer.Evaluate(TimeSpan.FromSeconds(10.1), []));
    }

    [Fact]
    public async Task SelfUpdateStopsWithoutInfoOrWhenPlayIsCurrentAndReachesTheSignatureOtherwise()
    {
        // Every request would get 404, and Calls being 0 at the end shows nothing was downloaded.
        var handler = new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        var service = new SelfUpdateService(handler.Client(), Paths, Logger);
        var staged = Path.Combine(Paths.PatchDirectory, "Play.exe.new");
        File.WriteAllText(staged, "staged");
        // The hash of the running executable, so a manifest listing it describes the current
        // build.
        var current = await IntegrityService.ComputeSha256Async(Environment.ProcessPath!, CancellationToken.None);
        LauncherManifest Manifest(string hash) => new()
        {
            Launcher = new LauncherUpdateInfo { Url = "https://patch.test/Play.exe", Sha256 = hash, UpdaterUrl = "https://patch.test/u.exe", UpdaterSha256 = hash },
            VerifiedEnvelopeJson = Envelopes.Unverifiable("{}")
        };

        // Without launcher update info the update stops, and the staged file is kept.
        Assert.False(await service.TryStartUpdateAsync(new LauncherManifest(), CancellationToken.None));
        Assert.True(File.Exists(staged));
        // A matching hash stops the update and removes the staged file.
        Assert.False(await service.TryStartUpdateAsync(Manifest(current), CancellationToken.None));
        Assert.False(File.Exists(staged));
        // A different hash goes on to the signature check, which throws before any request is
        // made.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.TryStartUpdateAsync(Manifest(Sha("newer")), CancellationToken.None));
        Assert.Equal("La firma del manifiesto no es valida.", refused.Message);
        Assert.Equal(0, handler.Calls);
    }
}
