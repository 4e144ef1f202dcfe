/*
 * Holds RSA public keys indexed by key id, loaded once from the licensing options. It checks that
 * a base64url payload carries a valid RSA-PSS SHA-256 signature from the named key. The decoded
 * payload bytes are handed back only when verification succeeds. The keys are owned here and
 * released by Dispose, and any verification after that throws.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Verifies desktop license status envelopes (RSA-PSS over UTF-8 payload JSON).
/// </summary>
public sealed class LicenseSignatureVerifier : IDisposable
{
    private readonly Dictionary<string, RSA> _publicKeysByKeyId;
    private bool _disposed;

    public LicenseSignatureVerifier(IOptions<LicensingClientOptions> options)
    {
        var o = options.Value;
        _publicKeysByKeyId = new Dictionary<string, RSA>(StringComparer.Ordinal);

        foreach (var key in o.SigningPublicKeys)
        {
            // Entries with a blank id or PEM are skipped; ids are trimmed, and a repeated id keeps
            // the last key loaded.
            if (string.IsNullOrWhiteSpace(key.KeyId) || string.IsNullOrWhiteSpace(key.PublicKeyPem))
                continue;

            var rsa = RSA.Create();
            rsa.ImportFromPem(key.PublicKeyPem);
            _publicKeysByKeyId[key.KeyId.Trim()] = rsa;
        }
    }

    public bool TryVerifyEnvelope(
        string payloadBase64Url,
        string signatureBase64Url,
        string keyId,
        [NotNullWhen(true)] out byte[]? payloadUtf8Bytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        payloadUtf8Bytes = null;

        // Lookup is ordinal and case-sensitive after trimming; an unknown or blank id fails before
        // anything is decoded.
        if (string.IsNullOrWhiteSpace(keyId) || !_publicKeysByKeyId.TryGetValue(keyId.Trim(), out var publicKey))
            return false;

        byte[] payloadBytes;
        byte[] signatureBytes;
        // Malformed base64url in either part is reported as a failed verification rather than an
        // exception.
        try
        {
            payloadBytes = Base64UrlEncoding.DecodeToBytes(payloadBase64Url);
            signatureBytes = Base64UrlEncoding.DecodeToBytes(signatureBase64Url);
        }
        catch (FormatException)
        {
            return false;
        }

        var ok = publicKey.VerifyData(
            payloadBytes,
            signatureBytes,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);

        if (!ok)
            return false;

        payloadUtf8Bytes = payloadBytes;
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        foreach (var key in _publicKeysByKeyId.Values)
            key.Dispose();
    }
}
