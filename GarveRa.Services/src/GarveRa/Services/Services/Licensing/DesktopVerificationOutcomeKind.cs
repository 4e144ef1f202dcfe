/*
 * Enumerates desktop license verification outcomes; Unknown is zero, so a default-initialized
 * value reads as Unknown.
 */
namespace GarveRa.Services.Services.Licensing;

public enum DesktopVerificationOutcomeKind
{
    Unknown = 0,
    LicensedMachineBypass = 1,
    SuccessFromCache = 2,
    SuccessFromNetwork = 3,
    NoMicrosoftToken = 4,
    VerificationRejected = 5,
    VerificationFailed = 6,
    CacheExpired = 7,
    CacheIdentityMismatch = 8,
    LicenseEmailMismatch = 9,
    NoCache = 10,
}
