using System.Diagnostics.CodeAnalysis;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Persists column mapping documents as JSON files keyed by mapping id.
/// </summary>
public interface IColumnMappingJsonStore
{
    /// <summary>
    /// When this returns true the document is guaranteed non-null.
    /// </summary>
    bool TryRead(string mappingId, [NotNullWhen(true)] out ColumnMappingFileDocument? document);

    void Write(string mappingId, ColumnMappingFileDocument document);

    void DeleteByMappingId(string mappingId);

    void ClearAll();

    /// <summary>
    /// Deletes mapping files for the list whose import path is not in the given normalized paths.
    /// </summary>
    void PruneOrphanedFiles(SharePointListInfo list, IReadOnlyList<string> normalizedImportPaths);
}
