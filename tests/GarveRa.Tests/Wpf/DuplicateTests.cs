/*
 * Tests duplicate detection, resolution and rollback against a Graph handler built by
 * WpfServiceHost. ScanAsync seeds a Customers list with seven items whose Code values repeat with
 * different case and whitespace, then scans that list on Code. It returns the provider, handler,
 * ids and groups, and each test disposes the returned provider. The groups feed the deletion
 * planner and the resolution service, and their items become snapshots that are merged, trimmed
 * and turned back into create payloads.
 */
using System.Text.Json;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Services.Duplicates;
using Microsoft.Extensions.DependencyInjection;
using SharePointGraph;

namespace GarveRa.Tests.Wpf;

public class DuplicateTests
{
    private const string Token = "stand-in-graph-token";

    private static async Task<(ServiceProvider Sp, SharePointGraphHandler Graph, string SiteId, string ListId, IReadOnlyList<DuplicateGroup> Groups)> ScanAsync()
    {
        var (graph, siteId) = WpfServiceHost.NewGraph();
        var listId = graph.Store.AddList(siteId, "Customers").Id;
        graph.Store.AddColumn(siteId, listId, "Code", ColumnKind.Text);
        // "A1", "a1 " and "A1" are expected to form one group through trimming and case folding,
        // and the two "B2" rows form another. "C3" stands alone, and Fay's empty code is skipped.
        foreach (var (title, code) in new[] { ("Ann", "A1"), ("Ann B", "a1 "), ("Bob", "B2"), ("Cy", "A1"), ("Dee", "C3"), ("Eve", "B2"), ("Fay", "") })
        {
            graph.Store.AddItem(siteId, listId, new Dictionary<string, object?> { ["Title"] = title, ["Code"] = code });
        }

        var sp = WpfServiceHost.Build(graph);
        var columns = await sp.GetRequiredService<IImportService>().GetListColumnsAsync(Token, siteId, listId);
        var selection = new DuplicateBusinessKeySelection
        {
            SiteId = siteId, ListId = listId, ListName = "Customers", SelectedColumns = columns.Where(c => c.Name == "Code").ToList(),
        };
        var groups = await sp.GetRequiredService<IDuplicateDetectionService>().ScanAsync(
            [selection], new DuplicateScanOptions { ComparisonMode = DuplicateComparisonMode.WithinEachList }, null, CancellationToken.None);
        return (sp, graph, siteId, listId, groups);
    }

    private static string Title(DuplicateCandidateItem item) => item.FieldValues["Title"]?.ToString() ?? string.Empty;

    [Fact]
    public async Task Scan_groups_items_by_trimmed_case_insensitive_business_key_and_skips_empty_keys()
    {
        var (sp, graph, siteId, listId, groups) = await ScanAsync();
        using var _ = sp;

        // Display keys are "A1" and "B2" rather than the raw "a1 ", and the items in a group keep
        // the list's order.
        Assert.Equal(["A1", "B2"], groups.Select(g => g.BusinessKeyDisplay));
        Assert.Equal(["Ann", "Ann B", "Cy"], groups[0].Items.Select(Title));
        // The default action is KeepSelected, with a keeper already chosen from the group's own
        // items.
        Assert.All(groups, g => Assert.Equal(DuplicateResolutionAction.KeepSelected, g.ResolutionAction));
        Assert.All(groups, g => Assert.Contains(g.SelectedItemToKeep!, g.Items));

        // With two key columns, rows blank in both still have an empty key and are skipped.
        graph.Store.AddItem(siteId, listId, new Dictionary<string, object?> { ["Title"] = "Gus", ["Code"] = "" });
        var code = (await sp.GetRequiredService<IImportService>().GetListColumnsAsync(Token, siteId, listId)).Single(c => c.Name == "Code");
        var twoKeys = new DuplicateBusinessKeySelection
        {
            SiteId = siteId, ListId = listId, ListName = "Customers", SelectedColumns = [code, new() { Name = "Region", DisplayName = "Region" }],
        };
        var twoKeyGroups = await sp.GetRequiredService<IDuplicateDetectionService>().ScanAsync(
            [twoKeys], new DuplicateScanOptions { ComparisonMode = DuplicateComparisonMode.WithinEachList }, null, CancellationToken.None);
        Assert.Equal(["A1 | ", "B2 | "], twoKeyGroups.Select(g => g.BusinessKeyDisplay));
    }

    [Fact]
    public async Task Resolve_deletes_the_planned_items_except_keepers_and_skipped_keys()
    {
        var (sp, graph, siteId, listId, groups) = await ScanAsync();
        using var _ = sp;
        var a1 = groups[0];
        // Cy becomes the keeper of A1, and B2 switches to KeepOldest.
        a1.SelectedItemToKeep = a1.Items.Single(i => Title(i) == "Cy");
        groups[1].ResolutionAction = DuplicateResolutionAction.KeepOldest;
        var skipped = a1.Items.Single(i => Title(i) == "Ann B");

        // KeepSelected plans to delete every item except the keeper. KeepOldest keeps Bob, who was
        // added before Eve, so only Eve is planned.
        Assert.Equal(["Ann", "Ann B"], DuplicateDeletionPlanner.GetItemsToDelete(a1).Select(Title));
        Assert.Equal(["Eve"], DuplicateDeletionPlanner.GetItemsToDelete(groups[1]).Select(Title));

        var results = await sp.GetRequiredService<IDuplicateResolutionService>().ResolveAsync(
            groups, null, CancellationToken.None, skipItemKeys: new HashSet<(string, string, string)> { (skipped.SiteId, skipped.ListId, skipped.ItemId) });

        Assert.All(results, r => Assert.True(r.Success, r.ErrorMessage));
        Assert.Equal(2, results.Count);
        var left = graph.Store.List(siteId, listId).Items.Values.Select(i => i.Fields["Title"]!.ToString());
        // The remaining items, in Store order, are the skipped Ann B, the two keepers and the
        // items that were never grouped.
        Assert.Equal(["Ann B", "Bob", "Cy", "Dee", "Fay"], left);
    }

    [Fact]
    public async Task Rollback_snapshot_merges_and_trims_by_key_and_its_item_restores_into_the_list()
    {
        var (sp, graph, siteId, listId, groups) = await ScanAsync();
        using var _ = sp;
        // Cast to the in-memory cache so that saved snapshots can be inspected through Files.
        var cache = (InMemoryDuplicateRollbackCache)sp.GetRequiredService<IDuplicateRollbackCache>();
        // Each snapshot adds id, @odata.etag and Modified to the fields; the restore payload later
        // is expected to drop these.
        DuplicateSnapshotItem Snap(DuplicateCandidateItem c) => new()
        {
            SiteId = c.SiteId, ListId = c.ListId, ListName = c.ListName, ItemId = c.ItemId,
            FieldsJson = JsonSerializer.Serialize(new Dictionary<string, object?>(c.FieldValues) { ["id"] = c.ItemId, ["@odata.etag"] = "\"1\"", ["Modified"] = "2020-01-01T00:00:00Z" }),
        };
        var items = groups[0].Items.Select(Snap).ToList();

        // The first save has no earlier snapshot (null). The second merges with the first, and
        // items[1], present in both, is kept once, giving three items.
        var first = await DuplicateRollbackSnapshotHelper.MergeAndSaveSnapshotAsync(cache, null, new DuplicateRollbackSnapshot { Items = [items[0], items[1]] }, CancellationToken.None);
        var merged = await DuplicateRollbackSnapshotHelper.MergeAndSaveSnapshotAsync(cache, first, new DuplicateRollbackSnapshot { Items = [items[1], items[2]] }, CancellationToken.None);
        Assert.Equal(3, cache.Files[merged!].Items.Count);

        var deleted = items[0];
        var trimmed = await DuplicateRollbackSnapshotHelper.TrimAndResaveSnapshotAsync(
            cache, merged, [(deleted.SiteId.ToUpperInvariant(), deleted.ListId, deleted.ItemId)], CancellationToken.None);
        var kept = Assert.Single(Assert.Single(cache.Files).Value.Items);
        Assert.Equal(trimmed, cache.Files.Keys.Single());

        // Only Code and Title remain in the create payload. The id returned by CreateListItemAsync
        // is parsed as an int to read the restored item from the Store.
        var payload = DuplicateRestoreFieldMapper.ToRestoreCreatePayload(kept.FieldsJson);
        Assert.Equal(["Code", "Title"], payload.Keys.Order());
        var newId = await sp.GetRequiredService<IImportService>().CreateListItemAsync(Token, siteId, listId, payload);
        Assert.Equal("Ann", graph.Store.List(siteId, listId).Items[int.Parse(newId)].Fields["Title"]!.ToString());
    }
}
