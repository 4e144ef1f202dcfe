/*
 * Code-behind for a view that only loads its XAML content.
 */
using System.Windows.Controls;

namespace GarveRa.WPF.Views
{
    public partial class RestoreManagerView : UserControl
    {
        public RestoreManagerView()
        {
            InitializeComponent();
        }
    }
}
