/*
 * Holds the licensing validation window in days, defaulting to seven.
 */
namespace GarveRa.Core.Options;

public sealed class LicensingPolicyOptions
{
    public int ValidationWindowDays { get; set; } = 7;
}
