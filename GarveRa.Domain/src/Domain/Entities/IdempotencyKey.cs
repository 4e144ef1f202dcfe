/*
 * Stores a key with its endpoint and request hash, plus an optional response status and body.
 */
using System;

namespace GarveRa.Domain.Entities;

public sealed class IdempotencyKey
{
    public Guid Id { get; set; }

    public string Key { get; set; } = string.Empty;

    public string EndpointKey { get; set; } = string.Empty;

    public string RequestHash { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a row can exist without a response.
    /// </summary>
    public int? ResponseStatusCode { get; set; }

    public string? ResponseBody { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
