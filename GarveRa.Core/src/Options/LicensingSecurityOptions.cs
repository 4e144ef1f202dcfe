namespace GarveRa.Core.Options;

public sealed class LicensingSecurityOptions
{
    /// <summary>
    /// Configuration section name these settings bind from.
    /// </summary>
    public const string SectionName = "Licensing";

    /// <summary>
    /// Secret for operator endpoints (provisioning, revoke, seat listing). Must be rotated for production.
    /// </summary>
    public string AdminApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Optional secret for desktop subscription resolution (<c>X-Telrenor-Desktop-Api-Key</c>).
    /// Leave empty to allow only procurement email lookup without server secret.
    /// </summary>
    public string DesktopSubscriptionVerificationApiKey { get; set; } = string.Empty;
}
