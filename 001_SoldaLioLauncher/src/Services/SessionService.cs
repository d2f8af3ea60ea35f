/*
 * Requests a game session from the launcher API and checks the reply before handing it back. The
 * constructor resolves the API base URL once. CreateSessionAsync posts the local and latest
 * versions, hardware hash, integrity flag and auth token as JSON, then reads a SessionResponse
 * from the reply. When a manifest was passed, it builds an asset context from the returned keys.
 * If any step fails, it disposes the partly built result before throwing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

public sealed class SessionService
{
    private readonly HttpClient _httpClient;
    private readonly LauncherLogger _logger;
    private readonly string _apiBaseUrl;

    public SessionService(HttpClient httpClient, LauncherLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _apiBaseUrl = LauncherConstants.ResolveApiBaseUrl();
    }

    public async Task<SessionResponse> CreateSessionAsync(
        int localVersion,
        int latestVersion,
        string hwidHash,
        bool integrityClean,
        string authToken,
        CancellationToken cancellationToken,
        LauncherManifest? manifest = null)
    {
        // request_digest is null when no manifest is given, and launcher_version falls back to
        // "dev" when the assembly has no version.
        var payload = new
        {
            version = localVersion,
            latest_version = latestVersion,
            hwid = hwidHash,
            integrity = integrityClean,
            auth_token = authToken,
            launcher_version = typeof(SessionService).Assembly.GetName().Version?.ToString() ?? "dev",
            request_digest = manifest is null ? null : AssetLaunchContext.RequestDigest(manifest)
        };

        using var response = await ApiJsonClient.SendAsync(
            _httpClient,
            () => new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/session.php")
            {
                Content = JsonContent.Create(payload)
            },
            "Sesión del juego",
            16384,
            cancellationToken).ConfigureAwait(false);

        SessionResponse? result = null;
        try
        {
            result = response.Read<SessionResponse>();
            // Rejects a non-success status, Ok false, a blank token or a non-positive lifetime;
            // for example, ExpiresIn 0 fails.
            if (!response.IsSuccess || !result.Ok || string.IsNullOrWhiteSpace(result.Token) || result.ExpiresIn <= 0)
            {
                throw new InvalidOperationException("No se pudo autorizar la sesion del launcher.");
            }

            if (manifest is not null)
            {
                result.AssetContext = AssetLaunchContext.Accept(manifest, result.Token, result.AssetKeys);
            }
            else if (result.AssetKeys is not null)
            {
                // Keys that arrive without a manifest cannot be checked against one, so the whole
                // reply is refused.
                throw new InvalidOperationException("Claves recibidas sin manifiesto verificado.");
            }

            // The raw keys are cleared from the returned object whether or not a manifest consumed
            // them.
            result.AssetKeys = null;
            _logger.Info($"Session created. Expires in {result.ExpiresIn} seconds.");
            return result;
        }
        catch (JsonException)
        {
            // result is still null when Read itself threw, hence the null-conditional.
            result?.Dispose();
            throw new InvalidOperationException("Respuesta de sesion invalida.");
        }
        catch
        {
            // Any other failure, including the checks above, is rethrown unchanged after disposal.
            result?.Dispose();
            throw;
        }
    }
}
