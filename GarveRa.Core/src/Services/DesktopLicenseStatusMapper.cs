/*
 * Reduces a list of account license DTOs to the single status the desktop receives. The result is
 * Free when the list is empty or nothing is picked; otherwise it carries the picked license's
 * plan, status and trimmed Stripe fields. HasActiveSubscription needs a Paid plan, a non-blank
 * subscription id and a status that allows an operational seat.
 */
using System.Text.Json;
using GarveRa.Core.Contracts.Account;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Core.Utilities;
using GarveRa.Domain.Enums;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Services;

/// <summary>
/// Maps user-scoped license rows into the desktop-verification contract without exposing
/// <c>licenseId</c> (that remains on <see cref="AccountLicenseDto"/>).
/// </summary>
public static class DesktopLicenseStatusMapper
{
    public static DesktopLicenseStatusDto ToStatusDto(IReadOnlyList<AccountLicenseDto> licenses)
    {
        // Empty input skips the picker and returns the same Free status as the no-pick branch
        // below.
        if (licenses.Count == 0)
        {
            return new DesktopLicenseStatusDto(
                Plan: "Free",
                SubscriptionStatus: "Free",
                StripeSubscriptionId: null,
                StripeSubscriptionStatus: null,
                StripeBillingPeriod: null,
                HasActiveSubscription: false);
        }

        var picked = LicenseActivationPickHelper.PickLicenseForSubscriptionUi(licenses);
        if (picked is null)
        {
            return new DesktopLicenseStatusDto(
                Plan: "Free",
                SubscriptionStatus: "Free",
                StripeSubscriptionId: null,
                StripeSubscriptionStatus: null,
                StripeBillingPeriod: null,
                HasActiveSubscription: false);
        }

        // A plan string that does not parse falls back to Free, which forces HasActiveSubscription
        // to false while Plan still echoes the original string.
        if (!Enum.TryParse(picked.Plan, ignoreCase: true, out LicensePlan plan))
            plan = LicensePlan.Free;

        // Blank Stripe fields become null, and the signing serializer drops nulls, so they are
        // left out of the signed payload; for example, a Paid plan with id " sub_1 " and status
        // PastDue gives id "sub_1" and HasActiveSubscription true, while Canceled gives false.
        return new DesktopLicenseStatusDto(
            Plan: picked.Plan,
            SubscriptionStatus: picked.Status.ToString(),
            StripeSubscriptionId: string.IsNullOrWhiteSpace(picked.StripeSubscriptionId)
                ? null
                : picked.StripeSubscriptionId.Trim(),
            StripeSubscriptionStatus: string.IsNullOrWhiteSpace(picked.StripeSubscriptionStatus)
                ? null
                : picked.StripeSubscriptionStatus.Trim(),
            StripeBillingPeriod: string.IsNullOrWhiteSpace(picked.StripeBillingPeriod)
                ? null
                : picked.StripeBillingPeriod.Trim(),
            HasActiveSubscription: plan == LicensePlan.Paid
                                   && !string.IsNullOrWhiteSpace(picked.StripeSubscriptionId)
                                   && SubscriptionStatusPolicy.AllowsOperationalSeat(picked.Status));
    }
}
