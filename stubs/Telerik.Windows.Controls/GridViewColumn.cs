// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewColumn), built on DataGridColumn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls;

/// <summary>
/// A column of a <see cref="RadGridView"/> that shows each row through <see cref="CellTemplate"/>.
/// Every cell's content is wrapped in a <see cref="GridViewCell"/>.
/// </summary>
public class GridViewColumn : DataGridColumn
{
    /// <summary>Name that identifies the column in code.</summary>
    public string UniqueName { get; set; } = string.Empty;

    /// <summary>Template of a cell's content; its data context is the row's item.</summary>
    public DataTemplate? CellTemplate { get; set; }

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) =>
        new GridViewCell(this, CreateCellElement());

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) =>
        new GridViewCell(this, CreateCellEditElement());

    /// <summary>Builds the content of a cell that is not edited.</summary>
    private protected virtual UIElement? CreateCellElement() => FromTemplate(CellTemplate);

    /// <summary>Builds the content of a cell that is edited.</summary>
    private protected virtual UIElement? CreateCellEditElement() => FromTemplate(CellTemplate);

    /// <summary>A presenter showing the row's item through <paramref name="template"/>, or null without one.</summary>
    private protected static ContentPresenter? FromTemplate(DataTemplate? template)
    {
        if (template is null)
        {
            return null;
        }

        var presenter = new ContentPresenter { ContentTemplate = template };
        presenter.SetBinding(ContentPresenter.ContentProperty, new Binding());
        return presenter;
    }
}
