/*
 * Tests the import service's steps over whole sets of sheets. These are merging several source
 * files into one sheet dictionary with per-file column mappings, renaming and dropping mapped
 * columns, cutting sheets to a row range, and capping the total number of rows. Sheet builds
 * in-memory sheets with one column and consecutive row numbers, so the row-range and cap cases can
 * be read back as row numbers through Rows or as item counts.
 */
using GarveRa.Services.Services.Import;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Tests.Services;

public class ImportWorkbookTests
{
    /// <summary>
    /// Items get row numbers from firstRow to firstRow+rows-1 and a field value of "v" plus the row
    /// number, so Sheet("A", 5) gives rows 2 to 6.
    /// </summary>
    private static ListColumnsAndItemsResult Sheet(string column, int rows, int firstRow = 2) => new()
    {
        Columns = [new ColumnInfo { Name = column, DisplayName = column }],
        Items = Enumerable.Range(firstRow, rows)
            .Select(r => new ItemInfo { ExcelRowNumber = r, Fields = new() { [column] = $"v{r}" } })
            .ToList(),
    };

    private static int?[] Rows(ListColumnsAndItemsResult sheet) => sheet.Items.Select(i => i.ExcelRowNumber).ToArray();

    [Fact]
    public async Task ImportMergeMappedSourceFiles_MergesMappedWorkbookAndCsv()
    {
        using var host = new ServiceHost();
        var xlsx = FileServiceTests.WriteWorkbook(host, "book.xlsx");
        var csv = host.WriteFile("extra.csv", "Code,Amount\nB-9,3\n");
        var progress = new List<ImportFileReadProgress>();
        // Mapping keys are file paths, and the CSV's key has an extra "." segment, so the service
        // is expected to normalise paths before matching them to the plain path passed in.
        var mappings = new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            [xlsx] = new Dictionary<string, string> { ["Code"] = "Title", ["Amount"] = "Total" },
            [Path.Combine(host.Folder, ".", "extra.csv")] = new Dictionary<string, string> { ["Code"] = "Title" },
        };

        // progress.Add is the callback and collects one report per file read.
        var merged = await host.Get<IImportService>().ImportMergeMappedSourceFilesAsync([xlsx, csv], mappings, progress.Add);

        // Merged keys combine the file's zero-based index, its name and the sheet name, and a
        // CSV's single sheet is named after the file.
        Assert.Equal(
            new[] { "000_book.xlsx — Customers", "000_book.xlsx — Orders", "001_extra.csv — extra" },
            merged.Keys.Order(StringComparer.Ordinal));
        var orders = merged["000_book.xlsx — Orders"];
        // Mapped columns take their target names, and the unmapped Due and Paid are dropped.
        Assert.Equal(new[] { "Title", "Total" }, orders.Columns.Select(c => c.Name));
        Assert.Equal("A-1", orders.Items[0].Fields["Title"]);
        Assert.Equal(12.5, orders.Items[0].Fields["Total"]);
        var extra = merged["001_extra.csv — extra"].Items.Single().Fields;
        Assert.Equal("B-9", extra["Title"]);
        // Amount has no mapping for the CSV, so only Title is left in its fields.
        Assert.Equal(new[] { "Title" }, extra.Keys);
        Assert.Equal(2, progress.Count);
        // Progress arrives in file order, so the second report is for the CSV.
        Assert.Equal(csv, progress[1].FilePath);
    }

    [Fact]
    public void ApplyExcelColumnMappings_RenamesMappedHeadersAndDropsTheOthers()
    {
        using var host = new ServiceHost();
        var data = new Dictionary<string, ListColumnsAndItemsResult> { ["S"] = Sheet("Code", 1) };
        data["S"].Columns.Add(new ColumnInfo { Name = "Left", DisplayName = "Left" });
        data["S"].Items[0].Fields["Left"] = 1;

        // A whitespace-only target counts as unmapped, so Left is removed from the columns and
        // from each item's fields.
        host.Get<IImportService>().ApplyExcelColumnMappings(data, new Dictionary<string, string> { ["Code"] = "Title", ["Left"] = " " });

        Assert.Equal("Title", data["S"].Columns.Single().DisplayName);
        Assert.Equal(new[] { "Title" }, data["S"].Items[0].Fields.Keys);
    }

    [Theory]
    [InlineData(1, 0, new[] { 2, 3, 4, 5, 6 })]
    [InlineData(2, 3, new[] { 3, 4 })]
    [InlineData(0, 99, new[] { 2, 3, 4, 5, 6 })]
    [InlineData(9, 0, new[] { 6 })]
    [InlineData(4, 2, new[] { 5 })]
    public void CloneAndApplyImportRowRange_KeepsInclusiveOrdinalsOnACopy(int start, int end, int[] expectedRows)
    {
        using var host = new ServiceHost();
        var source = new Dictionary<string, ListColumnsAndItemsResult> { ["S"] = Sheet("A", 5) };
        var options = new BusinessImportOptions { ImportRowRangeStartOrdinal = start, ImportRowRangeEndOrdinal = end };

        var result = host.Get<IImportService>().CloneAndApplyImportRowRange(source, options);

        Assert.Equal(expectedRows.Select(r => (int?)r), Rows(result["S"]));
        // The source still has all five items, so the range is applied to a copy.
        Assert.Equal(5, source["S"].Items.Count);
    }

    [Fact]
    public void CloneAndApplyImportRowRange_UsesPerFileRangeForMergedSheets()
    {
        using var host = new ServiceHost();
        var a = Path.Combine(host.Folder, "a.xlsx");
        var b = Path.Combine(host.Folder, "b.csv");
        var source = new Dictionary<string, ListColumnsAndItemsResult>
        {
            ["000_a.xlsx — S"] = Sheet("A", 5),
            ["001_b.csv — b"] = Sheet("A", 5),
        };
        // The file is found through the merged key's index into ImportSourceFilePathsOrdered.
        // a.xlsx has no per-file entry, so the global start 5 keeps its fifth item, row 6. b.csv's
        // own range 2..3 replaces the global one and keeps rows 3 and 4.
        var options = new BusinessImportOptions
        {
            ImportRowRangeStartOrdinal = 5,
            ImportSourceFilePathsOrdered = [a, b],
            ImportRowRangeBySourceFilePath = { [b] = new PerFileImportRowRange { StartOrdinal = 2, EndOrdinal = 3 } },
        };

        var result = host.Get<IImportService>().CloneAndApplyImportRowRange(source, options);

        Assert.Equal(new int?[] { 6 }, Rows(result["000_a.xlsx — S"]));
        Assert.Equal(new int?[] { 3, 4 }, Rows(result["001_b.csv — b"]));
    }

    [Theory]
    [InlineData(null, new[] { 3, 4, 1 })]
    [InlineData(5, new[] { 3, 2, 0 })]
    [InlineData(3, new[] { 3, 0, 0 })]
    [InlineData(0, new[] { 0, 0, 0 })]
    public void ApplyMaxTotalImportRows_SpreadsTheCapOverSheetsInOrder(int? cap, int[] expectedCounts)
    {
        using var host = new ServiceHost();
        var source = new Dictionary<string, ListColumnsAndItemsResult>
        {
            ["first"] = Sheet("A", 3),
            ["second"] = Sheet("A", 4),
            ["third"] = Sheet("A", 1),
        };

        var result = host.Get<IImportService>().ApplyMaxTotalImportRows(source, cap);

        Assert.Equal(expectedCounts, result!.Values.Select(s => s.Items.Count));
    }
}
