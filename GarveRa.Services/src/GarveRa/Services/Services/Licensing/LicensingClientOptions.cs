using System.ComponentModel.DataAnnotations;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Desktop client configuration for the public licensing API.
/// </summary>
public sealed class LicensingClientOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string SectionName = "Licensing";

    [Required]
    public string BaseUrl { get; set; } = string.Empty;

    public string AppVersion { get; set; } = "1.0.0";

    public List<LicensingSigningPublicKeyOptions> SigningPublicKeys { get; set; } = [];

    /// <summary>
    /// API key used for desktop subscription verification.
    /// </summary>
    public string DesktopSubscriptionVerificationApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Number of days a cached verification result is meant to stay usable; the caches below do not
    /// read it themselves.
    /// </summary>
    public int SubscriptionVerificationCacheDays { get; set; } = 7;
}

public sealed class LicensingSigningPublicKeyOptions
{
    public string KeyId { get; set; } = string.Empty;

    /// <summary>PEM-encoded public key.</summary>
    public string PublicKeyPem { get; set; } = string.Empty;
}
