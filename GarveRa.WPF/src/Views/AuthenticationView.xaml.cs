using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Sign-in panel of the main window (AuthenticationViewModel).
/// </summary>
public partial class AuthenticationView : UserControl
{
    public AuthenticationView()
    {
        InitializeComponent();
    }
}
