using GarveRa.WPF.ViewModels;

namespace GarveRa.WPF.Views
{
    public partial class ImportView : System.Windows.Controls.UserControl
    {
        public ImportView()
        {
            InitializeComponent();

            // Dispose the view model whenever the view is torn down.
            Unloaded += (_, _) => (DataContext as ImportViewModel)?.Dispose();
        }
    }
}
