using GarveRa.Licensing.Contracts;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Current licensing status exposed to UI and services.
/// </summary>
public sealed record LicenseState(
    LicenseStatus Status,
    string? LicenseId,
    string? CustomerName,
    string? PlanName,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? LastValidatedAt,
    DateTimeOffset? NextValidationDueAt,
    int? GracePeriodDaysRemaining,
    string? StatusMessage,
    int? MaxActivations = null,
    int? ActiveActivationCount = null,
    string? CustomerEmail = null,
    string? StripeBillingPeriod = null,
    string? StripeCustomerId = null,
    string? StripeInvoiceId = null,
    string? StripePaymentIntentId = null,
    string? StripeSubscriptionId = null,
    string? StripeSubscriptionStatus = null,
    string? SubscriptionStatus = null,
    IReadOnlyList<string>? SignedPayloadFeatures = null)
{
    /// <summary>Free tier singleton.</summary>
    public static LicenseState Free { get; } = new(
        Status: LicenseStatus.Free,
        LicenseId: null,
        CustomerName: null,
        PlanName: null,
        IssuedAt: null,
        ExpiresAt: null,
        LastValidatedAt: null,
        NextValidationDueAt: null,
        GracePeriodDaysRemaining: null,
        StatusMessage: "You are using the free version. Activate a license to unlock all features.");
}
