/*
 * Runs the import itself and keeps the progress dashboard current. ExecuteImportAsync creates a
 * token and takes the business key analysis from the readiness cache, or recomputes it under
 * _step7ReadinessSemaphore. It narrows the analysis on resume, then either reports a preview count
 * or passes it to ProcessBusinessKeyAnalysisAsync, which feeds HandleProgressUpdate with live
 * totals. Totals carry over a Stop through the _segmentBaseline fields, which BeginImportRun fills
 * from the current totals when _isResuming is set, so a resumed run adds to the stopped one. Every
 * exit clears the analysis cache and ends in FinishExecution.
 */
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels
{
    public partial class ImportExecutionViewModel
    {
        /// <summary>
        /// Adapts a delegate to IProgress&lt;T&gt;; Report calls the delegate directly on the
        /// reporting thread, without the synchronization-context posting that Progress&lt;T&gt;
        /// does.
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

        /// <summary>True once Stop has cancelled the run in progress.</summary>
        private bool IsCancelled => _cancellationTokenSource?.IsCancellationRequested == true;

        /// <summary>
        /// Writes the prepared rows to the SharePoint list through the business-key pipeline
        /// (insert, update or skip by the step 5 options) and fills the dashboard with the outcome.
        /// </summary>
        [RelayCommand]
        private async Task ExecuteImportAsync()
        {
            // Check if cancellation was requested before we start executing
            if (IsCancelled)
            {
                // If the current source is already cancelled, the run ends as a cancellation
                // before signing in or changing any totals.
                Application.Current.Dispatcher.Invoke(HandleCancellation);
                return;
            }

            var dispatcher = Application.Current.Dispatcher;
            var cancellationTokenSource = new CancellationTokenSource();
            // The field makes the source visible to IsCancelled, while the local copy is the one
            // the finally block disposes.
            _cancellationTokenSource = cancellationTokenSource;
            var cancellationToken = cancellationTokenSource.Token;
            // Invoke is synchronous, so BeginImportRun has set the baselines before they are read
            // just below.
            dispatcher.Invoke(() =>
            {
                BeginImportRun();
                SetAuthenticationStep();
            });

            // Totals before this run: zero on a fresh start, the stopped run's totals on resume.
            var startSuccessful = _segmentBaselineSuccessful;
            var startFailed = _segmentBaselineFailed;
            var startInserts = _segmentBaselineInserts;
            var startUpdates = _segmentBaselineUpdates;
            try
            {
                var options = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
                var accessToken = await _accessTokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                // An empty token stops the run before any analysis, and the general catch reports
                // it as a failed run.
                if (string.IsNullOrEmpty(accessToken))
                {
                    throw new InvalidOperationException("Failed to get access token. Please ensure you are authenticated.");
                }

                dispatcher.Invoke(SetPreImportAnalysisStep);
                BusinessKeyAnalysisResult analysis;
                // This is the same semaphore the readiness pipeline holds, so the cache is not
                // read while a readiness run is still filling it.
                await _step7ReadinessSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // The readiness run's analysis is reused while its inputs are unchanged (files,
                    // mappings, list, step 5 options, row range and the plan's row cap); otherwise
                    // the prepared data (capped at MaxImportRows) is analysed again here.
                    if (_cachedBusinessKeyAnalysis != null &&
                        string.Equals(_cachedBusinessKeyAnalysisSignature, BuildStep7ProcessingSignature(), StringComparison.Ordinal))
                    {
                        analysis = _cachedBusinessKeyAnalysis;
                    }
                    else
                    {
                        // The flag is set only while the analysis is recomputed, and the finally
                        // clears it even when that work throws.
                        _mirrorPrepProgressToDashboard = true;
                        try
                        {
                            (_, analysis) = await ComputeStep7AnalysisForReportAsync(ReportBusinessKeyAnalysisProgress, cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            _mirrorPrepProgressToDashboard = false;
                        }
                    }
                }
                finally
                {
                    _step7ReadinessSemaphore.Release();
                }

                if (_isResuming)
                {
                    // A resumed run passes the analysis through
                    // FilterAnalysisExcludingResumeSucceeded first, so the write count below is
                    // taken from the filtered analysis.
                    analysis = FilterAnalysisExcludingResumeSucceeded(analysis);
                }

                // Rows that will be written: new rows, matches unless skipped, keyless rows only when inserted.
                var plannedWrites = analysis.NewItems.Values.Sum(v => v.Count)
                    + (options.DuplicatePolicy == DuplicateRecordPolicy.Skip ? 0 : analysis.MatchingItems.Values.Sum(v => v.Count))
                    + (options.MissingKeyHandling == MissingKeyPolicy.InsertAnyway ? analysis.MissingKeyItems.Values.Sum(v => v.Count) : 0);
                // Example for the count above: 10 new, 4 matching under UpdateExisting and 2
                // keyless under SkipRow gives 10 + 4 + 0 = 14. A preview returns through the
                // finally block, which still clears the cache and calls FinishExecution.
                if (options.PreviewMode)
                {
                    // Preview only: nothing is written; the ready screen comes back with what a run would write.
                    dispatcher.Invoke(() =>
                    {
                        StatusMessage = $"Preview only: nothing was written. The import would write {plannedWrites:N0} row(s).";
                        CanStartImport = true;
                    });
                    return;
                }

                dispatcher.Invoke(() =>
                {
                    // A resume keeps the first run's plan so the bar continues where it stopped.
                    if (!_isResuming || _plannedRunItemCount == 0)
                    {
                        // Example: a first run plans 200 writes; on resume the filtered analysis
                        // may plan fewer, but 200 is kept, so 100 rows done still fill half of the
                        // batch share of the bar.
                        _plannedRunItemCount = plannedWrites;
                        TotalItems = analysis.TotalExcelItems;
                    }

                    SetDataProcessingStep();
                });

                // HandleProgressUpdate moves the totals while batches run, and the final totals
                // are set again from the result below.
                var result = await _importService.ProcessBusinessKeyAnalysisAsync(
                    analysis,
                    _accessTokenProvider,
                    batchSize: options.BatchSize,
                    importOptions: options,
                    progressCallback: HandleProgressUpdate,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                string? failedRowsCsvPath = null;
                // A failure to export the CSV is only logged and does not change the outcome.
                if (result.AllFailedItems.Count > 0)
                {
                    try
                    {
                        // The first import source path, or an empty string when there is none, is
                        // passed to the export.
                        failedRowsCsvPath = _importService.ExportFailedItemsToCsv(result, GetImportSourcePaths().FirstOrDefault() ?? string.Empty);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not write the failed rows to CSV");
                    }
                }

                dispatcher.Invoke(() =>
                {
                    MergeFailedRowsFromInfos(result.AllFailedItems);
                    if (failedRowsCsvPath != null)
                    {
                        RecentWarnings.Add($"Failed rows were saved to {failedRowsCsvPath}");
                    }

                    // A Stop that does not surface as an exception still ends here as a
                    // cancellation, after the failed rows have been merged.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        HandleCancellation();
                        return;
                    }

                    SetCompleteStep();
                    // Result counts cover this pass only, and adding the start values keeps a
                    // resumed run cumulative. Example: 120 written before Stop plus 80 now shows
                    // 200.
                    TotalSuccessfulItems = startSuccessful + result.TotalSuccessfulItems;
                    TotalFailedItems = startFailed + result.TotalFailedItems;
                    TotalInserts = startInserts + result.TotalInserts;
                    TotalUpdates = startUpdates + result.TotalUpdates;
                    // Skips are decided again from the whole file on every pass, so they are not added up.
                    TotalSkips = result.TotalSkips;
                    TotalInFileDuplicateSkips = result.TotalInFileDuplicateSkips;
                    var processed = TotalSuccessfulItems + TotalFailedItems;
                    if (processed > 0)
                    {
                        // Example: 190 written and 10 failed give 95% and 5%; with nothing
                        // processed, the earlier rates stay.
                        SuccessRate = (TotalSuccessfulItems * 100.0) / processed;
                        FailureRate = (TotalFailedItems * 100.0) / processed;
                    }

                    if (result.Errors.Count > 0)
                    {
                        // The list is replaced rather than appended and holds at most the first
                        // five errors; a result with no errors leaves the earlier list in place.
                        RecentErrors.Clear();
                        foreach (var error in result.Errors.Take(5))
                        {
                            RecentErrors.Add(error);
                        }
                    }

                    // Any failed row, including one counted before a Stop, makes the run not a
                    // success; it is Failed only when no row was written across all passes.
                    var failed = result.Failed || TotalFailedItems > 0;
                    Outcome = !failed
                        ? ImportOutcome.Success
                        : TotalSuccessfulItems == 0 ? ImportOutcome.Failed : ImportOutcome.PartiallyFailed;
                    StatusMessage = Outcome switch
                    {
                        ImportOutcome.Success => "Import completed",
                        ImportOutcome.Failed => result.Errors.LastOrDefault() ?? "Import failed: no row was written.",
                        _ => "Import completed with issues",
                    };
                    if (Outcome == ImportOutcome.Success)
                    {
                        HandleImportFullSuccess();
                    }

                    ExecutionSummary =
                        $"{TotalSuccessfulItems:N0} row(s) written ({TotalInserts:N0} added, {TotalUpdates:N0} updated), " +
                        $"{TotalFailedItems:N0} failed, {TotalSkips:N0} skipped.";
                    CanFinish = Outcome == ImportOutcome.Success;
                    // A failed or partial run may be retried; a successful one is not written twice.
                    CanStartImport = Outcome != ImportOutcome.Success;
                    IsCompleted = true;
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancel of this run's own token counts as a stop; an
                // OperationCanceledException from any other source falls through to the failure
                // handler.
                dispatcher.Invoke(HandleCancellation);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Import failed");
                if (_importFileAccessProbe.IsBusyFileException(ex))
                {
                    // The banner is awaited first, and the dispatcher update after it still marks
                    // the run failed.
                    await ShowBusyFileBannerAsync(ex).ConfigureAwait(false);
                }

                dispatcher.Invoke(() =>
                {
                    // Totals are settled from the baselines before the outcome is chosen, so rows
                    // written before the error make the run PartiallyFailed.
                    FinalizeProgressTotalsFromBaselines();
                    Outcome = TotalSuccessfulItems > 0 ? ImportOutcome.PartiallyFailed : ImportOutcome.Failed;
                    StatusMessage = $"Import failed: {ex.Message}";
                    RecentErrors.Add(ex.Message);
                    CanFinish = false;
                    CanStartImport = true;
                    IsCompleted = true;
                });
            }
            finally
            {
                // The list now holds what this run wrote, so the next run reads it again.
                _cachedBusinessKeyAnalysis = null;
                _cachedBusinessKeyAnalysisSignature = null;
                // Snapshot caches are cleared on every exit, preview and failure included.
                ClearSharePointImportSnapshotCaches();
                dispatcher.Invoke(FinishExecution);
                // The field is cleared before the source is disposed, so IsCancelled reads false
                // once the run has ended.
                _cancellationTokenSource = null;
                cancellationTokenSource.Dispose();
            }
        }

        #region Implementation

        /// <summary>
        /// Resets the dashboard for a run. With _isResuming set, totals and failed-row lists are
        /// kept and the baselines take the current totals; otherwise every count, baseline and key
        /// set starts from zero.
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
                // The larger of the two counts is used. Example: TotalFailedItems at 3 with 5
                // failed keys recorded gives a baseline of 5.
                _segmentBaselineFailed = Math.Max(TotalFailedItems, _resumeFailedItemKeys.Count);
                _segmentBaselineInserts = TotalInserts;
                _segmentBaselineUpdates = TotalUpdates;
                _segmentBaselineSkips = TotalSkips;
                _segmentBaselineInFileDuplicateSkips = TotalInFileDuplicateSkips;
            }

            if (!_isResuming)
            {
                // Failed rows and their dedupe keys are kept on resume, so rows that failed before
                // Stop stay listed.
                FailedItems.Clear();
                _failedImportDedupeKeys.Clear();
            }

            // Cursors into the live progress lists restart at 0 on every run, resume included.
            _importProgressFailedItemsCursor = 0;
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
                // Example: a 200-row plan with 100 rows done before Stop starts at
                // PreImportAnalysisWeightPercent plus 35.
                OverallProgress = _plannedRunItemCount == 0
                    ? 0
                    : PreImportAnalysisWeightPercent + ((double)inner / _plannedRunItemCount) * 70.0;
            }

            _importProgressSuccessfulItemKeysCursor = 0;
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

        /// <summary>
        /// All work is marshalled through the dispatcher, because the service may report from a
        /// pool thread while the awaits above use ConfigureAwait(false).
        /// </summary>
        private void HandleProgressUpdate(ImportProgressInfo progress)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentOperation = progress.StatusMessage;
                CurrentStepProgress = progress.CurrentSheetProgressPercentage;

                // Events other than inner batch progress update only the operation text and the
                // step percentage.
                if (!IsInnerBatchProgress(progress))
                {
                    return;
                }

                // Fold a completed processing segment (e.g. a resumed run's first batch restarting
                // at 0/N) before applying totals.
                MaybeFoldCompletedInnerProgressSegment(progress);
                ApplyProgressTotalsFromBaselines(progress);

                CurrentBatch = progress.CurrentBatch;
                TotalBatches = progress.TotalBatches;

                var processed = TotalSuccessfulItems + TotalFailedItems;
                if (processed > 0)
                {
                    SuccessRate = (TotalSuccessfulItems * 100.0) / processed;
                    FailureRate = (TotalFailedItems * 100.0) / processed;
                }

                BatchStatus = $"Batch {CurrentBatch}/{TotalBatches} - {progress.StatusMessage}";

                if (progress.RecentErrors.Any())
                {
                    RecentErrors.Clear();
                    foreach (var error in progress.RecentErrors.Take(5))
                    {
                        RecentErrors.Add(error);
                    }
                }

                var innerCompleted = TotalSuccessfulItems + TotalFailedItems;
                // Batch processing fills 70 points of the bar on top of
                // PreImportAnalysisWeightPercent. Example: 50 of 200 planned rows done gives the
                // weight plus 17.5; with no plan, only the weight is shown.
                var innerProgress = _plannedRunItemCount > 0
                    ? ((double)innerCompleted / _plannedRunItemCount) * 70.0
                    : 0;
                OverallProgress = PreImportAnalysisWeightPercent + innerProgress;

                if (progress.FailedItems.Count > 0)
                {
                    AppendFailedItemsFromLiveProgressList(progress.FailedItems);
                }

                // Keys are read from the cursor onward, so each key is added once while the list
                // grows. Example: a cursor of 3 with 5 keys adds keys 3 and 4 and leaves the
                // cursor at 5.
                if (progress.SuccessfulItemKeys.Count > _importProgressSuccessfulItemKeysCursor)
                {
                    while (_importProgressSuccessfulItemKeysCursor < progress.SuccessfulItemKeys.Count)
                    {
                        _resumeSucceededItemKeys.Add(progress.SuccessfulItemKeys[_importProgressSuccessfulItemKeysCursor++]);
                    }
                }

                // This runs last, so the trackers see the totals that were just applied.
                UpdateProgressSegmentTrackers(progress);
            });
        }

        private void HandleImportFullSuccess()
        {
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
            // The outcome is Cancelled even when some rows were written. Totals are settled from
            // the baselines before the rates are computed, so the rates include earlier passes.
            Outcome = ImportOutcome.Cancelled;
            StatusMessage = "Import stopped by user — some items may have been imported before the stop.";
            RecentWarnings.Add("Import operation was stopped");

            FinalizeProgressTotalsFromBaselines();

            var processed = TotalSuccessfulItems + TotalFailedItems;
            if (processed > 0)
            {
                SuccessRate = (TotalSuccessfulItems * 100.0) / processed;
                FailureRate = (TotalFailedItems * 100.0) / processed;
            }

            IsCompleted = true;
            CanFinish = false;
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
            // Runs on every exit of ExecuteImportAsync through its finally block, preview and
            // failure included.
            IsExecuting = false;
            CanCancelImport = false;
            IsCancellingImport = false;
            StopElapsedTracking();
        }

        #endregion
    }
}
