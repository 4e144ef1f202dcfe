using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Every call takes the Microsoft Graph token as the caller's identity for the billing service.
/// </summary>
public interface IDesktopBillingApiClient
{
    Task<DesktopAccountSyncResponse> SyncAsync(string graphToken, CancellationToken cancellationToken);

    Task<SignedDesktopLicenseStatusDto> GetLicenseStatusAsync(string graphToken, CancellationToken cancellationToken);

    Task<string> CreateBillingPortalUrlAsync(string graphToken, CancellationToken cancellationToken);

    Task<string> CreatePricingTableSessionAsync(string graphToken, CancellationToken cancellationToken);

    /// <summary>Variant that returns the HTTP status alongside the URL so callers can diagnose 403 / 404 / etc. without losing the response detail.</summary>
    Task<(string? ClientSecret, HttpStatusCode StatusCode)> TryCreatePricingTableSessionAsync(string graphToken, CancellationToken cancellationToken);

    /// <summary>
    /// The bool reports whether cancellation was accepted, so a refused request does not throw.
    /// </summary>
    Task<bool> CancelSubscriptionAsync(string graphToken, CancellationToken cancellationToken);
}
