/*
 * Replaces this installation's Play.exe with a staged build whose size and SHA-256 come from a
 * signed manifest, run as a journaled transaction under .patch/self-update-v1, and restores a
 * verified copy of the old executable when the swap is not confirmed. ApplyAsync takes the
 * maintenance and play-instance file locks and recovers any earlier pending update. It then copies
 * the new and old binaries into a GUID-named prepare folder, writes the manifest and journal, and
 * renames the folder into the active slot before moving the new binary over Play.exe. The journal
 * State moves through prepared, applying and installed to committed or rolledBack, and
 * RecoverAsync reads it to decide whether to verify or restore. On the launcher side,
 * EnterLauncherStartup and ConfirmLauncherStartup share static fields, and the started Play either
 * commits itself or writes ready.json, which the updater checks through HasReady.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaLio.Runtime;

// Transacción de actualización de Play.exe con respaldo verificado y recuperación.
public sealed class SelfUpdateTransaction
{
	/// <summary>
	/// Environment variable through which a started Play receives the journal nonce;
	/// EnterLauncherStartup compares it with the journal only when the owner lock is already held
	/// elsewhere.
	/// </summary>
	public const string NonceEnvironment = "SOLDALIO_SELF_UPDATE_NONCE";
	private readonly string _root;
	private readonly Action<string> _log;
	private readonly Func<string, UpdateIdentity> _verify;
	/// <summary>
	/// Per-process startup state that EnterLauncherStartup sets and ConfirmLauncherStartup
	/// consumes; it is static because the two calls are made without sharing an instance.
	/// </summary>
	private static SelfUpdateTransaction? _startup;
	private static IDisposable? _startupLease;
	private static SelfUpdateRecord? _startupRecord;
	/// <summary>
	/// Updater PID and start ticks approved at startup, read by IsApprovedUpdater; zero means Play
	/// got the owner lock itself, so ConfirmLauncherStartup commits directly instead of writing
	/// ready.json.
	/// </summary>
	private static int _approvedOwner;
	private static long _approvedOwnerStarted;
	private string Patch => Path.Combine(_root, ".patch");
	private string Active => Path.Combine(Patch, "self-update-v1");
	public string Target => Path.Combine(_root, "Play.exe");
	/// <summary>
	/// A plain file at the active path also counts as pending, so a stray entry there blocks new
	/// updates instead of being overwritten.
	/// </summary>
	public bool HasPending => Directory.Exists(Active) || File.Exists(Active);

	public SelfUpdateTransaction(string root, Action<string>? log = null, Func<string, UpdateIdentity>? verifier = null)
	{
		// Full path without a trailing separator, so it compares equal to Path.GetDirectoryName
		// results and to the Root stored in the journal.
		_root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		_log = log ?? (_ => { });
		_verify = verifier ?? VerifyEnvelope;
	}

	/// <summary>
	/// ManifestSignature.Verify yields the JSON payload; GetProperty throws if the launcher object,
	/// size or sha256 is missing.
	/// </summary>
	public static UpdateIdentity VerifyEnvelope(string envelope)
	{
		using var root = JsonDocument.Parse(ManifestSignature.Verify(envelope));
		var launcher = root.RootElement.GetProperty("launcher");
		var identity = new UpdateIdentity
		{
			Size = launcher.GetProperty("size").GetInt64(),
			Hash = launcher.GetProperty("sha256").GetString() ?? ""
		};
		Validate(identity);
		return identity;
	}

	private static void Validate(UpdateIdentity identity)
	{
		// Accepts sizes from 1 byte to 536,870,912 bytes (512 MiB) and a hash of exactly 64 hex
		// digits.
		if (identity.Size <= 0 || identity.Size > 536_870_912 || !IsHash(identity.Hash))
			throw new InvalidOperationException("El manifest no contiene una identidad válida de Play.");
	}

	// Mantiene excluidos lanzamientos simultáneos de Play.
	public IDisposable AcquireOwner() => Lock("self-update.lock");

	/// <summary>
	/// Takes the locks in the same order as ApplyAsync, maintenance first and then play-instance,
	/// and checks that the runtime is closed before recovering.
	/// </summary>
	public async Task RecoverExclusivelyAsync(CancellationToken cancellationToken)
	{
		using var maintenance = Lock("maintenance.lock");
		using var instance = Lock("play-instance.lock");
		RequireClosedRuntime();
		await RecoverAsync(cancellationToken).ConfigureAwait(false);
	}

	private IDisposable Lock(string name)
	{
		var path = Path.Combine(Patch, name);
		EnsureSafePath(path);
		Directory.CreateDirectory(Patch);
		// The open FileStream with FileShare.None is the lock itself: any other open of the same
		// file fails with a sharing violation until this handle is disposed.
		return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
	}

	public async Task ApplyAsync(string source, string envelope, Func<SelfUpdateRecord, Task<bool>>? restart, CancellationToken cancellationToken)
	{
		source = Path.GetFullPath(source);
		// Only .patch/Play.exe.new is accepted (case-insensitive), so CleanupSource and
		// ConfirmLauncherStartup can later find and delete the same file.
		if (!string.Equals(source, Path.Combine(Patch, "Play.exe.new"), StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("La fuente de actualización debe estar en el staging de esta instalación.");

		var identity = _verify(envelope);
		// Validated again because an injected verifier may return any identity.
		Validate(identity);
		var staged = Path.Combine(Patch, "self-update-prepare-" + Guid.NewGuid().ToString("N"));
		SelfUpdateRecord? record = null;
		try
		{
			using (Lock("maintenance.lock"))
			using (Lock("play-instance.lock"))
			{
				RequireClosedRuntime();
				await RecoverAsync(cancellationToken).ConfigureAwait(false);
				// Removes prepare folders left by interrupted runs; the 20-character prefix
				// "self-update-prepare-" is cut off and the rest must be a 32-digit N-format GUID.
				foreach (var old in Directory.EnumerateDirectories(Patch, "self-update-prepare-*"))
				{
					var older = Path.GetFileName(old);
					if (Guid.TryParseExact(older[20..], "N", out _)) CleanupStaged(old);
				}
				EnsureSafePath(staged);
				Directory.CreateDirectory(staged);
				await CopyVerifiedAsync(source, Path.Combine(staged, "new.bin"), identity.Size, identity.Hash, cancellationToken).ConfigureAwait(false);
				EnsureSafePath(Target);
				// The current Play is hashed and copied to old.bin with that identity, giving
				// recovery a backup it can verify before trusting it.
				var oldSize = new FileInfo(Target).Length;
				var oldHash = await HashAsync(Target, cancellationToken).ConfigureAwait(false);
				await CopyVerifiedAsync(Target, Path.Combine(staged, "old.bin"), oldSize, oldHash, cancellationToken).ConfigureAwait(false);
				// El espacio es una precondición obligatoria para recuperar Play sin perder nunca su
				// respaldo. Se comprueba antes de mover ningún archivo.
				if (new DriveInfo(Path.GetPathRoot(_root)!).AvailableFreeSpace < oldSize + 16777216)
					throw new IOException("Falta espacio para recuperar Play si falla su actualización.");

				// PID together with start time identifies the updater, so a later process that
				// reuses the PID does not match.
				using var owner = Process.GetCurrentProcess();
				record = new SelfUpdateRecord
				{
					Root = _root,
					Nonce = Guid.NewGuid().ToString("N"),
					OwnerPid = owner.Id,
					OwnerStarted = owner.StartTime.ToUniversalTime().Ticks,
					OldSize = oldSize,
					OldHash = oldHash,
					NewSize = identity.Size,
					NewHash = identity.Hash
				};
				// The manifest is stored beside the journal so ReadRecord can re-verify NewSize
				// and NewHash on every later read.
				WriteFile(Path.Combine(staged, "manifest.json"), System.Text.Encoding.UTF8.GetBytes(envelope));
				WriteRecord(staged, record);
				EnsureSafePath(Active);
				// The rename publishes a complete folder in one step. A crash before it leaves
				// only a prepare folder that the next sweep deletes, and a crash after it leaves a
				// readable journal for RecoverAsync.
				Directory.Move(staged, Active);
				_log("prepared");
				// Checked again after publishing, since Play may have been started or changed
				// while the copies were made.
				RequireClosedRuntime();
				if (!await HashAsync(Target, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false))
					throw new IOException("Play cambió durante la preparación; se conserva su respaldo.");
				// Applying is journaled before the move, so recovery after a crash accepts Target
				// being either the old build, the new build or missing.
				record.State = "applying";
				WriteRecord(Active, record);
				File.Move(Path.Combine(Active, "new.bin"), Target, true);
				_log("replaced");
				if (!await HashAsync(Target, record.NewSize, record.NewHash, cancellationToken).ConfigureAwait(false))
					throw new IOException("El reemplazo de Play no coincide con la descarga firmada.");
				record.State = "installed";
				WriteRecord(Active, record);
				_log("installed");
			}
			// Without a restart callback the journal stays at installed; a Play started later as
			// Play.exe with the new hash commits it through ConfirmLauncherStartup.
			if (restart is null)
			{
				_log("awaiting-manual-start");
				return;
			}

			// A false result from the callback raises an exception, and the catch block then rolls
			// back to old.bin.
			if (!await restart(record).ConfigureAwait(false))
				throw new IOException("El nuevo Play no confirmó su apertura; se recuperará el anterior.");

			if (!await HashAsync(Target, record.NewSize, record.NewHash, cancellationToken).ConfigureAwait(false))
				throw new IOException("Play cambió antes de confirmar el reinicio.");
			// Committed is journaled before CleanupCommitted moves the folder away, so if that
			// move fails, recovery only verifies the new build.
			record.State = "committed";
			WriteRecord(Active, record);
			_log("confirmed");
			CleanupCommitted();
			CleanupSource(source, record);
		}
		catch
		{
			// Una actualización sin confirmar se revierte al respaldo con las guardias tomadas.
			if (HasPending && record?.State != "committed")
			{
				// The locks are taken again because the using block has already released them, and
				// restart runs outside it. CancellationToken.None lets a cancelled update still
				// roll back.
				using (Lock("maintenance.lock"))
				using (Lock("play-instance.lock"))
				{
					RequireClosedRuntime();
					await RecoverAsync(CancellationToken.None).ConfigureAwait(false);
				}
			}
			throw;
		}
		finally
		{
			// Removes the prepare folder only when it was never renamed into the active slot.
			if (Directory.Exists(staged))
				try { CleanupStaged(staged); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Terminal states are only verified: committed must match the new identity and rolledBack the
	/// old. Every other state is restored to the old build, and every pending state that gets
	/// through ends in CleanupCommitted.
	/// </summary>
	public async Task RecoverAsync(CancellationToken cancellationToken)
	{
		if (!HasPending) return;
		var record = ReadRecord();
		if (record.State is "committed" or "rolledBack")
		{
			var size = record.State == "committed" ? record.NewSize : record.OldSize;
			var hash = record.State == "committed" ? record.NewHash : record.OldHash;
			if (!await HashAsync(Target, size, hash, cancellationToken).ConfigureAwait(false))
				throw new IOException("Play cambió después de confirmar la operación. Se conserva el respaldo para soporte.");
		}
		if (record.State is not "committed" and not "rolledBack")
		{
			RequireClosedRuntime();
			var oldPath = Path.Combine(Active, "old.bin");
			// The backup is verified before Play is touched; a failure leaves everything in place.
			if (!await HashAsync(oldPath, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false))
				throw new IOException("El respaldo de Play no es válido. Se conserva para soporte; no borres .patch.");
			// Es válido haber sacado Play pero no haber llegado a colocar su versión nueva.
			var foreign = File.Exists(Target) &&
				!await HashAsync(Target, record.NewSize, record.NewHash, cancellationToken).ConfigureAwait(false) &&
				!await HashAsync(Target, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false);
			// Foreign means Play exists but matches neither identity; that file is left untouched.
			if (foreign)
				throw new IOException("Otro programa modificó Play. Se conserva el respaldo sin sobrescribir ese archivo.");
			// Target is missing or holds the new build. The copy goes through restore.bin so
			// old.bin stays intact, and restore.bin is deleted first because CopyVerifiedAsync
			// opens its destination with CreateNew.
			if (!await HashAsync(Target, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false))
			{
				var restorePath = Path.Combine(Active, "restore.bin");
				EnsureSafePath(restorePath);
				if (File.Exists(restorePath)) File.Delete(restorePath);
				await CopyVerifiedAsync(oldPath, restorePath, record.OldSize, record.OldHash, cancellationToken).ConfigureAwait(false);
				EnsureSafePath(Target);
				File.Move(restorePath, Target, true);
			}
			// RolledBack is journaled before cleanup, so if cleanup fails, a later recovery only
			// checks that the old build is in place.
			record.State = "rolledBack";
			WriteRecord(Active, record);
			_log("rolled-back");
		}
		CleanupCommitted();
	}

	public SelfUpdateRecord ReadRecord()
	{
		var path = Path.Combine(Active, "journal.json");
		EnsureSafePath(path);
		// Size caps limit how much is read from the journal and, below, from the manifest.
		if (new FileInfo(path).Length > 16_384) throw new InvalidOperationException("Registro de actualización excesivo.");
		var record = JsonSerializer.Deserialize<SelfUpdateRecord>(File.ReadAllBytes(path))
			?? throw new InvalidOperationException("Registro de Play incompleto.");
		// Rejects journals from another root, an unknown format or state, and missing owner, nonce
		// or old identity. The new identity is checked against the manifest below.
		if (record.Format != 1 || !string.Equals(record.Root, _root, StringComparison.OrdinalIgnoreCase) ||
			record.OwnerPid <= 0 || record.OwnerStarted <= 0 || !Guid.TryParseExact(record.Nonce, "N", out _) ||
			record.OldSize <= 0 || !IsHash(record.OldHash) ||
			record.State is not ("prepared" or "applying" or "installed" or "committed" or "rolledBack"))
			throw new InvalidOperationException("Registro de Play inválido. Se conservaron sus respaldos.");
		var manifestPath = Path.Combine(Active, "manifest.json");
		EnsureSafePath(manifestPath);
		if (new FileInfo(manifestPath).Length > 2_097_152) throw new InvalidOperationException("Manifest de actualización excesivo.");
		var identity = _verify(File.ReadAllText(manifestPath));
		Validate(identity);
		if (record.NewSize != identity.Size || !string.Equals(record.NewHash, identity.Hash, StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("El registro de Play no coincide con el manifest firmado.");
		EnsureSafePath(Target);
		return record;
	}


	public void RequireClosedRuntime()
	{
		// A listed process blocks the update when its executable sits directly in this root or its
		// path is unreadable; one that exits during the check raises InvalidOperationException and
		// is skipped.
		var names = new[] { "Play", "SoldaLioGame", "Conquer", "conquerloader", "SoldaLioLoader", "SoldaLioWatchdog", "SoldaLioUpdater" };
		foreach (var name in names)
			foreach (var process in Process.GetProcessesByName(name))
			using (process)
			{
				if (process.Id == Environment.ProcessId) continue;
				try
				{
					// Las otras instalaciones de Play pueden seguir ejecutándose. Solo se exige
					// cerrar los procesos de esta instalación.
					if (process.HasExited) continue;
					var path = process.MainModule?.FileName;
					if (string.IsNullOrWhiteSpace(path) || string.Equals(Path.GetDirectoryName(path), _root, StringComparison.OrdinalIgnoreCase))
						throw new IOException("Cerrá los juegos y otros Play de esta instalación antes de actualizarla.");
				}
				catch (InvalidOperationException) { }
			}
	}

	// Con el lock ocupado solo arranca el Play lanzado por el Updater registrado; la identidad
	// incluye nonce, proceso e inicio para impedir que se aproveche un PID reciclado.
	public static IDisposable EnterLauncherStartup(string root)
	{
		// Busy means opening self-update.lock failed with a sharing or lock violation (low HResult
		// word 32 or 33), so another process owns the update.
		var transaction = new SelfUpdateTransaction(root);
		IDisposable? lease = null;
		var busy = false;
		try
		{
			lease = transaction.AcquireOwner();
		}
		catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33)
		{
			busy = true;
		}

		try
		{
			// Without a pending update, a busy lock is refused; otherwise the caller keeps the
			// owner lease.
			if (!transaction.HasPending)
			{
				if (busy)
					throw new InvalidOperationException("Play se está actualizando. Esperá a que termine.");
				return lease!;
			}
			var record = transaction.ReadRecord();
			// While busy, only a Play whose nonce variable matches the journal may proceed, and
			// only if the recorded updater is still alive with the same start time and runs as
			// root\SoldaLioUpdater.exe.
			if (busy && (Environment.GetEnvironmentVariable(NonceEnvironment) != record.Nonce || !RecordedUpdater(transaction, record)))
				throw new InvalidOperationException("Play se está actualizando. Esperá al reinicio automático.");
			// The pending update is accepted only by this root's Play.exe, and only once that file
			// already holds the new build.
			if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), transaction.Target, StringComparison.OrdinalIgnoreCase) ||
				!HashAsync(transaction.Target, record.NewSize, record.NewHash, CancellationToken.None).GetAwaiter().GetResult())
				throw new InvalidOperationException("Quedó una actualización de Play pendiente. Ejecutá SoldaLioUpdater.exe --recover para recuperar el respaldo.");
			_startup = transaction;
			_startupRecord = record;
			_startupLease = lease;
			if (busy)
			{
				_approvedOwner = record.OwnerPid;
				_approvedOwnerStarted = record.OwnerStarted;
			}
			// StartupLease disposes the static lease, so after ConfirmLauncherStartup has released
			// and cleared it, disposing again does nothing.
			return new StartupLease();
		}
		catch
		{
			lease?.Dispose();
			throw;
		}
	}

	public static void ConfirmLauncherStartup()
	{
		// Does nothing unless EnterLauncherStartup registered a pending update.
		if (_startup is null || _startupRecord is null) return;
		if (_approvedOwner != 0)
		{
			// The approved case writes ready.json through a temporary file and a move, so HasReady
			// never reads half a file.
			var tmp = Path.Combine(_startup.Active, "ready.tmp");
			WriteFile(tmp, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
			{
				["nonce"] = _startupRecord.Nonce,
				["pid"] = Environment.ProcessId.ToString(),
				["hash"] = _startupRecord.NewHash
			}));
			var path = Path.Combine(_startup.Active, "ready.json");
			EnsureSafePath(path);
			File.Move(tmp, path, true);
		}
		else
		{
			// Without an updater waiting, this Play commits itself, cleans up and releases the
			// owner lock.
			_startupRecord.State = "committed";
			WriteRecord(_startup.Active, _startupRecord);
			_startup.CleanupCommitted();
			_startup.CleanupSource(Path.Combine(_startup.Patch, "Play.exe.new"), _startupRecord);
			_startupLease?.Dispose();
			_startupLease = null;
		}
		_startup = null;
	}

	/// <summary>
	/// Returns false while ready.json is absent, unreadable as JSON or locked; the nonce, the child
	/// PID and the new hash must all match.
	/// </summary>
	public bool HasReady(SelfUpdateRecord record, int childPid)
	{
		var path = Path.Combine(Active, "ready.json");
		EnsureSafePath(path);
		if (!File.Exists(path)) return false;
		if (new FileInfo(path).Length > 4096) throw new IOException("Confirmación de Play excesiva.");
		try
		{
			var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path));
			return data?.GetValueOrDefault("nonce") == record.Nonce &&
				data?.GetValueOrDefault("pid") == childPid.ToString() &&
				string.Equals(data?.GetValueOrDefault("hash"), record.NewHash, StringComparison.OrdinalIgnoreCase);
		}
		catch (JsonException) { return false; }
		catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33)
		{
			// Otro proceso conserva el archivo; la confirmación puede reintentarse más tarde.
			return false;
		}
	}

	public static bool IsApprovedUpdater(Process process)
	{
		if (process.Id != _approvedOwner) return false;
		return process.StartTime.ToUniversalTime().Ticks == _approvedOwnerStarted;
	}

	private static bool RecordedUpdater(SelfUpdateTransaction transaction, SelfUpdateRecord record)
	{
		try
		{
			// GetProcessById throws ArgumentException when no process has that PID, which counts
			// as no recorded updater.
			using var owner = Process.GetProcessById(record.OwnerPid);
			return !owner.HasExited &&
				owner.StartTime.ToUniversalTime().Ticks == record.OwnerStarted &&
				string.Equals(owner.MainModule?.FileName, Path.Combine(transaction._root, "SoldaLioUpdater.exe"), StringComparison.OrdinalIgnoreCase);
		}
		catch (ArgumentException) { return false; }
	}

	/// <summary>
	/// Play.exe.new is deleted only if it still holds the installed build. Failures are logged
	/// rather than thrown because the commit has already been written.
	/// </summary>
	private void CleanupSource(string path, SelfUpdateRecord record)
	{
		try
		{
			if (HashAsync(path, record.NewSize, record.NewHash, CancellationToken.None).GetAwaiter().GetResult())
				File.Delete(path);
			var backup = Path.Combine(_root, "Play.backup-before-self-update.exe");
			EnsureSafePath(backup);
			if (File.Exists(backup)) File.Delete(backup);
		}
		catch (IOException) { _log("cleanup-pending"); }
		catch (UnauthorizedAccessException) { _log("cleanup-pending"); }
	}

	/// <summary>
	/// Renaming Active to a fresh prepare name makes HasPending false at once; if deleting that
	/// folder fails, the next ApplyAsync sweep removes it.
	/// </summary>
	private void CleanupCommitted()
	{
		var cleanup = Path.Combine(Patch, "self-update-prepare-" + Guid.NewGuid().ToString("N"));
		EnsureSafePath(Active);
		EnsureSafePath(cleanup);
		Directory.Move(Active, cleanup);
		try { CleanupStaged(cleanup); }
		catch (IOException) { _log("cleanup-pending"); }
		catch (UnauthorizedAccessException) { _log("cleanup-pending"); }
	}
	/// <summary>
	/// Works only on flat folders directly under .patch with a GUID prepare name; every entry is
	/// checked before any is deleted.
	/// </summary>
	private void CleanupStaged(string path)
	{
		if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Patch, StringComparison.OrdinalIgnoreCase) ||
			!Path.GetFileName(path).StartsWith("self-update-prepare-", StringComparison.Ordinal) ||
			!Guid.TryParseExact(Path.GetFileName(path)[20..], "N", out _))
			throw new IOException("Limpieza fuera del staging de Play.");
		EnsureSafePath(path);
		var entries = Directory.GetFileSystemEntries(path);
		foreach (var entry in entries)
		{
			EnsureSafePath(entry);
			if (Directory.Exists(entry)) throw new IOException("Carpeta inesperada en staging de Play.");
		}
		foreach (var entry in entries) File.Delete(entry);
		Directory.Delete(path);
	}

	/// <summary>
	/// Walks from the path up to the volume root and throws if any existing component is a reparse
	/// point such as a symlink or junction; missing components are skipped, so it also works for
	/// files about to be created.
	/// </summary>
	public static void EnsureSafePath(string path)
	{
		for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
		{
			try
			{
				var attrs = File.GetAttributes(current);
				if ((attrs & FileAttributes.ReparsePoint) != 0) throw new IOException("La actualización no admite carpetas o archivos redirigidos.");
			}
			catch (FileNotFoundException) { }
			catch (DirectoryNotFoundException) { }
		}
	}

	/// <summary>
	/// Any hex case is allowed; comparisons elsewhere ignore case because Convert.ToHexString
	/// returns uppercase.
	/// </summary>
	private static bool IsHash(string value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

	private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
	{
		EnsureSafePath(path);
		await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
	}

	private static async Task<bool> HashAsync(string path, long size, string hash, CancellationToken cancellationToken)
	{
		EnsureSafePath(path);
		// Un archivo del tamaño incorrecto no puede coincidir; se evita hashearlo completo.
		return File.Exists(path) && new FileInfo(path).Length == size &&
			string.Equals(await HashAsync(path, cancellationToken).ConfigureAwait(false), hash, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Hashes the source through the same open stream, rewinds and copies it, while FileShare.Read
	/// blocks writers. CreateNew fails if the destination exists, and the copy is flushed to disk
	/// and hashed again.
	/// </summary>
	private static async Task CopyVerifiedAsync(string source, string destination, long size, string hash, CancellationToken cancellationToken)
	{
		EnsureSafePath(source);
		EnsureSafePath(destination);
		await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
		await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
		{
			if (input.Length != size || !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false)), hash, StringComparison.OrdinalIgnoreCase))
				throw new IOException("El archivo preparado no coincide con su identidad verificada.");
			input.Position = 0;
			await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
			output.Flush(true);
		}
		if (!await HashAsync(destination, size, hash, cancellationToken).ConfigureAwait(false))
			throw new IOException("Falló la comprobación de una copia de Play.");
	}

	/// <summary>
	/// A temporary file moved over journal.json means readers see either the whole old record or
	/// the whole new one.
	/// </summary>
	private static void WriteRecord(string activePath, SelfUpdateRecord record)
	{
		var tmp = Path.Combine(activePath, "journal.tmp");
		WriteFile(tmp, JsonSerializer.SerializeToUtf8Bytes(record));
		var final = Path.Combine(activePath, "journal.json");
		EnsureSafePath(final);
		File.Move(tmp, final, true);
	}

	private static void WriteFile(string path, byte[] bytes)
	{
		EnsureSafePath(path);
		// WriteThrough plus Flush(true) puts the bytes on disk before the following move makes
		// them visible.
		using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
		stream.Write(bytes);
		stream.Flush(true);
	}

	// Libera el lease del arranque aprobado.
	private sealed class StartupLease : IDisposable
	{
		public void Dispose() { _startupLease?.Dispose(); _startupLease = null; }
	}
}
