using System.Text;
using SoldaLio.Launcher.Models;
using SoldaLio.Watchdog;

namespace SoldaLio.Launcher.Services;

/// <summary>
/// Runs the watchdog's process scanner over the manifest's blacklist; its built-in rules come first.
/// </summary>
public sealed class ProcessScanService
{
    private readonly ProcessScanner _scanner = new();
    private readonly LauncherLogger _logger;

    public ProcessScanService(LauncherLogger logger)
    {
        _logger = logger;
    }

    public ProcessScanResult Scan(LauncherSecuritySettings security)
    {
        var result = new ProcessScanResult();
        if (!security.ProcessScanEnabled)
        {
            return result;
        }

        if (_scanner.Scan(security.ProcessBlacklist) is { } detected)
        {
            result.Detections.Add(detected);
            _logger.Warn("Blocked process detected: " + BuildDetectionText(result));
        }
        return result;
    }

    public static string BuildDetectionText(ProcessScanResult result) =>
        string.Join("; ", result.Detections.Select(detection =>
            $"{detection.DisplayName} (process={detection.ProcessName}, pid={detection.ProcessId}, matchedBy={detection.MatchedBy})"));

    public static string BuildUserMessage(ProcessScanResult result)
    {
        var message = new StringBuilder("Se detectó un programa no permitido:");
        foreach (var detection in result.Detections)
        {
            message.AppendLine().Append($"- {detection.DisplayName} ({detection.ProcessName}): {detection.Reason}");
        }
        message.AppendLine().AppendLine().Append("Cerralo para poder jugar.");
        return message.ToString();
    }
}
