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
using Telrenor.SharePointImport.Services;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.ViewModels
{
    public partial class ImportExecutionViewModel
    {
        /// <summary>
        /// Serializes Step 7 readiness (validation / analyze business keys) so overlapping triggers
        /// cannot run two readiness pipelines concurrently.
        /// </summary>
        private readonly SemaphoreSlim _step7ReadinessSemaphore = new(1, 1);

        private async Task PerformStep7ReadinessPipelineAsync(CancellationToken cancellationToken)
        {
            // The wait sits outside the try, so a cancelled wait never reaches the finally and
            // never releases a slot it did not take.
            await _step7ReadinessSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Locked source files are checked before anything else; every other branch reads
                // those files, so this exits early with the import disabled instead of failing
                // partway through.
                if (!await CheckImportFilesReadableAsync().ConfigureAwait(false))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PreImportValidationSummary = "One or more import files are in use. Close them, then click Reload files.";
                        ShowPreImportValidationSection = false;
                        ShowPreImtelreNorlysis = false;
                        IsPreImportValidationRunning = false;
                        IsPreImtelreNorlysisRunning = false;
                        CanStartImport = false;
                    });
                    // Called outside the Invoke because the progress UI is cleared separately from
                    // the flags set above.
                    ClearPreImportProgressUi();
                    return;
                }

                // Only an explicit false skips validation; a null options object or a null flag
                // falls through to the full validation path.
                if (_wizardData.BusinessImportOptions?.EnablePreImportValidation == false)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _allPreImportValidationRecords.Clear();
                        PreImportValidationRecords.Clear();
                        OnPropertyChanged(nameof(HasAnyPreImportValidationRecords));
                        PreImportValidationSummary = string.Empty;
                        PreImportValidationBlocksStart = false;
                        ShowPreImportValidationSection = false;
                        ShowPreImtelreNorlysis = false;
                        IsPreImportValidationRunning = false;
                        PreviewTotalInserts = 0;
                        PreviewTotalUpdates = 0;
                        PreviewTotalSkips = 0;
                        PreviewTotalInFileDuplicateSkips = 0;
                        // With validation disabled the import is allowed at once; the business key
                        // analysis below may turn it off again while it runs.
                        CanStartImport = true;
                    });

                    // With no source file, no list or no business key column, analysis cannot run,
                    // so only the panel is hidden and CanStartImport stays true.
                    if (GetImportSourcePaths().Count == 0 || _wizardData.SelectedSharePointList == null)
                        Application.Current.Dispatcher.Invoke(() => { ShowPreImtelreNorlysis = false; });
                    else if (!(_wizardData.BusinessImportOptions?.BusinessKeyColumns ?? []).Any())
                        Application.Current.Dispatcher.Invoke(() => { ShowPreImtelreNorlysis = false; });
                    else
                    {
                        try
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                IsPreImtelreNorlysisRunning = true;
                                CanStartImport = false;
                            });
                            // The first tuple element is discarded; only the analysis result
                            // drives the UI in this mode.
                            var (_, analysisWhenDisabled) = await PerformPreImtelreNorlysisAsync(cancellationToken, ReportBusinessKeyAnalysisProgress).ConfigureAwait(false);
                            Application.Current.Dispatcher.Invoke(() => ApplyBusinessKeyAnalysisResult(analysisWhenDisabled));
                        }
                        catch (Exception ex)
                        {
                            // A locked file can still surface here if it became locked after the
                            // readability check, so it gets the busy-file banner rather than the
                            // generic warning.
                            if (_importFileAccessProbe.IsBusyFileException(ex))
                            {
                                _logger.LogWarning(ex, "Pre-import analysis blocked by busy import file");
                                await ShowBusyFileBannerAsync(ex).ConfigureAwait(false);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    PreImtelreNorlysisStatus = string.Empty;
                                    ShowPreImtelreNorlysis = false;
                                    CanStartImport = false;
                                });
                            }
                            else
                            {
                                _logger.LogError(ex, "Pre-import analysis failed");
                                Application.Current.Dispatcher.Invoke(() => ShowPreImtelreNorlysisWarning(
                                    "Business key analysis could not run. Try Run analysis again, or reload the Import data step."));
                            }
                        }
                        finally
                        {
                            // The running flag is always cleared, including after cancellation or
                            // failure, so the spinner cannot stay on.
                            Application.Current.Dispatcher.Invoke(() => { IsPreImtelreNorlysisRunning = false; });
                            ClearPreImportProgressUi();
                        }
                    }
                }
                else if (GetImportSourcePaths().Count == 0 || _wizardData.SelectedSharePointList == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PreImportValidationSummary = "Complete list, file, mapping, and options before validation.";
                        CanStartImport = false;
                        ShowPreImportValidationSection = false;
                        ShowPreImtelreNorlysis = false;
                    });
                }
                else
                {
                    // The columns are copied to a list so the same set is used for the emptiness
                    // check and for the validation call.
                    var businessKeyColumns = _wizardData.BusinessImportOptions?.BusinessKeyColumns?.ToList() ?? [];
                    if (!businessKeyColumns.Any())
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            PreImportValidationSummary = "Add at least one business key column in Import Options.";
                            // Unlike the disabled path, a missing business key here blocks the
                            // start and shows the validation section with the reason.
                            PreImportValidationBlocksStart = true;
                            ShowPreImportValidationSection = true;
                            ShowPreImtelreNorlysis = false;
                            CanStartImport = false;
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsPreImportValidationRunning = true;
                            IsPreImtelreNorlysisRunning = true;
                            CanStartImport = false;
                            // Old records are cleared before the run so rows from an earlier
                            // validation never sit beside a new summary.
                            _allPreImportValidationRecords.Clear();
                            PreImportValidationRecords.Clear();
                            OnPropertyChanged(nameof(HasAnyPreImportValidationRecords));
                            PreImportValidationSummary = "Running in-memory validation (no SharePoint writes)...";
                        });

                        try
                        {
                            var (sourcePaths, mappings, spItems, spColumns, columnValidation, spItemsAllForSuggestions) =
                                await PrepareStep7ImportDataAsync(cancellationToken).ConfigureAwait(false);

                            // Missing required columns stop the run before the list comparison;
                            // the cached analysis is dropped as well so a stale result is not
                            // reused.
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
                                _cachedBusinessKeyAnalysis = null;
                                _cachedBusinessKeyAnalysisSignature = null;
                                return;
                            }

                            // A default options object stands in when none was set, so the service
                            // always receives non-null options.
                            var importOptions = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
                            ReportPreImportProgress("Comparing your rows with the SharePoint list...");
                            var report = await _importService.RunPreImportValidationAsync(
                                mappings,
                                sourcePaths,
                                _wizardData.SelectedSharePointList.SiteId,
                                _wizardData.SelectedSharePointList.Id,
                                businessKeyColumns,
                                importOptions,
                                cancellationToken,
                                columnValidation,
                                spItemsAllForSuggestions,
                                spItems,
                                spColumns,
                                skipPreResolveSharePointItems: true,
                                onBusinessKeyAnalysisProgress: (done, total) =>
                                    ReportBusinessKeyAnalysisProgress(done, total)).ConfigureAwait(false);

                            if (report.BusinessKeyAnalysis != null)
                            {
                                // The cache is stored together with a signature of the current
                                // inputs; both are set or cleared together so a cached analysis is
                                // never kept without its signature.
                                _cachedBusinessKeyAnalysis = report.BusinessKeyAnalysis;
                                _cachedBusinessKeyAnalysisSignature = BuildStep7ProcessingSignature();
                            }
                            else
                            {
                                _cachedBusinessKeyAnalysis = null;
                                _cachedBusinessKeyAnalysisSignature = null;
                            }

                            // Building the grid rows runs on the thread pool to keep the UI thread
                            // free; only the finished result is applied through the dispatcher.
                            var buildResult = await Task.Run(() => BuildPreImportRecordRows(
                                    report,
                                    spItemsAllForSuggestions,
                                    columnValidation.ValidatedColumns),
                                cancellationToken).ConfigureAwait(false);

                            Application.Current.Dispatcher.Invoke(() =>
                                ApplyStep7ValidationUiFromPipeline(report, buildResult));
                        }
                        catch (Exception ex)
                        {
                            if (_importFileAccessProbe.IsBusyFileException(ex))
                            {
                                _logger.LogWarning(ex, "Step 7 readiness pipeline blocked by busy import file");
                                await ShowBusyFileBannerAsync(ex).ConfigureAwait(false);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    PreImportValidationSummary = string.Empty;
                                    // A busy file blocks the start and hides both sections; the
                                    // banner shown above tells the user what to close.
                                    PreImportValidationBlocksStart = true;
                                    CanStartImport = false;
                                    ShowPreImportValidationSection = false;
                                    ShowPreImtelreNorlysis = false;
                                    HasBusinessKeyAnalysis = false;
                                    BusinessKeyAnalysisSummary = string.Empty;
                                });
                            }
                            else
                            {
                                _logger.LogError(ex, "Step 7 readiness pipeline failed");
                                Application.Current.Dispatcher.Invoke(() =>
                                    ShowPreImtelreNorlysisWarning("Readiness checks could not run. Use Run analysis or Revalidate to retry."));
                            }
                        }
                        finally
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                IsPreImportValidationRunning = false;
                                IsPreImtelreNorlysisRunning = false;
                                // Raised in the finally so the grid visibility is recalculated
                                // whether the run finished, failed or was cancelled.
                                OnPropertyChanged(nameof(HasPreImportGridRows));
                            });
                            ClearPreImportProgressUi();
                        }
                    }
                }
            }
            finally
            {
                // Released exactly once per successful WaitAsync, so a later trigger can start
                // even after an early return or an exception.
                _step7ReadinessSemaphore.Release();
            }
        }
    }
}
