/*
 * Loads the items and columns of the chosen SharePoint list, filters them by a case-insensitive
 * contains match, and tracks which rows are checked for deletion. PrepareWizardStepAsync either
 * reuses items and columns cached in the shared DeleteWizardData under a "siteId|listId" key or
 * fetches both at once. It then, on the UI dispatcher, rebuilds the column choices, maps items
 * into rows that keep earlier selections, and restores the last applied filter. FilterRow reads
 * only the applied column and text, which ApplyFilter and ClearFilter set and write back to the
 * wizard data. Checked rows reach the wizard only through PersistSelectionToWizard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Delete;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Duplicates;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels.Delete;

/// <summary>
/// Step 2 of the Delete Manager wizard: browse loaded list items, filter by a column value contains match, check
/// which rows to delete, and persist selections to <see cref="DeleteWizardData"/> for the next step.
/// List items are fetched with <see cref="IImportService.GetAllListItemsWithProgressAsync"/>.
/// </summary>
public partial class DeleteFilterAndSelectViewModel : ObservableObject
{
    /// <summary>Number of loaded items between progress reports, so the loading overlay can show progress without flooding the UI thread.</summary>
    private const int LoadingProgressReportInterval = 200;

    private readonly ILogger<DeleteFilterAndSelectViewModel> _logger;
    private readonly DeleteWizardData _deleteWizardData;
    private readonly GarveRa.WPF.Services.IAuthenticationService _authenticationService;
    private readonly IImportService _importService;
    private readonly ISharePointColumnService _sharePointColumnService;
    /// <summary>
    /// Default view over AllRows, so any control bound to AllRows shares this filter; the predicate
    /// reads the applied values directly, so Refresh must be called after they change or the shown
    /// rows go stale.
    /// </summary>
    private readonly ICollectionView _filteredRowsView;
    /// <summary>
    /// True while many rows change at once, so OnRowPropertyChanged skips one recount per row; each
    /// setter resets it in finally and leaves a single recount to run afterwards.
    /// </summary>
    private bool _suppressRowChangePropagation;

    public DeleteFilterAndSelectViewModel(
        ILogger<DeleteFilterAndSelectViewModel> logger,
        DeleteWizardData deleteWizardData,
        GarveRa.WPF.Services.IAuthenticationService authenticationService,
        IImportService importService,
        ISharePointColumnService sharePointColumnService)
    {
        _logger = logger;
        _deleteWizardData = deleteWizardData;
        _authenticationService = authenticationService;
        _importService = importService;
        _sharePointColumnService = sharePointColumnService;

        // AllRows is get-only and refilled in place by ReplaceAll, so this view stays bound to the
        // same collection for the life of the view model.
        _filteredRowsView = System.Windows.Data.CollectionViewSource.GetDefaultView(AllRows);
        _filteredRowsView.Filter = FilterRow;
    }

    /// <summary>Raised after <see cref="FilterableColumns"/> has been rebuilt.</summary>
    public event EventHandler? FilterableColumnsReloaded;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private string _loadingProgressMessage = "Loading items…";

    [ObservableProperty]
    private string _targetListDisplayName = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ColumnInfo> _filterableColumns = new();

    [ObservableProperty]
    private ColumnInfo? _selectedColumn;

    /// <summary>
    /// Raw text as typed; only ApplyFilter copies it, trimmed, into AppliedFilterText, so editing
    /// this alone never changes which rows show.
    /// </summary>
    [ObservableProperty]
    private string _filterValueInput = string.Empty;

    /// <summary>
    /// An empty value means the filter searches every filterable column rather than one.
    /// </summary>
    [ObservableProperty]
    private string _appliedColumnInternalName = string.Empty;

    [ObservableProperty]
    private string _appliedColumnDisplayName = string.Empty;

    [ObservableProperty]
    private string _appliedFilterText = string.Empty;

    /// <summary>
    /// Synthetic entry for filtering across every filterable field (see <see cref="FilterableColumns"/>), placed first by <see cref="ReplaceFilterableColumns"/>.
    /// Internal name is empty; UI treats empty <see cref="ColumnInfo.Name"/> as &quot;All fields&quot; (not a SharePoint column).
    /// </summary>
    public static readonly ColumnInfo AllFieldsColumn = new() { Name = string.Empty, DisplayName = "All fields" };

    /// <summary>
    /// Holds every loaded row whatever the filter; selection counts and PersistSelectionToWizard
    /// read this, not the filtered view.
    /// </summary>
    public BulkObservableCollection<DeleteCandidateItem> AllRows { get; } = new();

    public ICollectionView FilteredRowsView => _filteredRowsView;

    /// <summary>
    /// Counted by enumerating the filtered view after each refresh.
    /// </summary>
    [ObservableProperty]
    private int _matchingCount;

    [ObservableProperty]
    private int _selectedCount;

    /// <summary>True when at least one row is checked; drives &quot;Next&quot; on step 2.</summary>
    public bool HasAtLeastOneSelected => SelectedCount > 0;

    /// <summary>
    /// Loads list metadata (sites) and pulls all items for the selected list. Call when navigating to step 2.
    /// Re-entry for the same list reuses <see cref="DeleteWizardData.LoadedItems"/> / <see cref="DeleteWizardData.LoadedColumns"/>
    /// cached from the last fetch.
    /// </summary>
    public async Task PrepareWizardStepAsync()
    {
        // Resolved before switching to the thread pool, so Application.Current is never touched
        // from a background thread after `await ConfigureAwait(false)`.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        // With no list there is nothing to load, so only the status message changes.
        var list = _deleteWizardData.SelectedList;
        if (list == null)
        {
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() => StatusMessage = "No list selected. Go back and choose a list.");
            }
            else
            {
                StatusMessage = "No list selected. Go back and choose a list.";
            }

            return;
        }

        if (dispatcher != null)
        {
            await dispatcher.InvokeAsync(() => TargetListDisplayName = list.DisplayName ?? list.Name ?? string.Empty);
        }
        else
        {
            TargetListDisplayName = list.DisplayName ?? list.Name ?? string.Empty;
        }

        // Example: site "s1" and list "L9" give "s1|L9"; the cache is reused only when this equals
        // the stored key ordinally and both cached lists are non-empty, so a list with zero items
        // is fetched again on every entry.
        var listKey = $"{list.SiteId}|{list.Id}";
        if (string.Equals(_deleteWizardData.LoadedListKey, listKey, StringComparison.Ordinal)
            && _deleteWizardData.LoadedItems.Count > 0
            && _deleteWizardData.LoadedColumns.Count > 0)
        {
            _logger.LogInformation(
                "Delete Manager: reusing cached items/columns for list {ListKey} ({ItemCount} item(s))",
                listKey,
                _deleteWizardData.LoadedItems.Count);

            // Copies are passed into the dispatcher callback, so it works on snapshots of the
            // cached lists.
            var cachedItems = _deleteWizardData.LoadedItems.ToList();
            var cachedColumns = _deleteWizardData.LoadedColumns.ToList();
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    ReplaceFilterableColumns(cachedColumns);
                    ReplaceAllRows(cachedItems, list);
                    FilterValueInput = _deleteWizardData.FilterText ?? string.Empty;
                    // Restores the column and text last applied on this step, so coming back to it
                    // shows the same filtered subset.
                    RestoreAppliedFilterFromWizard();
                    PostLoadUiRefresh();
                });
            }

            return;
        }

        try
        {
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    IsLoading = true;
                    LoadingProgressMessage = "Loading items…";
                    StatusMessage = "Loading list items and columns…";
                });
            }

            // After this await the code may continue on a pool thread, which is why every
            // view-model update below goes through the dispatcher.
            var token = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                // Caught below, logged, and shown only as the generic load-failure status.
                throw new InvalidOperationException("No access token available. Please authenticate first.");
            }

            void OnItemPageProgress((int Loaded, int? Expected) pp)
            {
                // Only every LoadingProgressReportInterval items, and without waiting, so page reports
                // do not flood the dispatcher.
                // Example with an interval of 200: reports at 200, 400 and 600 update the message,
                // while 150 or 399 are ignored. A report of zero never updates it.
                if (pp.Loaded <= 0 || pp.Loaded % LoadingProgressReportInterval != 0)
                {
                    return;
                }

                // The Progress instance is built after ConfigureAwait(false), so callbacks may
                // arrive off the UI thread; BeginInvoke then queues the update without blocking
                // the fetch.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(new Action(() =>
                        LoadingProgressMessage = $"Loading items… {pp.Loaded:N0} loaded"));
                }
                else
                {
                    LoadingProgressMessage = $"Loading items… {pp.Loaded:N0} loaded";
                }
            }

            var itemProgress = new Progress<(int Loaded, int? Expected)>(OnItemPageProgress);

            // Both requests start before either is awaited, so load time is that of the slower
            // one; if either fails, WhenAll throws and nothing below, including the cache writes,
            // runs.
            var columnsTask = _sharePointColumnService.GetListColumnsAsync(token, list.SiteId, list.Id);
            var itemsTask = _importService.GetAllListItemsWithProgressAsync(
                token,
                list.SiteId,
                list.Id,
                itemProgress,
                CancellationToken.None,
                true);

            await Task.WhenAll(columnsTask, itemsTask).ConfigureAwait(false);

            // Both tasks have finished here, so these awaits only unwrap their results.
            var columns = await columnsTask.ConfigureAwait(false);
            var items = await itemsTask.ConfigureAwait(false);

            // Cached before the UI update, so a later entry for the same list key skips the fetch.
            _deleteWizardData.LoadedItems = items;
            _deleteWizardData.LoadedColumns = columns;
            _deleteWizardData.LoadedListKey = listKey;

            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    // Columns are rebuilt first so RestoreAppliedFilterFromWizard can find the
                    // saved column among them.
                    ReplaceFilterableColumns(columns);
                    ReplaceAllRows(items, list);
                    FilterValueInput = _deleteWizardData.FilterText ?? string.Empty;
                    RestoreAppliedFilterFromWizard();
                    PostLoadUiRefresh();
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete Manager failed loading list items");
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() =>
                    StatusMessage = "Could not load items. Try again or pick another list.");
            }
        }
        finally
        {
            // Runs on success and failure alike, so the loading overlay is always cleared when a
            // dispatcher exists.
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() => IsLoading = false);
            }
        }
    }

    /// <summary>
    /// A blank saved column name means All fields. A saved column is matched ignoring case, so
    /// "Title" finds "title". A saved column missing from FilterableColumns still filters by its
    /// internal name, while SelectedColumn keeps its current value. The display name prefers the
    /// saved one, then the matched column's, then the internal name.
    /// </summary>
    private void RestoreAppliedFilterFromWizard()
    {
        var internalName = _deleteWizardData.FilterColumnInternalName ?? string.Empty;
        var text = _deleteWizardData.FilterText ?? string.Empty;

        if (string.IsNullOrWhiteSpace(internalName))
        {
            SelectedColumn = AllFieldsColumn;
            AppliedColumnInternalName = string.Empty;
            AppliedColumnDisplayName = _deleteWizardData.FilterColumnDisplayName ?? "All fields";
        }
        else
        {
            var match = FilterableColumns.FirstOrDefault(c => string.Equals(c.Name, internalName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                SelectedColumn = match;
            }

            AppliedColumnInternalName = internalName;
            AppliedColumnDisplayName = _deleteWizardData.FilterColumnDisplayName ?? match?.DisplayName ?? internalName;
        }

        FilterValueInput = text;
        // Only the applied text is trimmed; the input box keeps the saved text as it was.
        AppliedFilterText = text.Trim();

        // Row displays and the view are refreshed before counting, since the count enumerates the
        // refreshed view.
        RefreshRowFilterDisplays();
        _filteredRowsView.Refresh();
        RefreshMatchingCount();
        UpdateSelectedCount();
    }

    private void ReplaceFilterableColumns(List<ColumnInfo> columns)
    {
        // Only columns whose internal name is among these keys become filter choices; the key set
        // is derived from the same column list.
        var allowedFieldKeys = DuplicateRestoreFieldMapper.GetUserColumnFieldKeysFromColumns(columns);

        FilterableColumns.Clear();
        FilterableColumns.Add(AllFieldsColumn);
        // Sorted by display name ignoring case, after the All fields entry added above, which
        // stays first.
        foreach (var c in columns.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(c.Name) || !allowedFieldKeys.Contains(c.Name))
            {
                continue;
            }

            FilterableColumns.Add(c);
        }

        // The choice resets to All fields, and the event fires only after the collection is
        // complete.
        SelectedColumn = AllFieldsColumn;
        FilterableColumnsReloaded?.Invoke(this, EventArgs.Empty);
    }

    private void ReplaceAllRows(List<ItemInfo> items, SharePointListInfo list)
    {
        // Ids of rows already chosen in this wizard, compared ignoring case, so rebuilding rows
        // keeps their checks.
        var selectedIds = new HashSet<string>(
            _deleteWizardData.ItemsToDelete.Where(i => !string.IsNullOrEmpty(i.ItemId)).Select(i => i.ItemId!),
            StringComparer.OrdinalIgnoreCase);

        // Handlers come off the old rows before they are replaced, so dropped rows can no longer
        // trigger recounts.
        DetachRowObservers();
        // Pre-checking rows would otherwise recount once per row; the caller recounts once through
        // PostLoadUiRefresh.
        _suppressRowChangePropagation = true;
        try
        {
            var mapped = new List<DeleteCandidateItem>(items.Count);
            foreach (var item in items)
            {
                var row = DeleteCandidateItem.FromItemInfo(item, list);
                if (selectedIds.Contains(row.ItemId))
                {
                    row.IsSelected = true;
                }

                AttachRowObserver(row);
                mapped.Add(row);
            }

            // One bulk replace of the whole collection, rather than one change per added row.
            AllRows.ReplaceAll(mapped);
        }
        finally
        {
            _suppressRowChangePropagation = false;
        }
    }

    private void AttachRowObserver(DeleteCandidateItem row)
    {
        row.PropertyChanged += OnRowPropertyChanged;
    }

    private void DetachRowObservers()
    {
        foreach (var row in AllRows)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
        }
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only check-state changes affect SelectedCount; other row property changes are ignored.
        if (e.PropertyName != nameof(DeleteCandidateItem.IsSelected))
        {
            return;
        }

        if (_suppressRowChangePropagation)
        {
            return;
        }

        UpdateSelectedCount();
    }

    /// <summary>
    /// Recounts checked rows, marshalling to the dispatcher (without waiting) when called from another thread.
    /// </summary>
    private void UpdateSelectedCount()
    {
        void Apply()
        {
            // Counts all rows, including those hidden by the filter.
            SelectedCount = AllRows.Count(r => r.IsSelected);
            // HasAtLeastOneSelected is computed from SelectedCount, so its change has to be raised
            // by hand.
            OnPropertyChanged(nameof(HasAtLeastOneSelected));
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Not awaited, so from another thread the count updates later, after this method has
            // returned.
            dispatcher.InvokeAsync(Apply);
            return;
        }

        Apply();
    }

    private bool FilterRow(object obj)
    {
        if (obj is not DeleteCandidateItem row)
        {
            // Anything that is not a candidate row is hidden.
            return false;
        }

        return MatchesAppliedFilter(row);
    }

    /// <summary>
    /// Blank applied text matches every row. With All fields, a row matches when any filterable
    /// column's value text contains the needle; with one column, a row without that key is
    /// excluded, and a null value becomes empty text, which never contains a non-blank needle.
    /// Example: needle "ab" matches "xABy" because case is ignored.
    /// </summary>
    private bool MatchesAppliedFilter(DeleteCandidateItem row)
    {
        if (string.IsNullOrWhiteSpace(AppliedFilterText))
        {
            return true;
        }

        var needle = AppliedFilterText.Trim();

        if (string.IsNullOrWhiteSpace(AppliedColumnInternalName))
        {
            foreach (var col in FilterableColumns)
            {
                // Skips the All fields entry through its empty name, and any column this row has
                // no value for.
                if (string.IsNullOrWhiteSpace(col.Name) || !row.FieldValues.TryGetValue(col.Name, out var value))
                {
                    continue;
                }

                var text = value?.ToString();
                if (!string.IsNullOrEmpty(text) &&
                    text.Contains(needle, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        if (!row.FieldValues.TryGetValue(AppliedColumnInternalName, out var v))
        {
            return false;
        }

        var cell = v?.ToString() ?? string.Empty;
        return cell.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshMatchingCount()
    {
        var n = 0;
        // ICollectionView exposes no count, so the filtered rows are enumerated one by one.
        foreach (var _ in _filteredRowsView)
        {
            n++;
        }

        MatchingCount = n;
    }

    private void PostLoadUiRefresh()
    {
        RefreshRowFilterDisplays();
        _filteredRowsView.Refresh();
        RefreshMatchingCount();
        UpdateSelectedCount();
        // Replaces any status set earlier in the load, including the one set by the restore step.
        StatusMessage = $"Loaded {AllRows.Count} item(s). Choose a column and filter text, then Apply.";
    }

    private void RefreshRowFilterDisplays()
    {
        // Null tells each row that no single column is applied.
        var key = string.IsNullOrWhiteSpace(AppliedColumnInternalName) ? null : AppliedColumnInternalName;
        foreach (var row in AllRows)
        {
            row.RefreshFilterColumnDisplay(key);
        }
    }

    [RelayCommand]
    private void ApplyFilter()
    {
        // SelectedColumn is null only when nothing is chosen; the All fields entry itself is a
        // valid choice.
        if (SelectedColumn == null)
        {
            StatusMessage = "Select a column (or \"All fields\") before applying a filter.";
            return;
        }

        AppliedColumnInternalName = SelectedColumn.Name?.Trim() ?? string.Empty;
        // The display name falls back to the internal name, or to "All fields" when that name is
        // empty.
        AppliedColumnDisplayName = !string.IsNullOrWhiteSpace(SelectedColumn.DisplayName)
            ? SelectedColumn.DisplayName!.Trim()
            : (string.IsNullOrWhiteSpace(AppliedColumnInternalName) ? "All fields" : AppliedColumnInternalName);
        AppliedFilterText = FilterValueInput?.Trim() ?? string.Empty;
        _deleteWizardData.FilterColumnInternalName = AppliedColumnInternalName;
        _deleteWizardData.FilterColumnDisplayName = AppliedColumnDisplayName;
        // The wizard keeps the untrimmed input, while filtering uses the trimmed text.
        _deleteWizardData.FilterText = FilterValueInput ?? string.Empty;

        RefreshRowFilterDisplays();
        _filteredRowsView.Refresh();
        RefreshMatchingCount();

        // Checked rows are not changed, so rows now hidden by the filter stay checked and still
        // count.
        StatusMessage = string.IsNullOrWhiteSpace(AppliedFilterText)
            ? $"Showing all {AllRows.Count} item(s) (no filter text)."
            : $"Showing items where \"{AppliedColumnDisplayName}\" contains \"{AppliedFilterText}\" ({MatchingCount} match(es)).";
    }

    [RelayCommand]
    private void ClearFilter()
    {
        AppliedColumnInternalName = string.Empty;
        AppliedColumnDisplayName = string.Empty;
        AppliedFilterText = string.Empty;
        FilterValueInput = string.Empty;
        _deleteWizardData.FilterText = string.Empty;
        // Null column values read back as All fields when the step is restored.
        _deleteWizardData.FilterColumnInternalName = null;
        _deleteWizardData.FilterColumnDisplayName = null;

        RefreshRowFilterDisplays();
        _filteredRowsView.Refresh();
        RefreshMatchingCount();
        StatusMessage = $"Filter cleared. Showing all {AllRows.Count} item(s).";
    }

    [RelayCommand]
    private void SelectAllMatching()
    {
        ApplyBulkSelectionToMatching(true);
    }

    [RelayCommand]
    private void SelectNoneMatching()
    {
        ApplyBulkSelectionToMatching(false);
    }

    /// <summary>
    /// Tests rows with the same predicate the view uses, so only rows passing the applied filter
    /// change and others keep their state; propagation is suppressed so the count is rebuilt once
    /// at the end.
    /// </summary>
    private void ApplyBulkSelectionToMatching(bool isSelected)
    {
        _suppressRowChangePropagation = true;
        try
        {
            foreach (var row in AllRows)
            {
                if (MatchesAppliedFilter(row))
                {
                    row.IsSelected = isSelected;
                }
            }
        }
        finally
        {
            _suppressRowChangePropagation = false;
        }

        UpdateSelectedCount();
    }

    /// <summary>
    /// Copies currently checked rows into the wizard so step 3 can delete them (even if those rows were
    /// filtered out of view).
    /// </summary>
    public void PersistSelectionToWizard()
    {
        // A snapshot list; rows checked or unchecked afterwards reach the wizard only through
        // another call.
        _deleteWizardData.ItemsToDelete = AllRows.Where(r => r.IsSelected).ToList();
    }
}
