using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Import step 5 (BusinessImportOptionsViewModel): business key, duplicate and validation options, row range.
/// </summary>
public partial class BusinessImportOptionsView : UserControl
{
    public BusinessImportOptionsView()
    {
        InitializeComponent();
    }
}
