/*
 * Checks a JSON envelope that holds a base64 payload and an Ed25519 signature against the embedded
 * public key, and on success returns the payload decoded as UTF-8; every rejection is an
 * InvalidOperationException.
 */
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SoldaLio.Runtime;

public static class ManifestSignature
{
    public const string PublicKeyBase64 = "GYeyD5LzBPOwH2heLT8RtVMg0wuVBU8XW+kDuRxEd+Y=";

    public static string Verify(string envelopeJson)
    {
        // The envelope is capped at 2 MiB of characters before it is parsed. A missing algorithm,
        // payloadBase64 or signature property makes GetProperty throw instead.
        if (string.IsNullOrWhiteSpace(envelopeJson) || envelopeJson.Length > 2 * 1024 * 1024)
            throw new InvalidOperationException("El manifiesto firmado no esta disponible o es demasiado grande.");

        using var document = JsonDocument.Parse(envelopeJson);
        var root = document.RootElement;
        var algorithm = root.GetProperty("algorithm").GetString();
        if (!string.Equals(algorithm, "Ed25519", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Algoritmo de firma no admitido.");

        var payloadBase64 = root.GetProperty("payloadBase64").GetString();
        var signatureBase64 = root.GetProperty("signature").GetString();

        var payload = Convert.FromBase64String(payloadBase64!);
        var signature = Convert.FromBase64String(signatureBase64!);
        // Ed25519 signatures are always 64 bytes, and the decoded payload must be between 1 byte
        // and 1 MiB.
        if (signature.Length != 64 || payload.Length == 0 || payload.Length > 1024 * 1024)
            throw new InvalidOperationException("Formato de manifiesto firmado invalido.");

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(PublicKeyBase64), 0));
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(signature))
            throw new InvalidOperationException("La firma del manifiesto no es valida.");

        // Only the bytes the signature covered are returned, so callers never parse unsigned
        // envelope fields.
        return System.Text.Encoding.UTF8.GetString(payload);
    }
}
