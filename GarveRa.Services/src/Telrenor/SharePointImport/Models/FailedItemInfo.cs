namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Stores detailed information about a failed item import.
/// </summary>
public class FailedItemInfo
{
    /// <summary>
    /// Gets or sets the name of the sheet containing this item.
    /// </summary>
    public string SheetName { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the row number of the failed item (1-based).
    /// </summary>
    public int RowNumber { get; set; }
    /// <summary>
    /// Gets or sets the item data that failed (as a dictionary).
    /// </summary>
    public Dictionary<string, object> ItemData { get; set; } = [];
    /// <summary>
    /// Gets or sets the error message describing the failure.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the time when the failure occurred.
    /// </summary>
    public DateTime FailureTime { get; set; } = DateTime.Now;
    /// <summary>
    /// Gets or sets the HTTP status code if available.
    /// </summary>
    public int? StatusCode { get; set; }
}
