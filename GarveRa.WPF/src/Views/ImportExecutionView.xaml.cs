using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Import step 7 (ImportExecutionViewModel): readiness checks, start, progress and results of the import.
/// </summary>
public partial class ImportExecutionView : UserControl
{
    public ImportExecutionView()
    {
        InitializeComponent();
    }
}
