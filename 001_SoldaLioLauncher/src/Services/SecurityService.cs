/*
 * Asks the launcher API whether a device, identified by a hardware-ID hash and local version, may
 * run, and downloads remote process rules. Both calls build URLs from the base address resolved
 * once in the constructor and pass a response size cap (32 KB for the check, 256 KB for the
 * rules). The device check throws on failure, while the rules fetch returns an empty list instead.
 */
using System.Net.Http.Json;
using SoldaLio.Launcher.Models;
using BlacklistedProcess = SoldaLio.Watchdog.BlacklistedProcess;

namespace SoldaLio.Launcher.Services;

public sealed class SecurityService
{
    private readonly HttpClient _httpClient;
    private readonly LauncherLogger _logger;
    private readonly string _apiBaseUrl;

    public SecurityService(HttpClient httpClient, LauncherLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _apiBaseUrl = LauncherConstants.ResolveApiBaseUrl();
    }

    public async Task<SecurityCheckResponse> CheckDeviceAsync(string hwidHash, int localVersion, CancellationToken cancellationToken)
    {
        // The handshake is this assembly's version string, or "dev" when the assembly has no
        // version.
        var payload = new
        {
            hwid_hash = hwidHash,
            local_version = localVersion,
            handshake = typeof(SecurityService).Assembly.GetName().Version?.ToString() ?? "dev"
        };
        using var response = await ApiJsonClient.SendAsync(
            _httpClient,
            () => new HttpRequestMessage(HttpMethod.Post, _apiBaseUrl + "/check.php")
                {
                    Content = JsonContent.Create(payload)
                },
            "Control de acceso",
            32 * 1024,
            cancellationToken,
            allowForbiddenJson: true);
        var result = response.Read<SecurityCheckResponse>();

        // A non-success status whose body still reads Ok=true, Allowed=false is returned as a
        // block verdict without logging, rather than thrown.
        if (!response.IsSuccess && result.Ok && !result.Allowed)
        {
            return result;
        }

        // Every other non-success status, or Ok=false, throws; an empty message gets the fallback
        // text.
        if (!response.IsSuccess || !result.Ok)
        {
            throw new InvalidOperationException(result.Message == "" ? "Security check failed." : result.Message);
        }

        if (!result.Allowed)
        {
            _logger.Warn("Device blocked by launcher security. Reason=" + result.Reason);
        }

        return result;
    }

    public async Task<IReadOnlyList<BlacklistedProcess>> FetchProcessRulesAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await ApiJsonClient.SendAsync(
                _httpClient,
                () => new HttpRequestMessage(HttpMethod.Get, _apiBaseUrl + "/process-rules.php"),
                "Reglas de seguridad",
                256 * 1024,
                cancellationToken);
            var root = response.Read<ProcessRulesResponse>();
            // A readable body with Ok=false yields no rules rather than an error.
            if (!root.Ok)
            {
                _logger.Warn(root.Message == "" ? "Process rules response is not ok." : root.Message);
                return Array.Empty<BlacklistedProcess>();
            }

            _logger.Info($"Loaded {root.Rules.Count} remote process rule(s).");
            return root.Rules;
        }
        catch (Exception ex)
        {
            // Every exception raised in the try, cancellation included, ends here and yields an
            // empty list.
            _logger.Warn("Process rules unavailable, using built-in blacklist: " + ex.Message);
            return Array.Empty<BlacklistedProcess>();
        }
    }
}
