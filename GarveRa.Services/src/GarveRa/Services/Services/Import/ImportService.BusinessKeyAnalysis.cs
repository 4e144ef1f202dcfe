/*
 * Classifies rows from spreadsheet sheets against existing SharePoint list items by a composite
 * business key. It validates the inputs and, unless told otherwise, the access token, then loads
 * the list items and columns or uses preloaded copies, maps the chosen key columns to internal
 * names and applies the in-file duplicate policy to the source data before any matching. Existing
 * items are indexed by key in a case-insensitive dictionary, and each row is field-processed,
 * given defaults, keyed and sorted per sheet into matching, new or missing-key. Matched rows are
 * trimmed for update and carry the SharePoint item ID, while rows that throw are kept as new items
 * with a warning. Progress goes to an optional callback, and any failure is logged by category and
 * rethrown.
 */
using System.Text.Json;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Lists.Item.Items;
using Microsoft.Kiota.Abstractions;
using Telrenor.SharePointImport.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Services.Services.Import
{
    /// <summary>
    /// Service responsible for importing data from various file formats into SharePoint lists
    /// </summary>
    public partial class ImportService : IImportService
    {
        /// <summary>
        /// Analyzes business keys to identify matching and new items
        /// </summary>
        /// <param name="excelData">Dictionary of Excel sheets with column and item data</param>
        /// <param name="accessToken">SharePoint access token</param>
        /// <param name="siteId">SharePoint site ID</param>
        /// <param name="listId">SharePoint list ID</param>
        /// <param name="businessKeyColumns">Columns to use for business key matching</param>
        /// <param name="importOptions">Import options (including in-file duplicate policy and type conversion settings)</param>
        /// <returns>Business key analysis result containing classified items</returns>
        public async Task<BusinessKeyAnalysisResult> AnalyzeBusinessKeysAsync(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            string accessToken,
            string siteId,
            string listId,
            List<string> businessKeyColumns,
            BusinessImportOptions importOptions,
            IReadOnlyList<ItemInfo>? preloadedSharePointListItems = null,
            IReadOnlyList<ColumnInfo>? preloadedListColumns = null,
            bool assumeAccessTokenAlreadyValidated = false,
            Action<int, int>? analysisProgressCallback = null)
        {
            // Wraps the optional callback so every progress report in the method goes through one
            // place.
            void ReportAnalysisProgress(int processedItems, int totalItems)
            {
                // The total is raised to at least 1 so the callback never receives a zero
                // denominator; when deduplication leaves no rows, the start and final reports both
                // arrive as (0, 1) instead of (0, 0).
                analysisProgressCallback?.Invoke(processedItems, Math.Max(totalItems, 1));
            }

            // Times the whole call, including validation and retrieval; it is stopped on success
            // before the summary log and in the catch block before the error log.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            _logger.LogInformation("Starting business key analysis for site: {SiteId}, list: {ListId} with {BusinessKeyColumnCount} business key columns",
                siteId, listId, businessKeyColumns?.Count ?? 0);

            // The validation throws below sit inside this try, so an ArgumentException is logged
            // once where it is raised and again by the catch block before it is rethrown.
            try
            {
                // Validate input parameters
                if (excelData == null || !excelData.Any())
                {
                    _logger.LogError("Excel data is null or empty");
                    throw new ArgumentException("Excel data cannot be null or empty", nameof(excelData));
                }

                // Whitespace-only values are rejected as well as null and empty ones.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    _logger.LogError("Access token is null or empty");
                    throw new ArgumentException("Access token cannot be null or empty", nameof(accessToken));
                }

                if (string.IsNullOrWhiteSpace(siteId))
                {
                    _logger.LogError("Site ID is null or empty");
                    throw new ArgumentException("Site ID cannot be null or empty", nameof(siteId));
                }

                if (string.IsNullOrWhiteSpace(listId))
                {
                    _logger.LogError("List ID is null or empty");
                    throw new ArgumentException("List ID cannot be null or empty", nameof(listId));
                }

                // The earlier start log uses a null-conditional count because it runs before this
                // check.
                if (businessKeyColumns == null || !businessKeyColumns.Any())
                {
                    _logger.LogError("Business key columns is null or empty");
                    throw new ArgumentException("Business key columns cannot be null or empty", nameof(businessKeyColumns));
                }

                // Log input data summary
                var totalExcelItems = excelData.Values.Sum(sheet => sheet.Items.Count);
                // These counts are taken before the in-file duplicate policy runs; totalExcelItems
                // is recomputed afterwards because that step can remove rows from excelData.
                var totalExcelColumns = excelData.Values.Sum(sheet => sheet.Columns.Count);

                _logger.LogInformation("Processing {SheetCount} sheets with {TotalItems} items and {TotalColumns} columns",
                    excelData.Count, totalExcelItems, totalExcelColumns);
                _logger.LogInformation("Business key columns: {BusinessKeyColumns}", string.Join(", ", businessKeyColumns));

                // Validate token only when caller validates once for the whole import
                if (!assumeAccessTokenAlreadyValidated && !await _authenticationService.ValidateTokenAsync(accessToken))
                {
                    _logger.LogError("Invalid access token provided");
                    throw new UnauthorizedAccessException("Invalid access token");
                }

                // The token check above is skipped when the caller reports it has already
                // validated the token, so a batch of analyses can share one validation.
                List<ItemInfo> sharepointListItems;

                if (preloadedSharePointListItems != null)
                {
                    _logger.LogDebug("Using preloaded SharePoint list items for business key analysis");
                    // The preloaded rows are copied into a new list owned by this call, whether
                    // the caller passed a List or another read-only collection.
                    sharepointListItems = preloadedSharePointListItems is List<ItemInfo> existingList
                        ? new List<ItemInfo>(existingList)
                        : preloadedSharePointListItems.ToList();
                    // No retrieval happened on this path, so zero milliseconds is logged to keep
                    // the message shape the same as the fetch branch.
                    _logger.LogInformation("Retrieved {SharePointItemCount} existing items from SharePoint list in {RetrievalTime}ms",
                        sharepointListItems.Count, 0L);
                }
                else
                {
                    // Every field is fetched, not only the key columns: a matched item must carry
                    // the values the import would replace, so that existing values can be kept.
                    _logger.LogDebug("Retrieving SharePoint list items with all their fields");
                    var sharepointStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    sharepointListItems = await GetListItemsByColumnsAsync(
                        accessToken, siteId, listId, null, true);
                    sharepointStopwatch.Stop();

                    _logger.LogInformation("Retrieved {SharePointItemCount} existing items from SharePoint list in {RetrievalTime}ms",
                        sharepointListItems.Count, sharepointStopwatch.ElapsedMilliseconds);
                }

                // Get SharePoint list columns - needed to map display names to internal names
                List<ColumnInfo> sharepointListColumns;
                // Records the time spent on columns from whichever branch runs, so the single log
                // after the branches can report it.
                long columnRetrievalMs = 0;

                // An empty preloaded column list is treated like no list at all, and the columns
                // are fetched.
                if (preloadedListColumns != null && preloadedListColumns.Count > 0)
                {
                    var cloneStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    sharepointListColumns = CloneColumnInfos(preloadedListColumns);
                    cloneStopwatch.Stop();
                    columnRetrievalMs = cloneStopwatch.ElapsedMilliseconds;
                    _logger.LogDebug("Using preloaded SharePoint list columns for business key analysis");
                }
                else
                {
                    _logger.LogDebug("Retrieving SharePoint list columns for column name mapping");
                    var sharepointStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    sharepointListColumns = await GetListColumnsAsync(accessToken, siteId, listId, true);
                    sharepointStopwatch.Stop();
                    columnRetrievalMs = sharepointStopwatch.ElapsedMilliseconds;
                }

                _logger.LogInformation("Retrieved {ColumnCount} columns from SharePoint list in {ColumnRetrievalTime}ms",
                    sharepointListColumns.Count, columnRetrievalMs);

                // These warnings only feed the log line below; they are not copied into
                // result.Warnings.
                var columnNameWarnings = new List<string>();

                // Map display names to internal names for business key columns
                var mappedKeyColumns = new List<string>();

                // mappedKeyColumns keeps the same order as businessKeyColumns, and that order
                // fixes the order of parts in every business key built later, for SharePoint items
                // and source rows alike.
                foreach (var keyColumn in businessKeyColumns)
                {
                    var mappedColumnName = GetColumnNameByDisplayName(sharepointListColumns, keyColumn);
                    mappedKeyColumns.Add(mappedColumnName);

                    // A name returned unchanged is taken to mean no list column matched; the
                    // unchanged name is still added, so the key keeps one part per selected
                    // column.
                    if (mappedColumnName != keyColumn)
                    {
                        _logger.LogDebug("Mapped business key column '{DisplayName}' to internal name '{InternalName}'",
                            keyColumn, mappedColumnName);
                    }
                    else
                    {
                        _logger.LogWarning("Business key column '{ColumnName}' not found in SharePoint list columns", keyColumn);
                        columnNameWarnings.Add($"Column '{keyColumn}' not found in SharePoint list");
                    }
                }

                if (columnNameWarnings.Any())
                {
                    _logger.LogWarning("Column mapping warnings: {Warnings}", string.Join("; ", columnNameWarnings));
                }

                // Only the existing-item count and identifiers are set now; per-sheet collections
                // and totals are filled as the analysis proceeds.
                var result = new BusinessKeyAnalysisResult
                {
                    TotalExistingItems = sharepointListItems.Count,
                    SiteId = siteId,
                    ListId = listId
                };

                // A null options object falls back to defaults so the duplicate policy, field
                // processing and default values below always have settings to read.
                var businessOpts = importOptions ?? new BusinessImportOptions();

                // Collapse duplicate business keys within the merged Excel dataset before matching (affects match counts, panel rows, and import input)
                var removedInFileDuplicates = ApplyInFileDuplicatePolicyToExcelData(
                    excelData,
                    businessOpts,
                    sharepointListColumns,
                    mappedKeyColumns);

                // Removed rows are copied into the result under the same keys the policy step
                // returned, so callers can show what was dropped.
                foreach (var kvp in removedInFileDuplicates)
                {
                    result.InFileDuplicateItems[kvp.Key] = kvp.Value;
                }

                // This count stays outside TotalExcelItems, which is computed later only from the
                // three classified categories.
                result.TotalInFileDuplicateItems = removedInFileDuplicates.Values.Sum(list => list.Count);
                if (result.TotalInFileDuplicateItems > 0)
                {
                    _logger.LogInformation(
                        "Removed {RemovedCount} import row(s) due to duplicate business keys across merged source data (policy: {Policy}).",
                        result.TotalInFileDuplicateItems,
                        businessOpts.InFileDuplicateHandling);
                }

                // Calculate total Excel items across all sheets (post-deduplication workload)
                totalExcelItems = excelData.Values.Sum(sheet => sheet.Items.Count);

                _logger.LogInformation("Starting business key analysis for {TotalItems} Excel items against {SharePointItemCount} SharePoint items",
                    totalExcelItems, sharepointListItems.Count);
                // Sends the starting report with the post-deduplication total, so the callback's
                // scale matches the rows actually analysed.
                ReportAnalysisProgress(0, totalExcelItems);

                // Pre-build business key to SharePoint item lookup for O(1) matching per Excel row
                var sharepointBusinessKeyMap = new Dictionary<string, ItemInfo>(
                    sharepointListItems.Count,
                    StringComparer.OrdinalIgnoreCase);
                // When two existing items produce the same key, ignoring case, the first one in
                // retrieval order is kept and later ones can never be matched; items with an
                // incomplete key are left out, so no source row can match them.
                foreach (var existingItem in sharepointListItems)
                {
                    var keyForItem = DataProcessingUtility.CreateBusinessKey(existingItem.Fields, mappedKeyColumns);
                    if (DataProcessingUtility.IsBusinessKeyComplete(keyForItem)
                        && !sharepointBusinessKeyMap.ContainsKey(keyForItem))
                    {
                        sharepointBusinessKeyMap[keyForItem] = existingItem;
                    }
                }

                // Analyze each sheet
                var analysisStopwatch = System.Diagnostics.Stopwatch.StartNew();
                // totalProcessedItems counts every row visited, whatever its outcome, and drives
                // the periodic progress log and callback below.
                var totalProcessedItems = 0;
                var totalMatchingItems = 0;
                var totalNewItems = 0;
                var totalMissingKeyItems = 0;
                var totalErrorItems = 0;
                var sheetIndex = 0;

                // Sheets are processed in the dictionary's enumeration order, which also sets the
                // sheet index shown in the logs.
                foreach (var sheetData in excelData)
                {
                    sheetIndex++;
                    // Each sheet gets its own lists and error count, so the result can be broken
                    // down by sheet name.
                    var sheetStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    var sheetMatchingItems = new List<ItemInfo>();
                    var sheetNewItems = new List<ItemInfo>();
                    var sheetMissingKeyItems = new List<ItemInfo>();
                    var sheetErrors = 0;

                    _logger.LogInformation("Processing sheet {CurrentSheet}/{TotalSheets}: '{SheetName}' with {ItemCount} items",
                        sheetIndex, excelData.Count, sheetData.Key, sheetData.Value.Items.Count);

                    foreach (var excelItem in sheetData.Value.Items)
                    {
                        totalProcessedItems++;

                        // Each row has its own try, so a failing row is recorded and the rest of
                        // the sheet still gets analysed.
                        try
                        {
                            // Process Excel item fields for business key analysis
                            var processedItem = ProcessItemFields(excelItem, sharepointListColumns, businessOpts);
                            // Defaults fill empty fields here, as the pre-import validation applies them.
                            processedItem.Fields = DataProcessingUtility.ApplyDefaultValues(processedItem.Fields, businessOpts.DefaultValues, true)!;

                            // Map selected column names to actual column names for this sheet
                            var mappedColumns = new List<string>();
                            var columnMappingIssues = new List<string>();

                            // The selected key columns are resolved against this sheet's own
                            // column names, because sheets can spell a column differently from the
                            // list's internal name.
                            for (int i = 0; i < mappedKeyColumns.Count; i++)
                            {
                                var selectedColumnName = mappedKeyColumns[i];
                                // Spaces are removed and letters lowered on both sides, so an
                                // internal name "ProjectCode" matches a sheet column named
                                // "Project Code" (both become "projectcode").
                                var normalizedSelectedName = selectedColumnName.Replace(" ", "").ToLowerInvariant();

                                // Look for matching column in this sheet
                                var matchingSheetColumn = sheetData.Value.Columns.FirstOrDefault(col =>
                                    col.Name.Replace(" ", "").ToLowerInvariant() == normalizedSelectedName);

                                if (matchingSheetColumn != null)
                                {
                                    // The sheet's spelling is used so the key is read from the
                                    // field names the row actually carries.
                                    mappedColumns.Add(matchingSheetColumn.Name);
                                }
                                else
                                {
                                    // Fallback to selected column name if no match found
                                    mappedColumns.Add(selectedColumnName);
                                    // With no sheet column found, the internal name is used
                                    // directly; the key part then depends on whether the processed
                                    // fields contain that name.
                                    columnMappingIssues.Add($"Excel column for '{selectedColumnName}' not found, using fallback");
                                }
                            }

                            if (columnMappingIssues.Any())
                            {
                                _logger.LogDebug("Column mapping issues for item in sheet '{SheetName}': {Issues}",
                                    sheetData.Key, string.Join("; ", columnMappingIssues));
                            }

                            // Create business key from mapped columns
                            var businessKey = DataProcessingUtility.CreateBusinessKey(processedItem.Fields, mappedColumns);

                            // Check if business key is complete from ALL sources
                            if (!DataProcessingUtility.IsBusinessKeyComplete(businessKey))
                            {
                                // Missing business key - store as separate category for user to select replacement
                                sheetMissingKeyItems.Add(processedItem);
                                // Rows with an incomplete key are neither matched nor treated as
                                // new; they are kept apart so a replacement key can be chosen for
                                // them.
                                totalMissingKeyItems++;

                                _logger.LogDebug("Incomplete business key for item in sheet '{SheetName}': '{BusinessKey}'",
                                    sheetData.Key, businessKey);
                                // Skipping to the next row here also skips the periodic progress
                                // check at the end of the loop body for this row.
                                continue;
                            }

                            // The lookup is case-insensitive because the map was built with
                            // OrdinalIgnoreCase, so "abc-1" in the file matches "ABC-1" in the
                            // list.
                            if (sharepointBusinessKeyMap.TryGetValue(businessKey, out var matchingSharePointItem))
                            {
                                // Item exists - this is a matching item
                                // Filter fields to exclude issues (Title, empty columns)
                                var filteredItem = FilterFieldsForUpdate(processedItem, matchingSharePointItem, businessOpts);
                                // The ID is set on the filtered copy after filtering, so the later
                                // update targets the matched SharePoint item.
                                filteredItem.Id = matchingSharePointItem.Id; // Preserve the SharePoint item ID for updates
                                sheetMatchingItems.Add(filteredItem);
                                totalMatchingItems++;

                                _logger.LogDebug("Found matching SharePoint item for business key '{BusinessKey}' in sheet '{SheetName}'",
                                    businessKey, sheetData.Key);
                            }
                            else
                            {
                                // Item doesn't exist - this is a new item
                                sheetNewItems.Add(processedItem);
                                totalNewItems++;

                                _logger.LogDebug("New item with business key '{BusinessKey}' in sheet '{SheetName}'",
                                    businessKey, sheetData.Key);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The message goes into result.Warnings so the caller can see which
                            // sheet had failing rows.
                            var errorMessage = $"Error processing business key for item in sheet '{sheetData.Key}': {ex.Message}";
                            result.Warnings.Add(errorMessage);
                            _logger.LogWarning(ex, "Error processing business key for item in sheet '{SheetName}': {ErrorMessage}",
                                sheetData.Key, ex.Message);

                            // Add to new items for processing (import will handle individual item errors)
                            sheetNewItems.Add(excelItem);
                            // The raw, unprocessed row is added as a new item, and it is counted
                            // both as new and as an error, so it is still sent to the import,
                            // which handles item errors on its own.
                            sheetErrors++;
                            totalErrorItems++;
                            totalNewItems++;
                        }

                        // Log progress for large datasets
                        if (totalExcelItems > 1000 && totalProcessedItems % 500 == 0)
                        {
                            // Only runs when there are more than 1000 rows, every 500 processed;
                            // with 2500 rows, reports come at 500, 1000, 1500, 2000 and 2500, the
                            // first being 20.0%.
                            var progressPercentage = (double)totalProcessedItems / totalExcelItems * 100;
                            _logger.LogInformation("Business key analysis progress: {Progress:F1}% ({ProcessedItems}/{TotalItems} items processed)",
                                progressPercentage, totalProcessedItems, totalExcelItems);
                            ReportAnalysisProgress(totalProcessedItems, totalExcelItems);
                        }
                    }

                    sheetStopwatch.Stop();

                    _logger.LogInformation("Sheet '{SheetName}' analysis completed in {ProcessingTime}ms. " +
                        "Matching: {MatchingCount}, New: {NewCount}, Missing keys: {MissingKeyCount}, Errors: {ErrorCount}",
                        sheetData.Key, sheetStopwatch.ElapsedMilliseconds, sheetMatchingItems.Count,
                        sheetNewItems.Count, sheetMissingKeyItems.Count, sheetErrors);

                    // Every sheet gets an entry in all three collections, even an empty list, so
                    // consumers can index any sheet name without a missing-key check.
                    result.MatchingItems[sheetData.Key] = sheetMatchingItems;
                    result.NewItems[sheetData.Key] = sheetNewItems;
                    result.MissingKeyItems[sheetData.Key] = sheetMissingKeyItems;
                }

                // Sends a final 100% report even when the periodic check never fired, as happens
                // with 1000 rows or fewer.
                ReportAnalysisProgress(totalExcelItems, totalExcelItems);
                analysisStopwatch.Stop();
                stopwatch.Stop();

                // Calculate totals
                result.TotalMatchingItems = result.MatchingItems.Values.Sum(items => items.Count);
                // Rows that failed during analysis are included here because they were added to
                // the new items.
                result.TotalNewItems = result.NewItems.Values.Sum(items => items.Count);
                result.TotalMissingKeyItems = result.MissingKeyItems.Values.Sum(items => items.Count);
                // This total covers only classified rows, so rows removed by the in-file duplicate
                // policy are not part of it.
                result.TotalExcelItems = result.TotalMatchingItems + result.TotalNewItems + result.TotalMissingKeyItems;

                // Calculate percentages
                var matchingPercentage = result.TotalExcelItems > 0 ? (double)result.TotalMatchingItems / result.TotalExcelItems * 100 : 0;
                // Each percentage is guarded against a zero total, so an empty dataset logs 0%
                // instead of dividing by zero.
                var newPercentage = result.TotalExcelItems > 0 ? (double)result.TotalNewItems / result.TotalExcelItems * 100 : 0;
                var missingKeyPercentage = result.TotalExcelItems > 0 ? (double)result.TotalMissingKeyItems / result.TotalExcelItems * 100 : 0;

                _logger.LogInformation("Business key analysis completed in {TotalTime}ms (analysis: {AnalysisTime}ms)",
                    stopwatch.ElapsedMilliseconds, analysisStopwatch.ElapsedMilliseconds);

                _logger.LogInformation("Analysis results: {TotalExcelItems} Excel items processed against {TotalExistingItems} SharePoint items",
                    result.TotalExcelItems, result.TotalExistingItems);

                _logger.LogInformation("Item classification: {MatchingItems} matching ({MatchingPercentage:F1}%), " +
                    "{NewItems} new ({NewPercentage:F1}%), {MissingKeyItems} missing keys ({MissingKeyPercentage:F1}%)",
                    result.TotalMatchingItems, matchingPercentage,
                    result.TotalNewItems, newPercentage,
                    result.TotalMissingKeyItems, missingKeyPercentage);

                // The error count is only logged here; the per-row details already sit in
                // result.Warnings.
                if (totalErrorItems > 0)
                {
                    _logger.LogWarning("Encountered {ErrorCount} errors during business key analysis. Check warnings for details.",
                        totalErrorItems);
                }

                if (result.Warnings.Any())
                {
                    _logger.LogWarning("Business key analysis completed with {WarningCount} warnings", result.Warnings.Count);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Stopped here as well as on success, so the error log reports how long the call
                // ran before failing.
                stopwatch.Stop();

                _logger.LogError(ex, "Error occurred during business key analysis for site: {SiteId}, list: {ListId} after {ElapsedTime}ms. " +
                    "Error: {ErrorMessage}",
                    siteId, listId, stopwatch.ElapsedMilliseconds, ex.Message);

                // Log specific error details for common issues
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
                else if (ex is ArgumentException)
                {
                    _logger.LogError("Invalid argument - check site ID, list ID, and business key column configurations");
                }
                else if (ex is InvalidOperationException)
                {
                    _logger.LogError("Invalid operation - check business key column mappings and data integrity");
                }

                // A bare throw rethrows the same exception with its original stack trace after the
                // category hint has been logged.
                throw;
            }
        }
    }
}
