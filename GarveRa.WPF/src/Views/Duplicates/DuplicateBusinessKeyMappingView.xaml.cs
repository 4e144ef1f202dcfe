/*
 * Code-behind for a grid of column choices. Releasing the left button anywhere on a row except its
 * checkbox flips that row's ColumnSelectionItem.IsSelected and copies the new state into the
 * grid's SelectedItem. A private helper walks up the visual tree to find which checkbox or row the
 * click landed in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarveRa.WPF.Models;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GarveRa.WPF.Views.Duplicates;

public partial class DuplicateBusinessKeyMappingView : UserControl
{
    public DuplicateBusinessKeyMappingView()
    {
        InitializeComponent();
    }

    private void KeyMappingColumnsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject originalSource)
        {
            return;
        }

        // A click inside a checkbox is left to the checkbox itself, so the row toggle is skipped.
        if (FindAncestor<CheckBox>(originalSource) is not null)
        {
            return;
        }

        var row = FindAncestor<GridViewRow>(originalSource);
        if (row?.DataContext is not ColumnSelectionItem item)
        {
            return;
        }

        if (sender is not RadGridView grid)
        {
            return;
        }

        item.IsSelected = !item.IsSelected;
        // Deselecting clears the grid selection, and marking the event handled stops it routing
        // further.
        grid.SelectedItem = item.IsSelected ? item : null;
        e.Handled = true;
    }

    /// <summary>
    /// Returns the nearest T, starting with current itself, or null once the tree root is passed.
    /// </summary>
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
