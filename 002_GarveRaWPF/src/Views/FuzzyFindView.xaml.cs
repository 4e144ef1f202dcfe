using System.Windows.Controls;
using System.Windows.Input;
using GarveRa.WPF.Models.FuzzyFind;
using GarveRa.WPF.ViewModels;

namespace GarveRa.WPF.Views;

/// <summary>
/// Fuzzy find (FuzzyFindViewModel): search across the cached lists; a double-clicked result opens
/// the item in the edit panel.
/// </summary>
public partial class FuzzyFindView : UserControl
{
    public FuzzyFindView()
    {
        InitializeComponent();
    }

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid { SelectedItem: FuzzyFindResult result } && DataContext is FuzzyFindViewModel viewModel)
        {
            _ = viewModel.OpenEditAsync(result);
        }
    }
}
