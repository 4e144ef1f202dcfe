// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewComboBoxColumn).
namespace Telerik.Windows.Controls;

/// <summary>
/// A column whose value is picked from a list. GarveRa declares none of its own: its code only tells such a
/// column apart from the others, so the stand-in adds nothing to <see cref="GridViewDataColumn"/>.
/// </summary>
public class GridViewComboBoxColumn : GridViewDataColumn
{
}
