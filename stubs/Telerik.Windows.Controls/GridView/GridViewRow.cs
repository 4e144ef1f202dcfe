// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridView.GridViewRow): a plain WPF DataGridRow.
using System.Windows.Controls;

namespace Telerik.Windows.Controls.GridView;

/// <summary>
/// The container of one item in a <see cref="RadGridView"/>; its DataContext is the item.
/// </summary>
public class GridViewRow : DataGridRow
{
}
