using System.Text.Json;
using SoldaLio.Launcher.Models;
using SoldaLio.Runtime;

namespace SoldaLio.Launcher.Services;

/// <summary>
/// Fetches the signed launcher manifest; only the payload that passes the signature check is read.
/// </summary>
public sealed class ManifestService
{
    private readonly HttpClient _httpClient;

    public ManifestService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Receives each retry's pause before it is waited.
    /// </summary>
    public IProgress<TimeSpan>? Waiting { get; set; }

    public async Task<LauncherManifest> FetchManifestAsync(CancellationToken cancellationToken)
    {
        using var response = await ApiJsonClient.SendAsync(
            _httpClient,
            () => new HttpRequestMessage(HttpMethod.Get, LauncherConstants.ResolveApiBaseUrl() + "/manifest.php"),
            "Manifest",
            2 * 1024 * 1024,
            cancellationToken,
            retryGet: true,
            waiting: Waiting).ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            throw new LauncherHttpException("Manifest", "http");
        }

        var envelope = response.Text;
        var manifest = JsonSerializer.Deserialize<LauncherManifest>(
                           ManifestSignature.Verify(envelope),
                           new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new InvalidOperationException("El manifest firmado está vacío.");
        manifest.VerifiedEnvelopeJson = envelope;
        return manifest;
    }
}
