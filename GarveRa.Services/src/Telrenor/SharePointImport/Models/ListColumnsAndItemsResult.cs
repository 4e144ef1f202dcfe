namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Columns and rows of one worksheet, CSV file or SharePoint list.
/// </summary>
public class ListColumnsAndItemsResult
{
    /// <summary>
    /// Gets or sets the columns (headers for files).
    /// </summary>
    public List<ColumnInfo> Columns { get; set; } = new();

    /// <summary>
    /// Gets or sets the rows.
    /// </summary>
    public List<ItemInfo> Items { get; set; } = new();

    /// <summary>
    /// Gets or sets the SharePoint site id.
    /// </summary>
    public string SiteId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the SharePoint list id.
    /// </summary>
    public string ListId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the SharePoint list name.
    /// </summary>
    public string ListName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets sheet-level field values (metadata of the sheet).
    /// </summary>
    public Dictionary<string, object?> Fields { get; set; } = new();

    /// <summary>
    /// Gets or sets the display name of the list that lookup columns of this sheet point at.
    /// </summary>
    public string? LookupTargetListDisplayName { get; set; }

    /// <summary>
    /// Gets or sets lookup target list display names keyed by column internal name.
    /// </summary>
    public Dictionary<string, string> LookupTargetListDisplayNamesByColumn { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets the path of the source file the rows were read from.
    /// </summary>
    public string ImportSourcePath { get; set; } = string.Empty;
}
