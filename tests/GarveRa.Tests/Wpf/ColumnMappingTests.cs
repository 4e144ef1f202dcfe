/*
 * Tests two WPF-side mapping helpers against a Graph handler built by WpfServiceHost. The first
 * suggests a list field for each file header, using columns fetched through the import service.
 * The second stores a column-mapping document as JSON under an id built from the file path, site
 * and list, then reads it back and deletes it.
 */
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using SharePointGraph;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Tests.Wpf;

public class ColumnMappingTests
{
    [Fact]
    public async Task Suggests_one_column_per_header_by_name_and_skips_read_only_and_distant_names()
    {
        var (graph, siteId) = WpfServiceHost.NewGraph();
        var customers = graph.Store.AddList(siteId, "Customers").Id;
        var orders = graph.Store.AddList(siteId, "Orders").Id;
        graph.Store.AddColumn(siteId, orders, "Code", ColumnKind.Text, displayName: "Order Code");
        graph.Store.AddColumn(siteId, orders, "Amount", ColumnKind.Number);
        graph.Store.AddColumn(siteId, orders, "Customer", ColumnKind.Lookup, lookupListId: customers);
        using var sp = WpfServiceHost.Build(graph);
        var columns = await sp.GetRequiredService<IImportService>().GetListColumnsAsync("stand-in-graph-token", siteId, orders);

        // "TITLE" is expected to match Title regardless of case, "order-code" the display name
        // "Order Code", and "Amount (EUR)" the column Amount. The Customer header maps to the
        // lookup's CustomerLookupId key. "Created", "Custmr" and the blank header get no entry.
        var suggestions = ColumnMappingSuggestionService.BuildSuggestions(
            columns, ["TITLE", "order-code", "Amount (EUR)", "Customer", "Created", "Custmr", " "]);

        Assert.Equal(
            new Dictionary<string, string> { ["TITLE"] = "Title", ["order-code"] = "Code", ["Amount (EUR)"] = "Amount", ["Customer"] = "CustomerLookupId" },
            suggestions);
    }

    [Fact]
    public void Mapping_file_round_trips_under_its_mapping_id_and_is_deleted()
    {
        using var sp = WpfServiceHost.Build(WpfServiceHost.NewGraph().Graph);
        var store = sp.GetRequiredService<IColumnMappingJsonStore>();
        // A fresh GUID file name keeps the id distinct from other runs.
        var id = ColumnMappingIdHelper.BuildMappingId(Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.xlsx"), "site-1", "list-1");
        var document = new ColumnMappingFileDocument
        {
            Version = 0,
            Rows = [new() { FileColumnHeader = "Amount (EUR)", SharePointFieldKey = "Amount", TargetSharePointColumnType = SharePointColumnType.Number }],
        };

        store.Write(id, document);

        // The file path is expected to start with the XDG_DATA_HOME folder, so that variable must
        // be set before this test runs.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, ColumnMappingJsonStore.GetFilePathForId(id));
        Assert.True(store.TryRead(id, out var read));
        Assert.Equal((1, id, "Amount", SharePointColumnType.Number), (read!.Version, read.MappingId, read.Rows[0].SharePointFieldKey, read.Rows[0].TargetSharePointColumnType));
        // Ids are matched case-sensitively, so the upper-cased id finds nothing.
        Assert.False(store.TryRead(id.ToUpperInvariant(), out _));
        store.DeleteByMappingId(id);
        Assert.False(store.TryRead(id, out _));
    }
}
