/*
 * Holds one logged event: when it happened, its type and outcome, optional links to a license or
 * activation, and optional request details.
 */
using System;
using GarveRa.Domain.Enums;

namespace GarveRa.Domain.Entities;

public sealed class AuditEvent
{
    public Guid Id { get; set; }

    public DateTime OccurredAtUtc { get; set; }

    public AuditEventType EventType { get; set; }

    public Guid? LicenseId { get; set; }

    public Guid? ActivationId { get; set; }

    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Outcome { get; set; } = string.Empty;

    public string? Reason { get; set; }

    public string? RemoteIp { get; set; }

    public string? UserAgent { get; set; }

    public string? PayloadJson { get; set; }
}
