/*
 * Wraps one column with a bindable selected flag for the export picker.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models.Export;

/// <summary>Toggle model for a single column in the export column picker.</summary>
public partial class ExportColumnChoice : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public ExportColumnChoice(ColumnInfo column, bool isSelected)
    {
        Column = column;
        // Assigns the backing field directly, so building the choice raises no PropertyChanged.
        _isSelected = isSelected;
    }

    public ColumnInfo Column { get; }

    /// <summary>
    /// Falls back to Name when DisplayName is null, empty or whitespace.
    /// </summary>
    public string Label => !string.IsNullOrWhiteSpace(Column.DisplayName)
        ? Column.DisplayName
        : Column.Name;

    public bool IsSystem => Column.IsSystemColumn;
}
