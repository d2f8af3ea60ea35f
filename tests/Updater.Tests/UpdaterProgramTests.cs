/*
 * Runs the built updater as a separate process through the dotnet host, from a temporary folder
 * holding copies of its output files. Run passes the given arguments, waits up to 60 seconds, and
 * returns the exit code with the text of the log the updater writes under launcher-logs, or ""
 * when no log exists. One test checks that a bad --pid gives exit code 1, and the other that
 * --recover with nothing pending exits 0.
 */
using System.Diagnostics;

namespace Updater.Tests;

/// <summary>
/// Runs the built SoldaLioUpdater from a copy of its output, since its root is the folder it runs
/// from.
/// </summary>
public sealed class UpdaterProgramTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("soldalio-updater-run-").FullName;

    public UpdaterProgramTests()
    {
        // Only files whose names start with "SoldaLioUpdater." and the BouncyCastle assembly are
        // copied, so the root holds none of the other test outputs.
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory)
                     .Where(path => Path.GetFileName(path).StartsWith("SoldaLioUpdater.", StringComparison.Ordinal)
                                    || Path.GetFileName(path) == "BouncyCastle.Cryptography.dll"))
        {
            File.Copy(file, Path.Combine(_root, Path.GetFileName(file)));
        }
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private (int ExitCode, string Log) Run(params string[] args)
    {
        // DOTNET_HOST_PATH is set by the dotnet CLI when it runs tests; otherwise "dotnet" is
        // looked up on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = _root,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(_root, "SoldaLioUpdater.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // A run that takes longer than 60 seconds fails the test here instead of blocking it.
        Assert.True(process.WaitForExit(60000));
        var log = Path.Combine(_root, "launcher-logs", "soldalio-updater.log");
        // A missing log gives "", so a later Contains assertion fails with a readable message.
        return (process.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
    }

    [Fact]
    public void AnInvalidPidIsRefusedWithExitCodeOne()
    {
        var (exitCode, log) = Run("--pid", "notanumber");

        Assert.Equal(1, exitCode);
        Assert.Contains("ERROR ArgumentException: PID de Play inválido.", log);
    }

    [Fact]
    public void RecoverWithNothingPendingCompletes()
    {
        var (exitCode, log) = Run("--recover");

        Assert.Equal(0, exitCode);
        Assert.Contains("Recovery completed; no automatic restart.", log);
    }
}
