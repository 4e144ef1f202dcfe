using GarveRa.Domain.Enums;

namespace GarveRa.Core.Utilities;

/// <summary>
/// Central commercial rules for <see cref="SubscriptionStatus"/>.
/// </summary>
public static class SubscriptionStatusPolicy
{
    /// <summary>True when the Pro seat may consume an operational activation slot.</summary>
    public static bool AllowsOperationalSeat(SubscriptionStatus status) =>
        status is SubscriptionStatus.Active or SubscriptionStatus.Trialing or SubscriptionStatus.PastDue;

    /// <summary>Stripe: <c>paused</c> or <c>incomplete</c> — no paid operational entitlement.</summary>
    public static bool BlocksPaidSeat(SubscriptionStatus status) =>
        status is SubscriptionStatus.Incomplete or SubscriptionStatus.Paused;

    /// <summary>True when access is denied outright (client status <c>inactive</c> / <c>canceled</c>).</summary>
    public static bool IsTerminalAccessDenied(SubscriptionStatus status) =>
        status is SubscriptionStatus.Canceled or SubscriptionStatus.Unpaid or SubscriptionStatus.IncompleteExpired;

    /// <summary>Whether live Stripe subscription sync should clear a departure if this status is restored.</summary>
    public static bool ClearsStripeTerminationAudit(SubscriptionStatus status) =>
        status is SubscriptionStatus.Active or SubscriptionStatus.Trialing or SubscriptionStatus.PastDue;
}
