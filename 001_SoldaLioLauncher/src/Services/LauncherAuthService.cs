/*
 * Drives a two-step web login against the launcher API. StartAsync posts the hardware hash and the
 * launcher assembly version to auth-start.php, and CheckStatusAsync posts a request token with the
 * same hash to auth-status.php. Both send through ApiJsonClient.SendAsync with a request factory,
 * a label and a 64 * 1024 argument. Both throw InvalidOperationException when the response is
 * unsuccessful or the payload's Ok is false.
 */
using System.Net.Http.Json;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

public sealed class LauncherAuthService
{
    private readonly HttpClient _httpClient;
    private readonly LauncherLogger _logger;
    private readonly string _apiBaseUrl;
    public LauncherAuthService(HttpClient httpClient, LauncherLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _apiBaseUrl = LauncherConstants.ResolveApiBaseUrl();
    }

    public async Task<LauncherAuthStartResponse> StartAsync(string hwidHash, CancellationToken cancellationToken)
    {
        using var response = await ApiJsonClient.SendAsync(
            _httpClient,
            () => new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/auth-start.php")
            {
                Content = JsonContent.Create(new
                {
                    hwidHash,
                    launcherVersion = typeof(LauncherAuthService).Assembly.GetName().Version?.ToString() ?? "dev"
                })
            },
            "Login web",
            64 * 1024,
            cancellationToken);
        var payload = response.Read<LauncherAuthStartResponse>();
        // The payload is read before the success check so the server's message can be used in the
        // exception; an empty message falls back to the fixed text.
        if (!response.IsSuccess || !payload.Ok) throw new InvalidOperationException(payload.Message == "" ? "Launcher auth failed." : payload.Message);
        _logger.Info("Launcher web auth request created.");
        return payload;
    }

    public async Task<LauncherAuthStatusResponse> CheckStatusAsync(string requestToken, string hwidHash, CancellationToken cancellationToken)
    {
        using var response = await ApiJsonClient.SendAsync(
            _httpClient,
            () => new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/auth-status.php")
            {
                Content = JsonContent.Create(new { requestToken, hwidHash })
            },
            "Estado de cuenta",
            64 * 1024,
            cancellationToken);
        var payload = response.Read<LauncherAuthStatusResponse>();
        if (!response.IsSuccess || !payload.Ok) throw new InvalidOperationException(payload.Message == "" ? "Launcher auth status failed." : payload.Message);
        return payload;
    }
}
