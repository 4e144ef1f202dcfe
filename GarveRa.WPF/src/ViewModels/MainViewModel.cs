using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telerik.Windows.Controls;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.ViewModels;
/// <summary>
/// Main view model for navigation control and application logic
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly ILogger<MainViewModel> _logger;
    private readonly INavigationService _navigationService;
    private readonly IAuthenticationService _authenticationService;
    private readonly IExcelDataService _excelDataService;
    private readonly ISharePointListsService _sharePointListsService;
    private readonly LicenseStatusPollService _licenseStatusPollService;

    [ObservableProperty] private string _windowTitle = "Telrenor SharePoint Function Extender";
    [ObservableProperty] private string _version = "1.0.0";
    [ObservableProperty] private string _statusMessage = "Ready";
    [ObservableProperty] private string _currentUser = "Not authenticated";
    [ObservableProperty] private object? _currentViewModel;
    [ObservableProperty] private bool _hasExcelData;
    [ObservableProperty] private string _excelDataInfo = "No Excel data loaded";
    [ObservableProperty] private ObservableCollection<NavigationItem> _navigationItems = [];
    [ObservableProperty] private NavigationItem? _selectedNavigationItem;
    [ObservableProperty] private bool _isSigningOut;
    [ObservableProperty] private bool _hasActiveSubscription;
    [ObservableProperty] private bool _isAuthenticated;
    private bool _suppressNavigationItemSelectionCommand;


    public AuthenticationViewModel AuthenticationViewModel { get; }

    public MainViewModel(
        ILogger<MainViewModel> logger,
        INavigationService navigationService,
        IAuthenticationService authenticationService,
        IExcelDataService excelDataService,
        ISharePointListsService sharePointListsService,
        LicenseStatusPollService licenseStatusPollService,
        AuthenticationViewModel authenticationViewModel)
    {
        _logger = logger;
        _navigationService = navigationService;
        _authenticationService = authenticationService;
        _excelDataService = excelDataService;
        _sharePointListsService = sharePointListsService;
        _licenseStatusPollService = licenseStatusPollService;
        AuthenticationViewModel = authenticationViewModel;

        // Subscribe to authentication state changes
        _authenticationService.AuthenticationStateChanged += OnAuthenticationStateChanged;

        // Subscribe to Excel data changes
        _excelDataService.DataChanged += OnExcelDataChanged;
        _excelDataService.DataCleared += OnExcelDataCleared;

        BuildNavigationItems();

        // The initial value is read before subscribing, so a change raised between the two calls
        // could be missed until the next StatusChanged.
        HasActiveSubscription = _licenseStatusPollService.HasActiveSubscription;
        _licenseStatusPollService.StatusChanged += OnLicenseStatusPollChanged;
    }

    public void SetInitialAuthenticationState(bool isAuthenticated, string? userDisplayName)
    {
        if (isAuthenticated)
        {
            // This is a fallback label for when the service supplies no display name.
            CurrentUser = userDisplayName ?? "Authenticated User";
            IsAuthenticated = true;

            // If CurrentViewModel is already set, don't override it
            if (CurrentViewModel == null)
            {
                // This skips EnsureCanLeaveCurrentViewAsync because no view is loaded yet, so
                // there is nothing to discard.
                PerformNavigateToImport2();
            }
        }
        else
        {
            CurrentUser = "Not authenticated";
            IsAuthenticated = false;
        }
    }


    private void OnLicenseStatusPollChanged(object? sender, EventArgs e)
    {
        // StatusChanged may be raised off the UI thread, so the bound property is written through
        // the dispatcher. When Application.Current is null, as at shutdown, the update is dropped.
        Application.Current?.Dispatcher.InvokeAsync(() => HasActiveSubscription = _licenseStatusPollService.HasActiveSubscription);
    }

    private void BuildNavigationItems()
    {
        // The sidebar order here is the display order. Titles must match the strings passed to
        // EnsureCanLeaveCurrentViewAsync, UpdateSelectedNavigationItem and GetTitleForCurrentView,
        // because all matching is by ordinal Title.
        NavigationItems.Clear();
        NavigationItems.Add(new NavigationItem
        {
            Title = "Import",
            Icon = "Import",
            Command = NavigateToImport2Command
        });
        NavigationItems.Add(new NavigationItem
        {
            Title = "Export",
            Icon = "Export",
            Command = NavigateToExportManagerCommand
        });
        NavigationItems.Add(new NavigationItem
        {
            Title = "Duplicate",
            Icon = "Filter",
            Command = NavigateToDuplicateManagerCommand
        });
        NavigationItems.Add(new NavigationItem
        {
            Title = "Delete",
            Icon = "Delete",
            Command = NavigateToDeleteManagerCommand
        });
        NavigationItems.Add(new NavigationItem
        {
            Title = "Restore Snapshot",
            Icon = "Refresh",
            Command = NavigateToRestoreManagerCommand
        });
        NavigationItems.Add(new NavigationItem
        {
            Title = "Fuzzy Find",
            Icon = "Search",
            Command = NavigateToFuzzyFindCommand
        });
    }

    [RelayCommand]
    private async Task NavigateToImport2()
    {
        // If the user keeps their changes, the current view stays and the sidebar is reverted to
        // it.
        if (!await EnsureCanLeaveCurrentViewAsync("Import"))
            return;
        PerformNavigateToImport2();
    }

    private void PerformNavigateToImport2()
    {
        try
        {
            CurrentViewModel = _navigationService.GetViewModel<ImportViewModel>();
            StatusMessage = "Import wizard view loaded";
            _logger.LogInformation("Navigated to Import wizard view");
            UpdateSelectedNavigationItem("Import");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to Import wizard view");
            StatusMessage = "Error loading Import wizard view";
        }
    }

    [RelayCommand]
    private async Task NavigateToDuplicateManager()
    {
        if (!await EnsureCanLeaveCurrentViewAsync("Duplicate"))
            return;
        try
        {
            CurrentViewModel = _navigationService.GetViewModel<DuplicateManagerViewModel>();
            StatusMessage = "Duplicate Manager";
            _logger.LogInformation("Navigated to Duplicate Manager");
            UpdateSelectedNavigationItem("Duplicate");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to Duplicate Manager");
            StatusMessage = "Error loading Duplicate Manager";
        }
    }

    [RelayCommand]
    private async Task NavigateToDeleteManager()
    {
        if (!await EnsureCanLeaveCurrentViewAsync("Delete"))
            return;
        try
        {
            CurrentViewModel = _navigationService.GetViewModel<DeleteManagerViewModel>();
            StatusMessage = "Delete Manager";
            _logger.LogInformation("Navigated to Delete Manager");
            UpdateSelectedNavigationItem("Delete");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to Delete Manager");
            StatusMessage = "Error loading Delete Manager";
        }
    }

    [RelayCommand]
    private async Task NavigateToRestoreManager()
    {
        if (!await EnsureCanLeaveCurrentViewAsync("Restore Snapshot"))
            return;
        try
        {
            CurrentViewModel = _navigationService.GetViewModel<RestoreManagerViewModel>();
            StatusMessage = "Restore Snapshot";
            _logger.LogInformation("Navigated to Restore Snapshot");
            UpdateSelectedNavigationItem("Restore Snapshot");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to Restore Snapshot");
            StatusMessage = "Error loading Restore Snapshot";
        }
    }

    [RelayCommand]
    private async Task NavigateToExportManager()
    {
        if (!await EnsureCanLeaveCurrentViewAsync("Export"))
            return;
        try
        {
            CurrentViewModel = _navigationService.GetViewModel<ExportManagerViewModel>();
            StatusMessage = "Export";
            _logger.LogInformation("Navigated to Export");
            UpdateSelectedNavigationItem("Export");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to Export");
            StatusMessage = "Error loading Export";
        }
    }

    [RelayCommand]
    private async Task NavigateToFuzzyFind()
    {
        if (!await EnsureCanLeaveCurrentViewAsync("Fuzzy Find"))
            return;
        try
        {
            CurrentViewModel = _navigationService.GetViewModel<FuzzyFindViewModel>();
            StatusMessage = "Fuzzy Find";
            _logger.LogInformation("Navigated to Fuzzy Find");
            UpdateSelectedNavigationItem("Fuzzy Find");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to Fuzzy Find");
            StatusMessage = "Error loading Fuzzy Find";
        }
    }

    [RelayCommand]
    private async Task NavigateToSettings()
    {
        // Null means Settings always prompts when the current view has unsaved progress, since it
        // never counts as the same section.
        if (!await EnsureCanLeaveCurrentViewAsync(null))
            return;
        try
        {
            CurrentViewModel = _navigationService.GetViewModel<SettingsViewModel>();
            StatusMessage = "Settings view loaded";
            _logger.LogInformation("Navigated to Settings view");
            // No sidebar item has this title, so all items end up deselected.
            UpdateSelectedNavigationItem("Settings");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to Settings view");
            StatusMessage = "Error loading Settings view";
        }
    }

    /// <summary>
    /// Prompts before any navigation that would throw away in-flight wizard work. Lives on the
    /// shell because the shell is the only navigation authority — every section switch routes
    /// through one of the navigate* commands above (or the toggle handler). Returns true if the
    /// caller should continue with the navigation; false to abort (user picked "Keep changes").
    /// On confirmation, also asks the leaving section to discard its progress in-memory.
    ///
    /// <paramref name="targetNavTitle"/> identifies the destination nav item by Title. When the
    /// destination matches the current section's Title (e.g. user clicks Import in the Import
    /// Wizard mid-Step-3), the prompt is skipped — no section change is occurring, so in-flight
    /// filtering should be preserved silently. Settings and Sign Out pass null since neither maps
    /// to a single conceptual section.
    /// </summary>
    public async Task<bool> EnsureCanLeaveCurrentViewAsync(string? targetNavTitle)
    {
        // Views that do not implement IDiscardableProgress, or that report nothing unsaved, never
        // prompt. This includes a null CurrentViewModel, which exists before the first navigation
        // and after sign-out.
        if (CurrentViewModel is not IDiscardableProgress dp || !dp.HasUnsavedProgress)
            return true;

        // Same conceptual section: skip the prompt. Clicking the button you're already on
        // shouldn't drop your filtering / staged state. This preserves the in-flight filter on
        // an Import re-click while still warning when jumping to Export, Settings, etc.
        if (targetNavTitle is not null &&
            string.Equals(GetTitleForCurrentView(), targetNavTitle, StringComparison.Ordinal))
        {
            return true;
        }

        if (!await ConfirmDiscardAsync())
        {
            // Sync sidebar selection back to the unchanged current view. We have to defer this
            // because the navigation trigger is currently mutating _selectedNavigationItem — if
            // we fight it synchronously, the binding revert is overwritten on the next pump.
            RevertSelectedNavItemToCurrentView();
            return false;
        }

        // A throwing DiscardProgress is logged and swallowed, and navigation still proceeds. The
        // user already chose to discard, so a failed cleanup must not trap them in the old view.
        try { dp.DiscardProgress(); }
        catch (Exception ex) { _logger.LogError(ex, "Discard progress callback threw while leaving current view"); }
        return true;
    }

    private static Task<bool> ConfirmDiscardAsync()
    {
        return ConfirmationDialogFactory.ConfirmDiscardAsync(
            header: "Discard progress?",
            message: "Leaving this view will discard the current wizard progress. Continue?",
            okText: "Discard",
            cancelText: "Keep changes",
            maxWidth: ConfirmationDialogFactory.DefaultDiscardMessageMaxWidth);
    }

    /// <summary>
    /// Maps the current view-model type to its conceptual nav-item Title. Returns null when the
    /// current view doesn't correspond to a sidebar section (Settings, Sign Out results, or
    /// before any view is loaded). Used to suppress the discard-confirm when the requested
    /// navigation is the same logical section the user is already in.
    /// </summary>
    private string? GetTitleForCurrentView() => CurrentViewModel switch
    {
        ImportViewModel => "Import",
        DuplicateManagerViewModel => "Duplicate",
        DeleteManagerViewModel => "Delete",
        RestoreManagerViewModel => "Restore Snapshot",
        ExportManagerViewModel => "Export",
        FuzzyFindViewModel => "Fuzzy Find",
        _ => null,
    };

    /// <summary>
    /// Restores sidebar selection to the section corresponding to the current view, used when
    /// the user cancels a discard prompt mid-navigation. Because the originating navigation is
    /// still on the dispatcher's call stack, directly setting SelectedNavigationItem CAN be
    /// overwritten when the trigger unwinds — so the selection is cleared now and restored
    /// at a lower dispatcher priority.
    /// </summary>
    private void RevertSelectedNavItemToCurrentView()
    {
        var title = GetTitleForCurrentView();

        // Suppress the command bridge while we manually clear selection
        // (try/finally so the flag clears synchronously).
        _suppressNavigationItemSelectionCommand = true;
        try
        {
            // Clearing first and re-selecting later forces a real change notification. If the
            // trigger's pending write lands in between, the deferred Background-priority update
            // still wins because it runs after input and render work.
            SelectedNavigationItem = null;
            foreach (var item in NavigationItems)
                item.IsSelected = false;
        }
        finally
        {
            _suppressNavigationItemSelectionCommand = false;
        }

        // With no sidebar section for the current view (Settings or no view), the selection stays
        // cleared.
        if (title is null) return;

        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateSelectedNavigationItem(title);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        try
        {
            // Ask for confirmation first
            var tcs = new TaskCompletionSource<bool>();
            var dialogParameters = new DialogParameters
            {
                Content = "Are you sure you want to sign out?",
                Closed = (_, e) => tcs.SetResult(e.DialogResult == true)
            };
            ConfirmationDialogFactory.ApplyAppChrome(dialogParameters);

            RadWindow.Confirm(dialogParameters);

            var confirmed = await tcs.Task;
            if (!confirmed)
            {
                _logger.LogInformation("Sign-out cancelled by user");
                return;
            }

            // IsSigningOut stays true from here until the finally block, including when sign-out
            // throws.
            IsSigningOut = true;
            StatusMessage = "Signing out...";

            _logger.LogInformation("Starting sign-out process from MainViewModel");

            // Perform sign out
            await _authenticationService.SignOutAsync();

            // Clear Excel data
            _excelDataService.ClearData();

            // Reset SharePoint lists data
            _sharePointListsService.ClearData();

            // Reset UI state
            CurrentUser = "Not authenticated";
            IsAuthenticated = false;
            // Sign-out clears the view without EnsureCanLeaveCurrentViewAsync, so unsaved wizard
            // progress is dropped with no discard prompt beyond the sign-out confirmation.
            CurrentViewModel = null;

            StatusMessage = "Signed out successfully";

            _logger.LogInformation("Sign-out completed successfully from MainViewModel");
        }
        catch (Exception ex)
        {
            StatusMessage = "Error during sign-out";
            _logger.LogError(ex, "Error during sign-out from MainViewModel");
        }
        finally
        {
            IsSigningOut = false;
        }
    }

    private void UpdateSelectedNavigationItem(string title)
    {
        foreach (var item in NavigationItems)
        {
            item.IsSelected = item.Title == title;
        }

        // Suppress the selection-to-command bridge — we're programmatically syncing the
        // selection to whatever the user-initiated path just did, so re-firing the command
        // here would re-enter every navigation we just ran.
        _suppressNavigationItemSelectionCommand = true;
        try
        {
            // FirstOrDefault gives null for "Settings", which has no sidebar item. The sidebar
            // then shows nothing selected while Settings is open.
            SelectedNavigationItem = NavigationItems.FirstOrDefault(x => x.Title == title);
        }
        finally
        {
            _suppressNavigationItemSelectionCommand = false;
        }
    }

    partial void OnSelectedNavigationItemChanged(NavigationItem? value)
    {
        // Skip the command bridge when the selection was set programmatically — see
        // UpdateSelectedNavigationItem and RevertSelectedNavItemToCurrentView for why.
        if (_suppressNavigationItemSelectionCommand) return;

        if (value?.Command != null)
        {
            // The selection change drives navigation: the sidebar binds selection, not commands.
            // Execute on an async relay command returns immediately, so the leave check and
            // navigation complete later.
            value.Command.Execute(value.CommandParameter);
        }
    }

    public void UpdateStatus(string message)
    {
        StatusMessage = message;
        _logger.LogInformation("Status updated: {Message}", message);
    }

    public void UpdateUser(string user)
    {
        CurrentUser = user;
        _logger.LogInformation("User updated: {User}", user);
    }

    private void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
    {
        try
        {
            // Dispatcher.Invoke blocks the raising thread until the UI update finishes. Exceptions
            // from the handler body surface here and are only logged.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (e.IsAuthenticated)
                {
                    // Check if this is a transition from unauthenticated to authenticated
                    bool wasAuthenticated = IsAuthenticated;

                    CurrentUser = e.UserDisplayName ?? "Authenticated User";
                    IsAuthenticated = true;
                    StatusMessage = "User authenticated successfully";

                    // If this is a fresh login (not already authenticated), navigate to main content
                    if (!wasAuthenticated)
                    {
                        PerformNavigateToImport2();
                        // Licensing starts only on the false-to-true transition.
                        // SetInitialAuthenticationState does not call it.
                        App.StartDesktopLicensingAfterSignIn();
                    }
                }
                else
                {
                    CurrentUser = "Not authenticated";
                    IsAuthenticated = false;
                    // Dropping the view on sign-out also drops any unsaved progress without a
                    // prompt.
                    CurrentViewModel = null;

                    if (!string.IsNullOrEmpty(e.ErrorMessage))
                    {
                        StatusMessage = $"Authentication error: {e.ErrorMessage}";
                    }
                    else
                    {
                        StatusMessage = "Ready";
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling authentication state change in MainViewModel");
        }
    }

    private void OnExcelDataChanged(object? sender, EventArgs e)
    {
        try
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateExcelDataStatus();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Excel data change in MainViewModel");
        }
    }

    private void OnExcelDataCleared(object? sender, EventArgs e)
    {
        try
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                HasExcelData = false;
                ExcelDataInfo = "No Excel data loaded";
                _logger.LogDebug("Excel data cleared in MainViewModel");
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Excel data clear in MainViewModel");
        }
    }

    private void UpdateExcelDataStatus()
    {
        try
        {
            // Data that is loaded but invalid is shown the same as no data.
            if (_excelDataService.HasData && _excelDataService.IsDataValid)
            {
                HasExcelData = true;
                var filePreview = _excelDataService.CurrentFilePreview;
                var excelData = _excelDataService.CurrentExcelData;
                // If either preview or data is null, HasExcelData is true but ExcelDataInfo keeps
                // its previous text.
                if (filePreview != null && excelData != null)
                {
                    ExcelDataInfo = $"{filePreview.FileName} - {excelData.SheetName} ({excelData.Rows.Count} rows)";
                    _logger.LogDebug("Excel data status updated: {Info}", ExcelDataInfo);
                }
            }
            else
            {
                HasExcelData = false;
                ExcelDataInfo = "No Excel data loaded";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Excel data status");
            // On failure the status falls back to "no data" so the UI never shows stale info as
            // loaded.
            HasExcelData = false;
            ExcelDataInfo = "Error loading Excel data";
        }
    }

}
