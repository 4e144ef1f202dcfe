/*
 * Exposes the latest polled license payload, which may be null, an entitlement freshness flag, and
 * on-demand refresh.
 */
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

public interface ILicensePollSource
{
    DesktopLicenseStatusPayloadDto? CurrentPayload { get; }

    bool EntitlementsFresh { get; }

    Task RefreshNowAsync(CancellationToken cancellationToken = default);
}
