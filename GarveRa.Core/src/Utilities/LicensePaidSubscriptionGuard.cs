using GarveRa.Domain.Entities;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Utilities;

/// <summary>Paid licenses backed by a Stripe subscription only.</summary>
public static class LicensePaidSubscriptionGuard
{
    /// <summary>
    /// A Paid license with an empty or whitespace subscription id does not count, so manually issued
    /// Paid licenses are excluded.
    /// </summary>
    public static bool IsStripeBackedPaidSeat(License license) =>
        license.Plan == LicensePlan.Paid && !string.IsNullOrWhiteSpace(license.StripeSubscriptionId);
}
