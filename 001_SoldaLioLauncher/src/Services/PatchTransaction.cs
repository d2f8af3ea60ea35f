/*
 * Installs a game patch as a journaled file transaction and undoes one that was interrupted.
 * InstallAsync checks the signed ZIP through PrepareAsync and fetches manifest files that fail on
 * disk into a random prepare folder. It backs up each original into a numbered "old" slot, writes
 * the journal, renames the folder to the single active transaction folder, moves new files over
 * their targets and marks the journal committed. RecoverAsync runs when that folder exists: it
 * reads and checks the journal and, for "prepared" or "applying", restores originals through
 * RollbackAsync. Finished folders are renamed aside and deleted by MarkForCleanup.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

public sealed class PatchTransaction(LauncherPaths paths,LauncherLogger logger)
{
 /// <summary>
 /// MaxEntries bounds both ZIP entries and journal entries. MaxExpandedBytes (16 GiB) caps the sum
 /// of declared uncompressed entry sizes.
 /// </summary>
 private LauncherPaths _paths=paths;private LauncherLogger _logger=logger;private const int MaxEntries=100000;private const long MaxExpandedBytes=16L*1024*1024*1024;
 private readonly InstallationMaintenance _maintenance=new(paths);
 public IProgress<string>? Activity{get;set;}
 /// <summary>
 /// A single fixed folder name, so at most one transaction can exist, and its presence alone
 /// signals pending work.
 /// </summary>
 private string Active=>Path.Combine(_paths.PatchDirectory,"transaction-v1");
 /// <summary>
 /// A plain file with this name also counts as pending; RecoverAsync then finds no journal inside
 /// it and blocks startup.
 /// </summary>
 public bool HasPending=>Directory.Exists(Active)||File.Exists(Active);
 /// <summary>
 /// A "committed" or "rolledBack" journal needs no restoring; its folder is only moved aside and
 /// deleted.
 /// </summary>
 public async Task RecoverAsync(CancellationToken cancellationToken)
 {
  if(!HasPending)return;
  _maintenance.RequireClosedRuntime();EnsureNoReparsePoints(Active);string journalPath=Path.Combine(Active,"journal.json");EnsureNoReparsePoints(journalPath);
  // A missing journal, or one over 64 MiB, stops startup and leaves the folder and its backups in
  // place rather than guessing.
  if(!File.Exists(journalPath)||new FileInfo(journalPath).Length>64L*1024*1024)throw new InvalidOperationException("El registro del parche está incompleto. Se bloqueó el inicio para conservar el respaldo; contactá a soporte.");
  PatchJournal? journal;
  try
  {
   // Only parse and validation errors are rewrapped below; I/O errors from reading pass through
   // unchanged.
   journal=JsonSerializer.Deserialize<PatchJournal>(await File.ReadAllBytesAsync(journalPath,cancellationToken).ConfigureAwait(false))??throw new JsonException();
   ValidateJournal(journal);
  }
  catch(Exception ex) when(ex is JsonException or InvalidOperationException or ArgumentException)
  {
   throw new InvalidOperationException("El registro del parche no es válido. Se conserva el respaldo y no se inicia el juego.",ex);
  }
  if(journal.State is "prepared" or "applying")
  {
   _logger.Warn("Recovering interrupted patch before launcher initialization.");await RollbackAsync(journal).ConfigureAwait(false);
  }
  MoveIntoPlace();
 }

 /// <summary>
 /// Validates the whole ZIP before staging anything, then copies each entry whose bytes differ from
 /// the installed file into the "new" tree and records it in entries. It reports progress from 0 to
 /// 35.
 /// </summary>
 private async Task PrepareAsync(LauncherManifest manifest,string packagePath,string preparation,Dictionary<string,PatchJournalEntry> entries,Dictionary<string,RequiredFile> required,IProgress<double> progress,CancellationToken cancellationToken)
 {
  Activity?.Report("Validando el paquete descargado...");if(manifest.Package is not{} package)throw new InvalidOperationException("Falta el paquete firmado.");EnsureNoReparsePoints(packagePath);using FileStream fs=new(packagePath,FileMode.Open,FileAccess.Read,FileShare.Read);
  // A package Size of 0 skips the length check. The stream is rewound because hashing read it to
  // the end, and the archive below rereads it.
  if(package.Size>0&&fs.Length!=package.Size)throw new InvalidOperationException("El tamaño del ZIP no coincide.");string global=Convert.ToHexString(await SHA256.HashDataAsync(fs,cancellationToken).ConfigureAwait(false));if(!Sha(package.Sha256)||!global.Equals(package.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("El ZIP no coincide con el hash firmado.");fs.Position=0;
  // leaveOpen is true, so fs is disposed by its own using and not by the archive.
  using var zip=new ZipArchive(fs,ZipArchiveMode.Read,true);if(zip.Entries.Count>MaxEntries)throw new InvalidOperationException("El ZIP supera el límite de entradas.");
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var valid=new List<(ZipArchiveEntry E,string Name)>();long total=0;
  // The top 16 bits of ExternalAttributes hold the Unix mode; masking with 0xF000 keeps the file
  // type. Only 0 (no Unix type), 0x8000 (regular) and 0x4000 (directory) pass, and 0x4000 only on
  // a name ending in a slash. Bit 0x400 is the Windows reparse-point attribute. The size check
  // subtracts instead of adding, so it cannot overflow: with total at 16 GiB minus 10, a 20-byte
  // entry is rejected.
  foreach(var e in zip.Entries){cancellationToken.ThrowIfCancellationRequested();bool dir=e.FullName.EndsWith('/')||e.FullName.EndsWith('\\');string raw=dir?e.FullName[..^1]:e.FullName;string rel=ValidateRelative(raw);uint mode=(uint)(e.ExternalAttributes>>>16)&0xF000;if((e.ExternalAttributes&0x400)!=0||!(mode is 0 or 0x8000 or 0x4000)||!dir&&mode==0x4000)throw new InvalidOperationException("El ZIP contiene un enlace o una entrada especial.");if(!names.Add(rel))throw new InvalidOperationException("El ZIP contiene rutas duplicadas o ambiguas.");ResolveGamePath(rel);if(dir){if(e.Length!=0)throw new InvalidOperationException("Directorio ZIP con contenido inesperado.");continue;}if(e.Length<0||e.Length>MaxExpandedBytes-total)throw new InvalidOperationException("El tamaño expandido del ZIP es excesivo.");total+=e.Length;valid.Add((e,rel));}
  // Rejects a name whose parent prefix is also a file: a file "data" next to "data/x.bin".
  // Directory names are checked too, so "data/" conflicts with a file "data".
  ValidateSinglePath(valid.Select(o=>o.Name));var hashSet=valid.Select(o=>o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);foreach(string n in names){int i=n.IndexOf('/');while(i>=0){if(hashSet.Contains(n[..i]))throw new InvalidOperationException("El ZIP confunde una carpeta con un archivo.");i=n.IndexOf('/',i+1);}}
  // The first read hashes the entry and stops if it yields more or fewer bytes than declared. Only
  // names present in the manifest are compared with it. version.dat must hold at most 32 bytes
  // that parse as an integer equal to LatestVersion.
  for(int n=0;n<valid.Count;n++){cancellationToken.ThrowIfCancellationRequested();var file=valid[n];if(n%16==0||n==valid.Count-1)Activity?.Report($"Preparando archivos del parche ({n+1}/{valid.Count})...");string hash;using(Stream source=file.E.Open())using(var inc=IncrementalHash.CreateHash(HashAlgorithmName.SHA256)){byte[] b=new byte[128*1024];long seen=0;int r;while((r=await source.ReadAsync(b,cancellationToken).ConfigureAwait(false))>0){seen+=r;if(seen>file.E.Length)throw new InvalidOperationException("La entrada ZIP supera su tamaño declarado.");inc.AppendData(b,0,r);}if(seen!=file.E.Length)throw new InvalidOperationException("Entrada ZIP truncada.");hash=Convert.ToHexString(inc.GetHashAndReset());}if(required.TryGetValue(file.Name,out var exp)&&(!hash.Equals(exp.Sha256,StringComparison.OrdinalIgnoreCase)||exp.Size>0&&file.E.Length!=exp.Size))throw new InvalidOperationException("El ZIP y el manifest no coinciden para "+file.Name+".");if(file.Name.Equals("version.dat",StringComparison.OrdinalIgnoreCase)&&manifest.LatestVersion>0){if(file.E.Length>32)throw new InvalidOperationException("version.dat no coincide con la versión firmada.");using Stream ver=file.E.Open();using var sr=new StreamReader(ver);if(!int.TryParse((await sr.ReadToEndAsync(cancellationToken).ConfigureAwait(false)).Trim(),out int version)||version!=manifest.LatestVersion)throw new InvalidOperationException("version.dat no coincide con la versión firmada.");}
   // A target already matching the entry gets no journal entry and no backup. Progress is scaled
   // to 35: for 10 files, the fifth reports 5 × 35 / 10 = 17.5.
   string oldPath=ResolveGamePath(file.Name);if(await VerifyAsync(oldPath,file.E.Length,hash,cancellationToken).ConfigureAwait(false)){progress?.Report((n+1)*35.0/valid.Count);continue;}
   string newPath=NewPath(preparation,file.Name);Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
   // The entry is decompressed a second time; the copy on disk is rehashed against the first-pass
   // hash, so what is installed is exactly what was validated.
   using(Stream readCheck=file.E.Open())
   using(var output=new FileStream(newPath,FileMode.CreateNew,FileAccess.Write,FileShare.None))
   {
    byte[] buffer=new byte[128*1024];long written=0;int count;
    while((count=await readCheck.ReadAsync(buffer,cancellationToken).ConfigureAwait(false))>0){written+=count;if(written>file.E.Length)throw new InvalidOperationException("La entrada ZIP supera su tamaño declarado.");await output.WriteAsync(buffer.AsMemory(0,count),cancellationToken).ConfigureAwait(false);}
    if(written!=file.E.Length)throw new InvalidOperationException("Entrada ZIP truncada.");output.Flush(true);
   }
   if(!await VerifyAsync(newPath,file.E.Length,hash,cancellationToken).ConfigureAwait(false))throw new InvalidOperationException("El archivo preparado no coincide con el ZIP validado: "+file.Name+".");
   entries.Add(file.Name,new(){Path=file.Name,NewSize=file.E.Length,NewHash=hash});progress?.Report((n+1)*35.0/valid.Count);
  }
  // hashSet holds files only, so a directory named version.dat does not satisfy this.
  if(manifest.LatestVersion>0&&!hashSet.Contains("version.dat"))throw new InvalidOperationException("El ZIP no incluye su versión final.");
 }

 /// <summary>
 /// Stages what differs from the signed manifest, backs up every original, then swaps the files
 /// in under a journal that RecoverAsync can roll back. version.dat is always written last.
 /// </summary>
 public async Task InstallAsync(LauncherManifest manifest,string? packagePath,Func<RequiredFile,string,CancellationToken,Task> acquireFile,IProgress<double> progress,CancellationToken cancellationToken)
 {
  // Leftover prepare folders from earlier runs are deleted first. Each install stages into a fresh
  // GUID-named folder.
  _maintenance.RequireClosedRuntime();Cleanup();string preparation=Path.Combine(_paths.PatchDirectory,"prepare-v1-"+Guid.NewGuid().ToString("N"));EnsureNoReparsePoints(preparation);Directory.CreateDirectory(preparation);PatchJournal? journal=null;
  try
  {
   // Paths that ValidateRelative refuses, such as Play.exe, are left to the self-update.
   var required=new Dictionary<string,RequiredFile>(StringComparer.OrdinalIgnoreCase);foreach(var f in manifest.RequiredFiles){try{required[ValidateRelative(f.Path)]=f;}catch(InvalidOperationException){}}
   // Manifest keys are normalized by ValidateRelative, so package names and manifest paths compare
   // in the same form. With no package, each failing required file is fetched below.
   var entries=new Dictionary<string,PatchJournalEntry>(StringComparer.OrdinalIgnoreCase);if(packagePath is not null)await PrepareAsync(manifest,packagePath,preparation,entries,required,progress,cancellationToken).ConfigureAwait(false);
   // What the package did not stage and fails its check on disk is fetched one file at a time (35 to 70 percent).
   int done=0;foreach(var(rel,file)in required){cancellationToken.ThrowIfCancellationRequested();if(!entries.ContainsKey(rel)&&!await VerifyAsync(ResolveGamePath(rel),file.Size,file.Sha256,cancellationToken).ConfigureAwait(false)){Activity?.Report("Reparando "+rel+"...");string newPath=NewPath(preparation,rel);Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);await acquireFile(file,newPath,cancellationToken).ConfigureAwait(false);if(!await VerifyAsync(newPath,file.Size,file.Sha256,cancellationToken).ConfigureAwait(false))throw new InvalidOperationException("El archivo descargado no coincide con el manifest: "+rel+".");entries.Add(rel,new(){Path=rel,NewSize=new FileInfo(newPath).Length,NewHash=file.Sha256});}progress?.Report(35+(++done)*35.0/required.Count);}
   // A deletion is journaled only when the file exists and nothing was staged for the same path.
   foreach(string d in manifest.DeletedFiles){string rel=ValidateRelative(d);if(!entries.ContainsKey(rel)&&File.Exists(ResolveGamePath(rel)))entries.Add(rel,new(){Path=rel,Delete=true});}
   // Nothing differs: the empty prepare folder is removed and progress jumps to 100.
   if(entries.Count==0){MarkForCleanup(preparation);progress?.Report(100);return;}
   // OrderBy is stable and puts false first, so version.dat moves to the end; OldPath follows this order.
   var ordered=entries.Values.OrderBy(e=>e.Path.Equals("version.dat",StringComparison.OrdinalIgnoreCase)).ToList();
   // Entry i is backed up to old/00000i.bin. RollbackAsync finds backups by position in the
   // journal's Entries, so the journal must keep this exact order. A folder at a target aborts
   // here, before any file moves.
   for(int i=0;i<ordered.Count;i++){var e=ordered[i];string target=ResolveGamePath(e.Path);if(Directory.Exists(target))throw new IOException("Una carpeta ocupa el lugar de "+e.Path+".");e.OriginalExists=File.Exists(target);if(!e.OriginalExists)continue;string old=OldPath(preparation,i);Directory.CreateDirectory(Path.GetDirectoryName(old)!);e.OriginalSize=new FileInfo(target).Length;e.OriginalHash=await IntegrityService.ComputeSha256Async(target,cancellationToken).ConfigureAwait(false);await CopyAsync(target,old,cancellationToken).ConfigureAwait(false);if(!await VerifyAsync(old,e.OriginalSize,e.OriginalHash,cancellationToken).ConfigureAwait(false))throw new IOException("Falló la copia de respaldo de "+e.Path+".");}
   // The journal is written inside the prepare folder before the rename, so the active folder
   // never appears without its journal and backups. journal is set only after the move, so the
   // catch below rolls back only once the transaction folder exists.
   var prepared=new PatchJournal{Root=_paths.GameRoot,State="prepared",Entries=ordered};Write(preparation,prepared);EnsureNoReparsePoints(Active);Directory.Move(preparation,Active);journal=prepared;
   // "applying" is persisted before the first target changes, so a crash during the moves is
   // rolled back at the next start.
   journal.State="applying";Write(Active,journal);Activity?.Report("Instalando los archivos del parche...");
   // The runtime check runs before every file. Failures carry the entry's path, and progress runs
   // from 70 to 100.
   for(int i=0;i<ordered.Count;i++){cancellationToken.ThrowIfCancellationRequested();_maintenance.RequireClosedRuntime();var e=ordered[i];string target=ResolveGamePath(e.Path);try{if(e.Delete)File.Delete(target);else{Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Move(NewPath(Active,e.Path),target,true);}}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){throw new PatchFileException(e.Path,ex);}progress?.Report(70+(i+1)*30.0/ordered.Count);}
   // If MoveIntoPlace throws here, the state is already "committed", so the catch filter skips
   // rollback. The next RecoverAsync only moves the folder aside.
   journal.State="committed";Write(Active,journal);_logger.Info($"Patch installed: {ordered.Count} file(s) changed.");MoveIntoPlace();
  }
  catch when(journal is{State:not"committed"})
  {
   // Once the folder is the transaction, a failure puts the original bytes back at once; if that fails too, RecoverAsync finds the journal at the next start.
   try{await RollbackAsync(journal!).ConfigureAwait(false);MoveIntoPlace();}catch(Exception rollback){_logger.Error("Patch rollback failed; the transaction is kept for recovery: "+rollback.Message);}
   // The original failure is rethrown whether or not rollback succeeded.
   throw;
  }
  finally{if(journal is null&&Directory.Exists(preparation))try{MarkForCleanup(preparation);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or InvalidOperationException){}}
 }

 /// <summary>
 /// Accepts exactly 64 hex digits in either case; null fails.
 /// </summary>
 private static bool Sha(string? h)=>h is{Length:64}&&h.All(Uri.IsHexDigit);
 /// <summary>
 /// Returns the path with forward slashes and rejects anything that could escape the game root or
 /// name a Windows device.
 /// </summary>
 private static string ValidateRelative(string path)
 {
  if(string.IsNullOrWhiteSpace(path)||Path.IsPathRooted(path))throw new InvalidOperationException("Ruta absoluta o vacía en el parche.");string rel=path.Replace('\\','/');var parts=rel.Split('/');
  // The base name is taken before the first dot, so "nul.txt" and "LPT1.log" are refused. COM/LPT
  // followed by a digit or superscript digit are refused, while "COM10" (five characters) passes.
  foreach(string p in parts){string basename=p.Split('.')[0].ToUpperInvariant();bool bad=p.Length==0||p=="."||p==".."||p.EndsWith('.')||p.EndsWith(' ')||p.Any(c=>c<32||"<>:\"|?*".Contains(c))||basename is "CON" or "PRN" or "AUX" or "NUL" or "CLOCK$"||basename.Length==4&&(basename.StartsWith("COM")||basename.StartsWith("LPT"))&&basename[3] is>='0'and<='9'or '\u00b2' or '\u00b3' or '\u00b9';if(bad)throw new InvalidOperationException("Ruta insegura o ambigua en el parche.");}
  // Only the first path segment is compared, so these names are allowed deeper in the tree.
  if(parts[0].Equals(".patch",StringComparison.OrdinalIgnoreCase)||parts[0].Equals("launcher-data",StringComparison.OrdinalIgnoreCase)||parts[0].Equals("launcher-logs",StringComparison.OrdinalIgnoreCase)||parts[0].Equals(".git",StringComparison.OrdinalIgnoreCase)||parts[0].Equals("Play.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("El parche no puede modificar Play ni los datos privados del launcher.");
  return rel;
 }
 /// <summary>
 /// Throws when any name is a strict prefix folder of another: "a/b" together with "a/b/c".
 /// </summary>
 private static void ValidateSinglePath(IEnumerable<string> names){var all=names.ToHashSet(StringComparer.OrdinalIgnoreCase);foreach(var n in all){int i=n.IndexOf('/');while(i>=0){if(all.Contains(n[..i]))throw new InvalidOperationException("El parche confunde una carpeta con un archivo.");i=n.IndexOf('/',i+1);}}}
 /// <summary>
 /// Validates again and checks the resolved target and each of its parents for links.
 /// </summary>
 private string ResolveGamePath(string rel){string p=_paths.ResolveGamePath(ValidateRelative(rel));EnsureNoReparsePoints(p);return p;}
 private static string NewPath(string root,string rel)=>Path.Combine(root,"new",rel.Replace('/',Path.DirectorySeparatorChar));
 /// <summary>
 /// The index is zero-padded to six digits: 3 gives "000003.bin".
 /// </summary>
 private static string OldPath(string root,int index)=>Path.Combine(root,"old",index.ToString("D6")+".bin");
 /// <summary>
 /// Walks from the full path up to the root. Missing components are skipped, so it can run before a
 /// path is created.
 /// </summary>
 internal static void EnsureNoReparsePoints(string path){for(string? p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))try{if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("La carpeta del parche contiene un enlace o punto de redirección. Usá una carpeta local sin enlaces.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}
 /// <summary>
 /// The first pass checks every backup and target without changing anything, so a mismatch aborts
 /// with the disk untouched. The second pass restores.
 /// </summary>
 private async Task RollbackAsync(PatchJournal journal)
 {
  _maintenance.RequireClosedRuntime();ValidateJournal(journal);
  foreach(var (entry,index) in journal.Entries.Select((e,i)=>(e,i)))
  {
   string oldPath=OldPath(Active,index);EnsureNoReparsePoints(oldPath);if(entry.OriginalExists&&!await VerifyAsync(oldPath,entry.OriginalSize,entry.OriginalHash,CancellationToken.None).ConfigureAwait(false))throw new InvalidOperationException("Un respaldo del parche está incompleto; se conserva el registro para soporte.");
   string p=ResolveGamePath(entry.Path);if(Directory.Exists(p))throw new IOException("Una carpeta ocupa un destino pendiente de recuperación.");
   // A present target must equal the original, or the new bytes when the entry is not a delete.
   // For a new file, OriginalHash is null, so VerifyAsync fails and only the new bytes are
   // accepted.
   if(File.Exists(p)&&!await VerifyAsync(p,entry.OriginalSize,entry.OriginalHash,CancellationToken.None).ConfigureAwait(false)&&(entry.Delete||!await VerifyAsync(p,entry.NewSize,entry.NewHash,CancellationToken.None).ConfigureAwait(false)))throw new IOException("Un destino pendiente de recuperación fue modificado por otro programa; se conserva el respaldo.");
  }
  foreach(var (entry,index) in journal.Entries.Select((e,i)=>(e,i)))
  {
   _maintenance.RequireClosedRuntime();
   string p=ResolveGamePath(entry.Path);
   if(entry.OriginalExists)
   {
    if(await VerifyAsync(p,entry.OriginalSize,entry.OriginalHash,CancellationToken.None).ConfigureAwait(false))continue;
    // The backup is copied to restore.tmp, verified and then moved over the target, so the target
    // is replaced in one move and the backup stays intact for another attempt. The stale temp file
    // is deleted first because CopyAsync uses CreateNew.
    string tmp=Path.Combine(Active,"restore.tmp");EnsureNoReparsePoints(tmp);if(File.Exists(tmp))File.Delete(tmp);await CopyAsync(OldPath(Active,index),tmp,CancellationToken.None).ConfigureAwait(false);if(!await VerifyAsync(tmp,entry.OriginalSize,entry.OriginalHash,CancellationToken.None).ConfigureAwait(false))throw new IOException("Falló la comprobación de la copia de restauración.");Directory.CreateDirectory(Path.GetDirectoryName(p)!);EnsureNoReparsePoints(p);File.Move(tmp,p,true);
   }else if(File.Exists(p))File.Delete(p);
  }
  // "rolledBack" is persisted, so a later RecoverAsync moves the folder aside without restoring
  // again.
  journal.State="rolledBack";Write(Active,journal);_logger.Warn("Previous installation bytes restored; interrupted patch was not confirmed.");
 }
 private void ValidateJournal(PatchJournal journal)
 {
  var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // The journal must use format 1 and name the same game root as the current paths, compared by
  // full path and ignoring case.
  bool format=journal.Format!=1||!string.Equals(Path.GetFullPath(journal.Root),Path.GetFullPath(_paths.GameRoot),StringComparison.OrdinalIgnoreCase);
  bool state=format||journal.State is not ("prepared" or "applying" or "committed" or "rolledBack");
  bool incompatible=state||journal.Entries==null;
  bool invalidCount=!incompatible&&(journal.Entries!.Count>MaxEntries||journal.Entries.Count==0);
  if(incompatible||invalidCount)throw new InvalidOperationException("Registro incompatible.");
  foreach(var e in journal.Entries)
  {
   // A path must already be in ValidateRelative's form, so one stored with backslashes fails.
   // Original fields are checked only when an original existed, and new fields only for
   // non-deletes.
   if(e==null||ValidateRelative(e.Path)!=e.Path||!paths.Add(e.Path)||e.OriginalExists&&(e.OriginalSize<0||!Sha(e.OriginalHash))||!e.Delete&&(e.NewSize<0||!Sha(e.NewHash)))throw new InvalidOperationException("Entrada inválida del registro.");
   ResolveGamePath(e.Path);
  }
  ValidateSinglePath(paths);
  // version.dat may only be last, matching the order InstallAsync writes.
  int version=journal.Entries.FindIndex(x=>x.Path.Equals("version.dat",StringComparison.OrdinalIgnoreCase));
  if(version>=0&&version!=journal.Entries.Count-1)throw new InvalidOperationException("Versión fuera de orden.");
 }

 private static async Task<bool> VerifyAsync(string path,long size,string? hash,CancellationToken cancellationToken)
 {
  EnsureNoReparsePoints(path);
  // A size of 0 or less skips the length check; an invalid hash or a missing file gives false
  // without hashing.
  if(!Sha(hash)||!File.Exists(path)||size>0&&new FileInfo(path).Length!=size)return false;
  string actual=await IntegrityService.ComputeSha256Async(path,cancellationToken).ConfigureAwait(false);
  return string.Equals(actual,hash,StringComparison.OrdinalIgnoreCase);
 }

 private static void Write(string root,PatchJournal journal)
 {
  string journalPath=Path.Combine(root,"journal.json");string tmp=Path.Combine(root,"journal.tmp");
  EnsureNoReparsePoints(journalPath);EnsureNoReparsePoints(tmp);
  byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(journal);
  // The temp file is written through and flushed to disk, then replaces journal.json by a move
  // rather than being rewritten in place.
  using(var output=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(bytes);output.Flush(true);}
  File.Move(tmp,journalPath,true);
 }

 private void MoveIntoPlace()
 {
  // The active folder is renamed away first, so HasPending turns false even if the deletion below
  // fails. Cleanup sweeps such leftovers later.
  string displaced=Path.Combine(_paths.PatchDirectory,"prepare-v1-"+Guid.NewGuid().ToString("N"));
  EnsureNoReparsePoints(Active);EnsureNoReparsePoints(displaced);
  Directory.Move(Active,displaced);
  MarkForCleanup(displaced);
 }

 private void Cleanup()
 {
  // Only folders whose suffix parses as a 32-digit GUID are removed.
  foreach(string d in Directory.EnumerateDirectories(_paths.PatchDirectory,"prepare-v1-*",SearchOption.TopDirectoryOnly))if(Guid.TryParseExact(Path.GetFileName(d)["prepare-v1-".Length..],"N",out _))MarkForCleanup(d);
 }
 private void MarkForCleanup(string root)
 {
  string fullRoot=Path.GetFullPath(root);
  // Deletion is limited to direct children of the patch directory named transaction-v1 or
  // prepare-v1-<GUID>.
  bool allowed=string.Equals(Path.GetDirectoryName(fullRoot),Path.GetFullPath(_paths.PatchDirectory).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)&&(Path.GetFileName(fullRoot)=="transaction-v1"||Path.GetFileName(fullRoot).StartsWith("prepare-v1-",StringComparison.Ordinal)&&Guid.TryParseExact(Path.GetFileName(fullRoot)["prepare-v1-".Length..],"N",out _));
  if(!allowed)throw new InvalidOperationException("Limpieza fuera del espacio privado del parche.");
  EnsureNoReparsePoints(fullRoot);
  var directories=new List<string>{fullRoot};var files=new List<string>();
  // Lists the tree breadth-first, checking each child for links before descending.
  for(int i=0;i<directories.Count;i++)foreach(string child in Directory.EnumerateFileSystemEntries(directories[i])){EnsureNoReparsePoints(child);if(Directory.Exists(child))directories.Add(child);else files.Add(child);}
  // OrderBy puts journal.json last among the files.
  foreach(string file in files.OrderBy(x=>Path.GetFileName(x)=="journal.json"))
  {
   EnsureNoReparsePoints(file);
   File.Delete(file);
  }
  // Longest paths first, so children are removed before their parents.
  foreach(string d in directories.OrderByDescending(x=>x.Length)){EnsureNoReparsePoints(d);Directory.Delete(d);}
 }

 private static async Task CopyAsync(string source,string destination,CancellationToken cancellationToken)
 {
  PatchTransaction.EnsureNoReparsePoints(source);PatchTransaction.EnsureNoReparsePoints(destination);
  // CreateNew throws if the destination already exists; callers pass fresh or cleared paths.
  await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);
  await input.CopyToAsync(output,cancellationToken).ConfigureAwait(false);output.Flush(true);
 }
}
