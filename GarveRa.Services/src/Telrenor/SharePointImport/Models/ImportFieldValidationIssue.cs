namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Describes a validation problem discovered for a single cell of an imported row.
/// </summary>
public class ImportFieldValidationIssue
{
    /// <summary>
    /// Gets or sets the SharePoint field name associated with the problematic cell.
    /// </summary>
    public string FieldName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the severity of the issue.
    /// </summary>
    public ImportValidationSeverity Severity { get; set; }

    /// <summary>
    /// Gets or sets a human-readable explanation of the problem.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets an optional suggestion about how the value could be corrected.
    /// </summary>
    public string? SuggestedCorrection { get; set; }
}
