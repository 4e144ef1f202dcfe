/*
 * Builds a container whose named HTTP client sends its requests to a SharePointGraphHandler in the
 * same process, so Graph calls made by the import service are answered from that handler's Store.
 * It seeds a Sales site with a Customers list of two titled items and an Orders list with text,
 * number, boolean, date and lookup columns. Tests read the seeded ids from Site, Customers and
 * Orders, add orders with AddOrder and read values back with Field. Tokens always returns the
 * Token constant.
 */
using GarveRa.Services.Services.Export;
using GarveRa.Services.Services.File;
using GarveRa.Services.Services.Import;
using Microsoft.Extensions.DependencyInjection;
using SharePointGraph;

namespace GarveRa.Tests.SharePoint;

/// <summary>
/// The library's services registered as App.ConfigureServices does, with the Graph stand-in as the
/// primary handler of the named client "MicrosoftGraph", plus a seeded site holding the lists the tests use.
/// </summary>
public sealed class GraphServices : IDisposable
{
    public const string Token = "stand-in-token";

    /// <summary>
    /// One handler instance serves the whole container, because the primary-handler factory returns
    /// this same object, so tests seed and inspect the same Store that the client talks to.
    /// </summary>
    public SharePointGraphHandler Graph { get; } = new();
    public ServiceProvider Provider { get; }
    /// <summary>
    /// Resolved from the root provider on every access; because the service is scoped, this yields
    /// the same instance for the provider's lifetime.
    /// </summary>
    public IImportService Import => Provider.GetRequiredService<IImportService>();
    public IAccessTokenProvider Tokens { get; } = new FixedTokenProvider();
    public SiteEntry Site { get; }
    public ListEntry Customers { get; }
    public ListEntry Orders { get; }
    public string TempDir { get; } = Directory.CreateTempSubdirectory("garvera-sp-").FullName;

    public GraphServices()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient("MicrosoftGraph", client =>
        {
            client.BaseAddress = new Uri("https://graph.microsoft.com/v1.0/");
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = TimeSpan.FromMinutes(5);
        }).ConfigurePrimaryHttpMessageHandler(() => Graph);
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<IFileService, FileService>();
        services.AddScoped<IImportService, ImportService>();
        services.AddScoped<IExportService, ExportService>();
        Provider = services.BuildServiceProvider();

        Site = Graph.Store.AddSite("Sales");
        Customers = Graph.Store.AddList(Site.Id, "Customers");
        // Contoso is added before Fabrikam; AddItem returns each new item's id, and AddOrder's
        // customerId refers to these Customers ids.
        foreach (var name in new[] { "Contoso", "Fabrikam" })
            Graph.Store.AddItem(Site.Id, Customers.Id, new Dictionary<string, object?> { ["Title"] = name });
        Orders = Graph.Store.AddList(Site.Id, "Orders");
        Graph.Store.AddColumn(Site.Id, Orders.Id, "OrderNo", ColumnKind.Text, displayName: "Order No");
        Graph.Store.AddColumn(Site.Id, Orders.Id, "Amount", ColumnKind.Number);
        Graph.Store.AddColumn(Site.Id, Orders.Id, "Paid", ColumnKind.Boolean);
        Graph.Store.AddColumn(Site.Id, Orders.Id, "Due", ColumnKind.DateTime);
        // The lookup column targets the Customers list, and AddOrder writes its value to the field
        // CustomerLookupId.
        Graph.Store.AddColumn(Site.Id, Orders.Id, "Customer", ColumnKind.Lookup, lookupListId: Customers.Id);
    }

    /// <summary>
    /// Returns the id the Store assigns to the new order. Paid and Due are the same for every
    /// order.
    /// </summary>
    public int AddOrder(string title, string orderNo, double amount, int customerId) =>
        Graph.Store.AddItem(Site.Id, Orders.Id, new Dictionary<string, object?>
        {
            ["Title"] = title, ["OrderNo"] = orderNo, ["Amount"] = amount, ["Paid"] = true,
            ["Due"] = "2026-03-01T00:00:00Z", ["CustomerLookupId"] = customerId,
        });

    /// <summary>The stored value of a field of an Orders item, as text.</summary>
    public string? Field(int itemId, string name) => Orders.Items[itemId].Fields[name]?.ToString();

    public void Dispose()
    {
        Provider.Dispose();
        Directory.Delete(TempDir, recursive: true);
    }

    /// <summary>
    /// Returns the Token constant for every call, so these services never need a sign-in.
    /// </summary>
    private sealed class FixedTokenProvider : IAccessTokenProvider
    {
        public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(Token);
    }
}
