/*
 * Makes a request idempotent by keeping one row per trimmed key and endpoint. TryReserveAsync
 * first tries to insert a pending row. If that insert does not add a row, it reads the existing
 * row and returns a conflict, a replay of the stored response, or an in-progress result. A caller
 * holding a reservation finishes it with MarkCompletedAsync, which stores the response, or with
 * DeletePendingAsync, which frees the slot; both take the Id returned in IdempotencyReserved.
 * Until one of them runs, repeats of the same request get IdempotencyInProgress.
 */
using GarveRa.Core.Abstractions;
using GarveRa.Domain.Entities;

namespace GarveRa.Core.Services;

public sealed class IdempotencyService
{
    private readonly IIdempotencyKeyRepository _idempotencyKeyRepository;

    public IdempotencyService(IIdempotencyKeyRepository idempotencyKeyRepository)
    {
        _idempotencyKeyRepository = idempotencyKeyRepository;
    }

    /// <summary>
    /// Reserves an idempotency slot for the given key and endpoint, or resolves a replay or conflict when one already exists.
    /// </summary>
    public async Task<IdempotencyOutcome> TryReserveAsync(
        string idempotencyKeyValue,
        string endpointKey,
        string requestHash,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(idempotencyKeyValue))
        {
            throw new ArgumentException("Idempotency key is required.", nameof(idempotencyKeyValue));
        }

        // The key is stored and looked up trimmed, so " abc " and "abc" share one slot.
        var trimmedKey = idempotencyKeyValue.Trim();
        var entity = new IdempotencyKey
        {
            Id = Guid.NewGuid(),
            Key = trimmedKey,
            EndpointKey = endpointKey,
            RequestHash = requestHash,
            ResponseStatusCode = null,
            ResponseBody = null,
            CreatedAtUtc = DateTime.UtcNow
        };

        // A false result means no row was added, and the code below then treats the key as already
        // taken for this endpoint.
        var inserted = await _idempotencyKeyRepository
            .TryAddPendingAsync(entity, cancellationToken)
            .ConfigureAwait(false);

        if (inserted)
        {
            return new IdempotencyReserved(entity.Id);
        }

        var existing = await _idempotencyKeyRepository
            .GetByKeyAndEndpointAsync(trimmedKey, endpointKey, cancellationToken)
            .ConfigureAwait(false);

        // A failed insert with no row found afterwards is reported as a conflict and is not
        // retried.
        if (existing is null)
        {
            return new IdempotencyConflict("Could not resolve idempotency row after conflict.");
        }

        // The comparison is ordinal, so the stored hash must match exactly; any difference means
        // the key was reused for another request.
        if (!string.Equals(existing.RequestHash, requestHash, StringComparison.Ordinal))
        {
            return new IdempotencyConflict(
                "Idempotency-Key was reused with a different request body.");
        }

        // A stored status code means the first request finished, so its status and body are
        // returned as they are.
        if (existing.ResponseStatusCode is { } statusCode)
        {
            return new IdempotencyReplay(statusCode, existing.ResponseBody);
        }

        return new IdempotencyInProgress(
            "An identical idempotent request is still being processed. Retry after the first request completes.");
    }

    public Task MarkCompletedAsync(
        Guid pendingId,
        int responseStatusCode,
        string? responseBody,
        CancellationToken cancellationToken) =>
        _idempotencyKeyRepository.MarkCompletedAsync(pendingId, responseStatusCode, responseBody, cancellationToken);

    public Task DeletePendingAsync(Guid pendingId, CancellationToken cancellationToken) =>
        _idempotencyKeyRepository.DeleteAsync(pendingId, cancellationToken);
}

/// <summary>
/// Another concurrent request with the same key and fingerprint already inserted a pending row but has not stored a response yet.
/// </summary>
public sealed record IdempotencyInProgress(string Message) : IdempotencyOutcome;

/// <summary>
/// Same idempotency key was reused with a different request body/fingerprint.
/// </summary>
public sealed record IdempotencyConflict(string Message) : IdempotencyOutcome;
