/*
 * Declares storage for license seat assignments, looked up by license and machine fingerprint
 * hash, and separates active seats from released ones.
 */
using GarveRa.Domain.Entities;

namespace GarveRa.Core.Abstractions;

public interface ILicenseSeatAssignmentRepository
{
    Task<LicenseSeatAssignment?> FindActiveAsync(
        Guid licenseId,
        byte[] machineFingerprintHash,
        CancellationToken cancellationToken);

    Task<int> CountActiveForLicenseAsync(Guid licenseId, CancellationToken cancellationToken);

    Task<IReadOnlyList<LicenseSeatAssignment>> ListForLicenseIncludingReleasedAsync(
        Guid licenseId,
        CancellationToken cancellationToken);

    Task AddAsync(LicenseSeatAssignment assignment, CancellationToken cancellationToken);

    /// <summary>
    /// The caller supplies the release time instead of it being read from a clock, and the call
    /// returns an int.
    /// </summary>
    Task<int> ReleaseAllForLicenseAsync(Guid licenseId, DateTime releaseTimeUtc, CancellationToken cancellationToken);
}
