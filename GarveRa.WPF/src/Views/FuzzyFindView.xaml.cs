using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarveRa.WPF.Models.FuzzyFind;
using GarveRa.WPF.ViewModels;

namespace GarveRa.WPF.Views;

/// <summary>
/// Fuzzy find (FuzzyFindViewModel): search across the cached lists; a double-clicked result opens
/// the item in the edit panel. Showing the view starts the view model (cache and download).
/// </summary>
public partial class FuzzyFindView : UserControl
{
    public FuzzyFindView()
    {
        InitializeComponent();
    }

    private void FuzzyFindView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is FuzzyFindViewModel viewModel)
        {
            _ = viewModel.InitializeAsync();
        }
    }

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid { SelectedItem: FuzzyFindResult result } && DataContext is FuzzyFindViewModel viewModel)
        {
            _ = viewModel.OpenEditAsync(result);
        }
    }
}
