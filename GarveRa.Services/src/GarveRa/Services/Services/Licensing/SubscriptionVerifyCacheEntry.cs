using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// On-disk envelope for the subscription verification cache.
/// </summary>
/// <param name="SchemaVersion">Envelope schema version.</param>
/// <param name="CachedAtUtc">Time the response was cached.</param>
/// <param name="Response">The cached verification response.</param>
public sealed record SubscriptionVerifyCacheEntry(
    string SchemaVersion,
    DateTimeOffset CachedAtUtc,
    DesktopSubscriptionVerifyResponse Response)
{
    /// <summary>
    /// Written into each entry so readers can tell whether stored data matches the current shape.
    /// </summary>
    public const string CurrentSchemaVersion = "1";
}
