// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.LocalizationManager).
using System.Globalization;

namespace Telerik.Windows.Controls;

/// <summary>
/// Holds the culture the controls use for their own texts.
/// </summary>
public static class LocalizationManager
{
    /// <summary>The culture for the controls' texts; null means the current UI culture.</summary>
    public static CultureInfo? DefaultCulture { get; set; }
}
