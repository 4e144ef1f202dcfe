// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewComboBoxColumn).
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Telerik.Windows.Controls;

/// <summary>
/// A column whose value is picked from a list: <see cref="GridViewDataColumn.DataMemberBinding"/> binds the
/// selected value, the options come from <see cref="ItemsSource"/> or, per row, from <see cref="ItemsSourceBinding"/>.
/// The cell shows the chosen option's text and is edited in a <see cref="RadComboBox"/>.
/// </summary>
public class GridViewComboBoxColumn : GridViewDataColumn
{
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(GridViewComboBoxColumn), new PropertyMetadata(null));

    private static readonly ControlTemplate DisplayTemplate = CreateDisplayTemplate();

    /// <summary>Options shared by every row.</summary>
    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>Binding from the row's item to its own options; wins over <see cref="ItemsSource"/>.</summary>
    public Binding? ItemsSourceBinding { get; set; }

    /// <summary>Member of an option shown as its text.</summary>
    public string? DisplayMemberPath { get; set; }

    /// <summary>Member of an option stored as the cell's value; the option itself when empty.</summary>
    public string? SelectedValueMemberPath { get; set; }

    private protected override UIElement? CreateCellElement()
    {
        if (CellTemplate is not null)
        {
            return base.CreateCellElement();
        }

        // A combo box drawn as its selected text only, so the cell shows the option's display text.
        var display = CreateComboBox();
        display.Template = DisplayTemplate;
        display.IsHitTestVisible = false;
        display.Focusable = false;
        return display;
    }

    private protected override UIElement? CreateCellEditElement() =>
        CellEditTemplate is not null ? base.CreateCellEditElement() : CreateComboBox();

    private RadComboBox CreateComboBox()
    {
        var comboBox = new RadComboBox
        {
            DisplayMemberPath = DisplayMemberPath ?? string.Empty,
            SelectedValuePath = SelectedValueMemberPath ?? string.Empty,
        };
        if (ItemsSourceBinding is not null)
        {
            comboBox.SetBinding(ItemsControl.ItemsSourceProperty, ItemsSourceBinding);
        }
        else
        {
            comboBox.ItemsSource = ItemsSource;
        }

        if (DataMemberBinding is not null)
        {
            comboBox.SetBinding(Selector.SelectedValueProperty, DataMemberBinding);
        }

        return comboBox;
    }

    private static ControlTemplate CreateDisplayTemplate()
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
        presenter.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
        presenter.SetValue(ContentPresenter.ContentTemplateSelectorProperty, new TemplateBindingExtension(ItemsControl.ItemTemplateSelectorProperty));
        presenter.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var template = new ControlTemplate(typeof(ComboBox)) { VisualTree = presenter };
        template.Seal();
        return template;
    }
}
