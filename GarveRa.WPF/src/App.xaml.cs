/*
 * Boots the WPF desktop application. OnStartup layers JSON configuration by environment, registers
 * services, view models and the main window in a dependency-injection container, and exits early
 * if another instance is already running. Otherwise authentication is initialized asynchronously
 * and a silent sign-in is tried; the main window is then created on the dispatcher, and licensing
 * starts only when a session was restored. The static helpers reach the single App through
 * Application.Current, so view models can open windows, start or reset licensing, or fetch the
 * container. OnExit disposes the single-instance and poll services before the container and then
 * flushes the log.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Services.Services.File;
using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Export;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Duplicates;
using GarveRa.WPF.Services.FuzzyFind;
using GarveRa.WPF.Services.Templates;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Export;
using Serilog;
using Telerik.Windows.Controls;
using GarveRa.WPF.ViewModels;
using GarveRa.WPF.ViewModels.Duplicates;
using GarveRa.WPF.ViewModels.Delete;
using GarveRa.WPF.Models.Delete;

namespace GarveRa.WPF;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// These licensing values are not read from configuration. The PostConfigure call in
    /// ConfigureServices writes them onto LicensingClientOptions after all other option setup, so
    /// they override any appsettings values.
    /// </summary>
    private const string LicensingBaseUrl = "https://dev.api.licensing-service.example";
    private const string LicensingSigningKeyIdV1 = "v1";
    private const string LicensingPublicKeyPemV1 = "-----BEGIN PUBLIC KEY-----MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAn/EbjIjqi7JCZoAzN2FyTxFe3QzCH3cnpsh9sw+jclJ1/zwVuwSL1dHnB25RelJaOv8ci7noNyJKN9Sch+/cZt4Hltx0juWQC7bZJailufyoKLn/0jm/7QXUrB3DD6n1vo5BrTklNpSqWgUU/FcX7uKlDQUbZsY1VOfiVSrTlKmKOqX/N697DZQz0YP5OT7l892Db9mY8ZIa/YE8o0MKFM3SwN9yi/LRHE6f9IRbPhQvsPAeWzw/iHmBiyONEDR0oP6UazjuF0Wji7ZFx1ypeJ+aB4pCnVV0eHOroJGmC9T+TZZvCs8zSOapBSEZsCFqNGmuGavNobtQx/uuvK1Vm4fcHyug7zi4X1D72JMulgENJwwn0aV3V0wU3zYmhBpS6d4/L5WGAp+V3fcSvsIKpjYv61i7zMOidEUwrhTtEZr1oFdMvd+mNLT4rMXZIG1/e8EbNT1k8/0UCYdzibnZa6Xz80/jZVcQtnxrsTgtv3CuSoD+QGbKcMOxKeKuK28dAgMBAAE=-----END PUBLIC KEY-----";
    private const string DesktopSubscriptionVerificationApiKey = "YOUR_DESKTOP_SUBSCRIPTION_VERIFICATION_API_KEY";
    /// <summary>
    /// Null until OnStartup builds the container. The static helpers check for null and do nothing,
    /// or return null, before then.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// ConfigureServices and GetDynamicLogPath read this with the null-forgiving operator, so
    /// OnStartup must build it before either of them runs.
    /// </summary>
    private IConfiguration? _configuration;

    public App()
    {
        // Set before InitializeComponent, which loads App.xaml and its resources, so the theme is
        // already in place when they are created.
        StyleManager.ApplicationTheme = new Windows11Theme();
        InitializeComponent();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Fixes Telerik control localization to US English, whatever the culture of the machine.
        LocalizationManager.DefaultCulture = new System.Globalization.CultureInfo("en-US");

        // Build configuration first
        var basePath = AppContext.BaseDirectory;
        // DOTNET_ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT, and with neither set the name is
        // Production. For example, DOTNET_ENVIRONMENT=Development loads
        // appsettings.Development.json and then appsettings.Development.local.json.
        var environment =
            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? "Production";

        // Later files override keys from earlier ones. The base appsettings.json is required and
        // the build throws if it is missing; the other two files are optional. The Serilog logger
        // below reads this configuration once, when it is built.
        _configuration = new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"appsettings.{environment}.local.json", optional: true, reloadOnChange: true)
            .Build();

        // Setup DI container
        var services = new ServiceCollection();
        // ConfigureServices also replaces the global Serilog logger, so logging only works after
        // this call.
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // The single-instance check runs before any window or authentication work. A second launch
        // hands focus to the running instance, shuts down, and returns so that no bootstrap
        // starts.
        var singleInstance = _serviceProvider.GetRequiredService<ISingleInstanceService>();
        if (!singleInstance.IsSingleInstance())
        {
            singleInstance.BringExistingInstanceToForeground();
            Shutdown();
            return;
        }

        StartWithAuthenticationBootstrap();
    }

    private void StartWithAuthenticationBootstrap()
    {
        // The task is discarded, so OnStartup returns without waiting. The async method catches
        // and logs its own exceptions.
        _ = StartWithAuthenticationBootstrapAsync();
    }

    private async Task StartWithAuthenticationBootstrapAsync()
    {
        var logger = _serviceProvider!.GetRequiredService<ILogger<App>>();
        try
        {
            var authenticationService = _serviceProvider.GetRequiredService<GarveRa.WPF.Services.IAuthenticationService>();
            // InitializeAsync must finish before SignInSilentAsync is called on the same singleton
            // service.
            await authenticationService.InitializeAsync();

            var silentResult = await authenticationService.SignInSilentAsync();
            // Window creation goes through the dispatcher, so it runs on the UI thread whichever
            // thread the awaits resumed on.
            await Dispatcher.InvokeAsync(() =>
            {
                CreateNewMainWindow();

                // A null result means no cached session. The window still opens, and licensing is
                // left for a later call to StartDesktopLicensingAfterSignIn.
                if (silentResult != null)
                {
                    logger.LogInformation("Restored session from token cache for user: {User}", silentResult.Account?.Username);
                    StartDesktopLicensingAfterSignIn();
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure in initialization or silent sign-in still opens the main window, without
            // a session and without starting licensing.
            logger.LogError(ex, "Startup authentication bootstrap failed");
            await Dispatcher.InvokeAsync(() => CreateNewMainWindow());
        }
    }

    /// <summary>
    /// Only removes the handler that CreateNewMainWindow attached. Closing a window triggers no
    /// other work here.
    /// </summary>
    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            window.Closed -= OnMainWindowClosed;
        }
    }

    /// <summary>
    /// Builds the global Serilog logger from _configuration, so OnStartup must assign
    /// _configuration first. No scope is created in this file, so scoped services resolved from the
    /// root provider live as long as the provider does.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        // Configuration
        services.AddSingleton(_configuration!);


        // Serilog from configuration with dynamic LocalApplicationData path
        var dynamicLogPath = GetDynamicLogPath();
        // Sinks and levels come from the Serilog configuration section. A daily rolling file at
        // the LocalApplicationData path is added on top, capped at 1 GB per file and 31 retained
        // files.
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(_configuration!)
            .WriteTo.File(dynamicLogPath,
                rollingInterval: Serilog.RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824, // 1 GB per file
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}")
            .CreateLogger();
        // ClearProviders drops the default providers, so ILogger output goes only to Serilog.
        // dispose: false leaves the global logger open for Log.CloseAndFlush in OnExit.
        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddSerilog(Log.Logger, dispose: false);
        });

        // HttpClient factory with default configuration
        services.AddHttpClient("MicrosoftGraph", client =>
        {
            // Relative request URIs from this named client resolve under the Graph v1.0 root. The
            // trailing slash matters: without it, combining would replace the "v1.0" segment.
            client.BaseAddress = new Uri("https://graph.microsoft.com/v1.0/");
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Replaces the HttpClient default timeout of 100 seconds.
            client.Timeout = TimeSpan.FromMinutes(5);
        });

        // Application Services Api
        services.AddScoped<GarveRa.Services.Services.Import.IAuthenticationService, GarveRa.Services.Services.Import.AuthenticationService>();
        services.AddScoped<IFileService, FileService>();
        services.AddScoped<IImportService, ImportService>();
        services.AddScoped<IExportService, ExportService>();
        services.AddLicensing(_configuration!);
        // The licensing server's API is not in the repo: its stand-in refuses every call, so the program stays on the Free plan.
        services.AddHttpClient("TelrenorDesktopVerify").ConfigurePrimaryHttpMessageHandler(() => new LicensingServer.RefusingLicensingServerHandler());
        services.AddSingleton<IImportFileAccessProbe, ImportFileAccessProbe>();
        services.AddSingleton<IDesktopMicrosoftAuthBridge, DesktopMicrosoftAuthBridge>();

        services.PostConfigure<LicensingClientOptions>(options =>
        {
            options.BaseUrl = LicensingBaseUrl;
            options.DesktopSubscriptionVerificationApiKey = DesktopSubscriptionVerificationApiKey;
            // Assigning the list replaces any signing keys bound from configuration rather than
            // adding to them.
            options.SigningPublicKeys =
            [
                new LicensingSigningPublicKeyOptions
                {
                    KeyId = LicensingSigningKeyIdV1,
                    PublicKeyPem = LicensingPublicKeyPemV1
                }
            ];
        });
        // A singleton, so the startup bootstrap, the window factory and later callers all share
        // one authentication instance.
        services.AddSingleton<GarveRa.WPF.Services.IAuthenticationService, GarveRa.WPF.Services.AuthenticationService>();
        services.AddTransient<IAccessTokenProvider, CachedAccessTokenProvider>();
        // The concrete service is registered once and the three interfaces forward to it. Seeding,
        // entitlement checks and poll consumers therefore share one state. Registering each
        // interface straight to the type would create separate instances.
        services.AddSingleton<LicenseStatusPollService>();
        services.AddSingleton<IDesktopLicenseStatusPollSeeder>(sp => sp.GetRequiredService<LicenseStatusPollService>());
        services.AddSingleton<ISubscriptionEntitlementSource>(sp => sp.GetRequiredService<LicenseStatusPollService>());
        services.AddSingleton<ILicensePollSource>(sp => sp.GetRequiredService<LicenseStatusPollService>());

        // Application Services
        services.AddScoped<IFileManagerService, FileManagerService>();
        services.AddScoped<IConfigurationService, ConfigurationService>();
        services.AddScoped<IWizardTemplateService, WizardTemplateService>();
        services.AddScoped<INavigationService, NavigationService>();
        services.AddScoped<ILogFileService, LogFileService>();
        services.AddSingleton<IExcelDataService, ExcelDataService>();
        services.AddScoped<ISharePointColumnService, SharePointColumnService>();
        services.AddSingleton<ISharePointListsCache, ProtectedFileSharePointListsCache>();
        services.AddSingleton<ISharePointListsService, SharePointListsService>();
        services.AddTransient<ISharePointListCatalogPresenter, SharePointListCatalogPresenter>();
        services.AddSingleton<IFuzzyFindItemsCache, ProtectedFileFuzzyFindItemsCache>();
        services.AddSingleton<IFuzzyFindService, FuzzyFindService>();
        services.AddSingleton<IWindowsApiService, WindowsApiService>();
        services.AddSingleton<ISingleInstanceService, SingleInstanceService>();

        // Services
        services.AddSingleton<IColumnMappingJsonStore, ColumnMappingJsonStore>();

        // Data and Details Services
        services.AddScoped<WizardData>();
        services.AddScoped<DuplicateWizardData>();
        services.AddScoped<DeleteWizardData>();
        services.AddScoped<RestoreWizardData>();
        services.AddScoped<IDuplicateDetectionService, DuplicateDetectionService>();
        services.AddScoped<IDuplicateResolutionService, DuplicateResolutionService>();
        services.AddSingleton<IDuplicateRollbackCache, ProtectedFileDuplicateRollbackCache>();

        // ViewModels
        services.AddTransient<MainViewModel>();
        services.AddTransient<AuthenticationViewModel>();
        services.AddTransient<FileSelectionViewModel>();
        services.AddTransient<ImportMappingViewModel>();
        services.AddTransient<ImportViewModel>();
        services.AddTransient<SharePointListSelectionViewModel>();
        services.AddTransient<ColumnSelectionViewModel>();
        services.AddTransient<BusinessImportOptionsViewModel>();
        services.AddTransient<ImportConfirmationViewModel>();
        services.AddTransient<ImportExecutionViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<DuplicateManagerViewModel>();
        services.AddTransient<DeleteManagerViewModel>();
        services.AddTransient<DuplicateListSelectionViewModel>();
        services.AddTransient<DuplicateBusinessKeyMappingViewModel>();
        services.AddTransient<DuplicateScanReviewViewModel>();
        services.AddTransient<DuplicateExecutionViewModel>();
        services.AddTransient<DeleteListSelectionViewModel>();
        services.AddTransient<DeleteFilterAndSelectViewModel>();
        services.AddTransient<DeleteExecutionViewModel>();
        services.AddTransient<RestoreManagerViewModel>();

        // Export services + VM
        services.AddSingleton<IExportPreferences, ExportPreferences>();
        services.AddScoped<ExportWizardData>();
        services.AddTransient<ExportManagerViewModel>();
        services.AddTransient<GarveRa.WPF.ViewModels.Export.ExportListSelectionViewModel>();
        services.AddTransient<GarveRa.WPF.ViewModels.Export.ExportColumnsAndRowsViewModel>();
        services.AddTransient<GarveRa.WPF.ViewModels.Export.ExportExecutionViewModel>();

        // Fuzzy find + Restore VMs
        services.AddTransient<FuzzyFindEditViewModel>();
        services.AddTransient<FuzzyFindViewModel>();
        services.AddTransient<GarveRa.WPF.ViewModels.Restore.RestoreSnapshotListViewModel>();
        services.AddTransient<GarveRa.WPF.ViewModels.Restore.RestoreSnapshotItemsViewModel>();

        // Views
        services.AddTransient<GarveRa.WPF.Views.MainWindow>(provider =>
        {
            // The factory makes the view model required but the logger and authentication service
            // optional. GetService returns null for an unregistered type instead of throwing.
            var mainViewModel = provider.GetRequiredService<MainViewModel>();
            var logger = provider.GetService<ILogger<GarveRa.WPF.Views.MainWindow>>();
            var authService = provider.GetService<GarveRa.WPF.Services.IAuthenticationService>();
            return new GarveRa.WPF.Views.MainWindow(mainViewModel, logger, authService);
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // These are disposed explicitly, before the rest of the container. GetService creates the
        // singleton if it was never resolved, for example after a second-instance launch shut down
        // early.
        if (_serviceProvider != null &&
            _serviceProvider.GetService<ISingleInstanceService>() is { } singleInstanceService)
        {
            singleInstanceService.Dispose();
        }

        if (_serviceProvider != null &&
            _serviceProvider.GetService<LicenseStatusPollService>() is { } licensePollService)
        {
            licensePollService.Dispose();
        }

        _serviceProvider?.Dispose();
        // Runs after the container is disposed, because AddSerilog was told not to dispose the
        // global logger.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Allow the session to end normally
        e.Cancel = false;
        base.OnSessionEnding(e);
    }
    public static void ShutdownApplication()
    {
        // Shutdown raises the Exit event, so the cleanup in OnExit runs.
        Application.Current.Shutdown();
    }

    public static void CreateNewMainWindow()
    {
        // Does nothing before the container exists. Each call resolves a new transient window with
        // its own MainViewModel and makes it the application's MainWindow. Any earlier window is
        // not closed here.
        if (Application.Current is App app && app._serviceProvider != null)
        {
            var newMainWindow = app._serviceProvider.GetRequiredService<GarveRa.WPF.Views.MainWindow>();
            newMainWindow.Closed += app.OnMainWindowClosed;
            Application.Current.MainWindow = newMainWindow;
            newMainWindow.Show();
        }
    }

    /// <summary>
    /// Seeds license state from Desktop Sync after interactive sign-in (or silent restore).
    /// </summary>
    public static void StartDesktopLicensingAfterSignIn()
    {
        // Returns silently when the current Application is not this App type.
        if (Application.Current is not App app)
        {
            return;
        }

        app.StartDesktopLicensingAfterSignInCore();
    }

    private void StartDesktopLicensingAfterSignInCore()
    {
        if (_serviceProvider == null)
        {
            return;
        }

        var logger = _serviceProvider.GetRequiredService<ILogger<App>>();
        var poll = _serviceProvider.GetRequiredService<LicenseStatusPollService>();
        var billing = _serviceProvider.GetRequiredService<GarveRa.Services.Services.Licensing.IDesktopBillingApiClient>();
        var authBridge = _serviceProvider.GetRequiredService<IDesktopMicrosoftAuthBridge>();
        // Polling starts on the calling thread before the sync, so it runs even if the token or
        // sync step below fails.
        poll.Start();

        // The token and billing sync run on the thread pool and are not awaited, and any failure
        // is only logged as a warning. Interactive sign-in is disallowed, so an empty token skips
        // both the seeding and the refresh.
        _ = Task.Run(async () =>
        {
            try
            {
                var token = await authBridge.AcquireGraphAccessTokenAsync(allowInteractive: false, CancellationToken.None)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    var sync = await billing.SyncAsync(token.Trim(), CancellationToken.None).ConfigureAwait(false);
                    var envelope = sync?.Subscription;
                    if (envelope is not null)
                    {
                        // The subscription envelope seeds the poll state together with the account
                        // email, trimmed and lower-cased. Surrounding spaces or a change of case
                        // therefore produce the same key.
                        poll.SeedFromVerifiedEnvelope(envelope, sync!.Email.Trim().ToLowerInvariant());
                    }

                    // Runs whether or not an envelope came back, so license status is queried
                    // right away after sign-in.
                    await poll.RefreshNowAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Desktop licensing sync failed.");
            }
        });
    }

    /// <summary>
    /// Clears Desktop Sync licensing caches after sign-out. Next sign-in starts with strict allow-verification.
    /// </summary>
    public static void ResetDesktopLicensingAfterSignOut()
    {
        if (Application.Current is not App app)
        {
            return;
        }

        app.ResetDesktopLicensingAfterSignOutCore();
    }

    private void ResetDesktopLicensingAfterSignOutCore()
    {
        if (_serviceProvider == null)
        {
            return;
        }

        // GetService with ?. tolerates a missing registration. Reset acts on the one instance
        // behind the three forwarded licensing interfaces.
        _serviceProvider.GetService<LicenseStatusPollService>()?.Reset();
    }

    // Service provider access for ViewModels
    public static IServiceProvider? GetServiceProvider()
    {
        // Returns null before OnStartup builds the container, or when the current Application is
        // not this App, so callers must check.
        return (Application.Current as App)?._serviceProvider;
    }


    /// <summary>
    /// Gets the log path from configuration and resolves it to LocalApplicationData
    /// </summary>
    private string GetDynamicLogPath()
    {
        try
        {
            // Read from configuration first
            var serilogSection = _configuration!.GetSection("Serilog:WriteTo");
            // Only the file name from the configured File sink's Args:path is kept; its directory
            // is ignored. For example, "logs/app-.txt" becomes "app-.txt" inside the logs folder
            // under LocalApplicationData.
            var fileSink = serilogSection.GetChildren()
                .FirstOrDefault(x => x["Name"] == "File");

            string? logFileName = Path.GetFileName(fileSink?["Args:path"]);
            // A missing sink or path gives null, and a path ending in a separator gives an empty
            // name. Both cases take the fallback file name.
            if (string.IsNullOrEmpty(logFileName))
            {
                // Fallback if config is missing
                logFileName = "telrenor.txt";
            }

            // Create log directory in LocalApplicationData
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // CreateDirectory does nothing if the folder already exists, so this is safe to run on
            // every start.
            var logPath = Path.Combine(localAppDataPath, "GarveRa", "logs");

            // Ensure directory exists
            Directory.CreateDirectory(logPath);

            // Return full path
            return Path.Combine(logPath, logFileName);
        }
        catch (Exception)
        {
            // Ultimate fallback
            var tempPath = Path.Combine(Path.GetTempPath(), "TelrenorLogs");
            // Reached on any failure above, such as unreadable configuration or a folder that
            // cannot be created. Exceptions here are not caught and propagate out of
            // ConfigureServices.
            if (!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);

            return Path.Combine(tempPath, "Telrenor-SharePoint-Function-Extender.txt");
        }
    }
}
