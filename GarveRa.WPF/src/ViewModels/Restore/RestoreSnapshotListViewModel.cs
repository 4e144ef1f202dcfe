/*
 * Backs the Restore wizard's snapshot-picking step. It loads rollback snapshot entries from the
 * cache, wraps each in a selectable row, and shows them through a filtered collection view. Rows
 * report IsSelected changes to the view model, which keeps one row checked in normal mode and
 * allows many in delete mode; a suppression flag is set while selections change in bulk.
 * PrepareWizardStepAsync rebuilds the list when the step is entered and re-checks the path saved
 * in the shared wizard data, and PersistSelectionToWizard writes the choice back before the step
 * is left.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Duplicates;
using Telerik.Windows.Controls;
using WpfApp = System.Windows.Application;

namespace GarveRa.WPF.ViewModels.Restore
{
    /// <summary>
    /// One row in the Restore tab snapshot picker list.
    /// Wraps a lightweight DTO with selection state for grid multi-select.
    /// </summary>
    public partial class RestoreSelectableSnapshotRow : ObservableObject
    {
        public DuplicateRollbackSnapshot Snapshot { get; }

        public string FilePath { get; }

        [ObservableProperty]
        private bool _isSelected;

        public RestoreSelectableSnapshotRow(DuplicateRollbackSnapshot snapshot, string filePath)
        {
            Snapshot = snapshot;
            FilePath = filePath;
        }

        /// <summary>
        /// Converts the stored UTC creation time to the machine's local zone, both for display and
        /// for the date part of the search filter.
        /// </summary>
        public DateTime CreatedAtLocal => Snapshot.CreatedAtUtc.ToLocalTime();

        public int ItemCount => Snapshot.Items.Count;

        public string? UserUpn => Snapshot.UserUpn;

        public string ListsAffected
        {
            get
            {
                // Blank names are dropped and duplicates are compared ignoring case. For list
                // names "sales", "Finance", "Sales" and "" the result is "Finance, sales", since
                // Distinct keeps the first spelling seen and the ordering ignores case.
                var distinct = Snapshot.Items
                    .Select(i => i.ListName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

                return string.Join(", ", distinct);
            }
        }
    }

    /// <summary>
    /// Represents a failed item during restore
    /// </summary>
    public sealed class RestoreFailedItem
    {
        public string ListName { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Step 1: Lists all snapshots sorted newest-first.
    /// Works with a multi-select grid: normal mode locks to one row,
    /// delete mode allows checkbox selection of multiple rows for bulk deletion.
    /// </summary>
    public partial class RestoreSnapshotListViewModel : ObservableObject
    {
        private readonly ILogger<RestoreSnapshotListViewModel> _logger;
        private readonly IDuplicateRollbackCache _rollbackCache;
        /// <summary>
        /// Wizard state shared with other steps. It is read when the list is rebuilt, to re-check
        /// the earlier choice, and written by PersistSelectionToWizard.
        /// </summary>
        private readonly RestoreWizardData _restoreWizardData;

        /// <summary>
        /// When true, row <see cref="RestoreSelectableSnapshotRow.IsSelected"/> changes do not run normal-mode
        /// single-select enforcement (used for initial list build and bulk Select all / none).
        /// </summary>
        private bool _suppressRowChangePropagation;

        /// <summary>
        /// Normal view source — exposed to the View so the grid can display already-filtered rows.
        /// </summary>
        public ICollectionView SnapshotRowsView { get; }

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _statusMessage = "Select a snapshot to restore.";

        [ObservableProperty]
        private ObservableCollection<RestoreSelectableSnapshotRow> _snapshotRows = new();

        /// <summary>
        /// In normal mode: the single checked row (wizard nav contract).
        /// Returns null when nothing is selected or when in delete mode with multiple rows.
        /// </summary>
        public RestoreSelectableSnapshotRow? SelectedSnapshot =>
            IsMultiSelectMode ? null : SnapshotRows.FirstOrDefault(r => r.IsSelected);

        /// <summary>
        /// Counts checked rows across the whole collection, including rows hidden by the search
        /// filter.
        /// </summary>
        public int SelectedCount => SnapshotRows.Count(r => r.IsSelected);

        public bool HasSelectedRows => SelectedCount > 0;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private bool _isMultiSelectMode;

        /// <summary>
        /// Starts from a clean slate so that a row checked as the restore choice is not carried
        /// into the delete set.
        /// </summary>
        [RelayCommand]
        private void EnterDeleteMode()
        {
            ClearAllSelections();
            IsMultiSelectMode = true;
            StatusMessage = "Select snapshots to delete.";
        }

        /// <summary>
        /// Leaving delete mode also unchecks every row, so any restore choice must be picked again.
        /// </summary>
        [RelayCommand]
        private void CancelDeleteMode()
        {
            ClearAllSelections();
            IsMultiSelectMode = false;
            StatusMessage = $"Loaded {SnapshotRows.Count} snapshot(s).";
        }

        [RelayCommand]
        private void SelectAll()
        {
            ApplyBulkSelection(isSelected: true);
        }

        [RelayCommand]
        private void SelectNone()
        {
            ApplyBulkSelection(isSelected: false);
        }

        /// <summary>
        /// Walks the filtered view, so only rows matching the current search text change and hidden
        /// rows keep their state. The flag stops each row change from running single-select
        /// enforcement; the aggregates are raised once afterwards.
        /// </summary>
        private void ApplyBulkSelection(bool isSelected)
        {
            _suppressRowChangePropagation = true;
            try
            {
                foreach (RestoreSelectableSnapshotRow row in SnapshotRowsView)
                    row.IsSelected = isSelected;
            }
            finally
            {
                _suppressRowChangePropagation = false;
            }

            RaiseSelectionAggregates();
        }

        /// <summary>
        /// SelectedSnapshot, SelectedCount and HasSelectedRows are computed and raise no change
        /// events of their own, so every path that alters selection must call this or raise them
        /// itself. The delete command's CanExecute depends on them too.
        /// </summary>
        private void RaiseSelectionAggregates()
        {
            OnPropertyChanged(nameof(SelectedSnapshot));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(HasSelectedRows));
            DeleteSelectedSnapshotsCommand.NotifyCanExecuteChanged();
        }

        private bool CanDeleteSelectedSnapshots()
        {
            return IsMultiSelectMode && HasSelectedRows;
        }

        /// <summary>
        /// Enabled only while delete mode is on and at least one row is checked, as re-evaluated by
        /// the NotifyCanExecuteChanged calls.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeleteSelectedSnapshots))]
        private async Task DeleteSelectedSnapshotsAsync()
        {
            // Copied to a list because the loop below removes rows from SnapshotRows while walking
            // it.
            List<RestoreSelectableSnapshotRow> toDelete = SnapshotRows.Where(r => r.IsSelected).ToList();
            if (toDelete.Count == 0)
                return;

            // Keeps the continuation on the UI thread, which the following removals from the bound
            // collection and the status updates need.
            bool confirm = await ConfirmAsync(
                $"Delete {toDelete.Count} snapshot(s)? This cannot be undone.").ConfigureAwait(true);
            if (!confirm)
                return;

            int deleted = 0;
            int failed = 0;
            foreach (RestoreSelectableSnapshotRow row in toDelete)
            {
                // If the cache delete throws, the row is neither removed nor counted, and it stays
                // in the list still checked.
                try
                {
                    _rollbackCache.Delete(row.FilePath);
                    SnapshotRows.Remove(row);
                    deleted++;
                }
                catch (Exception ex)
                {
                    // Each failure is logged and counted. With three rows checked and one failing,
                    // the status reads "Deleted 2, 1 failed."
                    failed++;
                    _logger.LogWarning(ex, "Failed to delete snapshot file {Path}", row.FilePath);
                }
            }

            // Turning delete mode off runs OnIsMultiSelectModeChanged, which refreshes
            // SelectedSnapshot and the command's CanExecute.
            IsMultiSelectMode = false;
            StatusMessage = failed == 0
                ? $"Deleted {deleted} snapshot(s)."
                : $"Deleted {deleted}, {failed} failed.";

            OnPropertyChanged(nameof(SelectedSnapshot));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(HasSelectedRows));
        }

        /// <summary>
        /// Unlike ApplyBulkSelection, this walks every row rather than the filtered view, so rows
        /// hidden by the search are unchecked too.
        /// </summary>
        private void ClearAllSelections()
        {
            _suppressRowChangePropagation = true;
            try
            {
                foreach (RestoreSelectableSnapshotRow row in SnapshotRows)
                    row.IsSelected = false;
            }
            finally
            {
                _suppressRowChangePropagation = false;
            }

            RaiseSelectionAggregates();
        }

        private static Task<bool> ConfirmAsync(string message)
        {
            // Bridges the callback-based Telerik confirm dialog to an awaitable task. The task
            // completes only when the dialog's Closed callback fires, and a null DialogResult
            // counts as a refusal.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Telerik.Windows.Controls.DialogParameters dialogParameters = new Telerik.Windows.Controls.DialogParameters
            {
                Content = ConfirmationDialogFactory.WrappedMessage(message),
                Closed = (_, args) => tcs.SetResult(args.DialogResult ?? false)
            };
            ConfirmationDialogFactory.ApplyAppChrome(dialogParameters);
            Telerik.Windows.Controls.RadWindow.Confirm(dialogParameters);
            return tcs.Task;
        }

        /// <summary>
        /// The view's filter reads SearchText each time it runs, so a refresh is needed to run
        /// FilterRow again over all rows.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            SnapshotRowsView.Refresh();
        }

        /// <summary>
        /// SelectedSnapshot returns null in delete mode whatever is checked, and delete CanExecute
        /// depends on the mode, so both are re-evaluated whenever the mode flips.
        /// </summary>
        partial void OnIsMultiSelectModeChanged(bool value)
        {
            OnPropertyChanged(nameof(SelectedSnapshot));
            DeleteSelectedSnapshotsCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// View filter: matches the search text case-insensitively against the user,
        /// the affected lists or the local creation date.
        /// </summary>
        private bool FilterRow(object obj)
        {
            if (obj is not RestoreSelectableSnapshotRow row)
                return false;

            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            // Leading and trailing spaces are ignored, so " sales " matches a row whose
            // ListsAffected is "Finance, Sales".
            string search = SearchText.Trim();
            if (row.UserUpn?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
                return true;

            if (row.ListsAffected.Contains(search, StringComparison.OrdinalIgnoreCase))
                return true;

            // Uses the current culture's "g" pattern (short date plus short time), so the text
            // that matches a date depends on the machine's regional settings.
            return row.CreatedAtLocal.ToString("g").Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps the row handlers in step with Add and Remove. A Clear raises a reset with no
        /// OldItems, so that case detaches nothing here.
        /// </summary>
        private void OnSnapshotRowsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (RestoreSelectableSnapshotRow row in e.NewItems)
                    row.PropertyChanged += OnRowSelectionChanged;
            }

            if (e.OldItems != null)
            {
                foreach (RestoreSelectableSnapshotRow row in e.OldItems)
                    row.PropertyChanged -= OnRowSelectionChanged;
            }
        }

        /// <summary>
        /// Central reaction to a user checking or unchecking a row. It ignores other property
        /// changes and any change made while bulk updates are suppressed.
        /// </summary>
        private void OnRowSelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(RestoreSelectableSnapshotRow.IsSelected))
                return;

            if (_suppressRowChangePropagation)
                return;

            // In normal mode: single-select — deselect all others when one is checked
            // In delete mode: multi-select — any number of rows can be checked
            if (!IsMultiSelectMode
                && sender is RestoreSelectableSnapshotRow changedRow
                && changedRow.IsSelected)
            {
                // Unchecking the other rows re-enters this handler for each of them. Those calls
                // see an unchecked row, skip this loop and only re-raise the aggregates.
                foreach (RestoreSelectableSnapshotRow row in SnapshotRows)
                {
                    if (ReferenceEquals(row, changedRow)) continue;
                    if (row.IsSelected) row.IsSelected = false;
                }
            }

            OnPropertyChanged(nameof(SelectedSnapshot));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(HasSelectedRows));
            DeleteSelectedSnapshotsCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Reloads list from cache when the user enters this wizard step.
        /// </summary>
        public async Task PrepareWizardStepAsync()
        {
            try
            {
                IsLoading = true;
                StatusMessage = "Loading snapshots…";

                // The continuation after this await may resume off the UI thread, which is why all
                // collection and property updates below go through the dispatcher.
                IReadOnlyList<DuplicateRollbackSnapshotEntry> entries =
                    await _rollbackCache.ListWithPathsAsync(CancellationToken.None).ConfigureAwait(false);

                await WpfApp.Current.Dispatcher.InvokeAsync(
                    () => {
                        // Handlers are detached by hand because SnapshotRows.Clear raises a reset
                        // with no OldItems, so OnSnapshotRowsCollectionChanged cannot detach them.
                        foreach (RestoreSelectableSnapshotRow row in SnapshotRows)
                            row.PropertyChanged -= OnRowSelectionChanged;

                        _suppressRowChangePropagation = true;
                        try
                        {
                            SnapshotRows.Clear();
                            IsMultiSelectMode = false;
                            // Path chosen on an earlier visit. The row whose file path equals it,
                            // compared ignoring case, starts checked, so returning to this step
                            // keeps the previous choice.
                            string? persistPath = _restoreWizardData.SelectedSnapshotPath;
                            foreach (DuplicateRollbackSnapshotEntry entry in entries)
                            {
                                // IsSelected is set in the initializer, before the row has any
                                // subscriber, so restoring the choice triggers no selection
                                // handling.
                                RestoreSelectableSnapshotRow rowVm = new RestoreSelectableSnapshotRow(entry.Snapshot, entry.FilePath)
                                {
                                    IsSelected = !string.IsNullOrEmpty(persistPath)
                                                 && string.Equals(entry.FilePath, persistPath, StringComparison.OrdinalIgnoreCase)
                                };

                                rowVm.PropertyChanged += OnRowSelectionChanged;
                                SnapshotRows.Add(rowVm);
                            }
                        }
                        finally
                        {
                            _suppressRowChangePropagation = false;
                        }

                        StatusMessage = SnapshotRows.Count == 0
                            ? "No snapshots found. Run a deduplication first."
                            : $"Loaded {SnapshotRows.Count} snapshot(s).";

                        // Raised once after the rebuild so that bindings and the delete command
                        // see the restored selection.
                        RaiseSelectionAggregates();
                    }).Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Catches failures both from reading the cache and from the rebuild dispatched
                // above, since the awaited dispatcher task carries its exception.
                _logger.LogError(ex, "Restore snapshot list load failed");
                await WpfApp.Current.Dispatcher.InvokeAsync(
                    () => { StatusMessage = "Error loading snapshots."; });
            }
            finally
            {
                // Runs in every outcome and on the UI thread, so the loading flag is cleared even
                // after an error.
                await WpfApp.Current.Dispatcher.InvokeAsync(() => IsLoading = false);
            }
        }

        /// <summary>
        /// Copies the selected snapshot into wizard data before leaving step 1.
        /// In normal mode: <see cref="SelectedSnapshot"/> is the single checked row.
        /// In delete mode: wizard data is cleared.
        /// </summary>
        public void PersistSelectionToWizard()
        {
            // In delete mode SelectedSnapshot is null, so this path clears both the wizard's
            // snapshot and its path.
            RestoreSelectableSnapshotRow? row = SelectedSnapshot;

            if (row == null)
            {
                _restoreWizardData.SelectedSnapshot = null;
                _restoreWizardData.SelectedSnapshotPath = null;
                return;
            }

            // Both the snapshot and its file path are stored. The path is what
            // PrepareWizardStepAsync compares against to re-check the row later.
            _restoreWizardData.SelectedSnapshot = row.Snapshot;
            _restoreWizardData.SelectedSnapshotPath = row.FilePath;
        }

        public RestoreSnapshotListViewModel(
            ILogger<RestoreSnapshotListViewModel> logger,
            IDuplicateRollbackCache rollbackCache,
            RestoreWizardData restoreWizardData)
        {
            _logger = logger;
            _rollbackCache = rollbackCache;
            _restoreWizardData = restoreWizardData;

            // The default view is shared by anything that binds to the same collection, so the
            // filter set below applies to those bindings as well.
            SnapshotRowsView = CollectionViewSource.GetDefaultView(SnapshotRows);
            SnapshotRowsView.Filter = FilterRow;

            // Subscribe/unsubscribe row selection handlers as rows are added and removed.
            SnapshotRows.CollectionChanged += OnSnapshotRowsCollectionChanged;
        }
    }
}
