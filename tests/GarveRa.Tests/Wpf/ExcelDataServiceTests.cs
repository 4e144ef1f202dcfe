using ClosedXML.Excel;
using GarveRa.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Tests.Wpf;

public class ExcelDataServiceTests
{
    [Fact]
    public async Task Reads_sheet_names_headers_and_a_capped_row_preview_of_a_workbook()
    {
        var path = Path.Combine(Path.GetTempPath(), $"garvera-{Guid.NewGuid():N}.xlsx");
        var otherPath = Path.Combine(Path.GetTempPath(), $"garvera-{Guid.NewGuid():N}.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Orders");
            sheet.Cell(1, 1).Value = " Code ";
            sheet.Cell(1, 2).Value = "Amount";
            sheet.Cell(1, 4).Value = "Note";
            for (var row = 2; row <= 4; row++)
            {
                sheet.Cell(row, 1).Value = $"C{row}";
                sheet.Cell(row, 2).Value = row * 10;
            }

            workbook.AddWorksheet("Empty");
            workbook.SaveAs(path);
        }

        using var sp = WpfServiceHost.Build(WpfServiceHost.NewGraph().Graph);
        var excel = sp.GetRequiredService<IExcelDataService>();
        try
        {
            Assert.True(await excel.InitializeWorkbookAsync(path));
            Assert.Equal(["Orders", "Empty"], await excel.GetSheetNamesFromWorkbookAsync());
            Assert.Equal(["Code", "Amount", "Note"], await excel.GetFirstSheetColumnHeadersAsync(path));

            var preview = await excel.GetSheetDataFromWorkbookAsync("Orders", maxRows: 2);

            Assert.Equal((4, 4), (preview!.TotalRows, preview.TotalColumns));
            Assert.Equal([" Code ", "Amount", "", "Note"], preview.Headers);
            Assert.Equal([2, 3], preview.Rows.Select(r => r.RowNumber));
            var amount = preview.Rows[1].Cells[1];
            Assert.Equal((2, "Amount", "30", "Number"), (amount.ColumnIndex, amount.ColumnName, amount.Value, amount.DataType));

            // A cached sheet of the first file, after another file was opened, leaves the next
            // uncached sheet read from the first file.
            using (var other = new XLWorkbook())
            {
                other.AddWorksheet("Other").Cell(1, 1).Value = "Name";
                other.SaveAs(otherPath);
            }

            await excel.GetOrLoadSheetDataAsync(path, "Orders");
            await excel.GetOrLoadSheetDataAsync(otherPath, "Other");
            await excel.GetOrLoadSheetDataAsync(path, "Orders");
            Assert.Equal("Empty", (await excel.GetOrLoadSheetDataAsync(path, "Empty")).SheetName);
        }
        finally
        {
            excel.DisposeWorkbook();
            File.Delete(path);
            File.Delete(otherPath);
        }
    }
}
