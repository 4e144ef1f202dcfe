/*
 * Holds one verified subscription response as a nullable Snapshot, with Set and Clear to change
 * it.
 */
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

public interface IVerifiedSubscriptionSession
{
    DesktopSubscriptionVerifyResponse? Snapshot { get; }

    void Set(DesktopSubscriptionVerifyResponse response);

    void Clear();
}
