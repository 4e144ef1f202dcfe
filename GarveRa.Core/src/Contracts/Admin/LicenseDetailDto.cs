using GarveRa.Domain.Enums;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Contracts.Admin
{
    /// <summary>
    /// Rich view of a single license, including the customer-contact fields.
    /// </summary>
    /// <param name="LicenseId">License identifier (GUID).</param>
    /// <param name="CustomerName">Customer name.</param>
    /// <param name="CustomerEmail">Customer email.</param>
    /// <param name="Plan">Plan name.</param>
    /// <param name="Features">Feature flags as a string array.</param>
    /// <param name="MaxActivations">Maximum machine activations allowed on this license.</param>
    /// <param name="Status">Current lifecycle status.</param>
    /// <param name="IssuedAtUtc">License issue timestamp (UTC).</param>
    /// <param name="ExpiresAtUtc">Expiry timestamp in UTC, if any.</param>
    /// <param name="RevokedAtUtc">Revocation timestamp in UTC, if revoked.</param>
    /// <param name="RevocationReason">Revocation reason, if any.</param>
    /// <param name="Notes">Notes, if any.</param>
    public sealed record LicenseDetailDto(
        Guid LicenseId,
        string CustomerName,
        string CustomerEmail,
        string Plan,
        IReadOnlyList<string> Features,
        int MaxActivations,
        SubscriptionStatus Status,
        DateTime IssuedAtUtc,
        DateTime? ExpiresAtUtc,
        DateTime? RevokedAtUtc,
        string? RevocationReason,
        string? Notes);
}
