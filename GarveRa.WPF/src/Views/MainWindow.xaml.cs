/*
 * Makes the main view model the window's data context, loads the signed-in state from the
 * authentication service when the window loads, and guards closing while wizard progress is
 * unsaved. When the current view model reports unsaved progress, the close is cancelled and the
 * user is asked to confirm. If they confirm, the progress is discarded and Close is issued again
 * with a flag set, so the second pass skips the prompt. A close that gets past this guard, comes
 * from this window and is not part of a sign-out shuts the whole application down.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using GarveRa.WPF.ViewModels;
using GarveRa.WPF.Tools;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.Views
{
    public partial class MainWindow : Window
    {
        private readonly ILogger<MainWindow>? _logger;
        private readonly IAuthenticationService? _authenticationService;
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Set just before Close is issued again after the user confirms, so the re-entered Closing
        /// handler skips the unsaved-progress prompt.
        /// </summary>
        private bool _forceClose;
        /// <summary>
        /// True while the discard dialog is open; any further close request in that time is
        /// cancelled without opening a second dialog.
        /// </summary>
        private bool _promptInFlight;

        /// <summary>
        /// The logger and the authentication service are optional; without the service, loading
        /// only logs and leaves the view model's authentication state untouched.
        /// </summary>
        public MainWindow(MainViewModel viewModel,
            ILogger<MainWindow>? logger = null,
            IAuthenticationService? authenticationService = null)
        {
            InitializeComponent();
            DataContext = viewModel;
            _viewModel = viewModel;
            _logger = logger;
            _authenticationService = authenticationService;

            // Load the header logo, falling back to the PNG asset.
            SvgImageHelper.LoadSvgImage(
                path: "Assets/logo.svg",
                imageControl: LogoImage,
                fallbackPngPath: "pack://application:,,,/Assets/Square310x310Logo.png",
                bitmapWidth: 32,
                bitmapHeight: 32,
                logger: _logger);

            // Subscribe to events
            Loaded += OnWindowLoaded;
            Closing += OnWindowClosing;
        }

        /// <summary>
        /// No caller awaits this async void handler, so every failure is caught and logged inside
        /// it.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger?.LogInformation("Main window loaded");

                if (_authenticationService is null)
                    return;

                // Re-read the actual authentication state when the window loads.
                var isAuthenticated = await _authenticationService.IsUserSignedInAsync();
                if (isAuthenticated)
                {
                    var userName = await _authenticationService.GetUserDisplayNameAsync();
                    _viewModel.SetInitialAuthenticationState(true, userName);
                    _logger?.LogDebug("User authentication status refreshed: {User}", userName);
                }
                else
                {
                    _viewModel.SetInitialAuthenticationState(false, null);
                    _logger?.LogInformation("User is not authenticated");
                }
            }
            catch (System.Exception ex)
            {
                _logger?.LogError(ex, "Error refreshing user authentication status on window load");
                // If either service call fails, the authentication state is not set and an error
                // text is shown through UpdateUser instead.
                _viewModel.UpdateUser("Error checking authentication");
            }
        }

        private async void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                _logger?.LogInformation("Main window closing requested");

                if (!_forceClose && !_viewModel.IsSigningOut &&
                    _viewModel.CurrentViewModel is IDiscardableProgress discardable && discardable.HasUnsavedProgress)
                {
                    // Cancel this close and ask the user whether to discard the wizard progress.
                    e.Cancel = true;
                    if (_promptInFlight)
                        return;

                    _promptInFlight = true;
                    try
                    {
                        // The handler returns to the window at this await, so this close stays
                        // cancelled; closing after confirmation needs the separate Close call
                        // below.
                        var shouldClose = await ConfirmationDialogFactory.ConfirmDiscardAsync(
                            "Close application?",
                            "Closing will discard the current wizard progress. Close anyway?",
                            okText: "Close",
                            cancelText: "Stay",
                            maxWidth: ConfirmationDialogFactory.DefaultDiscardMessageMaxWidth);

                        if (!shouldClose)
                            return;

                        // Discard the in-flight work before closing for real.
                        try
                        {
                            // If discarding throws, the error is logged and the window still
                            // closes.
                            discardable.DiscardProgress();
                        }
                        catch (System.Exception ex)
                        {
                            _logger?.LogError(ex, "Discard progress threw during app close");
                        }

                        _forceClose = true;
                        // Close is posted to the dispatcher instead of being called inside this
                        // handler; because _forceClose is set, the next Closing pass goes straight
                        // to the shutdown check.
                        Dispatcher.BeginInvoke(new System.Action(Close));
                    }
                    finally
                    {
                        // Reset on every path, including Stay, so a later close request can prompt
                        // again.
                        _promptInFlight = false;
                    }
                    return;
                }

                // During sign-out the window closes without shutting down the application.
                if (sender is MainWindow w && w == this && !_viewModel.IsSigningOut)
                {
                    _logger?.LogInformation("Main window closed, shutting down application");
                    App.ShutdownApplication();
                }
            }
            catch (System.Exception ex)
            {
                _logger?.LogError(ex, "Error during window closing");
            }
        }
    }
}
