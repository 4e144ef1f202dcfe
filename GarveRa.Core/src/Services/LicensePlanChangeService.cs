/*
 * Moves an existing license to another plan. It loads the tracked license, refuses when the
 * current status doesn't allow an operational seat, and does nothing when the plan is unchanged.
 * On a real change it rewrites the plan and its feature list from the catalog. It then records a
 * LicensePlanChanged audit event with the old and new plan names and the optional trimmed note,
 * and saves both in one SaveChangesAsync call. The returned tuple separates not found, not changed
 * (with or without an error message) and changed.
 */
using System.Text.Json;
using GarveRa.Core.Abstractions;
using GarveRa.Domain.Entities;
using GarveRa.Domain.Enums;
using GarveRa.Licensing.Contracts;
using GarveRa.Core.Utilities;

namespace GarveRa.Core.Services;

public sealed class LicensePlanChangeService
{
    private readonly ILicenseRepository _licenseRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly AuditService _auditService;
    private readonly IClock _clock;

    public LicensePlanChangeService(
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

    /// <returns>
    /// <c>Found</c> false when the license id does not exist.
    /// <c>Changed</c> false when the plan was unchanged or the transition was rejected.
    /// </returns>
    public async Task<(bool Found, bool Changed, string? ErrorMessage)> ChangePlanAsync(
        Guid licenseId,
        LicensePlan newPlan,
        string? note,
        string? remoteIp,
        string? userAgent,
        CancellationToken cancellationToken)
    {
        // The license is never handed back to the repository, so the edits below rely on this
        // tracked instance being saved by SaveChangesAsync.
        var license = await _licenseRepository.GetByIdTrackedAsync(licenseId, cancellationToken).ConfigureAwait(false);

        if (license is null)
        {
            return (false, false, null);
        }

        if (!SubscriptionStatusPolicy.AllowsOperationalSeat(license.Status))
        {
            return (true, false, "Cannot change plan for an inactive license.");
        }

        var oldPlan = license.Plan;

        // The same plan returns Found with Changed false and no error, with no audit event and no
        // save.
        if (oldPlan == newPlan)
        {
            return (true, false, null);
        }

        license.Plan = newPlan;
        // Features are rebuilt from the new plan in the same JSON form used at issuance, so they
        // stay in step with it.
        license.FeaturesJson = JsonSerializer.Serialize(
            LicensePlanFeatureCatalog.GetFeatures(newPlan).Select(feature => feature.ToString()).ToList());

        var now = _clock.UtcNow;

        await _auditService.RecordAsync(
                new AuditEvent
                {
                    LicenseId = license.Id,
                    OccurredAtUtc = now,
                    EventType = AuditEventType.LicensePlanChanged,
                    Outcome = "PlanChanged",
                    Reason = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                    RemoteIp = remoteIp,
                    UserAgent = userAgent,
                    PayloadJson = JsonSerializer.Serialize(new { OldPlan = oldPlan.ToString(), NewPlan = newPlan.ToString() })
                },
                cancellationToken)
            .ConfigureAwait(false);

        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return (true, true, null);
    }
}
