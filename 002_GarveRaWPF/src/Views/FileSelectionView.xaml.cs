using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Import step 3 (FileSelectionViewModel): pick the Excel or CSV files to import.
/// </summary>
public partial class FileSelectionView : UserControl
{
    public FileSelectionView()
    {
        InitializeComponent();
    }
}
