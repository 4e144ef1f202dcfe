using GarveRa.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Tests.Wpf;

public class SharePointListsServiceTests
{
    [Fact]
    public async Task Loads_visible_generic_lists_from_graph_and_answers_from_memory_while_fresh()
    {
        var (graph, siteId) = WpfServiceHost.NewGraph();
        graph.Store.AddList(siteId, "Customers");
        graph.Store.AddList(siteId, "Documents", template: "documentLibrary");
        graph.Store.AddList(siteId, "Hidden Stuff", hidden: true);
        using var sp = WpfServiceHost.Build(graph);
        var service = sp.GetRequiredService<ISharePointListsService>();
        var changed = 0;
        service.ListsChanged += (_, _) => changed++;

        var first = await service.GetOrLoadListsAsync("token");

        var list = Assert.Single(first);
        Assert.Equal(("Customers", siteId, "genericList", false), (list.DisplayName, list.SiteId, list.ListTemplate, list.IsHidden));
        Assert.False(service.IsDataStale);

        graph.Store.AddList(siteId, "Orders");
        Assert.Same(first, await service.GetOrLoadListsAsync("token"));

        service.LastRefreshTime = DateTime.UtcNow - service.CacheExpiration;
        Assert.Equal(["Customers", "Orders"], (await service.GetOrLoadListsAsync("token")).Select(l => l.DisplayName).Order());
        Assert.Equal(2, changed);
    }

    [Fact]
    public async Task Background_refresh_saves_the_lists_per_user_and_only_that_user_hydrates_them()
    {
        var (graph, siteId) = WpfServiceHost.NewGraph();
        graph.Store.AddList(siteId, "Customers");
        using var sp = WpfServiceHost.Build(graph);
        var service = sp.GetRequiredService<ISharePointListsService>();
        var cache = (InMemorySharePointListsCache)sp.GetRequiredService<ISharePointListsCache>();
        var changed = new TaskCompletionSource();
        service.ListsChanged += (_, _) => changed.TrySetResult();

        await service.StartBackgroundRefreshAsync("token", " User@Contoso.com ");
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal("user@contoso.com", cache.Snapshot!.UserKey);
        service.ClearData();
        Assert.Null(service.CurrentSharePointLists);
        Assert.Null(cache.Snapshot);

        cache.Snapshot = new(
            "user@contoso.com", [new() { Id = "1", DisplayName = "Cached" }], DateTimeOffset.UtcNow.AddHours(-1));
        Assert.False(service.TryHydrateFromCache("someone@else.com"));
        Assert.True(service.TryHydrateFromCache("USER@contoso.com"));
        Assert.Equal("Cached", Assert.Single(service.CurrentSharePointLists!).DisplayName);
        Assert.False(service.IsDataStale);
    }
}
