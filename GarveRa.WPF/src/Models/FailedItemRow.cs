namespace GarveRa.WPF.Models;

/// <summary>
/// Represents a failed item from an import operation for tracking and reporting.
/// </summary>
public class FailedItemRow
{
    /// <summary>
    /// Gets or sets the row number in the Excel sheet.
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>
    /// Gets or sets the name of the Excel sheet containing the item.
    /// </summary>
    public string SheetName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the business key value for identifying the item.
    /// May be empty if the business key could not be parsed from the row.
    /// </summary>
    public string BusinessKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the business key was successfully parsed from the row.
    /// This helps distinguish between genuinely missing keys vs parsing failures.
    /// </summary>
    public bool HasBusinessKey { get; set; }

    /// <summary>
    /// Gets or sets the error message describing why the import failed.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
}
