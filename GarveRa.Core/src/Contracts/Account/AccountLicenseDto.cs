/*
 * Carries the account view of one license: customer, plan, features, seat limit and active count,
 * status, issue and optional expiry times, and optional Stripe identifiers.
 */
using GarveRa.Domain.Enums;

namespace GarveRa.Core.Contracts.Account;

public sealed record AccountLicenseDto(
    Guid LicenseId,
    string CustomerName,
    string CustomerEmail,
    string Plan,
    IReadOnlyList<string> Features,
    int MaxActivations,
    int ActiveActivationCount,
    SubscriptionStatus Status,
    DateTime IssuedAtUtc,
    DateTime? ExpiresAtUtc,
    string? StripeCustomerId,
    string? StripeInvoiceId,
    string? StripePaymentIntentId,
    string? StripeSubscriptionId,
    string? StripeSubscriptionStatus,
    string? StripeBillingPeriod);
