/*
 * Code-behind for the duplicate execution step. Its handler passes the string in the clicked
 * element's Tag to the operating system shell, so a URL opens in the default browser. An exception
 * from Process.Start is caught, and the click then does nothing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace GarveRa.WPF.Views.Duplicates;

public partial class DuplicateExecutionView : UserControl
{
    public DuplicateExecutionView()
    {
        InitializeComponent();
    }

    private void OpenUrlButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string url } || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }
}
