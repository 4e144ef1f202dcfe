using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Import step 2 (ColumnSelectionViewModel): pick the list columns to import into.
/// </summary>
public partial class ColumnSelectionView : UserControl
{
    public ColumnSelectionView()
    {
        InitializeComponent();
    }
}
