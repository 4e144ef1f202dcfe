// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewLengthUnitType).
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// How a column width is measured; the value matches <see cref="DataGridLengthUnitType"/>.
/// </summary>
public enum GridViewLengthUnitType
{
    /// <summary>A share of the free space.</summary>
    Star = DataGridLengthUnitType.Star,
}
