/*
 * Lets the user pick business key columns for each selected SharePoint list in a wizard step.
 * PrepareWizardStepAsync gets an access token, then fetches each list's columns and builds one
 * DuplicateListKeyMappingRow per list, dropping system columns and restoring choices saved in the
 * shared DuplicateWizardData. Each row's SelectionChanged re-raises IsMappingValid and
 * IsStepValid, which pass only when every row has the same nonzero number of keys. PersistToWizard
 * writes the current choices back to DuplicateWizardData, so they are restored the next time the
 * step is prepared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;
using System.Windows;

namespace GarveRa.WPF.ViewModels.Duplicates;

public partial class DuplicateBusinessKeyMappingViewModel : ObservableObject
{
    private readonly ILogger<DuplicateBusinessKeyMappingViewModel> _logger;
    private readonly ISharePointColumnService _sharePointColumnService;
    private readonly IAuthenticationService _authenticationService;
    private readonly DuplicateWizardData _duplicateWizardData;

    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Both this and IsMappingValid are computed, so bindings refresh only when PropertyChanged is
    /// raised for them by name.
    /// </summary>
    public bool IsStepValid => IsMappingValid;

    [ObservableProperty] private string _statusMessage = "Choose business key columns for each list.";

    [ObservableProperty] private ObservableCollection<DuplicateListKeyMappingRow> _rows = new();

    public bool IsMappingValid => ValidateMappingUniformity();

    public DuplicateBusinessKeyMappingViewModel(
        ILogger<DuplicateBusinessKeyMappingViewModel> logger,
        ISharePointColumnService sharePointColumnService,
        IAuthenticationService authenticationService,
        DuplicateWizardData duplicateWizardData)
    {
        _logger = logger;
        _sharePointColumnService = sharePointColumnService;
        _authenticationService = authenticationService;
        _duplicateWizardData = duplicateWizardData;
    }

    public async Task PrepareWizardStepAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading columns…";
            // With ConfigureAwait(false), later code may resume off the UI thread, so every change
            // to Rows and StatusMessage goes through Application.Current.Dispatcher.
            var accessToken = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(accessToken))
            {
                // Caught below, logged, and shown to the user as the generic error status.
                throw new InvalidOperationException("Please sign in first.");
            }

            var lists = _duplicateWizardData.SelectedLists.ToList();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Old rows are unsubscribed before clearing so that discarded rows stop triggering
                // validation notifications here.
                foreach (var existing in Rows)
                {
                    existing.SelectionChanged -= OnRowSelectionChanged;
                }

                Rows.Clear();
            });
            var totalLists = lists.Count;
            var listCounter = 0;
            for (var listIndex = 0; listIndex < lists.Count; listIndex++)
            {
                var list = lists[listIndex];
                listCounter++;
                var currentListNumber = listCounter;
                await Application.Current.Dispatcher.InvokeAsync(() => StatusMessage =
                    $"Processing list {currentListNumber} of {totalLists}\n{list.DisplayName}…");

                var columns = await _sharePointColumnService
                    .GetListColumnsAsync(accessToken, list.SiteId, list.Id)
                    .ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var row = new DuplicateListKeyMappingRow(list);
                    // Suppression stays on while columns are added and saved picks restored, and
                    // the finally turns it off even if that fails. RebuildSelectedKeyColumns then
                    // builds the selected keys once.
                    row.SuppressColumnChangePropagation = true;
                    try
                    {
                        foreach (var col in columns)
                        {
                            var item = new ColumnSelectionItem(col);
                            if (!item.IsSystemColumn)
                            {
                                row.AddColumn(item);
                            }
                        }

                        // A saved column matches by Id when the saved Id is non-empty, otherwise
                        // by Name or DisplayName, ignoring case, and the first available column
                        // that matches wins. For example, a saved column with an empty Id and the
                        // Name "Title" matches a column named "title".
                        if (_duplicateWizardData.BusinessKeyColumnsByList.TryGetValue(list.Id, out var saved) &&
                            saved.Count > 0)
                        {
                            foreach (var savedCol in saved)
                            {
                                var match = row.AvailableColumns.FirstOrDefault(c =>
                                    (!string.IsNullOrEmpty(savedCol.Id) &&
                                     string.Equals(c.Column.Id, savedCol.Id, StringComparison.OrdinalIgnoreCase)) ||
                                    string.Equals(c.Column.Name, savedCol.Name, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(c.Column.DisplayName, savedCol.DisplayName, StringComparison.OrdinalIgnoreCase));
                                // Two saved entries that resolve to the same column select it only
                                // once.
                                if (match is not null && !match.IsSelected)
                                {
                                    match.IsSelected = true;
                                }
                            }
                        }
                    }
                    finally
                    {
                        row.SuppressColumnChangePropagation = false;
                    }

                    row.RebuildSelectedKeyColumns();
                    // Subscribed only after restoring, so the restore itself raises no validation
                    // events.
                    row.SelectionChanged += OnRowSelectionChanged;
                    Rows.Add(row);
                });
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Validity is raised here because the rows added during loading were never
                // reported through OnRowSelectionChanged.
                StatusMessage = $"Mapped keys for {Rows.Count} lists.";
                OnPropertyChanged(nameof(IsMappingValid));
                OnPropertyChanged(nameof(IsStepValid));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Business key mapping load failed");
            await Application.Current.Dispatcher.InvokeAsync(() =>
                StatusMessage = "Error loading columns.");
        }
        finally
        {
            // Runs on both success and failure, so the loading state is always cleared.
            await Application.Current.Dispatcher.InvokeAsync(() => IsLoading = false);
        }
    }

    private void OnRowSelectionChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsMappingValid));
        OnPropertyChanged(nameof(IsStepValid));
    }

    public bool ValidateMappingUniformity()
    {
        if (Rows.Count == 0)
        {
            return false;
        }

        // For key counts of 2, 2 and 2 the distinct set is {2}, which is valid. Counts of 2 and 1
        // give {2, 1}, which is invalid. Counts that are all 0 give {0}, which is invalid.
        var keyCounts = Rows.Select(r => r.SelectedKeyColumns.Count).Distinct().ToList();
        if (keyCounts.Count != 1)
        {
            return false;
        }

        return keyCounts[0] > 0;
    }

    public void PersistToWizard()
    {
        // The whole dictionary is replaced, so lists no longer in Rows lose their saved keys. Ids
        // are compared ignoring case, and a later row with the same Id overwrites an earlier one.
        var dict = new Dictionary<string, IReadOnlyList<ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in Rows)
        {
            dict[row.ListInfo.Id] = row.SelectedKeyColumns.Select(c => c.Column).ToList();
        }

        _duplicateWizardData.BusinessKeyColumnsByList = dict;
    }
}
