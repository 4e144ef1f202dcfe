/*
 * Converts Stripe subscription status strings into the SubscriptionStatus enum; TryParse holds the
 * mapping and Parse wraps it, throwing on anything unrecognised.
 */
using GarveRa.Domain.Enums;

namespace GarveRa.Core.Utilities;

public static class StripeSubscriptionStatusMapper
{
    public static SubscriptionStatus Parse(string stripeStatus)
    {
        // Parse throws InvalidOperationException for unknown, null or blank input, so TryParse is
        // the choice wherever the input may be new or missing.
        if (TryParse(stripeStatus, out var s))
            return s;

        throw new InvalidOperationException($"Unknown Stripe subscription status: {stripeStatus}");
    }

    public static bool TryParse(string? stripeStatus, out SubscriptionStatus status)
    {
        // The input is trimmed and lower-cased first, so " Past_Due " maps to PastDue; null
        // matches no case and falls to default.
        switch (stripeStatus?.Trim().ToLowerInvariant())
        {
            case "trialing":
                status = SubscriptionStatus.Trialing;
                return true;
            case "active":
                status = SubscriptionStatus.Active;
                return true;
            case "past_due":
                status = SubscriptionStatus.PastDue;
                return true;
            case "canceled":
                status = SubscriptionStatus.Canceled;
                return true;
            case "unpaid":
                status = SubscriptionStatus.Unpaid;
                return true;
            case "incomplete":
                status = SubscriptionStatus.Incomplete;
                return true;
            case "incomplete_expired":
                status = SubscriptionStatus.IncompleteExpired;
                return true;
            case "paused":
                status = SubscriptionStatus.Paused;
                return true;
            default:
                // On failure, status holds the enum's default value and has no meaning when false
                // is returned.
                status = default;
                return false;
        }
    }
}
