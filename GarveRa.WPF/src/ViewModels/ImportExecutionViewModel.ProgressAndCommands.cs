/*
 * Prepares the data for the wizard's import step and drives that step's progress display and
 * commands. PrepareStep7ImportDataAsync gets a token, loads the import files, reads existing
 * SharePoint items, checks required columns and turns lookup text into ids. It reuses a cached
 * result whenever a stored signature string matches, and advances a weighted pre-import progress
 * bar one segment at a time. During a run, the segment helpers add each inner segment's cumulative
 * totals onto running baselines, so a batch counter that restarts does not lower the displayed
 * counts. Failed rows are deduplicated by sheet and row before they reach FailedItems and the
 * resume failure set, and the relay commands start, resume, reload and stop the import.
 */
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Services;
using GarveRa.WPF.Models;
using Telerik.Windows.Controls;
using Application = System.Windows.Application;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// Seventh step of the import wizard - executes the import with progress tracking
/// </summary>
public partial class ImportExecutionViewModel : ObservableObject
{
    /// <summary>
    /// Runs four preparation phases in a fixed order: read files, read SharePoint, validate
    /// required columns, resolve lookups. Every phase ends with AddPreImportPrepSegmentComplete for
    /// its own weight, on a cache hit as well as on a fresh run, so the bar always climbs through
    /// the full prep total. The returned excel entry is the row-sliced, license-capped workbook.
    /// excelLookupResolved holds lookup ids, or is that same workbook when validation failed.
    /// </summary>
    private async Task<(
        string accessToken,
        Dictionary<string, ListColumnsAndItemsResult> excel,
        List<ItemInfo> sharePointItems,
        List<ColumnInfo> listColumns,
        ColumnValidationResult requiredColumnsStructuralValidation,
        Dictionary<string, ListColumnsAndItemsResult> excelLookupResolved)> PrepareStep7ImportDataAsync(
        CancellationToken cancellationToken = default)
    {
        // The token is checked here and is passed only to the SharePoint snapshot load below; the
        // other awaited calls do not receive it.
        cancellationToken.ThrowIfCancellationRequested();

        // Reset the combined progress bar at the start of this Step 7 pass
        // so a previous attempt's lock-in doesn't leak into the new one and the user sees
        // a clean 0% -> ... climb driven by ReportPreImportPrepSegmentProgress calls below.
        _preImportPrepPercentComplete = 0;
        SetPreImportOverallProgress(0);

        // An empty or null token stops the pass before any file or SharePoint work starts.
        var accessToken = await _authenticationService.GetAccessTokenAsync();
        if (string.IsNullOrEmpty(accessToken))
        {
            throw new InvalidOperationException("Failed to get access token. Please ensure you are authenticated.");
        }

        // SiteId and Id of the selected list are read further down, so a missing list is rejected
        // up front.
        if (_wizardData.SelectedSharePointList == null)
        {
            throw new InvalidOperationException("Selected SharePoint list is not set in wizard data.");
        }

        // The file cache is keyed by this signature of the import sources; the ordinal comparison
        // means any change in the signature text forces a reload.
        var importSourcesFingerprint = BuildImportCacheSignature();

        Dictionary<string, ListColumnsAndItemsResult> mergedImportSources;
        // On a cache hit nothing is reopened, but the read segment is still marked complete so the
        // overall percentage stays consistent.
        if (_cachedExcelData != null && string.Equals(_cachedImportDataSignature, importSourcesFingerprint, StringComparison.Ordinal))
        {
            mergedImportSources = _cachedExcelData;
            AddPreImportPrepSegmentComplete(PreImportPrepReadWeightPercent);
        }
        else
        {
            var pathCount = GetImportSourcePaths().Count;
            // The initial message uses the path count; the per-file callback below then replaces
            // it with the current file name.
            ReportPreImportProgress(pathCount == 1
                ? "Opening your file..."
                : $"Opening your files (0 of {pathCount})...");
            mergedImportSources = await LoadMergedImportDataAsync(fileProgress =>
            {
                var fileName = string.IsNullOrEmpty(fileProgress.FilePath) ? string.Empty : Path.GetFileName(fileProgress.FilePath);
                var safeName = string.IsNullOrEmpty(fileName) ? "file" : fileName;
                ReportPreImportProgress(fileProgress.TotalFiles <= 1
                    ? $"Opening {safeName}..."
                    : $"Opening {safeName} ({fileProgress.CurrentFileIndex} of {fileProgress.TotalFiles})...");
                // Only files before the current one count as done. For file 3 of 4 the fraction is
                // 2/4 = 0.5 of the read weight, and the first file gives 0. The segment reaches
                // its full weight only through AddPreImportPrepSegmentComplete after the load
                // returns.
                var completedFilesBeforeNow = Math.Max(0, fileProgress.CurrentFileIndex - 1);
                var fileFraction = fileProgress.TotalFiles > 0
                    ? (double)completedFilesBeforeNow / fileProgress.TotalFiles
                    : 0.0;
                ReportPreImportPrepSegmentProgress(PreImportPrepReadWeightPercent, fileFraction);
            });
            // The cache stores the merged data before slicing, so a change of row range or license
            // cap reuses the loaded files and only reslices them.
            _cachedExcelData = mergedImportSources;
            _cachedImportDataSignature = importSourcesFingerprint;
            AddPreImportPrepSegmentComplete(PreImportPrepReadWeightPercent);
        }

        var options = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
        // Slicing runs on every pass, after the cache lookup. The processing signature built next
        // keys the validation and lookup caches, not the file cache.
        var excelSlicedWithLicenseCap = ApplyImportRowRangeAndLicenseCap(mergedImportSources, options);
        var step7ProcessingFingerprint = BuildStep7ProcessingSignature();

        ReportPreImportProgress("Reading existing items from SharePoint...");
        var sharePointDownloadProgress =
            new DelegateProgress<SharePointItemsDownloadProgress>(p =>
            {
                var countText = p.Downloaded.ToString("N0");
                // With a known total the fraction is linear, e.g. 2,500 of 10,000 gives 0.25 of
                // the SharePoint weight. Without one, AsymptoticDownloadFraction is used so the
                // bar still moves.
                if (p.Total is { } total)
                {
                    var totalText = total.ToString("N0");
                    ReportPreImportProgress(
                        $"Reading existing items from SharePoint ({countText} of {totalText})...");
                    // A total of zero yields 0 instead of dividing by zero.
                    var sharePointFraction = total > 0 ? (double)p.Downloaded / total : 0.0;
                    ReportPreImportPrepSegmentProgress(PreImportPrepSharePointWeightPercent, sharePointFraction);
                }
                else
                {
                    ReportPreImportProgress(
                        $"Reading existing items from SharePoint ({countText} so far)...");
                    ReportPreImportPrepSegmentProgress(
                        PreImportPrepSharePointWeightPercent,
                        AsymptoticDownloadFraction(p.Downloaded, 5000));
                }
            });

        var (sharePointItems, listColumns) = await GetOrLoadSharePointListBusinessKeySnapshotAsync(
            accessToken,
            false,
            cancellationToken,
            sharePointDownloadProgress);
        // Marked complete after the load, whatever the last reported fraction was.
        AddPreImportPrepSegmentComplete(PreImportPrepSharePointWeightPercent);

        ColumnValidationResult requiredColumnsStructuralValidation;
        // Validation results are reused only while the processing signature is unchanged; a new
        // row range or other processing change reruns the check.
        if (_cachedRequiredColumnsValidation != null
            && string.Equals(_cachedRequiredColumnsSignature, step7ProcessingFingerprint, StringComparison.Ordinal))
        {
            requiredColumnsStructuralValidation = _cachedRequiredColumnsValidation;
            AddPreImportPrepSegmentComplete(PreImportPrepValidateWeightPercent);
        }
        else
        {
            // Passes the already loaded list columns so the service does not fetch them again.
            ReportPreImportProgress(excelSlicedWithLicenseCap.Count == 1
                ? "Checking that all required columns are present..."
                : $"Checking that all required columns are present ({excelSlicedWithLicenseCap.Count} sheets)...");
            requiredColumnsStructuralValidation = await _importService.ValidateRequiredColumnsAsync(
                excelSlicedWithLicenseCap,
                accessToken,
                _wizardData.SelectedSharePointList.SiteId,
                _wizardData.SelectedSharePointList.Id,
                preloadedListColumns: listColumns);
            _cachedRequiredColumnsValidation = requiredColumnsStructuralValidation;
            _cachedRequiredColumnsSignature = step7ProcessingFingerprint;
            AddPreImportPrepSegmentComplete(PreImportPrepValidateWeightPercent);
        }

        Dictionary<string, ListColumnsAndItemsResult> excelLookupResolved;
        // When required columns are missing, lookup resolution is skipped and the sliced workbook
        // is returned in its place, so the caller still gets a non-null value. The lookup segment
        // is still completed so the bar finishes.
        if (!requiredColumnsStructuralValidation.IsValid)
        {
            excelLookupResolved = excelSlicedWithLicenseCap;
            AddPreImportPrepSegmentComplete(PreImportPrepLookupWeightPercent);
        }
        else if (_cachedLookupResolvedExcel != null && string.Equals(_cachedLookupResolvedSignature, step7ProcessingFingerprint, StringComparison.Ordinal))
        {
            // The cached workbook is cloned on read here and on write below. Changes the caller
            // makes to the returned workbook therefore never reach the cache.
            excelLookupResolved = _importService.CloneImportWorkbook(_cachedLookupResolvedExcel);
            AddPreImportPrepSegmentComplete(PreImportPrepLookupWeightPercent);
        }
        else
        {
            ReportPreImportProgress("Matching lookup values to SharePoint...");
            excelLookupResolved = await _importService.UpdateLookupStringValuesToLookupIdsAsync(
                excelSlicedWithLicenseCap,
                accessToken,
                _wizardData.SelectedSharePointList.SiteId,
                _wizardData.SelectedSharePointList.Id,
                preloadedListColumns: listColumns,
                lookupProgress: lp =>
                {
                    // An empty column name falls back to the word "column"; a real name is wrapped
                    // in typographic quotes.
                    var columnName = string.IsNullOrEmpty(lp.ColumnName) ? "column" : $"“{lp.ColumnName}”";
                    ReportPreImportProgress(lp.TotalColumns <= 1
                        ? $"Matching {columnName} values to SharePoint..."
                        : $"Matching {columnName} values to SharePoint ({lp.CurrentColumnIndex} of {lp.TotalColumns})...");
                    // Same counting as for files: column 2 of 5 reports 1/5 = 0.2 of the lookup
                    // weight.
                    var completedColsBeforeNow = Math.Max(0, lp.CurrentColumnIndex - 1);
                    var colFraction = lp.TotalColumns > 0
                        ? (double)completedColsBeforeNow / lp.TotalColumns
                        : 0.0;
                    ReportPreImportPrepSegmentProgress(PreImportPrepLookupWeightPercent, colFraction);
                });
            _cachedLookupResolvedExcel = _importService.CloneImportWorkbook(excelLookupResolved);
            _cachedLookupResolvedSignature = step7ProcessingFingerprint;
            AddPreImportPrepSegmentComplete(PreImportPrepLookupWeightPercent);
        }

        return (
            accessToken,
            excelSlicedWithLicenseCap,
            sharePointItems,
            listColumns,
            requiredColumnsStructuralValidation,
            excelLookupResolved);
    }

    /// <summary>
    /// Runs the Step 7 readiness pass.
    /// </summary>
    public Task RunPreImportValidationWhenReadyAsync(CancellationToken cancellationToken = default)
    {
        // Both public entry points delegate to the same readiness pass, so they behave
        // identically.
        return RunStep7ReadinessAsync(cancellationToken);
    }

    /// <summary>
    /// Runs the Step 7 readiness pass.
    /// </summary>
    public Task RunPreImportAnalysisAsync(CancellationToken cancellationToken = default)
    {
        return RunStep7ReadinessAsync(cancellationToken);
    }

    /// <summary>
    /// Restarts the stopwatch and the timer that refreshes the elapsed-time display.
    /// </summary>
    private void StartElapsedTracking()
    {
        // Restart zeroes the stopwatch. The old timer is stopped before it is replaced so two
        // timers never update ElapsedTime at once. DispatcherTimer ticks on the dispatcher of the
        // thread that creates it, so this method belongs on the UI thread.
        _stopwatch.Restart();
        ElapsedTime = "0.0s";
        _elapsedTimer?.Stop();
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _elapsedTimer.Tick += (_, _) => ElapsedTime = FormatElapsed(_stopwatch.Elapsed);
        _elapsedTimer.Start();
    }

    /// <summary>
    /// Stops and stores elapsed time display.
    /// </summary>
    private void StopElapsedTracking()
    {
        _elapsedTimer?.Stop();
        _stopwatch.Stop();
        // Writes the final value once after stopping, because the timer no longer ticks.
        ElapsedTime = FormatElapsed(_stopwatch.Elapsed);
    }

    /// <summary>
    /// Formats elapsed time for compact display (seconds or minutes).
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        // At one minute or more, whole minutes and seconds are shown: 75.4 s gives TotalMinutes
        // 1.26, so "1m 15s". Below a minute, one decimal is shown: 42.37 s gives "42.4s".
        if (elapsed.TotalMinutes >= 1)
        {
            return $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
        }

        return $"{elapsed.TotalSeconds:F1}s";
    }

    /// <summary>
    /// Copies failure entries appended to the live progress list since the last call into <see cref="FailedItems"/>.
    /// </summary>
    private void AppendFailedItemsFromLiveProgressList(IReadOnlyList<FailedItemInfo> liveList)
    {
        // The cursor persists between calls, so only entries appended since the last call are
        // copied. MaybeFoldCompletedInnerProgressSegment resets it to 0, and rows shown earlier
        // are then skipped by the dedupe keys.
        while (_importProgressFailedItemsCursor < liveList.Count)
        {
            AddSingleFailedImportRow(liveList[_importProgressFailedItemsCursor++]);
        }
    }

    /// <summary>
    /// Appends failed item rows to <see cref="FailedItems"/> without clearing entries already shown.
    /// </summary>
    private void MergeFailedRowsFromInfos(IEnumerable<FailedItemInfo> failedItems)
    {
        foreach (var failed in failedItems)
        {
            AddSingleFailedImportRow(failed);
        }
    }

    /// <summary>
    /// Adds a single failed row, deduping by <c>(SheetName, RowNumber)</c>.
    /// </summary>
    private void AddSingleFailedImportRow(FailedItemInfo failed)
    {
        ArgumentNullException.ThrowIfNull(failed);
        // A null sheet name is keyed as empty. A duplicate key returns early, so neither
        // FailedItems nor the resume failure set changes.
        var key = (failed.SheetName ?? string.Empty, failed.RowNumber);
        if (!_failedImportDedupeKeys.Add(key))
        {
            return;
        }

        var (businessKey, hasBusinessKey) = ExtractBusinessKey(failed.ItemData);
        FailedItems.Add(new FailedItemRow
        {
            RowNumber = failed.RowNumber,
            SheetName = failed.SheetName,
            BusinessKey = businessKey,
            HasBusinessKey = hasBusinessKey,
            ErrorMessage = failed.ErrorMessage
        });

        // Track this failure in the resume state so a resumed pass skips it.
        if (failed.RowNumber > 0 && !string.IsNullOrEmpty(failed.SheetName))
        {
            _resumeFailedItemKeys.Add(new SuccessfulItemKey(failed.SheetName!, failed.RowNumber));
        }
    }

    private (string BusinessKey, bool HasBusinessKey) ExtractBusinessKey(Dictionary<string, object> itemData)
    {
        // Without configured key columns every row shows "(empty)" with HasBusinessKey false.
        var keyColumns = _wizardData.BusinessImportOptions?.BusinessKeyColumns?.ToList();
        if (keyColumns == null || !keyColumns.Any())
        {
            return ("(empty)", false);
        }

        var keyParts = new List<string>();

        // Missing, null or whitespace values are skipped. Key columns A and B with values "X" and
        // "Y" give "X | Y"; with "X" and null they give "X". Rows with different gaps can
        // therefore display the same key.
        foreach (var column in keyColumns)
        {
            if (itemData.TryGetValue(column, out var value) &&
                value != null && !string.IsNullOrWhiteSpace(value.ToString()))
            {
                keyParts.Add(value.ToString()!);
            }
        }

        return keyParts.Count > 0 ? (string.Join(" | ", keyParts), true) : ("(empty)", false);
    }

    /// <summary>
    /// Clears the totals last reported by the current import segment.
    /// </summary>
    private void ResetProgressSegmentTracking()
    {
        // Unlike the fold, this also clears the remembered batch count, so the next report is
        // treated as the start of a first segment.
        _lastProgressSegmentSuccessful = 0;
        _lastProgressSegmentFailed = 0;
        _lastProgressSegmentInserts = 0;
        _lastProgressSegmentUpdates = 0;
        _lastReportedTotalBatches = 0;
    }

    /// <summary>
    /// Adds the current segment's totals to the baselines and starts a fresh segment.
    /// </summary>
    private void FoldCurrentProgressSegmentIntoBaseline()
    {
        // A segment with all-zero totals adds nothing. Since the fold zeroes the segment totals
        // afterwards, a second call in a row is also a no-op and nothing is counted twice.
        if (_lastProgressSegmentSuccessful == 0
            && _lastProgressSegmentFailed == 0
            && _lastProgressSegmentInserts == 0
            && _lastProgressSegmentUpdates == 0)
        {
            return;
        }

        _segmentBaselineSuccessful += _lastProgressSegmentSuccessful;
        _segmentBaselineFailed += _lastProgressSegmentFailed;
        _segmentBaselineInserts += _lastProgressSegmentInserts;
        _segmentBaselineUpdates += _lastProgressSegmentUpdates;
        _lastProgressSegmentSuccessful = 0;
        _lastProgressSegmentFailed = 0;
        _lastProgressSegmentInserts = 0;
        _lastProgressSegmentUpdates = 0;
    }

    /// <summary>
    /// Detects that a new inner segment started (first batch, different batch count, lower totals)
    /// and folds the previous segment into the baselines.
    /// </summary>
    private void MaybeFoldCompletedInnerProgressSegment(ImportProgressInfo progress)
    {
        // A fold needs all four conditions: the first batch, a previously seen batch count, a
        // different batch count, and fewer processed items than before. If the last segment
        // reported 8 batches with 400 successes and 10 failures, a new report of batch 1 of 3 with
        // 50 processed gives 50 < 410 and folds. A report with the same batch count never folds,
        // even when its counts drop.
        if (progress.CurrentBatch != 1)
        {
            return;
        }

        if (_lastReportedTotalBatches == 0)
        {
            return;
        }

        if (progress.TotalBatches == _lastReportedTotalBatches)
        {
            return;
        }

        var reportedProcessed = progress.TotalSuccessfulItems + progress.TotalFailedItems;
        var previousProcessed = _lastProgressSegmentSuccessful + _lastProgressSegmentFailed;
        if (reportedProcessed >= previousProcessed)
        {
            return;
        }

        FoldCurrentProgressSegmentIntoBaseline();
        // The next copy from the live failure list starts again at index 0; rows already shown are
        // filtered by the dedupe keys.
        _importProgressFailedItemsCursor = 0;
    }

    private static bool IsInnerBatchProgress(ImportProgressInfo progress)
    {
        // Reports with a zero or negative TotalBatches count as not coming from batched
        // processing.
        return progress.TotalBatches > 0;
    }

    /// <summary>
    /// Remembers the cumulative totals reported by the current segment.
    /// </summary>
    private void UpdateProgressSegmentTrackers(ImportProgressInfo progress)
    {
        // Reports without a positive batch number leave the trackers untouched. The totals are
        // cumulative within a segment, so they replace the trackers rather than being added to
        // them.
        if (progress.CurrentBatch <= 0)
        {
            return;
        }

        _lastProgressSegmentSuccessful = progress.TotalSuccessfulItems;
        _lastProgressSegmentFailed = progress.TotalFailedItems;
        _lastProgressSegmentInserts = progress.TotalInserts;
        _lastProgressSegmentUpdates = progress.TotalUpdates;
        _lastReportedTotalBatches = progress.TotalBatches;
    }

    /// <summary>
    /// Shows the baselines plus the current segment's totals.
    /// </summary>
    private void ApplyProgressTotalsFromBaselines(ImportProgressInfo progress)
    {
        // Displayed totals are folded baselines plus the live cumulative totals, e.g. baseline 410
        // successes plus 50 reported shows 460.
        TotalSuccessfulItems = _segmentBaselineSuccessful + progress.TotalSuccessfulItems;
        TotalFailedItems = _segmentBaselineFailed + progress.TotalFailedItems;
        TotalInserts = _segmentBaselineInserts + progress.TotalInserts;
        TotalUpdates = _segmentBaselineUpdates + progress.TotalUpdates;
    }

    /// <summary>
    /// Folds the last segment and shows the final totals.
    /// </summary>
    private void FinalizeProgressTotalsFromBaselines()
    {
        FoldCurrentProgressSegmentIntoBaseline();
        TotalSuccessfulItems = _segmentBaselineSuccessful;
        // Failures show the larger of the folded count and the resume failure set, so a failure
        // recorded in that set still counts when this run's totals are lower.
        TotalFailedItems = Math.Max(_segmentBaselineFailed, _resumeFailedItemKeys.Count);
        TotalInserts = _segmentBaselineInserts;
        TotalUpdates = _segmentBaselineUpdates;
    }

    /// <summary>
    /// Executes the import with progress tracking
    /// </summary>
    [RelayCommand]
    private async Task StartImportAsync()
    {
        try
        {
            // With ConfigureAwait(false) the continuation may run off the UI thread, which is why
            // the property changes below go through Dispatcher.Invoke.
            if (!await CheckImportFilesReadableAsync().ConfigureAwait(false))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusMessage = "Close the listed files in the other program, then click Reload files.";
                });
                return;
            }

            // Disable button and set UI state
            Application.Current.Dispatcher.Invoke(() =>
            {
                CanStartImport = false;
                StatusMessage = "Starting Import...";
            });

            // Small delay to allow UI to update before starting import
            await Task.Delay(100);

            // Call ExecuteImportAsync which handles all the import logic
            await ExecuteImportAsync();
        }
        catch (Exception ex)
        {
            // Only exceptions that escape ExecuteImportAsync land here; the button is re-enabled
            // so the user can retry.
            _logger.LogError(ex, "Error starting import");
            Application.Current.Dispatcher.Invoke(() =>
            {
                CanStartImport = true;
                StatusMessage = "Error starting import. Please try again.";
            });
        }
    }

    /// <summary>
    /// Resume unfinished imports from the prior session, skipping rows that were already
    /// handled. Sets <see cref="_isResuming"/> before starting the import.
    /// </summary>
    [RelayCommand]
    private async Task ResumeImportAsync()
    {
        // The flag is set before StartImportAsync so the import run sees it as a resume. It is
        // reset in finally so that a failing start cannot leave later fresh starts treated as
        // resumes.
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
    /// Re-checks that the import files are readable and, if so, reruns the Step 7 readiness pass.
    /// </summary>
    [RelayCommand]
    private async Task ReloadImportFilesAsync()
    {
        // Clears the resume state, failure rows with their dedupe keys and every counter, so the
        // reloaded files start from a fresh run. The signature-keyed data caches are left as they
        // are.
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

        // The readiness pass runs only when the files can be opened; otherwise the counters stay
        // at zero.
        if (await CheckImportFilesReadableAsync().ConfigureAwait(false))
        {
            await RunStep7ReadinessAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks for confirmation first; only a Yes result (DialogResult true) cancels the token source,
    /// and the null-conditional call does nothing when no source exists. The import itself ends
    /// later, and IsCancellingImport marks the waiting state meanwhile.
    /// </summary>
    [RelayCommand]
    private void StopImport()
    {
        try
        {
            _logger.LogInformation("User requested to stop import");

            // Show confirmation dialog using Telerik's RadWindow.Confirm directly (not MessageBox)
            var parameters = new DialogParameters
            {
                Content = "Are you sure you want to stop the import?",
                Closed = (_, args) =>
                {
                    if (args.DialogResult == true)
                    {
                        _cancellationTokenSource?.Cancel();

                        // Update UI to show cancellation in progress
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusMessage = "Cancelling import...";
                            IsCancellingImport = true;
                        });
                    }
                    else
                    {
                        _logger.LogInformation("Import stop cancelled by user");
                    }
                }
            };
            // Applies the app's dialog styling to the parameters before the confirmation is shown.
            ConfirmationDialogFactory.ApplyAppChrome(parameters);
            RadWindow.Confirm(parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling import");
        }
    }

    /// <summary>
    /// Returns a copy of the analysis without rows that already succeeded or failed in the prior run.
    /// </summary>
    private BusinessKeyAnalysisResult FilterAnalysisExcludingResumeSucceeded(BusinessKeyAnalysisResult source)
    {
        // Rows are matched by the bucket's sheet name and their Excel row number. Items without a
        // row number are always kept because they cannot match a stored key.
        Dictionary<string, List<ItemInfo>> Filter(Dictionary<string, List<ItemInfo>> bucket)
        {
            var filtered = new Dictionary<string, List<ItemInfo>>(bucket.Count);
            foreach (var (sheet, items) in bucket)
            {
                filtered[sheet] = items
                    .Where(it => it.ExcelRowNumber is not { } rowNumber
                        || (!_resumeSucceededItemKeys.Contains(new SuccessfulItemKey(sheet, rowNumber))
                            && !_resumeFailedItemKeys.Contains(new SuccessfulItemKey(sheet, rowNumber))))
                    .ToList();
            }

            return filtered;
        }

        // Only the new, matching and missing-key buckets are filtered; in-file duplicates and
        // their total are copied unchanged.
        var newItems = Filter(source.NewItems);
        var matchingItems = Filter(source.MatchingItems);
        var missingKeyItems = Filter(source.MissingKeyItems);
        // TotalExcelItems becomes this remaining count. For example, 100 new items, of which 20
        // succeeded and 5 failed in the prior run, leave 75.
        var remainingCount = newItems.Values.Sum(v => v.Count)
            + matchingItems.Values.Sum(v => v.Count)
            + missingKeyItems.Values.Sum(v => v.Count);

        _logger.LogInformation(
            "Resume filter: skipping {SkippedCount} item(s) that succeeded on the prior run; {Remaining} item(s) remain to process.",
            _resumeSucceededItemKeys.Count,
            remainingCount);

        return new BusinessKeyAnalysisResult
        {
            NewItems = newItems,
            MatchingItems = matchingItems,
            MissingKeyItems = missingKeyItems,
            InFileDuplicateItems = source.InFileDuplicateItems,
            TotalExistingItems = source.TotalExistingItems,
            TotalMatchingItems = matchingItems.Values.Sum(v => v.Count),
            TotalNewItems = newItems.Values.Sum(v => v.Count),
            TotalMissingKeyItems = missingKeyItems.Values.Sum(v => v.Count),
            TotalInFileDuplicateItems = source.TotalInFileDuplicateItems,
            TotalExcelItems = remainingCount,
            SiteId = source.SiteId,
            ListId = source.ListId,
            Warnings = source.Warnings
        };
    }
}
