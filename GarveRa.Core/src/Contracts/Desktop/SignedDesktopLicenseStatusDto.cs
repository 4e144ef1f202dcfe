/*
 * A license status payload with its signature and signing key identifier.
 */
namespace GarveRa.Core.Contracts.Desktop;

public sealed record SignedDesktopLicenseStatusDto(string Payload, string Signature, string KeyId);
