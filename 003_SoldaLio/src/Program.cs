/*
 * Runs as a standalone updater process that replaces the installation's Play.exe with a staged,
 * signed copy. Main parses --name value pairs and pins the target, source, log and manifest paths
 * to fixed places under its own directory. It then holds the owner lock for the whole run. It may
 * wait for the launching process to exit, then either runs recovery alone or gets a signed
 * envelope (from the staged manifest or a network fetch) and hands it to
 * SelfUpdateTransaction.ApplyAsync. When a restart is wanted, the local StartConfirmedAsync starts
 * the new executable with the journal nonce and polls for its ready confirmation, and any failure
 * sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SoldaLio.Runtime;
class Program
{
    static async Task Main(string[] args)
    {
        // root has any trailing separator removed so the Path.Combine comparisons below match
        // exactly; log stays null until its path is validated, which the catch block relies on.
        var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)); string? log=null;
        try
        {
            var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Every option except --recover takes exactly one value: --pid 42 stores
            // values["pid"]="42" and skips past the value. A bare word, a last option with no
            // value, or a repeated name throws; names compare case-insensitively, so --PID after
            // --pid is a duplicate.
            for(int i=0;i<args.Length;i++){if(args[i]=="--recover"){values["recover"]="true";continue;}if(!args[i].StartsWith("--")||i+1==args.Length)throw new ArgumentException("Argumentos de actualización incompletos.");if(!values.TryAdd(args[i][2..],args[++i])) throw new ArgumentException("Argumentos de actualización repetidos.");}
            var target=Path.GetFullPath(values.GetValueOrDefault("target")??Path.Combine(root,"Play.exe")); var source=Path.GetFullPath(values.GetValueOrDefault("source")??Path.Combine(root,".patch","Play.exe.new"));
            // Arguments can only restate the defaults; after full-path normalization, any other
            // target or source is rejected, while relative spellings of the same files still pass.
            if(!string.Equals(target,Path.Combine(root,"Play.exe"),StringComparison.OrdinalIgnoreCase)||!string.Equals(source,Path.Combine(root,".patch","Play.exe.new"),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Updater solo puede actualizar Play de su propia instalación.");
            var fixedLog=Path.Combine(root,"launcher-logs","soldalio-updater.log");
            var requestedLog = values.GetValueOrDefault("log") ?? fixedLog;
            var resolvedLog = Path.GetFullPath(requestedLog);
            if(!string.Equals(resolvedLog,fixedLog,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("El log de Updater debe usar su ruta fija de esta instalación.");
            SelfUpdateTransaction.EnsureSafePath(resolvedLog); log = resolvedLog;
            void Log(string message)=>File.AppendAllText(log!,$"[{DateTime.UtcNow:O}] {message}{Environment.NewLine}");
            // Once the log passes 5 MiB it is moved to .previous, replacing any older one, so at
            // most two log generations exist.
            Directory.CreateDirectory(Path.GetDirectoryName(log!)!); if(File.Exists(log)&&new FileInfo(log).Length>5*1024*1024){SelfUpdateTransaction.EnsureSafePath(log+".previous");File.Move(log,log+".previous",true);}
            var transaction=new SelfUpdateTransaction(root,Log);
            // The owner lock stays held until Main returns, including while the restarted process
            // runs.
            using var owner=transaction.AcquireOwner(); Log("Updater started; owner reserved.");
            // pid 0 skips waiting, and a negative pid or this process's own pid is rejected. A
            // live process must be running this installation's target and gets 60 seconds to exit,
            // or the run stops with nothing replaced; an unknown pid makes GetProcessById throw
            // ArgumentException, which is logged as already closed.
            if(values.TryGetValue("pid",out var pidText)){ if(!int.TryParse(pidText,out var pid)||pid<0||pid==Environment.ProcessId) throw new ArgumentException("PID de Play inválido."); if(pid>0) try{using var parent=Process.GetProcessById(pid);if(!parent.HasExited){if(!string.Equals(parent.MainModule?.FileName,target,StringComparison.OrdinalIgnoreCase)) throw new IOException("El PID no corresponde al Play de esta instalación."); Log("Waiting for parent Play to close."); if(!parent.WaitForExit(60000)) throw new IOException("Play no se cerró. No se reemplazó ningún archivo.");}}catch(ArgumentException){Log("Parent already closed.");} }
            // Recovery mode settles any pending journal and exits without applying or restarting.
            if(values.ContainsKey("recover")){ await transaction.RecoverExclusivelyAsync(CancellationToken.None); Log("Recovery completed; no automatic restart."); return; }
            string envelope;
            // A --manifest value must be the staged manifest and under 2 MiB; otherwise the
            // envelope is fetched with redirects off, and HttpClient's own timeout is disabled so
            // ApiJsonClient's budgets govern.
            if(values.TryGetValue("manifest",out var manifestPath)){manifestPath=Path.GetFullPath(manifestPath);if(!string.Equals(manifestPath,Path.Combine(root,".patch","self-update-manifest.json"),StringComparison.OrdinalIgnoreCase))throw new IOException("Manifest fuera del staging de actualización.");SelfUpdateTransaction.EnsureSafePath(manifestPath);if(new FileInfo(manifestPath).Length>2*1024*1024)throw new IOException("Manifest excesivo.");envelope=await File.ReadAllTextAsync(manifestPath);}
            else {using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=Timeout.InfiniteTimeSpan};envelope=await SoldaLio.Runtime.LegacyManifestDownload.FetchAsync(http,Log,CancellationToken.None);}
            // Restart defaults to true; --restart false passes a null callback so ApplyAsync stops
            // after installing, and a value other than true or false throws from bool.Parse.
            var restart=!values.TryGetValue("restart",out var restartText)||bool.Parse(restartText);
            await transaction.ApplyAsync(source,envelope,restart?StartConfirmedAsync:default,CancellationToken.None);
            Log("Updater finished.");
            async Task<bool> StartConfirmedAsync(SelfUpdateRecord record)
            {
                var startInfo=new ProcessStartInfo(target){WorkingDirectory=root,UseShellExecute=false};
                // The child gets the journal nonce in its environment, which EnterLauncherStartup
                // checks against the journal while this process holds the owner lock.
                startInfo.Environment[SelfUpdateTransaction.NonceEnvironment]=record.Nonce;
                using var child=Process.Start(startInfo) ?? throw new IOException("Windows no pudo iniciar el nuevo Play.");
                var deadline=Stopwatch.StartNew();
                bool confirmed=false;
                // Polls every 200 ms for up to 30 seconds; after a matching ready.json it waits
                // 1.5 s and confirms only if the child is still running. Any unconfirmed child
                // still running is asked to close its main window, then killed after 3 seconds.
                try{while(deadline.Elapsed<TimeSpan.FromSeconds(30) && !child.HasExited){if(transaction.HasReady(record,child.Id)){await Task.Delay(1500);confirmed=!child.HasExited;if(confirmed)Log("Updated Play window confirmed.");return confirmed;}await Task.Delay(200);}Log("Updated Play did not confirm its window.");return false;}
                finally{if(!confirmed&&!child.HasExited){child.CloseMainWindow();if(!child.WaitForExit(3000)){child.Kill();await child.WaitForExitAsync();}}}
            }
        }
        catch(Exception ex)
        {
            // The log path is checked again before writing, and any failure while logging is
            // swallowed, so exit code 1 still stands.
            Environment.ExitCode=1; if(log!=null){try{SoldaLio.Runtime.SelfUpdateTransaction.EnsureSafePath(log);File.AppendAllText(log,$"[{DateTime.UtcNow:O}] ERROR {ex.GetType().Name}: {ex.Message}{Environment.NewLine}");}catch{}}
        }
    }
}
