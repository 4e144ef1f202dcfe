using System.Collections.Generic;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Aggregated validation report that shows what will happen during import.
/// </summary>
public class ImportValidationReport
{
    public int TotalRecordsAnalyzed { get; set; }

    public int ValidRecordCount { get; set; }

    public int WarningRecordCount { get; set; }

    /// <summary>
    /// Counted per row; ErrorRecordPercent divides this by TotalRecordsAnalyzed.
    /// </summary>
    public int ErrorRecordCount { get; set; }

    /// <summary>
    /// Whether the import should be blocked.
    /// </summary>
    public bool BlocksImport { get; set; }

    /// <summary>
    /// Meant to explain BlocksImport when it is true; null when nothing blocks the import.
    /// </summary>
    public string? BlockReason { get; set; }

    /// <summary>
    /// Structural/file-level issues (header rules, data rows, required header columns, etc.).
    /// </summary>
    public bool StructuralValidationPassed { get; set; } = true;

    /// <summary>Breakdown of structural column checks.</summary>
    public ColumnValidationResult ColumnValidation { get; set; } = default!;

    /// <summary>
    /// Rows whose values repeat another row in the same file.
    /// </summary>
    public int InFileDuplicateRecordCount { get; set; }

    /// <summary>
    /// Starts as null despite the non-null type; whoever builds the report must set it before it is
    /// read.
    /// </summary>
    public BusinessKeyAnalysisResult BusinessKeyAnalysis { get; set; } = default!;

    public List<string> GlobalMessages { get; set; } = new();

    /// <summary>
    /// Per-row results; the counts above are stored separately and not recomputed from this list.
    /// </summary>
    public List<ImportRecordValidationResult> Records { get; set; } = new();

    /// <summary>
    /// Error records as a percentage of analyzed rows.
    /// </summary>
    public double ErrorRecordPercent =>
        TotalRecordsAnalyzed <= 0 ? 0 : 100.0 * ErrorRecordCount / TotalRecordsAnalyzed;
}
