/*
 * Code-behind for the export execution step; it only loads its XAML.
 */
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace GarveRa.WPF.Views.Export;

public partial class ExportExecutionView : UserControl
{
    public ExportExecutionView()
    {
        InitializeComponent();
    }
}
