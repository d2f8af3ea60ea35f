/*
 * Reserves the installation before the launcher UI appears. OnStartup enters the self-update
 * startup scope and takes the launcher instance handle. If a patch transaction is pending, it
 * recovers it while holding a maintenance lease. Both disposables stay open until startup
 * succeeds, the update window is confirmed or the app exits.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using SoldaLio.Launcher.Services;
using SoldaLio.Runtime;

namespace SoldaLio.Launcher;

public partial class App : Application
{
    private IDisposable? _instance;
    private IDisposable? _updateStartup;

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            var paths = new LauncherPaths();
            _updateStartup = SelfUpdateTransaction.EnterLauncherStartup(paths.GameRoot);
            var maintenance = new InstallationMaintenance(paths);
            _instance = maintenance.AcquireLauncherInstance();
            var transaction = new PatchTransaction(paths, new LauncherLogger(paths));
            if (transaction.HasPending)
            {
                using var lease = maintenance.Acquire();
                // Runs recovery on the thread pool so that blocking the UI thread here cannot
                // deadlock an await that needs to resume on that thread.
                Task.Run(() => transaction.RecoverAsync(CancellationToken.None)).GetAwaiter().GetResult();
            }

            _updateStartup?.Dispose();
            _updateStartup = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException or FormatException or System.ComponentModel.Win32Exception)
        {
            // Only an InvalidOperationException shows its own message. The other listed failures
            // get a generic text, and any other exception type propagates.
            MessageBox.Show(ex is InvalidOperationException message
                    ? message.Message
                    : "No se pudo reservar o recuperar esta instalación. Comprobá los permisos y cerrá los programas que usen su carpeta; se conservaron los respaldos.",
                "SoldaLio", MessageBoxButton.OK, MessageBoxImage.Information);
            // Shutdown raises Exit, so OnExit still releases any handles taken before the failure.
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _updateStartup?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    public void ConfirmUpdateWindow()
    {
        SelfUpdateTransaction.ConfirmLauncherStartup();
        _updateStartup?.Dispose();
        _updateStartup = null;
    }
}
