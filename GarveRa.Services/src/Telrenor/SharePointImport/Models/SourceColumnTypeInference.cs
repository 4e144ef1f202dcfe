using System.Globalization;
using ClosedXML.Excel;
using Telrenor.SharePointImport.Models;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Infers Text / Number / DateTime-oriented column types from raw strings or Excel cells for schema mismatch checks.
/// </summary>
public static class SourceColumnTypeInference
{
    /// <summary>
    /// Infers column type from a raw string value (for example CSV fields).
    /// </summary>
    /// <param name="rawValue">Raw value from the file.</param>
    /// <returns>Inferred type.</returns>
    public static InferredFileColumnType InferFromString(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return InferredFileColumnType.Empty;
        }

        var trimmed = rawValue.Trim();
        // Boolean is tried first. Only "true" or "false" in any casing parse here; "1" and "0"
        // fall through and are inferred as Number.
        if (bool.TryParse(trimmed, out _))
        {
            return InferredFileColumnType.Boolean;
        }

        // NumberStyles.Any with the invariant culture accepts thousands separators, currency
        // symbols and exponents, so "1,234" and "$5" become Number, and so do "Infinity" and
        // "NaN".
        if (double.TryParse(
                trimmed,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out _))
        {
            return InferredFileColumnType.Number;
        }

        // Number is tried before DateTime, so a bare year such as "2024" is inferred as Number.
        // The current-culture fallback lets local date formats count as DateTime, which means the
        // result can change with the server culture.
        if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ||
            DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out _))
        {
            return InferredFileColumnType.DateTime;
        }

        return InferredFileColumnType.Text;
    }

    /// <summary>
    /// Infers column type from an Excel cell (uses native Excel types when present).
    /// </summary>
    /// <param name="cell">Worksheet cell.</param>
    /// <returns>Inferred type.</returns>
    public static InferredFileColumnType InferFromExcelCell(IXLCell cell)
    {
        // A cell holding only whitespace is not empty here, but its formatted string reaches
        // InferFromString below and returns Empty there.
        if (cell.IsEmpty())
        {
            return InferredFileColumnType.Empty;
        }

        // A native Excel date is taken first, before the Boolean test, so real date cells never
        // pass through the conversions below.
        if (cell.DataType == XLDataType.DateTime && cell.TryGetValue(out DateTime _))
        {
            return InferredFileColumnType.DateTime;
        }

        // A native number cell is taken as Number here, because ClosedXML would also convert it
        // to Boolean and DateTime in the tests below.
        if (cell.DataType == XLDataType.Number)
        {
            return InferredFileColumnType.Number;
        }

        // The later TryGetValue calls rely on ClosedXML conversion rules, so a text cell such as
        // "123" can still come out as Number before the formatted-string fallback is used.
        if (cell.TryGetValue<bool>(out _))
        {
            return InferredFileColumnType.Boolean;
        }

        if (cell.TryGetValue(out DateTime _))
        {
            return InferredFileColumnType.DateTime;
        }

        if (cell.TryGetValue(out double _))
        {
            return InferredFileColumnType.Number;
        }

        if (cell.TryGetValue(out int _))
        {
            return InferredFileColumnType.Number;
        }

        if (cell.TryGetValue(out long _))
        {
            return InferredFileColumnType.Number;
        }

        return InferFromString(cell.GetFormattedString());
    }
}
