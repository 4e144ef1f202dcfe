// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.WindowClosedEventArgs).
namespace Telerik.Windows.Controls;

/// <summary>
/// Carries the answer of a closed dialog.
/// </summary>
public class WindowClosedEventArgs : EventArgs
{
    /// <summary>True when the user confirmed, false when the user declined or closed the window.</summary>
    public bool? DialogResult { get; set; }
}
