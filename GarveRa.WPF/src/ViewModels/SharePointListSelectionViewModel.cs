/*
 * Keeps the SharePoint lists for a wizard step in a collection, shows them through a
 * search-filtered view, and restores the list selection and search text saved in the shared
 * WizardData. The constructor binds the view to the collection and subscribes to the catalog
 * presenter's ListsUpdated event. PrepareWizardStepAsync and the reload command only start
 * loading; the loaded lists arrive through that event, which refills the collection and reapplies
 * the saved selection. Changing SelectedList updates HasSelectedList and the status text, and
 * changing SearchText re-filters the view and saves the text to WizardData. Dispose unsubscribes
 * and disposes the presenter.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// ViewModel for SharePoint list discovery and selection step.
/// </summary>
public partial class SharePointListSelectionViewModel : ObservableObject, IDisposable
{
    private readonly ILogger<SharePointListSelectionViewModel> _logger;
    private readonly ISharePointListCatalogPresenter _listCatalogPresenter;
    private readonly WizardData _wizardData;
    /// <summary>
    /// True only while the constructor restores the saved search text, so that restoring it does
    /// not write the same value back to WizardData.
    /// </summary>
    private bool _suppressSearchTextPersist;

    public SharePointListSelectionViewModel(
        ILogger<SharePointListSelectionViewModel> logger,
        ISharePointListCatalogPresenter listCatalogPresenter,
        WizardData wizardData)
    {
        _logger = logger;
        _listCatalogPresenter = listCatalogPresenter;
        _wizardData = wizardData;
        // The view wraps this collection instance, so ReplaceSharePointLists clears and refills it
        // in place; a newly assigned collection would not appear in this view.
        ListsView = System.Windows.Data.CollectionViewSource.GetDefaultView(SharePointLists);
        ListsView.Filter = FilterList;

        _listCatalogPresenter.ListsUpdated += OnCatalogListsUpdated;
        _suppressSearchTextPersist = true;
        // Setting the property runs OnSearchTextChanged, which refreshes ListsView, so the view
        // must be created before this line.
        SearchText = _wizardData.ListSearchText ?? string.Empty;
        _suppressSearchTextPersist = false;
    }

    /// <summary>
    /// Prepares the step UI by letting the list catalog presenter load the lists.
    /// </summary>
    public async Task PrepareWizardStepAsync()
    {
        try
        {
            // The presenter gets a callback to set IsLoading. Because of ConfigureAwait(false) the
            // catch may run off the UI thread, so the status is set through a dispatcher, which
            // falls back to the current thread's dispatcher when Application.Current is null.
            await _listCatalogPresenter.PrepareAsync(v => IsLoading = v).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error preparing SharePoint list selection step");
            await (System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).InvokeAsync(() =>
                StatusMessage = "Error loading SharePoint lists");
        }
    }

    private void OnCatalogListsUpdated(System.Collections.Generic.IReadOnlyList<SharePointListInfo> lists)
    {
        // ToList copies the incoming lists before the bound collection is cleared and refilled.
        ReplaceSharePointLists(lists.ToList());
        StatusMessage = $"Loaded {SharePointLists.Count} SharePoint lists";
        // The selection is restored after the refill because the saved list has to be matched
        // against the newly loaded items.
        ApplyPersistedListSelection();
    }

    private void ReplaceSharePointLists(System.Collections.Generic.IList<SharePointListInfo> ordered)
    {
        SharePointLists.Clear();
        foreach (var list in ordered)
        {
            SharePointLists.Add(list);
        }

        // Refresh runs FilterList again over the new items.
        ListsView?.Refresh();
    }

    // Observable properties
    [ObservableProperty]
    private ObservableCollection<SharePointListInfo> _sharePointLists = new();

    [ObservableProperty]
    private SharePointListInfo? _selectedList;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "Ready to load SharePoint lists";

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _hasSelectedList;

    /// <summary>The filtered view of SharePoint lists for display.</summary>
    public ICollectionView ListsView { get; }

    /// <summary>Command invoked by the parent shell to advance to the next wizard step.</summary>
    public ICommand? ContinueWizardCommand { get; set; }

    public void Dispose()
    {
        _listCatalogPresenter.ListsUpdated -= OnCatalogListsUpdated;
        _listCatalogPresenter.Dispose();
    }

    /// <summary>
    /// Matches on Id and SiteId, ignoring case: a saved Id "ABC" on site "s1" matches a loaded list
    /// with Id "abc" on site "S1". When nothing matches, the current selection is left as it is.
    /// </summary>
    private void ApplyPersistedListSelection()
    {
        var persisted = _wizardData.SelectedSharePointList;
        if (persisted == null || SharePointLists.Count == 0)
        {
            return;
        }

        var match = SharePointLists.FirstOrDefault(l =>
            string.Equals(l.Id, persisted.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(l.SiteId, persisted.SiteId, StringComparison.OrdinalIgnoreCase));

        if (match != null)
        {
            SelectedList = match;
            _logger.LogDebug("Restored SharePoint list selection: {Name}", match.DisplayName);
        }
    }

    /// <summary>
    /// Filter predicate for the lists collection view.
    /// </summary>
    private bool FilterList(object obj)
    {
        if (obj is not SharePointListInfo list) return false;
        if (string.IsNullOrWhiteSpace(SearchText)) return true;

        // The trimmed term is matched as a case-insensitive substring of any of the four fields,
        // and a null field counts as no match, so "  hr " matches a DisplayName of "HR Requests".
        var searchTerm = SearchText.Trim();
        return (list.DisplayName?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true) ||
               (list.Name?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true) ||
               (list.WebUrl?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true) ||
               (list.Description?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// User-initiated reload of the list catalog.
    /// </summary>
    [RelayCommand]
    private async Task LoadSharePointListsAsync()
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        try
        {
            await dispatcher.InvokeAsync(() => StatusMessage = "Loading SharePoint lists...");

            // The lists arrive through ListsUpdated, not as a return value.
            await _listCatalogPresenter.ReloadAsync(v => IsLoading = v).ConfigureAwait(false);

            _logger.LogInformation("SharePoint list reload completed.");
        }
        catch (UnauthorizedAccessException ex)
        {
            // An access failure gets its own status message and is logged as a warning without the
            // exception object.
            _logger.LogWarning("Unauthorized access attempt: {Message}", ex.Message);
            await dispatcher.InvokeAsync(() => StatusMessage = "Access denied to SharePoint lists");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading SharePoint lists");
            await dispatcher.InvokeAsync(() => StatusMessage = "Error loading SharePoint lists");
        }
        finally
        {
            // Resets IsLoading even if the presenter throws before its callback can clear it.
            await dispatcher.InvokeAsync(() => IsLoading = false);
        }
    }

    [RelayCommand]
    private void ClearLists()
    {
        // Only the displayed items are cleared; the selection saved in WizardData remains, so the
        // next ListsUpdated can restore it.
        SharePointLists.Clear();
        SelectedList = null;
        // Set after SelectedList, so "Lists cleared" overwrites the "No list selected" message set
        // by OnSelectedListChanged.
        StatusMessage = "Lists cleared";
    }

    [RelayCommand]
    private void SelectList(SharePointListInfo list)
    {
        SelectedList = list;
    }

    partial void OnSelectedListChanged(SharePointListInfo? value)
    {
        HasSelectedList = value != null;
        StatusMessage = value != null ? $"Selected: {value.DisplayName}" : "No list selected";
    }

    partial void OnSearchTextChanged(string value)
    {
        ListsView?.Refresh();
        if (!_suppressSearchTextPersist)
        {
            _wizardData.ListSearchText = value ?? string.Empty;
        }
    }
}
