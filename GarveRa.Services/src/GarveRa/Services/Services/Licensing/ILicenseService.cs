/*
 * Defines the app's license state and the checks built on it. CurrentState is read synchronously,
 * while RefreshAsync returns the recomputed state. Features are queried by AppFeature and limits
 * by LicenseLimit, and a limit can be null. Free is zero, so it is the status a default
 * LicenseStatus holds.
 */
using GarveRa.Licensing.Contracts;

namespace GarveRa.Services.Services.Licensing;

public interface ILicenseService
{
    LicenseState CurrentState { get; }

    Task<LicenseState> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Moves to licensed state using the current <see cref="IVerifiedSubscriptionSession.Snapshot"/>.</summary>
    Task<ActivationResult> ActivateWithVerifiedSubscriptionAsync(CancellationToken cancellationToken = default);

    bool IsFeatureEnabled(AppFeature feature);

    int? GetLimit(LicenseLimit limit);
}

public enum LicenseStatus
{
    Free = 0,
    Licensed = 1,
    GracePeriod = 2,
    Expired = 3,
    Revoked = 4,
}

public enum LicenseLimit
{
    MaxImportRows,
    MaxRowsDeletedPerRun,
    MaxRestoreItemsPerRun,
    MaxFuzzyFindResults,
    MaxExportRows,
}
