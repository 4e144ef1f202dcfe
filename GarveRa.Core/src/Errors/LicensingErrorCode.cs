namespace GarveRa.Core.Errors;

/// <summary>
/// Numeric values are explicit; keep them stable when adding codes.
/// </summary>
public enum LicensingErrorCode
{
    None = 0,
    InvalidRequest = 1,
    LicenseNotFound = 2,
    LicenseRevoked = 3,
    LicenseExpired = 4,
    MachineConflict = 5,
    InvalidToken = 6,
    MachineMismatch = 7,
    ConcurrencyConflict = 8,

    /// <summary>Subscription checkout is reserved for Microsoft accounts in the allowlist.</summary>
    SubscriptionNotAllowed = 9,
}
