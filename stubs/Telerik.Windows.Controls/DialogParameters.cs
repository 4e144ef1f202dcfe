// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.DialogParameters).
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// Describes a predefined dialog shown by <see cref="RadWindow.Confirm"/>.
/// </summary>
public class DialogParameters
{
    /// <summary>Window title.</summary>
    public object? Header { get; set; }

    /// <summary>Body shown above the buttons: text or any element.</summary>
    public object? Content { get; set; }

    /// <summary>Label of the confirming button; "OK" when null.</summary>
    public object? OkButtonContent { get; set; }

    /// <summary>Label of the declining button; "Cancel" when null.</summary>
    public object? CancelButtonContent { get; set; }

    /// <summary>Called once after the dialog closes, with the user's answer.</summary>
    public EventHandler<WindowClosedEventArgs>? Closed { get; set; }

    /// <summary>Window that owns the dialog; used when it is a <see cref="Window"/>.</summary>
    public ContentControl? Owner { get; set; }

    /// <summary>Where the dialog opens.</summary>
    public WindowStartupLocation DialogStartupLocation { get; set; } = WindowStartupLocation.CenterScreen;

    /// <summary>Style for the dialog window; applied when its target type fits <see cref="RadWindow"/>.</summary>
    public Style? WindowStyle { get; set; }

    /// <summary>Style for the content host (a <see cref="ContentControl"/>); applied when its target type fits.</summary>
    public Style? ContentStyle { get; set; }
}
