namespace GarveRa.Core.Contracts.Desktop;

/// <summary>Populates desktop background poll metadata after a successful entitlement refresh.</summary>
public interface IDesktopLicenseStatusPollSeeder
{
    /// <summary>
    /// The envelope subject must match the expected normalized email.
    /// </summary>
    void SeedFromVerifiedEnvelope(SignedDesktopLicenseStatusDto envelope, string expectedSubjectEmailNormalized);
}
