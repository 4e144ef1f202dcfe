/*
 * A preview mouse-up handler on the items grid climbs the visual tree from the clicked element to
 * its enclosing row. It flips the bound item's IsSelected flag and copies the new state into the
 * grid's selected item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarveRa.WPF.ViewModels.Restore;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GarveRa.WPF.Views.Restore;

/// <summary>
/// Lists the items of a restore snapshot. Clicking a row (outside its
/// checkbox) toggles the item's selection; failed items are shown in a
/// separate grid.
/// </summary>
public partial class RestoreSnapshotItemsView : UserControl
{
    public RestoreSnapshotItemsView()
    {
        InitializeComponent();
    }

    private void ItemsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Clicks inside a checkbox are left for the checkbox to handle, so the row toggle does not
        // also run.
        if (FindAncestor<CheckBox>(source) is not null)
        {
            return;
        }

        var row = FindAncestor<GridViewRow>(source);
        // Clicks on headers or empty space find no row, and rows bound to another type are
        // ignored.
        if (row?.DataContext is not RestoreSelectableSnapshotItem item
            || sender is not RadGridView grid)
        {
            return;
        }

        item.IsSelected = !item.IsSelected;
        // A deselect sets SelectedItem to null, which clears the whole selection even if another
        // row was selected.
        grid.SelectedItem = item.IsSelected ? item : null;
        // Marking the event handled keeps later handlers of this mouse-up from acting on the same
        // click.
        e.Handled = true;
    }

    /// <summary>
    /// Checks current itself first, then each visual parent. Returns null when current is null or
    /// no ancestor is a T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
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
