namespace GarveRa.WPF.Models;

/// <summary>One cell of an <see cref="ExcelRow"/>; ColumnIndex is 1-based.</summary>
public class ExcelCell
{
    public int ColumnIndex { get; set; }

    public string ColumnName { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;
}
