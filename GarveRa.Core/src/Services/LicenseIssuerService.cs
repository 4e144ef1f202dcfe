/*
 * Issues new license rows from an admin request. It checks the quantity and the per-license
 * activation limit, derives the feature list from the plan, normalizes the optional Stripe fields
 * and works out the initial subscription status. It then adds one license and one LicenseCreated
 * audit event per requested seat, all sharing the request data and one issue time. A single
 * SaveChangesAsync call after the loop saves them all. Validation failures return an error message
 * with a null response before anything is added.
 */
using System.Text.Json;
using GarveRa.Core.Abstractions;
using GarveRa.Core.Contracts.Admin;
using GarveRa.Domain.Entities;
using GarveRa.Domain.Enums;
using GarveRa.Licensing.Contracts;
using GarveRa.Core.Utilities;

namespace GarveRa.Core.Services;

/// <summary>
/// Server-side license issuance workflow (persistence + audit trail).
/// </summary>
public sealed class LicenseIssuerService
{
    /// <summary>
    /// Upper bound for both the number of licenses per request and MaxActivations per license.
    /// </summary>
    private const int MaxLicensesPerRequest = 250;

    private readonly ILicenseRepository _licenseRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly AuditService _auditService;
    private readonly IClock _clock;

    public LicenseIssuerService(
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

    /// <summary>
    /// Creates one or more license rows based on the requested quantity.
    /// </summary>
    public async Task<(CreateLicensesResponse? Response, string? ErrorMessage)> CreateAsync(
        CreateLicenseRequest request,
        string? remoteIp,
        string? userAgent,
        CancellationToken cancellationToken)
    {
        // The pattern binds the normalized count; null means the quantity was out of range.
        if (NormalizeQuantity(request.Quantity) is not { } quantityOrError)
        {
            return (null, "Quantity must be between 1 and 250.");
        }

        // A missing MaxActivations defaults to 1, while a supplied value outside 1..250 is an
        // error.
        if (NormalizeMaxActivations(request.MaxActivations) is not { } maxActivationsPerLicense)
        {
            return (null, "MaxActivations must be between 1 and 250 when provided.");
        }

        // Features are stored as a JSON array of enum names taken from the plan's catalog entry,
        // not from the request.
        var featuresJson = JsonSerializer.Serialize(LicensePlanFeatureCatalog.GetFeatures(request.Plan).Select(f => f.ToString()).ToList());

        // Blank optional ids become null, so they are stored as absent and not as empty strings.
        var sharedStripeCustomerId = NormalizeOptional(request.StripeCustomerId);
        var stripeInvoiceId = NormalizeOptional(request.StripeInvoiceId);
        var stripePaymentIntentId = NormalizeOptional(request.StripePaymentIntentId);
        var stripeSubscriptionId = NormalizeOptional(request.StripeSubscriptionId);
        var stripeBillingPeriod = NormalizeOptional(request.StripeBillingPeriod);
        // The Stripe status is kept only for Paid plans that have a subscription id,
        // and a blank status defaults to "active".
        var stripeSubscriptionStatus =
            stripeSubscriptionId is not null
            && request.Plan is LicensePlan.Paid
                ? string.IsNullOrWhiteSpace(request.StripeSubscriptionStatus)
                    ? "active"
                    : request.StripeSubscriptionStatus.Trim()
                : null;

        var persistedSubscriptionStatus = ResolveInitialSubscriptionStatus(
            request.Plan,
            stripeSubscriptionId,
            stripeSubscriptionStatus);

        // The list capacity matches the validated quantity, since there is one entry per created
        // license.
        var createdEntries = new List<CreatedLicenseEntry>(quantityOrError);
        // The clock is read once, so every license and audit event from this request shares one
        // timestamp.
        var issueTimeUtc = _clock.UtcNow;

        for (var seatIndex = 0; seatIndex < quantityOrError; seatIndex++)
        {
            var license = new License
            {
                Id = Guid.NewGuid(),
                CustomerName = request.CustomerName.Trim(),
                CustomerEmail =
                    string.IsNullOrWhiteSpace(request.CustomerEmail) ? null : request.CustomerEmail.Trim(),
                Plan = request.Plan,
                FeaturesJson = featuresJson,
                MaxActivations = maxActivationsPerLicense,
                Status = persistedSubscriptionStatus,
                IssuedAtUtc = issueTimeUtc,
                ExpiresAtUtc = request.ExpiresAtUtc,
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
                StripeCustomerId = sharedStripeCustomerId,
                StripeInvoiceId = stripeInvoiceId,
                StripePaymentIntentId = stripePaymentIntentId,
                StripeSubscriptionId = stripeSubscriptionId,
                StripeSubscriptionStatus = stripeSubscriptionStatus,
                StripeBillingPeriod = stripeBillingPeriod,
                AspNetUserId = request.AspNetUserId
            };

            // Each seat is added here, but the save for the whole batch happens once, after the
            // loop.
            await _licenseRepository.AddAsync(license, cancellationToken);

            await _auditService.RecordAsync(
                new AuditEvent
                {
                    LicenseId = license.Id,
                    OccurredAtUtc = issueTimeUtc,
                    EventType = AuditEventType.LicenseCreated,
                    Outcome = "Created",
                    RemoteIp = remoteIp,
                    UserAgent = userAgent
                },
                cancellationToken);

            createdEntries.Add(new CreatedLicenseEntry(license.Id, license.IssuedAtUtc, license.ExpiresAtUtc));
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return (new CreateLicensesResponse(createdEntries), null);
    }

    private static int? NormalizeQuantity(int quantity)
    {
        // E.g. 0 or 251 yields null, and 1 through 250 pass through unchanged.
        return quantity is < 1 or > MaxLicensesPerRequest ? null : quantity;
    }

    private static int? NormalizeMaxActivations(int? maxActivations)
    {
        if (maxActivations is null)
        {
            return 1;
        }

        return maxActivations.Value is < 1 or > MaxLicensesPerRequest ? null : maxActivations.Value;
    }

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Non-Paid plans and licenses without a subscription id start Active. For a Paid subscription
    /// the Stripe status string is mapped, and the result falls back to Active when it cannot be
    /// parsed. A blank status was already turned into "active" by the caller before it reaches this
    /// mapping.
    /// </summary>
    private static SubscriptionStatus ResolveInitialSubscriptionStatus(
        LicensePlan plan,
        string? stripeSubscriptionId,
        string? stripeSubscriptionStatus)
    {
        if (stripeSubscriptionId is null)
        {
            return SubscriptionStatus.Active;
        }

        if (plan is not LicensePlan.Paid)
        {
            return SubscriptionStatus.Active;
        }

        return StripeSubscriptionStatusMapper.TryParse(stripeSubscriptionStatus, out var mapped)
            ? mapped
            : SubscriptionStatus.Active;
    }
}
