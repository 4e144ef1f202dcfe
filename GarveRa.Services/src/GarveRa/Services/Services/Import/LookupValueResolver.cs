namespace GarveRa.Services.Services.Import
{
    /// <summary>
    /// Per-service holder for lookup value resolution; the lookup text-to-id conversion itself is done by
    /// <see cref="ImportService"/> (ConvertLookupStringValuesToLookupIdsAsync).
    /// </summary>
    public sealed class LookupValueResolver
    {
    }
}
