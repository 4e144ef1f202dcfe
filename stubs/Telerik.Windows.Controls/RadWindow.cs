// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.RadWindow): a plain WPF Window.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Telerik.Windows.Controls;

/// <summary>
/// A window that also offers the predefined yes/no confirmation dialog.
/// </summary>
public class RadWindow : Window
{
    /// <summary>
    /// Shows a modal OK/Cancel dialog built from <paramref name="dialogParameters"/>. Returns before the user
    /// answers; the answer arrives through <see cref="DialogParameters.Closed"/> (true for OK, false otherwise).
    /// </summary>
    public static void Confirm(DialogParameters dialogParameters)
    {
        ArgumentNullException.ThrowIfNull(dialogParameters);
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(() => ShowConfirm(dialogParameters));
    }

    private static void ShowConfirm(DialogParameters parameters)
    {
        var window = new RadWindow
        {
            Title = parameters.Header?.ToString() ?? string.Empty,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = parameters.DialogStartupLocation,
        };
        if (parameters.Owner is Window { IsLoaded: true } owner)
        {
            window.Owner = owner;
        }

        var body = new ContentControl { Content = parameters.Content, MaxWidth = 600 };
        ApplyStyle(body, parameters.ContentStyle);
        ApplyStyle(window, parameters.WindowStyle);

        var ok = new Button
        {
            Content = parameters.OkButtonContent ?? "OK",
            IsDefault = true,
            MinWidth = 80,
            Margin = new Thickness(0, 0, 8, 0),
        };
        ok.Click += (_, _) => window.DialogResult = true;
        var cancel = new Button { Content = parameters.CancelButtonContent ?? "Cancel", IsCancel = true, MinWidth = 80 };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var layout = new StackPanel { Margin = new Thickness(16) };
        layout.Children.Add(body);
        layout.Children.Add(buttons);
        window.Content = layout;

        // Cancel, Esc and the close box all leave the result false.
        var result = window.ShowDialog() == true;
        parameters.Closed?.Invoke(window, new WindowClosedEventArgs { DialogResult = result });
    }

    private static void ApplyStyle(FrameworkElement element, Style? style)
    {
        if (style is not null && (style.TargetType is null || style.TargetType.IsInstanceOfType(element)))
        {
            element.Style = style;
        }
    }
}
