namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Schema of one SharePoint list column (mapped from the Graph column definition).
/// </summary>
public class SharePointColumnMetadata
{
    public string Id { get; set; } = string.Empty;

    public string InternalName { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public SharePointColumnType ColumnType { get; set; }

    public bool Required { get; set; }

    public bool ReadOnly { get; set; }

    public bool Hidden { get; set; }

    public bool Indexed { get; set; }

    public bool EnforceUniqueValues { get; set; }

    public string? DefaultValue { get; set; }

    public string? SourceContentTypeId { get; set; }

    public string? SourceContentTypeName { get; set; }

    /// <summary>
    /// Constraint facets of the column; never null.
    /// </summary>
    public ColumnValidationInfo Validation { get; set; } = new();
}
