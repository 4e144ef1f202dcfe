/*
 * Wraps a ColumnInfo as a selectable row in the business key dialog. The toolkit's
 * [ObservableProperty] turns _isSelected into a notifying IsSelected property. All other
 * properties read straight through the Column reference, which is fixed once the constructor sets
 * it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models;

/// <summary>
/// Represents a column item for selection in the business key dialog.
/// </summary>
public partial class ColumnSelectionItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public ColumnInfo Column { get; }

    public string Id => Column.Id;
    public string Name => Column.Name;
    public string DisplayName => Column.DisplayName;
    public string Type => Column.Type;
    public string DataType => Column.DataType;
    public bool IsRequired => Column.IsRequired;
    public bool IsSystemColumn => Column.IsSystemColumn;
    public string Description => Column.Description;

    public ColumnSelectionItem(ColumnInfo column)
    {
        Column = column;
        IsSelected = false;
    }
}
