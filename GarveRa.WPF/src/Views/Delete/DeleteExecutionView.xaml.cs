using System.Windows.Controls;

namespace GarveRa.WPF.Views.Delete;

/// <summary>
/// Delete wizard step 3 (DeleteExecutionViewModel): confirm, delete with a snapshot, results.
/// </summary>
public partial class DeleteExecutionView : UserControl
{
    public DeleteExecutionView()
    {
        InitializeComponent();
    }
}
