using System;

namespace GarveRa.Domain.Entities;

/// <summary>
/// Who held a license's seat. A seat is assigned on activation and released on
/// deactivation; the row is the history.
/// </summary>
public sealed class LicenseSeatAssignment : BaseEntity
{
    /// <summary>
    /// Several rows may share a LicenseId; one with null ReleasedAtUtc is a currently held seat.
    /// </summary>
    public Guid LicenseId { get; set; }

    public License? License { get; set; }

    public string? MachineName { get; set; }

    public string? OsDescription { get; set; }

    /// <summary>
    /// Empty by default, so an unset fingerprint never matches a real hash.
    /// </summary>
    public byte[] MachineFingerprintHash { get; set; } = Array.Empty<byte>();

    public DateTime FirstSeenAtUtc { get; set; }

    public DateTime LastSeenAtUtc { get; set; }

    public DateTime? ReleasedAtUtc { get; set; }

    /// <summary>
    /// True when the seat was assigned beyond MaxActivations.
    /// </summary>
    public bool IsOverage { get; set; }

    public string AppVersion { get; set; } = string.Empty;
}
