/*
 * Code-behind for choosing the list to export. When loaded, it asks the view model to prepare the
 * step at background priority. Double-clicking a row selects that SharePointListInfo and runs the
 * continue command, so one double-click both picks the list and advances the wizard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using GarveRa.WPF.Models;
using GarveRa.WPF.ViewModels.Export;

namespace GarveRa.WPF.Views.Export;

public partial class ExportListSelectionView : UserControl
{
    public ExportListSelectionView()
    {
        InitializeComponent();
    }

    private void ExportListSelectionView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportListSelectionViewModel viewModel)
        {
            return;
        }

        // Deferred to background priority, and the returned task is not awaited.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => viewModel.PrepareWizardStepAsync()));
    }

    private void ExportListsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject originalSource)
        {
            return;
        }

        // A double-click on a header or empty space finds no row and is ignored.
        var row = FindAncestor<GridViewRow>(originalSource);
        if (row?.DataContext is not SharePointListInfo list)
        {
            return;
        }

        if (DataContext is not ExportListSelectionViewModel viewModel)
        {
            return;
        }

        // SelectedList is set before the command runs so the command sees the chosen list. If the
        // command is null, the list is still selected but the wizard does not advance.
        viewModel.SelectedList = list;
        viewModel.ContinueWizardCommand?.Execute(null);
    }

    /// <summary>
    /// Returns the nearest T, starting with current itself, or null.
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
