/*
 * Code-behind for the duplicate scan review; it only loads its XAML.
 */
using System.Windows.Controls;

namespace GarveRa.WPF.Views.Duplicates;

public partial class DuplicateScanReviewView : UserControl
{
    public DuplicateScanReviewView()
    {
        InitializeComponent();
    }
}
