/*
 * Fetches the server's public status with a GET to status.php under the resolved API base URL,
 * then returns the parsed body only when it parsed and reports Ok. Every other outcome is logged
 * as a warning and returns null.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

public sealed class StatusService
{
    private readonly HttpClient _httpClient;
    private readonly LauncherLogger _logger;
    private readonly string _apiBaseUrl;

    public StatusService(HttpClient httpClient, LauncherLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _apiBaseUrl = LauncherConstants.ResolveApiBaseUrl();
    }

    public async Task<LauncherStatusResponse?> FetchAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await ApiJsonClient.SendAsync(
                _httpClient,
                CreateStatusRequest,
                "Estado del servidor",
                32 * 1024,
                cancellationToken);
            var body = response.Read<LauncherStatusResponse>();
            if (body is null || !body.Ok)
            {
                // A null body logs "Empty launcher status response."; an empty Message logs the
                // "not ok" text; otherwise the server's message is logged.
                _logger.Warn(body?.Message == "" ? "Launcher status response is not ok." : body?.Message ?? "Empty launcher status response.");
                return null;
            }

            return body;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into null, so callers
            // cannot tell a cancelled fetch from a failed one.
            _logger.Warn("Launcher status unavailable: " + ex.Message);
            return null;
        }
    }

    private HttpRequestMessage CreateStatusRequest()
        => new(HttpMethod.Get, _apiBaseUrl + "/status.php");
}
