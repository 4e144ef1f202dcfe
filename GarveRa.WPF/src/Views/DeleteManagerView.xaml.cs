using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Delete wizard (DeleteManagerViewModel): step bar, current step and navigation buttons.
/// </summary>
public partial class DeleteManagerView : UserControl
{
    public DeleteManagerView()
    {
        InitializeComponent();
    }
}
