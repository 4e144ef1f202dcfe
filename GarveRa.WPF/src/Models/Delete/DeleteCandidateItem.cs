using CommunityToolkit.Mvvm.ComponentModel;

using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models.Delete;

/// <summary>
/// View-model wrapper around a single SharePoint <see cref="ItemInfo"/> that is currently shown
/// in the Delete from List tool. Holds the per-row selection state plus a flat lookup of column
/// values so the filter pane can target a column by its <c>InternalName</c> without each
/// row needing to know its specific shape.
/// </summary>
public partial class DeleteCandidateItem : ObservableObject
{
    /// <summary>Site GUID for the source list (used for audit and optional diff snapshots).</summary>
    public string SiteId { get; set; } = string.Empty;

    /// <summary>Microsoft Graph list GUID.</summary>
    public string ListId { get; set; } = string.Empty;

    /// <summary>List display/name for grouped delete jobs and audit.</summary>
    public string ListName { get; set; } = string.Empty;

    /// <summary>Numeric list item id from SharePoint.</summary>
    public string ItemId { get; set; } = string.Empty;

    /// <summary>Title field of the item, surfaced as a non-filterable preview column.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Flat snapshot of every column value present on the underlying <see cref="ItemInfo"/> at
    /// the time the item was loaded. Keyed by <c>InternalName</c> using
    /// <see cref="StringComparer.OrdinalIgnoreCase"/> so callers can look up values without
    /// worrying about casing variance.
    /// </summary>
    public Dictionary<string, object?> FieldValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Indexer into <see cref="FieldValues"/> so the XAML row template can bind to
    /// <c>Item[&lt;InternalName&gt;]</c> for the filter-column value display. Returns <c>null</c> when
    /// the column is missing rather than throwing, which keeps the per-row template fail-soft.
    /// </summary>
    public object? this[string key] => FieldValues is not null && FieldValues.TryGetValue(key, out var value) ? value : null;

    /// <summary>Microsoft Graph <c>createdDateTime</c> for filter/summary use.</summary>
    public DateTime? CreatedDateTime { get; set; }

    /// <summary>Microsoft Graph <c>lastModifiedDateTime</c> for filter/summary use.</summary>
    public DateTime? ModifiedDateTime { get; set; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _filterColumnDisplayValue = string.Empty;

    /// <summary>
    /// Builds a <see cref="DeleteCandidateItem"/> from a SharePoint <see cref="ItemInfo"/>. Copies
    /// the field dictionary into a new instance to avoid sharing mutable state with the
    /// service-layer DTO.
    /// </summary>
    public static DeleteCandidateItem FromItemInfo(ItemInfo item, SharePointListInfo list)
    {
        // Rebuilt with a case-insensitive comparer whatever comparer the source uses; keys
        // differing only by case collapse to one entry, with the last one read winning.
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in item.Fields)
        {
            fields[kvp.Key] = kvp.Value;
        }

        return new DeleteCandidateItem
        {
            SiteId = list.SiteId,
            ListId = list.Id,
            ListName = list.DisplayName ?? list.Name ?? string.Empty,
            ItemId = item.Id,
            Title = item.Title ?? string.Empty,
            FieldValues = fields,
            CreatedDateTime = item.Created,
            ModifiedDateTime = item.Modified
        };
    }

    /// <summary>
    /// Updates <see cref="FilterColumnDisplayValue"/> from the current filter column's value so
    /// the row's preview cell stays in sync with the user's last filter selection. Falls back to
    /// an empty string when the column is missing on this row to keep the DataGrid layout stable.
    /// </summary>
    /// <param name="columnInternalName">Internal name of the active filter column, or <c>null</c> when no column is bound yet.</param>
    public void RefreshFilterColumnDisplay(string? columnInternalName)
    {
        // Null, empty or whitespace column names clear the cell rather than attempting a lookup.
        if (string.IsNullOrWhiteSpace(columnInternalName))
        {
            FilterColumnDisplayValue = string.Empty;
            return;
        }

        // A column absent on this row shows empty, the same as a column holding null.
        if (!FieldValues.TryGetValue(columnInternalName, out var raw))
        {
            FilterColumnDisplayValue = string.Empty;
            return;
        }

        // Formats with ToString, so non-string values show in their default text form; a null
        // value becomes an empty string.
        FilterColumnDisplayValue = raw?.ToString() ?? string.Empty;
    }
}
