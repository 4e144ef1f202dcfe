/*
 * Backs a wizard step where the user ticks one or more lists from a catalog. The catalog presenter
 * raises ListsUpdated with an ordered snapshot, and the handler rebuilds one selectable row per
 * list, keeping the ticked lists by site and list id or falling back to the lists already saved in
 * the shared wizard data. A row's IsSelected changes reach SelectedLists through a per-row
 * PropertyChanged handler. A suppression flag turns rebuilds and bulk toggles into a single
 * resync. Search text filters a default collection view over the rows, and
 * PersistSelectionToWizard copies the current selection back into the wizard data.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarveRa.WPF.ViewModels.Duplicates;

/// <summary>
/// Plain data holders whose string properties start as empty strings rather than null.
/// </summary>
public sealed class DuplicateFailedItem
{
    public string ItemId { get; set; } = string.Empty;

    public string ListName { get; set; } = string.Empty;

    public string ListWebUrl { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;
}

public sealed class DuplicateItemPreview
{
    public DateTime? ModifiedDateTime { get; set; }

    public string ItemId { get; set; } = string.Empty;

    public string ListName { get; set; } = string.Empty;

    public string ListWebUrl { get; set; } = string.Empty;

    public string BusinessKeyDisplay { get; set; } = string.Empty;
}

/// <summary>Row wrapper used for multi-select list selection.</summary>
public partial class DuplicateSelectableListRow : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Fixed at construction; only IsSelected changes over the row's life.
    /// </summary>
    public SharePointListInfo Info { get; }

    public DuplicateSelectableListRow(SharePointListInfo info)
    {
        Info = info;
    }
}

public partial class DuplicateListSelectionViewModel : ObservableObject, IDisposable
{
    private readonly ILogger<DuplicateListSelectionViewModel> _logger;
    private readonly ISharePointListCatalogPresenter _listCatalogPresenter;
    private readonly DuplicateWizardData _duplicateWizardData;

    /// <summary>
    /// While true, row IsSelected changes do not rebuild SelectedLists; code that sets it performs
    /// one SyncSelectedListsFromRows afterwards.
    /// </summary>
    private bool _suppressRowChangePropagation;

    [ObservableProperty]
    private bool _isLoading;

    public ObservableCollection<SharePointListInfo> SelectedLists { get; } = new();

    public ICollectionView ListRowsView { get; }

    [ObservableProperty]
    private string _statusMessage = "Select one or more lists.";

    [ObservableProperty]
    private ObservableCollection<DuplicateSelectableListRow> _listRows = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    partial void OnSearchTextChanged(string value)
    {
        ListRowsView.Refresh();
    }

    public DuplicateListSelectionViewModel(
        ILogger<DuplicateListSelectionViewModel> logger,
        ISharePointListCatalogPresenter listCatalogPresenter,
        DuplicateWizardData duplicateWizardData)
    {
        _logger = logger;
        _listCatalogPresenter = listCatalogPresenter;
        _duplicateWizardData = duplicateWizardData;

        // The view wraps the collection instance present now; ListRows is cleared and refilled in
        // place, so the view and its filter stay attached.
        ListRowsView = CollectionViewSource.GetDefaultView(ListRows);
        ListRowsView.Filter = FilterRow;

        _listCatalogPresenter.ListsUpdated += OnCatalogListsUpdated;
        ListRows.CollectionChanged += OnListRowsCollectionChanged;
    }

    private bool FilterRow(object obj)
    {
        if (obj is not DuplicateSelectableListRow row) return false;
        var item = row.Info;
        // A blank search shows every row; otherwise the trimmed term is matched case-insensitively
        // as a substring of display name, name, web URL or description, and a null field counts as
        // no match. For example, "  sales " matches DisplayName "Q3 Sales".
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        var term = SearchText.Trim();
        return item.DisplayName?.Contains(term, System.StringComparison.OrdinalIgnoreCase) == true ||
               item.Name?.Contains(term, System.StringComparison.OrdinalIgnoreCase) == true ||
               item.WebUrl?.Contains(term, System.StringComparison.OrdinalIgnoreCase) == true ||
               item.Description?.Contains(term, System.StringComparison.OrdinalIgnoreCase) == true;
    }

    private void OnListRowsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
        {
            foreach (DuplicateSelectableListRow newItem in e.NewItems)
            {
                newItem.PropertyChanged += OnRowSelectionChanged;
            }
        }

        if (e.OldItems is not null)
        {
            foreach (DuplicateSelectableListRow oldItem in e.OldItems)
            {
                oldItem.PropertyChanged -= OnRowSelectionChanged;
            }
        }
    }

    private void OnRowSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DuplicateSelectableListRow.IsSelected))
        {
            return;
        }

        // Set during rebuilds and bulk toggles so each row change doesn't trigger its own full
        // resync.
        if (_suppressRowChangePropagation)
        {
            return;
        }

        SyncSelectedListsFromRows();
    }

    private void SyncSelectedListsFromRows()
    {
        // Rebuilt from all rows in ListRows order, not from the filtered view, so selected rows
        // hidden by the search stay selected.
        SelectedLists.Clear();
        foreach (var row in ListRows.Where(static r => r.IsSelected))
        {
            SelectedLists.Add(row.Info);
        }

        // Raised alongside the collection's own change events so bindings to the property itself
        // also refresh.
        OnPropertyChanged(nameof(SelectedLists));
    }

    public async Task PrepareWizardStepAsync()
    {
        try
        {
            // The presenter reports loading state through the callback. ConfigureAwait(false)
            // means the catch may run off the UI thread, so the status message is marshalled
            // through a dispatcher.
            await _listCatalogPresenter.PrepareAsync(v => IsLoading = v).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Duplicate list selection load failed");
            await (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).InvokeAsync(() =>
                StatusMessage = "Error loading lists.");
        }
    }

    private void OnCatalogListsUpdated(System.Collections.Generic.IReadOnlyList<SharePointListInfo> orderedSnapshot)
    {
        // Selected keys are captured before the rows are cleared, so ticks survive a catalog
        // refresh.
        var ordered = orderedSnapshot.ToList();
        var selectedKeys = ListRows
            .Where(row => row.IsSelected)
            .Select(row => ListCompositeKey(row.Info))
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        // With nothing ticked, such as on the first load, the selection is seeded from lists saved
        // earlier in the wizard data.
        if (selectedKeys.Count == 0 && _duplicateWizardData.SelectedLists.Count > 0)
        {
            selectedKeys = _duplicateWizardData.SelectedLists
                .Select(l => ListCompositeKey(l))
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        }

        // Clear raises a Reset notification without OldItems, so handlers are detached here by
        // hand before the rows are dropped.
        foreach (var row in ListRows)
        {
            row.PropertyChanged -= OnRowSelectionChanged;
        }

        _suppressRowChangePropagation = true;
        try
        {
            ListRows.Clear();
            foreach (var list in ordered)
            {
                var row = new DuplicateSelectableListRow(list)
                {
                    IsSelected = selectedKeys.Contains(ListCompositeKey(list))
                };
                row.PropertyChanged += OnRowSelectionChanged;
                ListRows.Add(row);
            }
        }
        finally
        {
            _suppressRowChangePropagation = false;
        }

        SyncSelectedListsFromRows();
        // The count covers all rows, regardless of the current search filter.
        StatusMessage = $"Loaded {ListRows.Count} lists.";
    }

    /// <summary>
    /// SiteId "s1" and Id "a" give "s1|a", compared case-insensitively, so the same list id on two
    /// sites stays distinct.
    /// </summary>
    private static string ListCompositeKey(SharePointListInfo list) => $"{list.SiteId}|{list.Id}";

    public void Dispose()
    {
        _listCatalogPresenter.ListsUpdated -= OnCatalogListsUpdated;
        // The view model disposes the presenter it was given, so that presenter must not be used
        // after this call.
        _listCatalogPresenter.Dispose();
    }

    public void PersistSelectionToWizard()
    {
        // Stores a copy, so later changes to SelectedLists reach the wizard data only when this is
        // called again.
        _duplicateWizardData.SelectedLists = SelectedLists.ToList();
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

    private void ApplyBulkSelectionToMatching(bool isSelected)
    {
        _suppressRowChangePropagation = true;
        try
        {
            // Enumerating the view visits only rows that pass the current search, so hidden rows
            // keep their selection state.
            foreach (var row in ListRowsView.OfType<DuplicateSelectableListRow>())
            {
                row.IsSelected = isSelected;
            }
        }
        finally
        {
            _suppressRowChangePropagation = false;
        }

        SyncSelectedListsFromRows();
    }
}
