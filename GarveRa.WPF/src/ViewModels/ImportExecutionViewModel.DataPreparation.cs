/*
 * Runs the Step 7 readiness checks before an import. They confirm the import files can be read,
 * prepare the Excel and SharePoint data, run in-memory validation and business key analysis, and
 * turn the results into page state. RunStep7ReadinessAsync wraps
 * PerformStep7ReadinessPipelineAsync, which holds _step7ReadinessSemaphore for the whole run, so
 * it does not overlap another readiness run or the analysis step of ExecuteImportAsync, which
 * takes the same semaphore. Work happens off the UI thread, and each state change is pushed back
 * through Application.Current.Dispatcher.Invoke. A finished analysis is kept in
 * _cachedBusinessKeyAnalysis with a signature of its inputs so the import can reuse it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.ViewModels
{
    public partial class ImportExecutionViewModel
    {
        /// <summary>
        /// Step 7 readiness run (file check, validation, business key analysis) started when the
        /// step loads, on Reload files and on Run analysis; a cancelled run is logged and left as is.
        /// </summary>
        private async Task RunStep7ReadinessAsync(CancellationToken cancellationToken = default)
        {
            // Only cancellation is caught here, including a cancel that arrives while still
            // waiting for the semaphore; no UI field is reset, so the page keeps whatever the
            // pipeline had set by then, and other exceptions are not handled at this level.
            try
            {
                await PerformStep7ReadinessPipelineAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Step 7 readiness run was cancelled");
            }
        }

        /// <summary>
        /// Shows what the import will do with the analysed rows under the step 5 policies (the same
        /// split ProcessBusinessKeyAnalysisAsync applies) and allows the start.
        /// </summary>
        private void ApplyBusinessKeyAnalysisResult(BusinessKeyAnalysisResult analysis)
        {
            // A missing options object falls back to a default BusinessImportOptions, so the
            // policy checks below read its default values.
            var options = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
            var matching = analysis.TotalMatchingItems;
            var missingKey = analysis.TotalMissingKeyItems;
            // A matching row counts as an insert under CreateNew, an update under UpdateExisting
            // and a skip under Skip, and a keyless row follows MissingKeyHandling the same way.
            // Example: 10 new, 4 matching, 2 keyless and 3 in-file duplicates with UpdateExisting
            // and SkipRow gives 10 inserts, 4 updates and 5 skips; with CreateNew and InsertAnyway
            // it gives 16 inserts, 0 updates and 3 skips.
            PreviewTotalInserts = analysis.TotalNewItems
                + (options.DuplicatePolicy == DuplicateRecordPolicy.CreateNew ? matching : 0)
                + (options.MissingKeyHandling == MissingKeyPolicy.InsertAnyway ? missingKey : 0);
            PreviewTotalUpdates = options.DuplicatePolicy == DuplicateRecordPolicy.UpdateExisting ? matching : 0;
            PreviewTotalInFileDuplicateSkips = analysis.TotalInFileDuplicateItems;
            PreviewTotalSkips = analysis.TotalInFileDuplicateItems
                + (options.DuplicatePolicy == DuplicateRecordPolicy.Skip ? matching : 0)
                + (options.MissingKeyHandling == MissingKeyPolicy.SkipRow ? missingKey : 0);
            BusinessKeyAnalysisSummary =
                $"{PreviewTotalInserts:N0} row(s) to add, {PreviewTotalUpdates:N0} to update, {PreviewTotalSkips:N0} to skip " +
                $"({analysis.TotalInFileDuplicateItems:N0} duplicate key(s) within the files, {missingKey:N0} row(s) without a business key).";
            // A success clears any earlier warning text and turns the start on; when this is
            // called from ApplyStep7ValidationUiFromPipeline, a blocking report turns the start
            // off again afterwards.
            HasBusinessKeyAnalysis = true;
            PreImportAnalysisStatus = string.Empty;
            ShowPreImportAnalysis = true;
            CanStartImport = true;
        }

        /// <summary>Shows why the analysis could not run; the start stays off until a retry succeeds.</summary>
        private void ShowPreImportAnalysisWarning(string message)
        {
            // The warning replaces the summary, so no totals from an earlier analysis stay next to
            // it.
            PreImportAnalysisStatus = message;
            HasBusinessKeyAnalysis = false;
            BusinessKeyAnalysisSummary = string.Empty;
            ShowPreImportAnalysis = true;
            CanStartImport = false;
        }

        /// <summary>
        /// Puts the validation report on the page: grid rows, preview totals from the simulated
        /// rows, summary, and whether the report blocks the start.
        /// </summary>
        private void ApplyStep7ValidationUiFromPipeline(
            ImportValidationReport report,
            (List<PreImportValidationRecordRow> Rows, int Inserts, int Updates, int Skips) built)
        {
            // Without an analysis in the report, the analysis panel is cleared and hidden but the
            // validation grid below is still filled.
            if (report.BusinessKeyAnalysis != null)
                ApplyBusinessKeyAnalysisResult(report.BusinessKeyAnalysis);
            else
            {
                HasBusinessKeyAnalysis = false;
                BusinessKeyAnalysisSummary = string.Empty;
                ShowPreImportAnalysis = false;
            }

            // The built rows become the unfiltered source, and
            // RebuildPreImportValidationFilteredRows derives the visible list from them under the
            // current filter text.
            _allPreImportValidationRecords = built.Rows;
            RebuildPreImportValidationFilteredRows();
            OnPropertyChanged(nameof(HasAnyPreImportValidationRecords));
            // These totals come from the simulated rows and replace the ones
            // ApplyBusinessKeyAnalysisResult has just set; only the in-file duplicate count is
            // taken from the report.
            PreviewTotalInserts = built.Inserts;
            PreviewTotalUpdates = built.Updates;
            PreviewTotalSkips = built.Skips;
            PreviewTotalInFileDuplicateSkips = report.InFileDuplicateRecordCount;

            // Example: 120 checked, 100 valid, 15 with warnings and 5 with errors gives "120
            // row(s) checked: 100 valid, 15 with warnings, 5 with errors."; the block reason is
            // then appended only when the report blocks and the reason is not blank, and each
            // global message goes on its own line.
            var summary = $"{report.TotalRecordsAnalyzed:N0} row(s) checked: {report.ValidRecordCount:N0} valid, " +
                          $"{report.WarningRecordCount:N0} with warnings, {report.ErrorRecordCount:N0} with errors.";
            if (report.BlocksImport && !string.IsNullOrWhiteSpace(report.BlockReason))
                summary += " " + report.BlockReason;
            if (report.GlobalMessages.Count > 0)
                summary += Environment.NewLine + string.Join(Environment.NewLine, report.GlobalMessages);
            PreImportValidationSummary = summary;
            PreImportValidationBlocksStart = report.BlocksImport;
            ShowPreImportValidationSection = true;
            // This runs after ApplyBusinessKeyAnalysisResult, so a blocking report overrides the
            // true that it set.
            CanStartImport = !report.BlocksImport;
        }

        /// <summary>
        /// Branches in order: files unreadable, validation switched off, no file or list chosen, no
        /// business key column, then the full validation run; each branch leaves CanStartImport and
        /// the section flags set before the semaphore is released.
        /// </summary>
        private async Task PerformStep7ReadinessPipelineAsync(CancellationToken cancellationToken)
        {
            // The wait honours the token, so a cancel before entry throws to
            // RunStep7ReadinessAsync without touching the UI; the wait sits outside the try, so
            // such a throw does not reach the Release below.
            await _step7ReadinessSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Awaits here use ConfigureAwait(false), so the code after them may run on a pool
                // thread; every UI property write below therefore goes through the dispatcher.
                if (!await CheckImportFilesReadableAsync().ConfigureAwait(false))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PreImportValidationSummary = "One or more import files are in use. Close them, then click Reload files.";
                        ShowPreImportValidationSection = false;
                        ShowPreImportAnalysis = false;
                        IsPreImportValidationRunning = false;
                        IsPreImportAnalysisRunning = false;
                        CanStartImport = false;
                    });
                    // The early return still releases the semaphore through the outer finally.
                    ClearPreImportProgressUi();
                    return;
                }

                // Comparing with false means a null options object counts as enabled and takes the
                // validation branches below.
                if (_wizardData.BusinessImportOptions?.EnablePreImportValidation == false)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // This sets the same state as ResetPreImportValidationPanel: grid and
                        // totals cleared, section hidden, start allowed.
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
                    });

                    // With validation off, a missing file, list or key column only hides the
                    // analysis; CanStartImport stays true from the block above.
                    if (GetImportSourcePaths().Count == 0 || _wizardData.SelectedSharePointList == null)
                        Application.Current.Dispatcher.Invoke(() => { ShowPreImportAnalysis = false; });
                    else if (!(_wizardData.BusinessImportOptions?.BusinessKeyColumns ?? []).Any())
                        Application.Current.Dispatcher.Invoke(() => { ShowPreImportAnalysis = false; });
                    else
                    {
                        try
                        {
                            // The analysis still runs for its totals, and the start stays off
                            // until ApplyBusinessKeyAnalysisResult turns it on again.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                IsPreImportAnalysisRunning = true;
                                CanStartImport = false;
                            });
                            // When required columns are missing this throws
                            // InvalidOperationException, which lands in the non-busy branch of the
                            // catch below.
                            var (_, analysisWhenDisabled) = await ComputeStep7AnalysisForReportAsync(ReportBusinessKeyAnalysisProgress, cancellationToken).ConfigureAwait(false);
                            Application.Current.Dispatcher.Invoke(() => ApplyBusinessKeyAnalysisResult(analysisWhenDisabled));
                        }
                        catch (Exception ex)
                        {
                            // A busy file shows the banner and turns the start off without the
                            // retry warning; any other failure shows the warning through
                            // ShowPreImportAnalysisWarning.
                            if (_importFileAccessProbe.IsBusyFileException(ex))
                            {
                                _logger.LogWarning(ex, "Pre-import analysis blocked by busy import file");
                                await ShowBusyFileBannerAsync(ex).ConfigureAwait(false);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    PreImportAnalysisStatus = string.Empty;
                                    ShowPreImportAnalysis = false;
                                    CanStartImport = false;
                                });
                            }
                            else
                            {
                                _logger.LogError(ex, "Pre-import analysis failed");
                                Application.Current.Dispatcher.Invoke(() => ShowPreImportAnalysisWarning(
                                    "Business key analysis could not run. Try Run analysis again, or reload the Import data step."));
                            }
                        }
                        finally
                        {
                            // This runs on success and on failure alike, so the running badge does
                            // not stay on after an error.
                            Application.Current.Dispatcher.Invoke(() => { IsPreImportAnalysisRunning = false; });
                            ClearPreImportProgressUi();
                        }
                    }
                }
                else if (GetImportSourcePaths().Count == 0 || _wizardData.SelectedSharePointList == null)
                {
                    // Validation is on but no file or list is chosen, so the start stays off with
                    // a prompt and no grid is shown.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PreImportValidationSummary = "Complete list, file, mapping, and options before validation.";
                        CanStartImport = false;
                        ShowPreImportValidationSection = false;
                        ShowPreImportAnalysis = false;
                    });
                }
                else
                {
                    // A null options object or a null column list both become an empty list, which
                    // blocks the start just below.
                    var businessKeyColumns = _wizardData.BusinessImportOptions?.BusinessKeyColumns?.ToList() ?? [];
                    if (!businessKeyColumns.Any())
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            PreImportValidationSummary = "Add at least one business key column in Import Options.";
                            PreImportValidationBlocksStart = true;
                            ShowPreImportValidationSection = true;
                            ShowPreImportAnalysis = false;
                            CanStartImport = false;
                        });
                    }
                    else
                    {
                        // This sets the same state as PreImportValidationBeginWork: both running
                        // flags on, start off, and the previous grid cleared before any data is
                        // read.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsPreImportValidationRunning = true;
                            IsPreImportAnalysisRunning = true;
                            CanStartImport = false;
                            _allPreImportValidationRecords.Clear();
                            PreImportValidationRecords.Clear();
                            OnPropertyChanged(nameof(HasAnyPreImportValidationRecords));
                            PreImportValidationSummary = "Running in-memory validation (no SharePoint writes)...";
                        });

                        try
                        {
                            // One preparation pass yields the raw Excel rows, a lookup-resolved
                            // copy, the list items and the list columns, and all of them are
                            // handed to RunPreImportValidationAsync.
                            var (accessToken, excelData, spItems, spColumns, columnValidation, lookupResolvedExcelData) =
                                await PrepareStep7ImportDataAsync(cancellationToken).ConfigureAwait(false);

                            if (!columnValidation.IsValid)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    PreImportValidationSummary = "Required SharePoint columns are missing from the import file.";
                                    PreImportValidationBlocksStart = true;
                                    ShowPreImportValidationSection = true;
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
                                });
                                // The cache is dropped so ExecuteImportAsync does not reuse an
                                // analysis from an earlier file set that passed the column check.
                                _cachedBusinessKeyAnalysis = null;
                                _cachedBusinessKeyAnalysisSignature = null;
                                return;
                            }

                            var importOptions = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
                            ReportPreImportProgress("Comparing your rows with the SharePoint list...");
                            // SelectedSharePointList is not null here, because the branch above
                            // returned a prompt when it was.
                            var report = await _importService.RunPreImportValidationAsync(
                                excelData,
                                accessToken,
                                _wizardData.SelectedSharePointList.SiteId,
                                _wizardData.SelectedSharePointList.Id,
                                businessKeyColumns,
                                importOptions,
                                cancellationToken,
                                columnValidation,
                                lookupResolvedExcelData,
                                spItems,
                                spColumns,
                                analysisProgressCallback: (done, total) =>
                                    ReportBusinessKeyAnalysisProgress(done, total)).ConfigureAwait(false);

                            if (report.BusinessKeyAnalysis != null)
                            {
                                // The signature records the inputs as they are now;
                                // ExecuteImportAsync reuses this analysis only while a freshly
                                // built signature compares equal.
                                _cachedBusinessKeyAnalysis = report.BusinessKeyAnalysis;
                                _cachedBusinessKeyAnalysisSignature = BuildStep7ProcessingSignature();
                            }
                            else
                            {
                                _cachedBusinessKeyAnalysis = null;
                                _cachedBusinessKeyAnalysisSignature = null;
                            }

                            // Row building runs on a pool thread, and only the finished rows and
                            // totals are handed to the dispatcher.
                            var buildResult = await Task.Run(() => BuildPreImportValidationRows(report),
                                cancellationToken).ConfigureAwait(false);

                            Application.Current.Dispatcher.Invoke(() =>
                                ApplyStep7ValidationUiFromPipeline(report, buildResult));
                        }
                        catch (Exception ex)
                        {
                            // A busy file hides both sections and blocks the start behind the
                            // banner; any other error shows the retry warning with the start off.
                            if (_importFileAccessProbe.IsBusyFileException(ex))
                            {
                                _logger.LogWarning(ex, "Step 7 readiness pipeline blocked by busy import file");
                                await ShowBusyFileBannerAsync(ex).ConfigureAwait(false);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    PreImportValidationSummary = string.Empty;
                                    PreImportValidationBlocksStart = true;
                                    CanStartImport = false;
                                    ShowPreImportValidationSection = false;
                                    ShowPreImportAnalysis = false;
                                    HasBusinessKeyAnalysis = false;
                                    BusinessKeyAnalysisSummary = string.Empty;
                                });
                            }
                            else
                            {
                                _logger.LogError(ex, "Step 7 readiness pipeline failed");
                                Application.Current.Dispatcher.Invoke(() =>
                                    ShowPreImportAnalysisWarning("Readiness checks could not run. Use Run analysis or Revalidate to retry."));
                            }
                        }
                        finally
                        {
                            // HasPreImportGridRows is raised whatever the outcome, since the grid
                            // may have been cleared or refilled above.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                IsPreImportValidationRunning = false;
                                IsPreImportAnalysisRunning = false;
                                OnPropertyChanged(nameof(HasPreImportGridRows));
                            });
                            ClearPreImportProgressUi();
                        }
                    }
                }
            }
            finally
            {
                // The semaphore is released on every path, early returns included, so later
                // readiness runs and the import's analysis step can enter.
                _step7ReadinessSemaphore.Release();
            }
        }

        /// <summary>
        /// Prepares the data and runs only the business key analysis, without validation; it is
        /// used when validation is switched off and by ExecuteImportAsync when the cache does not
        /// match. The analysis reads the lookup-resolved rows, stores its result in the cache with
        /// a new signature, and returns the access token from the same preparation.
        /// </summary>
        private async Task<(string AccessToken, BusinessKeyAnalysisResult Analysis)> ComputeStep7AnalysisForReportAsync(
            Action<int, int>? analysisProgressCallback,
            CancellationToken cancellationToken)
        {
            var prepared = await PrepareStep7ImportDataAsync(cancellationToken);
            // Missing required columns throw instead of returning a result, so each caller handles
            // them in its own catch.
            if (!prepared.requiredColumnsStructuralValidation.IsValid)
                throw new InvalidOperationException("Required columns are not present in the import file.");

            var businessOptions = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
            var businessKeyColumns = _wizardData.BusinessImportOptions?.BusinessKeyColumns?.ToList() ?? new List<string>();

            ReportPreImportProgress("Comparing your rows with the SharePoint list...");

            var analysis = await _importService.AnalyzeBusinessKeysAsync(
                    prepared.excelLookupResolved,
                    prepared.accessToken,
                    _wizardData.SelectedSharePointList!.SiteId,
                    _wizardData.SelectedSharePointList.Id,
                    businessKeyColumns,
                    businessOptions,
                    prepared.sharePointItems,
                    prepared.listColumns,
                    analysisProgressCallback: analysisProgressCallback);

            // The result is cached before returning, so a later import with unchanged inputs
            // reuses it instead of running the analysis again.
            _cachedBusinessKeyAnalysis = analysis;
            _cachedBusinessKeyAnalysisSignature = BuildStep7ProcessingSignature();

            return (prepared.accessToken, analysis);
        }

        #region Pre-import validation (background, cancellable, auto-refresh)

        /// <summary>
        /// These hooks follow the CommunityToolkit [ObservableProperty] change pattern and raise
        /// notifications for the named properties, so bindings on them re-read when this flag
        /// changes.
        /// </summary>
        partial void OnIsPreImportValidationRunningChanged(bool value)
        {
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
            // Every change to the filter text rebuilds the visible rows from the full list.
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
            // This sets the same state as the pipeline's branch for unreadable files.
            PreImportValidationSummary =
                "One or more import files are in use. Close them, then click Reload files.";
            ShowPreImportValidationSection = false;
            ShowPreImportAnalysis = false;
            IsPreImportValidationRunning = false;
            IsPreImportAnalysisRunning = false;
            CanStartImport = false;
        }

        /// <summary>
        /// This sets the same state the pipeline uses when validation is switched off: everything
        /// cleared and the start allowed.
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

        private void PreImportAnalysisClearForValidationQueued()
        {
            ShowPreImportAnalysis = false;
        }

        private void PreImportAnalysisBeginWork()
        {
            IsPreImportAnalysisRunning = true;
            // The start is held off for as long as the analysis runs.
            CanStartImport = false;
        }

        /// <summary>
        /// Files or selection changed: clear analysis UI so no stale totals remain (required for safe import).
        /// </summary>
        private void PreImportAnalysisClearStaleResults()
        {
            // The start is turned off so an import cannot begin on totals from before the change,
            // until a later run sets it again.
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
            // This sets the same state as the pipeline's branch for a missing file or list.
            PreImportValidationSummary =
                "Complete list, file, mapping, and options before validation.";
            CanStartImport = false;
            ShowPreImportValidationSection = false;
            ShowPreImportAnalysis = false;
        }

        private void PreImportValidationAddBlockedDuplicateColumns()
        {
            // This sets the same state as the pipeline's branch for no business key column: the
            // section stays visible with the start blocked.
            PreImportValidationSummary = "Add at least one business key column in Import Options.";
            PreImportValidationBlocksStart = true;
            ShowPreImportValidationSection = true;
            ShowPreImportAnalysis = false;
            CanStartImport = false;
        }

        private void PreImportValidationBeginWork()
        {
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
            // Like the pipeline's branch for missing required columns, but the analysis cache is
            // left as it is.
            PreImportValidationSummary = "Required SharePoint columns are missing from the import file.";
            PreImportValidationBlocksStart = true;
            ShowPreImportValidationSection = true;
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
            // This sets the same state as the pipeline's busy-file branch.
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
            // Like the pipeline's inner finally block, without the progress cleanup.
            IsPreImportValidationRunning = false;
            IsPreImportAnalysisRunning = false;
            OnPropertyChanged(nameof(HasPreImportGridRows));
        }

        #endregion
    }
}
