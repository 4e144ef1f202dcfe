/*
 * Declares license lookups by id, owning user, Stripe invoice or subscription, and normalized
 * customer email, plus insertion. Id lookups return a nullable License, and every list query
 * returns a read-only list.
 */
using GarveRa.Domain.Entities;

namespace GarveRa.Core.Abstractions;

public interface ILicenseRepository
{
    Task<License?> GetByIdAsync(Guid id, CancellationToken cancellationToken);

    Task<License?> GetByIdTrackedAsync(Guid id, CancellationToken cancellationToken);

    Task<IReadOnlyList<License>> ListByAspNetUserIdAsync(Guid aspNetUserId, CancellationToken cancellationToken);

    /// <summary>
    /// The result is a list, so one Stripe invoice id can map to several licenses.
    /// </summary>
    Task<IReadOnlyList<License>> ListByStripeInvoiceIdAsync(string stripeInvoiceId, CancellationToken cancellationToken);

    Task<IReadOnlyList<License>> ListTrackedByStripeSubscriptionIdAsync(
        string stripeSubscriptionId,
        CancellationToken cancellationToken);

    /// <summary>Licenses to refresh for periodic Stripe subscription reconciliation.</summary>
    Task<IReadOnlyList<License>> ListTrackedActivePaidWithStripeSubscriptionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Both email queries take an email that is already normalized, so callers must normalize it
    /// before calling.
    /// </summary>
    Task<IReadOnlyList<License>> FindLinkCandidatesByCustomerEmailAsync(
        string normalizedEmail,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<License>> ListByNormalizedCustomerEmailAsync(
        string normalizedEmail,
        CancellationToken cancellationToken);

    Task AddAsync(License license, CancellationToken cancellationToken);
}
