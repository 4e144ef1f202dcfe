namespace GarveRa.WPF.Models;

/// <summary>
/// One row in the pre-import validation results grid.
/// </summary>
public sealed class PreImportValidationRecordRow
{
    /// <summary>
    /// Null when the result is not tied to a single source row.
    /// </summary>
    public int? RowNumber { get; init; }
    public string SheetName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string SimulatedAction { get; init; } = string.Empty;
    public string Issues { get; init; } = string.Empty;
}
