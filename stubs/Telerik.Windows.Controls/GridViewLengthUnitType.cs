// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewLengthUnitType).
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// How a column width is measured; the values match <see cref="DataGridLengthUnitType"/>.
/// </summary>
public enum GridViewLengthUnitType
{
    Auto = DataGridLengthUnitType.Auto,
    Pixel = DataGridLengthUnitType.Pixel,
    SizeToCells = DataGridLengthUnitType.SizeToCells,
    SizeToHeader = DataGridLengthUnitType.SizeToHeader,
    Star = DataGridLengthUnitType.Star,
}
