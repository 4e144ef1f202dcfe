// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewLength), carried as a DataGridLength.
using System.ComponentModel;
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// Width of a grid column: a number of pixels, a share of the free space (Star) or an automatic size.
/// In XAML it is written as for DataGrid columns: "120", "*", "2*", "Auto", "SizeToHeader".
/// </summary>
[TypeConverter(typeof(GridViewLengthConverter))]
public readonly struct GridViewLength
{
    private readonly DataGridLength _length;

    /// <summary>Creates a width of <paramref name="value"/> pixels.</summary>
    public GridViewLength(double value)
        : this(value, GridViewLengthUnitType.Pixel)
    {
    }

    /// <summary>Creates a width of <paramref name="value"/> in the given unit.</summary>
    public GridViewLength(double value, GridViewLengthUnitType type)
    {
        _length = new DataGridLength(value, (DataGridLengthUnitType)type);
    }

    private GridViewLength(DataGridLength length) => _length = length;

    /// <summary>The number of pixels or stars.</summary>
    public double Value => _length.Value;

    /// <summary>The unit of <see cref="Value"/>.</summary>
    public GridViewLengthUnitType UnitType => (GridViewLengthUnitType)_length.UnitType;

    public static implicit operator GridViewLength(double value) => new(value);

    public static implicit operator GridViewLength(DataGridLength length) => new(length);

    public static implicit operator DataGridLength(GridViewLength length) => length._length;

    public override string ToString() => _length.ToString();
}
