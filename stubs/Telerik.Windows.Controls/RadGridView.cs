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
    public static readonly DependencyProperty ShowGroupPanelProperty = DependencyProperty.Register(
        nameof(ShowGroupPanel), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

    public static readonly DependencyProperty RowIndicatorVisibilityProperty = DependencyProperty.Register(
        nameof(RowIndicatorVisibility),
        typeof(Visibility),
        typeof(RadGridView),
        new PropertyMetadata(Visibility.Visible, OnRowIndicatorVisibilityChanged));

    public static readonly DependencyProperty CanUserFreezeColumnsProperty = DependencyProperty.Register(
        nameof(CanUserFreezeColumns), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

    public static readonly DependencyProperty IsFilteringAllowedProperty = DependencyProperty.Register(
        nameof(IsFilteringAllowed), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

    public RadGridView()
    {
        Columns = new GridViewColumnCollection(base.Columns);
        // Like Telerik's grid, no blank new-item row unless asked for.
        SetCurrentValue(CanUserAddRowsProperty, false);
    }

    /// <summary>The declared columns; changes reach the grid's DataGrid columns.</summary>
    public new GridViewColumnCollection Columns { get; }

    /// <summary>Grouping is not offered; the value is kept for XAML only.</summary>
    public bool ShowGroupPanel
    {
        get => (bool)GetValue(ShowGroupPanelProperty);
        set => SetValue(ShowGroupPanelProperty, value);
    }

    /// <summary>Shows or hides the row headers on the left.</summary>
    public Visibility RowIndicatorVisibility
    {
        get => (Visibility)GetValue(RowIndicatorVisibilityProperty);
        set => SetValue(RowIndicatorVisibilityProperty, value);
    }

    /// <summary>Freezing by the user is not offered; the value is kept for XAML only.</summary>
    public bool CanUserFreezeColumns
    {
        get => (bool)GetValue(CanUserFreezeColumnsProperty);
        set => SetValue(CanUserFreezeColumnsProperty, value);
    }

    /// <summary>Column filters are not offered; the value is kept for XAML only.</summary>
    public bool IsFilteringAllowed
    {
        get => (bool)GetValue(IsFilteringAllowedProperty);
        set => SetValue(IsFilteringAllowedProperty, value);
    }

    /// <summary>Whether a blank row lets the user add items.</summary>
    public bool CanUserInsertRows
    {
        get => CanUserAddRows;
        set => CanUserAddRows = value;
    }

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

        PreparedCellForEdit?.Invoke(this, new GridViewPreparingCellForEditEventArgs(e.Column as GridViewColumn, e.Row as GridViewRow, editor));
    }

    private static void OnRowIndicatorVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var grid = (RadGridView)d;
        grid.HeadersVisibility = (Visibility)e.NewValue == Visibility.Visible
            ? DataGridHeadersVisibility.All
            : DataGridHeadersVisibility.Column;
    }
}
