// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.Windows11Theme).
namespace Telerik.Windows.Controls;

/// <summary>
/// Marks the Windows 11 theme as chosen; the stand-in applies no styles for it.
/// </summary>
public class Windows11Theme : Theme
{
}
