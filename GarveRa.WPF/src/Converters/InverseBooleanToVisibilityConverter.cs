using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GarveRa.WPF.Converters;

/// <summary>
/// Converts inverse boolean value to Visibility enumeration (false = Visible, true = Collapsed).
/// </summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool booleanValue)
        {
            // Map the target type to the appropriate converter behavior
            if (targetType == typeof(Visibility))
            {
                return booleanValue ? Visibility.Collapsed : Visibility.Visible;
            }
            if (targetType == typeof(bool))
            {
                return !booleanValue;
            }
        }
        // For any unexpected input, fall back to a safe default:
        // - Visibility targets default to Collapsed
        // - bool targets default to false
        return targetType == typeof(Visibility) ? Visibility.Collapsed : false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (targetType == typeof(bool))
        {
            if (value is Visibility visibility)
            {
                // Both Hidden and Collapsed convert back to true, since either means the source
                // flag was set.
                return visibility != Visibility.Visible;
            }
            if (value is bool boolValue)
            {
                return !boolValue;
            }
        }
        // Fallback value if we can't convert
        return false;
    }
}
