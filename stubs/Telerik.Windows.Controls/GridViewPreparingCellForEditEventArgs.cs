// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewPreparingCellForEditEventArgs).
using System.Windows;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls;

/// <summary>
/// Raised when a cell's editor has been built and is about to be shown.
/// </summary>
public class GridViewPreparingCellForEditEventArgs : EventArgs
{
    internal GridViewPreparingCellForEditEventArgs(GridViewColumn? column, GridViewRow? row, FrameworkElement? editingElement)
    {
        Column = column;
        Row = row;
        EditingElement = editingElement;
    }

    /// <summary>The column of the edited cell.</summary>
    public GridViewColumn? Column { get; }

    /// <summary>The row of the edited cell.</summary>
    public GridViewRow? Row { get; }

    /// <summary>The editor: the column's combo box or text box, or the root of its CellEditTemplate.</summary>
    public FrameworkElement? EditingElement { get; }
}
