using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace GarveRa.WPF.Services;

/// <summary>
/// Builds modal dialogs so destructive actions stay obvious, match app chrome, and avoid easy mis-clicks.
/// Retheme the dialogs by overriding the style keys in the application resources (not in this class).
/// </summary>
public static class ConfirmationDialogFactory
{
    /// <summary>Resource key for <see cref="RadWindow"/> chrome on yes/no confirmation dialogs.</summary>
    public const string ConfirmRadWindowStyleKey = "AppConfirmRadWindowStyle";

    /// <summary>Resource key for the content host style on yes/no confirmation dialogs.</summary>
    public const string ConfirmRadConfirmContentStyleKey = "AppConfirmRadConfirmContentStyle";

    /// <summary>Default wrap width for wrapped message bodies.</summary>
    public const double DefaultWrappedMessageMaxWidth = 420;

    /// <summary>Default wrap width for Cancel/editor discard confirmations.</summary>
    public const double DefaultDiscardMessageMaxWidth = 320;

    /// <summary>
    /// Applies owner, startup location, and themed chrome from application resources when present.
    /// </summary>
    /// <param name="parameters">Telerik dialog parameters to decorate in place.</param>
    public static void ApplyAppChrome(DialogParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        var mainWindow = Application.Current?.MainWindow;
        // Owner is set only when the main window is loaded; before that the dialog opens without
        // an owner and keeps Telerik's default position.
        if (mainWindow is { IsLoaded: true })
        {
            parameters.Owner = mainWindow;
            parameters.DialogStartupLocation = WindowStartupLocation.CenterOwner;
        }

        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        // Missing keys or resources that are not Style leave the Telerik defaults in place instead
        // of failing.
        if (resources.Contains(ConfirmRadWindowStyleKey)
            && resources[ConfirmRadWindowStyleKey] is Style windowStyle)
        {
            parameters.WindowStyle = windowStyle;
        }

        if (resources.Contains(ConfirmRadConfirmContentStyleKey)
            && resources[ConfirmRadConfirmContentStyleKey] is Style contentStyle)
        {
            parameters.ContentStyle = contentStyle;
        }
    }

    /// <summary>
    /// Wraps body text so long messages do not stretch the dialog off-screen; use <see cref="RadWindow.Confirm"/> for yes/no.
    /// </summary>
    /// <param name="text">Body text; null is treated as empty by <see cref="TextBlock.Text"/>.</param>
    /// <param name="maxWidth">Maximum width before the text wraps; defaults to <see cref="DefaultWrappedMessageMaxWidth"/>.</param>
    /// <returns>Configured <see cref="TextBlock"/> suitable for <see cref="DialogParameters.Content"/>.</returns>
    public static FrameworkElement WrappedMessage(string? text, double maxWidth = DefaultWrappedMessageMaxWidth) =>
        new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = maxWidth,
        };

    /// <summary>
    /// Yes/no confirmation for discarding unsaved editor changes (Cancel on inline panels/dialogs).
    /// Does not accept or overwrite form state when confirmed.
    /// </summary>
    /// <param name="header">Dialog title (for example "Discard changes?").</param>
    /// <param name="message">Body text describing what will be lost.</param>
    /// <param name="okText">Primary button label; defaults to "Discard".</param>
    /// <param name="cancelText">Secondary button label; defaults to "Keep changes".</param>
    /// <param name="maxWidth">Maximum width for the wrapped body text.</param>
    /// <returns>Task that completes with <see langword="true"/> when the user chose to discard.</returns>
    public static Task<bool> ConfirmDiscardAsync(
        string header,
        string message,
        string okText = "Discard",
        string cancelText = "Keep changes",
        double maxWidth = DefaultDiscardMessageMaxWidth)
    {
        // The continuation runs synchronously by default; awaiting code resumes inside the Closed
        // handler on the UI thread.
        var tcs = new TaskCompletionSource<bool>();

        var parameters = new DialogParameters
        {
            Header = header,
            Content = WrappedMessage(message, maxWidth),
            OkButtonContent = okText,
            CancelButtonContent = cancelText,
            Closed = (_, args) =>
            {
                // Closing with the window X or Esc gives a DialogResult of null or false, which
                // both count as keeping the changes.
                tcs.TrySetResult(args.DialogResult == true);
            },
        };

        ApplyAppChrome(parameters);
        // RadWindow.Confirm returns before the user answers; the result arrives only through the
        // Closed callback that completes the task.
        RadWindow.Confirm(parameters);
        return tcs.Task;
    }
}
