using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.Models;

/// <summary>
/// Sidebar entry for a file selected for import.
/// </summary>
public partial class SelectedImportFileItem : ObservableObject
{
    /// <summary>
    /// Set only at creation, so this item never moves to another file; size and kind label can
    /// still change.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;

    [ObservableProperty]
    public partial long FileSizeBytes { get; set; }

    [ObservableProperty]
    public partial string KindLabel { get; set; } = string.Empty;
}
