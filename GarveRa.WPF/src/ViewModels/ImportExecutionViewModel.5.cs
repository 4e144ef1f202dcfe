/*
 * Part of the import execution view model, covering four jobs. It re-raises change notifications
 * for computed display properties when the observable fields they read change. Small helpers set
 * the pre-import validation and analysis panels' summary text, visibility, running flags and
 * CanStartImport. Commands start, resume, reload and stop an import, with a permission gate before
 * any run begins. BeginImportRun keeps or zeroes counters and baselines depending on _isResuming;
 * HandleProgressUpdate then folds each progress report into totals, rates and overall progress on
 * the UI thread, and HandleCancellation and FinishExecution close the run.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for Step 3: Import Execution
    /// </summary>
    public partial class ImportExecutionViewModel : ObservableObject
    {
        /// <summary>
        /// Adapts a delegate to IProgress&lt;T&gt;. Unlike Progress&lt;T&gt;, it captures no
        /// synchronization context and calls the delegate on whatever thread reports, so a callback
        /// that touches bound properties must marshal itself, as HandleProgressUpdate does with the
        /// dispatcher.
        /// </summary>
        private sealed class DelegateProgress<T> : IProgress<T>
        {
            private readonly Action<T> _onReport;

            public DelegateProgress(Action<T> onReport)
            {
                _onReport = onReport;
            }

            public void Report(T value)
            {
                _onReport(value);
            }
        }

        #region Progress notifications

        /// <summary>
        /// The toolkit's generated setters notify only the property that changed. These hooks also
        /// raise PropertyChanged for computed getters that read these values, so a new computed
        /// property needs a line in the matching hook or the view stays stale.
        /// </summary>
        partial void OnTotalSkipsChanged(int value)
        {
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }

        partial void OnTotalInFileDuplicateSkipsChanged(int value)
        {
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }

        partial void OnTotalItemsChanged(int value)
        {
            OnPropertyChanged(nameof(ProcessedDisplay));
        }

        /// <summary>
        /// Outcome feeds every banner, header and action-visibility property, so all of them are
        /// re-raised together on each change.
        /// </summary>
        partial void OnOutcomeChanged(ImportOutcome value)
        {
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
            OnPropertyChanged(nameof(ShowStopButton));
        }

        /// <summary>
        /// BannerSubtitle is re-raised on every elapsed-time tick, so banner text built from it
        /// refreshes while the run is in progress.
        /// </summary>
        partial void OnElapsedTimeChanged(string value)
        {
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        #endregion

        #region Pre-import validation (background, cancellable, auto-refresh)

        partial void OnIsPreImportValidationRunningChanged(bool value)
        {
            // IsAnyPreImportRunning and ShowPreparingImportArea are raised from both the
            // validation and analysis running hooks, so either flag flipping refreshes the shared
            // preparing area.
            OnPropertyChanged(nameof(IsAnyPreImportRunning));
            OnPropertyChanged(nameof(ShowPreparingImportArea));
            OnPropertyChanged(nameof(PageTitle));
        }

        partial void OnShowPreImportValidationSectionChanged(bool value)
        {
            OnPropertyChanged(nameof(PageTitle));
        }

        partial void OnPreImportValidationBlocksStartChanged(bool value)
        {
            OnPropertyChanged(nameof(PageTitle));
        }

        partial void OnPreImportValidationFilterTextChanged(string value)
        {
            // Every keystroke in the filter rebuilds the visible validation rows straight away; no
            // debounce is applied.
            RebuildPreImportValidationFilteredRows();
        }

        partial void OnShowPreImportAnalysisChanged(bool value)
        {
            OnPropertyChanged(nameof(PageTitle));
        }

        partial void OnIsPreImportAnalysisRunningChanged(bool value)
        {
            OnPropertyChanged(nameof(IsAnyPreImportRunning));
            OnPropertyChanged(nameof(ShowPreparingImportArea));
            OnPropertyChanged(nameof(PageTitle));
        }

        partial void OnShowImportFileAccessWarningChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowPreparingImportArea));
            OnPropertyChanged(nameof(PageTitle));
        }

        /// <summary>
        /// Marks import files busy (e.g. open in Excel) until the user closes them and clicks <see cref="ReloadImportFilesCommand"/>.
        /// </summary>
        private void EnterBlockedBecauseSourceFileOpen()
        {
            // Stops both running flags and disables start but leaves the validation record
            // collections as they are; only the summary text explains the block.
            PreImportValidationSummary =
                "One or more import files are in use. Close them, then click Reload files.";
            ShowPreImportValidationSection = false;
            ShowPreImportAnalysis = false;
            IsPreImportValidationRunning = false;
            IsPreImportAnalysisRunning = false;
            CanStartImport = false;
        }

        /// <summary>
        /// Empties both record collections, zeroes the four preview totals and hides both sections.
        /// Of the panel helpers here, it is the one that sets CanStartImport to true.
        /// HasAnyPreImportValidationRecords is raised by hand because clearing the collections does
        /// not notify that computed property.
        /// </summary>
        private void ResetPreImportValidationPanel()
        {
            _allPreImportValidationRecords.Clear();
            PreImportValidationRecords.Clear();
            OnPropertyChanged(nameof(HasAnyPreImportValidationRecords));
            PreImportValidationSummary = string.Empty;
            PreImportValidationBlocksStart = false;
            ShowPreImportValidationSection = false;
            ShowPreImportAnalysis = false;
            IsPreImportValidationRunning = false;
            PreviewTotalInserts = 0;
            PreviewTotalUpdates = 0;
            PreviewTotalSkips = 0;
            PreviewTotalInFileDuplicateSkips = 0;
            CanStartImport = true;
        }

        private void ResetPreImportAnalysisPanel()
        {
            ShowPreImportAnalysis = false;
        }

        /// <summary>
        /// Has the same effect as ResetPreImportAnalysisPanel; it only hides the analysis section
        /// and leaves totals and CanStartImport untouched.
        /// </summary>
        private void PreImportAnalysisClearForValidationQueued()
        {
            ShowPreImportAnalysis = false;
        }

        private void PreImportAnalysisBeginWork()
        {
            // Start stays disabled while analysis runs. PreImportAnalysisEndWork clears only the
            // running flag and does not restore CanStartImport.
            IsPreImportAnalysisRunning = true;
            CanStartImport = false;
        }

        /// <summary>
        /// Files or selection changed: clear analysis UI so no stale totals remain (required for safe import).
        /// </summary>
        private void PreImportAnalysisClearStaleResults()
        {
            // Unlike ResetPreImportAnalysisPanel, this also disables start, so old totals cannot
            // be imported against a changed selection.
            PreImportAnalysisStatus = string.Empty;
            ShowPreImportAnalysis = false;
            CanStartImport = false;
        }

        private void PreImportAnalysisEndWork()
        {
            IsPreImportAnalysisRunning = false;
        }

        private void PreImportValidationResetQueuedState()
        {
            // Covers the case where inputs are incomplete: start is disabled and both sections are
            // hidden until the selection is complete.
            PreImportValidationSummary =
                "Complete list, file, mapping, and options before validation.";
            CanStartImport = false;
            ShowPreImportValidationSection = false;
            ShowPreImportAnalysis = false;
        }

        private void PreImportValidationAddBlockedDuplicateColumns()
        {
            // Sets the block flag and shows the validation section, so the user sees why start is
            // unavailable; the summary asks for a business key column.
            PreImportValidationSummary = "Add at least one business key column in Import Options.";
            PreImportValidationBlocksStart = true;
            ShowPreImportValidationSection = true;
            ShowPreImportAnalysis = false;
            CanStartImport = false;
        }

        private void PreImportValidationBeginWork()
        {
            // Sets both running flags. PreImportValidationEndWork clears both, so each begin must
            // be paired with an end or the preparing area stays visible.
            IsPreImportValidationRunning = true;
            // Pre-analysis runs in the same badge; keep the area visible until it completes.
            IsPreImportAnalysisRunning = true;
            CanStartImport = false;
            _allPreImportValidationRecords.Clear();
            PreImportValidationRecords.Clear();
            OnPropertyChanged(nameof(HasAnyPreImportValidationRecords));
            PreImportValidationSummary = "Running in-memory validation (no SharePoint writes)...";
        }

        private void PreImportValidationBlockedByRequiredSharePointColumns()
        {
            PreImportValidationSummary = "Required SharePoint columns are missing from the import file.";
            PreImportValidationBlocksStart = true;
            ShowPreImportValidationSection = true;
            // Zeroes preview totals and the business-key analysis along with the records, so no
            // counts from an earlier successful validation remain on screen.
            PreviewTotalInserts = 0;
            PreviewTotalUpdates = 0;
            PreviewTotalSkips = 0;
            PreviewTotalInFileDuplicateSkips = 0;
            HasBusinessKeyAnalysis = false;
            BusinessKeyAnalysisSummary = string.Empty;
            CanStartImport = false;

            _allPreImportValidationRecords.Clear();
            PreImportValidationRecords.Clear();
            OnPropertyChanged(nameof(HasAnyPreImportValidationRecords));
        }

        private void PreImportValidationBlockedClearOnlyRecords()
        {
            // Blocks start and hides both sections while clearing the summary and business-key
            // analysis; the record collections and preview totals are not touched.
            PreImportValidationSummary = string.Empty;
            PreImportValidationBlocksStart = true;
            CanStartImport = false;
            ShowPreImportValidationSection = false;
            ShowPreImportAnalysis = false;
            HasBusinessKeyAnalysis = false;
            BusinessKeyAnalysisSummary = string.Empty;
        }

        private void PreImportValidationEndWork()
        {
            IsPreImportValidationRunning = false;
            IsPreImportAnalysisRunning = false;
            // HasPreImportGridRows is raised here because it is computed and the record
            // collections may have changed during the run.
            OnPropertyChanged(nameof(HasPreImportGridRows));
        }

        #endregion

        #region Commands

        [RelayCommand]
        private async Task StartImportAsync()
        {
            // Pre-check permissions before starting
            if (!HasImportExecutionPermission)
            {
                var message = $"You don't have permission to write to the SharePoint list '{TargetListTitleForDisplay}'.\n\n" +
                              "Import execution requires Edit permission (AddListItems, EditListItems, or DeleteListItems permission). View permission is not sufficient for importing data.\n\n" +
                              "Please request Edit access to this list from your SharePoint administrator.";

                _messageService.ShowWarning(message);
                _logger.LogWarning("User attempted to start import without Edit permission on list {ListTitle}", TargetListTitleForDisplay);
                StatusMessage = "Permission denied - cannot start import";
                return;
            }

            // Log the manual selections before starting import
            _logger.LogInformation("=== User Selections Before Import Execution ===");
            _logger.LogInformation("Import Fields ({Count}): {Fields}",
                SelectedColumnNamesFromSource.Count,
                string.Join(", ", SelectedColumnNamesFromSource));
            _logger.LogInformation("Business Key Columns ({Count}): {Keys}",
                SelectedBusinessKeyColumns.Count,
                string.Join(", ", SelectedBusinessKeyColumns));
            _logger.LogInformation("===============================================");

            // BeginImportRun is called synchronously; nothing in this method is awaited, and all
            // run-state preparation happens inside it.
            BeginImportRun();
        }

        /// <summary>
        /// Resume the import that was stopped — continues with items not yet processed.
        /// </summary>
        [RelayCommand]
        private async Task ResumeImportAsync()
        {
            // _isResuming is true only while StartImportAsync runs, which is the window
            // BeginImportRun reads it in. The finally block clears it even if the start throws, so
            // a later plain start never inherits resume behaviour.
            _isResuming = true;
            try
            {
                await StartImportAsync();
            }
            finally
            {
                _isResuming = false;
            }
        }

        /// <summary>
        /// Discards the stopped-run snapshot and rebuilds the analysis from the current source files.
        /// </summary>
        [RelayCommand]
        private async Task ReloadImportFilesAsync()
        {
            try
            {
                // Drops the resume snapshot, planned count, failure list and every total before
                // rebuilding, so no stopped run can be resumed against re-read files.
                _isResuming = false;
                _resumeSucceededItemKeys.Clear();
                _resumeFailedItemKeys.Clear();
                _plannedRunItemCount = 0;
                FailedItems.Clear();
                _failedImportDedupeKeys.Clear();
                TotalSuccessfulItems = 0;
                TotalFailedItems = 0;
                TotalInserts = 0;
                TotalUpdates = 0;
                TotalSkips = 0;
                TotalInFileDuplicateSkips = 0;
                OverallProgress = 0;

                // Immediate visual feedback.
                IsCancelled = false;
                StatusMessage = "Rebuilding analysis from files...";

                // Run the same full rebuild the user gets when changing a field — re-reads ALL
                // selected source files (or the single selected file) and recomputes counts.
                await ReloadImportFilesFromDisk();

                // Shows the business-key summary when that analysis exists; otherwise the
                // validation summary is shown, which explains any block.
                StatusMessage = HasBusinessKeyAnalysis
                    ? NormalizeAlwaysInsertClubName(BusinessKeyAnalysisSummary)
                    : PreImportValidationSummary;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to rebuild import analysis from files");
                _messageService.ShowWarning($"Could not rebuild analysis: {ex.Message}");
                // On failure the user is warned, then the analysis refresh is forced, so the panel
                // is still rebuilt by the other path.
                await RequestPreImportAnalysisRefreshAsync(forceAnalysisRerun: true);
                StatusMessage = HasBusinessKeyAnalysis
                    ? NormalizeAlwaysInsertClubName(BusinessKeyAnalysisSummary)
                    : PreImportValidationSummary;
            }
        }

        /// <summary>
        /// Stop the currently executing import process
        /// </summary>
        [RelayCommand]
        private void StopImport()
        {
            // Only the first request logs, sets the cancelling state and cancels; repeat clicks do
            // nothing until IsCancellingImport is cleared in FinishExecution. The token source is
            // cancelled through a null-conditional, so a stop with no run in progress does not
            // throw.
            if (!IsCancellingImport)
            {
                _logger.LogWarning("User requested to stop the import process");
                IsCancellingImport = true;
                StatusMessage = "Stopping import process...";
                _cancellationTokenSource?.Cancel();
            }
        }

        [RelayCommand]
        private async Task ExecuteImportAsync()
        {
            // Check if cancellation was requested before we start executing
            if (IsCancelled)
            {
                HandleCancellation();
                return;
            }
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Both cursors are reset at each run start. The successful-keys cursor indexes the
        /// progress report's SuccessfulItemKeys, so each key is copied into
        /// _resumeSucceededItemKeys once even when every report repeats the whole list.
        /// </summary>
        private int _importProgressFailedItemsCursor;
        private int _importProgressSuccessfulItemKeysCursor;

        /// <summary>
        /// Sets execution flags and clears recent messages. Then it either carries totals forward
        /// as segment baselines when resuming, or zeroes totals, baselines and resume keys for a
        /// fresh run.
        /// </summary>
        private void BeginImportRun()
        {
            IsExecuting = true;
            IsCompleted = false;
            Outcome = ImportOutcome.None;
            CanFinish = false;
            CanCancelImport = true;
            StatusMessage = "Starting import process...";
            CurrentStepProgress = 0;

            // Clear previous results
            RecentErrors.Clear();
            RecentWarnings.Clear();

            // Each Start Import resets failure detail lists unless continuing after Stop.
            if (_isResuming)
            {
                // Continue after Stop: counts stay cumulative; progress API resets if inner done <= stop point.
                _segmentBaselineSuccessful = TotalSuccessfulItems;
                // The failed baseline takes the larger of the shown count and the recorded failed
                // keys, so a lagging counter cannot shrink it. For example, TotalFailedItems 3 and
                // 5 failed keys give a baseline of 5.
                _segmentBaselineFailed = Math.Max(TotalFailedItems, _resumeFailedItemKeys.Count);
                _segmentBaselineInserts = TotalInserts;
                _segmentBaselineUpdates = TotalUpdates;
                _segmentBaselineSkips = TotalSkips;
                _segmentBaselineInFileDuplicateSkips = TotalInFileDuplicateSkips;
            }

            if (!_isResuming)
            {
                FailedItems.Clear();
                _failedImportDedupeKeys.Clear();
            }

            _importProgressFailedItemsCursor = 0;
            // Segment tracking is reset after the baselines are captured, so the first report of
            // the new run starts a fresh segment measured against them.
            ResetProgressSegmentTracking();

            if (!_isResuming)
            {
                _resumeSucceededItemKeys.Clear();
                _resumeFailedItemKeys.Clear();
                _plannedRunItemCount = 0;
                _segmentBaselineSuccessful = 0;
                _segmentBaselineFailed = 0;
                _segmentBaselineInserts = 0;
                _segmentBaselineUpdates = 0;
                _segmentBaselineSkips = 0;
                _segmentBaselineInFileDuplicateSkips = 0;
                TotalSuccessfulItems = 0;
                TotalFailedItems = 0;
                TotalInserts = 0;
                TotalUpdates = 0;
                TotalSkips = 0;
                TotalInFileDuplicateSkips = 0;
                OverallProgress = 0;
            }
            else
            {
                // Stop → Start again: baselines already hold the prior run totals; show that (e.g. 51%)
                // while batches re-run instead of snapping to 0% until each batch progress event fires.
                int inner = _segmentBaselineSuccessful + _segmentBaselineFailed;
                OverallProgress = _plannedRunItemCount == 0
                    ? 0
                    : PreImportAnalysisWeightPercent + ((double)inner / _plannedRunItemCount) * 70.0;
            }

            _importProgressSuccessfulItemKeysCursor = 0;
            // The save-template panel is reset on every run start, resumed or fresh.
            SaveTemplatePanel.Reset();

            // Start elapsed time tracking
            StartElapsedTracking();
        }

        private void SetAuthenticationStep()
        {
            CurrentStep = "Authentication";
            CurrentOperation = "Signing in to SharePoint...";
            CurrentStepProgress = 0;
        }

        private void SetPreImportAnalysisStep()
        {
            CurrentStep = "Pre-import analysis";
            CurrentOperation = "Getting your import ready...";
            CurrentStepProgress = 0;
        }

        private void SetDataProcessingStep()
        {
            CurrentStep = "Data Processing";
            CurrentOperation = "Preparing your rows for import...";
            CurrentStepProgress = 0;
        }

        private void HandleProgressUpdate(ImportProgressInfo progress)
        {
            // Invoke is synchronous, so the reporting thread waits until the UI state reflects
            // each report before it continues.
            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentOperation = progress.StatusMessage;
                CurrentStepProgress = progress.CurrentSheetProgressPercentage;

                // Reports that are not inner batch progress update only the operation text and
                // step percentage; totals, rates and overall progress stay as they were.
                if (!IsInnerBatchProgress(progress))
                {
                    return;
                }

                // Fold a completed processing segment (e.g. a resumed run's first batch restarting
                // at 0/N) before applying totals.
                MaybeFoldCompletedInnerProgressSegment(progress);
                // Folding must come before applying totals. Otherwise a resumed run's batch
                // restarting at 0/N would be added on top of the baselines as if it continued the
                // earlier count.
                ApplyProgressTotalsFromBaselines(progress);

                CurrentBatch = progress.CurrentBatch;
                TotalBatches = progress.TotalBatches;

                var processed = TotalSuccessfulItems + TotalFailedItems;
                // Rates are recomputed only when something has been processed, which avoids
                // division by zero. For example, 8 succeeded and 2 failed give 80 and 20; with
                // none processed the previous rates remain.
                if (processed > 0)
                {
                    SuccessRate = (TotalSuccessfulItems * 100.0) / processed;
                    FailureRate = (TotalFailedItems * 100.0) / processed;
                }

                BatchStatus = $"Batch {CurrentBatch}/{TotalBatches} - {progress.StatusMessage}";

                // The list is replaced with at most the first five errors of the report. A report
                // with no errors keeps the last shown ones.
                if (progress.RecentErrors.Any())
                {
                    RecentErrors.Clear();
                    foreach (var error in progress.RecentErrors.Take(5))
                    {
                        RecentErrors.Add(error);
                    }
                }

                var innerCompleted = TotalSuccessfulItems + TotalFailedItems;
                // Item processing fills the 70 points after the analysis weight. For example, 50
                // of 200 planned items add 17.5 to PreImportAnalysisWeightPercent; a planned count
                // of zero adds nothing.
                var innerProgress = _plannedRunItemCount > 0
                    ? ((double)innerCompleted / _plannedRunItemCount) * 70.0
                    : 0;
                OverallProgress = PreImportAnalysisWeightPercent + innerProgress;

                if (progress.FailedItems.Count > 0)
                {
                    AppendFailedItemsFromLiveProgressList(progress.FailedItems);
                }

                if (progress.SuccessfulItemKeys.Count > _importProgressSuccessfulItemKeysCursor)
                {
                    while (_importProgressSuccessfulItemKeysCursor < progress.SuccessfulItemKeys.Count)
                    {
                        // The cursor moves forward with each copy, so only keys added since the
                        // last report are appended to the resume set.
                        _resumeSucceededItemKeys.Add(progress.SuccessfulItemKeys[_importProgressSuccessfulItemKeysCursor++]);
                    }
                }

                // Trackers are updated last, so the next report's fold check compares against this
                // report's state.
                UpdateProgressSegmentTrackers(progress);
            });
        }

        private void HandleImportFullSuccess()
        {
            // Both bars are forced to 100 on full success, because the weighted inner formula may
            // round below it.
            CurrentStepProgress = 100;
            OverallProgress = 100;
        }

        private void SetCompleteStep()
        {
            CurrentStep = "Completion";
            CurrentOperation = "Finishing up...";
        }

        private void HandleCancellation()
        {
            Outcome = ImportOutcome.Cancelled;
            StatusMessage = "Import stopped by user — some items may have been imported before the stop.";
            RecentWarnings.Add("Import operation was stopped");

            // Totals are finalized from the baselines before the rates are computed, so the
            // cancelled summary reflects every segment of a resumed run.
            FinalizeProgressTotalsFromBaselines();

            var processed = TotalSuccessfulItems + TotalFailedItems;
            if (processed > 0)
            {
                SuccessRate = (TotalSuccessfulItems * 100.0) / processed;
                FailureRate = (TotalFailedItems * 100.0) / processed;
            }

            IsCompleted = true;
            CanFinish = false;
            // CanFinish stays false while start is re-enabled, so after a stop the user can only
            // start or resume, not finish.
            CanStartImport = true; // Allow restart after cancellation

            var summaryBuilder = new StringBuilder();
            summaryBuilder.AppendLine("=== Import Stopped ===");
            summaryBuilder.AppendLine();
            summaryBuilder.AppendLine("The import operation was stopped by user request.");
            summaryBuilder.AppendLine();
            summaryBuilder.AppendLine("Note: Some items may have been imported before the stop.");

            ExecutionSummary = summaryBuilder.ToString();
        }

        private void FinishExecution()
        {
            // Clears the executing and cancelling flags and stops the timer. Clearing
            // IsCancellingImport is what lets StopImport act again on the next run.
            IsExecuting = false;
            CanCancelImport = false;
            IsCancellingImport = false;
            StopElapsedTracking();
        }

        #endregion
    }
}
