using System.Windows.Controls;

namespace GarveRa.WPF.Views.Delete;

/// <summary>
/// Delete wizard step 1 (DeleteListSelectionViewModel): pick the list to delete from.
/// </summary>
public partial class DeleteListSelectionView : UserControl
{
    public DeleteListSelectionView()
    {
        InitializeComponent();
    }
}
