namespace GarveRa.Domain.Enums;

/// <summary>
/// Values mirror Stripe's subscription status.
/// </summary>
public enum SubscriptionStatus
{
    /// <summary>
    /// Numbers are stored, so keep them fixed when adding Stripe states.
    /// </summary>
    Active = 0,
    Canceled = 1,
    Trialing = 2,
    PastDue = 3,
    Unpaid = 4,
    Incomplete = 5,
    IncompleteExpired = 6,
    Paused = 7,
}
