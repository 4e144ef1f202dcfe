using GarveRa.Core.Contracts.Desktop;
using GarveRa.Services.Services.Export;
using GarveRa.Services.Services.File;
using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Models.FuzzyFind;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Duplicates;
using GarveRa.WPF.Services.FuzzyFind;
using GarveRa.WPF.Services.Templates;
using LicensingServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using SharePointGraph;

namespace GarveRa.Tests.Wpf;

/// <summary>
/// The program's service registrations (App.ConfigureServices, without views and view models), with the
/// Graph stand-in on "MicrosoftGraph", the refusing licensing stand-in on "TelrenorDesktopVerify", and
/// in-memory ports for what cannot run here (MSAL sign-in, the DPAPI caches).
/// </summary>
internal static class WpfServiceHost
{
    public const string UserEmail = "user@contoso.onmicrosoft.com";

    // The public signing key the program configures (App.xaml.cs).
    private const string LicensingPublicKeyPemV1 = "-----BEGIN PUBLIC KEY-----MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAn/EbjIjqi7JCZoAzN2FyTxFe3QzCH3cnpsh9sw+jclJ1/zwVuwSL1dHnB25RelJaOv8ci7noNyJKN9Sch+/cZt4Hltx0juWQC7bZJailufyoKLn/0jm/7QXUrB3DD6n1vo5BrTklNpSqWgUU/FcX7uKlDQUbZsY1VOfiVSrTlKmKOqX/N697DZQz0YP5OT7l892Db9mY8ZIa/YE8o0MKFM3SwN9yi/LRHE6f9IRbPhQvsPAeWzw/iHmBiyONEDR0oP6UazjuF0Wji7ZFx1ypeJ+aB4pCnVV0eHOroJGmC9T+TZZvCs8zSOapBSEZsCFqNGmuGavNobtQx/uuvK1Vm4fcHyug7zi4X1D72JMulgENJwwn0aV3V0wU3zYmhBpS6d4/L5WGAp+V3fcSvsIKpjYv61i7zMOidEUwrhTtEZr1oFdMvd+mNLT4rMXZIG1/e8EbNT1k8/0UCYdzibnZa6Xz80/jZVcQtnxrsTgtv3CuSoD+QGbKcMOxKeKuK28dAgMBAAE=-----END PUBLIC KEY-----";

    static WpfServiceHost()
    {
        // User-profile folders (templates, mapping files) go to a temp folder for the test run.
        var root = Directory.CreateTempSubdirectory("garvera-wpf-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
    }

    public static ServiceProvider Build(SharePointGraphHandler graph)
    {
        var configuration = new ConfigurationBuilder().Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();

        services.AddHttpClient("MicrosoftGraph", client => client.BaseAddress = new Uri("https://graph.microsoft.com/v1.0/"))
            .ConfigurePrimaryHttpMessageHandler(() => graph);

        services.AddScoped<GarveRa.Services.Services.Import.IAuthenticationService, GarveRa.Services.Services.Import.AuthenticationService>();
        services.AddScoped<IFileService, FileService>();
        services.AddScoped<IImportService, ImportService>();
        services.AddScoped<IExportService, ExportService>();
        services.AddLicensing(configuration);
        services.AddHttpClient("TelrenorDesktopVerify").ConfigurePrimaryHttpMessageHandler(() => new RefusingLicensingServerHandler());
        services.AddSingleton<IDesktopMicrosoftAuthBridge, DesktopMicrosoftAuthBridge>();
        services.PostConfigure<LicensingClientOptions>(options =>
        {
            options.BaseUrl = "https://dev.api.licensing-service.example";
            options.DesktopSubscriptionVerificationApiKey = "YOUR_DESKTOP_SUBSCRIPTION_VERIFICATION_API_KEY";
            options.SigningPublicKeys = [new LicensingSigningPublicKeyOptions { KeyId = "v1", PublicKeyPem = LicensingPublicKeyPemV1 }];
        });
        services.AddSingleton<GarveRa.WPF.Services.IAuthenticationService, StandInSignIn>();
        services.AddTransient<IAccessTokenProvider, CachedAccessTokenProvider>();
        services.AddSingleton<LicenseStatusPollService>();
        services.AddSingleton<IDesktopLicenseStatusPollSeeder>(sp => sp.GetRequiredService<LicenseStatusPollService>());
        services.AddSingleton<ISubscriptionEntitlementSource>(sp => sp.GetRequiredService<LicenseStatusPollService>());
        services.AddSingleton<ILicensePollSource>(sp => sp.GetRequiredService<LicenseStatusPollService>());

        services.AddScoped<IWizardTemplateService, WizardTemplateService>();
        services.AddSingleton<IExcelDataService, ExcelDataService>();
        services.AddSingleton<ISharePointListsCache, InMemorySharePointListsCache>();
        services.AddSingleton<ISharePointListsService, SharePointListsService>();
        services.AddSingleton<IFuzzyFindItemsCache, InMemoryFuzzyFindItemsCache>();
        services.AddSingleton<IFuzzyFindService, FuzzyFindService>();
        services.AddSingleton<IColumnMappingJsonStore, ColumnMappingJsonStore>();
        services.AddScoped<IDuplicateDetectionService, DuplicateDetectionService>();
        services.AddScoped<IDuplicateResolutionService, DuplicateResolutionService>();
        services.AddSingleton<IDuplicateRollbackCache, InMemoryDuplicateRollbackCache>();
        services.AddSingleton<IDesktopLicenseStatusCache, InMemoryDesktopLicenseStatusCache>();
        return services.BuildServiceProvider();
    }

    /// <summary>A stand-in store with one site; returns the handler and the site id.</summary>
    public static (SharePointGraphHandler Graph, string SiteId) NewGraph()
    {
        var graph = new SharePointGraphHandler();
        return (graph, graph.Store.AddSite("Sales").Id);
    }
}

/// <summary>Stands in for MSAL sign-in: one signed-in user with a Graph token.</summary>
internal sealed class StandInSignIn : GarveRa.WPF.Services.IAuthenticationService
{
    private const string Token = "stand-in-graph-token";

    public bool IsInitialized => true;

    public event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged { add { } remove { } }

    public Task InitializeAsync() => Task.CompletedTask;

    public Task<AuthenticationResult> SignInAsync(CancellationToken cancellationToken) => Task.FromResult(Result());

    public Task<AuthenticationResult?> SignInSilentAsync() => Task.FromResult<AuthenticationResult?>(Result());

    public Task SignOutAsync() => Task.CompletedTask;

    public Task<string?> GetAccessTokenAsync() => Task.FromResult<string?>(Token);

    public Task<bool> IsUserSignedInAsync() => Task.FromResult(true);

    public Task<string?> GetUserDisplayNameAsync() => Task.FromResult<string?>("Stand-in User");

    public Task<string?> GetUserEmailAsync() => Task.FromResult<string?>(WpfServiceHost.UserEmail);

    public void Dispose()
    {
    }

    private static AuthenticationResult Result() =>
        new(Token, false, "uid", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow.AddHours(1), "tenant", null, null,
            ["Sites.ReadWrite.All"], Guid.NewGuid());
}

internal sealed class InMemorySharePointListsCache : ISharePointListsCache
{
    public SharePointListsCacheSnapshot? Snapshot { get; set; }

    public SharePointListsCacheSnapshot? Load() => Snapshot;

    public void Save(SharePointListsCacheSnapshot snapshot) => Snapshot = snapshot;

    public void Clear() => Snapshot = null;
}

internal sealed class InMemoryFuzzyFindItemsCache : IFuzzyFindItemsCache
{
    private FuzzyFindCacheSnapshot? _snapshot;

    public FuzzyFindCacheSnapshot? Load() => _snapshot;

    public void Save(FuzzyFindCacheSnapshot snapshot) => _snapshot = snapshot;

    public void Clear() => _snapshot = null;
}

internal sealed class InMemoryDesktopLicenseStatusCache : IDesktopLicenseStatusCache
{
    private DesktopLicenseStatusCacheSnapshot? _snapshot;

    public DesktopLicenseStatusCacheSnapshot? Load() => _snapshot;

    public void Save(DesktopLicenseStatusCacheSnapshot snapshot) => _snapshot = snapshot;

    public void Clear() => _snapshot = null;
}

/// <summary>Rollback snapshots kept in memory, keyed by a made-up path.</summary>
internal sealed class InMemoryDuplicateRollbackCache : IDuplicateRollbackCache
{
    public Dictionary<string, DuplicateRollbackSnapshot> Files { get; } = new();

    public Task<string> SaveSnapshotAsync(DuplicateRollbackSnapshot snapshot, CancellationToken cancellationToken)
    {
        var path = $"snapshot-{Guid.NewGuid():N}.bin";
        Files[path] = snapshot;
        return Task.FromResult(path);
    }

    public Task<DuplicateRollbackSnapshot?> LoadAsync(string path, CancellationToken cancellationToken) =>
        Task.FromResult(Files.GetValueOrDefault(path));

    public Task<IReadOnlyList<DuplicateRollbackSnapshot>> ListAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<DuplicateRollbackSnapshot>>(Files.Values.ToList());

    public Task<IReadOnlyList<DuplicateRollbackSnapshotEntry>> ListWithPathsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<DuplicateRollbackSnapshotEntry>>(Files.Select(f => new DuplicateRollbackSnapshotEntry(f.Value, f.Key)).ToList());

    public void Delete(string path) => Files.Remove(path);
}
