/*
 * Keeps one seat row per machine for each license. RecordSeatSeenAsync looks up an active row by
 * license and fingerprint hash. If it finds one, it refreshes the last-seen time and any non-blank
 * machine details. Otherwise it counts the active seats and inserts a new row, flagging it as
 * overage when the limit is already reached instead of refusing it. ReleaseAllForLicenseAsync
 * passes the current time to the repository to release every active seat and saves only when
 * something was released.
 */
using Microsoft.Extensions.Logging;
using GarveRa.Core.Abstractions;
using GarveRa.Domain.Entities;

namespace GarveRa.Core.Services;

/// <summary>
/// Tracks which machines are currently bound to a license.
/// </summary>
public sealed class LicenseSeatAssignmentService
{
    private readonly ILicenseSeatAssignmentRepository _seatRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IClock _clock;
    private readonly ILogger<LicenseSeatAssignmentService> _logger;

    public LicenseSeatAssignmentService(
        ILicenseSeatAssignmentRepository seatRepository,
        IUnitOfWork unitOfWork,
        IClock clock,
        ILogger<LicenseSeatAssignmentService> logger)
    {
        _seatRepository = seatRepository;
        _unitOfWork = unitOfWork;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Records that <paramref name="machineFingerprintHash"/> is using <paramref name="licenseId"/>.
    /// Idempotent: if an active assignment already exists, only <c>LastSeenAtUtc</c> is bumped.
    /// If no active assignment exists, a new one is inserted and flagged <c>IsOverage</c> when
    /// the license is already at/over <paramref name="maxActivations"/>.
    /// </summary>
    public async Task<LicenseSeatAssignment> RecordSeatSeenAsync(
        Guid licenseId,
        int maxActivations,
        byte[] machineFingerprintHash,
        string machineName,
        string osDescription,
        string appVersion,
        CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow;

        var existing = await _seatRepository.FindActiveAsync(licenseId, machineFingerprintHash, cancellationToken)
            .ConfigureAwait(false);

        if (existing is not null)
        {
            existing.LastSeenAtUtc = now;
            // Blank incoming details never overwrite the stored values.
            if (!string.IsNullOrWhiteSpace(machineName)) existing.MachineName = machineName;
            if (!string.IsNullOrWhiteSpace(osDescription)) existing.OsDescription = osDescription;
            if (!string.IsNullOrWhiteSpace(appVersion)) existing.AppVersion = appVersion;

            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return existing;
        }

        var activeCount = await _seatRepository.CountActiveForLicenseAsync(licenseId, cancellationToken)
            .ConfigureAwait(false);

        // A limit of zero or less turns overage flagging off. E.g. with maxActivations 3 and 3
        // active seats the fourth machine is flagged as overage; with 2 active seats it is not.
        var isOverage = maxActivations > 0 && activeCount >= maxActivations;

        // An overage seat is still inserted; the limit only sets the IsOverage flag.
        var assignment = new LicenseSeatAssignment
        {
            LicenseId = licenseId,
            MachineFingerprintHash = machineFingerprintHash,
            MachineName = machineName,
            OsDescription = osDescription,
            AppVersion = appVersion ?? string.Empty,
            FirstSeenAtUtc = now,
            LastSeenAtUtc = now,
            IsOverage = isOverage
        };

        await _seatRepository.AddAsync(assignment, cancellationToken).ConfigureAwait(false);
        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        if (isOverage)
        {
            // Logged after the save. activeCount + 1 is the new seat's position, e.g. 4 when the
            // limit is 3.
            _logger.LogWarning(
                "License {LicenseId} seat overage: admitted seat #{NewCount} (MaxActivations={MaxActivations}).",
                licenseId, activeCount + 1, maxActivations);
        }

        return assignment;
    }

    /// <summary>
    /// Releases every active seat for a license.
    /// </summary>
    public async Task<int> ReleaseAllForLicenseAsync(Guid licenseId, CancellationToken cancellationToken)
    {
        var released = await _seatRepository.ReleaseAllForLicenseAsync(licenseId, _clock.UtcNow, cancellationToken)
            .ConfigureAwait(false);

        // Zero released means there is nothing to persist, so the save is skipped.
        if (released > 0)
        {
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return released;
    }
}
