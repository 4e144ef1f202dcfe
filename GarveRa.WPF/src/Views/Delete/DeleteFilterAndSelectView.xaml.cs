using System.Windows.Controls;

namespace GarveRa.WPF.Views.Delete;

/// <summary>
/// Delete wizard step 2 (DeleteFilterAndSelectViewModel): filter the list's items and pick the ones to delete.
/// </summary>
public partial class DeleteFilterAndSelectView : UserControl
{
    public DeleteFilterAndSelectView()
    {
        InitializeComponent();
    }
}
