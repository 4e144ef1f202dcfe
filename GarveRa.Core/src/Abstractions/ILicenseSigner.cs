namespace GarveRa.Core.Abstractions;

/// <summary>
/// Produces the artifact whose payload bytes must be verified exactly as signed.
/// </summary>
public interface ILicenseSigner
{
    /// <summary>Signs RFC 8785 canonical JSON UTF-8 bytes with Ed25519 and returns base64url tokens.</summary>
    SignedLicenseArtifact SignCanonicalPayload(string canonicalJsonPayloadUtf8);
}
