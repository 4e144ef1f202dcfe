/*
 * Clicking a snapshot row toggles the bound snapshot's IsSelected flag and mirrors it into the
 * grid's selected item. Clicks that land inside a checkbox or any button are skipped so those
 * controls keep their own behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GarveRa.WPF.ViewModels.Restore;
using Telerik.Windows.Controls.GridView;

namespace GarveRa.WPF.Views.Restore;

public partial class RestoreSnapshotListView : UserControl
{
    public RestoreSnapshotListView()
    {
        InitializeComponent();
    }

    private void SnapshotsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (FindAncestor<CheckBox>(source) is not null)
        {
            return;
        }

        // ButtonBase also covers toggle buttons and similar controls placed in a row, so their
        // clicks never toggle the row.
        if (FindAncestor<ButtonBase>(source) is not null)
        {
            return;
        }

        var row = FindAncestor<GridViewRow>(source);
        if (row?.DataContext is not RestoreSelectableSnapshotRow snapshot)
        {
            return;
        }

        snapshot.IsSelected = !snapshot.IsSelected;
        // Uses the named snapshotsGrid field rather than sender. Deselecting sets SelectedItem to
        // null, clearing any selection.
        snapshotsGrid.SelectedItem = snapshot.IsSelected ? snapshot : null;
        e.Handled = true;
    }

    /// <summary>
    /// Walks visual parents starting at current itself. Returns null when none is a T.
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
