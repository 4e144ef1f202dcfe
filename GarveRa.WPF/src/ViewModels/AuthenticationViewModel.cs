using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using GarveRa.WPF.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarveRa.WPF.ViewModels
{
    /// <summary>
    /// ViewModel that handles authentication logic and state management.
    /// Provides properties and commands for MSAL authentication operations with 365 Groups and SharePoint access.
    /// </summary>
    public partial class AuthenticationViewModel : ObservableObject
    {
        private readonly ILogger<AuthenticationViewModel> _logger;
        private readonly IAuthenticationService _authenticationService;
        private CancellationTokenSource? _signInCts;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationViewModel"/> class.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="authenticationService">The authentication service.</param>
        public AuthenticationViewModel(
            ILogger<AuthenticationViewModel> logger,
            IAuthenticationService authenticationService)
        {
            _logger = logger;
            _authenticationService = authenticationService;

            // Subscribe to authentication state changes
            _authenticationService.AuthenticationStateChanged += OnAuthenticationStateChanged;

            // Initialize the authentication system and check for existing authentication
            _ = InitializeAndCheckAuthenticationAsync();
        }

        /// <summary>
        /// Gets or sets the authentication status message.
        /// </summary>
        [ObservableProperty]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether the user is authenticated.
        /// </summary>
        [ObservableProperty]
        private bool _isAuthenticated;

        /// <summary>
        /// Gets or sets a value indicating whether an authentication operation is in progress.
        /// </summary>
        [ObservableProperty]
        private bool _isAuthenticating;

        /// <summary>
        /// Gets or sets the authenticated user's name.
        /// </summary>
        [ObservableProperty]
        private string _userName = string.Empty;

        /// <summary>
        /// Gets or sets the authenticated user's email.
        /// </summary>
        [ObservableProperty]
        private string _userEmail = string.Empty;

        /// <summary>
        /// Gets or sets the access token.
        /// </summary>
        [ObservableProperty]
        private string _accessToken = string.Empty;

        /// <summary>
        /// Gets or sets the token expiration time.
        /// </summary>
        [ObservableProperty]
        private DateTime? _tokenExpiry;

        /// <summary>
        /// Gets or sets authentication error message.
        /// </summary>
        [ObservableProperty]
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether automatic token refresh is active.
        /// </summary>
        [ObservableProperty]
        private bool _isAutoRefreshing;

        /// <summary>
        /// Logs changes of the authentication state.
        /// </summary>
        /// <param name="value">The new authentication state.</param>
        partial void OnIsAuthenticatedChanged(bool value)
        {
            // This runs only when the value actually changes. Setting the same value again logs
            // nothing.
            _logger.LogDebug("Authentication state changed: {IsAuthenticated}", value);
        }

        /// <summary>
        /// Performs silent sign-in and checks for existing authentication on startup.
        /// </summary>
        private async Task InitializeAndCheckAuthenticationAsync()
        {
            // This method is started fire-and-forget from the constructor, so every failure must
            // be caught here. An exception that escaped would go unobserved.
            try
            {
                // Show no status by default (no "Checking authentication" message)
                StatusMessage = string.Empty;
                
                // First initialize the authentication system
                await _authenticationService.InitializeAsync();
                
                // Then try silent sign-in regardless of current state
                var result = await _authenticationService.SignInSilentAsync();
                // A null result means there is no cached account or the silent attempt failed. The
                // screen stays quiet so the user can sign in by hand.
                if (result != null)
                {
                    // User has valid authentication, update state
                    UpdateAuthenticationState(result);
                    StatusMessage = "You are already connected. Opening Telrenor...";
                }
                else
                {
                    // No cached account or silent sign-in failed - remain silent
                    StatusMessage = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Startup failures are shown to the user as well as logged, so that the
                // interactive sign-in stays the way forward.
                _logger.LogError(ex, "Error initializing authentication service or checking authentication state");
                StatusMessage = "We couldn't get Telrenor ready. Please try signing in.";
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Gets the command to sign in interactively.
        /// </summary>
        [RelayCommand]
        private async Task SignInAsync()
        {
            try
            {
                // IsAuthenticating stays true until the finally block runs, whichever path ends
                // the attempt.
                IsAuthenticating = true;
                // The previous error is cleared before a new attempt so that only this attempt's
                // error is shown.
                ErrorMessage = string.Empty;
                StatusMessage = "Connecting to Microsoft 365...";

                _logger.LogInformation("Starting interactive sign-in process");

                // Dispose any in-flight CTS and create a new one for this attempt
                _signInCts?.Dispose();
                // A fresh source is created for every attempt, because a source that has been
                // cancelled cannot be reset. Disposing the old one first keeps two attempts from
                // sharing one token.
                _signInCts = new CancellationTokenSource();

                // This token is the only handle CancelSignIn has on the attempt. The service may
                // honour it by returning null or by throwing OperationCanceledException, and both
                // paths are handled below.
                var result = await _authenticationService.SignInAsync(_signInCts.Token);

                if (result != null)
                {
                    UpdateAuthenticationState(result);
                    StatusMessage = "You're signed in. Opening Telrenor...";
                    _logger.LogDebug("Interactive sign-in completed successfully for user: {User}", result.Account?.Username);
                }
                else
                {
                    // A null result can mean either a cancel or a failure. Checking the token
                    // decides which message to show, and it has to run before the finally block
                    // disposes and clears _signInCts.
                    if (_signInCts?.IsCancellationRequested == true)
                    {
                        StatusMessage = "Sign-in cancelled.";
                        _logger.LogInformation("Interactive sign-in cancelled by user");
                    }
                    else
                    {
                        StatusMessage = "Sign-in didn't complete. Please try again.";
                        _logger.LogWarning("Interactive sign-in failed");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                StatusMessage = "Sign-in cancelled.";
                _logger.LogInformation("Interactive sign-in cancelled by user");
            }
            catch (Exception ex)
            {
                StatusMessage = "We couldn't sign you in. Please try again.";
                ErrorMessage = ex.Message;
                _logger.LogError(ex, "Error during interactive sign-in");
            }
            finally
            {
                IsAuthenticating = false;
                // Clearing the field after disposing it turns a later CancelSignIn into a no-op
                // through the null-conditional call, rather than a call on a disposed source.
                _signInCts?.Dispose();
                _signInCts = null;
            }
        }

        /// <summary>
        /// Cancels an in-progress interactive sign-in, if any.
        /// </summary>
        [RelayCommand]
        private void CancelSignIn()
        {
            // A command handler must not throw into the UI, so cancel failures are only logged.
            try
            {
                _logger.LogInformation("Cancelling sign-in attempt");
                // When no sign-in is running, _signInCts is null and nothing is cancelled. The
                // status text below is still set in that case.
                _signInCts?.Cancel();
                // This status is temporary. SignInAsync overwrites it once the awaited call
                // returns or throws.
                StatusMessage = "Cancelling...";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cancelling sign-in");
            }
        }

        /// <summary>
        /// Gets the command to sign out.
        /// </summary>
        [RelayCommand]
        private async Task SignOutAsync()
        {
            try
            {
                // Setting this flag triggers OnPropertyChanged, which updates the commands while
                // sign-out is running.
                IsAuthenticating = true;
                StatusMessage = "Signing out...";

                _logger.LogInformation("Starting sign-out process");

                await _authenticationService.SignOutAsync();
                
                // Local state is cleared only after the service call succeeds. If it throws, the
                // user stays shown as signed in and the error is displayed.
                IsAuthenticated = false;
                UserName = string.Empty;
                UserEmail = string.Empty;
                AccessToken = string.Empty;
                TokenExpiry = null;
                // Any earlier error is cleared so that a successful sign-out shows no stale
                // message.
                ErrorMessage = string.Empty;
                StatusMessage = "Signed out successfully";
                
                _logger.LogInformation("Sign-out completed successfully");
            }
            catch (Exception ex)
            {
                StatusMessage = "Error during sign-out";
                ErrorMessage = ex.Message;
                _logger.LogError(ex, "Error during sign-out");
            }
            finally
            {
                IsAuthenticating = false;
            }
        }

        /// <summary>
        /// Gets the command to refresh the access token.
        /// </summary>
        [RelayCommand]
        private async Task RefreshTokenAsync()
        {
            try
            {
                IsAuthenticating = true;
                StatusMessage = "Refreshing token...";

                _logger.LogInformation("Refreshing access token");

                // A refresh uses the same silent path as startup. A null result means cached
                // credentials can no longer supply a token, so the user is asked to sign in again.
                var result = await _authenticationService.SignInSilentAsync();
                if (result != null)
                {
                    UpdateAuthenticationState(result);
                    StatusMessage = "Token refreshed successfully";
                    _logger.LogInformation("Token refreshed successfully");
                }
                else
                {
                    StatusMessage = "Token refresh failed - please sign in again";
                    _logger.LogWarning("Token refresh failed");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Error refreshing token";
                ErrorMessage = ex.Message;
                _logger.LogError(ex, "Error refreshing token");
            }
            finally
            {
                IsAuthenticating = false;
            }
        }

        /// <summary>
        /// Gets the command to clear the error message.
        /// </summary>
        [RelayCommand]
        private void ClearError()
        {
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Updates the authentication ViewModel state with authentication result information.
        /// </summary>
        /// <param name="result">The authentication result.</param>
        private void UpdateAuthenticationState(AuthenticationResult result)
        {
            try
            {
                IsAuthenticated = true;
                // The same Username value fills both fields. A missing account shows "Unknown
                // User" as the name and leaves the email empty.
                UserName = result.Account?.Username ?? "Unknown User";
                UserEmail = result.Account?.Username ?? string.Empty; // For MSAL, username is email
                AccessToken = result.AccessToken;
                // DateTimeOffset.DateTime keeps the offset's clock time and drops the offset,
                // giving a DateTime of Unspecified kind. For example, 14:30 +00:00 becomes 14:30
                // with no zone attached.
                TokenExpiry = result.ExpiresOn.DateTime;
                
                _logger.LogDebug("Authentication state updated for user: {User}", UserName);
            }
            catch (Exception ex)
            {
                // Failures here are only logged, so a partly updated state can remain without any
                // message shown to the user.
                _logger.LogError(ex, "Error updating authentication state");
            }
        }

        /// <summary>
        /// Handles authentication state changes from the authentication service.
        /// </summary>
        private void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
        {
            // The service may raise this event from a background thread, and bound properties must
            // change on the UI thread.
            try
            {
                // Update the UI on the main thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // IsAuthenticated is set before the other fields, so OnPropertyChanged
                    // re-queries the commands first.
                    IsAuthenticated = e.IsAuthenticated;
                    if (e.IsAuthenticated)
                    {
                        UserName = e.UserDisplayName ?? "Unknown User";
                        UserEmail = e.UserEmail ?? string.Empty;
                        ErrorMessage = string.Empty; // Clear any previous errors
                        
                        // Check if this is an automatic token refresh (silent) vs manual sign-in
                        if (sender is AuthenticationService && !string.IsNullOrEmpty(e.UserDisplayName))
                        {
                            // This is likely an automatic token refresh - update status subtly
                            _logger.LogDebug("Automatic token refresh detected for user: {User}", e.UserDisplayName);
                        }
                    }
                    else
                    {
                        // On sign-out or failure, every account and token field is reset to match
                        // what SignOutAsync clears. The event's error text, if any, replaces the
                        // current error.
                        UserName = string.Empty;
                        UserEmail = string.Empty;
                        AccessToken = string.Empty;
                        TokenExpiry = null;
                        StatusMessage = string.Empty;
                        // Null from the event becomes an empty string, because bindings expect a
                        // string.
                        ErrorMessage = e.ErrorMessage ?? string.Empty;
                    }
                });
            }
            catch (Exception ex)
            {
                // Dispatcher.Invoke rethrows exceptions from the delegate, so they are caught and
                // logged here.
                _logger.LogError(ex, "Error handling authentication state change");
            }
        }

        /// <summary>
        /// Called when a property value changes.
        /// </summary>
        /// <param name="e">The property changed event arguments.</param>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The base call runs first so bindings see the new value before the commands are
            // re-queried.
            base.OnPropertyChanged(e);
            
            // Update command can-execute states when relevant properties change
            if (e.PropertyName == nameof(IsAuthenticated) || e.PropertyName == nameof(IsAuthenticating))
            {
                SignInCommand.NotifyCanExecuteChanged();
                SignOutCommand.NotifyCanExecuteChanged();
                RefreshTokenCommand.NotifyCanExecuteChanged();
            }
        }
    }
}
