/*
 * Drives the Settings window's license panel. It copies the license service's current state, then
 * keeps the subscription flag, the headline text and the entitlement grid in step with the license
 * poll service, whose StatusChanged event is passed to the WPF dispatcher. The badge, billing
 * period and seat summary are computed with no backing fields, so the handlers re-raise their
 * change notifications through RaiseHeadlinePropertyChangedAll. Each billing command first gets a
 * Microsoft Graph token, interactively if needed, and then calls the desktop billing API client
 * with it. The pricing-table command also syncs first and can create a session up to twice.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GarveRa.Licensing.Contracts;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Core.Utilities;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.ViewModels
{
    /// <summary>
    /// View model for the Settings window — license status, entitlements, and import controls.
    /// </summary>
    public partial class SettingsViewModel : ObservableObject
    {
        private readonly ILogger<SettingsViewModel> _logger;
        private readonly IConfiguration _configuration;
        private readonly ILicenseService _licenseService;
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// Supplies the server-side subscription snapshot; its Current value can be null, and
        /// readers here treat null as no subscription and no server billing period.
        /// </summary>
        private readonly LicenseStatusPollService _licenseStatusPollService;
        private readonly IDesktopBillingApiClient _desktopBillingApiClient;
        private readonly IDesktopMicrosoftAuthBridge _desktopMicrosoftAuthBridge;
        private readonly ILogFileService _logFileService;

        /// <summary>
        /// Starts as LicenseState.Free until the constructor copies CurrentState. Each change runs
        /// OnLicenseStateChanged, which refreshes the derived flags, the headline text and the
        /// entitlement rows.
        /// </summary>
        [ObservableProperty]
        private LicenseState _licenseState = LicenseState.Free;

        /// <summary>
        /// Shows an em dash until the account email loads, and again when the lookup returns blank
        /// or fails.
        /// </summary>
        [ObservableProperty]
        private string _microsoftAccountDisplay = "—";

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Set at the start of the billing commands and cleared in their finally blocks, so early
        /// returns and exceptions also clear it.
        /// </summary>
        [ObservableProperty]
        private bool _isBusy;

        /// <summary>
        /// True only when the poll snapshot reports an active subscription. It outranks the license
        /// status in the badge, and it hides the pricing table when it turns true.
        /// </summary>
        [ObservableProperty]
        private bool _hasActiveApiSubscription;

        [ObservableProperty]
        private bool _isPricingTableVisible;

        /// <summary>
        /// Client secret from the last pricing-table session attempt, exposed through
        /// PricingTableSessionSecret. It is null when no attempt returned one, and the table is
        /// then shown without account linking.
        /// </summary>
        private string _pricingTableSessionSecret;

        public string AppVersionText { get; }

        public bool IsFreeState =>
            LicenseState.Status == LicenseStatus.Free;

        /// <summary>
        /// Grace period counts as licensed; Expired and Revoked are neither free nor licensed.
        /// </summary>
        public bool IsLicensedState =>
            LicenseState.Status == LicenseStatus.Licensed ||
            LicenseState.Status == LicenseStatus.GracePeriod;

        /// <summary>
        /// Short header badge for Settings → License (desktop UI only).
        /// </summary>
        public string StatusBadgeText
        {
            get
            {
                // Checked before the license status, so an active subscription reads "Active
                // subscription" even while the cached license state still says Free.
                if (HasActiveApiSubscription)
                {
                    return "Active subscription";
                }

                return LicenseState.Status switch
                {
                    LicenseStatus.Free => "Free",
                    LicenseStatus.Licensed => "Licensed",
                    LicenseStatus.GracePeriod => $"Grace period ({LicenseState.GracePeriodDaysRemaining ?? 0} days left)",
                    LicenseStatus.Expired => "Expired",
                    LicenseStatus.Revoked => "Revoked",
                    _ => "Unknown"
                };
            }
        }

        /// <summary>
        /// Server-aligned billing period for the license card; falls back to cached license state, then em dash.
        /// </summary>
        public string DisplayedBillingPeriod
        {
            get
            {
                // The server snapshot wins over cached state. If ToDisplayLabel returns null for
                // its period, the raw period string is shown instead.
                var p = _licenseStatusPollService.Current;
                if (p is not null && !string.IsNullOrWhiteSpace(p.StripeBillingPeriod))
                {
                    return StripeBillingPeriodStorage.ToDisplayLabel(p.StripeBillingPeriod) ?? p.StripeBillingPeriod;
                }

                // Without a server period, a Free license shows the dash even if the cached state
                // carries a billing period.
                if (IsFreeState)
                {
                    return "—";
                }

                return StripeBillingPeriodStorage.ToDisplayLabel(LicenseState.StripeBillingPeriod) ?? "—";
            }
        }

        /// <summary>
        /// Seat summary for the license card, e.g. <c>1 / 5</c> (active / max).
        /// </summary>
        public string DisplayedSeatSummary
        {
            get
            {
                if (IsFreeState)
                {
                    return "—";
                }

                // Both counts must be present. For example, MaxActivations 5 and
                // ActiveActivationCount 1 give "1 / 5"; if either is null, the code falls through
                // to the dash.
                if (LicenseState.MaxActivations is { } max &&
                    LicenseState.ActiveActivationCount is { } used)
                {
                    return $"{used} / {max}";
                }

                return "—";
            }
        }

        /// <summary>
        /// Rows for the entitlement grid (feature flags + limits).
        /// </summary>
        public ObservableCollection<EntitlementRow> Entitlements { get; } = new();

        /// <summary>
        /// Subscribes to StatusChanged before reading any state, so a poll that finishes during
        /// construction still reaches the handler. The LicenseState assignment runs
        /// OnLicenseStateChanged only when the value differs from the Free default, which is why
        /// RebuildEntitlements and the headline raise are also called explicitly. The two async
        /// loads are not awaited; each catches and logs its own failures.
        /// </summary>
        public SettingsViewModel(
            ILogger<SettingsViewModel> logger,
            IConfiguration configuration,
            ILicenseService licenseService,
            IAuthenticationService authenticationService,
            LicenseStatusPollService licenseStatusPollService,
            IDesktopBillingApiClient desktopBillingApiClient,
            IDesktopMicrosoftAuthBridge desktopMicrosoftAuthBridge,
            ILogFileService logFileService)
        {
            _logger = logger;
            // The version is resolved once and logged with the source it came from.
            var versionInfo = AppVersionProvider.Resolve();
            AppVersionText = $"Version {versionInfo.Version}";
            logger.LogInformation(
                "App version {Version} (source: {Source})",
                versionInfo.Version,
                versionInfo.Source);
            _configuration = configuration;
            _licenseService = licenseService;
            _authenticationService = authenticationService;
            _licenseStatusPollService = licenseStatusPollService;
            _desktopBillingApiClient = desktopBillingApiClient;
            _desktopMicrosoftAuthBridge = desktopMicrosoftAuthBridge;
            _logFileService = logFileService;
            _licenseStatusPollService.StatusChanged += OnLicensePollStatusChanged;

            LicenseState = _licenseService.CurrentState;
            RebuildEntitlements();
            ApplyFromPollService();
            _ = LoadMicrosoftIdentityDisplayAsync();
            _ = RequestInitialPollRefreshAsync();
            RaiseHeadlinePropertyChangedAll();
        }

        private void OnLicensePollStatusChanged(object sender, System.EventArgs e)
        {
            // The event may be raised on any thread. InvokeAsync queues the refresh on the UI
            // thread without blocking the raiser, and the update is skipped when there is no
            // Application.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                ApplyFromPollService();
                RebuildEntitlements();
                RaiseHeadlinePropertyChangedAll();
            });
        }

        private void ApplyFromPollService()
        {
            var current = _licenseStatusPollService.Current;
            // False when the snapshot is null or its flag is null or false.
            HasActiveApiSubscription = current?.HasActiveSubscription == true;
            // Raised explicitly because setting the flag to the value it already holds raises no
            // change, and so runs no OnHasActiveApiSubscriptionChanged.
            OnPropertyChanged(nameof(StatusBadgeText));
        }

        /// <summary>
        /// Forces a fresh poll when the window opens. A failure is logged only at debug level and
        /// keeps the state read during construction. The updates use a blocking Invoke because the
        /// continuation resumes off the UI thread after ConfigureAwait(false).
        /// </summary>
        private async Task RequestInitialPollRefreshAsync()
        {
            try
            {
                await _licenseStatusPollService.RefreshNowAsync(CancellationToken.None).ConfigureAwait(false);
                Application.Current?.Dispatcher.Invoke(ApplyFromPollService);
                Application.Current?.Dispatcher.Invoke(RaiseHeadlinePropertyChangedAll);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Initial poll refresh failed.");
            }
        }

        /// <summary>
        /// These properties are computed on read, so raising their names is the only way bound
        /// views re-read them after the underlying state changes.
        /// </summary>
        private void RaiseHeadlinePropertyChangedAll()
        {
            OnPropertyChanged(nameof(DisplayedBillingPeriod));
            OnPropertyChanged(nameof(DisplayedSeatSummary));
            OnPropertyChanged(nameof(StatusBadgeText));
        }

        /// <summary>
        /// Trimmed configuration values, which are null when the key is missing; the pricing-table
        /// command refuses to run if either is blank.
        /// </summary>
        public string StripePublishableKey => _configuration["Stripe:PublishableKey"]?.Trim();

        public string StripePricingTableId => _configuration["Stripe:PricingTableId"]?.Trim();

        public string PricingTableSessionSecret => _pricingTableSessionSecret;

        [RelayCommand]
        private async Task ShowPricingTableAsync()
        {
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;

            IsBusy = true;

            try
            {
                var token = await AcquireGraphTokenForBillingAsync(allowInteractive: true).ConfigureAwait(false);
                // A missing token stops the command before any billing call or configuration
                // check.
                if (string.IsNullOrWhiteSpace(token))
                {
                    RunOnUiThread(() => ErrorMessage = "Could not obtain a Microsoft sign-in token. Please sign in again and retry.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(StripePublishableKey) || string.IsNullOrWhiteSpace(StripePricingTableId))
                {
                    RunOnUiThread(() =>
                        ErrorMessage = "Stripe checkout is not configured for this build. " +
                                       "Set Stripe:PublishableKey and Stripe:PricingTableId.");
                    return;
                }

                // Sync runs before session creation. An exception from it or from the session
                // calls leaves the method, and only the finally block runs.
                await _desktopBillingApiClient.SyncAsync(token, CancellationToken.None).ConfigureAwait(false);

                string secret = null;
                var lastStatus = System.Net.HttpStatusCode.OK;
                // Trace: if attempt 1 returns no secret with 503, the loop waits two seconds and
                // retries; with 400 it retries at once. The second attempt's secret and status are
                // final, and lastStatus keeps the last code seen.
                for (var attempt = 1; attempt <= 2; attempt++)
                {
                    var result = await _desktopBillingApiClient
                        .TryCreatePricingTableSessionAsync(token, CancellationToken.None)
                        .ConfigureAwait(false);
                    secret = result.Item1;
                    lastStatus = result.Item2;
                    if (!string.IsNullOrWhiteSpace(secret))
                    {
                        break;
                    }

                    // The delay applies only after a transient failure on the first attempt;
                    // nothing waits after the second.
                    if (attempt == 1 && IsTransientBillingFailure(lastStatus))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                    }
                }

                _pricingTableSessionSecret = secret;
                // The table becomes visible even without a secret. The message tells a 504 gateway
                // timeout apart from every other failure.
                RunOnUiThread(() =>
                {
                    if (string.IsNullOrWhiteSpace(secret))
                    {
                        StatusMessage = lastStatus == System.Net.HttpStatusCode.GatewayTimeout
                            ? "The subscription service timed out. Showing checkout without account linking; activation may take a moment after purchase."
                            : "Could not link checkout to your account. You can still subscribe below.";
                    }

                    IsPricingTableVisible = true;
                });
            }
            finally
            {
                // Passed to the UI thread because the method may resume on a pool thread after the
                // awaits.
                RunOnUiThread(() => IsBusy = false);
            }
        }

        /// <summary>
        /// Runs the action inline on the UI thread, or when no Application exists. Otherwise Invoke
        /// blocks the caller until the dispatcher has run it.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        [RelayCommand]
        private void HidePricingTable()
        {
            IsPricingTableVisible = false;
        }

        private static bool IsTransientBillingFailure(System.Net.HttpStatusCode statusCode)
        {
            // Codes 408, 502, 503 and 504 count as transient; every other code, OK included,
            // returns false.
            return statusCode == System.Net.HttpStatusCode.RequestTimeout
                || statusCode == System.Net.HttpStatusCode.BadGateway
                || statusCode == System.Net.HttpStatusCode.ServiceUnavailable
                || statusCode == System.Net.HttpStatusCode.GatewayTimeout;
        }

        private async Task<string> AcquireGraphTokenForBillingAsync(bool allowInteractive)
        {
            var token = await _desktopMicrosoftAuthBridge
                .AcquireGraphAccessTokenAsync(allowInteractive, CancellationToken.None)
                .ConfigureAwait(false);

            // A blank token becomes null and any other token is trimmed, so callers need only one
            // blank check.
            return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        }

        /// <summary>
        /// Uses the given token when it is not blank and otherwise gets one interactively. Unlike
        /// ShowPricingTableAsync, it makes a single attempt with no sync, and any exception is
        /// logged as a warning and turned into null.
        /// </summary>
        public async Task<string> GetPricingTableSessionSecretAsync(string graphToken = null)
        {
            try
            {
                var token = graphToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    token = await AcquireGraphTokenForBillingAsync(allowInteractive: true).ConfigureAwait(false);
                }

                if (string.IsNullOrWhiteSpace(token))
                {
                    return null;
                }

                return await _desktopBillingApiClient
                    .CreatePricingTableSessionAsync(token, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not create Stripe pricing-table customer session.");
                return null;
            }
        }

        /// <summary>
        /// Forces a poll after checkout and picks the message from the freshly applied subscription
        /// flag. If the refresh throws, the warning is logged and "Checking your subscription…"
        /// stays on screen.
        /// </summary>
        public async Task HandlePostCheckoutReturnAsync()
        {
            try
            {
                StatusMessage = "Checking your subscription…";
                await _licenseStatusPollService.RefreshNowAsync(CancellationToken.None).ConfigureAwait(false);
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    ApplyFromPollService();
                    RaiseHeadlinePropertyChangedAll();
                    StatusMessage = HasActiveApiSubscription
                        ? "Thanks! Your subscription is active."
                        : "Checkout closed. If you completed a purchase, it can take a moment to activate.";
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Post-checkout license refresh failed.");
            }
        }

        [RelayCommand]
        private async Task ManageBillingAsync()
        {
            try
            {
                IsBusy = true;
                ErrorMessage = string.Empty;

                var token = await AcquireGraphTokenForBillingAsync(allowInteractive: true)
                    .ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(token))
                {
                    ErrorMessage = "Could not obtain a Microsoft sign-in token.";
                    return;
                }

                // An empty or missing portal URL stops the command with an error; anything the
                // client throws is shown through ErrorMessage by the catch block.
                var url = await _desktopBillingApiClient.CreateBillingPortalUrlAsync(token, CancellationToken.None).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(url))
                {
                    ErrorMessage = "Billing portal could not be opened.";
                    return;
                }

                // UseShellExecute lets the shell open the URL with its registered handler instead
                // of treating it as an executable path.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                StatusMessage = "Opening Stripe billing portal…";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Billing portal failed.");
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task CancelSubscriptionAsync()
        {
            // Confirmation comes before the busy flag or any token request, so declining leaves
            // every property untouched.
            if (!await ConfirmationDialogFactory.ConfirmDiscardAsync(
                    "Cancel subscription?", "Your subscription will be cancelled. Continue?", "Cancel subscription", "Keep subscription"))
            {
                return;
            }

            try
            {
                IsBusy = true;
                ErrorMessage = string.Empty;
                var token = await AcquireGraphTokenForBillingAsync(allowInteractive: true).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(token))
                {
                    ErrorMessage = "Could not obtain a Microsoft sign-in token.";
                    return;
                }

                // A false result shows an error and skips the refresh, so the license rows keep
                // their previous values.
                if (!await _desktopBillingApiClient.CancelSubscriptionAsync(token, CancellationToken.None).ConfigureAwait(false))
                {
                    ErrorMessage = "The subscription could not be cancelled.";
                    return;
                }

                // The poll service raises StatusChanged, which refreshes the licence rows.
                await _licenseStatusPollService.RefreshNowAsync(CancellationToken.None).ConfigureAwait(false);
                StatusMessage = "Subscription cancelled.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Cancel subscription failed.");
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void CopyLogFile()
        {
            try
            {
                // The message embeds the path returned by the copy; any exception's message is
                // shown instead.
                StatusMessage = $"Log file copied to {_logFileService.CopyLogToDownloadsFolder()}";
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        [RelayCommand]
        private async Task ImportLicenseFileAsync()
        {
            StatusMessage = "Importing license files is not yet available.";
            await Task.CompletedTask;
        }

        /// <summary>
        /// Loads the signed-in Microsoft account for the Settings header.
        /// </summary>
        private async Task LoadMicrosoftIdentityDisplayAsync()
        {
            try
            {
                var email = await _authenticationService.GetUserEmailAsync().ConfigureAwait(false);
                var display = string.IsNullOrWhiteSpace(email)
                    ? "—"
                    : email.Trim();

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null)
                {
                    return;
                }

                if (dispatcher.CheckAccess())
                {
                    MicrosoftAccountDisplay = display;
                }
                else
                {
                    await dispatcher.InvokeAsync(() => MicrosoftAccountDisplay = display);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load Microsoft account display.");
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null)
                {
                    return;
                }

                if (dispatcher.CheckAccess())
                {
                    MicrosoftAccountDisplay = "—";
                }
                else
                {
                    await dispatcher.InvokeAsync(() => MicrosoftAccountDisplay = "—");
                }
            }
        }

        /// <summary>
        /// Builds one row for each AppFeature value, in enum order, then five limit rows. A null
        /// limit means unlimited, and its row flag is true like an included feature; for example, a
        /// limit of 10000 is formatted with N0, which gives "10,000" in an English culture.
        /// </summary>
        private void RebuildEntitlements()
        {
            void apply()
            {
                // Clearing first makes repeated calls replace the rows rather than append to them.
                Entitlements.Clear();
                foreach (var f in Enum.GetValues<AppFeature>())
                {
                    var enabled = _licenseService.IsFeatureEnabled(f);
                    Entitlements.Add(new EntitlementRow(
                        HumanizeFeature(f),
                        enabled ? "Included" : "Not included",
                        enabled));
                }

                var maxImport = _licenseService.GetLimit(LicenseLimit.MaxImportRows);
                Entitlements.Add(new EntitlementRow(
                    "Max import rows per import",
                    maxImport?.ToString("N0") ?? "Unlimited",
                    !maxImport.HasValue));

                var maxDelete = _licenseService.GetLimit(LicenseLimit.MaxRowsDeletedPerRun);
                Entitlements.Add(new EntitlementRow(
                    "Max rows deleted per run (dedupe & delete)",
                    maxDelete?.ToString("N0") ?? "Unlimited",
                    !maxDelete.HasValue));

                var maxRestore = _licenseService.GetLimit(LicenseLimit.MaxRestoreItemsPerRun);
                Entitlements.Add(new EntitlementRow(
                    "Max snapshot items restored per run",
                    maxRestore?.ToString("N0") ?? "Unlimited",
                    !maxRestore.HasValue));

                var maxFuzzy = _licenseService.GetLimit(LicenseLimit.MaxFuzzyFindResults);
                Entitlements.Add(new EntitlementRow(
                    "Max fuzzy-find results shown",
                    maxFuzzy?.ToString("N0") ?? "Unlimited",
                    !maxFuzzy.HasValue));

                var maxExport = _licenseService.GetLimit(LicenseLimit.MaxExportRows);
                Entitlements.Add(new EntitlementRow(
                    "Max rows per export",
                    maxExport?.ToString("N0") ?? "Unlimited",
                    !maxExport.HasValue));
            }

            // The collection is bound to the view, so it is changed on the dispatcher thread.
            // Invoke blocks the caller until the rebuild is done.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                apply();
            }
            else
            {
                dispatcher.Invoke(apply);
            }
        }

        /// <summary>
        /// Generated hook that runs after LicenseState changes. It refreshes the derived flags, the
        /// headline text and the entitlement rows from the service.
        /// </summary>
        partial void OnLicenseStateChanged(LicenseState value)
        {
            OnPropertyChanged(nameof(IsFreeState));
            OnPropertyChanged(nameof(IsLicensedState));
            OnPropertyChanged(nameof(StatusBadgeText));
            RaiseHeadlinePropertyChangedAll();
            RebuildEntitlements();
        }

        /// <summary>
        /// Queues a headline refresh on the UI thread whenever the account display text changes.
        /// </summary>
        partial void OnMicrosoftAccountDisplayChanged(string value) =>
            Application.Current?.Dispatcher.InvokeAsync(RaiseHeadlinePropertyChangedAll);

        partial void OnHasActiveApiSubscriptionChanged(bool value)
        {
            OnPropertyChanged(nameof(StatusBadgeText));
            // Only a change to true hides the pricing table; a change to false leaves its
            // visibility as it was.
            if (value)
            {
                IsPricingTableVisible = false;
            }
        }

        /// <summary>
        /// Two features get friendly labels; every other feature falls back to its enum name.
        /// </summary>
        private static string HumanizeFeature(AppFeature feature) =>
            feature switch
            {
                AppFeature.UserTemplates => "User templates",
                AppFeature.CrossListDuplicateComparison => "Compare duplicates across lists",
                _ => feature.ToString()
            };
    }
}
