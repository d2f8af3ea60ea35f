using System.Net.Http.Json;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

/// <summary>
/// Sends launcher events to the server. It is awaited inside catch blocks, so it never throws.
/// </summary>
public sealed class ReportService
{
    private readonly HttpClient _httpClient;
    private readonly LauncherLogger _logger;

    public ReportService(HttpClient httpClient, LauncherLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task SendAsync(LauncherReport report, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await ApiJsonClient.SendAsync(
                _httpClient,
                () => new HttpRequestMessage(HttpMethod.Post, LauncherConstants.ResolveApiBaseUrl() + "/report.php")
                {
                    Content = JsonContent.Create(report)
                },
                "Reporte",
                16 * 1024,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccess)
            {
                _logger.Warn($"Launcher report {report.Event} was not accepted.");
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"Launcher report {report.Event} could not be sent: {ex.Message}");
        }
    }
}
