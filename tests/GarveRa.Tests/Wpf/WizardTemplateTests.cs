using System.Collections.ObjectModel;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Tests.Wpf;

public class WizardTemplateTests
{
    private static DuplicateGroup Group(string key, params string[] itemIds) => new()
    {
        BusinessKeyDisplay = key, BusinessKeyNormalized = key,
        Items = new ObservableCollection<DuplicateCandidateItem>(itemIds.Select(id => new DuplicateCandidateItem { ListId = "L1", ItemId = id })),
    };

    [Fact]
    public async Task Deduplication_template_is_saved_listed_applied_to_a_new_scan_and_deleted()
    {
        var (graph, siteId) = WpfServiceHost.NewGraph();
        graph.Store.AddList(siteId, "Customers");
        using var sp = WpfServiceHost.Build(graph);
        var lists = await sp.GetRequiredService<ISharePointListsService>().GetOrLoadListsAsync("stand-in-graph-token");
        var templates = sp.GetRequiredService<IWizardTemplateService>();

        var scanned = Group("A1", "1", "2", "3");
        scanned.SelectedItemToKeep = scanned.Items[2];
        var data = new DuplicateWizardData(NullLogger<DuplicateWizardData>.Instance)
        {
            SelectedLists = lists,
            BusinessKeyColumnsByList = new() { [lists[0].Id] = [new ColumnInfo { Name = "Code", DisplayName = "Code" }] },
            Groups = [scanned, Group("B2", "4", "5")],
        };
        data.Groups[1].ResolutionAction = DuplicateResolutionAction.KeepAll;
        var name = $"Weekly {Guid.NewGuid():N}";
        await templates.SaveAsync(WizardTemplateSnapshots.BuildDeduplicationTemplate(data, $" {name} ", Guid.NewGuid(), DateTime.UtcNow, DateTime.UtcNow));

        var saved = Assert.Single(await templates.LoadDeduplicationTemplatesAsync(), t => t.Name == name);
        Assert.True(templates.NameExists(name.ToUpperInvariant(), WizardTemplateKind.Deduplication));
        Assert.False(templates.NameExists(name, WizardTemplateKind.Import));
        Assert.NotNull(WizardTemplateSnapshots.TryResolveSharePointList(sp.GetRequiredService<ISharePointListsService>(), saved.SelectedLists[0]));
        Assert.Equal("Code", saved.BusinessKeyColumnsByListId[lists[0].Id].Single().InternalName);

        var rescanned = new[] { Group("A1", "1", "2", "3"), Group("B2", "4", "5"), Group("C3", "6", "7") };
        Assert.True(WizardTemplateSnapshots.ApplyGroupResolutions(rescanned, saved.GroupResolutions));
        Assert.Equal("3", rescanned[0].SelectedItemToKeep!.ItemId);
        Assert.Equal(DuplicateResolutionAction.KeepAll, rescanned[1].ResolutionAction);
        Assert.Null(rescanned[2].SelectedItemToKeep);

        await templates.DeleteAsync(saved.Id, WizardTemplateKind.Deduplication);
        Assert.DoesNotContain(await templates.LoadDeduplicationTemplatesAsync(), t => t.Id == saved.Id);
    }
}
