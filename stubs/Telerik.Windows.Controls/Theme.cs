// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.Theme).
namespace Telerik.Windows.Controls;

/// <summary>
/// Base of the application themes. The stand-in carries no styles: controls keep the plain WPF look.
/// </summary>
public abstract class Theme
{
}
