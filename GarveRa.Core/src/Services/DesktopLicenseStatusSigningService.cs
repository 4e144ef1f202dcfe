using System.Text.Json;
using System.Text.Json.Serialization;
using GarveRa.Core.Abstractions;
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Core.Services;

/// <summary>
/// Serializes a <see cref="DesktopLicenseStatusDto"/> payload (with <c>email</c> + <c>ttlSeconds</c> + <c>issuedAtUtc</c>)
/// as compact camelCase JSON, then wraps it in the shared signed envelope via <see cref="ILicenseSigner"/>.
/// </summary>
public sealed class DesktopLicenseStatusSigningService
{
    /// <summary>
    /// Five minutes; the desktop snapshot is meant to be refreshed rather than cached long.
    /// </summary>
    public const int DefaultTtlSeconds = 300;

    /// <summary>
    /// The serialized string itself is signed, so changing naming, null handling or indentation
    /// changes signatures.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    private readonly ILicenseSigner _licenseSigner;

    public DesktopLicenseStatusSigningService(ILicenseSigner licenseSigner)
    {
        _licenseSigner = licenseSigner;
    }

    /// <summary>
    /// Builds and signs a desktop entitlement envelope. <paramref name="subjectEmailNormalized"/> binds the token to the email it is about; it is trimmed and lower-cased before signing.
    /// </summary>
    public SignedDesktopLicenseStatusDto Sign(
        DesktopLicenseStatusDto status,
        string subjectEmailNormalized,
        int ttlSeconds = DefaultTtlSeconds)
    {
        var payload = new DesktopLicenseStatusPayloadDto(
            SubjectEmailNormalized: string.IsNullOrWhiteSpace(subjectEmailNormalized) ? string.Empty : subjectEmailNormalized.Trim().ToLowerInvariant(),
            Plan: status.Plan,
            SubscriptionStatus: status.SubscriptionStatus,
            StripeSubscriptionId: status.StripeSubscriptionId,
            StripeSubscriptionStatus: status.StripeSubscriptionStatus,
            StripeBillingPeriod: status.StripeBillingPeriod,
            HasActiveSubscription: status.HasActiveSubscription,
            IssuedAtUtc: DateTime.UtcNow,
            TtlSeconds: ttlSeconds);

        var canonicalPayloadJson = JsonSerializer.Serialize(payload, JsonSerializerOptions);
        // The payload and signature come back already Base64Url-encoded together with the id of
        // the signing key.
        var artifact = _licenseSigner.SignCanonicalPayload(canonicalPayloadJson);
        return new SignedDesktopLicenseStatusDto(artifact.PayloadBase64Url, artifact.SignatureBase64Url, artifact.KeyId);
    }
}
