/*
 * Holds one sheet's contents: header names, plus rows of cells tagged with their row numbers. Both
 * are kept in observable collections, so bound views see adds and removes.
 */
using System.Collections.ObjectModel;

namespace GarveRa.WPF.Models;

public class ExcelDataModel
{
    public string SheetName { get; set; } = string.Empty;
    public int TotalRows { get; set; }
    public int TotalColumns { get; set; }
    public ObservableCollection<ExcelRow> Rows { get; set; } = new();
    public ObservableCollection<string> Headers { get; set; } = new();
}

public class ExcelRow
{
    public int RowNumber { get; set; }
    public ObservableCollection<ExcelCell> Cells { get; set; } = new();
}
