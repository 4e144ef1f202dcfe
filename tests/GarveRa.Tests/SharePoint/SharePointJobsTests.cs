/*
 * Runs the service library's SharePoint import, export and token jobs end to end against the
 * in-memory Graph store. Each test seeds sites, lists or items through _g.Graph.Store or the
 * helpers on _g, calls a service taken from _g, then checks both the returned results and what the
 * store holds afterwards. xUnit builds a new instance for each test, so every test gets its own
 * GraphServices, store and temp folder, disposed at the end. Several expected failures come from
 * the store's write rules, such as a required Title or an unknown item id giving 404.
 */
using ClosedXML.Excel;
using GarveRa.Services.Services.Export;
using GarveRa.Services.Services.Import;
using Microsoft.Extensions.DependencyInjection;
using SharePointGraph;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Tests.SharePoint;

/// <summary>The service library's SharePoint jobs, run against the Graph stand-in.</summary>
public sealed class SharePointJobsTests : IDisposable
{
    /// <summary>
    /// Single-call methods take this plain token, while the batch and business-key methods take
    /// _g.Tokens instead.
    /// </summary>
    private const string Token = GraphServices.Token;
    private readonly GraphServices _g = new();

    public void Dispose() => _g.Dispose();

    [Fact]
    public async Task Discovers_sites_and_their_visible_generic_lists()
    {
        var sub = _g.Graph.Store.AddSite("Sales EU", _g.Site.Id);
        _g.Graph.Store.AddList(sub.Id, "Leads");
        _g.Graph.Store.AddList(sub.Id, "Archive", hidden: true);
        _g.Graph.Store.AddList(sub.Id, "Documents", template: "documentLibrary");
        // A page size of one forces site and list discovery to follow every next-page link; a job
        // that read only the first page would miss the subsite and most lists.
        _g.Graph.CollectionPageSize = 1;

        var siteIds = await _g.Import.GetSiteIdsRawAsync(Token);
        var (allSucceeded, results) = await _g.Import.GetVisibleNonSystemListsFromSiteIdsWithSiteMappingAsync(Token, [_g.Site.Id]);

        // Site discovery is expected to return the root site and the subsite added above, in that
        // order.
        Assert.Equal(new[] { _g.Site.Id, sub.Id }, siteIds);
        Assert.True(allSucceeded);
        // The one result for the root site is expected to include the subsite's Leads list, while
        // Archive is left out as hidden and Documents as a document library rather than a generic
        // list.
        Assert.Equal(new[] { "Customers", "Leads", "Orders" }, results.Single().Lists.Select(l => l.DisplayName).Order());
    }

    [Fact]
    public async Task Reads_list_schema_columns_required_system_and_content_type_metadata()
    {
        // Added straight to Columns, bypassing AddColumn, so it can carry a DefaultValue; the
        // column JSON then also has a defaultValue object, and the test checks it is still read as
        // a text column.
        _g.Orders.Columns.Add(new ColumnEntry { Name = "Region", DisplayName = "Region", Kind = ColumnKind.Text, DefaultValue = "EU" });
        var columns = await _g.Import.GetListColumnsAsync(Token, _g.Site.Id, _g.Orders.Id);
        var required = await _g.Import.GetRequiredColumnsAsync(Token, _g.Site.Id, _g.Orders.Id);
        var system = await _g.Import.GetSystemColumnsAsync(Token, _g.Site.Id, _g.Orders.Id);
        var meta = await _g.Import.GetSharePointColumnMetadataForItemContentTypeAsync(Token, _g.Site.Id, _g.Orders.Id);

        Assert.Equal("microsoft.graph.lookupColumn", columns.Single(c => c.Name == "Customer").DataType);
        Assert.Equal("Order No", columns.Single(c => c.Name == "OrderNo").DisplayName);
        Assert.Equal("microsoft.graph.textColumn", columns.Single(c => c.Name == "Region").DataType);
        // Only Title is required, since AddList marks it required and the seeded Orders columns
        // are expected to be optional.
        Assert.Equal(new[] { "Title" }, required.Select(c => c.Name));
        Assert.Contains(system, c => c.Name == "Created");
        Assert.DoesNotContain(system, c => c.Name == "Amount");
        Assert.Equal(SharePointColumnType.Number, meta.Single(m => m.InternalName == "Amount").ColumnType);
        Assert.Equal(SharePointColumnType.Lookup, meta.Single(m => m.InternalName == "Customer").ColumnType);
        Assert.True(meta.Single(m => m.InternalName == "Title").Required);
    }

    [Fact]
    public async Task Reads_items_with_paging_and_progress_by_columns_and_one_item()
    {
        // Amounts are i * 1.5, so item 2 holds 3.0 and item 3 holds 4.5; the last argument, 1,
        // becomes CustomerLookupId for every order.
        for (var i = 1; i <= 5; i++) _g.AddOrder("Order " + i, "N" + i, i * 1.5, 1);
        // With pages of two, five items arrive as 2 + 2 + 1, so the cumulative progress reports
        // must be 2, 4, 5.
        _g.Graph.PageSize = 2;
        var reports = new List<int>();

        var all = await _g.Import.GetAllListItemsWithProgressAsync(Token, _g.Site.Id, _g.Orders.Id,
            new SyncProgress<(int Completed, int? TotalHint)>(p => reports.Add(p.Completed)), CancellationToken.None);
        // The columns are asked for by display name ("Order No"), yet the result must be keyed by
        // internal names (OrderNo, Amount) and hold only those two.
        var byColumns = await _g.Import.GetListItemsByColumnsAsync(Token, _g.Site.Id, _g.Orders.Id, ["Order No", "Amount"]);
        var one = await _g.Import.GetListItemFieldsAsync(Token, _g.Site.Id, _g.Orders.Id, "3");

        Assert.Equal(new[] { 2, 4, 5 }, reports);
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, all.Select(i => i.Id));
        Assert.Equal("Order 2", all[1].Fields["Title"]);
        Assert.Equal("Order 2", all[1].Title);
        // Created and Modified must round-trip exactly; the store truncates them to whole seconds
        // and writes them as ISO UTC strings.
        Assert.Equal(_g.Orders.Items[2].Created, all[1].Created);
        Assert.Equal(_g.Orders.Items[2].Modified, all[1].Modified);
        Assert.Equal(3.0, Convert.ToDouble(all[1].Fields["Amount"], System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(new[] { "Amount", "OrderNo" }, byColumns[4].Fields.Keys.Order());
        Assert.Equal("N5", byColumns[4].Fields["OrderNo"]);
        Assert.Equal("1", one["CustomerLookupId"]);
        Assert.Equal(4.5, one["Amount"]);
    }

    [Fact]
    public async Task Writes_one_item_create_update_delete()
    {
        // Amount 12.5 is later overwritten by 13, and CustomerLookupId is sent as the number 2,
        // which the store's lookup rule keeps as the string "2".
        var id = await _g.Import.CreateListItemAsync(Token, _g.Site.Id, _g.Orders.Id,
            new Dictionary<string, object?> { ["Title"] = "New", ["Amount"] = 12.5, ["CustomerLookupId"] = 2 });
        await _g.Import.UpdateListItemFieldsAsync(Token, _g.Site.Id, _g.Orders.Id, id,
            new Dictionary<string, object?> { ["Amount"] = 13, ["Paid"] = true });

        var item = int.Parse(id);
        Assert.Equal("New", _g.Field(item, "Title"));
        // The store keeps numbers as doubles and booleans as JSON booleans, so the helper reads 13
        // back as "13" and true as "true".
        Assert.Equal("13", _g.Field(item, "Amount"));
        Assert.Equal("true", _g.Field(item, "Paid"));
        Assert.Equal("2", _g.Field(item, "CustomerLookupId"));

        await _g.Import.DeleteListItemAsync(Token, _g.Site.Id, _g.Orders.Id, id);
        Assert.Empty(_g.Orders.Items);
        // Deleting an id that no longer exists must surface as HttpRequestException rather than
        // being ignored.
        await Assert.ThrowsAsync<HttpRequestException>(() => _g.Import.DeleteListItemAsync(Token, _g.Site.Id, _g.Orders.Id, id));
    }

    [Fact]
    public async Task Batch_create_and_delete_report_each_item()
    {
        // The empty title makes the store drop Title, so its required check fails that one item
        // with 400 while A and C go through.
        var creates = new[] { "A", "", "C" }.Select(t => new GraphItemCreateRequest(_g.Site.Id, _g.Orders.Id,
            new Dictionary<string, object> { ["Title"] = t, ["OrderNo"] = "K-" + t })).ToList();

        var created = await _g.Import.BatchCreateListItemsAsync(_g.Tokens, creates);
        Assert.Equal(new[] { true, false, true }, created.Select(r => r.Success));
        Assert.Equal(400, created[1].StatusCode);
        Assert.Contains("Title", created[1].ErrorMessage);
        // The failed item takes no id, since the store rejects it before advancing NextId, so only
        // A and C remain, in id order.
        Assert.Equal(new[] { "A", "C" }, _g.Orders.Items.Values.Select(i => i.Fields["Title"]!.ToString()));

        // Id "999" was never created, so that one delete must report 404 while the other two still
        // succeed.
        var deletes = new[] { created[0].NewItemId!, "999", created[2].NewItemId! }
            .Select(id => new GraphItemDeleteRequest(_g.Site.Id, _g.Orders.Id, id)).ToList();
        var deleted = await _g.Import.BatchDeleteListItemsAsync(_g.Tokens, deletes);
        Assert.Equal(new[] { true, false, true }, deleted.Select(r => r!.Success));
        Assert.Equal(404, deleted[1]!.StatusCode);
        Assert.Empty(_g.Orders.Items);
    }

    [Fact]
    public async Task Imports_sheet_rows_in_batches()
    {
        // ExcelRowNumber starts at 2, leaving row 1 for the header; "Order No" is a display name
        // that must land in the OrderNo column.
        var rows = Enumerable.Range(1, 25).Select(i => new ItemInfo
        {
            ExcelRowNumber = i + 1,
            Fields = new() { ["Title"] = "Row " + i, ["Amount"] = i, ["Order No"] = "R" + i },
        }).ToList();

        // A batch size of 10 splits the 25 rows into batches of 10, 10 and 5, and all of them must
        // arrive.
        var result = await _g.Import.ImportExcelDataToSharePointListBatchAsync(
            new() { ["Sheet1"] = rows }, _g.Tokens, _g.Site.Id, _g.Orders.Id, batchSize: 10);

        Assert.Equal(25, result.TotalSuccessfulItems);
        Assert.Equal(0, result.TotalFailedItems);
        Assert.Equal(25, _g.Orders.Items.Count);
        Assert.Equal("R25", _g.Field(25, "OrderNo"));
        Assert.Equal("25", _g.Field(25, "Amount"));
    }

    [Fact]
    public async Task Business_key_import_inserts_updates_skips_and_writes_failed_rows()
    {
        // The existing item holds key A1 with CustomerLookupId 1; after the update it must show
        // Fabrikam's lookup id 2.
        var existing = _g.AddOrder("Old", "A1", 1, 1);
        var path = Path.Combine(_g.TempDir, "orders.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Orders");
            object[][] cells =
            [
                ["Title", "OrderNo", "Amount", "Customer"],
                ["First", "A1", 10, "Fabrikam"],  // matches the existing item: update
                ["Second", "B2", 20, "Contoso"],  // new: insert
                ["Again", "B2", 30, "Contoso"],   // in-file duplicate of B2: skipped (keep first)
                ["NoKey", "", 40, "Contoso"],     // missing key: skipped by policy
                ["", "C3", 50, "Contoso"],        // new without the required Title: fails
            ];
            for (var r = 0; r < cells.Length; r++)
                for (var c = 0; c < cells[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(cells[r][c]);
            wb.SaveAs(path);
        }

        var options = new BusinessImportOptions
        {
            BusinessKeyColumns = ["OrderNo"], DuplicatePolicy = DuplicateRecordPolicy.UpdateExisting, ReplaceExistingValues = true,
            MissingKeyHandling = MissingKeyPolicy.SkipRow, InFileDuplicateHandling = InFileDuplicatePolicy.KeepFirst,
        };
        var keys = new List<string> { "OrderNo" };
        var excel = await _g.Import.ImportExcelFileAsync(path);
        var columns = await _g.Import.GetListColumnsAsync(Token, _g.Site.Id, _g.Orders.Id);

        var validation = await _g.Import.ValidateRequiredColumnsAsync(excel, Token, _g.Site.Id, _g.Orders.Id);
        var resolved = await _g.Import.UpdateLookupStringValuesToLookupIdsAsync(excel, Token, _g.Site.Id, _g.Orders.Id);
        // Only rows 3 and 4 share key B2, so exactly one duplicate group is expected, holding
        // those two Excel rows.
        var groups = await _g.Import.DetectInFileDuplicateGroupsAsync(resolved, options, columns, keys, [path]);
        var report = await _g.Import.RunPreImportValidationAsync(excel, Token, _g.Site.Id, _g.Orders.Id, keys, options,
            columnValidationOverride: validation, lookupResolvedExcelDataOverride: resolved);
        var analysis = await _g.Import.AnalyzeBusinessKeysAsync(resolved, Token, _g.Site.Id, _g.Orders.Id, keys, options);
        var result = await _g.Import.ProcessBusinessKeyAnalysisAsync(analysis, _g.Tokens, importOptions: options);
        var failedCsv = _g.Import.ExportFailedItemsToCsv(result, path);

        Assert.True(validation.IsValid);
        Assert.Equal(new int?[] { 3, 4 }, groups.Single().Rows.Select(r => r.ExcelRowNumber));
        Assert.Equal(new[] { ImportSimulationAction.Update, ImportSimulationAction.Create, ImportSimulationAction.SkipInFileDuplicate,
            ImportSimulationAction.SkipMissingBusinessKey, ImportSimulationAction.Create }, report.Records.Select(r => r.SimulatedAction));
        // One key matches (A1), two are new (B2 from row 3 and C3), and one row has no key.
        Assert.Equal((1, 2, 1), (analysis.TotalMatchingItems, analysis.TotalNewItems, analysis.TotalMissingKeyItems));
        // One insert (B2), one update (A1), one failure (C3, refused by the store's required
        // Title) and two skips (the duplicate B2 and the missing key).
        Assert.Equal((1, 1, 1, 2), (result.TotalInserts, result.TotalUpdates, result.TotalFailedItems, result.TotalSkips));
        Assert.Equal(("First", "10", "2"), (_g.Field(existing, "Title"), _g.Field(existing, "Amount"), _g.Field(existing, "CustomerLookupId")));
        var inserted = _g.Orders.Items.Values.Single(i => i.Id != existing).Fields;
        Assert.Equal(("Second", "B2", "1"), (inserted["Title"]?.ToString(), inserted["OrderNo"]?.ToString(), inserted["CustomerLookupId"]?.ToString()));
        // The first CSV line is a header; the single remaining line must name the failed row's key
        // and the Title column the store rejected.
        var failedLine = File.ReadAllLines(failedCsv).Skip(1).Single();
        Assert.Contains("C3", failedLine);
        Assert.Contains("Title", failedLine);
    }

    [Fact]
    public async Task Business_key_import_writes_mapped_columns_and_defaults_and_keeps_existing_values()
    {
        var existing = _g.AddOrder("Old", "A-100", 10, 1);
        var path = Path.Combine(_g.TempDir, "mapped.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Orders");
            object[][] cells = [["No", "Name", "Amount", "Customer"], ["A-100", "New", 12.5, "Fabrikam"], ["B-200", "Second", 20, "Fabrikam"]];
            for (var r = 0; r < cells.Length; r++)
                for (var c = 0; c < cells[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(cells[r][c]);
            wb.SaveAs(path);
        }
        // Because ReplaceExistingValues is off, the matched A-100 item must keep its Title and
        // customer even though the file holds other values.
        var options = new BusinessImportOptions
        {
            BusinessKeyColumns = ["OrderNo"], DuplicatePolicy = DuplicateRecordPolicy.UpdateExisting,
            DefaultValues = new() { ["Paid"] = true }, // ReplaceExistingValues stays off, as on the options page
        };
        // "Amount" is left at "(Do not import)", so the wizard's mapping for the file does not name it.
        var mappings = new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            [path] = new Dictionary<string, string> { ["No"] = "OrderNo", ["Name"] = "Title", ["Customer"] = "Customer" },
        };

        // The mapping renames No and Name to OrderNo and Title and leaves Amount out, so the
        // inserted item must have no Amount field.
        var excel = await _g.Import.ImportMergeMappedSourceFilesAsync([path], mappings);
        var resolved = await _g.Import.UpdateLookupStringValuesToLookupIdsAsync(excel, Token, _g.Site.Id, _g.Orders.Id);
        var analysis = await _g.Import.AnalyzeBusinessKeysAsync(resolved, Token, _g.Site.Id, _g.Orders.Id, ["OrderNo"], options);
        var result = await _g.Import.ProcessBusinessKeyAnalysisAsync(analysis, _g.Tokens, importOptions: options);

        Assert.Empty(result.Errors);
        Assert.Equal(("Old", "10", "1"), (_g.Field(existing, "Title"), _g.Field(existing, "Amount"), _g.Field(existing, "CustomerLookupId")));
        var inserted = _g.Orders.Items.Values.Single(i => i.Id != existing).Fields;
        // Paid comes only from DefaultValues and must be written on the insert.
        Assert.Equal(("Second", "true"), (inserted["Title"]?.ToString(), inserted["Paid"]?.ToString()));
        Assert.False(inserted.ContainsKey("Amount"));
    }

    [Fact]
    public async Task Imports_dates_whatever_the_culture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // A culture whose date and number formats differ from the invariant one; the store parses
        // dates with the invariant culture as UTC, so a value sent in the current culture's format
        // could fail or be misread.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("da-DK");
        try
        {
            var row = new ItemInfo { ExcelRowNumber = 2, Fields = new() { ["Title"] = "Dated", ["Due"] = new DateTime(2026, 2, 1) } };
            var result = await _g.Import.ImportExcelDataToSharePointListBatchAsync(
                new() { ["Sheet1"] = [row] }, _g.Tokens, _g.Site.Id, _g.Orders.Id);

            Assert.Equal(0, result.TotalFailedItems);
            Assert.Equal("2026-02-01T00:00:00Z", _g.Field(1, "Due"));
        }
        finally
        {
            // Restoring the culture in finally keeps other tests on the same thread unaffected,
            // even when an assertion fails.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData(ExportFormat.Xlsx)]
    [InlineData(ExportFormat.Csv)]
    public async Task Exports_a_list_and_reads_it_back(ExportFormat format)
    {
        _g.AddOrder("Order 1", "N1", 2.5, 2);
        var export = _g.Provider.GetRequiredService<IExportService>();
        var path = Path.Combine(_g.TempDir, "orders." + format.ToString().ToLowerInvariant());

        var columns = await export.GetExportableColumnsAsync(Token, _g.Site.Id, _g.Orders.Id);
        var result = await export.ExportListAsync(Token, new ExportOptions
        {
            Format = format, SiteId = _g.Site.Id, ListId = _g.Orders.Id, OutputPath = path,
            ColumnNames = ["OrderNo", "Amount", "Paid", "Due", "Customer"],
        });

        // The exportable columns are expected to be the five custom ones, with Title and the
        // built-in columns left out.
        Assert.Equal(new[] { "Amount", "Customer", "Due", "OrderNo", "Paid" }, columns.Select(c => c.Name).Order());
        Assert.Equal(1, result.RowsExported);
        string[][] rows;
        if (format == ExportFormat.Xlsx)
        {
            using var wb = new XLWorkbook(path);
            var ws = wb.Worksheet(1);
            // The Amount cell must hold a real number, not the text "2.5".
            Assert.Equal(2.5, ws.Cell(2, 3).GetDouble());
            rows = ws.RowsUsed().Select(r => r.Cells(1, 6).Select(c => c.GetFormattedString()).ToArray()).ToArray();
        }
        else
        {
            // A plain comma split, which works here because none of the exported values contains a
            // comma.
            rows = File.ReadAllLines(path).Select(l => l.Split(',')).ToArray();
        }

        // The header starts with ID and then uses display names, such as "Order No" for OrderNo.
        Assert.Equal(new[] { "ID", "Order No", "Amount", "Paid", "Due", "Customer" }, rows[0]);
        Assert.Equal(new[] { "1", "N1", "2.5" }, rows[1][..3]);
        // The Customer column exports the stored lookup id 2, not the customer's name.
        Assert.Equal("2", rows[1][5]);
    }

    [Fact]
    public async Task Token_check_calls_graph_me()
    {
        var auth = _g.Provider.GetRequiredService<IAuthenticationService>();

        Assert.True(await auth.ValidateTokenAsync(Token));
        // A blank token must be rejected.
        Assert.False(await auth.ValidateTokenAsync(" "));
    }

    /// <summary>
    /// Calls the callback inline on each Report, unlike Progress&lt;T&gt;, which posts to a
    /// captured synchronization context, so every report has been recorded, in order, by the time
    /// the awaited read returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
