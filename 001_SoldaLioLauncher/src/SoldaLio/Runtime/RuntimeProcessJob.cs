using System.ComponentModel;
using System.Diagnostics;

namespace SoldaLio.Runtime;

/// <summary>
/// Keeps the processes it starts; Dispose ends every one that still runs, with its tree.
/// </summary>
public sealed class RuntimeProcessJob : IDisposable
{
    private readonly List<Process> _owned = new();

    public Process Start(ProcessStartInfo startInfo)
    {
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("No se pudo iniciar el juego.");
        try
        {
            // A handle of its own, since the caller disposes the one it gets.
            lock (_owned) _owned.Add(Process.GetProcessById(process.Id));
        }
        catch (ArgumentException)
        {
            // Already exited: nothing left to end.
        }
        return process;
    }

    public void Dispose()
    {
        lock (_owned)
        {
            foreach (var process in _owned)
            {
                try
                {
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            _owned.Clear();
        }
    }
}
