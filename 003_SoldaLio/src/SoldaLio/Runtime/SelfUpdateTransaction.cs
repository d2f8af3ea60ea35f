/*
 * Runs a journaled, reversible replacement of the installation's target executable inside .patch.
 * ApplyAsync stages verified copies of the new and current files plus the signed envelope in a
 * uniquely named preparation folder, journals them, and renames the folder to the fixed active
 * path. It then swaps the file in, advances the journal and, after an optional restart callback,
 * commits and discards the workspace; any earlier failure runs RecoverAsync, which restores
 * old.bin unless the journal already holds a final state. Lock files serialize the work, and the
 * static startup methods let a newly started process either commit a pending journal itself or,
 * when an updater holds the owner lock, report readiness through ready.json for HasReady.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using SoldaLio.Launcher.Services;

namespace SoldaLio.Runtime;

/// <summary>
/// Reversible replacement transaction for the currently running Play.exe.
/// The updater remains idle while the new
/// process is started, so Windows cannot overwrite files the new runtime is
/// loading. Startup confirmation and recovery are separate operations.
/// </summary>
public sealed class SelfUpdateTransaction(
    string root,
    Action<string>? log = null,
    Func<string, UpdateIdentity>? verifier = null)
    {
    /// <summary>
    /// Environment variable that carries the journal nonce from the updater to the process it
    /// starts.
    /// </summary>
    public const string NonceEnvironment = "SOLDALIO_SELF_UPDATE_NONCE";
    /// <summary>
    /// Per-process startup state shared by EnterLauncherStartup, ConfirmLauncherStartup and
    /// StartupLease, set only when a pending journal was accepted at startup.
    /// </summary>
    private static SelfUpdateTransaction? _startup;
    private static IDisposable? _startupLease;
    private static SelfUpdateRecord? _startupRecord;
    /// <summary>
    /// Nonzero only when startup found the owner lock held and approved the waiting updater; that
    /// selects the ready-file path in ConfirmLauncherStartup and identifies the updater for
    /// IsApprovedUpdater.
    /// </summary>
    private static int _approvedOwner;
    private static long _approvedOwnerStarted;
    /// <summary>
    /// Normalized the same way as the updater's root, so the journal's Root and the path
    /// comparisons match.
    /// </summary>
    private readonly string _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    private readonly Action<string> _log = log ?? (_ => { });
    /// <summary>
    /// The verifier can be replaced, but ApplyAsync and ReadRecord still run ValidateIdentity on
    /// its result.
    /// </summary>
    private readonly Func<string, UpdateIdentity> _verify = verifier ?? VerifyEnvelope;
    private string Patch => Path.Combine(_root, ".patch");
    private string Active => Path.Combine(Patch, "self-update-v1");
    public string Target => Path.Combine(_root, "Play.exe");
    /// <summary>
    /// A file at the active path also counts as pending.
    /// </summary>
    public bool HasPending => Directory.Exists(Active) || File.Exists(Active);

    /// <summary>
    /// Returns the launcher size and sha256 from the verified payload; for example, a size of 0 or
    /// a 63-character hash is rejected by ValidateIdentity.
    /// </summary>
    public static UpdateIdentity VerifyEnvelope(string envelope)
    {
        using var document = JsonDocument.Parse(ManifestSignature.Verify(envelope));
        var launcher = document.RootElement.GetProperty("launcher");
        var identity = new UpdateIdentity
        {
            Size = launcher.GetProperty("size").GetInt64(),
            Hash = launcher.GetProperty("sha256").GetString() ?? ""
        };
        ValidateIdentity(identity);
        return identity;
    }

    private static void ValidateIdentity(UpdateIdentity identity)
    {
        // Size must be from 1 byte to 512 MiB, and the hash must be 64 hex digits of either case.
        if (identity.Size <= 0 || identity.Size > 512 * 1024 * 1024L ||
            !ValidHash(identity.Hash))
        {
            throw new InvalidOperationException("El manifest no contiene una identidad válida de Play.");
        }
    }

    /// <summary>
    /// Exclusive handle; any other open of the same file gets a sharing violation until it is
    /// disposed.
    /// </summary>
    public IDisposable AcquireOwner() => OpenLock("self-update.lock");

    /// <summary>
    /// Taker of this lock is responsible for also acquiring
    /// <see cref="AcquireOwner"/> and closing all Runtime processes. The
    /// guards close the remaining window while no protected process runs.
    /// </summary>
    public async Task RecoverExclusivelyAsync(CancellationToken cancellationToken)
    {
        // Same order as ApplyAsync. Opening does not wait: a lock held elsewhere makes the
        // FileStream constructor throw.
        using var maintenance = OpenLock("maintenance.lock");
        using var instance = OpenLock("play-instance.lock");
        RequireClosedRuntime();
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
    }

    private IDisposable OpenLock(string name)
    {
        var path = Path.Combine(Patch, name);
        EnsureSafePath(path);
        Directory.CreateDirectory(Patch);
        // OpenOrCreate leaves the file in place after disposal; only the open handle acts as the
        // lock.
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public async Task ApplyAsync(
        string source,
        string envelope,
        Func<SelfUpdateRecord, Task<bool>> restart,
        CancellationToken cancellationToken)
    {
        source = Path.GetFullPath(source);
        // Only the fixed staging file is accepted as the source, whatever the caller passes.
        if (!string.Equals(source, Path.Combine(Patch, "Play.exe.new"), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("La fuente de actualización debe estar en el staging de esta instalación.");
        }

        var identity = _verify(envelope);
        // Checked again because an injected verifier may return any identity.
        ValidateIdentity(identity);
        // A unique name, so a leftover folder never collides; it becomes Active only after it is
        // fully written.
        var preparation = Path.Combine(Patch, "self-update-prepare-" + Guid.NewGuid().ToString("N"));
        SelfUpdateRecord? record = null;
        try
        {
            using (OpenLock("maintenance.lock"))
            using (OpenLock("play-instance.lock"))
            {
                RequireClosedRuntime();
                // Any unfinished earlier transaction is settled first, so at most one journal
                // exists.
                await RecoverAsync(cancellationToken).ConfigureAwait(false);
                // Leftover preparation folders are removed only if their suffix is an N-format
                // GUID, the same rule CleanWorkspace enforces.
                foreach (var stale in Directory.EnumerateDirectories(Patch, "self-update-prepare-*"))
                {
                    var suffix = Path.GetFileName(stale)["self-update-prepare-".Length..];
                    if (Guid.TryParseExact(suffix, "N", out _)) CleanWorkspace(stale);
                }
                EnsureSafePath(preparation);
                Directory.CreateDirectory(preparation);
                var newBackup = Path.Combine(preparation, "new.bin");
                var oldBackup = Path.Combine(preparation, "old.bin");
                // new.bin must match the signed size and hash before anything else is touched.
                await CopyCheckedAsync(source, newBackup, identity.Size, identity.Hash, cancellationToken)
                    .ConfigureAwait(false);
                EnsureSafePath(Target);
                // The current file's identity is measured here, not taken from the manifest, and
                // old.bin is a verified copy of it.
                var oldSize = new FileInfo(Target).Length;
                var oldHash = await HashAsync(Target, cancellationToken).ConfigureAwait(false);
                await CopyCheckedAsync(Target, oldBackup, oldSize, oldHash, cancellationToken).ConfigureAwait(false);
                var root = Path.GetPathRoot(_root)!;
                // Needs room for another copy of the old file plus 16 MiB; for example, a 100 MiB
                // file needs 116 MiB free on the root's drive.
                if (new DriveInfo(root).AvailableFreeSpace < oldSize + 16 * 1024 * 1024L)
                    throw new IOException("Falta espacio para recuperar Play si falla su actualización.");
        // OwnerPid and OwnerStarted identify this process so that startup can check the waiting
        // updater is the one that wrote the journal.
        using var owner = Process.GetCurrentProcess();
        record = new SelfUpdateRecord {
                    Root = _root,
            Nonce = Guid.NewGuid().ToString("N"),
            OwnerPid = owner.Id,
            OwnerStarted = owner.StartTime.ToUniversalTime().Ticks,
            OldSize = oldSize,
            OldHash = oldHash,
            NewSize = identity.Size,
            NewHash = identity.Hash
        };
                // The envelope is stored beside the journal so ReadRecord can verify NewSize and
                // NewHash again later.
                WriteDurable(Path.Combine(preparation, "manifest.json"), Encoding.UTF8.GetBytes(envelope));
                SaveRecord(preparation, record);
                EnsureSafePath(Active);
                // Before this rename nothing is pending; after it, RecoverAsync finds old.bin, the
                // journal and the manifest together.
                Directory.Move(preparation, Active);
                _log("prepared");
                // Checked again after the rename. The target must still equal what was backed up,
                // or the swap is abandoned and the catch below runs recovery.
                RequireClosedRuntime();
                if (!await MatchesAsync(Target, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false))
                    throw new IOException("Play cambió durante la preparación; se conserva su respaldo.");
                // applying is journaled before the move, so an interruption mid-move leaves an
                // unfinished state that RecoverAsync restores from old.bin.
                record.State = "applying";
                SaveRecord(Active, record);
                // new.bin is moved, not copied, so recovery depends only on old.bin.
                File.Move(Path.Combine(Active, "new.bin"), Target, overwrite: true);
                _log("replaced");
                if (!await MatchesAsync(Target, record.NewSize, record.NewHash, cancellationToken).ConfigureAwait(false))
                    throw new IOException("El reemplazo de Play no coincide con la descarga firmada.");
                record.State = "installed";
                SaveRecord(Active, record);
                _log("installed");
            }
            // With no callback the journal stays installed and pending; a later startup of the new
            // file, or a recovery run, settles it.
            if (restart is null)
            {
                _log("awaiting-manual-start");
                return;
            }
            // Runs after the maintenance and play-instance locks are released; false throws and
            // leads to recovery.
            if (!await restart(record).ConfigureAwait(false))
                throw new IOException("El nuevo Play no confirmó su apertura; se recuperará el anterior.");
            // Checked again because the file was unlocked during the restart.
            if (!await MatchesAsync(Target, record.NewSize, record.NewHash, cancellationToken).ConfigureAwait(false))
                throw new IOException("Play cambió antes de confirmar el reinicio.");
            record.State = "committed";
            SaveRecord(Active, record);
            _log("confirmed");
            // Discard renames the active folder away first, so HasPending turns false even if
            // deleting the files fails.
            Discard();
            // The staged source is deleted only if it still matches the new identity.
            CleanupSource(source, record);
        }
        catch
        {
            // A committed journal is never rolled back. Otherwise, if the active folder exists,
            // recovery runs under fresh locks with no cancellation; an exception from recovery
            // replaces the original one.
            if (HasPending && record?.State != "committed")
            {
                using (OpenLock("maintenance.lock"))
                using (OpenLock("play-instance.lock"))
                {
                    RequireClosedRuntime();
                    await RecoverAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
            throw;
        }
        finally
        {
            // Present only when the failure came before the rename; cleanup errors are ignored so
            // the rethrown exception stands.
            if (Directory.Exists(preparation))
            {
                try { CleanWorkspace(preparation); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Caller must hold maintenance.lock and play-instance.lock.</summary>
    public async Task RecoverAsync(CancellationToken cancellationToken)
    {
        if (!HasPending)
        {
            return;
        }
        var record = ReadRecord();
        // A final state must still match its outcome (new file for committed, old for rolledBack),
        // or an exception is thrown and the workspace kept; on a match it falls through to
        // Discard.
        if (record.State is "committed" or "rolledBack")
        {
            var expectedSize = record.State == "committed" ? record.NewSize : record.OldSize;
            var expectedHash = record.State == "committed" ? record.NewHash : record.OldHash;
            if (!await MatchesAsync(Target, expectedSize, expectedHash, cancellationToken).ConfigureAwait(false))
                throw new IOException("Play cambió después de confirmar la operación. Se conserva el respaldo para soporte.");
        }
        // prepared, applying and installed all roll back; even installed counts as unfinished
        // because the new file was never confirmed.
        if (record.State is not ("committed" or "rolledBack"))
        {
            RequireClosedRuntime();
            var backup = Path.Combine(Active, "old.bin");
            // The backup must be intact before the target is touched.
            if (!await MatchesAsync(backup, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false))
                throw new IOException("El respaldo de Play no es válido. Se conserva para soporte; no borres .patch.");
            var targetExists = File.Exists(Target);
            // A target that is neither old nor new is left alone; a missing target is restored.
            if (targetExists &&
                !await MatchesAsync(Target, record.NewSize, record.NewHash, cancellationToken).ConfigureAwait(false) &&
                !await MatchesAsync(Target, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false))
                throw new IOException("Otro programa modificó Play. Se conserva el respaldo sin sobrescribir ese archivo.");
            // When needed, the target is restored from a verified copy in restore.bin, so old.bin
            // stays in place for another attempt.
            if (!await MatchesAsync(Target, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false))
            {
                var temporary = Path.Combine(Active, "restore.bin");
                EnsureSafePath(temporary);
                if (File.Exists(temporary)) File.Delete(temporary);
                await CopyCheckedAsync(backup, temporary, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false);
                EnsureSafePath(Target); File.Move(temporary, Target, overwrite: true);
            }
            // rolledBack is journaled before Discard, so an interruption after this point leaves a
            // final state that the next run only checks.
            record.State = "rolledBack";
            SaveRecord(Active, record);
            _log("rolled-back");
        }
        Discard();
    }

    /// <summary>
    /// Loads the journal and cross-checks it: bounded size, Format 1, the same root, a positive
    /// owner pid and start time, an N-format nonce, a valid old identity and a known state. NewSize
    /// and NewHash must equal the identity verified again from the stored manifest, so editing the
    /// journal alone cannot change what counts as the new file.
    /// </summary>
    public SelfUpdateRecord ReadRecord()
    {
        var path = Path.Combine(Active, "journal.json");
        EnsureSafePath(path);
        if (new FileInfo(path).Length > 16 * 1024)
            throw new InvalidOperationException("Registro de actualización excesivo.");
        // Default serializer options, the same as in SaveRecord, so property names round-trip
        // exactly.
        var value = JsonSerializer.Deserialize<SelfUpdateRecord>(File.ReadAllBytes(path))
            ?? throw new InvalidOperationException("Registro de Play incompleto.");
        if (value.Format != 1 || !string.Equals(value.Root, _root, StringComparison.OrdinalIgnoreCase) ||
            value.OwnerPid <= 0 || value.OwnerStarted <= 0 || !Guid.TryParseExact(value.Nonce, "N", out _) ||
            value.OldSize <= 0 || !ValidHash(value.OldHash) ||
            value.State is not ("prepared" or "applying" or "installed" or "committed" or "rolledBack"))
            throw new InvalidOperationException("Registro de Play inválido. Se conservaron sus respaldos.");
        var envelopePath = Path.Combine(Active, "manifest.json");
        EnsureSafePath(envelopePath);
        if (new FileInfo(envelopePath).Length > 2 * 1024 * 1024)
            throw new InvalidOperationException("Manifest de actualización excesivo.");
        var identity = _verify(File.ReadAllText(envelopePath));
        ValidateIdentity(identity);
        if (value.NewSize != identity.Size ||
            !string.Equals(value.NewHash, identity.Hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("El registro de Play no coincide con el manifest firmado.");
        EnsureSafePath(Target);
        return value;
    }

    /// <summary>
    /// Called when a process starts. Without a pending journal it returns the owner lock, or throws
    /// if another process holds it. With one, this process must be the target and the target must
    /// match the new identity. A start that found the lock held must also carry the nonce and a
    /// matching owner.
    /// </summary>
    public static IDisposable EnterLauncherStartup(string root)
    {
        var transaction = new SelfUpdateTransaction(root);
        IDisposable? owner = null;
        bool waited = false;
        try { owner = transaction.AcquireOwner(); }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33) { waited = true; }
        try
        {
            if (!transaction.HasPending)
            {
                if (waited) throw new InvalidOperationException("Play se está actualizando. Esperá a que termine.");
                // owner is non-null here because waited is false.
                return owner!;
            }
            var record = transaction.ReadRecord();
            // While the updater holds the lock, only the child it started may go on: it must carry
            // the journal nonce in the environment, and the owner pid, start time and TalveRix.exe
            // path must all match.
            if (waited)
            {
                if (Environment.GetEnvironmentVariable(NonceEnvironment) != record.Nonce ||
                    !OwnerMatches(transaction, record))
                    throw new InvalidOperationException("Play se está actualizando. Esperá al reinicio automático.");
            }
            // Runs synchronously; a wrong executable path or wrong file content leaves the journal
            // in place and tells the user to run recovery.
            if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), transaction.Target, StringComparison.OrdinalIgnoreCase) ||
                !MatchesAsync(transaction.Target, record.NewSize, record.NewHash, default).GetAwaiter().GetResult())
                throw new InvalidOperationException(
                    "Quedó una actualización de Play pendiente. Ejecutá TalveRix.exe --recover para recuperar el respaldo.");
            _startup = transaction;
            _startupRecord = record;
            _startupLease = owner;
            // The approval fields are set only when an updater is waiting, which switches
            // ConfirmLauncherStartup to the ready-file path.
            if (waited) { _approvedOwner = record.OwnerPid; _approvedOwnerStarted = record.OwnerStarted; }
            return new StartupLease();
        }
        catch { owner?.Dispose(); throw; }
    }

    /// <summary>
    /// No-op unless startup accepted a pending journal; the clearing below makes later calls return
    /// at once.
    /// </summary>
    public static void ConfirmLauncherStartup()
    {
        if (_startup is null || _startupRecord is null) return;
        // The spawning updater remains idle; closing its lock and workspace
        // from the new runtime can race it. It finalizes after process exit.
        if (_approvedOwner != 0)
        {
            // Written durably as ready.tmp, then renamed to ready.json, so HasReady does not see a
            // partial write; it ties the nonce, this pid and the new hash together.
            var ready = Path.Combine(_startup.Active, "ready.tmp");
            WriteDurable(ready, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
            {
                ["nonce"]=_startupRecord.Nonce,
                ["pid"]=Environment.ProcessId.ToString(),
                ["hash"]=_startupRecord.NewHash
            }));
            var destination = Path.Combine(_startup.Active, "ready.json");
            EnsureSafePath(destination);
            File.Move(ready, destination, overwrite: true);
        }
        else
        {
            // With no updater waiting, this process commits the journal itself, discards the
            // workspace, removes the staged source and releases the owner lock.
            _startupRecord.State = "committed";
            SaveRecord(_startup.Active, _startupRecord);
            _startup.Discard();
            _startup.CleanupSource(Path.Combine(_startup.Patch, "Play.exe.new"), _startupRecord);
            _startupLease?.Dispose();
            _startupLease = null;
        }
        _startup = null;
    }

    /// <summary>
    /// Polled by the updater. A mismatch, malformed JSON or a file still locked by its writer
    /// returns false so polling goes on, but a file over 4096 bytes throws.
    /// </summary>
    public bool HasReady(SelfUpdateRecord record, int childPid)
    {
        var path = Path.Combine(Active, "ready.json");
        EnsureSafePath(path);
        if (!File.Exists(path)) return false;
        if (new FileInfo(path).Length > 4096)
            throw new IOException("Confirmación de Play excesiva.");
        try
        {
            var value = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path));
            return value?.GetValueOrDefault("nonce") == record.Nonce &&
                   value.GetValueOrDefault("pid") == childPid.ToString() &&
                   string.Equals(value.GetValueOrDefault("hash"), record.NewHash, StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException) { return false; }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33) { return false; }
    }

    /// <summary>
    /// Compares pid and UTC start ticks with values set only in a waiting startup; both are 0
    /// before approval.
    /// </summary>
    public static bool IsApprovedUpdater(Process process) =>
        process.Id == _approvedOwner &&
        process.StartTime.ToUniversalTime().Ticks == _approvedOwnerStarted;

    /// <summary>
    /// The owner must still be running, have the recorded start time and run the fixed executable
    /// in the root; an unknown pid returns false.
    /// </summary>
    private static bool OwnerMatches(SelfUpdateTransaction transaction, SelfUpdateRecord record)
    {
        try
        {
            using var owner = Process.GetProcessById(record.OwnerPid);
            return !owner.HasExited &&
                   owner.StartTime.ToUniversalTime().Ticks == record.OwnerStarted &&
                   string.Equals(owner.MainModule?.FileName,
                       Path.Combine(transaction._root, "TalveRix.exe"),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Close every verified Runtime executable before replacing Play.exe. A
    /// file lock is insufficient on Linux, where an already-open executable can
    /// continue running after its path has been replaced.
    /// </summary>
    public void RequireClosedRuntime()
    {
        // Each listed process name is checked; this process is skipped and exited ones are
        // ignored, while InvalidOperationException from the checks is ignored too.
        foreach (var name in new[] { "Play", "SoldaLioGame", "Conquer", "conquerloader", "SoldaLioLoader", "SoldaLioWatchdog", "TalveRix" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    if (process.Id == Environment.ProcessId) continue;
                    try
                    {
                        if (process.HasExited) continue;
                        var file = process.MainModule?.FileName;
                        // A process whose module path is empty blocks the update, just like one
                        // that runs from this root.
                        if (string.IsNullOrWhiteSpace(file) ||
                            string.Equals(Path.GetDirectoryName(file), _root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Cerrá los juegos y otros Play de esta instalación antes de actualizarla.");
                    }
                    catch (InvalidOperationException) { }
                }
            }
        }
    }

    /// <summary>
    /// Best effort: IO and access errors are only logged as cleanup-pending. Also removes a fixed
    /// leftover backup name in the root.
    /// </summary>
    private void CleanupSource(string source, SelfUpdateRecord record)
    {
        try
        {
            if (MatchesAsync(source, record.NewSize, record.NewHash, default).GetAwaiter().GetResult())
                File.Delete(source);
            var stale = Path.Combine(_root, "Play.backup-before-self-update.exe");
            EnsureSafePath(stale);
            if (File.Exists(stale)) File.Delete(stale);
        }
        catch (IOException) { _log("cleanup-pending"); }
        catch (UnauthorizedAccessException) { _log("cleanup-pending"); }
    }

    /// <summary>
    /// Moves the active folder to a fresh preparation name and deletes it; if deletion fails, the
    /// next ApplyAsync sweep can remove the parked folder.
    /// </summary>
    private void Discard()
    {
        var parked = Path.Combine(Patch, "self-update-prepare-" + Guid.NewGuid().ToString("N"));
        EnsureSafePath(Active);
        EnsureSafePath(parked);
        Directory.Move(Active, parked);
        try { CleanWorkspace(parked); }
        catch (IOException) { _log("cleanup-pending"); }
        catch (UnauthorizedAccessException) { _log("cleanup-pending"); }
    }

    private void CleanWorkspace(string path)
    {
        // Refuses any path that is not a direct child of .patch named with the preparation prefix
        // and an N-format GUID.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Patch, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(path).StartsWith("self-update-prepare-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(Path.GetFileName(path)["self-update-prepare-".Length..], "N", out _))
            throw new IOException("Limpieza fuera del staging de Play.");
        EnsureSafePath(path);
        // Every entry is checked before any deletion, and a subfolder aborts the whole clean, so
        // only flat folders of files are removed.
        var entries = Directory.GetFileSystemEntries(path);
        foreach (var entry in entries)
        {
            EnsureSafePath(entry);
            if (Directory.Exists(entry)) throw new IOException("Carpeta inesperada en staging de Play.");
        }
        foreach (var entry in entries) File.Delete(entry);
        Directory.Delete(path);
    }

    public static void EnsureSafePath(string path)
    {
        // Check the full ancestor chain.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)!)
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("La actualización no admite carpetas o archivos redirigidos.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Exactly 64 hex characters of either case; null fails.
    /// </summary>
    private static bool ValidHash(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        EnsureSafePath(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Uppercase hex, so callers compare hashes case-insensitively.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    private static async Task<bool> MatchesAsync(string path, long size, string hash, CancellationToken cancellationToken)
    {
        EnsureSafePath(path);
        // A missing file or wrong length returns false before any hashing.
        return File.Exists(path) && new FileInfo(path).Length == size &&
               string.Equals(await HashAsync(path, cancellationToken).ConfigureAwait(false), hash, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task CopyCheckedAsync(
        string source,
        string destination,
        long size,
        string hash,
        CancellationToken cancellationToken)
    {
        EnsureSafePath(source);
        EnsureSafePath(destination);
        // The source is size-checked and hashed through the same open handle that is then copied;
        // CreateNew makes an existing destination throw.
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            if (input.Length != size ||
                !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false)),
                              hash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("El archivo preparado no coincide con su identidad verificada.");
            // Rewind because hashing read the stream to its end.
            input.Position = 0;
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            output.Flush(flushToDisk: true);
        }
        // The copy is read back and verified after being flushed to disk.
        if (!await MatchesAsync(destination, size, hash, cancellationToken).ConfigureAwait(false))
            throw new IOException("Falló la comprobación de una copia de Play.");
    }

    /// <summary>
    /// Write-through temp file, then a rename over journal.json, so readers find a complete journal
    /// rather than a partial write.
    /// </summary>
    private static void SaveRecord(string root, SelfUpdateRecord record)
    {
        var temporary = Path.Combine(root, "journal.tmp");
        WriteDurable(temporary, JsonSerializer.SerializeToUtf8Bytes(record));
        var destination = Path.Combine(root, "journal.json");
        EnsureSafePath(destination);
        File.Move(temporary, destination, overwrite: true);
    }

    private static void WriteDurable(string path, byte[] data)
    {
        EnsureSafePath(path);
        // FileMode.Create truncates any existing file; WriteThrough plus flushToDisk push the
        // bytes to storage before returning.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        file.Write(data);
        file.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Returned instead of the owner handle, so disposal goes through the shared static field that
    /// ConfirmLauncherStartup may already have cleared.
    /// </summary>
    private sealed class StartupLease : IDisposable
    {
        public void Dispose()
        {
            _startupLease?.Dispose();
            _startupLease = null;
        }
    }
}
/// <summary>Legacy manifest fetch retained for old signed updaters.</summary>
public static class LegacyManifestDownload
{
    /// <summary>
    /// Fetches with up to three GET attempts and a 1 MiB limit, verifies the signature, and returns
    /// the raw envelope, which is the form ApplyAsync and the journal take.
    /// </summary>
    public static async Task<string> FetchAsync(HttpClient http, Action<string>? log, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var manifestResponse = await ApiJsonClient.SendAsync(http, () =>
                new HttpRequestMessage(HttpMethod.Get,
                    "https://launcher.example/api/launcher/manifest.php"), "Manifest de actualización",
                limit: 1048576, cancellation, retryGet: true, waiting: new RetryNotice(log))
            .ConfigureAwait(false);
        var body = manifestResponse.Text;
        ManifestSignature.Verify(body);
        log?.Invoke("Legacy handoff: fetched and verified signed public manifest.");
        return body;
    }

    private sealed class RetryNotice(Action<string>? log) : IProgress<TimeSpan>
    {
        /// <summary>
        /// Rounds up to whole seconds and never below zero: 1.2 s logs 2 seconds.
        /// </summary>
        public void Report(TimeSpan delay) =>
            log?.Invoke($"Legacy manifest: retry in {Math.Max(0, Math.Ceiling(delay.TotalSeconds))} seconds.");
    }
}
