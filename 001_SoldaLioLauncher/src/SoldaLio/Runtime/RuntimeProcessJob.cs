using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SoldaLio.Runtime;

/// <summary>
/// On Windows, a job object with kill-on-close that every process it starts is assigned to, so
/// what those processes start (the loader's client) belongs to it too. It also keeps the processes
/// it starts; Dispose ends every one that still runs, with its tree, and closes the job.
/// </summary>
public sealed class RuntimeProcessJob : IDisposable
{
    private const int JobObjectExtendedLimitInformation = 9;
    private const uint JobObjectLimitKillOnJobClose = 0x2000;

    private readonly List<Process> _owned = new();
    private readonly IntPtr _job = OperatingSystem.IsWindows() ? CreateKillOnCloseJob() : IntPtr.Zero;

    public Process Start(ProcessStartInfo startInfo)
    {
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("No se pudo iniciar el juego.");
        try
        {
            // A handle of its own, taken at once, since the caller disposes the one it gets; a later
            // Kill reaches this same process.
            var owned = Process.GetProcessById(process.Id);
            var handle = owned.Handle;
            lock (_owned) _owned.Add(owned);
            // A process that can't be assigned is still ended with its tree on Dispose.
            if (_job != IntPtr.Zero) AssignProcessToJobObject(_job, handle);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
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
            if (_job != IntPtr.Zero) CloseHandle(_job);
        }
    }

    private static IntPtr CreateKillOnCloseJob()
    {
        var job = CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        var info = new ExtendedLimitInformation { LimitFlags = JobObjectLimitKillOnJobClose };
        if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref info, (uint)Marshal.SizeOf<ExtendedLimitInformation>()))
        {
            var error = Marshal.GetLastWin32Error();
            CloseHandle(job);
            throw new Win32Exception(error);
        }
        return job;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateJobObjectW", SetLastError = true)]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info, uint length);

    [DllImport("kernel32.dll")]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>JOBOBJECT_EXTENDED_LIMIT_INFORMATION, with its basic limits and IO counters inline.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimitInformation
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }
}
