/*
 * Holds the stored billing-period tokens and turns a stored value into a display label, ignoring
 * case and surrounding whitespace.
 */
namespace GarveRa.Core.Utilities;

/// <summary>
/// Canonical persisted tokens for <c>Licenses.StripeBillingPeriod</c> (Pro Stripe prices only).
/// </summary>
public static class StripeBillingPeriodStorage
{
    public const string Monthly = "monthly";
    public const string Yearly = "yearly";
    public const string ThreeYearly = "three_yearly";

    public static string? ToDisplayLabel(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return null;

        // For example, " Three_Yearly " maps to "Every 3 years", while unknown tokens and blanks
        // return null instead of the raw value.
        return stored.Trim().ToLowerInvariant() switch
        {
            Monthly => "Monthly",
            Yearly => "Yearly",
            ThreeYearly => "Every 3 years",
            _ => null
        };
    }
}
