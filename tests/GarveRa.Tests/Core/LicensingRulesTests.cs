/*
 * Checks the pure rules under the licensing services: the status text shown to clients, what each
 * subscription status permits, parsing status strings, choosing the license behind activation,
 * building the activation seat, and plan limits and features. Every case measures against one
 * fixed instant, Now, so expiry is written as a number of days from it. Dto builds account
 * licenses with valid defaults, and each case overrides only the fields it needs.
 */
using GarveRa.Core.Contracts.Account;
using GarveRa.Core.Services;
using GarveRa.Core.Utilities;
using GarveRa.Domain.Entities;
using GarveRa.Domain.Enums;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Tests.Core;

/// <summary>The rules the licensing jobs rest on.</summary>
public class LicensingRulesTests
{
    /// <summary>
    /// Fixed reference instant. Expiry offsets in the cases are days relative to it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Canceled wins even over a past expiry, and Unpaid reads inactive. An expiry equal to Now
    /// already counts as expired. A stored status text of " Unpaid " is trimmed and matched without
    /// case, giving past_due. The Free plan reads active whatever its status.
    /// </summary>
    [Theory]
    [InlineData(SubscriptionStatus.Canceled, LicensePlan.Paid, -1, null, "canceled")]
    [InlineData(SubscriptionStatus.Unpaid, LicensePlan.Paid, null, null, "inactive")]
    [InlineData(SubscriptionStatus.PastDue, LicensePlan.Paid, -1, null, "expired")]
    [InlineData(SubscriptionStatus.Active, LicensePlan.Paid, 0, null, "expired")]
    [InlineData(SubscriptionStatus.PastDue, LicensePlan.Paid, 1, null, "past_due")]
    [InlineData(SubscriptionStatus.Active, LicensePlan.Paid, null, " Unpaid ", "past_due")]
    [InlineData(SubscriptionStatus.PastDue, LicensePlan.Free, null, null, "active")]
    [InlineData(SubscriptionStatus.Trialing, LicensePlan.Paid, 1, "trialing", "active")]
    public void Client_status_puts_terminal_before_expired_before_past_due(
        SubscriptionStatus status, LicensePlan plan, int? expiresInDays, string? stripeStatus, string expected)
    {
        var license = new License
        {
            Status = status, Plan = plan, StripeSubscriptionStatus = stripeStatus,
            ExpiresAtUtc = expiresInDays is { } d ? Now.AddDays(d) : null,
        };

        Assert.Equal(expected, LicenseStatusHelper.GetClientStatus(license, Now));
    }

    /// <summary>
    /// Columns: allows an operational seat, blocks a paid seat, denies access for good. Exactly one
    /// of the three is true in every row.
    /// </summary>
    [Theory]
    [InlineData(SubscriptionStatus.Active, true, false, false)]
    [InlineData(SubscriptionStatus.Trialing, true, false, false)]
    [InlineData(SubscriptionStatus.PastDue, true, false, false)]
    [InlineData(SubscriptionStatus.Canceled, false, false, true)]
    [InlineData(SubscriptionStatus.Unpaid, false, false, true)]
    [InlineData(SubscriptionStatus.Incomplete, false, true, false)]
    [InlineData(SubscriptionStatus.IncompleteExpired, false, false, true)]
    [InlineData(SubscriptionStatus.Paused, false, true, false)]
    public void Subscription_status_policy(SubscriptionStatus status, bool operational, bool blocksPaid, bool terminal)
    {
        Assert.Equal(operational, SubscriptionStatusPolicy.AllowsOperationalSeat(status));
        Assert.Equal(blocksPaid, SubscriptionStatusPolicy.BlocksPaidSeat(status));
        Assert.Equal(terminal, SubscriptionStatusPolicy.IsTerminalAccessDenied(status));
    }

    /// <summary>
    /// Parsing trims and ignores case, so " Past_Due " and "PAUSED" both map.
    /// </summary>
    [Theory]
    [InlineData(" Past_Due ", SubscriptionStatus.PastDue)]
    [InlineData("trialing", SubscriptionStatus.Trialing)]
    [InlineData("canceled", SubscriptionStatus.Canceled)]
    [InlineData("incomplete", SubscriptionStatus.Incomplete)]
    [InlineData("incomplete_expired", SubscriptionStatus.IncompleteExpired)]
    [InlineData("PAUSED", SubscriptionStatus.Paused)]
    public void Stripe_status_maps_case_and_space_insensitively(string stripe, SubscriptionStatus expected) =>
        Assert.Equal(expected, StripeSubscriptionStatusMapper.Parse(stripe));

    /// <summary>
    /// Null and the spelling "cancelled" are unknown: TryParse returns false and Parse throws
    /// InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("cancelled")]
    public void Stripe_status_unknown_is_refused(string? stripe)
    {
        Assert.False(StripeSubscriptionStatusMapper.TryParse(stripe, out _));
        Assert.Throws<InvalidOperationException>(() => StripeSubscriptionStatusMapper.Parse(stripe!));
    }

    /// <summary>
    /// The defaults describe an operational paid license. The customer id carries spaces so that
    /// trimming shows in the built seat.
    /// </summary>
    private static AccountLicenseDto Dto(string plan = "Paid", SubscriptionStatus status = SubscriptionStatus.Active,
        string? subscriptionId = "sub_1", string? customerId = " cus_1 ", string? stripeStatus = "active", string email = "a@b.com") =>
        new(Guid.NewGuid(), "C", email, plan, [], 1, 0, status, Now, null, customerId, null, null, subscriptionId, stripeStatus, null);

    [Fact]
    public void Pick_prefers_the_newest_licence_with_a_subscription_else_the_newest()
    {
        var plain = Dto(subscriptionId: null);
        var subscribed = Dto();

        // All issue times equal Now, so the first entry with a subscription wins over a later one.
        Assert.Same(subscribed, LicenseActivationPickHelper.PickLicenseForSubscriptionUi([plain, subscribed, Dto()]));
        // A whitespace subscription id counts as none, so the first entry is returned as the
        // fallback.
        Assert.Same(plain, LicenseActivationPickHelper.PickLicenseForSubscriptionUi([plain, Dto(subscriptionId: " ")]));
        Assert.Null(LicenseActivationPickHelper.PickLicenseForSubscriptionUi([]));
    }

    /// <summary>
    /// Each row breaks one requirement and gives the start of the expected message: a plan other
    /// than Paid, a terminal status, or a blank customer id, subscription status or email.
    /// </summary>
    public static TheoryData<AccountLicenseDto, string> RefusedSeats => new()
    {
        { Dto(plan: "Free"), "A Paid" },
        { Dto(plan: "Gold"), "A Paid" },
        { Dto(status: SubscriptionStatus.Canceled), "Your subscription" },
        { Dto(customerId: " "), "License is missing" },
        { Dto(stripeStatus: null), "License is missing" },
        { Dto(email: ""), "License is missing" },
    };

    [Theory]
    [MemberData(nameof(RefusedSeats))]
    public void Activation_seat_is_refused_without_an_operational_paid_subscription(AccountLicenseDto license, string error)
    {
        Assert.False(LicenseActivationPickHelper.TryBuildStripeSeatForActivation(license, out var seat, out var message));
        Assert.Null(seat);
        Assert.StartsWith(error, message);
    }

    [Fact]
    public void Activation_seat_is_built_trimmed_for_a_paid_subscription()
    {
        // The plan name matches without case, PastDue still allows a seat, and the customer id
        // comes back trimmed.
        Assert.True(LicenseActivationPickHelper.TryBuildStripeSeatForActivation(Dto(plan: "paid", status: SubscriptionStatus.PastDue), out var seat, out _));
        Assert.Equal(new StripeSeatIdentity("sub_1", "cus_1", "active", "a@b.com"), seat);
    }

    [Fact]
    public void Plan_limits_cap_free_and_leave_paid_unlimited()
    {
        // Free limits in order: import rows, rows deleted, restore items, fuzzy results, export
        // rows.
        Assert.Equal([10, 5, 5, 5, 10], Limits(LicensePlan.Free));
        Assert.All(Limits(LicensePlan.Paid), limit => Assert.Null(limit));
        Assert.Empty(LicensePlanFeatureCatalog.GetFeatures(LicensePlan.Free));
        Assert.Equal([AppFeature.UserTemplates, AppFeature.CrossListDuplicateComparison], LicensePlanFeatureCatalog.GetFeatures(LicensePlan.Paid));
    }

    private static int?[] Limits(LicensePlan plan) =>
    [
        LicensePlanLimits.GetMaxImportRowsPerImport(plan), LicensePlanLimits.GetMaxRowsDeletedPerRun(plan),
        LicensePlanLimits.GetMaxRestoreItemsPerRun(plan), LicensePlanLimits.GetMaxFuzzyFindResults(plan),
        LicensePlanLimits.GetMaxExportRows(plan),
    ];

    [Fact]
    public void Unknown_plan_throws_instead_of_unlocking_or_limiting_nothing()
    {
        // An undefined plan value must make both lookups throw rather than return a default.
        var unknown = (LicensePlan)7;
        Assert.Throws<ArgumentOutOfRangeException>(() => LicensePlanFeatureCatalog.GetFeatures(unknown));
        // Limits throws at its first lookup, GetMaxImportRowsPerImport, before building the array.
        Assert.Throws<ArgumentOutOfRangeException>(() => Limits(unknown));
    }
}
