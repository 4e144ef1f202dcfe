/*
 * Exposes one cancellable check whose outcome comes back as a DesktopSubscriptionVerifyResult
 * value; the cancellation token has no default.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing
{
    /// <summary>Verifies a Microsoft Graph access token.</summary>
    public interface IDesktopSubscriptionVerifyClient
    {
        Task<DesktopSubscriptionVerifyResult> TryVerifyAsync(string microsoftGraphAccessToken, CancellationToken cancellationToken);
    }
}
