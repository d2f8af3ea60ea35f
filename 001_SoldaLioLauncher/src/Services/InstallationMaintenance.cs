using SoldaLio.Runtime;

namespace SoldaLio.Launcher.Services;

/// <summary>
/// The installation's locks, shared with SelfUpdateTransaction and the updater, and its runtime rule.
/// </summary>
public sealed class InstallationMaintenance
{
    private readonly LauncherPaths _paths;

    public InstallationMaintenance(LauncherPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Held until disposed; a lock held elsewhere fails at once.
    /// </summary>
    public IDisposable Acquire()
    {
        try
        {
            return OpenLock("maintenance.lock");
        }
        catch (IOException)
        {
            throw new MaintenanceBlockedException("Otra operación está actualizando esta instalación. Esperá a que termine.");
        }
    }

    public IDisposable AcquireLauncherInstance()
    {
        try
        {
            return OpenLock("play-instance.lock");
        }
        catch (IOException)
        {
            throw new InvalidOperationException("Play ya está abierto en esta instalación.");
        }
    }

    public bool HasActiveRuntime()
    {
        try
        {
            RequireClosedRuntime();
            return false;
        }
        catch (MaintenanceBlockedException)
        {
            return true;
        }
    }

    public void RequireClosedRuntime()
    {
        try
        {
            new SelfUpdateTransaction(_paths.GameRoot).RequireClosedRuntime();
        }
        catch (IOException ex)
        {
            throw new MaintenanceBlockedException(ex.Message);
        }
    }

    private FileStream OpenLock(string name)
    {
        var path = Path.Combine(_paths.PatchDirectory, name);
        SelfUpdateTransaction.EnsureSafePath(path);
        Directory.CreateDirectory(_paths.PatchDirectory);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
}

/// <summary>
/// The installation is busy or its game runs; the message is shown as is.
/// </summary>
public sealed class MaintenanceBlockedException(string message) : InvalidOperationException(message);

/// <summary>
/// A game file could not be written; the message names it.
/// </summary>
public sealed class PatchFileException(string path, Exception inner)
    : IOException($"No se pudo escribir {path}. Cerrá los programas que lo usen y volvé a intentarlo.", inner);
