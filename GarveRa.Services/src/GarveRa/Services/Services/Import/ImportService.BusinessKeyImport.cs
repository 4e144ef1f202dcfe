/*
 * Runs the write phase of a business-key import. It takes rows already grouped per sheet into
 * missing-key, new and matching groups. It sends each group to
 * ImportExcelDataToSharePointListBatchAsync according to the two policies in
 * BusinessImportOptions, and merges every call's counts, errors, sheet results and failed items
 * into one ImportResult. Missing-key rows go first, then new rows, then matching rows, so a
 * FailImport decision stops the run before anything is written. Failures inside the processing
 * stages come back as a result with Failed set, while argument errors and cancellation reach the
 * caller as exceptions. Progress reaches the caller through one shared ImportProgressInfo that is
 * updated and re-sent at each stage.
 */
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using System.Linq;

namespace GarveRa.Services.Services.Import;

/// <summary>
/// Service for importing data to SharePoint lists using Microsoft Graph API
/// </summary>
public partial class ImportService : IImportService
{
    /// <summary>
    /// Processes a BusinessKeyAnalysisResult and handles new items, matching items, and missing key items based on the specified policies.
    /// </summary>
    /// <param name="businessKeyAnalysis">Business key analysis result containing categorized items</param>
    /// <param name="tokenProvider">Authentication provider for SharePoint access</param>
    /// <param name="batchSize">Number of items to process per batch (1-20)</param>
    /// <param name="importOptions">Business import options with missing key and duplicate policies</param>
    /// <param name="progressCallback">Optional progress callback for UI updates</param>
    /// <param name="cancellationToken">Cancellation token for graceful cancellation</param>
    /// <returns>Comprehensive import result with detailed warnings and failed items</returns>
    public async Task<ImportResult> ProcessBusinessKeyAnalysisAsync(
        BusinessKeyAnalysisResult businessKeyAnalysis,
        IAccessTokenProvider tokenProvider,
        int batchSize = 20,
        BusinessImportOptions importOptions = null,
        Action<ImportProgressInfo> progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Started before validation so that the elapsed time logged by either catch block covers
        // the whole call, including a failure in the checks below.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The null-conditional access is needed because this log runs before the null check; a
        // null argument logs empty site and list identifiers and then fails validation.
        _logger.LogInformation("Starting business key analysis processing for site: {SiteId}, list: {ListId}",
            businessKeyAnalysis?.SiteId, businessKeyAnalysis?.ListId);

        // This outer try only logs and rethrows. Validation errors and anything thrown before the
        // inner try reach the caller. Errors inside the inner try are turned into a failed result
        // and never get here.
        try
        {
            // Comprehensive parameter validation with detailed logging
            if (businessKeyAnalysis == null)
            {
                _logger.LogError("Business key analysis result is null");
                throw new ArgumentNullException(nameof(businessKeyAnalysis));
            }

            if (tokenProvider == null)
            {
                _logger.LogError("Token provider is null");
                throw new ArgumentNullException(nameof(tokenProvider));
            }

            // Both 1 and 20 are accepted, and 20 is also the default; values such as 0 or 21 are
            // rejected before any work starts, and the exception passes through the outer catch,
            // which logs it again and rethrows.
            if (batchSize <= 0 || batchSize > 20)
            {
                _logger.LogError("Invalid batch size: {BatchSize}. Must be between 1 and 20", batchSize);
                throw new ArgumentException("Batch size must be between 1 and 20", nameof(batchSize));
            }

            // Set default import options if none provided
            importOptions ??= new BusinessImportOptions();

            // Log analysis summary
            var totalNewItems = businessKeyAnalysis.NewItems.Values.Sum(items => items.Count);
            // Each group maps a sheet to its list of rows, so a total sums list lengths across
            // sheets; for example two sheets with 3 and 4 new rows give 7. A null dictionary would
            // throw here, outside the inner try, and be rethrown.
            var totalMatchingItems = businessKeyAnalysis.MatchingItems.Values.Sum(items => items.Count);
            var totalMissingKeyItems = businessKeyAnalysis.MissingKeyItems.Values.Sum(items => items.Count);
            // This total covers only the three groups; in-file duplicates are not added to it.
            var totalItems = totalNewItems + totalMatchingItems + totalMissingKeyItems;

            _logger.LogInformation("Processing business key analysis with {TotalItems} items: {NewItems} new, {MatchingItems} matching, {MissingKeyItems} missing keys",
                totalItems, totalNewItems, totalMatchingItems, totalMissingKeyItems);

            // Logged after the default has been applied, so a null options argument shows the
            // values of a fresh BusinessImportOptions.
            _logger.LogInformation("Import options: MissingKeyPolicy={MissingKeyPolicy}, DuplicatePolicy={DuplicatePolicy}, BatchSize={BatchSize}",
                importOptions.MissingKeyHandling, importOptions.DuplicatePolicy, batchSize);

            // Track cumulative results
            var cumulativeResult = new ImportResult();

            // Track duplicates identified in source data (will be skipped)
            cumulativeResult.TotalInFileDuplicateSkips = businessKeyAnalysis.TotalInFileDuplicateItems;
            // In-file duplicates are counted twice in the result: once in their own field and once
            // in TotalSkips, which later also collects rows skipped by either policy.
            cumulativeResult.TotalSkips += businessKeyAnalysis.TotalInFileDuplicateItems;
            if (businessKeyAnalysis.TotalInFileDuplicateItems > 0)
            {
                _logger.LogInformation(
                    "In-file duplicate policy excluded {Count} import row(s) before processing.",
                    businessKeyAnalysis.TotalInFileDuplicateItems);
            }

            // Initialize progress tracking
            var progressInfo = new ImportProgressInfo
            {
                TotalSheets = businessKeyAnalysis.NewItems.Count + businessKeyAnalysis.MatchingItems.Count,
                CurrentSheetIndex = 0
            };

            // Process missing key items based on MissingKeyPolicy
            try
            {
                // Missing-key rows are handled before new and matching rows. Because of this
                // order, FailImport stops the run before any insert or update has been sent.
                // Every sheet has an entry, empty or not, so only sheets holding rows count.
                if (businessKeyAnalysis.MissingKeyItems.Values.Any(items => items.Count > 0))
                {
                    // Recounted from the same dictionary as totalMissingKeyItems, so the two
                    // values agree.
                    var missingKeyItemCount = businessKeyAnalysis.MissingKeyItems.Values.Sum(items => items.Count);
                    _logger.LogInformation("Processing {MissingKeyItemCount} items with missing business keys using policy: {MissingKeyPolicy}",
                        missingKeyItemCount, importOptions.MissingKeyHandling);

                    // This stopwatch is stopped and reported only in the InsertAnyway branch.
                    var missingKeyStopwatch = System.Diagnostics.Stopwatch.StartNew();

                    // A policy value without a case below matches nothing, so the missing-key rows
                    // are then neither skipped, counted nor sent.
                    switch (importOptions.MissingKeyHandling)
                    {
                        case MissingKeyPolicy.FailImport:
                            if (missingKeyItemCount > 0)
                            {
                                _logger.LogError("Import failed due to MissingKeyPolicy.FailImport: {MissingKeyItemCount} items with missing business keys",
                                    missingKeyItemCount);
                                cumulativeResult.Failed = true;
                                // The inner catch below handles this exception. It records the
                                // message, sets Failed again and returns the result, so the caller
                                // receives a failed ImportResult instead of this exception.
                                throw new InvalidOperationException($"Import failed: Found {missingKeyItemCount} items with missing or incomplete business keys. Policy is set to FailImport.");
                            }
                            _logger.LogInformation("No missing key items found, continuing with import");
                            break;

                        case MissingKeyPolicy.SkipRow:
                            _logger.LogInformation("Skipping {MissingKeyItemCount} items with missing business keys based on MissingKeyPolicy.SkipRow",
                                missingKeyItemCount);

                            // Count skipped items
                            cumulativeResult.TotalSkips += missingKeyItemCount;
                            // The skip notice goes into Errors, so the final summary logs its
                            // errors warning even when no row failed.
                            cumulativeResult.Errors.Add($"Skipped {missingKeyItemCount} items with missing or incomplete business keys based on MissingKeyPolicy.SkipRow");

                            _logger.LogInformation("Skipped {SkippedCount} items with missing business keys", missingKeyItemCount);
                            break;

                        case MissingKeyPolicy.InsertAnyway:
                            _logger.LogInformation("Processing {MissingKeyItemCount} items with missing business keys as new items",
                                missingKeyItemCount);

                            // Status is sent before the batch call, and the same callback is also
                            // handed to the batch method.
                            progressInfo.StatusMessage = "Adding rows that don't have a business key...";
                            progressCallback?.Invoke(progressInfo);

                            // Missing-key rows are sent with the same arguments as the new-row
                            // call below, update flag false included, and their successes are
                            // counted as inserts.
                            var missingKeyResult = await ImportExcelDataToSharePointListBatchAsync(
                                businessKeyAnalysis.MissingKeyItems,
                                tokenProvider,
                                businessKeyAnalysis.SiteId,
                                businessKeyAnalysis.ListId,
                                null,
                                batchSize,
                                false,
                                progressCallback,
                                cancellationToken);

                            missingKeyStopwatch.Stop();
                            _logger.LogInformation("Missing key items processing completed in {ProcessingTime}ms. Successful: {SuccessfulCount}, Failed: {FailedCount}",
                                missingKeyStopwatch.ElapsedMilliseconds, missingKeyResult.TotalSuccessfulItems, missingKeyResult.TotalFailedItems);

                            cumulativeResult.TotalSuccessfulItems += missingKeyResult.TotalSuccessfulItems;
                            cumulativeResult.TotalFailedItems += missingKeyResult.TotalFailedItems;
                            cumulativeResult.TotalInserts += missingKeyResult.TotalSuccessfulItems;
                            cumulativeResult.Errors.AddRange(missingKeyResult.Errors);
                            // Each batch call appends its own sheet results, so a sheet whose rows
                            // fall into several groups can appear more than once in SheetResults.
                            cumulativeResult.SheetResults.AddRange(missingKeyResult.SheetResults);
                            cumulativeResult.AllFailedItems.AddRange(missingKeyResult.AllFailedItems);
                            break;
                    }
                }
                else
                {
                    _logger.LogInformation("No items with missing business keys found");
                }

                // Process new items (items that don't match existing records)
                if (businessKeyAnalysis.NewItems.Any())
                {
                    // The check above is true as soon as the dictionary holds any sheet entry,
                    // even one with no rows, unlike the row-based check for missing keys, so this
                    // stage can run with a total of zero.
                    _logger.LogInformation("Processing {NewItemCount} new items (items that don't match existing records)", totalNewItems);

                    progressInfo.StatusMessage = "Adding new items to SharePoint...";
                    progressCallback?.Invoke(progressInfo);

                    var newItemsStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // Runs after the missing-key stage, so when FailImport stops the run or the
                    // missing-key batch call throws, these rows are never sent.
                    var newItemsResult = await ImportExcelDataToSharePointListBatchAsync(
                        businessKeyAnalysis.NewItems,
                        tokenProvider,
                        businessKeyAnalysis.SiteId,
                        businessKeyAnalysis.ListId,
                        null,
                        batchSize,
                        false,
                        progressCallback,
                        cancellationToken);

                    newItemsStopwatch.Stop();
                    _logger.LogInformation("New items processing completed in {ProcessingTime}ms. Successful: {SuccessfulCount}, Failed: {FailedCount}",
                        newItemsStopwatch.ElapsedMilliseconds, newItemsResult.TotalSuccessfulItems, newItemsResult.TotalFailedItems);

                    cumulativeResult.TotalSuccessfulItems += newItemsResult.TotalSuccessfulItems;
                    cumulativeResult.TotalFailedItems += newItemsResult.TotalFailedItems;
                    // Each success added in this method goes into exactly one of TotalInserts or
                    // TotalUpdates as well as TotalSuccessfulItems.
                    cumulativeResult.TotalInserts += newItemsResult.TotalSuccessfulItems;
                    cumulativeResult.Errors.AddRange(newItemsResult.Errors);
                    cumulativeResult.SheetResults.AddRange(newItemsResult.SheetResults);
                    cumulativeResult.AllFailedItems.AddRange(newItemsResult.AllFailedItems);
                }
                else
                {
                    _logger.LogInformation("No new items to process");
                }

                // Process matching items based on DuplicatePolicy
                if (businessKeyAnalysis.MatchingItems.Any())
                {
                    // As with new items, the check above tests for sheet entries, not rows.
                    _logger.LogInformation("Processing {MatchingItemCount} matching items using policy: {DuplicatePolicy}",
                        totalMatchingItems, importOptions.DuplicatePolicy);

                    var matchingItemsStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // A duplicate policy without a case here leaves matching rows unsent and
                    // uncounted.
                    switch (importOptions.DuplicatePolicy)
                    {
                        case DuplicateRecordPolicy.UpdateExisting:
                            _logger.LogInformation("Updating {MatchingItemCount} existing items", totalMatchingItems);

                            progressInfo.StatusMessage = "Updating existing items in SharePoint...";
                            progressCallback?.Invoke(progressInfo);

                            // Only this call passes true for the update flag; every other batch
                            // call in this method passes false.
                            var updateResult = await ImportExcelDataToSharePointListBatchAsync(
                                businessKeyAnalysis.MatchingItems,
                                tokenProvider,
                                businessKeyAnalysis.SiteId,
                                businessKeyAnalysis.ListId,
                                null,
                                batchSize,
                                true, // Enable update mode
                                progressCallback,
                                cancellationToken);

                            matchingItemsStopwatch.Stop();
                            _logger.LogInformation("Matching items update completed in {ProcessingTime}ms. Successful: {SuccessfulCount}, Failed: {FailedCount}",
                                matchingItemsStopwatch.ElapsedMilliseconds, updateResult.TotalSuccessfulItems, updateResult.TotalFailedItems);

                            cumulativeResult.TotalSuccessfulItems += updateResult.TotalSuccessfulItems;
                            cumulativeResult.TotalFailedItems += updateResult.TotalFailedItems;
                            // Successes here count as updates, not inserts.
                            cumulativeResult.TotalUpdates += updateResult.TotalSuccessfulItems;
                            cumulativeResult.Errors.AddRange(updateResult.Errors);
                            cumulativeResult.SheetResults.AddRange(updateResult.SheetResults);
                            cumulativeResult.AllFailedItems.AddRange(updateResult.AllFailedItems);
                            break;

                        case DuplicateRecordPolicy.Skip:
                            _logger.LogInformation("Skipping {MatchingItemCount} existing items based on DuplicatePolicy.Skip", totalMatchingItems);

                            // Count skipped items
                            var skippedCount = businessKeyAnalysis.MatchingItems.Values.Sum(items => items.Count);
                            cumulativeResult.TotalSkips += skippedCount;
                            // Like the missing-key skip, this notice lands in Errors and triggers
                            // the errors warning in the summary.
                            cumulativeResult.Errors.Add($"Skipped {skippedCount} existing items based on DuplicatePolicy.Skip");

                            _logger.LogInformation("Skipped {SkippedCount} existing items", skippedCount);
                            break;

                        case DuplicateRecordPolicy.CreateNew:
                            _logger.LogInformation("Creating {MatchingItemCount} matching items as new items", totalMatchingItems);

                            progressInfo.StatusMessage = "Adding matching rows as new items...";
                            progressCallback?.Invoke(progressInfo);

                            var createNewResult = await ImportExcelDataToSharePointListBatchAsync(
                                businessKeyAnalysis.MatchingItems,
                                tokenProvider,
                                businessKeyAnalysis.SiteId,
                                businessKeyAnalysis.ListId,
                                null,
                                batchSize,
                                false, // Create new items, don't update existing
                                progressCallback,
                                cancellationToken);

                            matchingItemsStopwatch.Stop();
                            _logger.LogInformation("Matching items creation completed in {ProcessingTime}ms. Successful: {SuccessfulCount}, Failed: {FailedCount}",
                                matchingItemsStopwatch.ElapsedMilliseconds, createNewResult.TotalSuccessfulItems, createNewResult.TotalFailedItems);

                            cumulativeResult.TotalSuccessfulItems += createNewResult.TotalSuccessfulItems;
                            cumulativeResult.TotalFailedItems += createNewResult.TotalFailedItems;
                            // Matching rows sent under CreateNew are counted as inserts, the same
                            // as new rows.
                            cumulativeResult.TotalInserts += createNewResult.TotalSuccessfulItems;
                            cumulativeResult.Errors.AddRange(createNewResult.Errors);
                            cumulativeResult.SheetResults.AddRange(createNewResult.SheetResults);
                            cumulativeResult.AllFailedItems.AddRange(createNewResult.AllFailedItems);
                            break;
                    }
                }
                else
                {
                    _logger.LogInformation("No matching items to process");
                }

                stopwatch.Stop();

                // Calculate summary statistics
                var totalProcessed = cumulativeResult.TotalSuccessfulItems + cumulativeResult.TotalFailedItems;
                // Rates use only rows that reached a batch call, and skips are left out. For
                // example, 8 successes and 2 failures give 80.0% and 20.0%. With nothing
                // processed, both rates stay 0, which avoids a division by zero.
                var successRate = totalProcessed > 0 ? (cumulativeResult.TotalSuccessfulItems * 100.0) / totalProcessed : 0;
                var failureRate = totalProcessed > 0 ? (cumulativeResult.TotalFailedItems * 100.0) / totalProcessed : 0;

                _logger.LogInformation("Business key analysis processing completed in {TotalTime}ms", stopwatch.ElapsedMilliseconds);
                _logger.LogInformation("Final import results: {TotalSuccessfulItems} successful, {TotalFailedItems} failed, {TotalSkips} skipped",
                    cumulativeResult.TotalSuccessfulItems, cumulativeResult.TotalFailedItems, cumulativeResult.TotalSkips);
                _logger.LogInformation("Operation breakdown: {TotalInserts} inserts, {TotalUpdates} updates",
                    cumulativeResult.TotalInserts, cumulativeResult.TotalUpdates);
                _logger.LogInformation("Success rate: {SuccessRate:F1}%, Failure rate: {FailureRate:F1}%",
                    successRate, failureRate);

                if (cumulativeResult.Errors.Any())
                {
                    // The count includes skip notices and messages copied from the batch results,
                    // not only real failures.
                    _logger.LogWarning("Import completed with {ErrorCount} errors", cumulativeResult.Errors.Count);
                }

                if (cumulativeResult.AllFailedItems.Any())
                {
                    _logger.LogWarning("Import completed with {FailedItemCount} failed items", cumulativeResult.AllFailedItems.Count);
                }

                // Update progress
                progressInfo.StatusMessage = "Import finished.";
                // Only this path sets the percentage to 100; the error path below sends its
                // message but leaves the percentage as it was.
                progressInfo.OverallProgressPercentage = 100;
                progressCallback?.Invoke(progressInfo);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown; the outer catch then passes it on without
                // the critical-error log.
                stopwatch.Stop();
                _logger.LogWarning("Business key analysis processing was cancelled by user after {ElapsedTime}ms", stopwatch.ElapsedMilliseconds);
                cumulativeResult.Errors.Add("Import was cancelled by user");
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception from the three stages ends here, including the FailImport
                // exception and anything thrown by a batch call. It is logged and turned into a
                // failed result instead of being rethrown.
                stopwatch.Stop();
                _logger.LogError(ex, "Error occurred during business key analysis processing after {ElapsedTime}ms. Error: {ErrorMessage}",
                    stopwatch.ElapsedMilliseconds, ex.Message);

                // Log specific details for common error scenarios
                if (ex is UnauthorizedAccessException)
                {
                    _logger.LogError("Access denied - verify SharePoint permissions and access token validity");
                }
                else if (ex is HttpRequestException)
                {
                    _logger.LogError("Network error - check connectivity to SharePoint and Microsoft Graph API");
                }
                else if (ex is TimeoutException)
                {
                    _logger.LogError("Request timeout - SharePoint or Microsoft Graph API may be slow or unavailable");
                }
                else if (ex is InvalidOperationException)
                {
                    // The FailImport exception is an InvalidOperationException, so it is also
                    // logged with this hint.
                    _logger.LogError("Invalid operation - check business key analysis configuration and data integrity");
                }
                else if (ex is ArgumentException)
                {
                    _logger.LogError("Invalid argument - check batch size and import options configuration");
                }

                cumulativeResult.Errors.Add($"Error processing business key analysis: {ex.Message}");
                // Totals gathered before the failure stay in the result, so the caller sees what
                // earlier stages wrote together with Failed set.
                cumulativeResult.Failed = true;
                progressInfo.StatusMessage = $"Error: {ex.Message}";
                // The callback receives the error text in the shared progress object before the
                // result is returned.
                progressCallback?.Invoke(progressInfo);
            }

            // Reached both after normal completion and after the inner catch has recorded a
            // failure.
            return cumulativeResult;
        }
        catch (OperationCanceledException)
        {
            // Caught ahead of the general handler below so that cancellation is not logged as a
            // critical error.
            throw;
        }
        catch (Exception ex)
        {
            // Only exceptions raised outside the inner try get here, mainly validation errors and
            // failures while totalling the groups. They are logged and rethrown unchanged.
            stopwatch.Stop();
            _logger.LogError(ex, "Critical error in ProcessBusinessKeyAnalysisAsync after {ElapsedTime}ms. Error: {ErrorMessage}",
                stopwatch.ElapsedMilliseconds, ex.Message);
            throw;
        }
    }
}
