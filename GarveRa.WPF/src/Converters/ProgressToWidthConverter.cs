/*
 * Scales a progress value against a maximum to produce a width for a multi-binding, taking
 * progress, maximum and available width as the first three values. Each value is read as an int, a
 * double or parsed text. Unreadable progress, a null value, or a maximum or width that is not
 * positive gives 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GarveRa.WPF.Converters;

/// <summary>
/// Converts progress percentage (0-100) to a width value based on a maximum width parameter.
/// </summary>
public class ProgressToWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length >= 3 && values[0] != null && values[1] != null && values[2] != null)
        {
            double progress = 0;

            // Handle different numeric types for progress
            if (values[0] is int intProgress)
            {
                progress = intProgress;
            }
            else if (values[0] is double doubleProgress)
            {
                progress = doubleProgress;
            }
            else if (double.TryParse(values[0].ToString(), out double parsedProgress))
            {
                progress = parsedProgress;
            }
            else
            {
                return 0.0;
            }

            // An unparseable maximum falls back to 100, so progress is then treated as a
            // percentage.
            double max = 100;
            if (values[1] is int intMax)
            {
                max = intMax;
            }
            else if (values[1] is double doubleMax)
            {
                max = doubleMax;
            }
            else if (double.TryParse(values[1].ToString(), out double parsedMax))
            {
                max = parsedMax;
            }

            // An unparseable width stays 0, which makes the check below return 0.
            double maxWidth = 0;
            if (values[2] is double doubleMaxWidth)
            {
                maxWidth = doubleMaxWidth;
            }
            else if (double.TryParse(values[2].ToString(), out double parsedMaxWidth))
            {
                maxWidth = parsedMaxWidth;
            }

            if (max > 0 && maxWidth > 0)
            {
                // Example: progress 30, maximum 120 and width 200 give 30 / 120 * 200 = 50;
                // progress 150 of 100 is clamped to the width, and negative progress is clamped to
                // 0.
                double calculatedWidth = (progress / max) * maxWidth;
                // Ensure width is within bounds
                return Math.Max(0, Math.Min(calculatedWidth, maxWidth));
            }
        }

        return 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
