/*
 * Provides read-only admin lookups: a license by id, licenses by Stripe invoice id, and a
 * license's seat assignments, including released ones. License rows pass through one static mapper
 * that unpacks the stored features JSON, while seat rows are projected inline with the fingerprint
 * hash rendered as hex.
 */
using System.Text.Json;
using GarveRa.Core.Abstractions;
using GarveRa.Core.Contracts.Admin;

namespace GarveRa.Core.Services;

/// <summary>
/// Read-only admin queries over licenses and seat assignments.
/// </summary>
public sealed class AdminLicenseQueryService
{
    private readonly ILicenseRepository _licenseRepository;
    private readonly ILicenseSeatAssignmentRepository _seatAssignmentRepository;

    public AdminLicenseQueryService(
        ILicenseRepository licenseRepository,
        ILicenseSeatAssignmentRepository seatAssignmentRepository)
    {
        _licenseRepository = licenseRepository;
        _seatAssignmentRepository = seatAssignmentRepository;
    }

    public async Task<LicenseDetailDto?> GetLicenseAsync(Guid licenseId, CancellationToken cancellationToken)
    {
        var license = await _licenseRepository.GetByIdAsync(licenseId, cancellationToken);
        // An unknown id returns null instead of throwing, which leaves not-found handling to the
        // caller.
        return license is null ? null : MapToDetail(license);
    }

    /// <summary>Empty list when the invoice id is unknown.</summary>
    public async Task<IReadOnlyList<LicenseDetailDto>> ListLicensesByStripeInvoiceIdAsync(
        string stripeInvoiceId,
        CancellationToken cancellationToken)
    {
        // The invoice id is trimmed so surrounding whitespace still matches, and the repository
        // returns a list, so one invoice id may yield several licenses.
        var rows = await _licenseRepository.ListByStripeInvoiceIdAsync(stripeInvoiceId.Trim(), cancellationToken);
        return rows.Select(MapToDetail).ToList();
    }

    private static LicenseDetailDto MapToDetail(Domain.Entities.License license)
    {
        // A JSON null in FeaturesJson becomes an empty list; unlike the account DTO, the detail
        // DTO carries the revocation time, reason and notes for admins.
        var features = JsonSerializer.Deserialize<List<string>>(license.FeaturesJson) ?? [];
        return new LicenseDetailDto(
            license.Id,
            license.CustomerName,
            license.CustomerEmail,
            license.Plan.ToString(),
            features,
            license.MaxActivations,
            license.Status,
            license.IssuedAtUtc,
            license.ExpiresAtUtc,
            license.RevokedAtUtc,
            license.RevocationReason,
            license.Notes);
    }

    public async Task<IReadOnlyList<SeatAssignmentAdminDto>> ListSeatAssignmentsAsync(
        Guid licenseId,
        CancellationToken cancellationToken)
    {
        // Released assignments are included, so ReleasedAtUtc is what tells current seats from
        // past ones.
        var rows = await _seatAssignmentRepository.ListForLicenseIncludingReleasedAsync(licenseId, cancellationToken);
        return rows.Select(r => new SeatAssignmentAdminDto(
                r.Id,
                r.LicenseId,
                Convert.ToHexString(r.MachineFingerprintHash),
                r.MachineName,
                r.OsDescription,
                r.AppVersion,
                r.FirstSeenAtUtc,
                r.LastSeenAtUtc,
                r.ReleasedAtUtc,
                r.IsOverage))
            .ToList();
    }
}
