/*
 * Declares asynchronous storage for audit events, accepting cancellation and returning no result.
 */
using GarveRa.Domain.Entities;

namespace GarveRa.Core.Abstractions;

public interface IAuditRepository
{
    Task AddAsync(AuditEvent auditEvent, CancellationToken cancellationToken);
}
