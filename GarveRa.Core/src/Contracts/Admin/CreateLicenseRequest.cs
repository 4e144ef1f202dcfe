using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Contracts.Admin
{
    /// <summary>
    /// Request model for manually creating a license.
    /// </summary>
    public sealed record CreateLicenseRequest(
        string CustomerName,
        string CustomerEmail,
        LicensePlan Plan,
        DateTime? ExpiresAtUtc,
        string? Notes,
        int Quantity = 1,
        string? StripeCustomerId = null,
        string? StripeInvoiceId = null,
        string? StripePaymentIntentId = null,
        string? StripeSubscriptionId = null,
        string? StripeSubscriptionStatus = null,
        string? StripeBillingPeriod = null,
        Guid? AspNetUserId = null,
        int? MaxActivations = null);

    /// <summary>
    /// Result of a successful license creation.
    /// </summary>
    public sealed record CreatedLicenseEntry(
        Guid LicenseId,
        DateTime IssuedAtUtc,
        DateTime? ExpiresAtUtc);

    /// <summary>Aggregate result when creating multiple licenses in a single request.</summary>
    public sealed record CreateLicensesResponse(
        IReadOnlyList<CreatedLicenseEntry> Licenses);
}
