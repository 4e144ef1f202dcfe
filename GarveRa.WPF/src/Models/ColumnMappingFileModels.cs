using System.Collections.Generic;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models;

/// <summary>
/// JSON document for per-Excel-file column mapping persistence (version 1).
/// </summary>
public class ColumnMappingFileDocument
{
    /// <summary>
    /// Format version of the stored document; readers can use it to tell layouts apart.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Composite key built by ColumnMappingIdHelper.BuildMappingId.
    /// </summary>
    public string MappingId { get; set; } = string.Empty;

    public List<ColumnMappingRowPersistence> Rows { get; set; } = new();
}

/// <summary>
/// One mapping row as stored in the per-file document.
/// </summary>
public class ColumnMappingRowPersistence
{
    public string FileColumnHeader { get; set; } = string.Empty;

    public SharePointColumnType FileColumnSharePointType { get; set; }

    /// <summary>
    /// Null when the file column is not mapped to any SharePoint field.
    /// </summary>
    public string? SharePointFieldKey { get; set; }

    public SharePointColumnType TargetSharePointColumnType { get; set; }
}
