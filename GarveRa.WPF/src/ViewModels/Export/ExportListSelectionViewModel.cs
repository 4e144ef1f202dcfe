/*
 * Backs a wizard step where the user picks a SharePoint list as the export destination. The
 * catalog presenter pushes loaded lists through ListsUpdated, and they are copied into
 * SharePointLists, which is shown through a view filtered by SearchText. Search text and the
 * chosen list are carried in the shared ExportWizardData. Search text is restored in the
 * constructor and written back on every change. The selected list is reselected by Id and SiteId
 * after each catalog update, but it is written back only when PersistSelectionToWizard is called.
 * Dispose unhooks the catalog event and disposes the presenter.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Export;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.ViewModels.Export;

/// <summary>
/// First step of the export wizard: lets the user search and pick a SharePoint list
/// to use as the export destination. List discovery goes through
/// <see cref="ISharePointListCatalogPresenter"/>.
/// </summary>
public partial class ExportListSelectionViewModel : ObservableObject, IDisposable
{
    private readonly ILogger<ExportListSelectionViewModel> _logger;
    private readonly ISharePointListCatalogPresenter _listCatalogPresenter;
    private readonly ExportWizardData _wizardData;
    /// <summary>
    /// True only while the constructor restores SearchText, so the restore does not write the same
    /// value back to the wizard data.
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

    /// <summary>
    /// Command used to advance to the next step of the wizard.
    /// </summary>
    public ICommand? ContinueWizardCommand { get; set; }

    public ExportListSelectionViewModel(
        ILogger<ExportListSelectionViewModel> logger,
        ISharePointListCatalogPresenter listCatalogPresenter,
        ExportWizardData wizardData)
    {
        _logger = logger;
        _listCatalogPresenter = listCatalogPresenter;
        _wizardData = wizardData;
        // The view wraps this one collection instance, which OnCatalogListsUpdated clears and
        // refills rather than replaces, so the view stays attached.
        ListsView = CollectionViewSource.GetDefaultView(SharePointLists);
        ListsView.Filter = FilterList;
        // Stays subscribed until Dispose removes the handler.
        _listCatalogPresenter.ListsUpdated += OnCatalogListsUpdated;

        _suppressSearchTextPersist = true;
        SearchText = _wizardData.ListSearchText ?? string.Empty;
        _suppressSearchTextPersist = false;
    }

    /// <summary>Called when this step becomes visible.</summary>
    public async Task PrepareWizardStepAsync()
    {
        try
        {
            // ConfigureAwait(false) lets the catch block run off the UI thread, which is why the
            // status update goes through a dispatcher.
            await _listCatalogPresenter.PrepareAsync(
                isLoading => IsLoading = isLoading,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error preparing Export wizard list selection step");
            // Falls back to the current thread's dispatcher when no Application exists.
            await (Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher).InvokeAsync(
                () => StatusMessage = "Error loading SharePoint lists");
        }
    }

    private void OnCatalogListsUpdated(IReadOnlyList<SharePointListInfo> lists)
    {
        SharePointLists.Clear();
        foreach (var list in lists)
        {
            SharePointLists.Add(list);
        }

        // Reapplies FilterList to the refilled items so the current search text still holds.
        ListsView?.Refresh();
        StatusMessage = $"Loaded {SharePointLists.Count} SharePoint lists";
        // Runs after the refill so the persisted selection can be matched against the new items.
        ApplyPersistedListSelection();
    }

    private void ApplyPersistedListSelection()
    {
        var persisted = _wizardData.SelectedList;
        if (persisted is null || SharePointLists.Count == 0)
        {
            return;
        }

        // The persisted entry may be a different object from the freshly loaded ones, so lists are
        // matched on both Id and SiteId, ignoring case.
        var match = SharePointLists.FirstOrDefault(l =>
            string.Equals(l.Id, persisted.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(l.SiteId, persisted.SiteId, StringComparison.OrdinalIgnoreCase));

        if (match is not null)
        {
            SelectedList = match;
        }
    }

    public void Dispose()
    {
        _listCatalogPresenter.ListsUpdated -= OnCatalogListsUpdated;
        // Disposing the presenter here means this view model owns it, and it must not be used
        // after this call.
        _listCatalogPresenter.Dispose();
    }

    /// <summary>Persists the current selection back onto the shared wizard data.</summary>
    public void PersistSelectionToWizard()
    {
        // Selection changes alone never write to the wizard data, so this must be called before
        // leaving the step.
        _wizardData.SelectedList = SelectedList;
    }

    [RelayCommand]
    private async Task LoadSharePointListsAsync()
    {
        var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        try
        {
            await dispatcher.InvokeAsync(() => StatusMessage = "Loading SharePoint lists...");

            await _listCatalogPresenter.ReloadAsync(
                isLoading => IsLoading = isLoading,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only the message is logged here, without the exception object.
            _logger.LogWarning("Unauthorized access attempt: {Message}", ex.Message);
            await dispatcher.InvokeAsync(
                () => StatusMessage = "Access denied to SharePoint lists");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading SharePoint lists");
            await dispatcher.InvokeAsync(
                () => StatusMessage = "Error loading SharePoint lists");
        }
        finally
        {
            // Clears IsLoading even when ReloadAsync throws before its callback turns the flag
            // off.
            await dispatcher.InvokeAsync(() => IsLoading = false);
        }
    }

    /// <summary>
    /// Restricts the visible list set to the current <see cref="SearchText"/>.
    /// </summary>
    private bool FilterList(object obj)
    {
        if (obj is not SharePointListInfo list)
        {
            return false;
        }

        // An empty or whitespace-only search shows every list.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        // The term is trimmed and matched case-insensitively against four fields, with null fields
        // counting as no match. For example, "  tasks " matches a list whose DisplayName is
        // "Project Tasks".
        var searchTerm = SearchText.Trim();
        return ((list.DisplayName?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (list.Name?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (list.WebUrl?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (list.Description?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false));
    }

    partial void OnSelectedListChanged(SharePointListInfo? value)
    {
        // HasSelectedList mirrors whether a selection exists, for bindings that need a plain flag.
        HasSelectedList = value != null;
        StatusMessage = value != null
            ? "Selected: " + value.DisplayName
            : "No list selected";
    }

    partial void OnSearchTextChanged(string value)
    {
        // Reruns FilterList on every item so the visible set follows each keystroke.
        ListsView?.Refresh();
        if (!_suppressSearchTextPersist)
        {
            // Stores the search text for later visits to this step, except during the
            // constructor's restore.
            _wizardData.ListSearchText = value ?? string.Empty;
        }
    }
}
