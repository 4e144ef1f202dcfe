/*
 * Static helpers for desktop activation. One picks which account license to use when none is
 * named; the other two turn a license DTO into a StripeSeatIdentity with trimmed Stripe and email
 * fields. The activation builder first requires a Paid plan and a status that
 * SubscriptionStatusPolicy accepts for an operational seat. The refresh builder skips those checks
 * and only requires the four fields to be non-blank. Both report failure by returning false with a
 * user-facing message and leaving the seat null.
 */
using GarveRa.Core.Contracts.Account;
using GarveRa.Core.Utilities;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Services;

/// <summary>
/// Chooses the subscription row to use for desktop activation when no explicit license id is supplied.
/// </summary>
public static class LicenseActivationPickHelper
{
    /// <summary>
    /// Returns the first license, in the given order, that has a non-blank Stripe subscription id.
    /// If none has one it returns the first entry, and it returns null for an empty list. E.g. [no
    /// id, sub_A, sub_B] yields the sub_A entry.
    /// </summary>
    public static AccountLicenseDto? PickLicenseForSubscriptionUi(IReadOnlyList<AccountLicenseDto> licensesOrderedNewestFirst)
    {
        if (licensesOrderedNewestFirst.Count == 0)
        {
            return null;
        }

        foreach (var license in licensesOrderedNewestFirst)
        {
            if (!string.IsNullOrWhiteSpace(license.StripeSubscriptionId))
            {
                return license;
            }
        }

        return licensesOrderedNewestFirst[0];
    }

    public static bool TryBuildStripeSeatForActivation(
        AccountLicenseDto license,
        out StripeSeatIdentity? stripeSeat,
        out string errorMessage)
    {
        stripeSeat = null;
        errorMessage = string.Empty;

        // The plan string is parsed case-insensitively; a value that isn't a LicensePlan name
        // fails the same way as a non-Paid plan.
        if (!Enum.TryParse<LicensePlan>(license.Plan, ignoreCase: true, out var plan) ||
            plan != LicensePlan.Paid)
        {
            errorMessage = "A Paid subscription license is required for machine activation.";
            return false;
        }

        if (!SubscriptionStatusPolicy.AllowsOperationalSeat(license.Status))
        {
            errorMessage = "Your subscription is not active for licensing. Check billing or subscription status.";
            return false;
        }

        // All four values go into the seat identity, so a blank one is rejected here and is never
        // passed on as empty.
        if (string.IsNullOrWhiteSpace(license.StripeSubscriptionId) ||
            string.IsNullOrWhiteSpace(license.StripeCustomerId) ||
            string.IsNullOrWhiteSpace(license.StripeSubscriptionStatus) ||
            string.IsNullOrWhiteSpace(license.CustomerEmail))
        {
            errorMessage =
                "License is missing Stripe or email data; link your account or contact support.";
            return false;
        }

        stripeSeat = new StripeSeatIdentity(
            license.StripeSubscriptionId.Trim(),
            license.StripeCustomerId.Trim(),
            license.StripeSubscriptionStatus.Trim(),
            license.CustomerEmail.Trim());

        return true;
    }

    /// <summary>
    /// Builds a Stripe seat identity from subscription DTO when status is not yet trusted (e.g. token refresh).
    /// </summary>
    public static bool TryRefreshStripeSeatFromLicenseDto(
        AccountLicenseDto license,
        out StripeSeatIdentity? stripeSeat,
        out string errorMessage)
    {
        stripeSeat = null;
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(license.StripeSubscriptionId) ||
            string.IsNullOrWhiteSpace(license.StripeCustomerId) ||
            string.IsNullOrWhiteSpace(license.StripeSubscriptionStatus) ||
            string.IsNullOrWhiteSpace(license.CustomerEmail))
        {
            errorMessage = "License is missing Stripe or email data.";
            return false;
        }

        stripeSeat = new StripeSeatIdentity(
            license.StripeSubscriptionId.Trim(),
            license.StripeCustomerId.Trim(),
            license.StripeSubscriptionStatus.Trim(),
            license.CustomerEmail.Trim());

        return true;
    }
}
