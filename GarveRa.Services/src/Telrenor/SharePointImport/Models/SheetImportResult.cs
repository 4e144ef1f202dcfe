namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Result of importing one sheet.
/// </summary>
public class SheetImportResult
{
    /// <summary>
    /// Gets or sets the sheet name.
    /// </summary>
    public string SheetName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the number of items written.
    /// </summary>
    public int SuccessfulItems { get; set; }

    /// <summary>
    /// Gets or sets the number of items that failed.
    /// </summary>
    public int FailedItems { get; set; }

    /// <summary>
    /// Gets or sets the error messages.
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Gets or sets the warnings.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Gets or sets the details of failed items.
    /// </summary>
    public List<FailedItemInfo> FailedItemsDetails { get; set; } = new();
}
