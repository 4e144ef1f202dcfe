/*
 * Gives derived entities an identifier, created, updated and optional deleted times, and a row
 * version.
 */
using System;

namespace GarveRa.Domain.Entities;

public abstract class BaseEntity
{
    public Guid Id { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public DateTime? DeletedAtUtc { get; set; }

    public byte[] RowVersion { get; set; } = null!;
}
