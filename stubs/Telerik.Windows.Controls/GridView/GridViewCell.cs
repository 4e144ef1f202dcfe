// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridView.GridViewCell).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls.GridView;

/// <summary>
/// One cell of a <see cref="RadGridView"/>: wraps the content that the cell's <see cref="GridViewColumn"/> builds
/// inside the grid's DataGridCell, so that a click inside the cell finds it and its column. Its DataContext is
/// the row's item.
/// </summary>
public class GridViewCell : Border
{
    internal GridViewCell(GridViewColumn column, UIElement? content)
    {
        Column = column;
        Child = content;
        // A transparent background lets clicks on the cell's empty space reach it.
        Background = Brushes.Transparent;
    }

    /// <summary>The column the cell belongs to.</summary>
    public GridViewColumn Column { get; }

    /// <summary>True while the cell shows its editor.</summary>
    public bool IsInEditMode => FindAncestor<DataGridCell>(this)?.IsEditing ?? false;

    /// <summary>True when the cell is the grid's current cell; setting true makes it current.</summary>
    public bool IsCurrent
    {
        get
        {
            var grid = FindAncestor<DataGrid>(this);
            return grid is not null
                && ReferenceEquals(grid.CurrentCell.Column, Column)
                && Equals(grid.CurrentCell.Item, DataContext);
        }
        set
        {
            var grid = FindAncestor<DataGrid>(this);
            if (grid is null)
            {
                return;
            }

            if (value)
            {
                grid.CurrentCell = new DataGridCellInfo(DataContext, Column);
            }
            else if (IsCurrent)
            {
                grid.CurrentCell = default;
            }
        }
    }

    /// <summary>Makes the cell current and opens its editor; false when the grid refuses to edit.</summary>
    public bool BeginEdit()
    {
        var grid = FindAncestor<DataGrid>(this);
        if (grid is null)
        {
            return false;
        }

        IsCurrent = true;
        return grid.BeginEdit();
    }

    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
