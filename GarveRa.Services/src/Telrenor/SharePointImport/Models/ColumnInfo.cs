namespace Telrenor.SharePointImport.Models;

/// <summary>
/// A column of a SharePoint list or a header of a source file.
/// </summary>
public class ColumnInfo
{
    /// <summary>
    /// Gets or sets the column (internal or header) name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the SharePoint column type (text, number, lookup, …).
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the data type of the values.
    /// </summary>
    public string DataType { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the SharePoint column id.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the column description.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the default value, if any.
    /// </summary>
    public string? DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets whether SharePoint requires a value.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>
    /// Gets or sets whether the column is read-only.
    /// </summary>
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Gets or sets whether a value is required for import.
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Gets or sets whether the column can be deleted.
    /// </summary>
    public bool CanBeDeleted { get; set; }

    /// <summary>
    /// Gets or sets whether this is a SharePoint system column.
    /// </summary>
    public bool IsSystemColumn { get; set; }

    /// <summary>
    /// Gets or sets whether this is a lookup column.
    /// </summary>
    public bool IsLookup { get; set; }

    /// <summary>
    /// Gets or sets whether the lookup column allows multiple values.
    /// </summary>
    public bool IsLookupMulti { get; set; }

    /// <summary>
    /// Gets or sets the SharePoint internal name.
    /// </summary>
    public string InternalName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the id of the list a lookup column points at.
    /// </summary>
    public string? LookupListId { get; set; }

    /// <summary>
    /// Gets or sets the name of the list a lookup column points at.
    /// </summary>
    public string? LookupListName { get; set; }

    /// <summary>
    /// Gets or sets the column of the target list a lookup column shows.
    /// </summary>
    public string? LookupColumnId { get; set; }
}
