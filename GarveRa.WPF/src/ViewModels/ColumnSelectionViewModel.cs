/*
 * Backs a wizard step where the user picks which columns of a chosen SharePoint list to carry
 * forward. SetSelectedList stores the list and starts the load command. The load fetches an access
 * token, reads the list's columns, drops system columns, and then re-applies any selection held in
 * the shared WizardData. The toggle, select-all and clear commands keep each item's IsSelected
 * flag, the SelectedColumns collection, HasSelectedColumns and StatusMessage in step.
 * GetSelectedColumns returns the chosen column models.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// ViewModel for the column selection wizard step.
/// </summary>
public partial class ColumnSelectionViewModel : ObservableObject
{
    private readonly ILogger<ColumnSelectionViewModel> _logger;
    private readonly ISharePointColumnService _sharePointColumnService;
    private readonly IAuthenticationService _authenticationService;
    /// <summary>
    /// Shared wizard state. It is only read here, when a load restores an earlier selection.
    /// </summary>
    private readonly WizardData _wizardData;

    [ObservableProperty]
    private ObservableCollection<ColumnSelectionItem> _availableColumns = new();

    [ObservableProperty]
    private ObservableCollection<ColumnSelectionItem> _selectedColumns = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "Ready to load columns";

    /// <summary>
    /// Nothing derives this flag from SelectedColumns, so every method that changes or replaces
    /// that collection sets it afterwards, and any new one must do the same.
    /// </summary>
    [ObservableProperty]
    private bool _hasSelectedColumns;

    [ObservableProperty]
    private SharePointListInfo? _selectedList;

    public ColumnSelectionViewModel(
        ILogger<ColumnSelectionViewModel> logger,
        ISharePointColumnService sharePointColumnService,
        IAuthenticationService authenticationService,
        WizardData wizardData)
    {
        _logger = logger;
        _sharePointColumnService = sharePointColumnService;
        _authenticationService = authenticationService;
        _wizardData = wizardData;
    }

    [RelayCommand]
    private async Task LoadColumnsAsync()
    {
        // Returns before IsLoading is set, so a missing list never shows a loading state.
        if (SelectedList == null)
        {
            StatusMessage = "No list selected";
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Loading columns...";

            // Get authentication token
            var accessToken = await _authenticationService.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken))
            {
                // Thrown inside the try, so it is logged and shown as "Error loading columns"
                // rather than reaching the caller.
                throw new InvalidOperationException("No access token available. Please authenticate first.");
            }

            var columns = await _sharePointColumnService.GetListColumnsAsync(
                accessToken, SelectedList.SiteId, SelectedList.Id);

            var selectionItems = new ObservableCollection<ColumnSelectionItem>();
            foreach (var column in columns)
            {
                var selectionItem = new ColumnSelectionItem(column);
                // Filter out system columns for cleaner selection
                if (!selectionItem.IsSystemColumn)
                {
                    selectionItems.Add(selectionItem);
                }
            }

            // Assigning a new collection raises one change notification instead of one per added
            // item.
            AvailableColumns = selectionItems;

            // Clear existing selection before restoring
            SelectedColumns = new ObservableCollection<ColumnSelectionItem>();

            // Restore previously selected columns from wizard data
            RestoreColumnSelectionFromWizard();

            // For example, 12 non-system columns with 3 restored gives "Loaded 12 columns (3
            // selected)".
            StatusMessage = $"Loaded {AvailableColumns.Count} columns ({SelectedColumns.Count} selected)";
            HasSelectedColumns = SelectedColumns.Count > 0;

            _logger.LogInformation("Successfully loaded {Count} columns for list {ListName}",
                AvailableColumns.Count, SelectedList.DisplayName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading columns for list {ListName}", SelectedList.DisplayName);
            StatusMessage = "Error loading columns";
        }
        finally
        {
            // Runs on success and on failure, so the loading state always clears.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SelectColumn(ColumnSelectionItem column)
    {
        if (column == null) return;

        // Toggles the item. One already selected is unflagged and removed; otherwise it is flagged
        // and appended, so SelectedColumns keeps click order.
        if (SelectedColumns.Contains(column))
        {
            column.IsSelected = false;
            SelectedColumns.Remove(column);
        }
        else
        {
            column.IsSelected = true;
            SelectedColumns.Add(column);
        }

        HasSelectedColumns = SelectedColumns.Count > 0;
        StatusMessage = $"{SelectedColumns.Count} columns selected";
    }

    [RelayCommand]
    private void SelectAllColumns()
    {
        foreach (var column in AvailableColumns)
        {
            column.IsSelected = true;
        }

        // Copies AvailableColumns in display order, which replaces any click order built up by
        // SelectColumn.
        SelectedColumns = new ObservableCollection<ColumnSelectionItem>(AvailableColumns);
        HasSelectedColumns = SelectedColumns.Count > 0;
        StatusMessage = $"All {SelectedColumns.Count} columns selected";
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var column in AvailableColumns)
        {
            column.IsSelected = false;
        }

        SelectedColumns = new ObservableCollection<ColumnSelectionItem>();
        HasSelectedColumns = false;
        StatusMessage = "Selection cleared";
    }

    public void SetSelectedList(SharePointListInfo list)
    {
        // The load command is started without being awaited, so this returns before the columns
        // arrive; LoadColumnsAsync reports its own errors through StatusMessage.
        SelectedList = list;
        StatusMessage = $"List selected: {list.DisplayName}";

        // Automatically load columns when list is selected
        _ = LoadColumnsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Restores column selection state from wizard data when navigating back to this step.
    /// </summary>
    private void RestoreColumnSelectionFromWizard()
    {
        var savedColumns = _wizardData.SelectedColumns;
        if (savedColumns == null || savedColumns.Count == 0)
        {
            // With nothing saved, the selection stays as the caller left it, which is empty after
            // a fresh load.
            HasSelectedColumns = SelectedColumns.Count > 0;
            return;
        }

        // Reset selection state before matching saved columns
        foreach (var column in AvailableColumns)
        {
            // Clears stale flags so only columns matched below end up flagged.
            column.IsSelected = false;
        }

        // Match saved columns to available columns by Id, name or display name, without duplicates
        var restoredSelections = new List<ColumnSelectionItem>();
        var addedSelections = new HashSet<ColumnSelectionItem>();
        foreach (var savedCol in savedColumns)
        {
            // Takes the first available column that matches on Id, Name or DisplayName, all
            // compared case-insensitively. The Id test is skipped when the saved Id is empty, so a
            // saved column with no Id and Name "Title" still matches an available column named
            // "title".
            var match = AvailableColumns.FirstOrDefault(c =>
                (!string.IsNullOrEmpty(savedCol.Id) && string.Equals(c.Column.Id, savedCol.Id, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(c.Column.Name, savedCol.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Column.DisplayName, savedCol.DisplayName, StringComparison.OrdinalIgnoreCase));

            // Two saved entries can resolve to the same available column, for instance one by Id
            // and another by display name. The set keeps that column from being added twice.
            if (match != null && addedSelections.Add(match))
            {
                match.IsSelected = true;
                restoredSelections.Add(match);
            }
        }

        // The restored selection follows the order of the saved list, not the order of
        // AvailableColumns.
        SelectedColumns = new ObservableCollection<ColumnSelectionItem>(restoredSelections);
        HasSelectedColumns = SelectedColumns.Count > 0;
    }

    /// <summary>
    /// Gets the selected columns for use in subsequent wizard steps.
    /// </summary>
    public List<Telrenor.SharePointImport.Models.ColumnInfo> GetSelectedColumns()
    {
        // Builds a new list of the underlying column models in SelectedColumns order, so callers
        // can change the list without touching this view model's collection.
        return SelectedColumns.Select(item => item.Column).ToList();
    }
}
