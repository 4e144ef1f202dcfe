// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.StyleManager).
namespace Telerik.Windows.Controls;

/// <summary>
/// Holds the theme chosen for the whole application.
/// </summary>
public static class StyleManager
{
    /// <summary>The application-wide theme; null until the application sets one.</summary>
    public static Theme? ApplicationTheme { get; set; }
}
