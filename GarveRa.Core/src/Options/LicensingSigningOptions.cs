namespace GarveRa.Core.Options;

public sealed class LicensingSigningOptions
{
    /// <summary>
    /// PEM-encoded RSA PKCS#8 private key.
    /// </summary>
    public string PrivateKeyPem { get; set; } = string.Empty;

    /// <summary>
    /// Stable identifier of the signing key.
    /// </summary>
    public string KeyId { get; set; } = "v1";
}
