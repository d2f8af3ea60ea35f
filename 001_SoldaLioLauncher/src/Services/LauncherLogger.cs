/*
 * Keeps an in-memory copy of the log and appends each line to a file per day, guarding both with
 * one lock. Write stamps a local time and level, appends the line to the buffer and the file, then
 * raises LogChanged with the whole buffer text. ReadDisplayLog drops manifest-fetch lines and
 * masks URLs for display. Construction deletes files in the logs directory last written more than
 * 14 days ago.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SoldaLio.Launcher.Services;

public sealed class LauncherLogger
{
    private static readonly Regex UrlPattern = new("https?://[^\\s\\]\\)]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly LauncherPaths _paths;
    private readonly object _lock = new();
    private readonly StringBuilder _buffer = new();

    public LauncherLogger(LauncherPaths paths)
    {
        _paths = paths;
        DeleteExpiredLogs();
    }

    public event Action<string>? LogChanged;

    public string Text
    {
        get
        {
            lock (_lock) return _buffer.ToString();
        }
    }

    public string LogsDirectory => _paths.LogsDirectory;
    public string CurrentLogPath => _paths.CurrentLogPath;

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    public void Write(string level, string message)
    {
        // The line's timestamp is local time, while CurrentLogPath names the file by UTC date.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        lock (_lock)
        {
            _buffer.AppendLine(line);
            File.AppendAllText(_paths.CurrentLogPath, line + Environment.NewLine, Encoding.UTF8);
        }
        // Raised after the lock is released with a fresh Text snapshot, which may already include
        // lines written by other threads.
        LogChanged?.Invoke(Text);
    }

    public string ReadCurrentLog()
    {
        if (!File.Exists(CurrentLogPath))
        {
            // With no file for the current UTC date, the in-memory buffer is returned instead.
            return Text;
        }

        // Read under the writer's lock, so the file is never opened while a line is appended.
        lock (_lock) return File.ReadAllText(CurrentLogPath, Encoding.UTF8);
    }

    public string ReadDisplayLog()
    {
        var lines = ReadCurrentLog()
            .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.Contains("Fetching manifest from", StringComparison.OrdinalIgnoreCase))
            .Where(line => !line.Contains("Manifest verified.", StringComparison.OrdinalIgnoreCase))
            .Select(line => UrlPattern.Replace(line, "[servidor]"));
        return string.Join(Environment.NewLine, lines);
    }

    public void ClearCurrentLog()
    {
        lock (_lock)
        {
            _buffer.Clear();
            // Truncates the day's file instead of deleting it, so ReadCurrentLog then reads an
            // empty file.
            File.WriteAllText(CurrentLogPath, string.Empty, Encoding.UTF8);
        }
        LogChanged?.Invoke(string.Empty);
    }

    private void DeleteExpiredLogs()
    {
        foreach (var file in Directory.EnumerateFiles(_paths.LogsDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // Files that cannot be inspected or deleted are skipped without logging.
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14)) File.Delete(file);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
