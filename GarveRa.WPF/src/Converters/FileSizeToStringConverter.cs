/*
 * Formats a positive long byte count as text for WPF bindings, dividing by 1024 until the value is
 * below 1024 or the unit is GB. Any other value gives an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GarveRa.WPF.Converters;

/// <summary>
/// Value converter that converts file size in bytes (long) to a human-readable string (KB, MB, GB).
/// </summary>
public class FileSizeToStringConverter : IValueConverter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB" };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is long bytes && bytes > 0)
        {
            double len = bytes;
            var order = 0;

            // For 1536 bytes, one division gives 1.5, so the result is "1.5 KB"; sizes beyond 1024
            // GB stay in GB.
            while (len >= 1024 && order < Units.Length - 1)
            {
                order++;
                len /= 1024;
            }

            return string.Format(culture, "{0:0.#} {1}", len, Units[order]);
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
