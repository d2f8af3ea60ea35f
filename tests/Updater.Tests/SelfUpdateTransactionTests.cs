/*
 * Drives SelfUpdateTransaction inside a temporary install folder that holds an old Play.exe and a
 * staged .patch/Play.exe.new with different contents. The verifier handed to the constructor
 * counts its calls and always reports the size and SHA-256 of the new bytes, so the staged file
 * matches whatever identity the transaction expects. The tests cover a confirmed restart, a
 * refused restart, a source outside .patch, and recovery from a journal left in the "applying"
 * state, including a Play.exe rewritten by another program. Each test gets its own folder, removed
 * in Dispose.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SoldaLio.Runtime;

namespace Updater.Tests;

/// <summary>
/// Runs the updater's transaction in a temporary install folder. The signed manifest is checked
/// through the verifier that the constructor takes, so these tests start behind that check.
/// </summary>
public sealed class SelfUpdateTransactionTests : IDisposable
{
    /// <summary>
    /// Old and new contents differ, so each test can tell which Play.exe is on disk by comparing
    /// bytes.
    /// </summary>
    private static readonly byte[] OldBytes = "old play bytes"u8.ToArray();
    private static readonly byte[] NewBytes = "new play bytes, signed"u8.ToArray();
    private readonly string _root = Directory.CreateTempSubdirectory("soldalio-updater-").FullName;
    /// <summary>
    /// Counts verifier calls; a refused source must leave it at 0, which shows the refusal comes
    /// before any verification.
    /// </summary>
    private int _verified;

    public SelfUpdateTransactionTests()
    {
        File.WriteAllBytes(Path.Combine(_root, "Play.exe"), OldBytes);
        Directory.CreateDirectory(Path.Combine(_root, ".patch"));
        // The staged file sits under .patch, the only place the transaction accepts as a source.
        File.WriteAllBytes(Source, NewBytes);
    }

    private string Source => Path.Combine(_root, ".patch", "Play.exe.new");
    private string Target => Path.Combine(_root, "Play.exe");
    /// <summary>
    /// The active transaction folder, where LeaveApplyingJournal writes journal.json, the old.bin
    /// backup and a manifest copy.
    /// </summary>
    private string Active => Path.Combine(_root, ".patch", "self-update-v1");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The verifier ignores its argument and returns the new bytes' identity, so verification
    /// always agrees with the staged file.
    /// </summary>
    private SelfUpdateTransaction Create() => new(_root, verifier: _ =>
    {
        _verified++;
        return new UpdateIdentity { Size = NewBytes.Length, Hash = Hash(NewBytes) };
    });

    /// <summary>
    /// Uppercase hex of the SHA-256 digest, the same form stored in the journal's OldHash and
    /// NewHash.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    [Fact]
    public async Task ApplyWithConfirmedRestartInstallsTheNewPlay()
    {
        var transaction = Create();
        string? stateAtRestart = null;

        // The restart callback records the journal state at that moment and returns true to
        // confirm, so a successful apply reaches "installed" before the restart and then removes
        // the staged source.
        await transaction.ApplyAsync(Source, "{}", record => { stateAtRestart = record.State; return Task.FromResult(true); }, CancellationToken.None);

        Assert.Equal(NewBytes, File.ReadAllBytes(Target));
        Assert.Equal("installed", stateAtRestart);
        Assert.False(transaction.HasPending);
        Assert.False(File.Exists(Source));
    }

    [Fact]
    public async Task ApplyWithoutConfirmationPutsTheOldPlayBack()
    {
        var transaction = Create();

        // Returning false refuses the restart, so apply throws IOException, puts the old bytes
        // back and leaves nothing pending.
        await Assert.ThrowsAsync<IOException>(() =>
            transaction.ApplyAsync(Source, "{}", _ => Task.FromResult(false), CancellationToken.None));

        Assert.Equal(OldBytes, File.ReadAllBytes(Target));
        Assert.False(transaction.HasPending);
    }

    [Fact]
    public async Task ApplyRefusesASourceOutsideTheStagingFolder()
    {
        // Same file name as the staged file, but placed directly in the root, outside .patch.
        var outside = Path.Combine(_root, "Play.exe.new");
        File.WriteAllBytes(outside, NewBytes);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Create().ApplyAsync(outside, "{}", _ => Task.FromResult(true), CancellationToken.None));

        // Neither the verifier, nor Play.exe, nor the active folder is touched, so the path check
        // runs before anything else.
        Assert.Equal(0, _verified);
        Assert.Equal(OldBytes, File.ReadAllBytes(Target));
        Assert.False(Directory.Exists(Active));
    }

    [Fact]
    public async Task RecoverRollsAnApplyingJournalBackToTheBackup()
    {
        LeaveApplyingJournal();
        // Play.exe already holds the new bytes, as if apply had swapped the file and then stopped;
        // recovery must restore old.bin.
        File.WriteAllBytes(Target, NewBytes);
        var transaction = Create();

        await transaction.RecoverAsync(CancellationToken.None);

        Assert.Equal(OldBytes, File.ReadAllBytes(Target));
        Assert.False(transaction.HasPending);
    }

    [Fact]
    public async Task RecoverKeepsAPlayChangedByAnotherProgram()
    {
        LeaveApplyingJournal();
        var foreign = "written by another program"u8.ToArray();
        // These bytes match neither OldHash nor NewHash, so recovery refuses to overwrite them,
        // throws, and keeps the journal and the old.bin backup pending.
        File.WriteAllBytes(Target, foreign);
        var transaction = Create();

        await Assert.ThrowsAsync<IOException>(() => transaction.RecoverAsync(CancellationToken.None));

        Assert.Equal(foreign, File.ReadAllBytes(Target));
        Assert.True(transaction.HasPending);
        Assert.Equal(OldBytes, File.ReadAllBytes(Path.Combine(Active, "old.bin")));
    }

    private void LeaveApplyingJournal()
    {
        Directory.CreateDirectory(Active);
        File.WriteAllBytes(Path.Combine(Active, "old.bin"), OldBytes);
        File.WriteAllText(Path.Combine(Active, "manifest.json"), "{}");
        // The record gives both the backup and the expected new file by size and hash; recovery
        // compares Play.exe against them to choose between rollback and refusal.
        var record = new SelfUpdateRecord
        {
            State = "applying",
            Root = Path.TrimEndingDirectorySeparator(_root),
            OwnerPid = Environment.ProcessId,
            OwnerStarted = DateTime.UtcNow.Ticks,
            Nonce = Guid.NewGuid().ToString("N"),
            OldSize = OldBytes.Length,
            OldHash = Hash(OldBytes),
            NewSize = NewBytes.Length,
            NewHash = Hash(NewBytes)
        };
        // The record is serialized with default JsonSerializer options, so the property names on
        // disk are the C# names as written.
        File.WriteAllBytes(Path.Combine(Active, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(record));
    }
}
