using System.Collections.Generic;
using System.Linq;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Represents the result of a multi-sheet import operation for one or more input files.
/// </summary>
public class ImportResult
{
    /// <summary>
    /// Gets or sets the total number of successfully imported items across all sheets.
    /// </summary>
    public int TotalSuccessfulItems { get; set; }

    /// <summary>
    /// Gets or sets the total number of failed items across all sheets.
    /// </summary>
    public int TotalFailedItems { get; set; }

    /// <summary>Gets or sets total items successfully inserted (SharePoint add).</summary>
    public int TotalInserts { get; set; }

    /// <summary>Gets or sets total items successfully updated in SharePoint.</summary>
    public int TotalUpdates { get; set; }

    /// <summary>Gets or sets total items skipped (any skip reason).</summary>
    public int TotalSkips { get; set; }

    /// <summary>Gets or sets skips caused by duplicate business keys earlier in the same Excel file.</summary>
    public int TotalInFileDuplicateSkips { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the entire operation failed.
    /// </summary>
    public bool Failed { get; set; }

    /// <summary>
    /// Gets or sets a list of error messages encountered during the operation.
    /// </summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// Gets or sets the results for each imported sheet.
    /// </summary>
    public List<SheetImportResult> SheetResults { get; set; } = [];

    /// <summary>
    /// Gets or sets a list of all failed items from all sheets.
    /// </summary>
    public List<FailedItemInfo> AllFailedItems { get; set; } = [];
}
