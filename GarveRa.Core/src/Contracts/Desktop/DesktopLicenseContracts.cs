using System;
using System.Text.Json.Serialization;

namespace GarveRa.Core.Contracts.Desktop;

/// <summary>
/// User-facing license snapshot as a plain DTO.
/// </summary>
public sealed record DesktopLicenseStatusDto(
    string? Plan,
    string? SubscriptionStatus,
    string? StripeSubscriptionId,
    string? StripeSubscriptionStatus,
    string? StripeBillingPeriod,
    bool HasActiveSubscription);

/// <summary>
/// Subscription is nullable, so a sync reply can carry the account identity without any signed
/// licence.
/// </summary>
public sealed record DesktopAccountSyncResponse(
    Guid UserId,
    string? Email,
    string? StripeCustomerId,
    SignedDesktopLicenseStatusDto? Subscription);

/// <summary>
/// Url is nullable; callers must handle a reply with no link.
/// </summary>
public sealed record DesktopBillingUrlResponse(string? Url);

/// <summary>
/// ClientSecret is nullable and carries a payment session secret.
/// </summary>
public sealed record DesktopCustomerSessionResponse(string? ClientSecret);

/// <summary>
/// Persisted snapshot of a signed license envelope.
/// </summary>
/// <param name="Envelope">The signed license envelope.</param>
/// <param name="SavedAtUtc">When the snapshot was saved.</param>
/// <param name="LastFreshActiveAttestationUtc">Last UTC instant of a fresh attestation, if any.</param>
/// <param name="LastActivePlan">Plan that belongs to <paramref name="LastFreshActiveAttestationUtc"/>.</param>
public sealed record DesktopLicenseStatusCacheSnapshot(
    SignedDesktopLicenseStatusDto? Envelope,
    DateTimeOffset SavedAtUtc,
    DateTimeOffset? LastFreshActiveAttestationUtc = null,
    string? LastActivePlan = null);

/// <summary>
/// Wire shape of the signed licence payload; the JsonPropertyName attributes fix the camelCase
/// keys, so renaming a property here leaves the serialized form unchanged. IssuedAtUtc plus
/// TtlSeconds gives the validity window, e.g. issued 12:00 with 3600 seconds lasts until 13:00.
/// </summary>
public sealed record DesktopLicenseStatusPayloadDto(
    [property: JsonPropertyName("subjectEmailNormalized")] string? SubjectEmailNormalized,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("subscriptionStatus")] string? SubscriptionStatus,
    [property: JsonPropertyName("stripeSubscriptionId")] string? StripeSubscriptionId,
    [property: JsonPropertyName("stripeSubscriptionStatus")] string? StripeSubscriptionStatus,
    [property: JsonPropertyName("stripeBillingPeriod")] string? StripeBillingPeriod,
    [property: JsonPropertyName("hasActiveSubscription")] bool HasActiveSubscription,
    [property: JsonPropertyName("issuedAtUtc")] DateTime IssuedAtUtc,
    [property: JsonPropertyName("ttlSeconds")] int TtlSeconds);
