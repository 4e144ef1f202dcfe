using GarveRa.Licensing.Contracts;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Answers whether the signed-in Microsoft user has a verified subscription.
/// </summary>
public interface ISubscriptionEntitlementSource
{
    bool HasActiveSubscription { get; }

    LicensePlan EffectivePlan { get; }

    /// <summary>
    /// Raised when HasActiveSubscription or EffectivePlan may have changed, so listeners re-read
    /// both.
    /// </summary>
    event EventHandler Changed;
}
