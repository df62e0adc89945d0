/*
 * Builds and checks a signed proof that ties a session public key to a device identity, a session,
 * a requester and a host. Sign signs a newline-joined message with the identity ECDSA key using
 * SHA-256. It then packs the session key, the identity's public key and the signature into JSON,
 * Base64-encodes it and adds the prefix. Verify undoes each step and returns the session key's
 * Base64 text only when the identity, the signature and the key all pass.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvivio.Remote.Core;

/// <summary>Prova assinada de consentimento local explícito para uma chave de sessão.</summary>
internal static class ConsentHandshake
{
    internal const string Prefix = "consent-v1:";
    internal const string Context = "Zalvivio explicit local consent v1";

    /// <summary>
    /// Both sides must build these bytes in the same field order; session, requester and host are
    /// not carried in the proof, so a proof made for a different value of any of them fails
    /// verification.
    /// </summary>
    private static byte[] Message(string key, string session, string requester, string host) =>
        Encoding.UTF8.GetBytes($"{Context}\n{session}\n{requester}\n{host}\n{key}");
    internal static string Sign(ECDsa identity, string key, string session, string requester, string host) =>
        Prefix + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Proof(key,
            Convert.ToBase64String(identity.ExportSubjectPublicKeyInfo()),
            Convert.ToBase64String(identity.SignData(Message(key, session, requester, host), HashAlgorithmName.SHA256))),
            Protocol.Json));
    internal static string? Verify(string value, string? expectedDevice, string session, string requester, string host)
    {
        // Malformed Base64, JSON or key data are all reported to callers as
        // CryptographicException.
        try { return VerifyProof(value, expectedDevice, session, requester, host); }
        catch (Exception x) when (x is FormatException or JsonException or ArgumentException)
        {
            throw new CryptographicException("Pedido de aceite inválido.", x);
        }
    }
    private static string? VerifyProof(string value, string? expectedDevice, string session, string requester, string host)
    {
        // The 1024-character cap is checked before any decoding, so oversized input is never
        // parsed.
        if (!value.StartsWith(Prefix, StringComparison.Ordinal) || value.Length > 1024)
            throw new CryptographicException("Solicitação de aceite inválida.");
        var proof = JsonSerializer.Deserialize<Proof>(Convert.FromBase64String(value[Prefix.Length..]), Protocol.Json)
            ?? throw new CryptographicException();
        var identity = Convert.FromBase64String(proof.Identity);
        using var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(identity, out var identityRead);
        // Requiring all bytes to be consumed rejects SPKI data followed by extra bytes; the
        // identity must also match expectedDevice before the signature is checked.
        if (identityRead != identity.Length || Protocol.DeviceId(identity) != expectedDevice ||
            !verifier.VerifyData(Message(proof.Key, session, requester, host), Convert.FromBase64String(proof.Signature),
                HashAlgorithmName.SHA256)) throw new CryptographicException("Identidade do pedido de aceite inválida.");
        using var key = ECDiffieHellman.Create();
        var keyBytes = Convert.FromBase64String(proof.Key);
        key.ImportSubjectPublicKeyInfo(keyBytes, out var read);
        // Only a 256-bit EC key whose encoding is fully consumed is accepted; the original Base64
        // string is returned, not a re-export.
        return read != keyBytes.Length || key.KeySize != 256
            ? throw new CryptographicException("Chave de sessão inválida.") : proof.Key;
    }

    private sealed record Proof(string Key, string Identity, string Signature);
}
