namespace Telrenor.SharePointImport.Models;

/// <summary>
/// A required list column that a sheet does not contain.
/// </summary>
public class MissingColumnInfo
{
    public string ColumnName { get; set; } = string.Empty;

    public string ColumnType { get; set; } = string.Empty;

    public string ColumnDataType { get; set; } = string.Empty;

    public bool IsSystemColumn { get; set; }
}
