namespace GarveRa.Services.Services.Export;

/// <summary>
/// Output file format of an export.
/// </summary>
public enum ExportFormat
{
    /// <summary>
    /// Any value other than Xlsx is written as CSV by the export service.
    /// </summary>
    Xlsx = 0,
    Csv = 1
}

/// <summary>
/// Options for exporting a SharePoint list.
/// </summary>
public sealed class ExportOptions
{
    /// <summary>
    /// Ignored-column rules: when ColumnNames is set, IncludeSystemColumns has no effect and the
    /// named columns are used as given.
    /// </summary>
    public ExportFormat Format { get; set; }

    /// <summary>Internal column names to export; <c>null</c> or empty exports all (non-system) columns.</summary>
    public IReadOnlyList<string>? ColumnNames { get; set; }

    /// <summary>
    /// Only consulted when ColumnNames is null or empty.
    /// </summary>
    public bool IncludeSystemColumns { get; set; }

    /// <summary>Item ids to export; <c>null</c> exports all items.</summary>
    public IReadOnlySet<string>? ItemIds { get; set; }

    /// <summary>Maximum number of rows to write; <c>null</c> means no limit.</summary>
    public int? MaxRows { get; set; }

    /// <summary>
    /// SiteId, ListId and OutputPath must be non-blank or the export throws ArgumentException.
    /// </summary>
    public string SiteId { get; set; } = string.Empty;

    public string ListId { get; set; } = string.Empty;

    public string OutputPath { get; set; } = string.Empty;

    /// <summary>
    /// Invalid sheet characters are removed and the name is cut to 31 characters when the workbook
    /// is written.
    /// </summary>
    public string SheetName { get; set; } = "Export";
}
