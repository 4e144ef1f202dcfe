using GarveRa.Domain.Entities;
using GarveRa.Domain.Enums;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Utilities;

public static class LicenseStatusHelper
{
    /// <summary>
    /// Client-facing normalized license state (desktop verification, account views).
    /// Terminal denial (<c>canceled</c> / <c>inactive</c>) wins over expiry; expiry wins over <c>past_due</c>.
    /// </summary>
    public static string GetClientStatus(License license, DateTime utcNow)
    {
        // Order matters: a canceled license past its expiry still reports "canceled", and an
        // expired past-due license reports "expired".
        if (SubscriptionStatusPolicy.IsTerminalAccessDenied(license.Status))
            return license.Status == SubscriptionStatus.Canceled ? "canceled" : "inactive";

        // Expiry is inclusive; a license whose ExpiresAtUtc equals utcNow is already expired. A
        // null expiry never expires.
        if (license.ExpiresAtUtc is { } exp && exp <= utcNow)
            return "expired";

        // Free licenses never report "past_due", even when their stored status is PastDue.
        if (license.Plan == LicensePlan.Paid && IsDelinquentSubscription(license))
            return "past_due";

        return "active";
    }

    /// <summary>
    /// Past-due renewal states (<see cref="SubscriptionStatus.PastDue"/> or Stripe <c>past_due</c> / <c>unpaid</c>).
    /// Used for in-app renewal nudges without overloading the machine <c>status</c> field.
    /// </summary>
    public static bool IsDelinquentSubscription(License license)
    {
        if (license.Status == SubscriptionStatus.PastDue)
            return true;

        // The raw Stripe string is checked too, so a stale enum status still flags delinquency;
        // null yields false.
        var stripe = license.StripeSubscriptionStatus?.Trim().ToLowerInvariant();
        return stripe is "past_due" or "unpaid";
    }

    /// <summary>Legacy callers; prefer <see cref="GetClientStatus"/> for UI-visible normalized state.</summary>
    public static bool IsExpired(License license, DateTime utcNow)
    {
        return license.ExpiresAtUtc is { } exp && exp <= utcNow;
    }
}
