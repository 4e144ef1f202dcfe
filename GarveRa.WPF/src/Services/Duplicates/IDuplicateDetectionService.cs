using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// A group needs at least two items sharing the composite key; a key seen once yields no group.
/// </summary>
public interface IDuplicateDetectionService
{
    /// <summary>
    /// Scans the selected list(s) against the chosen business key(s) and returns groups where the
    /// composite key appears more than once. Groups in <see cref="DuplicateComparisonMode.WithinEachList"/>
    /// mode arise only when matches exist inside a single list; <see cref="DuplicateComparisonMode.AcrossSelectedLists"/>
    /// mode can include items from multiple lists that collide on the shared key.
    /// </summary>
    Task<IReadOnlyList<DuplicateGroup>> ScanAsync(
        IReadOnlyList<DuplicateBusinessKeySelection> selections,
        DuplicateScanOptions options,
        IProgress<DuplicateScanProgress>? progress,
        CancellationToken cancellationToken);
}
