/*
 * Holds one import file path and exposes its bare file name, which is re-announced whenever the
 * path changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.ViewModels;

public partial class ImportFilePriorityRowViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _filePath = string.Empty;

    public string DisplayName => string.IsNullOrWhiteSpace(FilePath) ? string.Empty : System.IO.Path.GetFileName(FilePath);
}
