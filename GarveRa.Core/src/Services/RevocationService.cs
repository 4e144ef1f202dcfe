/*
 * Revokes a license by id. It loads the tracked license and marks it canceled in both the local
 * status and the Stripe status string. It stamps the revocation time and the trimmed reason,
 * records a LicenseRevoked audit event, and saves both in one SaveChangesAsync call. An unknown id
 * returns Found false with a message and changes nothing.
 */
using GarveRa.Core.Abstractions;
using GarveRa.Domain.Entities;
using GarveRa.Domain.Enums;

namespace GarveRa.Core.Services;

public sealed class RevocationService
{
    private readonly ILicenseRepository _licenseRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly AuditService _auditService;
    private readonly IClock _clock;

    public RevocationService(
        ILicenseRepository licenseRepository,
        IUnitOfWork unitOfWork,
        AuditService auditService,
        IClock clock)
    {
        _licenseRepository = licenseRepository;
        _unitOfWork = unitOfWork;
        _auditService = auditService;
        _clock = clock;
    }

    public async Task<(bool Found, string? ErrorMessage)> RevokeAsync(
        Guid licenseId,
        string reason,
        string? remoteIp,
        string? userAgent,
        CancellationToken cancellationToken)
    {
        var license = await _licenseRepository.GetByIdTrackedAsync(licenseId, cancellationToken);

        if (license is null)
        {
            return (false, "License not found.");
        }

        // The current status is not checked, so revoking an already canceled license repeats the
        // update and adds another audit event.
        license.Status = SubscriptionStatus.Canceled;
        license.StripeSubscriptionStatus = "canceled";
        license.RevokedAtUtc = _clock.UtcNow;
        // The license stores the trimmed reason, while the audit event below keeps the reason as
        // passed in.
        license.RevocationReason = reason.Trim();

        await _auditService.RecordAsync(
            new AuditEvent
            {
                LicenseId = license.Id,
                OccurredAtUtc = _clock.UtcNow,
                EventType = AuditEventType.LicenseRevoked,
                Outcome = "Revoked",
                Reason = reason,
                RemoteIp = remoteIp,
                UserAgent = userAgent
            },
            cancellationToken);

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return (true, null);
    }
}
