using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Services.Services.MachineFingerprint;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Every call posts JSON to the named client's base address, carrying the configured API key and an
/// Accept header for JSON.
/// </summary>
public sealed class DesktopBillingApiClient : IDesktopBillingApiClient
{
    private const string AccountSyncPath = "api/v1/desktop/account/sync";
    private const string LicenseStatusPath = "api/v1/desktop/account/license-status";
    private const string CancelPath = "api/v1/desktop/billing/cancel";
    private const string PortalPath = "api/v1/desktop/billing/portal";
    private const string PricingTableSessionPath = "api/v1/desktop/billing/pricing-table-session";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<LicensingClientOptions> _options;
    private readonly IMachineFingerprintService? _machineFingerprintService;
    private readonly ILogger<DesktopBillingApiClient> _logger;
    /// <summary>
    /// Filled once on first success; failures are not cached, so the next call tries again.
    /// </summary>
    private string? _cachedFingerprintHashHex;

    public DesktopBillingApiClient(
        IHttpClientFactory httpClientFactory,
        IOptions<LicensingClientOptions> options,
        ILogger<DesktopBillingApiClient> logger,
        IMachineFingerprintService? machineFingerprintService = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
        _machineFingerprintService = machineFingerprintService;
    }

    /// <summary>
    /// The token is trimmed before sending; a null token throws here rather than reaching the
    /// backend.
    /// </summary>
    public Task<DesktopAccountSyncResponse?> SyncAsync(string graphToken, CancellationToken cancellationToken)
        => SendJsonAsync<DesktopAccountSyncResponse>(HttpMethod.Post, AccountSyncPath,
            new DesktopSubscriptionVerifyRequest(graphToken.Trim()), cancellationToken);

    /// <summary>
    /// Only this call sends machine details; the fingerprint is null when no fingerprint service is
    /// registered or computing it fails.
    /// </summary>
    public async Task<SignedDesktopLicenseStatusDto?> GetLicenseStatusAsync(string graphToken, CancellationToken cancellationToken)
    {
        var token = graphToken.Trim();
        var fingerprint = await GetFingerprintHashHexAsync(cancellationToken).ConfigureAwait(false);
        var request = new DesktopSubscriptionVerifyRequest(
            token,
            fingerprint,
            SafeMachineName(),
            SafeOsDescription(),
            SafeAppVersion());

        return await SendJsonAsync<SignedDesktopLicenseStatusDto>(
                HttpMethod.Post,
                LicenseStatusPath,
                request,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<string?> CreateBillingPortalUrlAsync(string graphToken, CancellationToken cancellationToken)
        => SendUrlResponseAsync(PortalPath, new DesktopSubscriptionVerifyRequest(graphToken.Trim()), cancellationToken);

    public async Task<string?> CreatePricingTableSessionAsync(string graphToken, CancellationToken cancellationToken)
    {
        var (clientSecret, _) = await TryCreatePricingTableSessionAsync(graphToken, cancellationToken).ConfigureAwait(false);
        return clientSecret;
    }

    /// <summary>
    /// Returns the status code too, so callers can tell a refused session from a missing secret; a
    /// blank secret becomes null.
    /// </summary>
    public async Task<(string? ClientSecret, HttpStatusCode StatusCode)> TryCreatePricingTableSessionAsync(
        string graphToken,
        CancellationToken cancellationToken)
    {
        var (dto, status) = await SendJsonWithStatusAsync<DesktopCustomerSessionResponse>(
                HttpMethod.Post,
                PricingTableSessionPath,
                new DesktopSubscriptionVerifyRequest(graphToken.Trim()),
                cancellationToken)
            .ConfigureAwait(false);

        var clientSecret = string.IsNullOrWhiteSpace(dto?.ClientSecret) ? null : dto.ClientSecret.Trim();
        return (clientSecret, status);
    }

    /// <summary>
    /// Only the status code matters here; the response body is never read.
    /// </summary>
    public async Task<bool> CancelSubscriptionAsync(string graphToken, CancellationToken cancellationToken)
    {
        using var httpClient = CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, CancelPath);
        AddApiKeyHeader(request);
        request.Content = JsonContent.Create(new DesktopSubscriptionVerifyRequest(graphToken.Trim()), options: JsonOptions);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    private async Task<T?> SendJsonAsync<T>(HttpMethod method, string relativePath, object body, CancellationToken cancellationToken)
        where T : class
    {
        var (dto, _) = await SendJsonWithStatusAsync<T>(method, relativePath, body, cancellationToken).ConfigureAwait(false);
        return dto;
    }

    /// <summary>
    /// On a non-success status the body is ignored and the DTO is default, so callers must check
    /// the status rather than rely on the DTO alone.
    /// </summary>
    private async Task<(T? Dto, HttpStatusCode StatusCode)> SendJsonWithStatusAsync<T>(
        HttpMethod method,
        string relativePath,
        object body,
        CancellationToken cancellationToken)
        where T : class
    {
        using var httpClient = CreateClient();
        using var request = new HttpRequestMessage(method, relativePath);
        AddApiKeyHeader(request);
        request.Content = JsonContent.Create(body, options: JsonOptions);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return (default, response.StatusCode);
        }

        // May still return null when the body is the JSON literal null.
        var dto = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return (dto, response.StatusCode);
    }

    private async Task<string?> SendUrlResponseAsync(string relativePath, object body, CancellationToken cancellationToken)
    {
        using var httpClient = CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, relativePath);
        AddApiKeyHeader(request);
        request.Content = JsonContent.Create(body, options: JsonOptions);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var dto = await response.Content.ReadFromJsonAsync<DesktopBillingUrlResponse>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // A blank or missing URL is reported as null, the same as a failed request.
        return string.IsNullOrWhiteSpace(dto?.Url) ? null : dto.Url.Trim();
    }

    /// <summary>
    /// The name must match the client registered with the factory, or the request has no base
    /// address and relative paths fail.
    /// </summary>
    private HttpClient CreateClient() => _httpClientFactory.CreateClient("TelrenorDesktopVerify");

    private void AddApiKeyHeader(HttpRequestMessage request)
    {
        // An empty key leaves the header off entirely rather than sending a blank value.
        var apiKey = _options.Value.DesktopSubscriptionVerificationApiKey.Trim();
        if (apiKey.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("X-Desktop-Subscription-Api-Key", apiKey);
        }

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Fingerprint failures are logged and swallowed so the status request still goes out without
    /// one.
    /// </summary>
    private async Task<string?> GetFingerprintHashHexAsync(CancellationToken cancellationToken)
    {
        if (_machineFingerprintService is null)
        {
            return null;
        }

        if (_cachedFingerprintHashHex is not null)
        {
            return _cachedFingerprintHashHex;
        }

        try
        {
            var bytes = await _machineFingerprintService.GetMachineFingerprintHashBytesAsync(cancellationToken).ConfigureAwait(false);
            _cachedFingerprintHashHex = Convert.ToHexString(bytes);
            return _cachedFingerprintHashHex;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not compute machine fingerprint for license-status request.");
            return null;
        }
    }

    /// <summary>
    /// Machine name and OS text are optional diagnostics; any failure yields an empty string rather
    /// than aborting the request.
    /// </summary>
    private static string SafeMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string SafeOsDescription()
    {
        try
        {
            return RuntimeInformation.OSDescription;
        }
        catch
        {
            return string.Empty;
        }
    }

    private string SafeAppVersion() => _options.Value.AppVersion?.Trim() ?? string.Empty;
}
