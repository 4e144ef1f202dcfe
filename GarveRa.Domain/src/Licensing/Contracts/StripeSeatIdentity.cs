namespace GarveRa.Licensing.Contracts;

/// <summary>
/// The Stripe/payer fields that identify a paid seat.
/// </summary>
public sealed record StripeSeatIdentity(
    string? StripeSubscriptionId,
    string? StripeCustomerId,
    string? StripeSubscriptionStatus,
    string? CustomerEmail);
