/*
 * Code-behind for choosing lists in the duplicate wizard. When the view loads, it queues the view
 * model's step preparation. A left-button release on a row, but not on a checkbox or button,
 * toggles that DuplicateSelectableListRow and mirrors the result in the grid's SelectedItem.
 * Buttons carrying a URL in their Tag open it through the shell. FindAncestor walks the visual
 * tree upward for these hit tests.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GarveRa.WPF.ViewModels.Duplicates;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GarveRa.WPF.Views.Duplicates;

public partial class DuplicateListSelectionView : UserControl
{
    public DuplicateListSelectionView()
    {
        InitializeComponent();
    }

    private void DuplicateListSelectionView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // With any other DataContext, or none, the step is not prepared.
        if (DataContext is not DuplicateListSelectionViewModel viewModel)
        {
            return;
        }

        // Background priority runs preparation after pending input and layout work, and the
        // returned task is not awaited.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => viewModel.PrepareWizardStepAsync()));
    }

    private void DuplicateListsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject originalSource)
        {
            return;
        }

        if (FindAncestor<CheckBox>(originalSource) is not null)
        {
            return;
        }

        // Buttons, such as the URL button, keep their own click behaviour instead of toggling the
        // row.
        if (FindAncestor<ButtonBase>(originalSource) is not null)
        {
            return;
        }

        var row = FindAncestor<GridViewRow>(originalSource);
        if (row?.DataContext is not DuplicateSelectableListRow item)
        {
            return;
        }

        item.IsSelected = !item.IsSelected;
        // Deselecting clears the grid's SelectedItem, and Handled stops further routing of the
        // event.
        duplicateListsGrid.SelectedItem = item.IsSelected ? item : null;
        e.Handled = true;
    }

    private void OpenUrlButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string url } || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the nearest T, starting with current itself, or null when none is found.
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
