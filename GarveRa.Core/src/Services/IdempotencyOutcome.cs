namespace GarveRa.Core.Services;

/// <summary>Result of trying to reserve an idempotency key.</summary>
public abstract record IdempotencyOutcome;

/// <summary>The caller owns the pending reservation identified by <see cref="PendingId"/>.</summary>
public sealed record IdempotencyReserved(Guid PendingId) : IdempotencyOutcome;

/// <summary>A completed response stored for the same key, to be replayed verbatim.</summary>
public sealed record IdempotencyReplay(int StatusCode, string Body) : IdempotencyOutcome;
