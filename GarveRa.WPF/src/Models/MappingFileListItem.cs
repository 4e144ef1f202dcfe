using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models;

/// <summary>
/// Sidebar entry for a selected import file and its column mapping rows.
/// </summary>
public partial class MappingFileListItem : ObservableObject
{
    /// <summary>
    /// Path of the source file whose columns feed MappingRows.
    /// </summary>
    [ObservableProperty]
    public partial string FullPath { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DisplayName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<ImportColumnMappingRow> MappingRows { get; set; } = [];

    /// <summary>
    /// Starts true, so a file counts as needing attention until its mapping has been checked.
    /// </summary>
    [ObservableProperty]
    public partial bool HasMappingWarning { get; set; } = true;

    /// <summary>
    /// Parser/detection info after adjusting the last source column for title-only failures;
    /// refreshed with <see cref="HasMappingWarning"/> and used for sidebar tooltips and navigation guards.
    /// </summary>
    [ObservableProperty]
    public partial string MappingHeaderStatusMessage { get; set; } = string.Empty;

    /// <summary>Inferred SP-facing kinds per normalized header (file wizard hydrate only).</summary>
    public Dictionary<string, InferredFileColumnType> InferredTypesByHeader { get; } = new(StringComparer.OrdinalIgnoreCase);
}
