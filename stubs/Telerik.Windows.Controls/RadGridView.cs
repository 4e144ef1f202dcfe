// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.RadGridView), built on the plain WPF DataGrid.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls;

/// <summary>
/// A grid of rows and columns. Items, selection, sorting, editing and scrolling come from <see cref="DataGrid"/>;
/// rows are <see cref="GridViewRow"/>s and the declared <see cref="Columns"/> are <see cref="GridViewColumn"/>s.
/// </summary>
public class RadGridView : DataGrid
{
    public RadGridView()
    {
        Columns = new GridViewColumnCollection(base.Columns);
        // Like Telerik's grid, no blank new-item row.
        SetCurrentValue(CanUserAddRowsProperty, false);
    }

    /// <summary>The declared columns; changes reach the grid's DataGrid columns.</summary>
    public new GridViewColumnCollection Columns { get; }

    /// <summary>Raised when a cell's editor has been built, before it is shown.</summary>
    public event EventHandler<GridViewPreparingCellForEditEventArgs>? PreparedCellForEdit;

    protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

    protected override void OnPreparingCellForEdit(DataGridPreparingCellForEditEventArgs e)
    {
        base.OnPreparingCellForEdit(e);

        // The column wraps its editor in a GridViewCell; hand on the editor itself.
        var editor = (e.EditingElement as GridViewCell)?.Child as FrameworkElement ?? e.EditingElement;
        if (editor is ContentPresenter presenter && presenter.ContentTemplate is not null)
        {
            presenter.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(presenter) > 0 && VisualTreeHelper.GetChild(presenter, 0) is FrameworkElement root)
            {
                editor = root;
            }
        }

        PreparedCellForEdit?.Invoke(this, new GridViewPreparingCellForEditEventArgs(editor));
    }
}
