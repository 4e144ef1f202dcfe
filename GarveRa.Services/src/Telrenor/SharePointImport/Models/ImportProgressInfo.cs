using System.Collections.Generic;
using System.Linq;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Represents detailed progress information for multi-sheet import operations.
/// </summary>
public class ImportProgressInfo
{
    /// <summary>
    /// Gets or sets the total number of sheets being processed.
    /// </summary>
    public int TotalSheets { get; set; }

    /// <summary>
    /// Gets or sets the current sheet index (0-based).
    /// </summary>
    public int CurrentSheetIndex { get; set; }

    /// <summary>
    /// Gets or sets the current sheet name being processed.
    /// </summary>
    public string CurrentSheetName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the total number of items in the current sheet.
    /// </summary>
    public int TotalItemsInCurrentSheet { get; set; }

    /// <summary>
    /// Gets or sets the number of items processed in the current sheet.
    /// </summary>
    public int ProcessedItemsInCurrentSheet { get; set; }

    /// <summary>
    /// Gets or sets the current batch number within the current sheet.
    /// </summary>
    public int CurrentBatch { get; set; }

    /// <summary>
    /// Gets or sets the total number of batches in the current sheet.
    /// </summary>
    public int TotalBatches { get; set; }

    /// <summary>
    /// Gets or sets the overall progress percentage (0-100).
    /// </summary>
    public double OverallProgressPercentage { get; set; }

    /// <summary>
    /// Gets or sets the current sheet progress percentage (0-100).
    /// </summary>
    public double CurrentSheetProgressPercentage { get; set; }

    /// <summary>
    /// Gets or sets the total number of successful items across all sheets.
    /// </summary>
    public int TotalSuccessfulItems { get; set; }

    /// <summary>
    /// Gets or sets the total number of failed items across all sheets.
    /// </summary>
    public int TotalFailedItems { get; set; }

    /// <summary>
    /// Gets or sets a list of failed items with detailed information.
    /// </summary>
    public List<FailedItemInfo> FailedItems { get; set; } = [];

    /// <summary>
    /// Gets or sets a list of recent error messages.
    /// </summary>
    public List<string> RecentErrors { get; set; } = [];

    /// <summary>
    /// Gets or sets a status message for the current operation.
    /// </summary>
    public string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the keys of items that were successfully processed (SharePoint match or create success, not skipped/failed).
    /// </summary>
    public List<SuccessfulItemKey> SuccessfulItemKeys { get; set; } = [];

    /// <summary>Gets or sets total items successfully inserted (new SharePoint rows).</summary>
    public int TotalInserts { get; set; }

    /// <summary>Gets or sets total items successfully updated (existing SharePoint rows).</summary>
    public int TotalUpdates { get; set; }

    /// <summary>Gets or sets total items skipped for any reason.</summary>
    public int TotalSkips { get; set; }

    /// <summary>Skipped as duplicate business key earlier in the same Excel file (subset of <see cref="TotalSkips"/>).</summary>
    public int TotalInFileDuplicateSkips { get; set; }
}

/// <summary>
/// Represents a successfully processed item (SharePoint match or create succeeded) by sheet and Excel row number.
/// </summary>
/// <param name="SheetName">The name of the sheet containing the item.</param>
/// <param name="ExcelRowNumber">The 1-based row number from the Excel file (1 = header, 2 = first data row).</param>
public readonly record struct SuccessfulItemKey(string SheetName, int ExcelRowNumber);
