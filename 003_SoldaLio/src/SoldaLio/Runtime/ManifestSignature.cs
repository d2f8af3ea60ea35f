/*
 * Checks a signed manifest envelope and returns its payload text. The envelope is JSON with
 * algorithm, payloadBase64 and signature. Only Ed25519 is accepted, the signature must be 64 bytes
 * and the payload 1 byte to 1 MiB, and BouncyCastle checks it against the embedded public key.
 * UpdateIdentity and SelfUpdateRecord are the plain data shapes that the journal and identity
 * checks read and write.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
#pragma warning disable CA1416
#pragma warning disable CA1031

namespace SoldaLio.Runtime;

public static class ManifestSignature
{
    public const string PublicKeyBase64 = "GYeyD5LzBPOwH2heLT8RtVMg0wuVBU8XW+kDuRxEd+Y=";
    public static string Verify(string envelopeJson)
    {
        // Blank input or input over 2 MiB characters is refused before parsing. A missing property
        // or bad base64 throws from GetProperty or Convert unwrapped.
        if (string.IsNullOrWhiteSpace(envelopeJson) || envelopeJson.Length > 2 * 1024 * 1024) throw new InvalidOperationException("El manifiesto firmado no esta disponible o es demasiado grande.");
        using var document=JsonDocument.Parse(envelopeJson);
        var root=document.RootElement;
        if(!string.Equals(root.GetProperty("algorithm").GetString(),"Ed25519",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Algoritmo de firma no admitido.");
        byte[] payload=Convert.FromBase64String(root.GetProperty("payloadBase64").GetString()!);
        byte[] signature=Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        if(signature.Length!=64||payload.Length==0||payload.Length>1024*1024) throw new InvalidOperationException("Formato de manifiesto firmado invalido.");
        var verifier=new Ed25519Signer(); verifier.Init(false,new Ed25519PublicKeyParameters(Convert.FromBase64String(PublicKeyBase64),0));
        verifier.BlockUpdate(payload,0,payload.Length); if(!verifier.VerifySignature(signature)) throw new InvalidOperationException("La firma del manifiesto no es valida.");
        return Encoding.UTF8.GetString(payload);
    }
}
public sealed class UpdateIdentity { public long Size { get; set; } public string Hash { get; set; }="";}
/// <summary>
/// Journal persisted as journal.json; State moves from prepared to applying to installed, then to
/// committed or rolledBack, and ReadRecord rejects any other value or a Format other than 1.
/// </summary>
public sealed class SelfUpdateRecord
{
    public int Format { get; set; } = 1;
    public string State { get; set; } = "prepared";
    public string Root { get; set; } = "";
    public int OwnerPid { get; set; }
    /// <summary>
    /// UTC ticks of the owner's start time, paired with OwnerPid so that a reused process id does
    /// not match.
    /// </summary>
    public long OwnerStarted { get; set; }
    public string Nonce { get; set; } = "";
    public string OldHash { get; set; } = "";
    public string NewHash { get; set; } = "";
    public long OldSize { get; set; }
    public long NewSize { get; set; }
}
