using System.Collections.Generic;
using System.Linq;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Represents the validation result for a single record (row) from a sheet.
/// </summary>
public class ImportRecordValidationResult
{
    /// <summary>
    /// Gets or sets the overall severity of the record. This is the highest severity of all field issues.
    /// </summary>
    public ImportValidationSeverity OverallSeverity { get; set; }

    /// <summary>
    /// Gets or sets the simulated action that would occur when importing this record.
    /// </summary>
    public ImportSimulationAction SimulatedAction { get; set; }

    /// <summary>
    /// Gets or sets the field issues for this record.
    /// </summary>
    public List<ImportFieldValidationIssue> Issues { get; set; } = new List<ImportFieldValidationIssue>();

    /// <summary>
    /// Gets or sets the name of the sheet this record comes from.
    /// </summary>
    public string SheetName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Excel row number (1-based).
    /// </summary>
    public int? ExcelRowNumber { get; set; }
}
