using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Drawing;
using GarveRa.WPF.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace GarveRa.WPF.Views;

/// <summary>
/// Interaction logic for SettingsView.xaml
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// The template must contain this token exactly; when there is no session secret it is replaced
    /// by an empty string, so the attribute disappears entirely.
    /// </summary>
    private const string CustomerSessionAttrPlaceholder = "__CUSTOMER_SESSION_ATTR__";
    private const string PricingTableIdPlaceholder = "__PRICING_TABLE_ID__";
    private const string PublishableKeyPlaceholder = "__PUBLISHABLE_KEY__";
    private const string VirtualHost = "pricing.telrenor.local";

    // Hosts the pricing table is allowed to navigate to: the virtual host
    // that serves the pricing table plus Stripe's own hosts. Navigation to
    // anything else is cancelled and triggers a license refresh.
    private static readonly string[] AllowedHosts =
    {
        "pricing.telrenor.local",
        "js.stripe.com",
        "checkout.stripe.com",
        "billing.stripe.com",
        "m.stripe.com",
        "m.stripe.network",
        "r.stripe.com",
        "q.stripe.com",
        "b.stripecdn.com",
    };

    /// <summary>
    /// Read from disk once per view instance and reused on every render; edits to the template file
    /// take effect only in a new view.
    /// </summary>
    private string? _htmlTemplate;
    private string? _renderFolder;
    /// <summary>
    /// Shared by concurrent callers so the WebView2 core is created only once; reset to null on
    /// failure so a later call can retry.
    /// </summary>
    private Task? _webViewInitTask;
    private bool _webViewReady;
    private bool _rendered;
    /// <summary>
    /// Guards against a second render starting while the first is awaiting the file write, which
    /// can happen when Loaded and DataContextChanged both fire.
    /// </summary>
    private bool _renderInProgress;

    private SettingsViewModel? _observedViewModel;

    public SettingsView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        HookViewModel(DataContext as SettingsViewModel);
    }

    /// <summary>
    /// Callers must be on the UI thread, because the init path touches the WebView2 control
    /// directly.
    /// </summary>
    private Task EnsureWebViewInitializedAsync()
    {
        if (_webViewReady)
        {
            return Task.CompletedTask;
        }

        return _webViewInitTask ??= InitializeWebViewCoreAsync();
    }

    private async Task InitializeWebViewCoreAsync()
    {
        try
        {
            // Let the control finish its Loaded pass before the WebView2
            // core is created.
            await Dispatcher.InvokeAsync(
                () =>
                {
                },
                System.Windows.Threading.DispatcherPriority.Loaded);

            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarveRa",
                "WebView2");
            // The WebView2 environment and the render folder both live under this folder, so it
            // must exist before either is created.
            Directory.CreateDirectory(userDataFolder);

            PricingTableWebView.DefaultBackgroundColor = Color.Transparent;

            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder);
            // CoreWebView2 is null until this completes; every later CoreWebView2 access depends
            // on _webViewReady being set only after this point.
            await PricingTableWebView.EnsureCoreWebView2Async(environment);

            PricingTableWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            PricingTableWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            PricingTableWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;

            _renderFolder = Path.Combine(userDataFolder, "PricingTable");
            Directory.CreateDirectory(_renderFolder);

            PricingTableWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost,
                _renderFolder,
                CoreWebView2HostResourceAccessKind.Allow);

            PricingTableWebView.CoreWebView2.NavigationStarting += OnWebViewNavigationStarting;
            // Set last, so a throw in any step above leaves the view not ready and the catch can
            // clear the cached task.
            _webViewReady = true;
        }
        catch
        {
            // Allow a later Loaded/data-context attach to retry initialization
            // without permanently poisoning this view instance.
            _webViewInitTask = null;
            throw;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        UnhookViewModel();
        // This also clears _rendered, so the table is rendered again the next time the view loads
        // with a visible table.
        DeleteRenderedPricingTable();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        HookViewModel(e.NewValue as SettingsViewModel);
    }

    // Idempotent: subscribes once per (view model) instance; subsequent attaches
    // to the same instance are no-ops. Loaded can fire more than once when the
    // view is re-shown without re-creating the view model, so this guard keeps
    // us from stacking duplicate PropertyChanged handlers.
    private void HookViewModel(SettingsViewModel? vm)
    {
        // Both null also counts as the same instance, so a null-to-null data context change does
        // nothing.
        if (ReferenceEquals(_observedViewModel, vm))
        {
            return;
        }

        UnhookViewModel();
        _observedViewModel = vm;

        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            if (_observedViewModel.IsPricingTableVisible)
            {
                // Fire-and-forget: any exception from init or render is not observed here.
                _ = ShowPricingTableOnUiThreadAsync();
            }
        }
    }

    private void UnhookViewModel()
    {
        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _observedViewModel = null;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsViewModel.IsPricingTableVisible))
        {
            return;
        }

        if (_observedViewModel?.IsPricingTableVisible == true)
        {
            _ = ShowPricingTableOnUiThreadAsync();
        }
        else
        {
            DeleteRenderedPricingTable();
        }
    }

    private Task ShowPricingTableOnUiThreadAsync()
    {
        // Dispatcher.InvokeAsync on an async delegate yields a Task<Task>; Unwrap makes the
        // returned task complete when the render finishes, not when it merely starts.
        return Dispatcher.InvokeAsync(ShowPricingTableAsync).Task.Unwrap();
    }

    private async Task ShowPricingTableAsync()
    {
        await EnsureWebViewInitializedAsync();
        await RenderPricingTableAsync();
    }

    private async Task RenderPricingTableAsync()
    {
        // Each of these can be unset if the view unloads or the data context changes while init is
        // awaited; in that case the render is skipped silently.
        if (!_webViewReady || _observedViewModel is null || _renderFolder is null)
        {
            return;
        }

        if (_rendered || _renderInProgress)
        {
            return;
        }

        _renderInProgress = true;

        try
        {
            var template = LoadHtmlTemplate();
            if (template is null)
            {
                return;
            }

            var sessionSecret = _observedViewModel.PricingTableSessionSecret;
            var pricingTableId = _observedViewModel.StripePricingTableId;
            var publishableKey = _observedViewModel.StripePublishableKey;

            // With no table id or publishable key the page cannot work, so nothing is written or
            // navigated and _rendered stays false, which allows a later retry.
            if (string.IsNullOrWhiteSpace(pricingTableId) || string.IsNullOrWhiteSpace(publishableKey))
            {
                return;
            }

            // The leading space keeps the attribute apart from whatever precedes the placeholder
            // in the template, for example `<tag __CUSTOMER_SESSION_ATTR__>`.
            var sessionAttr = string.IsNullOrWhiteSpace(sessionSecret)
                ? string.Empty
                : $" customer-session-client-secret=\"{sessionSecret}\"";

            var html = template
                .Replace(CustomerSessionAttrPlaceholder, sessionAttr)
                .Replace(PricingTableIdPlaceholder, pricingTableId)
                .Replace(PublishableKeyPlaceholder, publishableKey);

            await File.WriteAllTextAsync(Path.Combine(_renderFolder, "pricing-table.html"), html);

            // Cache-bust the URL so that when the secret rotates the
            // browser doesn't silently reuse the previously rendered HTML.
            var url = $"https://{VirtualHost}/pricing-table.html?v={DateTime.UtcNow.Ticks}";
            PricingTableWebView.CoreWebView2.Navigate(url);
            _rendered = true;
        }
        finally
        {
            _renderInProgress = false;
        }
    }

    private void DeleteRenderedPricingTable()
    {
        // Always allow the next visibility-true to re-render — otherwise
        // re-entering the tab on the same settings view shows stale HTML.
        _rendered = false;

        if (_webViewReady)
        {
            // Blank the visual without tearing down the WebView2 core.
            PricingTableWebView.CoreWebView2.Navigate("about:blank");
        }

        if (_renderFolder is null)
        {
            return;
        }

        try
        {
            var htmlPath = Path.Combine(_renderFolder, "pricing-table.html");
            if (File.Exists(htmlPath))
            {
                File.Delete(htmlPath);
            }
        }
        catch
        {
            // Best-effort cleanup — file may already be gone or be locked
            // by the browser process. Don't surface to the user.
        }
    }

    private void OnWebViewNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Relative or malformed URIs are neither cancelled nor treated as a checkout return.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            return;
        }

        var host = uri.Host;

        // Only an exact host match passes; subdomains of an allowed host are cancelled.
        foreach (var allowed in AllowedHosts)
        {
            if (string.Equals(host, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Cancel in-app navigation to any other host, then trigger a
        // silent license refresh on our side so the session is upgraded
        // right after the user finishes checkout.
        e.Cancel = true;
        // Fires for every navigation that is cancelled, not only the return from checkout, and the
        // task is not awaited.
        _ = _observedViewModel?.HandlePostCheckoutReturnAsync();
    }

    private string? LoadHtmlTemplate()
    {
        if (_htmlTemplate is not null)
        {
            return _htmlTemplate;
        }

        // The template is expected to be copied to the output folder under Assets/Web; if the file
        // is missing, RenderPricingTableAsync returns without rendering.
        var templatePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Web", "pricing-table.html");
        if (!File.Exists(templatePath))
        {
            return null;
        }

        _htmlTemplate = File.ReadAllText(templatePath);
        return _htmlTemplate;
    }
}
