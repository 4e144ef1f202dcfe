using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models;

/// <summary>
/// One SharePoint target field and the chosen source file column for import mapping.
/// </summary>
public partial class ImportColumnMappingRow : ObservableObject
{
    /// <summary>SharePoint <c>internalName</c> (preferred) or display name fallback.</summary>
    [ObservableProperty]
    public partial string? SelectedSharePointField { get; set; }

    /// <summary>
    /// Empty or null until a source column is chosen; the row then stays unmapped.
    /// </summary>
    [ObservableProperty]
    public partial string? SelectedFileColumn { get; set; }

    /// <summary>
    /// The SharePoint type the chosen file column is treated as, chosen from FileColumnTypeOptions.
    /// </summary>
    [ObservableProperty]
    public partial SharePointColumnType SelectedFileColumnSharePointType { get; set; }

    /// <summary>
    /// Each row holds its own option collections, so filling one row's choices leaves the others
    /// untouched.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<string> FileColumnOptions { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<SharePointFieldPickItem> SharePointFieldOptions { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<SharePointColumnType> FileColumnTypeOptions { get; set; } = [];

    [ObservableProperty]
    public partial string SharePointTypeDisplay { get; set; } = string.Empty;

    /// <summary>
    /// Empty string means no mismatch; a non-empty value is shown beside the row.
    /// </summary>
    [ObservableProperty]
    public partial string MappingTypeWarning { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasRowValidationWarning { get; set; }

    /// <summary>True when this row is the mapped title field and cannot be changed in the UI.</summary>
    [ObservableProperty]
    public partial bool IsLockedSharePointTarget { get; set; }

    /// <summary>
    /// Label shown in place of the field picker when IsLockedSharePointTarget is true.
    /// </summary>
    [ObservableProperty]
    public partial string SharePointFieldLockedDisplayLabel { get; set; } = string.Empty;
}
