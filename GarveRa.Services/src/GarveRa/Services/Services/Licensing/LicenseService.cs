/*
 * Turns the poll source's cached payload and the entitlement source's subscription flags into a
 * LicenseState, an activation result, feature checks and numeric limits. Nothing is cached here:
 * each read of CurrentState rebuilds the state from both sources. RefreshAsync and the activation
 * method therefore ask the poll source to refresh first and read the state afterwards. Feature and
 * limit checks use only the entitlement source's effective plan, not the computed status.
 */
using Microsoft.Extensions.Logging;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Exposes subscription entitlement state for UI and service gates.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly ILicensePollSource _pollSource;
    private readonly ISubscriptionEntitlementSource _entitlementSource;
    private readonly ILogger<LicenseService> _logger;

    public LicenseService(
        ILicensePollSource pollSource,
        ISubscriptionEntitlementSource entitlementSource,
        ILogger<LicenseService> logger)
    {
        _pollSource = pollSource;
        _entitlementSource = entitlementSource;
        _logger = logger;
    }

    /// <summary>
    /// Recomputed on every access, so two reads can differ if either source changes between them.
    /// </summary>
    public LicenseState CurrentState => BuildLicenseState();

    public async Task<LicenseState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _pollSource.RefreshNowAsync(cancellationToken).ConfigureAwait(false);
        return CurrentState;
    }

    public async Task<ActivationResult> ActivateWithVerifiedSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        await _pollSource.RefreshNowAsync(cancellationToken).ConfigureAwait(false);
        // Grace period counts as success, so activation succeeds on stale cached entitlements as
        // long as the account still reports an active subscription.
        return CurrentState.Status switch
        {
            LicenseStatus.Licensed => new ActivationResult(true, null),
            LicenseStatus.GracePeriod => new ActivationResult(true, null),
            _ => new ActivationResult(false, "No active subscription was returned for this account.")
        };
    }

    public bool IsFeatureEnabled(AppFeature feature)
    {
        var features = LicensePlanFeatureCatalog.GetFeatures(_entitlementSource.EffectivePlan);
        return features.Contains(feature);
    }

    public int? GetLimit(LicenseLimit limit)
    {
        // Returns null for any limit not listed here; the listed ones return whatever the plan
        // table gives for the current effective plan.
        return limit switch
        {
            LicenseLimit.MaxImportRows => LicensePlanLimits.GetMaxImportRowsPerImport(_entitlementSource.EffectivePlan),
            LicenseLimit.MaxRowsDeletedPerRun => LicensePlanLimits.GetMaxRowsDeletedPerRun(_entitlementSource.EffectivePlan),
            LicenseLimit.MaxRestoreItemsPerRun => LicensePlanLimits.GetMaxRestoreItemsPerRun(_entitlementSource.EffectivePlan),
            LicenseLimit.MaxFuzzyFindResults => LicensePlanLimits.GetMaxFuzzyFindResults(_entitlementSource.EffectivePlan),
            LicenseLimit.MaxExportRows => LicensePlanLimits.GetMaxExportRows(_entitlementSource.EffectivePlan),
            _ => null
        };
    }

    private LicenseState BuildLicenseState()
    {
        var payload = _pollSource.CurrentPayload;
        if (payload == null)
            return LicenseState.Free;

        // An active subscription with fresh entitlements is Licensed, an active one with stale
        // entitlements is GracePeriod, and no active subscription is Free even when a payload
        // exists.
        var status = _entitlementSource.HasActiveSubscription
            ? (_pollSource.EntitlementsFresh ? LicenseStatus.Licensed : LicenseStatus.GracePeriod)
            : LicenseStatus.Free;

        if (status == LicenseStatus.Free)
            return LicenseState.Free;

        // Fields the payload doesn't carry stay null, and both the issue time and the
        // last-validated time come from the payload's issue time.
        return new LicenseState(
            Status: status,
            LicenseId: null,
            CustomerName: null,
            PlanName: payload.Plan,
            IssuedAt: ToUtcOffset(payload.IssuedAtUtc),
            ExpiresAt: null,
            LastValidatedAt: ToUtcOffset(payload.IssuedAtUtc),
            NextValidationDueAt: null,
            GracePeriodDaysRemaining: null,
            StatusMessage: status == LicenseStatus.GracePeriod
                ? "Using cached subscription status. Reconnect to refresh."
                : "Subscription is active.",
            CustomerEmail: string.IsNullOrWhiteSpace(payload.SubjectEmailNormalized)
                ? null
                : payload.SubjectEmailNormalized,
            StripeBillingPeriod: payload.StripeBillingPeriod,
            StripeSubscriptionId: payload.StripeSubscriptionId,
            StripeSubscriptionStatus: payload.StripeSubscriptionStatus,
            SubscriptionStatus: payload.SubscriptionStatus);
    }

    /// <summary>
    /// SpecifyKind relabels without converting, so an unspecified 10:00 becomes 10:00 with offset
    /// zero; the result is only correct if the stored value already holds UTC clock time.
    /// </summary>
    private static DateTimeOffset ToUtcOffset(DateTime dateTime)
        => new(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc));
}
