/*
 * Posts a Microsoft Graph access token to the licensing service's desktop verification endpoint,
 * sending a configured API key header. A reply counts only after its signed status verifies
 * against the resolved e-mail. A missing key, non-OK statuses, a null body and a failed signature
 * all come back as a result with Success false, the status code and a message. After a successful
 * check the verified envelope can seed an optional license-status poller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// On failure Response is null; on success it holds the parsed body. The coordinator treats only
/// Unauthorized as a rejection.
/// </summary>
public sealed record DesktopSubscriptionVerifyResult(
    bool Success,
    System.Net.HttpStatusCode StatusCode,
    DesktopSubscriptionVerifyResponse? Response,
    string? Message);

public sealed class DesktopSubscriptionVerifyClient : IDesktopSubscriptionVerifyClient
{
    private const string VerifyPath = "api/v1/desktop/subscription-verify";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<LicensingClientOptions> _options;
    private readonly DesktopLicenseStatusVerifier _licenseStatusVerifier;
    private readonly IDesktopLicenseStatusPollSeeder? _licenseStatusPollSeeder;
    /// <summary>
    /// Shared by request serialization and response parsing: camelCase names are written, and names
    /// are matched without regard to case on read.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public DesktopSubscriptionVerifyClient(
        IHttpClientFactory httpClientFactory,
        IOptions<LicensingClientOptions> options,
        DesktopLicenseStatusVerifier licenseStatusVerifier,
        IDesktopLicenseStatusPollSeeder? licenseStatusPollSeeder = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _licenseStatusVerifier = licenseStatusVerifier;
        _licenseStatusPollSeeder = licenseStatusPollSeeder;
    }

    public async Task<DesktopSubscriptionVerifyResult> TryVerifyAsync(string microsoftGraphAccessToken, CancellationToken cancellationToken)
    {
        // With an empty key the method returns BadRequest without creating a client, even though
        // no request was sent.
        var apiKey = _options.Value.DesktopSubscriptionVerificationApiKey.Trim();
        if (apiKey.Length == 0)
        {
            return new DesktopSubscriptionVerifyResult(
                false,
                System.Net.HttpStatusCode.BadRequest,
                null,
                "Desktop verification API key is not configured.");
        }

        using var httpClient = _httpClientFactory.CreateClient("TelrenorDesktopVerify");
        // VerifyPath is relative, so it resolves against the base address of the named client.
        using var request = new HttpRequestMessage(HttpMethod.Post, VerifyPath);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // The header is added without format validation, so the key value is sent as trimmed.
        request.Headers.TryAddWithoutValidation("X-Desktop-Subscription-Api-Key", apiKey);
        // Only the token is sent; the four remaining request fields are null.
        request.Content = JsonContent.Create(
            new DesktopSubscriptionVerifyRequest(microsoftGraphAccessToken.Trim(), null, null, null, null),
            options: SerializerOptions);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return new DesktopSubscriptionVerifyResult(false, response.StatusCode, null, "Verification was rejected.");
        }

        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            return new DesktopSubscriptionVerifyResult(
                false,
                response.StatusCode,
                null,
                $"Verification failed ({(int)response.StatusCode}).");
        }

        var parsed = await response.Content.ReadFromJsonAsync<DesktopSubscriptionVerifyResponse>(SerializerOptions, cancellationToken).ConfigureAwait(false);
        if (parsed == null)
        {
            return new DesktopSubscriptionVerifyResult(false, response.StatusCode, null, "Invalid response.");
        }

        // Uses the same trim-and-lowercase rule as the coordinator's NormalizeEmail, but yields an
        // empty string rather than null when no e-mail was resolved.
        var normalized = string.IsNullOrWhiteSpace(parsed.ResolvedMicrosoftEmail)
            ? string.Empty
            : parsed.ResolvedMicrosoftEmail.Trim().ToLowerInvariant();
        // An HTTP 200 alone is not trusted. The signed status must verify against the resolved
        // e-mail while fresh, or the whole response is dropped.
        if (!_licenseStatusVerifier.TryVerify(
                parsed.SignedStatus,
                normalized,
                enforceFreshness: true,
                out _,
                out var verifyError))
        {
            return new DesktopSubscriptionVerifyResult(
                false,
                response.StatusCode,
                null,
                verifyError ?? "Subscription signature verification failed.");
        }

        // Seeding happens only after verification succeeded, so the poller starts from an envelope
        // that passed the signature and freshness checks.
        _licenseStatusPollSeeder?.SeedFromVerifiedEnvelope(parsed.SignedStatus, normalized);

        return new DesktopSubscriptionVerifyResult(true, response.StatusCode, parsed, null);
    }
}
