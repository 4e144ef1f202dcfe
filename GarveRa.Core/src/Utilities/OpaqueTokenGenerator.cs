using System.Security.Cryptography;

namespace GarveRa.Core.Utilities;

/// <summary>
/// Generates short, opaque, single-use tokens suitable for embedding into email-verification links.
/// </summary>
public static class OpaqueTokenGenerator
{
    /// <summary>
    /// Random 32-byte value encoded as unpadded, URL-safe Base64 (43 characters). Uses
    /// <see cref="RandomNumberGenerator.Fill(Span{byte})"/> for cryptographically secure output.
    /// </summary>
    public static string CreateActivationToken32()
    {
        // 32 bytes encode to 44 Base64 characters with one '=' pad, which Encode strips, giving
        // 43.
        Span<byte> buffer = stackalloc byte[32];
        RandomNumberGenerator.Fill(buffer);
        return Base64Url.Encode(buffer);
    }
}
