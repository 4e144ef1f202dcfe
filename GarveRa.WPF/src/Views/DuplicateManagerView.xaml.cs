using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Duplicates wizard (DuplicateManagerViewModel): step bar, current step, navigation buttons and templates drawer.
/// </summary>
public partial class DuplicateManagerView : UserControl
{
    public DuplicateManagerView()
    {
        InitializeComponent();
    }
}
