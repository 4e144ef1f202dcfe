/*
 * Builds the desktop subscription verification response for an email. It loads the licenses stored
 * under the lower-cased email and maps each to an account DTO with its live active-seat count. It
 * then picks one license through LicenseActivationPickHelper and decides whether machine
 * activation is allowed. Every outcome goes through BuildDesktopVerificationResponse, which
 * reduces the list to a status DTO and signs it against the normalized email, so even an empty
 * result carries a signed Free status. Activation is allowed only when a license is picked and a
 * Stripe seat identity can be built from it.
 */
using System.Text.Json;
using GarveRa.Core.Abstractions;
using GarveRa.Core.Contracts.Account;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Licensing.Contracts;
using GarveRa.Domain.Entities;
using GarveRa.Domain.Enums;

namespace GarveRa.Core.Services;

/// <summary>
/// Desktop-facing license list by email identity. Does not perform revocation or admin-only mutations.
/// </summary>
public sealed class AccountLicenseQueryService
{
    private readonly ILicenseRepository _licenseRepository;
    private readonly ILicenseSeatAssignmentRepository _seatAssignmentRepository;
    private readonly DesktopLicenseStatusSigningService _desktopLicenseStatusSigningService;

    public AccountLicenseQueryService(
        ILicenseRepository licenseRepository,
        ILicenseSeatAssignmentRepository seatAssignmentRepository,
        DesktopLicenseStatusSigningService desktopLicenseStatusSigningService)
    {
        _licenseRepository = licenseRepository;
        _seatAssignmentRepository = seatAssignmentRepository;
        _desktopLicenseStatusSigningService = desktopLicenseStatusSigningService;
    }

    /// <summary>Post-verify desktop snapshot plus optional Stripe seat hint for the normalized email.</summary>
    public async Task<DesktopSubscriptionVerifyResponse> BuildDesktopVerificationAsync(
        string resolvedMicrosoftEmail,
        CancellationToken cancellationToken)
    {
        var trimmed = resolvedMicrosoftEmail.Trim();
        var normalized = trimmed.ToLowerInvariant();
        var entities = await _licenseRepository.ListByNormalizedCustomerEmailAsync(normalized, cancellationToken);
        // With no licenses, the method still returns a signed response, with an empty list,
        // activation off and no Stripe seat.
        if (entities.Count == 0)
        {
            return BuildDesktopVerificationResponse(
                trimmed,
                normalized,
                Array.Empty<AccountLicenseDto>(),
                canActivateMachine: false,
                null);
        }

        var dtos = new List<AccountLicenseDto>(entities.Count);
        // Each DTO is awaited one at a time, so every license costs one sequential seat-count
        // query, and the DTO order follows the repository order.
        foreach (var license in entities)
            dtos.Add(await ToDtoAsync(license, cancellationToken));

        // The same picker runs again inside DesktopLicenseStatusMapper on this same list, so the
        // activation candidate and the signed status are both derived from this list.
        var chosenForActivation = LicenseActivationPickHelper.PickLicenseForSubscriptionUi(dtos);
        if (chosenForActivation is null)
        {
            return BuildDesktopVerificationResponse(
                trimmed,
                normalized,
                dtos,
                canActivateMachine: false,
                null);
        }

        // The failure reason is discarded; a failure here only turns activation off, and the full
        // license list is still returned.
        if (!LicenseActivationPickHelper.TryBuildStripeSeatForActivation(chosenForActivation, out var stripeSeat, out _))
        {
            return BuildDesktopVerificationResponse(
                trimmed,
                normalized,
                dtos,
                canActivateMachine: false,
                null);
        }

        return BuildDesktopVerificationResponse(
            trimmed,
            normalized,
            dtos,
            canActivateMachine: true,
            stripeSeat);
    }

    /// <summary>
    /// The status is signed with the normalized email as subject and the default TTL, so the signed
    /// status is tied to the email that was looked up.
    /// </summary>
    private DesktopSubscriptionVerifyResponse BuildDesktopVerificationResponse(
        string resolvedMicrosoftEmailDisplay,
        string subjectEmailNormalized,
        IReadOnlyList<AccountLicenseDto> licenses,
        bool canActivateMachine,
        StripeSeatIdentity? stripeSeatForActivation)
    {
        var statusDto = DesktopLicenseStatusMapper.ToStatusDto(licenses);
        var signed = _desktopLicenseStatusSigningService.Sign(
            statusDto,
            subjectEmailNormalized,
            DesktopLicenseStatusSigningService.DefaultTtlSeconds);
        return new DesktopSubscriptionVerifyResponse(
            resolvedMicrosoftEmailDisplay,
            licenses,
            canActivateMachine,
            stripeSeatForActivation,
            signed);
    }

    private async Task<AccountLicenseDto> ToDtoAsync(License license, CancellationToken cancellationToken)
    {
        // FeaturesJson is read as a JSON string array; a JSON null gives an empty list, while
        // malformed JSON throws and fails the whole request.
        var features = JsonSerializer.Deserialize<List<string>>(license.FeaturesJson) ?? [];
        // This is the live count of active seat assignments, reported next to MaxActivations so
        // the client can compare used and allowed seats.
        var activeSeats = await _seatAssignmentRepository.CountActiveForLicenseAsync(license.Id, cancellationToken);
        return new AccountLicenseDto(
            license.Id,
            license.CustomerName,
            license.CustomerEmail,
            license.Plan.ToString(),
            features,
            license.MaxActivations,
            activeSeats,
            license.Status,
            license.IssuedAtUtc,
            license.ExpiresAtUtc,
            license.StripeCustomerId,
            license.StripeInvoiceId,
            license.StripePaymentIntentId,
            license.StripeSubscriptionId,
            license.StripeSubscriptionStatus,
            license.StripeBillingPeriod);
    }
}
