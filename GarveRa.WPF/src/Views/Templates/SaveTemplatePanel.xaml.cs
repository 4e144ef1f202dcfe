using System.Windows.Controls;

namespace GarveRa.WPF.Views.Templates;

/// <summary>
/// Interaction logic for SaveTemplatePanel.xaml
/// </summary>
public partial class SaveTemplatePanel : UserControl
{
    /// <summary>
    /// Code-behind only; the panel has no logic of its own.
    /// </summary>
    public SaveTemplatePanel()
    {
        InitializeComponent();
    }
}
