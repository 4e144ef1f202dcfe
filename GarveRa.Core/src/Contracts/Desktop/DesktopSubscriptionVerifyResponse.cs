/*
 * Desktop check result: the resolved Microsoft email, its licenses, whether a machine may be
 * activated, and an optional Stripe seat and signed status.
 */
using GarveRa.Core.Contracts.Account;
using GarveRa.Licensing.Contracts;

namespace GarveRa.Core.Contracts.Desktop;

public sealed record DesktopSubscriptionVerifyResponse(
    string ResolvedMicrosoftEmail,
    IReadOnlyList<AccountLicenseDto> Licenses,
    bool CanActivateMachine,
    StripeSeatIdentity? StripeSeatForActivation,
    SignedDesktopLicenseStatusDto? SignedStatus);
