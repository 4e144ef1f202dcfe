/*
 * Exposes the current UTC time through an interface so implementations can be swapped.
 */
namespace GarveRa.Core.Abstractions;

public interface IClock
{
    DateTime UtcNow { get; }
}
