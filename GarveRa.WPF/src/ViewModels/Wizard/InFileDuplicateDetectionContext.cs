using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels.Wizard;

/// <summary>
/// Merged import sources and key settings used to detect duplicates within the import files.
/// </summary>
public sealed class InFileDuplicateDetectionContext
{
    public Dictionary<string, ListColumnsAndItemsResult> MergedData { get; init; } = new();
    /// <summary>
    /// Always set by the builder; the null-forgiving default only satisfies the init syntax.
    /// </summary>
    public BusinessImportOptions FieldOptions { get; init; } = null!;
    public List<ColumnInfo> AllColumns { get; init; } = new();
    /// <summary>
    /// Aligned by index with the business key columns in FieldOptions.
    /// </summary>
    public List<string> SharePointKeyInternals { get; init; } = new();
    public List<string> OrderedImportPaths { get; init; } = new();
}
