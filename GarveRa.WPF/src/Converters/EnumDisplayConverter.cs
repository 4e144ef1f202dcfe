using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace GarveRa.WPF.Converters;

/// <summary>
/// Converts an enum value to its display label: the member's [Description] text, or the member
/// name when it has none.
/// </summary>
public class EnumDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Enum enumValue)
        {
            return value?.ToString();
        }

        var name = enumValue.ToString();
        var description = enumValue.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        return string.IsNullOrEmpty(description) ? name : description;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
