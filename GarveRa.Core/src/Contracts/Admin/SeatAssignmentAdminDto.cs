namespace GarveRa.Core.Contracts.Admin
{
    /// <summary>
    /// Admin view of one machine seat of a license, released seats included.
    /// </summary>
    /// <param name="Id">Seat assignment identifier.</param>
    /// <param name="LicenseId">License the seat belongs to.</param>
    /// <param name="MachineFingerprintHashHex">Machine fingerprint hash as upper-case hex.</param>
    /// <param name="MachineName">Machine name, if reported.</param>
    /// <param name="OsDescription">Operating system description, if reported.</param>
    /// <param name="AppVersion">Desktop app version last reported.</param>
    /// <param name="FirstSeenAtUtc">First time the machine was seen (UTC).</param>
    /// <param name="LastSeenAtUtc">Last time the machine was seen (UTC).</param>
    /// <param name="ReleasedAtUtc">Release timestamp in UTC, if released.</param>
    /// <param name="IsOverage">True when the seat was recorded past MaxActivations.</param>
    public sealed record SeatAssignmentAdminDto(
        Guid Id,
        Guid LicenseId,
        string MachineFingerprintHashHex,
        string? MachineName,
        string? OsDescription,
        string AppVersion,
        DateTime FirstSeenAtUtc,
        DateTime LastSeenAtUtc,
        DateTime? ReleasedAtUtc,
        bool IsOverage);
}
