/*
 * Backs the Delete Manager's list-picking step. A catalog presenter loads the lists and raises
 * ListsUpdated; the handler refills the bound collection, updates the status and restores any
 * selection saved in the shared DeleteWizardData. The collection view filters by SearchText, which
 * is written to the wizard data on each change. The selection is only saved when
 * PersistSelectionToWizard is called. Dispose unhooks the event and disposes the presenter, which
 * this instance treats as its own.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Delete;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.ViewModels.Delete;

public partial class DeleteListSelectionViewModel : ObservableObject, IDisposable
{
    private readonly ILogger<DeleteListSelectionViewModel> _logger;
    private readonly ISharePointListCatalogPresenter _listCatalogPresenter;
    private readonly DeleteWizardData _deleteWizardData;
    /// <summary>
    /// Set only while the constructor restores SearchText, so that restoring does not write the
    /// value back into the wizard data.
    /// </summary>
    private bool _suppressSearchTextPersist;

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

    public ICollectionView ListsView { get; }

    public System.Windows.Input.ICommand? ContinueWizardCommand { get; set; }

    public DeleteListSelectionViewModel(
        ILogger<DeleteListSelectionViewModel> logger,
        ISharePointListCatalogPresenter listCatalogPresenter,
        DeleteWizardData deleteWizardData)
    {
        _logger = logger;
        _listCatalogPresenter = listCatalogPresenter;
        _deleteWizardData = deleteWizardData;
        // The view wraps this exact collection instance, which is why later updates clear and
        // refill it instead of assigning a new collection.
        ListsView = System.Windows.Data.CollectionViewSource.GetDefaultView(SharePointLists);
        ListsView.Filter = FilterList;
        _listCatalogPresenter.ListsUpdated += OnCatalogListsUpdated;

        _suppressSearchTextPersist = true;
        // ListsView already exists here, so the change hook can refresh the filter. If the saved
        // text is empty, the value does not change and the hook does not run.
        SearchText = _deleteWizardData.ListSearchText ?? string.Empty;
        _suppressSearchTextPersist = false;
    }

    /// <summary>
    /// Prepares the list selection step by letting the catalog presenter load the lists.
    /// </summary>
    public async Task PrepareWizardStepAsync()
    {
        try
        {
            // The presenter gets a callback for toggling IsLoading, so it decides when the busy
            // flag is on and off.
            await _listCatalogPresenter.PrepareAsync(v => IsLoading = v).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error preparing Delete Manager list selection step");
            await (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).InvokeAsync(
                () => StatusMessage = "Error loading SharePoint lists");
        }
    }

    private void OnCatalogListsUpdated(IReadOnlyList<SharePointListInfo> lists)
    {
        // Copies the incoming list before the collection is cleared and refilled.
        ReplaceSharePointLists(lists.ToList());
        StatusMessage = $"Loaded {SharePointLists.Count} SharePoint lists";
        ApplyPersistedListSelection();
    }

    private void ReplaceSharePointLists(IList<SharePointListInfo> ordered)
    {
        SharePointLists.Clear();
        foreach (var list in ordered)
            SharePointLists.Add(list);
        ListsView?.Refresh();
    }

    public void Dispose()
    {
        _listCatalogPresenter.ListsUpdated -= OnCatalogListsUpdated;
        _listCatalogPresenter.Dispose();
    }

    /// <summary>
    /// Stores the current list selection in the wizard data.
    /// </summary>
    public void PersistSelectionToWizard()
    {
        _deleteWizardData.SelectedList = SelectedList;
    }

    private void ApplyPersistedListSelection()
    {
        var persisted = _deleteWizardData.SelectedList;
        if (persisted == null || SharePointLists.Count == 0)
            return;

        // New list objects are different instances, so the saved selection is matched by Id and
        // SiteId, ignoring case. If nothing matches, the current SelectedList is left as it is.
        var match = SharePointLists.FirstOrDefault(l =>
            string.Equals(l.Id, persisted.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(l.SiteId, persisted.SiteId, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            SelectedList = match;
            _logger.LogDebug("Restored SharePoint list selection for Delete Manager: {Name}", match.DisplayName);
        }
    }

    private bool FilterList(object obj)
    {
        if (obj is not SharePointListInfo info)
            return false;

        // Blank search shows every list. Otherwise the trimmed term is matched as a substring,
        // ignoring case, in four fields; for example "doc" matches the display name "Shared
        // Documents". A null field counts as no match.
        if (string.IsNullOrWhiteSpace(SearchText))
            return true;

        var term = SearchText.Trim();
        return (info.DisplayName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (info.Name?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (info.WebUrl?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (info.Description?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    [RelayCommand]
    private async Task LoadSharePointListsAsync()
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        try
        {
            await dispatcher.InvokeAsync(() => StatusMessage = "Loading SharePoint lists...");
            // After ConfigureAwait(false), the code may resume off the UI thread, which is why the
            // status updates go through the dispatcher.
            await _listCatalogPresenter.ReloadAsync(v => IsLoading = v).ConfigureAwait(false);
            _logger.LogInformation("SharePoint list reload completed.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning("Unauthorized access attempt: {Message}", ex.Message);
            await dispatcher.InvokeAsync(() =>
                StatusMessage = "Access denied to SharePoint lists");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading SharePoint lists");
            await dispatcher.InvokeAsync(() =>
                StatusMessage = "Error loading SharePoint lists");
        }
        finally
        {
            // Clears the busy flag whether the reload succeeded or failed.
            await dispatcher.InvokeAsync(() => IsLoading = false);
        }
    }

    [RelayCommand]
    private void SelectList(SharePointListInfo list)
    {
        SelectedList = list;
    }

    partial void OnSelectedListChanged(SharePointListInfo? value)
    {
        // Generated change hook that keeps HasSelectedList and the status line in step with every
        // change to SelectedList.
        HasSelectedList = value != null;
        StatusMessage = value != null ? $"Selected: {value.DisplayName}" : "No list selected";
    }

    partial void OnSearchTextChanged(string value)
    {
        ListsView?.Refresh();
        // Every search edit after construction is saved, so the filter text survives when the
        // wizard step is recreated.
        if (!_suppressSearchTextPersist)
            _deleteWizardData.ListSearchText = value ?? string.Empty;
    }
}
