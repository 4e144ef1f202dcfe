// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewColumnCollection).
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// The columns of a <see cref="RadGridView"/>. Every change is mirrored into the underlying
/// <see cref="DataGrid.Columns"/>, which the grid draws.
/// </summary>
public sealed class GridViewColumnCollection : Collection<GridViewColumn>
{
    private readonly ObservableCollection<DataGridColumn> _gridColumns;

    internal GridViewColumnCollection(ObservableCollection<DataGridColumn> gridColumns) => _gridColumns = gridColumns;

    protected override void InsertItem(int index, GridViewColumn item)
    {
        var gridIndex = index < Count ? _gridColumns.IndexOf(this[index]) : _gridColumns.Count;
        base.InsertItem(index, item);
        _gridColumns.Insert(gridIndex, item);
    }

    protected override void RemoveItem(int index)
    {
        _gridColumns.Remove(this[index]);
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, GridViewColumn item)
    {
        var gridIndex = _gridColumns.IndexOf(this[index]);
        base.SetItem(index, item);
        _gridColumns[gridIndex] = item;
    }

    protected override void ClearItems()
    {
        foreach (var column in this)
        {
            _gridColumns.Remove(column);
        }

        base.ClearItems();
    }
}
