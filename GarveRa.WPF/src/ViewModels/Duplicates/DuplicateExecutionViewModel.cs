/*
 * Runs the last step of the duplicates wizard against the shared DuplicateWizardData.
 * RefreshSummary counts what the reviewed groups would delete and applies the rows-per-run limit.
 * StartDeduplicationAsync loads any earlier snapshot so items already deleted are skipped, and it
 * saves a merged rollback snapshot of this run's items before deleting. It then hands the groups,
 * limit and exclusions to IDuplicateResolutionService and trims the snapshot to every known
 * deletion. The results and the last error are stored back in the wizard data. After a clean run,
 * SaveTemplatePanel may offer to save the configuration as a template, depending on the license
 * and on whether a template with the same signature exists.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Licensing.Contracts;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services.Duplicates;
using GarveRa.WPF.Services.Templates;

namespace GarveRa.WPF.ViewModels.Duplicates;

/// <summary>
/// Step 4 of the duplicates wizard: writes a rollback snapshot of the items the reviewed groups
/// plan to delete, deletes them through <see cref="IDuplicateResolutionService"/> within the
/// plan's rows-deleted limit, then trims the snapshot to what was actually deleted.
/// </summary>
public partial class DuplicateExecutionViewModel : ObservableObject
{
    private readonly ILogger<DuplicateExecutionViewModel> _logger;
    private readonly DuplicateWizardData _wizardData;
    private readonly IDuplicateResolutionService _resolutionService;
    private readonly IDuplicateRollbackCache _rollbackCache;
    private readonly ILicenseService _licenseService;
    private readonly IWizardTemplateService _wizardTemplateService;
    private readonly GarveRa.WPF.Services.IAuthenticationService _authenticationService;
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();
    private DispatcherTimer? _elapsedTimer;
    /// <summary>
    /// Exists only while a run is in flight; CancelDeduplication treats null as nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private string _listNames = string.Empty;

    [ObservableProperty]
    private int _groupCount;

    /// <summary>Items the reviewed groups plan to delete, before the plan limit.</summary>
    [ObservableProperty]
    private int _itemsToDeleteCount;

    /// <summary>Items this run will delete, after the plan limit.</summary>
    [ObservableProperty]
    private int _itemsThisRunCount;

    /// <summary>The user's "I understand" confirmation; mirrored into the wizard data.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDeduplicationCommand))]
    private bool _isDeletionConfirmed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDeduplicationCommand))]
    [NotifyPropertyChangedFor(nameof(ShowStopButton))]
    private bool _isExecuting;

    /// <summary>
    /// Set once the results are processed; nothing here clears it, so the same view model cannot
    /// run a second deduplication.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDeduplicationCommand))]
    private bool _isCompleted;

    /// <summary>
    /// Set by CancelDeduplication so repeated clicks do nothing and the Stop button hides while the
    /// token takes effect.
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

    /// <summary>Items that could not be deleted in the last run.</summary>
    public ObservableCollection<DuplicateFailedItem> FailedItems { get; } = new();

    /// <summary>Set by the wizard so the page can start the wizard over.</summary>
    public Action? RequestStartOver { get; set; }

    /// <summary>Set by the wizard so the page can return to the scan and review step.</summary>
    public Action? RequestBackToReview { get; set; }

    /// <summary>
    /// Created in the constructor with BuildAndSaveTemplateAsync as its save action and a license
    /// check as its gate.
    /// </summary>
    public SaveTemplatePanelViewModel SaveTemplatePanel { get; }

    public DuplicateExecutionViewModel(
        ILogger<DuplicateExecutionViewModel> logger,
        DuplicateWizardData wizardData,
        IDuplicateResolutionService resolutionService,
        IDuplicateRollbackCache rollbackCache,
        ILicenseService licenseService,
        ISubscriptionEntitlementSource subscriptionEntitlementSource,
        IWizardTemplateService wizardTemplateService,
        GarveRa.WPF.Services.IAuthenticationService authenticationService,
        ILogger<SaveTemplatePanelViewModel> saveTemplatePanelLogger)
    {
        _logger = logger;
        _wizardData = wizardData;
        _resolutionService = resolutionService;
        _rollbackCache = rollbackCache;
        _licenseService = licenseService;
        _wizardTemplateService = wizardTemplateService;
        _authenticationService = authenticationService;
        // The license check is passed as a lambda, so the panel reads the current entitlement each
        // time it asks instead of a value fixed at construction.
        SaveTemplatePanel = new SaveTemplatePanelViewModel(
            wizardTemplateService,
            saveTemplatePanelLogger,
            WizardTemplateKind.Deduplication,
            BuildAndSaveTemplateAsync,
            () => _licenseService.IsFeatureEnabled(AppFeature.UserTemplates));
        subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;
    }

    private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
    {
        // Raised off the UI thread; the panel and the notice are bound, so they update on the dispatcher.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Can only switch the offer off; it is switched on only by OfferSaveTemplateAsync
            // after a clean run.
            if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
            {
                SaveTemplatePanel.CanOffer = false;
            }

            SaveTemplatePanel.RaiseOfferUiAfterLicenseMayHaveChanged();
            // Refreshes only before a run; during or after one, the counts describe that run and
            // must not be replaced.
            if (!IsExecuting && !IsCompleted)
            {
                RefreshSummary();
            }
        });
    }

    /// <summary>Pull the lists, groups and planned deletions from the wizard data.</summary>
    public void RefreshSummary()
    {
        // Example: one list with display name "Tasks" and one with a blank display name and Name
        // "docs" gives "Tasks, docs".
        ListNames = string.Join(", ", _wizardData.SelectedLists.Select(l => string.IsNullOrWhiteSpace(l.DisplayName) ? l.Name : l.DisplayName));
        GroupCount = _wizardData.Groups.Count;
        // Passes an empty exclusion set, so this count ignores items an earlier run deleted;
        // StartDeduplicationAsync excludes them and sets ItemsThisRunCount again.
        ItemsToDeleteCount = PlanItemsToDelete(new HashSet<(string, string, string)>()).Count;
        var limit = _licenseService.GetLimit(LicenseLimit.MaxRowsDeletedPerRun);
        // Example: 150 planned with a limit of 100 gives 100 this run; a null limit keeps all 150.
        ItemsThisRunCount = limit.HasValue ? Math.Min(ItemsToDeleteCount, limit.Value) : ItemsToDeleteCount;
        (ShowRowsLimitNotice, RowsLimitNoticeText) = RowsDeletedLimitNoticeFormatter.Build(
            _licenseService, ItemsThisRunCount, ItemsToDeleteCount, RowsDeletedBannerPurpose.Deduplication);
        IsDeletionConfirmed = _wizardData.DeletionConfirmed;
        // Raised by hand because ItemsToDeleteCount, which CanStartDeduplication reads, has no
        // NotifyCanExecuteChangedFor attribute.
        StartDeduplicationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the confirmation in the wizard data so it survives leaving this step and coming back.
    /// </summary>
    partial void OnIsDeletionConfirmedChanged(bool value) => _wizardData.DeletionConfirmed = value;

    /// <summary>Items to delete in group order, leaving out those an earlier run already deleted.</summary>
    private List<DuplicateCandidateItem> PlanItemsToDelete(IReadOnlySet<(string, string, string)> alreadyDeleted) =>
        _wizardData.Groups
            .SelectMany(DuplicateDeletionPlanner.GetItemsToDelete)
            .Where(i => !alreadyDeleted.Contains((i.SiteId, i.ListId, i.ItemId)))
            .ToList();

    /// <summary>
    /// Reads the pre-limit count, so start is enabled whenever any reviewed group plans a deletion.
    /// </summary>
    private bool CanStartDeduplication() => !IsExecuting && !IsCompleted && IsDeletionConfirmed && ItemsToDeleteCount > 0;

    [RelayCommand(CanExecute = nameof(CanStartDeduplication))]
    private async Task StartDeduplicationAsync()
    {
        // A fresh source for each run; the finally block disposes it and sets the field back to
        // null.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsBannerSuccess = false;
        BannerTitle = "Removing duplicates";
        BannerSubtitle = "Saving a rollback snapshot, then deleting.";
        OverallProgress = 0;
        DeletedCount = 0;
        FailedCount = 0;
        FailedItems.Clear();
        // Clears any template offer from an earlier run before this run can produce a new one.
        SaveTemplatePanel.Reset();
        // Cleared so an error from an earlier attempt is not reported as this run's.
        _wizardData.LastApplyErrorMessage = string.Empty;
        CurrentOperation = "Saving rollback snapshot…";
        StartElapsedTimer();
        IsExecuting = true;

        // Progress is created on the UI thread, so its reports arrive there.
        var progress = new Progress<DuplicateResolutionProgress>(p =>
        {
            // Example: 30 processed with ItemsThisRunCount 120 gives 25; a zero count shows 0
            // instead of dividing by zero.
            OverallProgress = ItemsThisRunCount > 0 ? 100.0 * p.ItemsProcessedInBatch / ItemsThisRunCount : 0;
            DeletedCount = p.SuccessCount;
            FailedCount = p.FailureCount;
            // Falls back to the phase name when the service sends no status message.
            CurrentOperation = string.IsNullOrWhiteSpace(p.StatusMessage) ? p.Phase : p.StatusMessage;
        });

        try
        {
            // Items an earlier run of this wizard deleted stay in the snapshot and are not planned again.
            var previousPath = _wizardData.LastSnapshotPath;
            // Tuple keys compare their strings with default ordinal, case-sensitive equality, so
            // earlier snapshot ids must match the group ids exactly to be excluded.
            var alreadyDeleted = new HashSet<(string SiteId, string ListId, string ItemId)>();
            if (!string.IsNullOrWhiteSpace(previousPath)
                && await _rollbackCache.LoadAsync(previousPath, token) is { } previous)
            {
                alreadyDeleted.UnionWith(previous.Items.Select(i => (i.SiteId, i.ListId, i.ItemId)));
            }

            var planned = PlanItemsToDelete(alreadyDeleted);
            var limit = _licenseService.GetLimit(LicenseLimit.MaxRowsDeletedPerRun);
            // The service caps in the same group order, so the snapshot holds exactly what it may delete.
            var thisRun = limit.HasValue ? planned.Take(limit.Value).ToList() : planned;
            ItemsThisRunCount = thisRun.Count;

            // SiteId records only the first item's site, or is empty when nothing is planned; each
            // item keeps its own SiteId. Unlike the delete wizard, every field value is
            // serialized, not only user columns.
            var snapshot = new DuplicateRollbackSnapshot
            {
                SnapshotId = Guid.NewGuid().ToString("N"),
                UserUpn = await _authenticationService.GetUserEmailAsync() ?? string.Empty,
                SiteId = thisRun.FirstOrDefault()?.SiteId ?? string.Empty,
                CreatedAtUtc = DateTime.UtcNow,
                Items = thisRun.Select(i => new DuplicateSnapshotItem
                {
                    SiteId = i.SiteId,
                    ListId = i.ListId,
                    ListName = i.ListName,
                    ItemId = i.ItemId,
                    Created = i.CreatedDateTime,
                    Modified = i.ModifiedDateTime,
                    FieldsJson = JsonSerializer.Serialize(i.FieldValues),
                }).ToList(),
            };

            // Nothing is deleted unless the snapshot was written.
            _wizardData.LastSnapshotPath = await DuplicateRollbackSnapshotHelper.MergeAndSaveSnapshotAsync(
                _rollbackCache, previousPath, snapshot, token);

            // From here LastSnapshotPath names the merged snapshot, which covers this run's items
            // even if none end up deleted.
            CurrentOperation = "Deleting duplicates…";
            // The service receives the groups with the limit and the exclusion set, not the
            // thisRun list.
            var results = await _resolutionService.ResolveAsync(_wizardData.Groups, progress, token, limit, alreadyDeleted);
            // Stored in the wizard data, so the results outlive this view model.
            _wizardData.LastResolutionResults = results;

            // Keep in the snapshot only what is gone from SharePoint (this run and earlier ones).
            var deletedKeys = results.Where(r => r.Success).Select(r => (r.SiteId, r.ListId, r.ItemId)).ToList();
            // Taken before earlier keys are added, so it counts this run only. Example: 40
            // successes and 25 keys from before give DeletedCount 40 and a trim list of 65.
            DeletedCount = deletedKeys.Count;
            deletedKeys.AddRange(alreadyDeleted);
            _wizardData.LastSnapshotPath = await DuplicateRollbackSnapshotHelper.TrimAndResaveSnapshotAsync(
                _rollbackCache, _wizardData.LastSnapshotPath, deletedKeys, CancellationToken.None);

            foreach (var failure in results.Where(r => !r.Success))
            {
                // The list URL comes from a case-insensitive Id match against the selected lists,
                // and is empty when none matches.
                FailedItems.Add(new DuplicateFailedItem
                {
                    ItemId = failure.ItemId,
                    ListName = failure.ListName,
                    ListWebUrl = _wizardData.SelectedLists.FirstOrDefault(l => string.Equals(l.Id, failure.ListId, StringComparison.OrdinalIgnoreCase))?.WebUrl ?? string.Empty,
                    ErrorMessage = failure.ErrorMessage,
                });
            }

            // Replaces the running failure count from progress with the count of failed results.
            FailedCount = FailedItems.Count;
            OverallProgress = 100;
            CurrentOperation = "Done";
            IsCompleted = true;
            // Checked first, so a stopped run shows the stop message even if some items also
            // failed.
            if (token.IsCancellationRequested)
            {
                ShowError("Deduplication stopped", $"{DeletedCount:N0} item(s) deleted before stopping.");
            }
            else if (FailedCount > 0)
            {
                ShowError("Deduplication finished with errors", $"{DeletedCount:N0} deleted, {FailedCount:N0} failed.");
            }
            else
            {
                BannerTitle = "Duplicates removed";
                BannerSubtitle = $"{DeletedCount:N0} item(s) deleted in {_stopwatch.Elapsed.TotalSeconds:0.0}s. A rollback snapshot was saved.";
                IsBannerSuccess = true;
                // Only a clean run reaches the template offer; a stopped run or a run with
                // failures gets none.
                await OfferSaveTemplateAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped before any delete result came back; the snapshot is kept as written.
            _logger.LogInformation("Deduplication cancelled by user");
            // Because IsCompleted stays false here, the start command becomes available again once
            // the finally block clears IsExecuting.
            ShowError("Deduplication cancelled", "No results were returned.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deduplication failed");
            // Recorded in the wizard data as well as shown in the banner; the cancel path above
            // leaves it empty.
            _wizardData.LastApplyErrorMessage = ex.Message;
            ShowError("Deduplication failed", ex.Message);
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

    private void ShowError(string title, string subtitle)
    {
        IsBannerSuccess = false;
        BannerTitle = title;
        BannerSubtitle = subtitle;
    }

    [RelayCommand]
    private void CancelDeduplication()
    {
        if (_cts == null || IsCancelling)
        {
            return;
        }

        IsCancelling = true;
        CurrentOperation = "Cancelling…";
        // Only signals the token; StartDeduplicationAsync ends the run, and its finally block
        // clears IsCancelling.
        _cts.Cancel();
    }

    [RelayCommand]
    private void StartOver() => RequestStartOver?.Invoke();

    [RelayCommand]
    private void BackToReview() => RequestBackToReview?.Invoke();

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

    private void OnElapsedTick(object? sender, EventArgs e) => ElapsedTime = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");

    /// <summary>Draft deduplication template from the current wizard data, or null if it cannot be built.</summary>
    public DeduplicationTemplate? BuildTemplateDraft()
    {
        try
        {
            var now = DateTime.UtcNow;
            // Built with an empty name and a new Id and is not saved here; any exception during
            // the build is logged and gives null.
            return WizardTemplateSnapshots.BuildDeduplicationTemplate(_wizardData, string.Empty, Guid.NewGuid(), now, now);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not build deduplication template draft");
            return null;
        }
    }

    private async Task BuildAndSaveTemplateAsync(string name)
    {
        // A template of the same name is overwritten in place, keeping its Id and creation date.
        var existing = (await _wizardTemplateService.LoadDeduplicationTemplatesAsync().ConfigureAwait(false))
            .FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The name match is case-insensitive, so saving as "weekly" replaces a template named
        // "Weekly"; a template with a new name gets a new Id and the current time as its creation
        // date.
        var now = DateTime.UtcNow;
        var template = WizardTemplateSnapshots.BuildDeduplicationTemplate(_wizardData, name, existing?.Id ?? Guid.NewGuid(), now, existing?.CreatedDate ?? now);
        await _wizardTemplateService.SaveAsync(template).ConfigureAwait(false);
    }

    /// <summary>
    /// After a successful run, offer to save the configuration as a template, unless the plan has no
    /// user templates or an identical template already exists.
    /// </summary>
    private async Task OfferSaveTemplateAsync()
    {
        // With no user-template feature there is no lookup and no offer.
        if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
        {
            return;
        }

        try
        {
            // Matches on configuration signature, not on name, so a template saved under any name
            // with the same settings counts as already saved.
            var signature = WizardTemplateSnapshots.ComputeDeduplicationSignature(_wizardData);
            var match = (await _wizardTemplateService.LoadDeduplicationTemplatesAsync())
                .FirstOrDefault(t => WizardTemplateSnapshots.ComputeDeduplicationSignature(t) == signature);
            if (match != null)
            {
                // Shows the existing template's name instead of offering a duplicate save.
                SaveTemplatePanel.ShowAlreadySaved(match.Name);
                return;
            }
        }
        catch (Exception ex)
        {
            // A failed lookup is only logged, and control falls through to offering the panel.
            _logger.LogWarning(ex, "Could not check for matching deduplication templates; offering save panel anyway");
        }

        // Reached when no template matches or the lookup failed.
        SaveTemplatePanel.CanOffer = true;
    }
}
