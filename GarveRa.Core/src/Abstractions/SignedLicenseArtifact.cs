namespace GarveRa.Core.Abstractions;

/// <summary>
/// Base64url (no padding) RFC 4648 encodings of the exact signed payload bytes and signature.
/// </summary>
public sealed record SignedLicenseArtifact(string PayloadBase64Url, string SignatureBase64Url, string KeyId);
