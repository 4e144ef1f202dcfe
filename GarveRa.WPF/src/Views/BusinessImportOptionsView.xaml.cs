using System.Windows;
using System.Windows.Controls;
using GarveRa.WPF.ViewModels;

namespace GarveRa.WPF.Views;

/// <summary>
/// Import step 5 (BusinessImportOptionsViewModel): business key, duplicate and validation options, row range.
/// </summary>
public partial class BusinessImportOptionsView : UserControl
{
    public BusinessImportOptionsView()
    {
        InitializeComponent();
    }

    private void BusinessImportOptionsView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is BusinessImportOptionsViewModel viewModel)
        {
            _ = viewModel.RefreshImportableRowCountAsync();
        }
    }
}
