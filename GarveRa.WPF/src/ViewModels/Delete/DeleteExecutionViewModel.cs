/*
 * Runs the last step of the delete wizard against the shared DeleteWizardData. RefreshSummary
 * reads the list, filter and chosen rows and applies the license's rows-per-run limit.
 * StartDeleteAsync merges this run's items into any earlier rollback snapshot and saves it before
 * deleting anything. It then sends the deletes through IImportService, matches each result back to
 * its row by position, and re-saves the snapshot trimmed to every key known to be deleted. Batch
 * progress and license-change events are moved onto the WPF dispatcher because bound properties
 * are set there. IsExecuting, IsCompleted and IsDeletionConfirmed gate the start command, and
 * nothing here clears IsCompleted once it is set.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Licensing;
using GarveRa.WPF.Models.Delete;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Services.Duplicates;
using GarveRa.WPF.ViewModels.Duplicates;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels.Delete;

/// <summary>
/// Step 3 of the Delete Manager wizard: writes a rollback snapshot of the chosen items (restorable
/// from Restore), deletes them through Graph $batch within the plan's rows-deleted limit, trims
/// the snapshot to what was actually deleted and lists the rows that failed.
/// </summary>
public partial class DeleteExecutionViewModel : ObservableObject
{
    /// <summary>Graph $batch accepts at most 20 requests.</summary>
    private const int BatchSize = 20;

    private readonly ILogger<DeleteExecutionViewModel> _logger;
    private readonly DeleteWizardData _wizardData;
    private readonly IImportService _importService;
    private readonly IAccessTokenProvider _accessTokenProvider;
    private readonly IDuplicateRollbackCache _rollbackCache;
    private readonly ILicenseService _licenseService;
    private readonly GarveRa.WPF.Services.IAuthenticationService _authenticationService;
    /// <summary>
    /// Measures a single run: StartElapsedTimer restarts it, the timer tick and the success banner
    /// both read it.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();
    private DispatcherTimer? _elapsedTimer;
    /// <summary>
    /// Exists only while a run is in flight; CancelDelete treats null as nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private string _listName = string.Empty;

    /// <summary>The filter the rows were chosen with, for the summary ("Status contains 'old'").</summary>
    [ObservableProperty]
    private string _filterSummary = string.Empty;

    /// <summary>
    /// All rows chosen in the filter step, before the plan limit; zero keeps the start command
    /// disabled.
    /// </summary>
    [ObservableProperty]
    private int _itemsSelectedCount;

    /// <summary>Items this run will delete, after the plan limit.</summary>
    [ObservableProperty]
    private int _itemsThisRunCount;

    /// <summary>The user's "I understand" confirmation; mirrored into the wizard data.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDeleteCommand))]
    private bool _isDeletionConfirmed;

    /// <summary>
    /// True from the start of the snapshot save until the finally block of StartDeleteAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDeleteCommand))]
    [NotifyPropertyChangedFor(nameof(ShowStopButton))]
    private bool _isExecuting;

    /// <summary>
    /// Set once the results have been processed; since nothing here clears it, the same view model
    /// cannot start a second delete.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDeleteCommand))]
    private bool _isCompleted;

    /// <summary>
    /// Set by CancelDelete so repeated clicks do nothing and the Stop button hides while the token
    /// takes effect.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStopButton))]
    private bool _isCancelling;

    [ObservableProperty]
    private bool _isBannerSuccess;

    [ObservableProperty]
    private string _bannerTitle = string.Empty;

    [ObservableProperty]
    private string _bannerSubtitle = string.Empty;

    [ObservableProperty]
    private double _overallProgress;

    [ObservableProperty]
    private string _currentOperation = string.Empty;

    [ObservableProperty]
    private string _elapsedTime = "00:00:00";

    [ObservableProperty]
    private int _deletedCount;

    [ObservableProperty]
    private int _failedCount;

    [ObservableProperty]
    private bool _showRowsLimitNotice;

    [ObservableProperty]
    private string _rowsLimitNoticeText = string.Empty;

    public bool ShowStopButton => IsExecuting && !IsCancelling;

    /// <summary>Rows that could not be deleted in the last run.</summary>
    public ObservableCollection<DuplicateFailedItem> FailedItems { get; } = new();

    /// <summary>Set by the wizard so the page can start the wizard over.</summary>
    public Action? RequestStartOver { get; set; }

    /// <summary>Set by the wizard so the page can return to the filter and select step.</summary>
    public Action? RequestBackToFilter { get; set; }

    /// <summary>
    /// Subscribes to entitlement changes so the row limit and its notice follow plan changes made
    /// while the page is open.
    /// </summary>
    public DeleteExecutionViewModel(
        ILogger<DeleteExecutionViewModel> logger,
        DeleteWizardData wizardData,
        IImportService importService,
        IAccessTokenProvider accessTokenProvider,
        IDuplicateRollbackCache rollbackCache,
        ILicenseService licenseService,
        ISubscriptionEntitlementSource subscriptionEntitlementSource,
        GarveRa.WPF.Services.IAuthenticationService authenticationService)
    {
        _logger = logger;
        _wizardData = wizardData;
        _importService = importService;
        _accessTokenProvider = accessTokenProvider;
        _rollbackCache = rollbackCache;
        _licenseService = licenseService;
        _authenticationService = authenticationService;
        subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;
    }

    private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
    {
        // Raised off the UI thread; the summary and notice are bound, so they update on the dispatcher.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Refreshes only before a run; during or after one, the counts describe that run and
            // must not be replaced.
            if (!IsExecuting && !IsCompleted)
            {
                RefreshSummary();
            }
        });
    }

    /// <summary>Pull the list, filter and chosen rows from the wizard data.</summary>
    public void RefreshSummary()
    {
        var list = _wizardData.SelectedList;
        // Prefers the display name; a blank DisplayName falls back to Name, and no selected list
        // gives an empty string.
        ListName = list == null ? string.Empty : string.IsNullOrWhiteSpace(list.DisplayName) ? list.Name : list.DisplayName;
        // Example: column display name null and text "old" gives "All fields contains 'old'";
        // blank text gives "No filter" whatever the column.
        FilterSummary = string.IsNullOrWhiteSpace(_wizardData.FilterText)
            ? "No filter"
            : $"{_wizardData.FilterColumnDisplayName ?? "All fields"} contains '{_wizardData.FilterText}'";
        ItemsSelectedCount = _wizardData.ItemsToDelete.Count;
        var limit = _licenseService.GetLimit(LicenseLimit.MaxRowsDeletedPerRun);
        // Example: 250 selected with a limit of 100 gives 100 this run; a null limit means no cap,
        // so all 250.
        ItemsThisRunCount = limit.HasValue ? Math.Min(ItemsSelectedCount, limit.Value) : ItemsSelectedCount;
        (ShowRowsLimitNotice, RowsLimitNoticeText) = RowsDeletedLimitNoticeFormatter.Build(
            _licenseService, ItemsThisRunCount, ItemsSelectedCount, RowsDeletedBannerPurpose.DeleteManager);
        // Restores the checkbox from the wizard data when the page is shown again; the change hook
        // then writes the same value back.
        IsDeletionConfirmed = _wizardData.DeletionConfirmed;
        // Raised by hand because ItemsSelectedCount, which CanStartDelete reads, has no
        // NotifyCanExecuteChangedFor attribute.
        StartDeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the confirmation in the wizard data so it survives leaving this step and coming back.
    /// </summary>
    partial void OnIsDeletionConfirmedChanged(bool value) => _wizardData.DeletionConfirmed = value;

    private bool CanStartDelete() => !IsExecuting && !IsCompleted && IsDeletionConfirmed && ItemsSelectedCount > 0;

    [RelayCommand(CanExecute = nameof(CanStartDelete))]
    private async Task StartDeleteAsync()
    {
        var list = _wizardData.SelectedList;
        // Checked again here because the wizard data can change after the command was enabled.
        if (list == null || _wizardData.ItemsToDelete.Count == 0)
        {
            ShowError("Nothing to delete", "Go back and choose a list and at least one item.");
            return;
        }

        var limit = _licenseService.GetLimit(LicenseLimit.MaxRowsDeletedPerRun);
        // Take keeps the first rows in selection order; the loop below relies on that order to
        // pair results[i] with thisRun[i].
        var thisRun = (limit.HasValue ? _wizardData.ItemsToDelete.Take(limit.Value) : _wizardData.ItemsToDelete).ToList();
        ItemsThisRunCount = thisRun.Count;

        // A fresh source for each run; the finally block disposes it and sets the field back to
        // null.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsBannerSuccess = false;
        BannerTitle = "Deleting from " + ListName;
        BannerSubtitle = "Saving a rollback snapshot, then deleting.";
        OverallProgress = 0;
        DeletedCount = 0;
        FailedCount = 0;
        FailedItems.Clear();
        CurrentOperation = "Saving rollback snapshot…";
        StartElapsedTimer();
        // Set after the counters, the banner and the failure list are reset, so the bound page
        // shows a clean run once Stop appears.
        IsExecuting = true;

        try
        {
            // Items an earlier run of this wizard deleted stay in the merged snapshot.
            var previousPath = _wizardData.LastSnapshotPath;
            // Gathers every key known to be gone from SharePoint, from earlier runs and from this
            // one, for the trim after deleting.
            var deletedKeys = new List<(string SiteId, string ListId, string ItemId)>();
            // A blank path or a null load result simply means there are no earlier keys to carry
            // forward.
            if (!string.IsNullOrWhiteSpace(previousPath)
                && await _rollbackCache.LoadAsync(previousPath, token) is { } previous)
            {
                deletedKeys.AddRange(previous.Items.Select(i => (i.SiteId, i.ListId, i.ItemId)));
            }

            // Only user-column values are saved, as the Duplicates snapshot does, so Restore can recreate the items.
            var userColumnKeys = DuplicateRestoreFieldMapper.GetUserColumnFieldKeysFromColumns(_wizardData.LoadedColumns);
            var snapshot = new DuplicateRollbackSnapshot
            {
                SnapshotId = Guid.NewGuid().ToString("N"),
                UserUpn = await _authenticationService.GetUserEmailAsync() ?? string.Empty,
                SiteId = list.SiteId,
                CreatedAtUtc = DateTime.UtcNow,
                Items = thisRun.Select(i => new DuplicateSnapshotItem
                {
                    SiteId = i.SiteId,
                    ListId = i.ListId,
                    ListName = i.ListName,
                    ItemId = i.ItemId,
                    Created = i.CreatedDateTime,
                    Modified = i.ModifiedDateTime,
                    FieldsJson = JsonSerializer.Serialize(i.FieldValues.Where(kv => userColumnKeys.Contains(kv.Key)).ToDictionary()),
                }).ToList(),
            };

            // Nothing is deleted unless the snapshot was written.
            _wizardData.LastSnapshotPath = await DuplicateRollbackSnapshotHelper.MergeAndSaveSnapshotAsync(
                _rollbackCache, previousPath, snapshot, token);

            // From here LastSnapshotPath names the merged snapshot, which covers this run's items
            // even if none end up deleted.
            CurrentOperation = "Deleting items…";
            // Built in thisRun order; the result loop pairs entries by index, so the two lists
            // must keep the same order.
            var requests = thisRun.Select(i => new GraphItemDeleteRequest(i.SiteId, i.ListId, i.ItemId)).ToList();
            // On cancel the service returns what it finished, with null for items it never attempted.
            var results = await _importService.BatchDeleteListItemsAsync(
                _accessTokenProvider, requests, BatchSize, OnBatchProgress, token);

            var deleted = 0;
            for (var i = 0; i < thisRun.Count; i++)
            {
                // A results list shorter than thisRun is read as null entries: the item was never
                // attempted, so it counts as neither deleted nor failed.
                var result = i < results.Count ? results[i] : null;
                if (result is null)
                {
                    continue;
                }

                if (result.Success)
                {
                    deletedKeys.Add((thisRun[i].SiteId, thisRun[i].ListId, thisRun[i].ItemId));
                    deleted++;
                }
                else
                {
                    // Uses the service's error text, or the status code when there is none, for
                    // example "HTTP 404".
                    FailedItems.Add(new DuplicateFailedItem
                    {
                        ItemId = thisRun[i].ItemId,
                        ListName = thisRun[i].ListName,
                        ListWebUrl = list.WebUrl,
                        ErrorMessage = result.ErrorMessage ?? $"HTTP {result.StatusCode}",
                    });
                }
            }

            // Replaces the running counts from the progress callback with totals worked out from
            // the results.
            DeletedCount = deleted;
            // The trim below passes CancellationToken.None so it still runs after a Stop, which
            // keeps the snapshot in step with the deletions that did happen.
            FailedCount = FailedItems.Count;
            // Keep in the snapshot only what is gone from SharePoint (this run and earlier ones).
            _wizardData.LastSnapshotPath = await DuplicateRollbackSnapshotHelper.TrimAndResaveSnapshotAsync(
                _rollbackCache, _wizardData.LastSnapshotPath, deletedKeys, CancellationToken.None);

            // The loaded rows no longer match the list; the filter step loads it again.
            _wizardData.LoadedItems = Array.Empty<ItemInfo>();
            _wizardData.LoadedListKey = string.Empty;

            // Set to 100 even after a Stop because the run has ended; the banner tells which way
            // it ended.
            OverallProgress = 100;
            CurrentOperation = "Done";
            IsCompleted = true;
            // Checked first, so a stopped run shows the stop message even if some items also
            // failed.
            if (token.IsCancellationRequested)
            {
                ShowError("Delete stopped", $"{DeletedCount:N0} item(s) deleted before stopping.");
            }
            else if (FailedCount > 0)
            {
                ShowError("Delete finished with errors", $"{DeletedCount:N0} deleted, {FailedCount:N0} failed.");
            }
            else
            {
                BannerTitle = "Delete complete";
                // Example: in an en-US culture, 1234 items over 12.34 seconds reads "1,234 item(s)
                // deleted in 12.3s".
                BannerSubtitle = $"{DeletedCount:N0} item(s) deleted in {_stopwatch.Elapsed.TotalSeconds:0.0}s. A rollback snapshot was saved.";
                IsBannerSuccess = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped before any delete result came back; the snapshot is kept as written.
            _logger.LogInformation("Delete cancelled by user");
            // Because IsCompleted stays false here, the start command becomes available again once
            // the finally block clears IsExecuting.
            ShowError("Delete cancelled", "No results were returned.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete failed");
            // Any other failure, including a failed snapshot write, ends here with the exception
            // message, and IsCompleted stays false so the run can be tried again.
            ShowError("Delete failed", ex.Message);
        }
        finally
        {
            // Runs on every outcome, so the timer stops, the Stop button hides and the start
            // command is re-evaluated.
            StopElapsedTimer();
            IsExecuting = false;
            IsCancelling = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Batch progress arrives on a worker thread and is shown on the dispatcher.</summary>
    private void OnBatchProgress(GraphBatchProgress p) =>
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Example: 45 of 120 processed gives 37.5; a zero total shows 0 instead of dividing by
            // zero.
            OverallProgress = p.TotalItems > 0 ? 100.0 * p.ProcessedItems / p.TotalItems : 0;
            DeletedCount = p.SuccessfulItems;
            FailedCount = p.FailedItems;
            // Without a status message from the service it shows, for example, "Deleting items… 45
            // of 120".
            CurrentOperation = string.IsNullOrWhiteSpace(p.StatusMessage)
                ? $"Deleting items… {p.ProcessedItems:N0} of {p.TotalItems:N0}"
                : p.StatusMessage;
        });

    private void ShowError(string title, string subtitle)
    {
        IsBannerSuccess = false;
        BannerTitle = title;
        BannerSubtitle = subtitle;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        // Does nothing when no run is active or a cancel is already pending.
        if (_cts == null || IsCancelling)
        {
            return;
        }

        IsCancelling = true;
        CurrentOperation = "Cancelling…";
        // Only signals the token; StartDeleteAsync ends the run, and its finally block clears
        // IsCancelling.
        _cts.Cancel();
    }

    [RelayCommand]
    private void StartOver() => RequestStartOver?.Invoke();

    [RelayCommand]
    private void BackToFilter() => RequestBackToFilter?.Invoke();

    private void StartElapsedTimer()
    {
        _stopwatch.Restart();
        ElapsedTime = "00:00:00";
        // Created on the first run and reused after that; a DispatcherTimer ticks on the
        // dispatcher of the thread that created it.
        _elapsedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Unhooking before hooking leaves exactly one Tick handler however many runs reuse the
        // timer.
        _elapsedTimer.Tick -= OnElapsedTick;
        _elapsedTimer.Tick += OnElapsedTick;
        _elapsedTimer.Start();
    }

    private void StopElapsedTimer()
    {
        _elapsedTimer?.Stop();
        _stopwatch.Stop();
        // Written once more so the display shows the exact stop time rather than the last
        // whole-second tick.
        ElapsedTime = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// The hh specifier shows only the hours part of the TimeSpan, so days are not shown.
    /// </summary>
    private void OnElapsedTick(object? sender, EventArgs e) => ElapsedTime = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
}
