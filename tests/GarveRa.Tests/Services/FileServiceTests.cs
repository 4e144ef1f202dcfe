/*
 * Builds small workbooks and CSV files in the host's temporary folder, runs them through the file
 * service resolved from ServiceHost, and checks the sheet dictionaries it returns. In each
 * dictionary the sheet name is the key, the columns come from the header row, and each item
 * carries its own 1-based spreadsheet row number and typed field values. WriteWorkbook is also
 * used by ImportWorkbookTests, so its layout (two sheets, a blank third row) is a fixture that
 * other tests depend on. Every test disposes its host, which deletes the folder and everything
 * written to it.
 */
using ClosedXML.Excel;
using GarveRa.Services.Services.File;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Tests.Services;

public class FileServiceTests
{
    /// <summary>
    /// Writes an Orders sheet with a four-column header and data in rows 2 and 4, plus a one-row
    /// Customers sheet, and returns the full path. Changing a cell here changes what both this
    /// class and ImportWorkbookTests expect, such as the row numbers 2 and 4 and the value 12.5
    /// read back under a mapped name.
    /// </summary>
    internal static string WriteWorkbook(ServiceHost host, string name)
    {
        var path = Path.Combine(host.Folder, name);
        using var wb = new XLWorkbook();
        var orders = wb.AddWorksheet("Orders");
        orders.Cell(1, 1).Value = "Code";
        orders.Cell(1, 2).Value = "Amount";
        orders.Cell(1, 3).Value = "Due";
        orders.Cell(1, 4).Value = "Paid";
        orders.Cell(2, 1).Value = "A-1";
        orders.Cell(2, 2).Value = 12.5;
        orders.Cell(2, 3).Value = new DateTime(2025, 3, 1);
        orders.Cell(2, 4).Value = true;
        // Row 3 stays blank and is skipped.
        orders.Cell(4, 1).Value = "A-2";
        // Row 4 leaves Due and Paid unset, and the import test expects Due on this row to read as
        // null.
        orders.Cell(4, 2).Value = 7;
        var customers = wb.AddWorksheet("Customers");
        customers.Cell(1, 1).Value = "Name";
        customers.Cell(2, 1).Value = "Contoso";
        wb.SaveAs(path);
        return path;
    }

    [Fact]
    public async Task ImportExcelFile_ReadsEverySheetIntoColumnsAndTypedRows()
    {
        using var host = new ServiceHost();
        var path = WriteWorkbook(host, "book.xlsx");

        var sheets = await host.Get<IFileService>().ImportExcelFileAsync(path);

        // The keys are sorted before comparing, so the assertion does not depend on the order in
        // which the service returns sheets.
        Assert.Equal(new[] { "Customers", "Orders" }, sheets.Keys.Order());
        var orders = sheets["Orders"];
        Assert.Equal(new[] { "Code", "Amount", "Due", "Paid" }, orders.Columns.Select(c => c.Name));
        // Row numbers are the worksheet's own, so the blank row 3 leaves a gap instead of
        // renumbering: 2 then 4.
        Assert.Equal(new int?[] { 2, 4 }, orders.Items.Select(i => i.ExcelRowNumber));
        var first = orders.Items[0].Fields;
        Assert.Equal("A-1", first["Code"]);
        // Values keep the cell's native type: 12.5 comes back as a double, the date as a DateTime
        // and the flag as a bool, not as text.
        Assert.Equal(12.5, first["Amount"]);
        Assert.Equal(new DateTime(2025, 3, 1), first["Due"]);
        Assert.Equal(true, first["Paid"]);
        Assert.Null(orders.Items[1].Fields["Due"]);
        Assert.Equal("Contoso", Assert.Single(sheets["Customers"].Items).Fields["Name"]);

        // A blank header cell leaves the next columns under their own names.
        var gapsPath = Path.Combine(host.Folder, "gaps.xlsx");
        // Code is in column 1 and Amount in column 3, with the header of column 2 left blank; the
        // data row puts "stray" under that blank header.
        using (var gaps = new XLWorkbook())
        {
            var ws = gaps.AddWorksheet("Gaps");
            ws.Cell(1, 1).Value = "Code";
            ws.Cell(1, 3).Value = "Amount";
            ws.Cell(2, 1).Value = "B-1";
            ws.Cell(2, 2).Value = "stray";
            ws.Cell(2, 3).Value = 3;
            gaps.SaveAs(gapsPath);
        }

        var gapRow = Assert.Single((await host.Get<IFileService>().ImportExcelFileAsync(gapsPath))["Gaps"].Items).Fields;
        // The tuple expects the blank-header cell to be dropped, so the row has exactly two
        // fields, and the number 3 is read as the double 3d.
        Assert.Equal(("B-1", 3d, 2), (gapRow["Code"], gapRow["Amount"], gapRow.Count));
    }

    [Fact]
    public async Task ImportCsvFile_ReadsHeadersRowsAndFirstRowTypes()
    {
        using var host = new ServiceHost();
        // The content covers a quoted field containing a comma, a padded header " Age ", an
        // all-empty row, a non-numeric age, and doubled quotes standing for one quote.
        var path = host.WriteFile("people.csv",
            "Name, Age ,Born,Member,Note\n\"Doe, Jane\",42,2001-05-06,true,\"said \"\"hi\"\"\"\n,,,,\nBob,x,,false,\n");
        var files = host.Get<IFileService>();

        var result = await files.ImportCSVFileAsync(path);

        var sheet = Assert.Single(result);
        // A CSV yields a single sheet keyed by the file name without its extension: people.csv
        // becomes "people".
        Assert.Equal("people", sheet.Key);
        // Header names are trimmed, so " Age " becomes "Age".
        Assert.Equal(new[] { "Name", "Age", "Born", "Member", "Note" }, sheet.Value.Columns.Select(c => c.Name));
        // The header counts as row 1, and the empty ",,,," line at row 3 is skipped, so the row
        // numbers are 2 and 4.
        Assert.Equal(new int?[] { 2, 4 }, sheet.Value.Items.Select(i => i.ExcelRowNumber));
        var jane = sheet.Value.Items[0].Fields;
        Assert.Equal("Doe, Jane", jane["Name"]);
        // Text is converted to typed values: "42" becomes the double 42d and "true" the bool true,
        // while Bob's "x" stays a string.
        Assert.Equal(42d, jane["Age"]);
        Assert.Equal(new DateTime(2001, 5, 6), jane["Born"]);
        Assert.Equal(true, jane["Member"]);
        Assert.Equal("said \"hi\"", jane["Note"]);
        Assert.Equal("x", sheet.Value.Items[1].Fields["Age"]);
        // As with Excel, a blank header drops its column: "Al,stray,5" yields only Name and Age,
        // with Age as 5d.
        var gapRow = Assert.Single(Assert.Single(await files.ImportCSVFileAsync(host.WriteFile("gap.csv", "Name,,Age\nAl,stray,5\n"))).Value.Items).Fields;
        Assert.Equal(("Al", 5d, 2), (gapRow["Name"], gapRow["Age"], gapRow.Count));

        Assert.Equal(new[] { "Name", "Age", "Born", "Member", "Note" }, await files.GetCsvColumnHeadersAsync(path));
        // Only the first data row (Jane's) is used to infer each column's type.
        var types = await files.GetCsvColumnInferredTypesFromFirstDataRowAsync(path);
        // Looking up "name" in lowercase expects the returned dictionary to match column names
        // case-insensitively.
        Assert.Equal(InferredFileColumnType.Text, types["name"]);
        Assert.Equal(InferredFileColumnType.Number, types["Age"]);
        Assert.Equal(InferredFileColumnType.DateTime, types["Born"]);
        Assert.Equal(InferredFileColumnType.Boolean, types["Member"]);
    }

    [Fact]
    public async Task EmptyCsv_GivesOneEmptySheet_AndHeaderOnlyCsvInfersEmpty()
    {
        using var host = new ServiceHost();
        var files = host.Get<IFileService>();

        // An empty file still yields one sheet named after the file, with no columns and no items,
        // rather than an empty dictionary.
        var empty = await files.ImportCSVFileAsync(host.WriteFile("empty.csv", string.Empty));
        var sheet = Assert.Single(empty);
        Assert.Equal("empty", sheet.Key);
        Assert.Empty(sheet.Value.Columns);
        Assert.Empty(sheet.Value.Items);
        Assert.Empty(await files.GetCsvColumnHeadersAsync(host.WriteFile("empty2.csv", string.Empty)));

        // With a header but no data row, both columns are still reported, each typed as Empty.
        var types = await files.GetCsvColumnInferredTypesFromFirstDataRowAsync(host.WriteFile("head.csv", "A,B\n"));
        Assert.All(types.Values, t => Assert.Equal(InferredFileColumnType.Empty, t));
        Assert.Equal(2, types.Count);
    }

    [Theory]
    [InlineData("missing.xlsx")]
    [InlineData("missing.csv")]
    public async Task MissingFile_ThrowsFileNotFound(string name)
    {
        using var host = new ServiceHost();
        var files = host.Get<IFileService>();
        var path = Path.Combine(host.Folder, name);

        // The extension decides which import is called. Both imports are expected to throw
        // FileNotFoundException for a name that was never written to the folder.
        await Assert.ThrowsAsync<FileNotFoundException>(() => name.EndsWith(".csv")
            ? files.ImportCSVFileAsync(path)
            : files.ImportExcelFileAsync(path));
        // A whitespace-only path is expected to fail with exactly ArgumentException; xUnit's
        // ThrowsAsync rejects derived exception types.
        await Assert.ThrowsAsync<ArgumentException>(() => files.ImportExcelFileAsync(" "));
    }

    [Fact]
    public async Task EmptyXlsxFile_ThrowsFileFormatException()
    {
        using var host = new ServiceHost();
        // A zero-byte file with an .xlsx name is not a valid workbook package, and the import is
        // expected to surface this as FileFormatException.
        var path = host.WriteFile("empty.xlsx", string.Empty);

        await Assert.ThrowsAsync<FileFormatException>(() => host.Get<IFileService>().ImportExcelFileAsync(path));
    }
}
