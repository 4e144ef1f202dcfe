// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridViewLengthConverter).
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;

namespace Telerik.Windows.Controls;

/// <summary>
/// Reads and writes <see cref="GridViewLength"/> in the text forms of <see cref="DataGridLengthConverter"/>.
/// </summary>
public class GridViewLengthConverter : TypeConverter
{
    private static readonly DataGridLengthConverter Inner = new();

    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        Inner.CanConvertFrom(context, sourceType);

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType) =>
        Inner.CanConvertTo(context, destinationType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        (GridViewLength)(DataGridLength)Inner.ConvertFrom(context, culture, value)!;

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType) =>
        Inner.ConvertTo(context, culture, value is GridViewLength length ? (DataGridLength)length : value, destinationType);
}
