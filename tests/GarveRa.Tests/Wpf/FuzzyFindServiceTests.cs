using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.FuzzyFind;
using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Tests.Wpf;

public class FuzzyFindServiceTests
{
    [Fact]
    public async Task Search_over_downloaded_items_ranks_by_score_and_caps_at_the_free_limit()
    {
        var (graph, siteId) = WpfServiceHost.NewGraph();
        var listId = graph.Store.AddList(siteId, "Contacts").Id;
        foreach (var title in new[] { "Anna Smith", "Bob Smith", "Cara Smith", "Dan Smith", "Eve Smith", "Finn Smith", "Jon Smyth", "Zed Quill" })
        {
            graph.Store.AddItem(siteId, listId, new Dictionary<string, object?> { ["Title"] = title });
        }

        using var sp = WpfServiceHost.Build(graph);
        await sp.GetRequiredService<ISharePointListsService>().GetOrLoadListsAsync("stand-in-graph-token");
        var fuzzy = sp.GetRequiredService<IFuzzyFindService>();
        await fuzzy.StartBackgroundDownloadAsync(sp.GetRequiredService<IAccessTokenProvider>(), WpfServiceHost.UserEmail);
        Assert.Equal(8, fuzzy.CachedItemsCount);

        var cap = sp.GetRequiredService<ILicenseService>().GetLimit(LicenseLimit.MaxFuzzyFindResults);
        Assert.Equal(5, cap);
        var capped = await fuzzy.SearchAsync("smith", cap!.Value);
        Assert.Equal(5, capped.Count);
        Assert.All(capped, r => Assert.Equal((100, "Title", "Contacts"), (r.Score, r.MatchedField, r.ListDisplayName)));

        var all = await fuzzy.SearchAsync("smith", 100);
        Assert.Equal(all.Select(r => r.Score).OrderDescending(), all.Select(r => r.Score));
        Assert.Equal("Jon Smyth", all[6].MatchedValue);
    }
}
