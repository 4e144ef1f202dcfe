using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Import step 6 (ImportConfirmationViewModel): summary of the import and resolution of in-file duplicates.
/// </summary>
public partial class ImportConfirmationView : UserControl
{
    public ImportConfirmationView()
    {
        InitializeComponent();
    }
}
