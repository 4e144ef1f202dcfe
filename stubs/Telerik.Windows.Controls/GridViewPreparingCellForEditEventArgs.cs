// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewPreparingCellForEditEventArgs).
using System.Windows;

namespace Telerik.Windows.Controls;

/// <summary>
/// Raised when a cell's editor has been built and is about to be shown.
/// </summary>
public class GridViewPreparingCellForEditEventArgs : EventArgs
{
    internal GridViewPreparingCellForEditEventArgs(FrameworkElement? editingElement) => EditingElement = editingElement;

    /// <summary>The editor: the column's text box, or the root of its CellTemplate.</summary>
    public FrameworkElement? EditingElement { get; }
}
