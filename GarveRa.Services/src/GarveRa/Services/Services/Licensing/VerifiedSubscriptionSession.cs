/*
 * Keeps the latest verification response in memory for the process, guarding reads, Set and Clear
 * with one lock so callers on different threads see a whole reference.
 */
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Holds the latest desktop subscription verification response in memory.
/// </summary>
public sealed class VerifiedSubscriptionSession : IVerifiedSubscriptionSession
{
    private readonly object _sync = new();
    private DesktopSubscriptionVerifyResponse? _snapshot;

    public DesktopSubscriptionVerifyResponse? Snapshot
    {
        get
        {
            lock (_sync)
                return _snapshot;
        }
    }

    public void Set(DesktopSubscriptionVerifyResponse response)
    {
        // Null is rejected, so an empty snapshot comes only from Clear or from no Set yet.
        ArgumentNullException.ThrowIfNull(response);
        lock (_sync)
            _snapshot = response;
    }

    public void Clear()
    {
        lock (_sync)
            _snapshot = null;
    }
}
