/*
 * Signs users in and out through MSAL and keeps an access token fresh for the desktop app. The
 * constructor reads all settings and builds a timer that is not yet started. InitializeAsync, or
 * the first sign-in call through EnsureInitializedAsync, builds the client once under a semaphore,
 * hooks a DPAPI-encrypted file cache and starts the timer. Interactive and silent sign-in both
 * record the token expiry, restart the timer and raise AuthenticationStateChanged, as does the
 * timer's silent refresh. Sign-out empties the MSAL cache, deletes the file, clears the injected
 * subscription, license and SharePoint caches and then notifies listeners.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using GarveRa.Services.Services.Licensing;
using System.Reflection;
using System.Security.Cryptography;
using LogLevel = Microsoft.Identity.Client.LogLevel;

namespace GarveRa.WPF.Services;

/// <summary>
/// Implementation of IAuthenticationService using MSAL (Microsoft Authentication Library).
/// </summary>
public class AuthenticationService : IAuthenticationService, IDisposable
{
    private readonly ILogger<AuthenticationService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ISubscriptionVerifyCache _subscriptionVerifyCache;
    private readonly IVerifiedSubscriptionSession _verifiedSubscriptionSession;
    private readonly IDesktopLicenseStatusCache _desktopLicenseStatusCache;
    private readonly ISharePointListsService _sharePointListsService;
    private readonly IWindowsApiService _windowsApiService;
    /// <summary>
    /// Null until InitializeAsync builds the client. The account queries near the end of the class
    /// return false or null instead of initializing it.
    /// </summary>
    private IPublicClientApplication? _publicClientApp;
    private readonly string[] _scopes;
    private readonly string _clientId;
    private readonly string _authority;
    private readonly string _redirectUri;
    private readonly string _successReturnUrl;
    private System.Timers.Timer? _tokenRefreshTimer;
    /// <summary>
    /// Expiry of the last token obtained, written by sign-in and by the timer's refresh. Null means
    /// no token yet or signed out, which keeps the timer handler from refreshing.
    /// </summary>
    private DateTime? _currentTokenExpiry;
    /// <summary>
    /// How many minutes before expiry the timer triggers a silent refresh. With the default of 5
    /// and an expiry of 10:30, the first tick at or after 10:25 refreshes.
    /// </summary>
    private readonly int _refreshBufferMinutes;
    /// <summary>
    /// Tick period. The default of 1 minute means the refresh begins at most about one minute after
    /// the buffer window opens.
    /// </summary>
    private readonly int _timerIntervalMinutes;
    private readonly bool _autoRefreshEnabled;
    private readonly LogLevel _msalMinimumLogLevel;
    private readonly bool _msalEnablePiiLogging;
    private readonly bool _msalEnableDefaultPlatformLogging;
    /// <summary>
    /// Allows one initializer at a time. InitializeAsync re-checks the client after entering, so a
    /// caller that was waiting does not build a second client.
    /// </summary>
    private readonly SemaphoreSlim _initializeLock = new(1, 1);
    private CancellationTokenSource? _msalLoginCts;

    /// <summary>
    /// True once a client has been built. A failed InitializeAsync leaves it false.
    /// </summary>
    public bool IsInitialized => _publicClientApp != null;

    /// <summary>
    /// Raised by sign-in, failed interactive sign-in, sign-out and the timer's refresh, on whatever
    /// thread those run on.
    /// </summary>
    public event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    public AuthenticationService(
        ILogger<AuthenticationService> logger,
        IConfiguration configuration,
        ISubscriptionVerifyCache subscriptionVerifyCache,
        IVerifiedSubscriptionSession verifiedSubscriptionSession,
        IDesktopLicenseStatusCache desktopLicenseStatusCache,
        ISharePointListsService sharePointListsService,
        IWindowsApiService windowsApiService)
    {
        _logger = logger;
        _configuration = configuration;
        _subscriptionVerifyCache = subscriptionVerifyCache;
        _verifiedSubscriptionSession = verifiedSubscriptionSession;
        _desktopLicenseStatusCache = desktopLicenseStatusCache;
        _sharePointListsService = sharePointListsService;
        _windowsApiService = windowsApiService;

        // Get configuration values
        _clientId = _configuration["Authentication:ClientId"] ?? throw new InvalidOperationException("ClientId not configured");
        _authority = _configuration["Authentication:Authority"] ?? "https://login.microsoftonline.com/common";
        _redirectUri = _configuration["Authentication:RedirectUri"] ?? "http://localhost";
        // A missing setting yields an empty string, which InjectReturnToApp treats as no return
        // link. Whitespace is trimmed, so a blank value counts as empty too.
        _successReturnUrl = _configuration["Authentication:SuccessReturnUrl"]?.Trim() ?? string.Empty;
        // The two-scope default applies only when the section is missing or does not bind to an
        // array. The same scope list is used for interactive, silent and timer-driven requests.
        _scopes = _configuration.GetSection("Authentication:Scopes").Get<string[]>() ?? ["User.Read", "Sites.ReadWrite.All"];

        // Validate ClientId format (GUID)
        if (!Guid.TryParse(_clientId, out _))
        {
            // Throwing from the constructor means a malformed value fails when the service is
            // created, before any sign-in is attempted.
            throw new InvalidOperationException($"ClientId '{_clientId}' is not a valid GUID format. Please check your configuration.");
        }

        // Load automatic token refresh configuration
        _autoRefreshEnabled = _configuration.GetValue("Authentication:AutoRefresh:Enabled", true);
        _refreshBufferMinutes = _configuration.GetValue("Authentication:AutoRefresh:RefreshBufferMinutes", 5);
        _timerIntervalMinutes = _configuration.GetValue("Authentication:AutoRefresh:CheckIntervalMinutes", 1);
        // An unset or unrecognized level falls back to Warning inside ParseMsalLogLevel.
        _msalMinimumLogLevel = ParseMsalLogLevel(_configuration["Authentication:MsalLogging:MinimumLevel"]);
        _msalEnablePiiLogging = _configuration.GetValue("Authentication:MsalLogging:EnablePiiLogging", false);
        _msalEnableDefaultPlatformLogging = _configuration.GetValue("Authentication:MsalLogging:EnableDefaultPlatformLogging", false);

        // The timer is created here but only started by InitializeAsync or after a successful
        // sign-in.
        InitializeTokenRefreshTimer();
    }

    /// <summary>
    /// Initializes the token refresh timer.
    /// </summary>
    private void InitializeTokenRefreshTimer()
    {
        // With auto-refresh off, no timer exists, and each later use of the timer is null-guarded.
        if (!_autoRefreshEnabled)
        {
            _logger.LogDebug("Automatic token refresh is disabled");
            return;
        }

        // A configured interval of 0 or less gives a non-positive interval, which
        // System.Timers.Timer rejects with an exception here, failing construction.
        _tokenRefreshTimer = new System.Timers.Timer(TimeSpan.FromMinutes(_timerIntervalMinutes).TotalMilliseconds);
        _tokenRefreshTimer.Elapsed += OnTokenRefreshTimerElapsed;
        // AutoReset keeps the timer firing every interval until stopped. Elapsed is raised on the
        // thread pool, so ticks can overlap if a refresh outlasts the interval.
        _tokenRefreshTimer.AutoReset = true;
        // Don't start the timer yet - it will be started after InitializeAsync

        _logger.LogDebug("Token refresh timer initialized with {IntervalMinutes} minute interval", _timerIntervalMinutes);
    }

    /// <summary>
    /// Ensures the periodic refresh timer is running (e.g. after interactive sign-in when <see cref="InitializeAsync"/> has not completed).
    /// </summary>
    private void EnsureTokenRefreshTimerRunning()
    {
        // Called after interactive and silent sign-in. A timer stopped by sign-out, or by a
        // refresh that needed user interaction, starts again here.
        if (!_autoRefreshEnabled || _tokenRefreshTimer == null)
        {
            return;
        }

        if (!_tokenRefreshTimer.Enabled)
        {
            _tokenRefreshTimer.Start();
            _logger.LogDebug("Token refresh timer restarted after sign-in");
        }
    }

    /// <summary>
    /// Handles the token refresh timer elapsed event.
    /// </summary>
    private async void OnTokenRefreshTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // As an async void handler it has no caller to observe failures, so everything is caught
        // and logged here.
        try
        {
            // Refreshes only inside the buffer window. With expiry 14:00 and buffer 5, ticks
            // before 13:55 do nothing, and every tick from 13:55 on calls the refresh. A null
            // expiry skips the check.
            if (_currentTokenExpiry.HasValue && DateTime.UtcNow >= _currentTokenExpiry.Value.AddMinutes(-_refreshBufferMinutes))
            {
                _logger.LogInformation("Token expires in less than {BufferMinutes} minutes, initiating automatic refresh", _refreshBufferMinutes);
                await RefreshTokenIfNeededAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during automatic token refresh check");
        }
    }

    /// <summary>
    /// Attempts to refresh the token if needed.
    /// </summary>
    private async Task RefreshTokenIfNeededAsync()
    {
        if (_publicClientApp == null)
        {
            return;
        }

        try
        {
            // Uses the first cached account, the same choice silent sign-in makes.
            var accounts = await _publicClientApp.GetAccountsAsync();
            var account = accounts.FirstOrDefault();

            if (account == null)
            {
                _logger.LogDebug("No accounts found for automatic token refresh");
                return;
            }

            _logger.LogDebug("Attempting automatic token refresh for user: {User}", account.Username);

            // MSAL serves this from its cache or renews it with a refresh token. Success is
            // reported to listeners through the state event.
            var result = await _publicClientApp
                .AcquireTokenSilent(_scopes, account)
                .ExecuteAsync();

            if (result != null)
            {
                // If MSAL returns a renewed token, the expiry moves forward and ticks go quiet
                // again. If it returns the same cached token, the expiry is unchanged and the next
                // tick tries again.
                _currentTokenExpiry = result.ExpiresOn.DateTime;
                _logger.LogInformation("Automatic token refresh successful for user: {User}", result.Account?.Username);

                AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
                {
                    IsAuthenticated = true,
                    UserDisplayName = result.Account?.Username,
                    UserEmail = result.Account?.Username
                });
            }
        }
        catch (MsalUiRequiredException)
        {
            _logger.LogWarning("Automatic token refresh failed - user interaction required");
            // Silent renewal cannot succeed without the user, so the timer stops until the next
            // successful sign-in restarts it. Other errors leave it running to retry on the next
            // tick.
            _tokenRefreshTimer?.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during automatic token refresh");
        }
    }

    /// <summary>
    /// Initializes the MSAL public client application.
    /// Thread-safe: uses a semaphore to prevent concurrent initialization.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Fast path that skips the lock once the client exists.
        if (_publicClientApp != null)
        {
            return; // Already initialized
        }

        // ConfigureAwait(false) means the build and the timer start may run off the UI thread.
        await _initializeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Double-check after acquiring the lock — another thread may have
            // completed initialization while we were waiting.
            if (_publicClientApp != null)
            {
                return;
            }

            // Builds the client with the configured authority and redirect URI. MSAL messages at
            // or above the configured minimum level are routed through the callback to
            // LogMsalMessage.
            _publicClientApp = PublicClientApplicationBuilder
                .Create(_clientId)
                .WithAuthority(_authority)
                .WithRedirectUri(_redirectUri)
                .WithLogging(
                    (level, message, containsPii) =>
                    {
                        // Drops messages flagged as containing personal data unless PII logging is
                        // enabled, before they reach the app logger.
                        if (containsPii && !_msalEnablePiiLogging)
                        {
                            return;
                        }

                        LogMsalMessage(level, message);
                    },
                    _msalMinimumLogLevel,
                    _msalEnablePiiLogging,
                    _msalEnableDefaultPlatformLogging)
                .Build();

            // Configure persistent token cache
            RegisterPersistentTokenCache();

            // Start the token refresh timer now that initialization is complete
            if (_autoRefreshEnabled && _tokenRefreshTimer != null)
            {
                // The cache hooks are in place before the timer's first tick can ask MSAL for
                // accounts.
                _tokenRefreshTimer.Start();
                _logger.LogDebug("Token refresh timer started");
            }

            _logger.LogInformation("Authentication service initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize authentication service");
            // When the build itself throws, _publicClientApp stays null. The finally releases the
            // lock, so a later call retries the build.
            throw;
        }
        finally
        {
            _initializeLock.Release();
        }
    }

    /// <summary>
    /// Ensures the public client application is initialized. Safe to call concurrently —
    /// only one initialization will execute; subsequent callers wait and then continue.
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        // Sign-in, silent sign-in and sign-out go through here, so calling InitializeAsync first
        // is optional for them.
        if (_publicClientApp == null)
        {
            await InitializeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates the folder under local application data if needed and returns the cache file path
    /// inside it. CreateDirectory does nothing when the folder already exists.
    /// </summary>
    private static string GetTokenCacheFilePath()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarveRa");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, "token_cache.dat");
    }

    /// <summary>
    /// Persists MSAL token cache encrypted with Windows DPAPI (current user only).
    /// </summary>
    private void RegisterPersistentTokenCache()
    {
        try
        {
            if (_publicClientApp == null)
            {
                return;
            }

            var cacheFilePath = GetTokenCacheFilePath();
            // Before each MSAL cache read, the file is decrypted for the current Windows user and
            // loaded into the cache. A missing file leaves the cache as it is.
            _publicClientApp.UserTokenCache.SetBeforeAccess(args =>
            {
                try
                {
                    if (!File.Exists(cacheFilePath))
                    {
                        return;
                    }

                    var encrypted = File.ReadAllBytes(cacheFilePath);
                    var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    // The false argument merges the file into the in-memory cache instead of
                    // clearing it first.
                    args.TokenCache.DeserializeMsalV3(bytes, false);
                }
                catch (Exception ex)
                {
                    // A file that is corrupted, or was encrypted by another Windows user, fails to
                    // unprotect or deserialize. The cache then keeps only what it already held in
                    // memory.
                    _logger.LogWarning(ex, "Failed to read MSAL token cache; starting with empty cache");
                }
            });

            _publicClientApp.UserTokenCache.SetAfterAccess(args =>
            {
                // Writes only when MSAL changed the cache, such as after a token acquisition or an
                // account removal, so reads alone never touch the file.
                if (!args.HasStateChanged)
                {
                    return;
                }

                try
                {
                    var plain = args.TokenCache.SerializeMsalV3();
                    // Encryption is scoped to the current user, so only the same Windows account
                    // can decrypt the file in the read hook.
                    var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(cacheFilePath, encrypted);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to persist MSAL token cache");
                }
            });

            _logger.LogDebug("Token cache configured at: {CacheFilePath}", cacheFilePath);
        }
        catch (Exception ex)
        {
            // The client still works without the hooks, holding tokens only in memory for the life
            // of the process.
            _logger.LogWarning(ex, "Failed to configure token cache, continuing without cache");
        }
    }

    /// <summary>
    /// Static, with the logger passed in. SignOutAsync calls it after removing accounts, so the
    /// file the write hook just rewrote is removed as well. Failures are only logged.
    /// </summary>
    private static void TryDeletePersistedTokenCacheFile(ILogger logger)
    {
        try
        {
            var path = GetTokenCacheFilePath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not delete persisted token cache file");
        }
    }

    /// <summary>
    /// Reads an embedded HTML resource and returns its content as a string.
    /// </summary>
    private string ReadEmbeddedResourceText(string resourceName)
    {
        try
        {
            var assembly = typeof(AuthenticationService).Assembly;
            // The name must match the manifest resource name exactly. When it does not, the
            // built-in fallback page is returned.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    _logger.LogWarning("Embedded resource {ResourceName} not found, using default message", resourceName);
                    // The fallback page has no return placeholder, so InjectReturnToApp leaves it
                    // unchanged.
                    return "<html><body><h1>Authentication successful!</h1><p>You can close this window now.</p></body></html>";
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading embedded resource {ResourceName}", resourceName);
            return "<html><body><h1>Authentication successful!</h1><p>You can close this window now.</p></body></html>";
        }
    }

    /// <summary>
    /// Injects a "Return to App" HTML block into the sign-in success page.
    /// The block is only rendered when <c>Authentication:SuccessReturnUrl</c> is configured.
    /// MSAL's SystemWebViewOptions.HtmlMessageSuccess requires a static HTML string (it is
    /// not interpolated with JavaScript), so the per-client deep link must be embedded at
    /// render time by string substitution.
    /// </summary>
    private string InjectReturnToApp(string successHtml)
    {
        if (string.IsNullOrEmpty(_successReturnUrl))
        {
            // With no configured URL, the placeholder is removed so the page shows no return link.
            // A page without the placeholder passes through unchanged.
            return successHtml.Replace("<!--RETURN_TO_APP-->", string.Empty);
        }

        // The ampersand is escaped first. If it were escaped later, the ampersands introduced by
        // the other entities would be escaped a second time. For example, a&b"c becomes
        // a&amp;b&quot;c.
        var safeUrl = _successReturnUrl
            .Replace("&", "&amp;")
            .Replace("\"", "&quot;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
        // The escaped URL appears twice: as the button link and inside a script that navigates to
        // it after 1200 milliseconds, with any error from that navigation swallowed.
        var block =
            $"<a class=\"action-button\" href=\"{safeUrl}\">Return to Telrenor</a>" +
            $"<script>setTimeout(function(){{try{{window.location.href=\"{safeUrl}\";}}catch(e){{}}}},1200);</script>";
        // Replaces every occurrence of the placeholder.
        return successHtml.Replace("<!--RETURN_TO_APP-->", block);
    }

    /// <summary>
    /// Attempts to bring the running app to the foreground after sign-in.
    /// </summary>
    private void BringAppToForeground()
    {
        try
        {
            // Application.Current is null outside a running WPF application, and the method then
            // does nothing.
            var app = Application.Current;
            if (app == null)
            {
                return;
            }

            // Invoke runs the window work synchronously on the UI thread, since the sign-in
            // continuation may resume on another thread.
            app.Dispatcher.Invoke(() =>
            {
                var window = app.MainWindow;
                if (window == null)
                {
                    return;
                }

                // A minimized window is restored first, because activating it alone leaves it
                // minimized.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Activate();
                // The handle is zero before the window has a native source, and the native
                // foreground call is then skipped.
                var hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    _windowsApiService.BringWindowToForeground(hwnd);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not bring application window to foreground after sign-in");
        }
    }

    /// <summary>
    /// Interactively signs in the user with a 5-minute timeout and proper cancellation support.
    /// </summary>
    public async Task<AuthenticationResult?> SignInAsync(CancellationToken cancellationToken = default)
    {
        // The timeout source is kept separate from the caller's token, so the catch filters below
        // can tell a timeout from a user cancel.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

        // Create a linked token that triggers when either the user cancels or the 5-minute timeout passes.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            await EnsureInitializedAsync();

            if (_publicClientApp == null)
            {
                throw new InvalidOperationException("Authentication service not initialized");
            }

            _logger.LogInformation("Starting interactive sign-in");

            // Load HTML messages from embedded resources. The "Return to App" deep
            // link is injected from configuration.
            var successHtml = InjectReturnToApp(ReadEmbeddedResourceText("auth_success.html"));
            // The error page gets no return link.
            var errorHtml = ReadEmbeddedResourceText("auth_error.html");

            // SelectAccount shows the account picker even when an account is cached. If either
            // token is cancelled, the OperationCanceledException is handled by the catches below.
            var result = await _publicClientApp
                .AcquireTokenInteractive(_scopes)
                .WithPrompt(Prompt.SelectAccount)
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = successHtml,
                    HtmlMessageError = errorHtml
                })
                .ExecuteAsync(linkedCts.Token);

            _logger.LogInformation("Interactive sign-in successful for user: {User}", result.Account?.Username);

            // Bring the app window back to the foreground.
            BringAppToForeground();

            // The expiry is recorded before the timer is ensured running, so its first tick has a
            // value to compare.
            _currentTokenExpiry = result.ExpiresOn.DateTime;
            _logger.LogDebug("Token expires at: {ExpiryTime}", _currentTokenExpiry);

            EnsureTokenRefreshTimerRunning();

            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = true,
                UserDisplayName = result.Account?.Username,
                UserEmail = result.Account?.Username
            });

            return result;
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // Reached only when the five-minute source fired. This filter is tested before the
            // plain cancel catch, so when both the caller and the timeout have cancelled, this
            // branch handles it.
            _logger.LogError("Sign-in operation timed out after 5 minutes");
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = false,
                ErrorMessage = "Sign-in took too long and was cancelled. Please try again."
            });
            return null;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Sign-in cancelled by user");
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = false
            });
            return null;
        }
        catch (MsalUiRequiredException ex)
        {
            // MsalUiRequiredException derives from MsalException, so it must be caught before the
            // general MSAL handlers below.
            _logger.LogWarning(ex, "UI required for authentication");
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = false,
                ErrorMessage = "User interaction required for authentication"
            });
            return null;
        }
        catch (MsalException ex) when (ex.ErrorCode == "state_mismatch")
        {
            // Matched by error code before the general MsalException catch. The message asks the
            // user to close leftover sign-in tabs.
            _logger.LogWarning("Sign-in received a redirect from a previous attempt (state_mismatch)");
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = false,
                ErrorMessage = "A previous sign-in is still open in your browser. Please close any Microsoft sign-in tabs and try again."
            });
            return null;
        }
        catch (MsalException ex)
        {
            // Other MSAL errors pass their message on to listeners. Every failure path returns
            // null rather than throwing.
            _logger.LogError(ex, "MSAL authentication error: {ErrorCode}", ex.ErrorCode);
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = false,
                ErrorMessage = $"Authentication failed: {ex.Message}"
            });
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during sign-in");
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = false,
                ErrorMessage = "An unexpected error occurred during sign-in"
            });
            return null;
        }
    }

    /// <summary>
    /// Silently signs in the user using cached tokens.
    /// Runs on a thread-pool thread to avoid blocking the caller's sync context.
    /// </summary>
    public Task<AuthenticationResult?> SignInSilentAsync()
        => Task.Run(SignInSilentCoreAsync);

    /// <summary>
    /// Runs inside Task.Run from SignInSilentAsync, so each await uses ConfigureAwait(false) and
    /// AuthenticationStateChanged is raised on a thread-pool thread. WPF handlers touching UI must
    /// marshal to the dispatcher themselves.
    /// </summary>
    private async Task<AuthenticationResult?> SignInSilentCoreAsync()
    {
        try
        {
            await EnsureInitializedAsync().ConfigureAwait(false);

            if (_publicClientApp == null)
            {
                throw new InvalidOperationException("Authentication service not initialized");
            }

            var accounts = await _publicClientApp.GetAccountsAsync().ConfigureAwait(false);
            var account = accounts.FirstOrDefault();

            // With no cached account it returns null without raising the event.
            if (account == null)
            {
                _logger.LogDebug("No cached accounts found for silent sign-in");
                return null;
            }

            _logger.LogDebug("Attempting silent sign-in for user: {User}", account.Username);

            var result = await _publicClientApp
                .AcquireTokenSilent(_scopes, account)
                .ExecuteAsync()
                .ConfigureAwait(false);

            _logger.LogInformation("Silent sign-in successful for user: {User}", result.Account?.Username);

            _currentTokenExpiry = result.ExpiresOn.DateTime;
            _logger.LogDebug("Token expires at: {ExpiryTime}", _currentTokenExpiry);

            EnsureTokenRefreshTimerRunning();

            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = true,
                UserDisplayName = result.Account?.Username,
                UserEmail = result.Account?.Username
            });

            return result;
        }
        catch (MsalUiRequiredException)
        {
            // Expired or revoked refresh tokens land here. Callers get null, and no event is
            // raised.
            _logger.LogDebug("Silent sign-in failed, user interaction required");
            return null;
        }
        catch (MsalException ex)
        {
            _logger.LogWarning(ex, "MSAL silent authentication error: {ErrorCode}", ex.ErrorCode);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during silent sign-in");
            return null;
        }
    }

    /// <summary>
    /// Signs out the current user.
    /// </summary>
    public async Task SignOutAsync()
    {
        try
        {
            await EnsureInitializedAsync();

            if (_publicClientApp == null)
            {
                throw new InvalidOperationException("Authentication service not initialized");
            }

            // Removes every cached account, not just the first. Each removal triggers the write
            // hook, which rewrites the encrypted file.
            var accounts = await _publicClientApp.GetAccountsAsync();
            foreach (var account in accounts)
            {
                await _publicClientApp.RemoveAsync(account);
                _logger.LogInformation("Removed account from cache: {User}", account.Username);
            }

            TryDeletePersistedTokenCacheFile(_logger);

            _logger.LogInformation("User signed out successfully");

            // Reset token expiry and stop timer
            _currentTokenExpiry = null;
            // Clearing the expiry and stopping the timer keep ticks from trying to refresh after
            // sign-out.
            _tokenRefreshTimer?.Stop();

            // Clear subscription verification cache on sign-out
            _subscriptionVerifyCache.Clear();
            _verifiedSubscriptionSession.Clear();
            _desktopLicenseStatusCache.Clear();

            // Reset desktop licensing before notifying listeners of the sign-out.
            App.ResetDesktopLicensingAfterSignOut();

            // Clear cached SharePoint data so stale content does not survive into the next session
            try
            {
                // Wrapped on its own so a failure here still lets listeners receive the signed-out
                // event.
                _sharePointListsService.ClearData();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not clear SharePoint lists cache during sign-out.");
            }

            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                IsAuthenticated = false,
                UserDisplayName = null,
                UserEmail = null
            });
        }
        catch (Exception ex)
        {
            // A failure at any earlier step is logged and rethrown. The remaining steps, including
            // the event, are then skipped.
            _logger.LogError(ex, "Error during sign-out");
            throw;
        }
    }

    /// <summary>
    /// Gets the current access token for Microsoft Graph API.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        try
        {
            // Each call performs a full silent sign-in, so on success it also updates the expiry
            // and raises AuthenticationStateChanged. Null means no usable cached account or a
            // silent failure.
            var result = await SignInSilentAsync().ConfigureAwait(false);
            return result?.AccessToken;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get access token");
            return null;
        }
    }

    /// <summary>
    /// Checks if a user is currently signed in.
    /// </summary>
    public async Task<bool> IsUserSignedInAsync()
    {
        try
        {
            // Does not initialize the client. Before InitializeAsync or a sign-in it reports
            // false, even if the encrypted file holds an account.
            if (_publicClientApp == null)
            {
                return false;
            }

            var accounts = await _publicClientApp.GetAccountsAsync();
            return accounts.Any();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking sign-in status");
            return false;
        }
    }

    /// <summary>
    /// Gets the display name of the currently signed-in user.
    /// </summary>
    public async Task<string?> GetUserDisplayNameAsync()
    {
        try
        {
            // Returns the first cached account's Username. It returns null when the client is not
            // initialized, when no account is cached, or when the lookup throws.
            if (_publicClientApp == null)
            {
                return null;
            }

            var accounts = await _publicClientApp.GetAccountsAsync();
            var account = accounts.FirstOrDefault();
            return account?.Username;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting user display name");
            return null;
        }
    }

    /// <summary>
    /// Gets the email address of the currently signed-in user.
    /// </summary>
    public async Task<string?> GetUserEmailAsync()
    {
        try
        {
            // Reads the same Username field as the display name, with the same null cases.
            if (_publicClientApp == null)
            {
                return null;
            }

            var accounts = await _publicClientApp.GetAccountsAsync();
            var account = accounts.FirstOrDefault();
            return account?.Username;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting user email");
            return null;
        }
    }

    private static LogLevel ParseMsalLogLevel(string? configuredLevel)
    {
        // Parsing ignores case, so "verbose" and "Verbose" both parse. Null, empty or unrecognized
        // text falls back to Warning.
        if (Enum.TryParse<LogLevel>(configuredLevel, ignoreCase: true, out var level))
        {
            return level;
        }

        return LogLevel.Warning;
    }

    private void LogMsalMessage(LogLevel level, string message)
    {
        // Cancellation messages are dropped, so a user closing the browser does not fill the log
        // with MSAL errors.
        if (IsMsalCancellationNoise(message))
        {
            return;
        }

        // Levels without a case here are not forwarded.
        switch (level)
        {
            case LogLevel.Error:
                _logger.LogError("MSAL: {Message}", message);
                break;
            case LogLevel.Warning:
                _logger.LogWarning("MSAL: {Message}", message);
                break;
            case LogLevel.Info:
                _logger.LogInformation("MSAL: {Message}", message);
                break;
            case LogLevel.Verbose:
                _logger.LogDebug("MSAL: {Message}", message);
                break;
        }
    }

    private static bool IsMsalCancellationNoise(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        // Case-insensitive substring match on either phrase. A null or empty message is never
        // treated as cancellation noise.
        return message.Contains("cancellation was requested", StringComparison.OrdinalIgnoreCase)
            || message.Contains("OperationCanceledException", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Disposes the authentication service and releases resources.
    /// </summary>
    public void Dispose()
    {
        _msalLoginCts?.Dispose();
        // Disposing the timer stops further ticks.
        _tokenRefreshTimer?.Dispose();
        // After this, a call to InitializeAsync that gets past the fast path throws
        // ObjectDisposedException at WaitAsync.
        _initializeLock.Dispose();
    }
}
