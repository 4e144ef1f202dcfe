using GarveRa.Domain.Entities;

namespace GarveRa.Core.Abstractions;

public interface IIdempotencyKeyRepository
{
    /// <summary>
    /// Lookup is scoped by endpoint, so one key reused on another endpoint is a separate entry.
    /// </summary>
    Task<IdempotencyKey?> GetByKeyAndEndpointAsync(string key, string endpointKey, CancellationToken cancellationToken);

    /// <summary>Inserts a pending row. Returns false if the unique index rejected the insert (concurrent duplicate).</summary>
    Task<bool> TryAddPendingAsync(IdempotencyKey entity, CancellationToken cancellationToken);

    /// <summary>
    /// Stores the response so a repeated request can replay the same status code and body.
    /// </summary>
    Task MarkCompletedAsync(
        Guid id,
        int responseStatusCode,
        string responseBody,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removes a pending row, letting the same key be retried.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
