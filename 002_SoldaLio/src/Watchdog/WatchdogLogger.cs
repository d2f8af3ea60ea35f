/*
 * Appends timestamped, level-tagged lines to launcher-logs/soldalio-watchdog.log under the given
 * root. The constructor creates the directory, and write errors are swallowed so logging calls
 * never throw.
 */
namespace SoldaLio.Watchdog;

internal sealed class WatchdogLogger
{
    private readonly string _logFile;
    private readonly object _writeLock = new();

    public WatchdogLogger(string root)
    {
        var logDir = Path.Combine(root, "launcher-logs");
        Directory.CreateDirectory(logDir);
        _logFile = Path.Combine(logDir, "soldalio-watchdog.log");
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        try
        {
            // Serializes appends from threads sharing this instance so lines do not interleave.
            lock (_writeLock)
            {
                File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
