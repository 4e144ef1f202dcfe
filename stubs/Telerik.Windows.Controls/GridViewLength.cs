// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewLength), carried as a DataGridLength.
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// Width of a grid column; it converts to the <see cref="DataGridLength"/> that the column's Width takes.
/// </summary>
public readonly struct GridViewLength
{
    private readonly DataGridLength _length;

    /// <summary>Creates a width of <paramref name="value"/> in the given unit.</summary>
    public GridViewLength(double value, GridViewLengthUnitType type)
    {
        _length = new DataGridLength(value, (DataGridLengthUnitType)type);
    }

    public static implicit operator DataGridLength(GridViewLength length) => length._length;
}
