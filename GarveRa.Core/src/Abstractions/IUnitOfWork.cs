/*
 * Saves pending changes in a single asynchronous call that returns an int.
 */
namespace GarveRa.Core.Abstractions;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken);
}
