using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Delete;
using GarveRa.WPF.Models.Export;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Duplicates;
using GarveRa.WPF.ViewModels.Delete;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels.Export;

/// <summary>
/// Step 2 of the export wizard: loads the columns and items of the chosen list, lets the user pick the columns to
/// export (<see cref="ExportColumnChoice"/>) and filter and check the rows, and persists both to
/// <see cref="ExportWizardData"/> for <see cref="ExportExecutionViewModel"/> and the export template.
/// Rows, filter and bulk selection work as in <see cref="DeleteFilterAndSelectViewModel"/>.
/// </summary>
public partial class ExportColumnsAndRowsViewModel : ObservableObject
{
    /// <summary>Number of loaded items between progress reports, so the loading overlay does not flood the UI thread.</summary>
    private const int LoadingProgressReportInterval = 200;

    private readonly ILogger<ExportColumnsAndRowsViewModel> _logger;
    private readonly ExportWizardData _wizardData;
    private readonly GarveRa.WPF.Services.IAuthenticationService _authenticationService;
    private readonly IImportService _importService;
    private readonly ISharePointColumnService _sharePointColumnService;
    private readonly ICollectionView _filteredRowsView;
    /// <summary>While true, row IsSelected changes do not recount; bulk paths recount once themselves.</summary>
    private bool _suppressRowChangePropagation;

    public ExportColumnsAndRowsViewModel(
        ILogger<ExportColumnsAndRowsViewModel> logger,
        ExportWizardData wizardData,
        GarveRa.WPF.Services.IAuthenticationService authenticationService,
        IImportService importService,
        ISharePointColumnService sharePointColumnService)
    {
        _logger = logger;
        _wizardData = wizardData;
        _authenticationService = authenticationService;
        _importService = importService;
        _sharePointColumnService = sharePointColumnService;

        _filteredRowsView = System.Windows.Data.CollectionViewSource.GetDefaultView(AllRows);
        _filteredRowsView.Filter = obj => obj is DeleteCandidateItem row && MatchesAppliedFilter(row);
    }

    /// <summary>Raised after <see cref="FilterableColumns"/> has been rebuilt, so the view can rebuild its grid columns.</summary>
    public event EventHandler? FilterableColumnsReloaded;

    /// <summary>Synthetic &quot;All fields&quot; filter entry, the same one the delete step uses; the view skips it by reference.</summary>
    public static ColumnInfo AllFieldsColumn => DeleteFilterAndSelectViewModel.AllFieldsColumn;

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

    [ObservableProperty]
    private string _filterValueInput = string.Empty;

    [ObservableProperty]
    private string _appliedColumnInternalName = string.Empty;

    [ObservableProperty]
    private string _appliedColumnDisplayName = string.Empty;

    [ObservableProperty]
    private string _appliedFilterText = string.Empty;

    /// <summary>Column picker; checked columns are exported after the ID column.</summary>
    public ObservableCollection<ExportColumnChoice> ColumnChoices { get; } = new();

    public BulkObservableCollection<DeleteCandidateItem> AllRows { get; } = new();

    public ICollectionView FilteredRowsView => _filteredRowsView;

    [ObservableProperty]
    private int _matchingCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    private int _selectedCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    private int _selectedColumnCount;

    /// <summary>True when at least one row and one column are checked; drives &quot;Continue to export&quot;.</summary>
    public bool CanContinue => SelectedCount > 0 && SelectedColumnCount > 0;

    /// <summary>
    /// Loads the columns and items of the selected list (reusing <see cref="ExportWizardData.LoadedItems"/> /
    /// <see cref="ExportWizardData.LoadedColumns"/> for the same list), then restores the column and row selection.
    /// Completes only after the rows and selection are in place, so callers may read <see cref="CanContinue"/> next.
    /// </summary>
    public async Task PrepareWizardStepAsync()
    {
        // Resolved before leaving the UI thread, so Application.Current is never read from the pool.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        Task OnUi(Action action) => dispatcher != null ? dispatcher.InvokeAsync(action).Task : RunInline(action);

        var list = _wizardData.SelectedList;
        if (list == null)
        {
            await OnUi(() => StatusMessage = "No list selected. Go back and choose a list.");
            return;
        }

        await OnUi(() => TargetListDisplayName = list.DisplayName ?? list.Name ?? string.Empty);

        var listKey = $"{list.SiteId}|{list.Id}";
        // Saved column and row choices belong to the list loaded last; after a template was applied nothing is
        // loaded yet and its columns apply. Another list starts from the defaults.
        var keepSavedSelection = string.IsNullOrEmpty(_wizardData.LoadedListKey)
            || string.Equals(_wizardData.LoadedListKey, listKey, StringComparison.Ordinal);

        if (string.Equals(_wizardData.LoadedListKey, listKey, StringComparison.Ordinal)
            && _wizardData.LoadedItems.Count > 0
            && _wizardData.LoadedColumns.Count > 0)
        {
            _logger.LogInformation(
                "Export: reusing cached items/columns for list {ListKey} ({ItemCount} item(s))",
                listKey,
                _wizardData.LoadedItems.Count);

            var cachedItems = _wizardData.LoadedItems.ToList();
            var cachedColumns = _wizardData.LoadedColumns.ToList();
            await OnUi(() => ApplyLoaded(cachedColumns, cachedItems, list, keepSavedSelection));
            return;
        }

        try
        {
            await OnUi(() =>
            {
                IsLoading = true;
                LoadingProgressMessage = "Loading items…";
                StatusMessage = "Loading list items and columns…";
            });

            var token = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("No access token available. Please authenticate first.");
            }

            var itemProgress = new Progress<(int Loaded, int? Expected)>(pp =>
            {
                if (pp.Loaded <= 0 || pp.Loaded % LoadingProgressReportInterval != 0)
                {
                    return;
                }

                // Not awaited, so the paging loop is not held up by rendering.
                dispatcher?.BeginInvoke(new Action(() => LoadingProgressMessage = $"Loading items… {pp.Loaded:N0} loaded"));
            });

            var columnsTask = _sharePointColumnService.GetListColumnsAsync(token, list.SiteId, list.Id);
            var itemsTask = _importService.GetAllListItemsWithProgressAsync(
                token,
                list.SiteId,
                list.Id,
                itemProgress,
                CancellationToken.None,
                true);
            await Task.WhenAll(columnsTask, itemsTask).ConfigureAwait(false);
            var columns = await columnsTask.ConfigureAwait(false);
            var items = await itemsTask.ConfigureAwait(false);

            // The key is written last, so a failed load never leaves a key pointing at stale data.
            _wizardData.LoadedItems = items;
            _wizardData.LoadedColumns = columns;
            _wizardData.LoadedListKey = listKey;

            await OnUi(() => ApplyLoaded(columns, items, list, keepSavedSelection));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export failed loading list items");
            await OnUi(() => StatusMessage = "Could not load items. Try again or pick another list.");
        }
        finally
        {
            await OnUi(() => IsLoading = false);
        }
    }

    private static Task RunInline(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fills the column picker, filter columns and rows, then restores the applied filter and the checked rows:
    /// the saved item ids, or with <see cref="ExportWizardData.ApplyFilterSelectionOnLoad"/> the rows matching the
    /// saved filter, otherwise every row.
    /// </summary>
    private void ApplyLoaded(List<ColumnInfo> columns, List<ItemInfo> items, SharePointListInfo list, bool keepSavedSelection)
    {
        ReplaceColumnChoices(columns, keepSavedSelection ? _wizardData.SelectedColumnNames : null);
        ReplaceFilterableColumns(columns);
        RestoreAppliedFilterFromWizard();

        var savedIds = keepSavedSelection && !_wizardData.ApplyFilterSelectionOnLoad ? _wizardData.SelectedItemIds : null;
        var selectedIds = savedIds == null ? null : new HashSet<string>(savedIds, StringComparer.OrdinalIgnoreCase);

        foreach (var row in AllRows)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
        }

        _suppressRowChangePropagation = true;
        try
        {
            var mapped = new List<DeleteCandidateItem>(items.Count);
            foreach (var item in items)
            {
                var row = DeleteCandidateItem.FromItemInfo(item, list);
                row.IsSelected = selectedIds?.Contains(row.ItemId)
                    ?? (!_wizardData.ApplyFilterSelectionOnLoad || MatchesAppliedFilter(row));
                row.PropertyChanged += OnRowPropertyChanged;
                mapped.Add(row);
            }

            AllRows.ReplaceAll(mapped);
        }
        finally
        {
            _suppressRowChangePropagation = false;
        }

        RefreshFilterResults();
        UpdateSelectedCount();
        StatusMessage = $"Loaded {AllRows.Count} item(s). Choose the columns, filter and check the rows to export.";
    }

    /// <summary>
    /// Lists every named column; checks the saved names when there are any, otherwise the non-system columns
    /// (what the export takes when no columns are named).
    /// </summary>
    private void ReplaceColumnChoices(List<ColumnInfo> columns, IReadOnlyList<string>? savedNames)
    {
        var saved = savedNames == null ? null : new HashSet<string>(savedNames, StringComparer.OrdinalIgnoreCase);
        foreach (var choice in ColumnChoices)
        {
            choice.PropertyChanged -= OnColumnChoiceChanged;
        }

        ColumnChoices.Clear();
        foreach (var column in columns.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
        {
            var choice = new ExportColumnChoice(column, saved?.Contains(column.Name) ?? !column.IsSystemColumn);
            choice.PropertyChanged += OnColumnChoiceChanged;
            ColumnChoices.Add(choice);
        }

        SelectedColumnCount = ColumnChoices.Count(c => c.IsSelected);
    }

    private void OnColumnChoiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ExportColumnChoice.IsSelected))
        {
            SelectedColumnCount = ColumnChoices.Count(c => c.IsSelected);
        }
    }

    private void ReplaceFilterableColumns(List<ColumnInfo> columns)
    {
        // Same set as the delete step: "All fields" first, then the user columns by display name.
        var allowedFieldKeys = DuplicateRestoreFieldMapper.GetUserColumnFieldKeysFromColumns(columns);

        FilterableColumns.Clear();
        FilterableColumns.Add(AllFieldsColumn);
        foreach (var c in columns.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(c.Name) && allowedFieldKeys.Contains(c.Name))
            {
                FilterableColumns.Add(c);
            }
        }

        SelectedColumn = AllFieldsColumn;
        FilterableColumnsReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Picks the saved filter column again from the rebuilt list and re-applies the saved filter text.</summary>
    private void RestoreAppliedFilterFromWizard()
    {
        var internalName = _wizardData.FilterColumnInternalName ?? string.Empty;
        var match = string.IsNullOrWhiteSpace(internalName)
            ? null
            : FilterableColumns.FirstOrDefault(c => string.Equals(c.Name, internalName, StringComparison.OrdinalIgnoreCase));

        SelectedColumn = match ?? AllFieldsColumn;
        AppliedColumnInternalName = internalName;
        AppliedColumnDisplayName = _wizardData.FilterColumnDisplayName
            ?? match?.DisplayName
            ?? (string.IsNullOrWhiteSpace(internalName) ? "All fields" : internalName);
        FilterValueInput = _wizardData.FilterText;
        AppliedFilterText = _wizardData.FilterText.Trim();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeleteCandidateItem.IsSelected) && !_suppressRowChangePropagation)
        {
            UpdateSelectedCount();
        }
    }

    private void UpdateSelectedCount() => SelectedCount = AllRows.Count(r => r.IsSelected);

    /// <summary>Contains-match of the applied text, on the applied column or on any filterable column.</summary>
    private bool MatchesAppliedFilter(DeleteCandidateItem row)
    {
        var needle = AppliedFilterText.Trim();
        if (needle.Length == 0)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(AppliedColumnInternalName))
        {
            return FilterableColumns.Any(col =>
                !string.IsNullOrWhiteSpace(col.Name)
                && row.FieldValues.TryGetValue(col.Name, out var value)
                && value?.ToString()?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true);
        }

        return row.FieldValues.TryGetValue(AppliedColumnInternalName, out var v)
            && (v?.ToString() ?? string.Empty).Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshFilterResults()
    {
        var key = string.IsNullOrWhiteSpace(AppliedColumnInternalName) ? null : AppliedColumnInternalName;
        foreach (var row in AllRows)
        {
            row.RefreshFilterColumnDisplay(key);
        }

        _filteredRowsView.Refresh();
        MatchingCount = _filteredRowsView.Cast<object>().Count();
    }

    [RelayCommand]
    private void ApplyFilter()
    {
        if (SelectedColumn == null)
        {
            StatusMessage = "Select a column (or \"All fields\") before applying a filter.";
            return;
        }

        AppliedColumnInternalName = SelectedColumn.Name?.Trim() ?? string.Empty;
        AppliedColumnDisplayName = !string.IsNullOrWhiteSpace(SelectedColumn.DisplayName)
            ? SelectedColumn.DisplayName.Trim()
            : (string.IsNullOrWhiteSpace(AppliedColumnInternalName) ? "All fields" : AppliedColumnInternalName);
        AppliedFilterText = FilterValueInput?.Trim() ?? string.Empty;
        _wizardData.FilterColumnInternalName = string.IsNullOrEmpty(AppliedColumnInternalName) ? null : AppliedColumnInternalName;
        _wizardData.FilterColumnDisplayName = AppliedColumnDisplayName;
        _wizardData.FilterText = FilterValueInput ?? string.Empty;

        RefreshFilterResults();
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
        _wizardData.FilterText = string.Empty;
        _wizardData.FilterColumnInternalName = null;
        _wizardData.FilterColumnDisplayName = null;

        RefreshFilterResults();
        StatusMessage = $"Filter cleared. Showing all {AllRows.Count} item(s).";
    }

    [RelayCommand]
    private void SelectAllMatching() => ApplyBulkSelectionToMatching(true);

    [RelayCommand]
    private void SelectNoneMatching() => ApplyBulkSelectionToMatching(false);

    /// <summary>Checks or unchecks the rows that pass the applied filter; hidden rows keep their state.</summary>
    private void ApplyBulkSelectionToMatching(bool isSelected)
    {
        _suppressRowChangePropagation = true;
        try
        {
            foreach (var row in AllRows.Where(MatchesAppliedFilter))
            {
                row.IsSelected = isSelected;
            }
        }
        finally
        {
            _suppressRowChangePropagation = false;
        }

        UpdateSelectedCount();
    }

    /// <summary>
    /// Writes the checked rows (also those the filter hides) and columns to the wizard for the export step and
    /// templates. Nothing is written before the columns have loaded.
    /// </summary>
    public void PersistSelectionToWizard()
    {
        if (ColumnChoices.Count == 0)
        {
            return;
        }

        var ids = AllRows.Where(r => r.IsSelected).Select(r => r.ItemId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _wizardData.SelectedItemIds = ids;
        _wizardData.SelectedRowCount = ids.Count;
        _wizardData.SelectedColumnNames = ColumnChoices.Where(c => c.IsSelected).Select(c => c.Column.Name).ToList();
        // The filter selection has now become an explicit selection, which later loads restore.
        _wizardData.ApplyFilterSelectionOnLoad = false;
    }
}
