using System;
using GarveRa.Domain.Enums;

namespace GarveRa.Domain.Entities;

/// <summary>
/// A paid license. Validity is determined by Status.
/// </summary>
public sealed class License : BaseEntity
{
    /// <summary>Display name of the customer.</summary>
    public string CustomerName { get; set; } = string.Empty;

    /// <summary>
    /// Optional customer email.
    /// </summary>
    public string? CustomerEmail { get; set; }

    /// <summary>The product plan whose features are unlocked.</summary>
    public GarveRa.Licensing.Contracts.LicensePlan Plan { get; set; } = GarveRa.Licensing.Contracts.LicensePlan.Paid;

    /// <summary>JSON array of features the key unlocks. Empty array [] unlocks nothing (valid key, no features).</summary>
    public string FeaturesJson { get; set; } = "[]";

    /// <summary>
    /// Seat limit; LicenseSeatAssignment rows beyond it can be flagged IsOverage.
    /// </summary>
    public int MaxActivations { get; set; } = 1;

    /// <summary>
    /// Default is Active (zero), so a new license counts as active unless set otherwise.
    /// </summary>
    public SubscriptionStatus Status { get; set; }

    public DateTime IssuedAtUtc { get; set; }

    /// <summary>
    /// Null means the license does not expire by date.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>
    /// Set together with RevocationReason when the license is revoked.
    /// </summary>
    public DateTime? RevokedAtUtc { get; set; }

    public string? RevocationReason { get; set; }

    public string? Notes { get; set; }

    // ── Stripe (embedded payment + subscription) ──
    public string? StripeCustomerId { get; set; }

    public string? StripeInvoiceId { get; set; }

    public string? StripePaymentIntentId { get; set; }

    /// <summary>
    /// Mirrors StripeSeatIdentity, which groups these payer fields for a seat.
    /// </summary>
    public string? StripeSubscriptionId { get; set; }

    // Stripe's literal subscription status, kept alongside Status.
    public string? StripeSubscriptionStatus { get; set; }

    // Billing cadence of the Stripe subscription (e.g. monthly or yearly).
    public string? StripeBillingPeriod { get; set; }

    // The licensee's account identity (AspNetUsers.Id).
    public Guid? AspNetUserId { get; set; }
}
