/*
 * Validates the encrypted-asset entries of a manifest, checks server-delivered content keys
 * against them, and hands the keys to a child process through environment variables. Parse hashes
 * the string returned by ManifestSignature.Verify into the manifest digest and checks each entry
 * against an allow-list and the manifest's requiredFiles. Accept matches every key to exactly one
 * entry and builds a context that owns the keys. Apply later rebinds that context to the same
 * manifest digest and session token before writing the variables, and Dispose zeroes the keys and
 * the token hash.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Diagnostics;
using AssetDescriptors;
using SoldaLio.Launcher.Models;
using SoldaLio.Runtime;

namespace SoldaLio.Launcher.Services;

public sealed class AssetLaunchContext : IDisposable
{
    /// <summary>
    /// Owned 32-byte keys, each paired with its descriptor; Dispose zeroes them.
    /// </summary>
    private readonly List<(AssetDescriptor Asset, byte[] Key)> _grants;
    private readonly string _manifestSha;
    /// <summary>
    /// Only this SHA-256 of the UTF-8 session token is kept, and Apply compares against it in fixed
    /// time.
    /// </summary>
    private readonly byte[] _sessionSha;
    private bool _disposed;

    private AssetLaunchContext(List<(AssetDescriptor Asset, byte[] Key)> grants,
        string manifestSha, string sessionToken)
    {
        _grants = grants;
        _manifestSha = manifestSha;
        _sessionSha = SHA256.HashData(Encoding.UTF8.GetBytes(sessionToken));
    }

    /// <summary>
    /// Exact, case-sensitive paths that may be encrypted; its size of 8 also caps how many entries
    /// are accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedPaths = new(StringComparer.Ordinal)
    {"ini/itemtype.dat", "ini/itemprice.ini", "ini/mapdestination.dat", "ini/itemadd.ini",
     "ini/npc.ini", "ini/play.dat", "ini/shop.dat", "shop.dat"};

    /// <summary>
    /// Null fails because the lifted length comparison is false; e.g. bytes 32 requires exactly 64
    /// hex digits of either case.
    /// </summary>
    private static bool IsHex(string? value, int bytes) =>
        value?.Length == bytes * 2 && value.All(Uri.IsHexDigit);

    private static (string ManifestSha, List<AssetDescriptor> Assets) Parse(LauncherManifest manifest)
    {
        // The digest is taken over the exact returned string as uppercase hex, so Accept and Apply
        // compare the same value.
        var signedEnvelope = ManifestSignature.Verify(manifest.VerifiedEnvelopeJson);
        var manifestSha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signedEnvelope)));
        using var signed = JsonDocument.Parse(signedEnvelope);
        var root = signed.RootElement;

        var assets = new List<AssetDescriptor>();
        // A manifest without encryptedAssets simply has no encrypted files.
        if(!root.TryGetProperty("encryptedAssets", out var encryptedAssets))
            return (manifestSha, assets);

        if(encryptedAssets.ValueKind != JsonValueKind.Array ||
           encryptedAssets.GetArrayLength() > AllowedPaths.Count)
            throw new InvalidOperationException("Formato de datos cifrados no admitido.");

        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach(var item in encryptedAssets.EnumerateArray())
        {
            // Missing or mistyped fields make GetProperty, GetString or GetInt32 throw
            // KeyNotFoundException, InvalidOperationException or FormatException; Accept turns
            // these into one generic failure, while RequestDigest lets them through.
            var path = GetString(item, "path");
            var keyId = GetString(item, "keyId");
            var contentId = GetString(item, "contentId");
            var sha256 = GetString(item, "sha256");
            var plainSha = GetString(item, "plainSha256");
            var keySha = GetString(item, "keySha256");
            var plainSize = item.GetProperty("plainSize").GetInt32();
            var size = item.GetProperty("size").GetInt32();
            // Each entry needs a unique allowed path, the fixed format, algorithm and version, a
            // keyId of 1 to 64 ASCII letters, digits, '-' or '_', a 16-byte contentId, three
            // SHA-256 hex digests, a plain size from 1 to 4194304 and a stored size exactly 60
            // larger; e.g. plainSize 1000 requires size 1060.
            if(!AllowedPaths.Contains(path) || !seenPaths.Add(path) ||
               GetString(item, "format") != "COADAT01" ||
               GetString(item, "algorithm") != "AES-256-GCM" ||
               item.GetProperty("version").GetInt32() != 1 ||
               keyId.Length is < 1 or > 64 ||
               !keyId.All(a => char.IsAsciiLetterOrDigit(a) || a is '-' or '_') ||
               !IsHex(contentId, 16) ||
               !IsHex(sha256, 32) || !IsHex(plainSha, 32) || !IsHex(keySha, 32) ||
               plainSize is < 1 or > 4194304 || size != plainSize + 60)
                throw new InvalidOperationException("Metadatos de datos cifrados invalidos.");

            // The path must appear exactly once in requiredFiles, compared ignoring case, and that
            // entry must be critical with the same size and hash; a missing requiredFiles property
            // throws here.
            var required = root.GetProperty("requiredFiles").EnumerateArray()
                .Where(f => string.Equals(GetString(f, "path"), path, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if(required.Length != 1 || !required[0].GetProperty("critical").GetBoolean() ||
               required[0].GetProperty("size").GetInt32() != size ||
               !string.Equals(GetString(required[0], "sha256"), sha256,
                   StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Los datos cifrados no estan protegidos por el manifiesto.");

            assets.Add(new AssetDescriptor(path, keyId, contentId, sha256, plainSha, keySha));
        }

        return (manifestSha, assets);
    }

    private static string GetString(JsonElement element, string name) =>
        element.GetProperty(name).GetString() ?? "";

    /// <summary>
    /// Returns null for manifests without encrypted assets, so such a manifest never matches a
    /// stored digest in Apply.
    /// </summary>
    public static string? RequestDigest(LauncherManifest manifest)
    {
        var (manifestSha, assets) = Parse(manifest);
        return assets.Count != 0 ? manifestSha : null;
    }

    public static AssetLaunchContext? Accept(
        LauncherManifest manifest,
        string sessionToken,
        AssetKeyResponse? response)
    {
        var grants = new List<(AssetDescriptor Asset, byte[] Key)>();
        byte[]? key = null;
        try
        {
            var (manifestSha, assets) = Parse(manifest);

            // With no assets no keys are expected, and an unsolicited response is rejected rather
            // than ignored.
            if(assets.Count == 0)
            {
                if(response is not null)
                    throw new InvalidOperationException("Claves no solicitadas en la respuesta.");
                return null;
            }

            // Equal counts plus exactly one match per asset means every delivered entry is used
            // once: with assets A and B, keys [A, A] fails on A and keys [A, X] fails on B.
            if(string.IsNullOrWhiteSpace(sessionToken) || response is null ||
               !string.Equals(response.ManifestSha256, manifestSha,
                   StringComparison.OrdinalIgnoreCase) ||
               response.Keys is null || response.Keys.Count != assets.Count)
                throw new InvalidOperationException("No se recibieron claves para el manifiesto aprobado.");

            foreach(var asset in assets)
            {
                var matches = response.Keys
                    .Where(k => k is not null && k.Path == asset.Path).ToArray();
                if(matches.Length != 1)
                    throw new InvalidOperationException("Entrega duplicada o incompleta.");

                var received = matches[0];
                // KeyId must match exactly; ContentId ignores hex case.
                if(received.KeyId != asset.KeyId ||
                   !string.Equals(received.ContentId, asset.ContentId,
                       StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("La clave corresponde a otros datos.");
                key = Convert.FromBase64String(received.KeyBase64);
                // The key must be 32 bytes, its Base64 must round-trip to the identical string,
                // which rejects non-canonical encodings, and its SHA-256 must equal the manifest's
                // keySha256, compared in fixed time.
                if(key.Length != 32 ||
                   Convert.ToBase64String(key) != received.KeyBase64 ||
                   !CryptographicOperations.FixedTimeEquals(SHA256.HashData(key), Convert.FromHexString(asset.KeySha)))
                    throw new InvalidOperationException("Clave de contenido invalida.");

                grants.Add((asset, key));
                // Ownership has moved to grants; without clearing the local, the finally block
                // would zero the last accepted key that the context now holds.
                key = null;
            }

            var context = new AssetLaunchContext(grants, manifestSha, sessionToken);
            // Replacing the list keeps the finally block from zeroing keys that the context now
            // owns.
            grants = [];
            return context;
        }
        catch(Exception ex) when(
            ex is FormatException or JsonException or
            KeyNotFoundException or InvalidOperationException or
            OverflowException)
        {
            // Every listed failure, including the specific messages above, becomes one generic
            // message; other exception types pass through unchanged.
            throw new InvalidOperationException(
                "No se pudieron validar las claves de los datos del cliente.");
        }
        finally
        {
            // On failure, the key under check and every key accepted so far are zeroed; the
            // response is cleared in every outcome.
            if(key is not null)
                CryptographicOperations.ZeroMemory(key);
            foreach(var grant in grants)
                CryptographicOperations.ZeroMemory(grant.Key);
            response?.Clear();
        }
    }

    public void Apply(ProcessStartInfo start, LauncherManifest manifest, string sessionToken)
    {
        // Refuses after Dispose, when the manifest digest differs, which includes a manifest
        // without encrypted assets, or when the token hash differs.
        if(_disposed || !string.Equals(RequestDigest(manifest), _manifestSha, StringComparison.Ordinal) ||
           !CryptographicOperations.FixedTimeEquals(_sessionSha, SHA256.HashData(Encoding.UTF8.GetBytes(sessionToken))))
            throw new InvalidOperationException("El contexto de datos no corresponde a esta sesion.");

        // Values left by the inherited environment or an earlier call are removed first, so only
        // this context's values reach the process.
        ClearEnvironment(start);
        var recipes = new StringBuilder();
        // One line per grant: path|64 uppercase hex key digits|cipher SHA|plain SHA|contentId,
        // ending in a newline.
        foreach(var (asset, key) in _grants)
            recipes.Append(asset.Path).Append('|').Append(Convert.ToHexString(key)).Append('|')
                .Append(asset.CipherSha).Append('|').Append(asset.PlainSha).Append('|')
                .Append(asset.ContentId).Append('\n');
        start.Environment["SOLDALIO_ASSETS_V1"] = recipes.ToString();
        recipes.Clear();

        // The four single-asset variables are set only when ini/npc.ini is the sole grant;
        // otherwise they stay removed.
        if(_grants.Count == 1 && _grants[0].Asset.Path == "ini/npc.ini")
        {
            var (asset, key) = _grants[0];
            start.Environment["SOLDALIO_ASSET_KEY"] = Convert.ToHexString(key);
            start.Environment["SOLDALIO_ASSET_CIPHER_SHA"] = asset.CipherSha;
            start.Environment["SOLDALIO_ASSET_PLAIN_SHA"] = asset.PlainSha;
            start.Environment["SOLDALIO_ASSET_ID"] = asset.ContentId;
        }
    }

    /// <summary>
    /// ProcessStartInfo.Environment starts as a copy of this process's environment, so these names
    /// are removed even when nothing sets them.
    /// </summary>
    public static void ClearEnvironment(ProcessStartInfo start)
    {
        var names = new[]
        {
            "SOLDALIO_ASSETS_V1", "SOLDALIO_ASSET_KEY", "SOLDALIO_ASSET_CIPHER_SHA",
            "SOLDALIO_ASSET_PLAIN_SHA", "SOLDALIO_ASSET_ID"
        };
        foreach(var name in names)
            start.Environment.Remove(name);
    }

    public void Dispose()
    {
        // A second call returns at once; afterwards Apply always throws.
        if(_disposed) return;
        foreach(var (_, key) in _grants)
            CryptographicOperations.ZeroMemory(key);
        _grants.Clear();
        CryptographicOperations.ZeroMemory(_sessionSha);
        _disposed = true;
    }
}
