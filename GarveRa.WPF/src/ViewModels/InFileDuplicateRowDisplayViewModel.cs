/*
 * Carries the display data for one candidate row in a duplicate group: its key, source file,
 * sheet, optional spreadsheet row number, business key text and a field preview.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.ViewModels;

public partial class InFileDuplicateRowDisplayViewModel : ObservableObject
{
    /// <summary>
    /// The group's SelectedRowKey is matched against this value by ordinal comparison.
    /// </summary>
    [ObservableProperty]
    private string _rowKey = string.Empty;

    [ObservableProperty]
    private string _sourceFileLabel = string.Empty;

    [ObservableProperty]
    private string _innerSheetName = string.Empty;

    [ObservableProperty]
    private int? _excelRowNumber;

    [ObservableProperty]
    private string _businessKeyDisplay = string.Empty;

    [ObservableProperty]
    private string _fieldsPreviewText = string.Empty;
}
