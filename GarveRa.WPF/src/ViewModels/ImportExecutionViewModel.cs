/*
 * Drives the import step of a wizard. It exposes progress counters, the outcome, a filterable
 * pre-import validation grid and many computed properties that pick the screen, title, banner text
 * and action buttons from the execution state and the outcome. Pre-import work is reported on one
 * 0–100 scale made of weighted segments, and user-started runs can mirror it onto the dashboard
 * bars. Every UI update goes through the WPF dispatcher. Change hooks for the observable fields
 * re-raise PropertyChanged for each derived property that reads them, so bindings stay current
 * without the derived properties storing state.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GarveRa.WPF.Services.Templates;
using GarveRa.WPF.ViewModels.Templates;

namespace GarveRa.WPF.ViewModels
{
    public partial class ImportExecutionViewModel : ObservableObject
    {
        private readonly ILogger<ImportExecutionViewModel> _logger;
        private readonly IImportService _importService;
        /// <summary>
        /// Gates the save-template offer: without the UserTemplates feature,
        /// OfferSaveTemplateIfNoMatchAsync does nothing.
        /// </summary>
        private readonly GarveRa.Services.Services.Licensing.ILicenseService _licenseService;
        private readonly ISubscriptionEntitlementSource _subscriptionEntitlementSource;
        private readonly GarveRa.WPF.Services.IAuthenticationService _authenticationService;
        private readonly IAccessTokenProvider _accessTokenProvider;
        /// <summary>
        /// Current wizard settings; hashed by WizardTemplateSnapshots.ComputeImportSignature and
        /// compared with saved templates to decide whether to offer a save.
        /// </summary>
        private readonly WizardData _wizardData;
        private readonly IWizardTemplateService _wizardTemplateService;
        private readonly IImportFileAccessProbe _importFileAccessProbe;
        private readonly ILogger<SaveTemplatePanelViewModel> _saveTemplatePanelLogger;
        /// <summary>
        /// Together with IsCompleted this picks the screen: ready when neither is set, dashboard
        /// when either is set.
        /// </summary>
        [ObservableProperty] private bool _isExecuting;
        [ObservableProperty] private bool _isCompleted;

        /// <summary>
        /// During a mirrored pre-import run this holds 30% of the prep percentage, e.g. prep at 50
        /// gives 15.
        /// </summary>
        [ObservableProperty] private double _overallProgress;
        [ObservableProperty] private double _currentStepProgress;
        private int _importProgressFailedItemsCursor;
        private int _importProgressSuccessfulItemKeysCursor;
        private bool _isResuming;
        private int _plannedRunItemCount;
        /// <summary>Totals at the start of the current automatic continuation segment (for per-segment progress bars).</summary>
        private int _segmentBaselineSuccessful;
        private int _segmentBaselineFailed;
        private int _segmentBaselineInserts;
        private int _segmentBaselineUpdates;
        private int _segmentBaselineSkips;
        private int _segmentBaselineInFileDuplicateSkips;
        private int _lastProgressSegmentSuccessful;
        private int _lastProgressSegmentFailed;
        private int _lastProgressSegmentInserts;
        private int _lastProgressSegmentUpdates;
        private int _lastReportedTotalBatches;

        /// <summary>
        /// Changes to the totals fire hooks that re-raise TotalProcessed, ProcessedDisplay,
        /// BannerSubtitle or ShowOperationBreakdown, which read these values.
        /// </summary>
        [ObservableProperty] private int _totalSuccessfulItems;
        [ObservableProperty] private int _totalFailedItems;
        [ObservableProperty] private int _totalInserts;
        [ObservableProperty] private int _totalUpdates;
        [ObservableProperty] private int _totalSkips;
        [ObservableProperty] private int _totalInFileDuplicateSkips;
        [ObservableProperty] private int _totalItems;
        [ObservableProperty] private double _successRate;
        [ObservableProperty] private double _failureRate;
        [ObservableProperty] private int _currentBatch;
        [ObservableProperty] private int _totalBatches;
        [ObservableProperty] private bool _hasBusinessKeyAnalysis;
        [ObservableProperty] private bool _canFinish;

        /// <summary>
        /// Selects every banner and header string; OnOutcomeChanged re-raises all of them because
        /// none are stored.
        /// </summary>
        [ObservableProperty] private GarveRa.WPF.Models.ImportOutcome _outcome;
        [ObservableProperty] private bool _canCancelImport;
        [ObservableProperty] private bool _isCancellingImport;

        // Pre-import validation state
        [ObservableProperty] private bool _isPreImportValidationRunning;
        [ObservableProperty] private bool _showPreImportValidationSection;
        /// <summary>
        /// When both this and ShowPreImportValidationSection are true, PageTitle reads "Validation
        /// issues found", unless a file warning or running prep takes precedence.
        /// </summary>
        [ObservableProperty] private bool _preImportValidationBlocksStart;
        [ObservableProperty] private bool _showImportRowLimitNotice;
        /// <summary>
        /// Preview counts of planned creates, updates and skips, shown before the import starts.
        /// </summary>
        [ObservableProperty] private int _previewTotalInserts;
        [ObservableProperty] private int _previewTotalUpdates;
        [ObservableProperty] private int _previewTotalSkips;
        [ObservableProperty] private int _previewTotalInFileDuplicateSkips;

        /// <summary>Rows per pre-import validation grid page.</summary>
        public const int PreImportGridPageSize = 200;

        [ObservableProperty] private bool _showPreImportAnalysis;
        [ObservableProperty] private bool _isPreImportAnalysisRunning;
        [ObservableProperty] private double _preImportOverallProgress;

        /// <summary>Top-of-progress hint when Excel or SharePoint files are locked (File in use).</summary>
        [ObservableProperty] private bool _showImportFileAccessWarning;

        // Segment weights add up to exactly 100% when summed.
        private const double PreImportPrepReadWeightPercent = 12.0;
        /// <summary>
        /// With the read segment these weights sum to 100, e.g. after read and SharePoint complete
        /// the bar sits at 30.
        /// </summary>
        private const double PreImportPrepSharePointWeightPercent = 18.0;
        private const double PreImportPrepValidateWeightPercent = 15.0;
        private const double PreImportPrepLookupWeightPercent = 15.0;
        /// <summary>
        /// Used by ReportBusinessKeyAnalysisProgress, which fills up to 30 points above the
        /// completed prep total.
        /// </summary>
        private const double PreImportAnalysisWeightPercent = 30.0;
        private const double PreImportFinalizeWeightPercent = 10.0;

        /// <summary>
        /// Running sum of completed segment weights, capped at 100; partial segment progress is
        /// drawn on top of it but never added to it, and ClearPreImportProgressUi sets it back to
        /// 0.
        /// </summary>
        private double _preImportPrepPercentComplete;
        /// <summary>True only while running a user-started Validate or Preview via Import Data (not the automatic run on wizard entry).</summary>
        private bool _mirrorPrepProgressToDashboard;

        /// <summary>
        /// Each cached result below is paired with a signature string field of the same name.
        /// </summary>
        private Dictionary<string, ListColumnsAndItemsResult>? _cachedExcelData;
        private string? _cachedImportDataSignature;
        private BusinessKeyAnalysisResult? _cachedBusinessKeyAnalysis;
        private string? _cachedBusinessKeyAnalysisSignature;
        private List<ItemInfo>? _cachedSharePointListItems;
        private List<ColumnInfo>? _cachedSharePointListColumns;
        private string? _cachedSharePointDataSignature;
        private ColumnValidationResult? _cachedRequiredColumnsValidation;
        private string? _cachedRequiredColumnsSignature;
        private Dictionary<string, ListColumnsAndItemsResult>? _cachedLookupResolvedExcel;
        private string? _cachedLookupResolvedSignature;
        private System.Windows.Threading.DispatcherTimer? _elapsedTimer;
        private CancellationTokenSource? _cancellationTokenSource;

        public ICommand RestartWizardCommand { get; set; }

        public SaveTemplatePanelViewModel SaveTemplatePanel { get; }

        /// <summary>True when the validation grid should show rows (not necessarily that preview finished — see <see cref="HasAnyPreImportValidationRecords"/>).</summary>
        public bool HasPreImportGridRows => PreImportValidationRecords.Count > 0;

        /// <summary>
        /// Reads the unfiltered list, so it stays true even when the current filter hides every
        /// row.
        /// </summary>
        public bool HasAnyPreImportValidationRecords => _allPreImportValidationRecords.Count > 0;
        public bool IsAnyPreImportRunning => IsPreImportValidationRunning || IsPreImportAnalysisRunning;
        public bool ShowReadyScreen => !IsExecuting && !IsCompleted;
        public bool ShowDashboard => IsExecuting || IsCompleted;
        /// <summary>
        /// The file-in-use warning hides the preparing area even while prep is still running.
        /// </summary>
        public bool ShowPreparingImportArea =>
            IsAnyPreImportRunning && !ShowImportFileAccessWarning;

        public string PageTitle
        {
            // Checks run in priority order and the first match wins, e.g. running validation with
            // locked files shows "Import files in use".
            get
            {
                if (ShowImportFileAccessWarning) return "Import files in use";
                if (IsAnyPreImportRunning) return "Preparing import";
                if (ShowPreImportValidationSection && PreImportValidationBlocksStart) return "Validation issues found";
                if (ShowPreImportValidationSection || ShowPreImportAnalysis) return "Review validation";
                return "Ready to Import";
            }
        }

        /// <summary>
        /// The banner appears only after completion; while running, the header and BannerKind
        /// report progress instead.
        /// </summary>
        public bool ShowBanner => IsCompleted;
        /// <summary>Success banner: the import finished with a success outcome.</summary>
        public bool IsBannerSuccess =>
            Outcome == ImportOutcome.Success;

        /// <summary>
        /// Covers both failure outcomes; IsBannerIssues separates the partial case that still had
        /// successful rows.
        /// </summary>
        public bool IsBannerError =>
            Outcome == ImportOutcome.Failed || Outcome == ImportOutcome.PartiallyFailed;

        public bool IsBannerWarning =>
            Outcome == ImportOutcome.Cancelled;

        public bool ImportFailed => Outcome == ImportOutcome.Failed;

        public bool HasFailedItems => FailedItems.Count > 0;
        public int TotalProcessed => TotalSuccessfulItems + TotalFailedItems;
        /// <summary>
        /// For example 1,234 successes, 6 failures and 2,000 total items show "1,240 / 2,000" with
        /// N0 grouping.
        /// </summary>
        public string ProcessedDisplay => $"{TotalProcessed:N0} / {TotalItems:N0}";

        /// <summary>
        /// Any outcome not listed, such as the enum's default, falls through to the in-progress
        /// label.
        /// </summary>
        public string DashboardHeaderLabel => Outcome switch
        {
            ImportOutcome.Success => "IMPORT DASHBOARD — SUCCESS STATE",
            ImportOutcome.PartiallyFailed => "IMPORT DASHBOARD — PARTIAL FAILURE STATE",
            ImportOutcome.Failed => "IMPORT DASHBOARD — FAILURE STATE",
            ImportOutcome.Cancelled => "IMPORT DASHBOARD — CANCELLED STATE",
            _ => "IMPORT DASHBOARD — IN PROGRESS",
        };

        /// <summary>
        /// IsExecuting is checked first, so a stale outcome from a previous run is not shown while
        /// a new import runs.
        /// </summary>
        public string FriendlyHeaderTitle => IsExecuting
            ? "Import in progress"
            : Outcome switch
            {
                ImportOutcome.Success => "Import completed",
                ImportOutcome.PartiallyFailed => "Import completed with issues",
                ImportOutcome.Failed => "Import failed",
                ImportOutcome.Cancelled => "Import stopped",
                _ => "Import",
            };

        /// <summary>
        /// A partial failure with zero successful rows is shown as "Failed", and a cancelled run
        /// uses the same kind.
        /// </summary>
        public string BannerKind => IsExecuting ? "Running" : Outcome switch
        {
            ImportOutcome.Success => "Success",
            ImportOutcome.PartiallyFailed => TotalSuccessfulItems > 0 ? "Issues" : "Failed",
            ImportOutcome.Failed => "Failed",
            ImportOutcome.Cancelled => "Failed",
            _ => string.Empty,
        };

        /// <summary>
        /// True exactly when BannerKind is "Issues": a partial failure with at least one successful
        /// row.
        /// </summary>
        public bool IsBannerIssues =>
            Outcome == ImportOutcome.PartiallyFailed && TotalSuccessfulItems > 0;

        /// <summary>
        /// Rebuilt from every failed item's error message on each read; HasMostCommonFailureSummary
        /// reads it a second time.
        /// </summary>
        public string MostCommonFailureSummary =>
            Dashboard.ProcessFailureSummarizer.BuildMostCommonIssueSummary(
                FailedItems.Select(f => f.ErrorMessage), "rows");

        public bool HasMostCommonFailureSummary =>
            HasFailedItems && !string.IsNullOrEmpty(MostCommonFailureSummary);

        public bool ShowEmptyFailedSection => IsCompleted && !HasFailedItems;
        public bool ShowStopButton => CanCancelImport;
        public bool ShowSuccessActions => IsCompleted && IsBannerSuccess;

        public bool ShowFailureActions =>
            IsCompleted && (Outcome == ImportOutcome.Failed || Outcome == ImportOutcome.PartiallyFailed);

        public bool ShowStoppedActions => IsCompleted && Outcome == ImportOutcome.Cancelled;

        /// <summary>
        /// True when any operation count is non-zero; each of the four counts has a change hook
        /// that re-raises this.
        /// </summary>
        public bool ShowOperationBreakdown =>
            TotalInserts > 0 || TotalUpdates > 0 || TotalSkips > 0 || TotalInFileDuplicateSkips > 0;

        public string BannerTitle => Outcome switch
        {
            ImportOutcome.Success => "Import completed",
            ImportOutcome.PartiallyFailed => "Import completed with issues",
            ImportOutcome.Failed => "Import failed",
            ImportOutcome.Cancelled => "Import stopped",
            _ => "Import in progress",
        };

        public string BannerSubtitle
        {
            get
            {
                // For example 90 successes, 10 failures and one warning give "90 of 100 rows
                // processed successfully. 10 failed, 1 warning."; with no warnings the clause is
                // dropped.
                var totalProcessed = TotalSuccessfulItems + TotalFailedItems;
                return Outcome switch
                {
                    ImportOutcome.Failed or ImportOutcome.Cancelled => StatusMessage,
                    ImportOutcome.PartiallyFailed =>
                        $"{TotalSuccessfulItems:N0} of {totalProcessed:N0} rows processed successfully. {TotalFailedItems:N0} failed{(RecentWarnings.Count > 0 ? $", {RecentWarnings.Count} warning{(RecentWarnings.Count == 1 ? string.Empty : "s")}" : string.Empty)}.",
                    ImportOutcome.Success =>
                        $"{TotalSuccessfulItems:N0} row(s) processed in {ElapsedTime}.",
                    _ =>
                        "Processing your file now. You can stop the import if needed.",
                };
            }
        }
        /// <summary>
        /// Offers to save the wizard settings as a template only when no saved template has the
        /// same import signature.
        /// </summary>
        private async Task OfferSaveTemplateIfNoMatchAsync()
        {
            if (!_licenseService.IsFeatureEnabled(GarveRa.Licensing.Contracts.AppFeature.UserTemplates))
                return;

            try
            {
                var currentSignature = WizardTemplateSnapshots.ComputeImportSignature(_wizardData);
                // ConfigureAwait(false) lets the rest run off the UI thread, so CanOffer has to be
                // set through the dispatcher.
                var templates = await _wizardTemplateService.LoadImportTemplatesAsync().ConfigureAwait(false);
                // Any single saved template with an equal signature suppresses the offer.
                if (templates.Any(t => WizardTemplateSnapshots.ComputeImportSignature(t) == currentSignature))
                    return;

                await Application.Current.Dispatcher.InvokeAsync(() => SaveTemplatePanel.CanOffer = true);
            }
            catch (Exception ex)
            {
                // On any failure after the feature check the panel is still offered, so a broken
                // template store does not hide the save option.
                _logger.LogWarning(ex, "Could not check for matching import templates; offering save panel anyway");
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The feature flag is checked again on the UI thread before the panel is
                    // shown.
                    if (_licenseService.IsFeatureEnabled(GarveRa.Licensing.Contracts.AppFeature.UserTemplates))
                        SaveTemplatePanel.CanOffer = true;
                });
            }
        }

        private void RebuildPreImportValidationFilteredRows()
        {
            // Always reset the grid to the start when the filter changes, including typing extra
            // characters after a filtered set is already on screen.
            PreImportValidationRecords.ReplaceAll(EnumerateFilteredPreImportRecordsInDisplayOrder());
        }

        /// <summary>Filtered validation rows in display order (same ordering as the grid; used for paging/snapshots).</summary>
        private IEnumerable<PreImportValidationRecordRow> EnumerateFilteredPreImportRecordsInDisplayOrder()
        {
            // A null or whitespace-only filter becomes empty, which means no filtering at all.
            var filter = PreImportValidationFilterText?.Trim() ?? string.Empty;
            IEnumerable<PreImportValidationRecordRow> filtered = _allPreImportValidationRecords;
            if (!string.IsNullOrEmpty(filter))
            {
                // Case-insensitive substring match on any of five columns; the row number is
                // matched as text, so "12" matches rows 12, 112 and 1203. Where keeps the source
                // order and runs lazily when the result is enumerated.
                filtered = filtered.Where(row =>
                    (!string.IsNullOrEmpty(row.SheetName) && row.SheetName.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                    (row.RowNumber.HasValue && row.RowNumber.Value.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(row.Status) && row.Status.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(row.SimulatedAction) && row.SimulatedAction.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(row.Issues) && row.Issues.Contains(filter, StringComparison.OrdinalIgnoreCase)));
            }

            return filtered;
        }

        private static List<PreImportValidationRecordRow> OrderPreImportRowsForDisplay(IEnumerable<PreImportValidationRecordRow> rows)
        {
            // Issue text sorts descending, so rows with no issues, whose text is empty, come last;
            // then rows sort by sheet name and then by row number, with a missing number placed
            // after all numbered rows.
            return rows
                .OrderByDescending(r => r.Issues ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.SheetName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.RowNumber ?? int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Builds grid rows from the validation report and counts the simulated creates, updates
        /// and skips; other actions add to no count.
        /// </summary>
        private (List<PreImportValidationRecordRow> Rows, int Inserts, int Updates, int Skips) BuildPreImportValidationRows(ImportValidationReport report)
        {
            int insertCount = 0;
            int updateCount = 0;
            int skipCount = 0;
            var rows = new List<PreImportValidationRecordRow>(report.Records.Count);

            foreach (var record in report.Records)
            {
                if (record.SimulatedAction == ImportSimulationAction.Create)
                    insertCount++;
                else if (record.SimulatedAction == ImportSimulationAction.Update)
                    updateCount++;
                else if (record.SimulatedAction == ImportSimulationAction.SkipDuplicatePolicy ||
                         record.SimulatedAction == ImportSimulationAction.SkipMissingBusinessKey ||
                         record.SimulatedAction == ImportSimulationAction.SkipInFileDuplicate)
                    skipCount++;

                rows.Add(new PreImportValidationRecordRow
                {
                    SheetName = FormatSheetNameForDisplay(record.SheetName),
                    RowNumber = record.ExcelRowNumber,
                    Status = record.OverallSeverity.ToString(),
                    SimulatedAction = record.SimulatedAction.ToString(),
                    Issues = string.Join(" | ", record.Issues.Select(issue =>
                    {
                        // The suggestion suffix is added only when a non-blank correction exists,
                        // e.g. "[Error] Title: Required Suggestion: Enter a value"; several issues
                        // are joined with " | ".
                        var suggestion = string.IsNullOrWhiteSpace(issue.SuggestedCorrection) ? string.Empty : $" Suggestion: {issue.SuggestedCorrection}";
                        return $"[{issue.Severity}] {issue.FieldName}: {issue.Message}{suggestion}";
                    })),
                });
            }

            return (OrderPreImportRowsForDisplay(rows), insertCount, updateCount, skipCount);
        }

        private void ReportPreImportProgress(string message)
        {
            // Invoke is synchronous, so the calling background work waits until the message is on
            // screen.
            Application.Current!.Dispatcher.Invoke(() =>
            {
                PreImportProgressMessage = message;
                // Only user-started runs also write the message to CurrentOperation, so the
                // automatic run on wizard entry leaves the dashboard untouched.
                if (_mirrorPrepProgressToDashboard)
                    CurrentOperation = message;
            });
        }

        /// <summary>Single overall 0–100 scale for the whole pre-import phase (mirrored to the dashboard as 30% of the overall bar).</summary>
        private void SetPreImportOverallProgress(double percentComplete)
        {
            // Clamped before dispatch, so values outside 0–100 cannot reach the bindings.
            var clamped = Math.Clamp(percentComplete, 0, 100);
            Application.Current!.Dispatcher.Invoke(() =>
            {
                PreImportOverallProgress = clamped;
                if (_mirrorPrepProgressToDashboard)
                {
                    // Prep fills only the first 30% of the overall bar, e.g. 80 prep gives 24
                    // overall, while the step bar shows the full 80.
                    OverallProgress = clamped * 0.30;
                    CurrentStepProgress = clamped;
                }
            });
        }

        /// <summary>Completes the current wizard prep segment and moves the cumulative bar to the next milestone.</summary>
        private void AddPreImportPrepSegmentComplete(double segmentWeightPercent)
        {
            // Capped at 100, so repeated completions cannot push the bar past full; e.g. 12 then
            // 18 gives 30.
            _preImportPrepPercentComplete = Math.Min(100, _preImportPrepPercentComplete + segmentWeightPercent);
            SetPreImportOverallProgress(_preImportPrepPercentComplete);
        }

        /// <summary>Partial progress within the current segment.</summary>
        private void ReportPreImportPrepSegmentProgress(double segmentWeightPercent, double fraction)
        {
            // Does not change the cumulative field; e.g. cumulative 30, weight 15 and fraction 0.4
            // show 36.
            var f = Math.Clamp(fraction, 0, 1);
            var percent = Math.Min(100, _preImportPrepPercentComplete + segmentWeightPercent * f);
            SetPreImportOverallProgress(percent);
        }

        /// <summary>Asymptotic progress toward 95% based on downloaded entry count (no Content-Length required).</summary>
        private static double AsymptoticDownloadFraction(int downloaded, int scale = 5000)
        {
            // Zero or negative counts report no progress.
            if (downloaded <= 0)
                return 0;
            // A scale of zero or less becomes 1, so the divisor is never zero.
            var s = Math.Max(1, scale);
            // With the default scale, 5,000 entries give 0.475 and 45,000 give 0.855; the fraction
            // approaches 0.95 but never reaches it.
            return 0.95 * downloaded / (downloaded + (double)s);
        }

        private void ClearPreImportProgressUi()
        {
            // Set outside the dispatcher call and before it, so the next prep run starts from
            // zero; the dashboard bars and CurrentOperation are left as they were.
            _preImportPrepPercentComplete = 0;
            Application.Current!.Dispatcher.Invoke(() =>
            {
                PreImportProgressMessage = string.Empty;
                PreImportOverallProgress = 0;
            });
        }

        private void ReportBusinessKeyAnalysisProgress(int processedItems, int totalItemsForProgress)
        {
            var processedText = processedItems.ToString("N0");
            var totalText = totalItemsForProgress.ToString("N0");
            ReportPreImportProgress($"Comparing your rows with the SharePoint list ({processedText} of {totalText})...");

            // A denominator of at least 1 keeps the division defined, and a zero total gives a
            // fraction of 0.
            var denominator = Math.Max(1, totalItemsForProgress);
            var segmentFraction = totalItemsForProgress > 0 ? (double)processedItems / denominator : 0;
            // For example cumulative 60 and 250 of 1,000 rows give 60 + 30 × 0.25 = 67.5.
            var cumulative = _preImportPrepPercentComplete + PreImportAnalysisWeightPercent * segmentFraction;
            // Stops the bar at the end of the analysis segment if the processed count exceeds the
            // total.
            cumulative = Math.Min(_preImportPrepPercentComplete + PreImportAnalysisWeightPercent, cumulative);
            SetPreImportOverallProgress(cumulative);
        }

        /// <summary>
        /// Refreshes the display properties that depend on the executing state.
        /// </summary>
        partial void OnIsExecutingChanged(bool value)
        {
            // Both screens depend on IsExecuting, and BannerKind and FriendlyHeaderTitle check it
            // before the outcome.
            OnPropertyChanged(nameof(ShowReadyScreen));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(DashboardHeaderLabel));
            OnPropertyChanged(nameof(FriendlyHeaderTitle));
            OnPropertyChanged(nameof(BannerKind));
            OnPropertyChanged(nameof(BannerTitle));
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the display properties that depend on the completed state and offers to save a template
        /// after a successful run.
        /// </summary>
        partial void OnIsCompletedChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowReadyScreen));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(ShowBanner));
            OnPropertyChanged(nameof(FriendlyHeaderTitle));
            OnPropertyChanged(nameof(BannerKind));
            OnPropertyChanged(nameof(ShowEmptyFailedSection));
            OnPropertyChanged(nameof(ShowSuccessActions));
            OnPropertyChanged(nameof(ShowFailureActions));
            OnPropertyChanged(nameof(ShowStoppedActions));
            // Offered only when completion arrives with a success outcome; the call is not
            // awaited, so the property change does not wait for the template lookup.
            if (value && IsBannerSuccess)
            {
                OfferSaveTemplateIfNoMatchAsync();
            }
        }

        /// <summary>
        /// Refreshes the banner subtitle when the status message changes.
        /// </summary>
        partial void OnStatusMessageChanged(string value)
        {
            // Failed and cancelled subtitles show StatusMessage word for word.
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the processed totals when the successful item count changes.
        /// </summary>
        partial void OnTotalSuccessfulItemsChanged(int value)
        {
            // TotalProcessed, ProcessedDisplay and BannerSubtitle all add this count to the failed
            // count.
            OnPropertyChanged(nameof(TotalProcessed));
            OnPropertyChanged(nameof(ProcessedDisplay));
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the processed totals when the failed item count changes.
        /// </summary>
        partial void OnTotalFailedItemsChanged(int value)
        {
            OnPropertyChanged(nameof(TotalProcessed));
            OnPropertyChanged(nameof(ProcessedDisplay));
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the operation breakdown visibility when the insert count changes.
        /// </summary>
        partial void OnTotalInsertsChanged(int value)
        {
            // Each count change re-raises ShowOperationBreakdown, because any single non-zero
            // count turns it on.
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }

        /// <summary>
        /// Refreshes the operation breakdown visibility when the update count changes.
        /// </summary>
        partial void OnTotalUpdatesChanged(int value)
        {
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }

        #region Progress notifications

        partial void OnTotalSkipsChanged(int value)
        {
            // Skips alone are enough to show the breakdown, even with no inserts or updates.
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }

        partial void OnTotalInFileDuplicateSkipsChanged(int value)
        {
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }

        partial void OnTotalItemsChanged(int value)
        {
            // TotalItems is the right-hand figure of ProcessedDisplay.
            OnPropertyChanged(nameof(ProcessedDisplay));
        }

        partial void OnOutcomeChanged(ImportOutcome value)
        {
            // Re-raises every property that switches on Outcome, including the action-button
            // flags, which also read IsCompleted.
            OnPropertyChanged(nameof(IsBannerSuccess));
            OnPropertyChanged(nameof(IsBannerError));
            OnPropertyChanged(nameof(IsBannerWarning));
            OnPropertyChanged(nameof(ImportFailed));
            OnPropertyChanged(nameof(DashboardHeaderLabel));
            OnPropertyChanged(nameof(FriendlyHeaderTitle));
            OnPropertyChanged(nameof(BannerKind));
            OnPropertyChanged(nameof(IsBannerIssues));
            OnPropertyChanged(nameof(BannerTitle));
            OnPropertyChanged(nameof(BannerSubtitle));
            OnPropertyChanged(nameof(ShowSuccessActions));
            OnPropertyChanged(nameof(ShowFailureActions));
            OnPropertyChanged(nameof(ShowStoppedActions));
        }

        partial void OnCanCancelImportChanged(bool value)
        {
            // The stop button mirrors CanCancelImport directly.
            OnPropertyChanged(nameof(ShowStopButton));
        }

        partial void OnElapsedTimeChanged(string value)
        {
            // Elapsed time appears in the success subtitle, so each timer update refreshes it.
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        #endregion
    }
}
