// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.RadComboBox): a plain WPF ComboBox.
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// A drop-down list; everything it offers comes from <see cref="ComboBox"/>.
/// </summary>
public class RadComboBox : ComboBox
{
}
