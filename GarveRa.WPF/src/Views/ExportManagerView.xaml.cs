using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Export wizard (ExportManagerViewModel): step bar, current step, navigation buttons and templates drawer.
/// </summary>
public partial class ExportManagerView : UserControl
{
    public ExportManagerView()
    {
        InitializeComponent();
    }
}
