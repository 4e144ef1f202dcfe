using GarveRa.WPF.Models.FuzzyFind;

namespace GarveRa.WPF.Services.FuzzyFind;

/// <summary>
/// File-backed persistence for the fuzzy find item download cache.
/// </summary>
public interface IFuzzyFindItemsCache
{
    /// <summary>
    /// Null when there is no snapshot on disk.
    /// </summary>
    FuzzyFindCacheSnapshot? Load();
    void Save(FuzzyFindCacheSnapshot snapshot);
    void Clear();
}
