using System.Windows.Controls;

namespace GarveRa.WPF.Views.Templates;

/// <summary>
/// Interaction logic for ProgressCard.xaml
/// </summary>
public partial class ProgressCard : UserControl
{
    /// <summary>
    /// Code-behind only; the card has no logic of its own.
    /// </summary>
    public ProgressCard()
    {
        InitializeComponent();
    }
}
