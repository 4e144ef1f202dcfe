using System.Collections.Generic;

namespace GarveRa.WPF.Models;

/// <summary>
/// Cached row counts per file index to avoid redundant parser passes when a scope update
/// is triggered multiple times for the same set of import files.
/// </summary>
public sealed class ImportRowScopeCache
{
    /// <summary>
    /// Copied in the constructor so later changes to the caller's list cannot change what Matches
    /// compares against.
    /// </summary>
    private readonly List<string> _orderedNormalizedPaths;

    public ImportRowScopeCache(
        IReadOnlyList<string> orderedNormalizedPaths,
        IReadOnlyDictionary<int, int> maxRowsByFileIndex,
        int totalRowsAllBlocks,
        int blockCount)
    {
        // Snapshot copies of both inputs; the cache never reflects later edits to the source
        // collections.
        _orderedNormalizedPaths = [.. orderedNormalizedPaths];
        MaxRowsByFileIndex = maxRowsByFileIndex.ToDictionary(kv => kv.Key, kv => kv.Value);
        TotalRowsAllBlocks = totalRowsAllBlocks;
        BlockCount = blockCount;
    }

    /// <summary>
    /// File index (0-based, same order as the import scope passed at hydrate) mapped to the
    /// maximum <c>RowNumber</c> assigned to any row ingested from that file.
    /// </summary>
    public IReadOnlyDictionary<int, int> MaxRowsByFileIndex { get; }

    /// <summary>Sum of per-block <c>TotalRows</c> (post-retag formula in the wizard).</summary>
    public int TotalRowsAllBlocks { get; }

    /// <summary>Number of parsed blocks (tabs).</summary>
    public int BlockCount { get; }

    /// <summary>True when the ordered list of normalized file paths equals the cached order.</summary>
    public bool Matches(IReadOnlyList<string> orderedNormalizedPaths)
    {
        // Different counts cannot match, and the check also keeps the indexed loop below in range.
        if (orderedNormalizedPaths.Count != _orderedNormalizedPaths.Count)
        {
            return false;
        }

        for (var i = 0; i < _orderedNormalizedPaths.Count; i++)
        {
            // Path comparison ignores case, so "C:\A.xlsx" and "c:\a.xlsx" count as the same file;
            // order still matters.
            if (!string.Equals(_orderedNormalizedPaths[i], orderedNormalizedPaths[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }
}
