// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewDataColumn).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telerik.Windows.Controls;

/// <summary>
/// A column bound to one member of the row's item: shown as text unless <see cref="GridViewColumn.CellTemplate"/>
/// is set, edited in a text box.
/// </summary>
public class GridViewDataColumn : GridViewColumn
{
    private Binding? _dataMemberBinding;

    /// <summary>Binding from the row's item to the cell's value; its path also sorts the column.</summary>
    public Binding? DataMemberBinding
    {
        get => _dataMemberBinding;
        set
        {
            _dataMemberBinding = value;
            if (string.IsNullOrEmpty(SortMemberPath) && !string.IsNullOrEmpty(value?.Path?.Path))
            {
                SortMemberPath = value.Path.Path;
            }
        }
    }

    private protected override UIElement? CreateCellElement()
    {
        if (CellTemplate is not null || DataMemberBinding is null)
        {
            return base.CreateCellElement();
        }

        var text = new TextBlock { Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
        text.SetBinding(TextBlock.TextProperty, DataMemberBinding);
        return text;
    }

    private protected override UIElement? CreateCellEditElement()
    {
        if (DataMemberBinding is null)
        {
            return base.CreateCellEditElement();
        }

        var box = new TextBox();
        box.SetBinding(TextBox.TextProperty, DataMemberBinding);
        return box;
    }
}
