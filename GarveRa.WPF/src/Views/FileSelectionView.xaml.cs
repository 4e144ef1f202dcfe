using System.Windows;
using System.Windows.Controls;
using GarveRa.WPF.ViewModels;

namespace GarveRa.WPF.Views;

/// <summary>
/// Import step 3 (FileSelectionViewModel): pick the Excel or CSV files to import. On load it shows
/// the files the wizard already holds (coming back to the step, or from an applied template).
/// </summary>
public partial class FileSelectionView : UserControl
{
    public FileSelectionView()
    {
        InitializeComponent();
    }

    private void FileSelectionView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is FileSelectionViewModel viewModel)
        {
            _ = viewModel.PrepareWizardStepAsync();
        }
    }
}
