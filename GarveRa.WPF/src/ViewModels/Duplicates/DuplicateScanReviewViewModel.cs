/*
 * Drives a wizard step that scans the selected lists for duplicate rows and lets the user choose
 * how each duplicate group is resolved. Scan options and results live in the shared
 * DuplicateWizardData, so returning to the step rebuilds the view from stored groups instead of
 * rescanning. A scan runs the detection service off the UI thread, then marshals the results back
 * through the dispatcher, applies a default keep-newest action plus any pending saved resolutions,
 * and builds one view model per group. Each group is observed so that per-group edits update the
 * combined bulk action and step validity, and a debounced text filter narrows the displayed
 * groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Licensing.Contracts;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Services.Duplicates;
using GarveRa.WPF.Services.Templates;

namespace GarveRa.WPF.ViewModels.Duplicates
{
    /// <summary>
    /// Duplicate finder (scan options + results).
    /// </summary>
    public partial class DuplicateScanReviewViewModel : ObservableObject, IDisposable
    {
        private readonly Microsoft.Extensions.Logging.ILogger<DuplicateScanReviewViewModel> _logger;
        private readonly DuplicateWizardData _duplicateWizardData;
        private readonly IDuplicateDetectionService _duplicateDetectionService;
        private readonly ILicenseService _licenseService;
        private readonly ISubscriptionEntitlementSource _subscriptionEntitlementSource;
        /// <summary>
        /// Set while ApplyBulkAction writes to groups, so the group change handler ignores those
        /// writes instead of treating them as user edits.
        /// </summary>
        private bool _applyingBulkAction;
        /// <summary>
        /// True only while OnGroupPropertyChanged is subscribed on the current
        /// _duplicateWizardData.Groups; keeps detach and attach from unsubscribing twice or
        /// subscribing twice.
        /// </summary>
        private bool _groupsAttached;
        /// <summary>
        /// Restarted on every filter change, so the filter runs once, 250 ms after the last
        /// keystroke, rather than on each character.
        /// </summary>
        private readonly DispatcherTimer _filterDebounceTimer;
        private static readonly TimeSpan FilterDebounceInterval = TimeSpan.FromMilliseconds(250);

        public DuplicateScanOptions ScanOptions => _duplicateWizardData.ScanOptions;

        public IReadOnlyList<DuplicateComparisonModeOption> ComparisonModeOptions { get; }

        [ObservableProperty]
        private bool _isScanning;

        [ObservableProperty]
        private bool _scanCompleted;

        [ObservableProperty]
        private bool _scanFailed;

        [ObservableProperty]
        private string _statusMessage = "Ready to scan.";

        [ObservableProperty]
        private string _scanProgressMessage = "Scanning…";

        [ObservableProperty]
        private double _scanProgressValue;

        [ObservableProperty]
        private bool _scanProgressIsIndeterminate = true;

        [ObservableProperty]
        private string _filterText = string.Empty;

        /// <summary>
        /// Set while SyncComparisonSelection writes IsSelected, so the option change handler does
        /// not react to those writes and recurse.
        /// </summary>
        private bool _syncingComparisonSelection;

        /// <summary>
        /// Groups shown in the results list, after the filter is applied.
        /// </summary>
        public BulkObservableCollection<DuplicateGroupViewModel> Groups { get; } = new();

        /// <summary>
        /// Unfiltered master list of group view models; Groups holds only the subset that matches
        /// FilterText.
        /// </summary>
        private readonly List<DuplicateGroupViewModel> _allGroupViewModels = new();

        public DuplicateScanReviewViewModel(
            ILogger<DuplicateScanReviewViewModel> logger,
            DuplicateWizardData duplicateWizardData,
            IDuplicateDetectionService duplicateDetectionService,
            ILicenseService licenseService,
            ISubscriptionEntitlementSource subscriptionEntitlementSource)
        {
            _logger = logger;
            _duplicateWizardData = duplicateWizardData;
            _duplicateDetectionService = duplicateDetectionService;
            _licenseService = licenseService;
            _subscriptionEntitlementSource = subscriptionEntitlementSource;

            // The across-lists mode is marked paid, and RefreshComparisonModeEntitlement decides
            // from the license whether it can be picked.
            ComparisonModeOptions = new[]
            {
                new DuplicateComparisonModeOption(DuplicateComparisonMode.WithinEachList, isPaidFeature: false),
                new DuplicateComparisonModeOption(DuplicateComparisonMode.AcrossSelectedLists, isPaidFeature: true)
            };

            foreach (var option in ComparisonModeOptions)
            {
                option.PropertyChanged += OnComparisonOptionChanged;
            }

            // Runs before anything else reads the options, so a saved across-lists mode without
            // the entitlement is reset at once.
            RefreshComparisonModeEntitlement();
            _subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;

            _filterDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = FilterDebounceInterval
            };
            _filterDebounceTimer.Tick += OnFilterDebounceTick;
        }

        private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
        {
            // Entitlement changes can be raised off the UI thread; option properties bound to the
            // view are updated on the dispatcher, either directly or by queuing the refresh.
            if (Application.Current?.Dispatcher.CheckAccess() == true)
            {
                RefreshComparisonModeEntitlement();
                return;
            }

            Application.Current?.Dispatcher.InvokeAsync(RefreshComparisonModeEntitlement);
        }

        private void RefreshComparisonModeEntitlement()
        {
            var allowAcrossLists = _licenseService.IsFeatureEnabled(AppFeature.CrossListDuplicateComparison);
            foreach (var option in ComparisonModeOptions)
            {
                // A free option is always selectable; a paid one only when the feature is enabled,
                // and the badge shows exactly when it is paid but locked.
                option.IsSelectable = !option.IsPaidFeature || allowAcrossLists;
                option.ShowPaidBadge = option.IsPaidFeature && !allowAcrossLists;
            }

            // Falls back to within-each-list when the entitlement is missing, for example after it
            // has been lost, so a scan cannot run in a locked mode.
            if (!allowAcrossLists
                && ScanOptions.ComparisonMode == DuplicateComparisonMode.AcrossSelectedLists)
            {
                ScanOptions.ComparisonMode = DuplicateComparisonMode.WithinEachList;
            }

            SyncComparisonSelection();
        }

        private void OnComparisonOptionChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_syncingComparisonSelection || e.PropertyName != nameof(DuplicateComparisonModeOption.IsSelected))
            {
                return;
            }

            if (sender is not DuplicateComparisonModeOption option)
            {
                return;
            }

            // A click on a locked option changes no mode; the following sync then sets IsSelected
            // back to match the mode still in effect.
            if (option.IsSelected && option.IsSelectable)
            {
                ScanOptions.ComparisonMode = option.Mode;
            }

            SyncComparisonSelection();
        }

        private void SyncComparisonSelection()
        {
            // Each IsSelected write raises PropertyChanged into OnComparisonOptionChanged; the
            // flag makes those calls return early, and finally clears it even if a handler throws.
            _syncingComparisonSelection = true;
            try
            {
                foreach (var option in ComparisonModeOptions)
                {
                    // Leaves exactly one option selected, the one whose Mode equals
                    // ScanOptions.ComparisonMode.
                    option.IsSelected = option.Mode == ScanOptions.ComparisonMode;
                }
            }
            finally
            {
                _syncingComparisonSelection = false;
            }
        }

        public void Dispose()
        {
            // Removing the handler stops the entitlement source from keeping this instance
            // reachable after disposal.
            _subscriptionEntitlementSource.Changed -= OnSubscriptionEntitlementsChanged;
            foreach (var option in ComparisonModeOptions)
            {
                option.PropertyChanged -= OnComparisonOptionChanged;
            }

            DetachGroupObservers();
        }

        partial void OnFilterTextChanged(string value)
        {
            // Stop then Start resets the interval, so typing "abc" quickly yields one tick after
            // the last character.
            _filterDebounceTimer.Stop();
            _filterDebounceTimer.Start();
        }

        private void OnFilterDebounceTick(object? sender, EventArgs e)
        {
            // The timer repeats by default, so it is stopped to make each debounce fire only once.
            _filterDebounceTimer.Stop();
            ApplyFilterToGroupsView();
        }

        public int TotalGroupsFound => _duplicateWizardData.TotalGroupsFound;
        public int DisplayedGroupCount => Groups.Count;
        /// <summary>
        /// Reads the stored count, not Groups.Count, so it stays true when a filter hides every
        /// group.
        /// </summary>
        public bool HasGroupsFound => ScanCompleted && _duplicateWizardData.TotalGroupsFound > 0;

        /// <summary>
        /// The step is valid only after a successful scan that found groups, and when every group
        /// set to KeepSelected has an item chosen to keep.
        /// </summary>
        public bool IsStepValid =>
            ScanCompleted &&
            !ScanFailed &&
            _duplicateWizardData.Groups.Count > 0 &&
            _duplicateWizardData.Groups.All(g =>
                g.ResolutionAction != DuplicateResolutionAction.KeepSelected ||
                g.SelectedItemToKeep is not null);

        private static readonly IReadOnlyList<DuplicateResolutionAction> BulkActionOptionsList = new[]
        {
            DuplicateResolutionAction.KeepAll,
            DuplicateResolutionAction.KeepNewest,
            DuplicateResolutionAction.KeepOldest,
            DuplicateResolutionAction.KeepSelected,
        };

        public IReadOnlyList<DuplicateResolutionAction> BulkActionOptions => BulkActionOptionsList;

        public DuplicateResolutionAction BulkAction
        {
            get
            {
                // With no groups there is nothing to combine, so the default action is reported.
                if (_duplicateWizardData.Groups.Count == 0)
                    return DuplicateResolutionAction.KeepNewest;

                // Combines per-group actions: if all groups share one action other than
                // KeepSelected, that action is shown; mixed actions, such as KeepAll and
                // KeepOldest, show KeepSelected to signal per-group choices.
                var actions = _duplicateWizardData.Groups.Select(g => g.ResolutionAction).Distinct().ToList();
                if (actions.Count == 1 && actions[0] != DuplicateResolutionAction.KeepSelected)
                    return actions[0];

                return DuplicateResolutionAction.KeepSelected;
            }
            set
            {
                // KeepSelected is only an indicator of mixed or manual choices and cannot be
                // applied in bulk; reapplying the current action is skipped so manual picks are
                // not reset.
                if (value == DuplicateResolutionAction.KeepSelected || value == BulkAction)
                    return;

                ApplyBulkAction(value);
                RaiseBulkActionState();
                OnPropertyChanged(nameof(IsStepValid));
            }
        }

        /// <summary>
        /// Rebuilds the view synchronously from groups already held in the wizard data, so stored
        /// results and their resolutions survive moving between steps.
        /// </summary>
        public Task PrepareWizardStepAsync()
        {
            // Detaching must happen while _duplicateWizardData.Groups still holds the observed
            // groups, otherwise handlers stay on them.
            DetachGroupObservers();
            _allGroupViewModels.Clear();
            Groups.Clear();
            // Clearing the filter may start the debounce timer; RebuildGroupViewModels stops it
            // again when it applies the filter.
            FilterText = string.Empty;
            ScanFailed = false;

            if (_duplicateWizardData.Groups.Count > 0)
            {
                RebuildGroupViewModels();
                AttachGroupObservers();
                ScanCompleted = true;
                StatusMessage = $"Found {_duplicateWizardData.TotalGroupsFound} duplicate group(s).";
            }
            else
            {
                ScanCompleted = false;
                StatusMessage = "Click Search Duplicates to scan with the current options.";
            }

            OnPropertyChanged(nameof(TotalGroupsFound));
            OnPropertyChanged(nameof(DisplayedGroupCount));
            OnPropertyChanged(nameof(HasGroupsFound));
            RaiseBulkActionState();
            OnPropertyChanged(nameof(IsStepValid));
            SearchDuplicatesCommand.NotifyCanExecuteChanged();
            return Task.CompletedTask;
        }

        private bool CanSearchDuplicates() => !IsScanning;

        [RelayCommand(CanExecute = nameof(CanSearchDuplicates))]
        private async Task SearchDuplicatesAsync()
        {
            // Observers are removed before the wizard data's group list is replaced below, since
            // detaching walks that list.
            DetachGroupObservers();
            _allGroupViewModels.Clear();
            Groups.Clear();
            FilterText = string.Empty;

            ScanCompleted = false;
            ScanFailed = false;
            IsScanning = true;
            StatusMessage = "Scanning…";
            ScanProgressMessage = "Scanning…";
            ScanProgressValue = 0;
            ScanProgressIsIndeterminate = true;

            // Stored results are cleared before scanning so a failed scan leaves no stale groups
            // behind and IsStepValid is false.
            _duplicateWizardData.Groups = new List<DuplicateGroup>();
            _duplicateWizardData.TotalGroupsFound = 0;
            OnPropertyChanged(nameof(TotalGroupsFound));
            OnPropertyChanged(nameof(DisplayedGroupCount));
            OnPropertyChanged(nameof(HasGroupsFound));
            RaiseBulkActionState();
            OnPropertyChanged(nameof(IsStepValid));
            SearchDuplicatesCommand.NotifyCanExecuteChanged();

            try
            {
                var listSelections = new List<DuplicateBusinessKeySelection>();
                // Each selected list must have at least one business key column; otherwise the
                // scan stops before calling the service, and the catch below shows the message as
                // a scan failure.
                foreach (var list in _duplicateWizardData.SelectedLists)
                {
                    if (!_duplicateWizardData.BusinessKeyColumnsByList.TryGetValue(list.Id, out var cols) || cols.Count == 0)
                    {
                        throw new InvalidOperationException($"Missing business key columns for list {list.DisplayName}.");
                    }

                    listSelections.Add(new DuplicateBusinessKeySelection
                    {
                        SiteId = list.SiteId,
                        ListId = list.Id,
                        ListName = list.DisplayName,
                        SelectedColumns = cols
                    });
                }

                // Progress<T> posts callbacks to the synchronization context present when it is
                // created, so when the command runs on the UI thread, OnScanProgress updates bound
                // properties there.
                var progress = new Progress<DuplicateScanProgress>(OnScanProgress);

                var groups = await _duplicateDetectionService.ScanAsync(
                    listSelections,
                    _duplicateWizardData.ScanOptions,
                    progress,
                    CancellationToken.None).ConfigureAwait(false);

                // After ConfigureAwait(false) the code may resume on a pool thread, so every
                // update to bound state and group objects goes through the dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var found = groups.ToList();
                    _duplicateWizardData.TotalGroupsFound = found.Count;
                    _duplicateWizardData.Groups = found;
                    // Every group first gets KeepNewest with its default item to keep; saved
                    // resolutions applied next override that default per group.
                    ApplyBulkAction(DuplicateResolutionAction.KeepNewest);

                    var resolutions = _duplicateWizardData.PendingGroupResolutions;
                    if (resolutions is { Count: > 0 })
                    {
                        WizardTemplateSnapshots.ApplyGroupResolutions(found, resolutions);
                        // Pending resolutions are consumed once, so a later rescan falls back to
                        // the plain defaults.
                        _duplicateWizardData.PendingGroupResolutions = null;
                    }

                    RebuildGroupViewModels();
                    // Observers are attached only after defaults and saved resolutions have been
                    // written, so those writes do not flip groups to KeepSelected.
                    AttachGroupObservers();
                    StatusMessage = $"Found {found.Count} duplicate group(s).";
                    ScanCompleted = true;
                    OnPropertyChanged(nameof(TotalGroupsFound));
                    OnPropertyChanged(nameof(DisplayedGroupCount));
                    OnPropertyChanged(nameof(HasGroupsFound));
                    RaiseBulkActionState();
                    OnPropertyChanged(nameof(IsStepValid));
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Duplicate scan failed");
                // Only the message and flags are set here; the groups were already cleared before
                // the scan started, so no partial results are shown.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StatusMessage = $"Scan failed: {ex.Message}";
                    ScanFailed = true;
                    ScanCompleted = false;
                    OnPropertyChanged(nameof(IsStepValid));
                });
            }
            finally
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // In finally so the command is enabled again after both success and failure.
                    IsScanning = false;
                    SearchDuplicatesCommand.NotifyCanExecuteChanged();
                });
            }
        }

        private void OnScanProgress(DuplicateScanProgress progress)
        {
            // The grouping phase has no per-list count, so the bar turns indeterminate and only
            // the total item count is reported.
            if (progress.Phase == "Grouping")
            {
                ScanProgressIsIndeterminate = true;
                ScanProgressMessage =
                    $"Matching duplicate groups across {progress.ItemsLoadedTotal:N0} item(s)…";
                return;
            }

            if (progress.TotalLists > 0)
            {
                ScanProgressIsIndeterminate = false;
                // Progress is a fraction from 0 to 1: two of five lists finished gives 2.0 / 5 =
                // 0.4; the double cast avoids integer division to 0.
                ScanProgressValue = (double)progress.CompletedLists / progress.TotalLists;
            }
            else
            {
                // With no total list count known, a fraction cannot be computed.
                ScanProgressIsIndeterminate = true;
            }

            ScanProgressMessage =
                $"Fetching {progress.CurrentListName} — {progress.ItemsLoadedTotal:N0} item(s) fetched…";
        }

        public void DetachGroupObservers()
        {
            if (!_groupsAttached)
            {
                return;
            }

            foreach (var group in _duplicateWizardData.Groups)
            {
                group.PropertyChanged -= OnGroupPropertyChanged;
            }

            _groupsAttached = false;
        }

        private void AttachGroupObservers()
        {
            // Detaching first keeps a second attach from adding a duplicate handler to the same
            // groups.
            DetachGroupObservers();

            foreach (var group in _duplicateWizardData.Groups)
            {
                group.PropertyChanged += OnGroupPropertyChanged;
            }

            _groupsAttached = true;
        }

        private void OnGroupPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_applyingBulkAction)
            {
                return;
            }

            if (sender is not DuplicateGroup group)
            {
                return;
            }

            // Choosing an item by hand switches that group to KeepSelected, which makes BulkAction
            // report KeepSelected and can make the step valid.
            if (e.PropertyName == nameof(DuplicateGroup.SelectedItemToKeep))
            {
                group.ResolutionAction = DuplicateResolutionAction.KeepSelected;
                RaiseBulkActionState();
                OnPropertyChanged(nameof(IsStepValid));
            }
            else if (e.PropertyName == nameof(DuplicateGroup.ResolutionAction))
            {
                RaiseBulkActionState();
                OnPropertyChanged(nameof(IsStepValid));
            }
        }

        private void ApplyBulkAction(DuplicateResolutionAction action)
        {
            _applyingBulkAction = true;
            try
            {
                // Each group's item to keep is recomputed for the new action; the item view models
                // are then refreshed from the updated groups.
                foreach (var group in _duplicateWizardData.Groups)
                {
                    group.ResolutionAction = action;
                    group.SelectedItemToKeep = WizardTemplateSnapshots.ResolveDefaultItemToKeep(group, action);
                }

                foreach (var vm in _allGroupViewModels)
                {
                    vm.SyncFromGroup();
                }
            }
            finally
            {
                // Reset in finally so one failing group does not leave user edits ignored
                // afterwards.
                _applyingBulkAction = false;
            }
        }

        private void RebuildGroupViewModels()
        {
            _allGroupViewModels.Clear();
            foreach (var group in _duplicateWizardData.Groups)
            {
                _allGroupViewModels.Add(new DuplicateGroupViewModel(group));
            }

            // The new view models are shown through the current filter rather than added directly
            // to Groups.
            ApplyFilterToGroupsView();
        }

        private void ApplyFilterToGroupsView()
        {
            // Surrounding spaces are ignored, so "  sales " filters as "sales"; an empty result
            // shows every group.
            var filter = FilterText?.Trim() ?? string.Empty;
            IEnumerable<DuplicateGroupViewModel> filtered = _allGroupViewModels;

            if (!string.IsNullOrEmpty(filter))
            {
                filtered = filtered.Where(vm => GroupMatchesFilter(vm, filter));
            }

            // Stopping here cancels a pending debounce tick, which would otherwise apply the same
            // filter again.
            _filterDebounceTimer.Stop();
            Groups.ReplaceAll(filtered);
            OnPropertyChanged(nameof(DisplayedGroupCount));
        }

        private static bool GroupMatchesFilter(DuplicateGroupViewModel vm, string filter)
        {
            // Case-insensitive substring match: "sales" matches a business key containing "Sales"
            // or any item from a list named "Sales Orders".
            if (!string.IsNullOrEmpty(vm.BusinessKeyDisplay) &&
                vm.BusinessKeyDisplay.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (var item in vm.Group.Items)
            {
                if (!string.IsNullOrEmpty(item.ListName) &&
                    item.ListName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private void RaiseBulkActionState()
        {
            // BulkAction is computed from the groups, so its change is raised by hand whenever a
            // group's action or chosen item may have changed.
            OnPropertyChanged(nameof(BulkAction));
        }
    }
}
