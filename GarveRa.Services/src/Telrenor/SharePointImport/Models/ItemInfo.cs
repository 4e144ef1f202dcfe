namespace Telrenor.SharePointImport.Models;

/// <summary>
/// One row of a source file or one SharePoint list item, with its field values keyed by column name.
/// </summary>
public class ItemInfo
{
    /// <summary>
    /// Gets or sets the SharePoint item id (null for rows read from a file).
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// Gets or sets the item title.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Gets or sets the 1-based worksheet/CSV row number the row was read from.
    /// </summary>
    public int? ExcelRowNumber { get; set; }

    /// <summary>
    /// Gets or sets the SharePoint creation time.
    /// </summary>
    public DateTime? Created { get; set; }

    /// <summary>
    /// Gets or sets the SharePoint last modification time.
    /// </summary>
    public DateTime? Modified { get; set; }

    /// <summary>
    /// Gets or sets the field values keyed by column name.
    /// </summary>
    public Dictionary<string, object> Fields { get; set; } = new();
}
