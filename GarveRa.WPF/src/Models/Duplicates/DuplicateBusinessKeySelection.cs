using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models.Duplicates;

/// <summary>Selected business key for one list (or one pool in cross-list mode).</summary>
public sealed class DuplicateBusinessKeySelection
{
    public string ListId { get; set; } = string.Empty;

    public string ListName { get; set; } = string.Empty;

    public string SiteId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array so callers can enumerate without a null check; an empty list
    /// means no key columns are chosen.
    /// </summary>
    public IReadOnlyList<ColumnInfo> SelectedColumns { get; set; } =
        Array.Empty<ColumnInfo>();
}
