/*
 * This wizard step lists SharePoint lists in a grid. After load it queues the view model's
 * preparation at background priority. Double-clicking a row selects that list and runs the
 * continue command. A button whose Tag holds a URL opens it through the Windows shell. Rows are
 * found by walking up the visual tree from the clicked element.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarveRa.WPF.Models;
using GarveRa.WPF.ViewModels;
using Telerik.Windows.Controls.GridView;

namespace GarveRa.WPF.Views;

public partial class SharePointListSelectionView : UserControl
{
    public SharePointListSelectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If the DataContext is not this view model when Loaded fires, preparation is skipped and
    /// nothing here retries it.
    /// </summary>
    private void SharePointListSelectionView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SharePointListSelectionViewModel viewModel)
        {
            return;
        }

        // Prepare the wizard step in the background once the view has loaded.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                // Background priority lets the loaded view render before preparation starts. The
                // returned task is discarded, so its failures are not observed here.
                _ = viewModel.PrepareWizardStepAsync();
            }));
    }

    private void SharePointListsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Double-clicks on headers or empty space find no row and are ignored.
        var row = FindAncestor<GridViewRow>(source);
        if (row?.DataContext is not SharePointListInfo item)
        {
            return;
        }

        if (DataContext is not SharePointListSelectionViewModel viewModel)
        {
            return;
        }

        // SelectedList is assigned before the command runs so the command sees the double-clicked
        // list. A null command leaves only the selection changed.
        viewModel.SelectedList = item;
        viewModel.ContinueWizardCommand?.Execute(null);
    }

    private void OpenUrlButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing Tag, a non-string Tag or a blank URL makes the click do nothing.
        if (sender is not FrameworkElement element
            || element.Tag is not string url
            || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute routes the URL through the default browser /
            // file handler registered with Windows.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Best-effort — if the URL handler can't be launched, the
            // click is a no-op.
        }
    }

    /// <summary>
    /// Returns the nearest T from current upward, current included. Returns null if there is none.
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
