using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

public sealed class DesktopLicenseStatusVerifier
{
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Tolerance for clock drift, and also the minimum TTL: a payload with TTL 0 is still accepted
    /// for 60 seconds.
    /// </summary>
    private const int ClockSkewSeconds = 60;

    private readonly LicenseSignatureVerifier _licenseSignatureVerifier;
    private readonly ILogger<DesktopLicenseStatusVerifier> _logger;

    public DesktopLicenseStatusVerifier(
        LicenseSignatureVerifier licenseSignatureVerifier,
        ILogger<DesktopLicenseStatusVerifier> logger)
    {
        _licenseSignatureVerifier = licenseSignatureVerifier;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in order: signature, JSON parse, account binding, future issue time, then
    /// freshness only if enforceFreshness is set. On failure, error holds a user-facing message.
    /// </summary>
    public bool TryVerify(
        SignedDesktopLicenseStatusDto signed,
        string expectedSubjectEmailNormalized,
        bool enforceFreshness,
        [NotNullWhen(true)] out DesktopLicenseStatusPayloadDto? payload,
        out string error)
    {
        payload = null;
        error = string.Empty;

        if (!_licenseSignatureVerifier.TryVerifyEnvelope(signed.Payload, signed.Signature, signed.KeyId, out var payloadUtf8))
        {
            error = "Subscription status signature verification failed.";
            return false;
        }

        try
        {
            // Parsing only happens after the signature has been verified; a literal JSON null is
            // treated as unreadable.
            payload = JsonSerializer.Deserialize<DesktopLicenseStatusPayloadDto>(payloadUtf8, PayloadJsonOptions)
                      ?? throw new JsonException("Empty payload.");
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "Desktop license status payload JSON invalid.");
            error = "Subscription status payload could not be read.";
            return false;
        }

        // A blank expected email compares against empty, so it only matches a payload whose
        // subject is exactly empty.
        var expected = string.IsNullOrWhiteSpace(expectedSubjectEmailNormalized)
            ? string.Empty
            : expectedSubjectEmailNormalized.Trim().ToLowerInvariant();
        // Ordinal comparison: the payload's subject must already be trimmed and lower-case to
        // match.
        if (!string.Equals(payload.SubjectEmailNormalized, expected, StringComparison.Ordinal))
        {
            error = "Subscription status is not bound to the signed-in account.";
            return false;
        }

        var utcNow = DateTime.UtcNow;
        var issuedUtc = NormalizeIssuedUtc(payload.IssuedAtUtc);
        // Rejects statuses issued more than 60 seconds ahead of local time, even when freshness is
        // not enforced.
        if (issuedUtc > utcNow.AddSeconds(ClockSkewSeconds))
        {
            error = "Subscription status issue time is in the future.";
            return false;
        }

        if (!enforceFreshness)
        {
            return true;
        }

        if (!IsWithinFreshnessWindow(payload, utcNow))
        {
            error = "Subscription status attestation is expired.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// An Unspecified kind is taken as UTC, not local time.
    /// </summary>
    internal static DateTime NormalizeIssuedUtc(DateTime issuedAtUtc) =>
        issuedAtUtc.Kind switch
        {
            DateTimeKind.Utc => issuedAtUtc,
            DateTimeKind.Local => issuedAtUtc.ToUniversalTime(),
            _ => DateTime.SpecifyKind(issuedAtUtc, DateTimeKind.Utc)
        };

    /// <summary>
    /// Example: with TTL 300 and issue time 12:00:00, this is true until 12:05:00 and false after;
    /// a future issue time beyond the skew is never fresh.
    /// </summary>
    public static bool IsWithinFreshnessWindow(DesktopLicenseStatusPayloadDto payload, DateTime utcNow)
    {
        var issuedUtc = NormalizeIssuedUtc(payload.IssuedAtUtc);
        if (issuedUtc > utcNow.AddSeconds(ClockSkewSeconds))
        {
            return false;
        }

        var ttlSeconds = Math.Max(ClockSkewSeconds, payload.TtlSeconds);
        var maxAge = TimeSpan.FromSeconds(ttlSeconds);
        return issuedUtc >= utcNow - maxAge;
    }

    /// <summary>
    /// Drops the binding and timing fields, keeping only the plan and subscription fields.
    /// </summary>
    public static DesktopLicenseStatusDto ToStatusDto(DesktopLicenseStatusPayloadDto payload) =>
        new(
            payload.Plan,
            payload.SubscriptionStatus,
            payload.StripeSubscriptionId,
            payload.StripeSubscriptionStatus,
            payload.StripeBillingPeriod,
            payload.HasActiveSubscription);
}
