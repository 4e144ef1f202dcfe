/*
 * Writes audit events through the repository and assigns a new id when none is set. Any failure is
 * caught and logged as a warning, so an audit write cannot throw back into the operation that
 * called it.
 */
using Microsoft.Extensions.Logging;
using GarveRa.Core.Abstractions;
using GarveRa.Domain.Entities;

namespace GarveRa.Core.Services;

public sealed class AuditService
{
    private readonly IAuditRepository _auditRepository;
    private readonly ILogger<AuditService> _logger;

    public AuditService(IAuditRepository auditRepository, ILogger<AuditService> logger)
    {
        _auditRepository = auditRepository;
        _logger = logger;
    }

    /// <summary>
    /// Audit persistence must never fail the parent licensing operation; failures are logged as warnings.
    /// </summary>
    public async Task RecordAsync(AuditEvent auditEvent, CancellationToken cancellationToken)
    {
        try
        {
            // The id is set on the caller's own event object, and an event that already has an id
            // keeps it.
            if (auditEvent.Id == Guid.Empty)
                auditEvent.Id = Guid.NewGuid();

            await _auditRepository.AddAsync(auditEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception type ends here, cancellation included, and only the event type is
            // logged, not the event's other fields.
            _logger.LogWarning(
                ex,
                "Audit write failed for event {EventType}",
                auditEvent.EventType);
        }
    }
}
