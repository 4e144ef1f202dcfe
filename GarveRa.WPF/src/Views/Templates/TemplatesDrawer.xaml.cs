/*
 * Code-behind only loads the drawer's XAML and holds no logic.
 */
using System.Windows.Controls;

namespace GarveRa.WPF.Views.Templates;

public partial class TemplatesDrawer : UserControl
{
    public TemplatesDrawer()
    {
        InitializeComponent();
    }
}
