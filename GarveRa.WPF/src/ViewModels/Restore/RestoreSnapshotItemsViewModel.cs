using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services.Duplicates;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels.Restore;

/// <summary>
/// Step 2 of the restore wizard: lists the items of <see cref="RestoreWizardData.SelectedSnapshot"/>, lets the user
/// check which to restore, recreates them with <see cref="IImportService.BatchCreateListItemsAsync"/> (capped by
/// <see cref="LicenseLimit.MaxRestoreItemsPerRun"/>) and re-saves the snapshot without the restored items, or
/// deletes it once nothing is left. Execution state follows <see cref="Export.ExportExecutionViewModel"/>.
/// </summary>
public partial class RestoreSnapshotItemsViewModel : ObservableObject
{
    private const int BatchSize = 20;

    private readonly ILogger<RestoreSnapshotItemsViewModel> _logger;
    private readonly RestoreWizardData _restoreWizardData;
    private readonly IImportService _importService;
    private readonly IAccessTokenProvider _accessTokenProvider;
    private readonly IDuplicateRollbackCache _rollbackCache;
    private readonly ILicenseService _licenseService;
    private readonly Stopwatch _stopwatch = new();
    private DispatcherTimer? _elapsedTimer;
    private CancellationTokenSource? _cts;
    /// <summary>While true, row IsSelected changes do not recount; bulk paths recount once themselves.</summary>
    private bool _suppressRowChangePropagation;

    public RestoreSnapshotItemsViewModel(
        ILogger<RestoreSnapshotItemsViewModel> logger,
        RestoreWizardData restoreWizardData,
        IImportService importService,
        IAccessTokenProvider accessTokenProvider,
        IDuplicateRollbackCache rollbackCache,
        ILicenseService licenseService,
        ISubscriptionEntitlementSource subscriptionEntitlementSource)
    {
        _logger = logger;
        _restoreWizardData = restoreWizardData;
        _importService = importService;
        _accessTokenProvider = accessTokenProvider;
        _rollbackCache = rollbackCache;
        _licenseService = licenseService;
        // Entitlements may change off the UI thread; the notice is refreshed on the dispatcher.
        subscriptionEntitlementSource.Changed += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(RefreshLimitNotice);
    }

    /// <summary>Items of the selected snapshot; restored items are removed after a run.</summary>
    public ObservableCollection<RestoreSelectableSnapshotItem> Items { get; } = new();

    /// <summary>Items whose restore failed in the last run.</summary>
    public ObservableCollection<RestoreFailedItem> FailedItems { get; } = new();

    /// <summary>Set by the manager so Start over goes through its reset confirmation.</summary>
    public Action? RequestStartOver { get; set; }

    [ObservableProperty]
    private string _statusMessage = "Select the items to restore.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartRestoreCommand))]
    private int _selectedCount;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartRestoreCommand))]
    [NotifyPropertyChangedFor(nameof(ShowStopButton))]
    private bool _isExecuting;

    /// <summary>True once a run finished without being cancelled.</summary>
    [ObservableProperty]
    private bool _isCompleted;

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
    private string _currentOperation = string.Empty;

    [ObservableProperty]
    private double _overallProgress;

    [ObservableProperty]
    private string _elapsedTime = "00:00:00";

    [ObservableProperty]
    private int _restoredCount;

    [ObservableProperty]
    private int _failedCount;

    /// <summary>True when the active plan caps the items restored per run.</summary>
    [ObservableProperty]
    private bool _showLimitNotice;

    [ObservableProperty]
    private string _limitNoticeText = string.Empty;

    public bool ShowStopButton => IsExecuting && !IsCancelling;

    /// <summary>Builds the rows from the snapshot chosen in step 1, all checked, and clears the last run's state.</summary>
    public void PrepareWizardStep()
    {
        foreach (var row in Items)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
        }

        Items.Clear();
        FailedItems.Clear();
        foreach (var item in _restoreWizardData.SelectedSnapshot?.Items ?? [])
        {
            var row = new RestoreSelectableSnapshotItem(item) { IsSelected = true };
            row.PropertyChanged += OnRowPropertyChanged;
            Items.Add(row);
        }

        IsCompleted = false;
        IsBannerSuccess = false;
        BannerTitle = string.Empty;
        BannerSubtitle = string.Empty;
        StatusMessage = Items.Count == 0
            ? "The selected snapshot holds no items. Go back and choose another snapshot."
            : $"{Items.Count} item(s) in this snapshot. Check the items to restore.";
        UpdateSelectedCount();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RestoreSelectableSnapshotItem.IsSelected) && !_suppressRowChangePropagation)
        {
            UpdateSelectedCount();
        }
    }

    private void UpdateSelectedCount()
    {
        SelectedCount = Items.Count(r => r.IsSelected);
        RefreshLimitNotice();
    }

    /// <summary>Shows the Free-plan notice when the run will restore fewer items than are checked.</summary>
    private void RefreshLimitNotice()
    {
        var limit = _licenseService.GetLimit(LicenseLimit.MaxRestoreItemsPerRun);
        var processing = limit.HasValue ? Math.Min(SelectedCount, limit.Value) : SelectedCount;
        (ShowLimitNotice, LimitNoticeText) = RestoreItemsLimitNoticeFormatter.Build(_licenseService, processing, SelectedCount);
    }

    [RelayCommand]
    private void SelectAll() => ApplyBulkSelection(true);

    [RelayCommand]
    private void SelectNone() => ApplyBulkSelection(false);

    private void ApplyBulkSelection(bool isSelected)
    {
        _suppressRowChangePropagation = true;
        try
        {
            foreach (var row in Items)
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

    private bool CanStartRestore() => !IsExecuting && SelectedCount > 0;

    /// <summary>
    /// Recreates the checked items (up to the plan cap) in their lists, then keeps only the items not restored in
    /// the snapshot file. Restored rows leave the grid; failed ones stay checked for another try.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartRestore))]
    private async Task StartRestoreAsync()
    {
        var snapshot = _restoreWizardData.SelectedSnapshot;
        if (snapshot == null)
        {
            ShowError("Nothing to restore", "Go back and choose a snapshot.");
            return;
        }

        var selected = Items.Where(r => r.IsSelected).ToList();
        var limit = _licenseService.GetLimit(LicenseLimit.MaxRestoreItemsPerRun);
        var toRestore = limit is { } cap ? selected.Take(cap).ToList() : selected;
        (ShowLimitNotice, LimitNoticeText) = RestoreItemsLimitNoticeFormatter.Build(_licenseService, toRestore.Count, selected.Count);

        FailedItems.Clear();
        var rows = new List<RestoreSelectableSnapshotItem>(toRestore.Count);
        var requests = new List<GraphItemCreateRequest>(toRestore.Count);
        foreach (var row in toRestore)
        {
            try
            {
                var fields = DuplicateRestoreFieldMapper.ToRestoreCreatePayload(row.Item.FieldsJson);
                requests.Add(new GraphItemCreateRequest(row.Item.SiteId, row.Item.ListId, fields!));
                rows.Add(row);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Snapshot item {ItemId} has unreadable fields", row.Item.ItemId);
                FailedItems.Add(new RestoreFailedItem { ListName = row.ListName, ErrorMessage = "The stored fields could not be read." });
            }
        }

        _cts = new CancellationTokenSource();
        IsBannerSuccess = false;
        BannerTitle = "Restoring items";
        BannerSubtitle = "Recreating the items in their lists.";
        OverallProgress = 0;
        RestoredCount = 0;
        FailedCount = FailedItems.Count;
        CurrentOperation = "Starting…";
        StartElapsedTimer();
        IsExecuting = true;

        // Created on the UI thread, so reports from the batch loop arrive there.
        IProgress<GraphBatchProgress> progress = new Progress<GraphBatchProgress>(p =>
        {
            OverallProgress = p.TotalItems > 0 ? 100.0 * p.ProcessedItems / p.TotalItems : 0;
            CurrentOperation = p.StatusMessage;
        });

        try
        {
            // Batches already sent finish on cancel, and unsent ones come back null, so the snapshot
            // is trimmed by exactly what was created.
            var results = await _importService.BatchCreateListItemsAsync(
                _accessTokenProvider,
                requests,
                BatchSize,
                progress.Report,
                _cts.Token,
                suppressGraphBatchHttpCancellation: true,
                leaveUnattemptedAsNull: true);

            var restored = new List<RestoreSelectableSnapshotItem>();
            for (var i = 0; i < rows.Count; i++)
            {
                var result = i < results.Count ? results[i] : null;
                if (result == null)
                {
                    continue;
                }

                if (result.Success)
                {
                    restored.Add(rows[i]);
                }
                else
                {
                    FailedItems.Add(new RestoreFailedItem
                    {
                        ListName = rows[i].ListName,
                        ErrorMessage = result.ErrorMessage ?? $"HTTP {result.StatusCode}",
                    });
                }
            }

            if (restored.Count > 0)
            {
                await RemoveRestoredFromSnapshotAsync(snapshot, restored);
            }

            var cancelled = _cts.IsCancellationRequested;
            RestoredCount = restored.Count;
            FailedCount = FailedItems.Count;
            OverallProgress = 100;
            CurrentOperation = "Done";
            BannerTitle = cancelled ? "Restore cancelled" : FailedItems.Count == 0 ? "Restore complete" : "Restore finished with errors";
            BannerSubtitle = $"{restored.Count:N0} item(s) restored, {FailedItems.Count:N0} failed.";
            IsBannerSuccess = !cancelled && FailedItems.Count == 0;
            IsCompleted = !cancelled;
            StatusMessage = Items.Count == 0
                ? "All items were restored; the snapshot was removed."
                : $"{Items.Count} item(s) remain in the snapshot.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restore from snapshot failed");
            ShowError("Restore failed", ex.Message);
        }
        finally
        {
            StopElapsedTimer();
            IsExecuting = false;
            IsCancelling = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Keeps only the items not restored in the snapshot file (deleting it when none remain) and updates the rows
    /// and the wizard data to match.
    /// </summary>
    private async Task RemoveRestoredFromSnapshotAsync(GarveRa.WPF.Models.Duplicates.DuplicateRollbackSnapshot snapshot, List<RestoreSelectableSnapshotItem> restored)
    {
        var restoredItems = restored.Select(r => r.Item).ToHashSet();
        var remaining = snapshot.Items.Where(i => !restoredItems.Contains(i)).ToList();

        try
        {
            var newPath = await DuplicateRollbackSnapshotHelper.TrimAndResaveSnapshotAsync(
                _rollbackCache,
                _restoreWizardData.SelectedSnapshotPath,
                remaining.Select(i => (i.SiteId, i.ListId, i.ItemId)).ToList(),
                CancellationToken.None);
            _restoreWizardData.SelectedSnapshotPath = newPath;
        }
        catch (Exception ex)
        {
            // The items exist again in SharePoint; only the snapshot file is stale.
            _logger.LogError(ex, "Could not update snapshot {Path} after restore", _restoreWizardData.SelectedSnapshotPath);
        }

        snapshot.Items = remaining;
        foreach (var row in restored)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
            Items.Remove(row);
        }

        if (remaining.Count == 0)
        {
            _restoreWizardData.SelectedSnapshot = null;
        }

        UpdateSelectedCount();
    }

    [RelayCommand]
    private void CancelRestore()
    {
        if (_cts == null || IsCancelling)
        {
            return;
        }

        IsCancelling = true;
        CurrentOperation = "Cancelling after the current batch…";
        _cts.Cancel();
    }

    [RelayCommand]
    private void StartOver() => RequestStartOver?.Invoke();

    private void ShowError(string title, string subtitle)
    {
        IsBannerSuccess = false;
        BannerTitle = title;
        BannerSubtitle = subtitle;
        CurrentOperation = string.Empty;
    }

    private void StartElapsedTimer()
    {
        _stopwatch.Restart();
        ElapsedTime = "00:00:00";
        _elapsedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick -= OnElapsedTick;
        _elapsedTimer.Tick += OnElapsedTick;
        _elapsedTimer.Start();
    }

    private void StopElapsedTimer()
    {
        _elapsedTimer?.Stop();
        _stopwatch.Stop();
        ElapsedTime = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
    }

    private void OnElapsedTick(object? sender, EventArgs e) => ElapsedTime = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
}
