/*
 * Reads import source files through the file service, reshapes the parsed sheets in memory, and
 * writes their rows to a SharePoint list over Microsoft Graph in batches. Parsed data moves as a
 * dictionary from sheet key to columns and items. ImportMergeMappedSourceFilesAsync parses each
 * path, renames columns through that file's mapping, and merges the sheets into one dictionary.
 * The row-range and row-cap methods then trim the items, and
 * ImportExcelDataToSharePointListBatchAsync sends what is left. ApplyExcelColumnMappings and
 * ApplyMaxTotalImportRows change the dictionaries they are given in place. During a batch import,
 * one ImportProgressInfo object is updated and passed to the callback again and again.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.File;
using Telrenor.SharePointImport.Graph;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Import
{
    /// <summary>
    /// Handles SharePoint list operations using Microsoft Graph API
    /// </summary>
    public partial class ImportService : IImportService
    {
        private readonly IAuthenticationService _authenticationService;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Parses CSV and Excel sources; the two Import*FileAsync methods hand their work straight
        /// to it.
        /// </summary>
        private readonly IFileService _fileService;
        private readonly ILogger<ImportService> _logger;

        /// <summary>Named <see cref="HttpClient"/> for Graph discovery probes only (not per-batch import POSTs).</summary>
        private const string MicrosoftGraphClientName = "MicrosoftGraph";

        /// <summary>
        /// Base used to build Graph request URLs, such as the site search in GetSiteIdsRawAsync.
        /// </summary>
        private const string MicrosoftGraphV1Base = "https://graph.microsoft.com/v1.0";

        /// <summary>Cache list schema across batches; columns change rarely and Graph does not need a per-batch GET.</summary>
        private const int ListColumnsCacheTtlSeconds = 60;

        /// <summary>
        /// Each value pairs an expiry time with a column list. Ordinal comparison keeps ids that
        /// differ only in case as separate entries, and ConcurrentDictionary lets overlapping
        /// imports read and write it without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<string, (DateTime ExpiresAt, List<ColumnInfo> Columns)> _listColumnsCache =
            new(StringComparer.Ordinal);

        public ImportService(
            IAuthenticationService authenticationService,
            IHttpClientFactory httpClientFactory,
            IFileService fileService,
            ILogger<ImportService> logger)
        {
            // Each dependency is null-checked, so a missing registration fails when the service is
            // built rather than on first use.
            _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Joins the ids with the U+001F unit separator so that pairs like ("ab","c") and
        /// ("a","bc") give different keys, as long as neither id contains that character.
        /// </summary>
        private static string BuildListColumnsCacheKey(string siteId, string listId) =>
            siteId + "\u001F" + listId;

        public void InvalidateListColumnsCache(string siteId, string listId)
        {
            // Blank ids are ignored rather than rejected, so callers may invalidate without
            // checking first.
            if (string.IsNullOrWhiteSpace(siteId) || string.IsNullOrWhiteSpace(listId))
            {
                return;
            }

            // TryRemove on a key that is absent does nothing, so repeated invalidation is
            // harmless.
            _ = _listColumnsCache.TryRemove(BuildListColumnsCacheKey(siteId, listId), out _);
        }

        /// <summary>Defensive copy so batch writable columns are not the same reference as a newly fetched list (avoids ambiguity if the list is mutated).</summary>
        private static List<ColumnInfo> CloneColumnInfos(IReadOnlyList<ColumnInfo> source) =>
            source.Select(c => new ColumnInfo
            {
                Name = c.Name,
                DisplayName = c.DisplayName,
                Type = c.Type,
                DataType = c.DataType,
                Required = c.Required,
                ReadOnly = c.ReadOnly,
                Id = c.Id,
                IsRequired = c.IsRequired,
                Description = c.Description,
                DefaultValue = c.DefaultValue,
                CanBeDeleted = c.CanBeDeleted,
                IsSystemColumn = c.IsSystemColumn
            }).ToList();

        public Task<Dictionary<string, ListColumnsAndItemsResult>> ImportExcelFileAsync(string excelFilePath)
        {
            return _fileService.ImportExcelFileAsync(excelFilePath);
        }

        public Task<Dictionary<string, ListColumnsAndItemsResult>> ImportCSVFileAsync(string csvFilePath)
        {
            return _fileService.ImportCSVFileAsync(csvFilePath);
        }

        /// <inheritdoc />
        public async Task<Dictionary<string, ListColumnsAndItemsResult>> ImportMergeMappedSourceFilesAsync(
            IReadOnlyList<string> paths,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? columnMappingsByImportFilePath,
            Action<ImportFileReadProgress>? fileProgress = null)
        {
            // A null or empty path list is rejected before any file is read.
            if (paths == null || paths.Count == 0)
            {
                throw new ArgumentException("At least one import file path is required.", nameof(paths));
            }

            var merged = new Dictionary<string, ListColumnsAndItemsResult>(StringComparer.Ordinal);
            var usedKeys = new HashSet<string>(StringComparer.Ordinal);

            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                if (string.IsNullOrWhiteSpace(path))
                {
                    // A blank path throws partway through the loop, and the merged data built so
                    // far is discarded with the exception.
                    throw new ArgumentException("Import path cannot be null or empty.", nameof(paths));
                }

                // Progress is reported before each file is parsed, with a 1-based position; the
                // second of three files reports (2, 3, path).
                fileProgress?.Invoke(new ImportFileReadProgress(
                    i + 1,
                    paths.Count,
                    path
                ));

                // The extension check ignores case, so ".CSV" goes to the CSV parser; every other
                // extension, including none, goes to the Excel parser.
                var parsed = string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase)
                    ? await ImportCSVFileAsync(path).ConfigureAwait(false)
                    : await ImportExcelFileAsync(path).ConfigureAwait(false);

                IReadOnlyDictionary<string, string>? mapping = null;
                // Both sides are normalised with NormalizeImportPathForLookup and compared
                // ignoring case, so two spellings of one file still match. The first matching
                // entry wins, and the scan is linear for each file.
                if (columnMappingsByImportFilePath is { Count: > 0 })
                {
                    var pathKey = ImportSourceMergeUtilities.NormalizeImportPathForLookup(path);
                    foreach (var kvp in columnMappingsByImportFilePath)
                    {
                        if (string.Equals(ImportSourceMergeUtilities.NormalizeImportPathForLookup(kvp.Key), pathKey,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            mapping = kvp.Value;
                            break;
                        }
                    }
                }

                // With no mapping, or an empty one, the parsed columns and fields keep their
                // source headers.
                if (mapping is { Count: > 0 })
                {
                    ApplyExcelColumnMappings(parsed, mapping);
                }

                // usedKeys is shared by every iteration, so the merge step sees each key already
                // taken by earlier files; the file index and path are passed along with it.
                ImportSourceMergeUtilities.MergeSheetsInto(merged, parsed, i, path, usedKeys);
            }

            return merged;
        }

        /// <inheritdoc />
        public void ApplyExcelColumnMappings(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            IReadOnlyDictionary<string, string> excelHeaderToSharePointFieldKey)
        {
            // Null or empty sheets, or an empty mapping, return without logging or changing
            // anything.
            if (excelData == null || excelData.Count == 0)
            {
                return;
            }

            if (excelHeaderToSharePointFieldKey == null || excelHeaderToSharePointFieldKey.Count == 0)
            {
                return;
            }

            // Example: mapping {"Cust":"Title","Note":""} over columns Cust, Note and Extra
            // removes Note and Extra, renames Cust to Title, and leaves each item with only a
            // Title field.
            foreach (var sheet in excelData)
            {
                var listData = sheet.Value;
                // Columns with a blank name, left out of the mapping or mapped to a blank target
                // ("Do not import") are dropped, so they never reach the list.
                listData.Columns.RemoveAll(column => string.IsNullOrWhiteSpace(column.Name) ||
                    !excelHeaderToSharePointFieldKey.TryGetValue(column.Name, out var target) ||
                    string.IsNullOrWhiteSpace(target));

                // Header lookups use the mapping dictionary's own comparer, so the caller decides
                // whether matching is case-sensitive.
                foreach (var column in listData.Columns)
                {
                    // DisplayName is overwritten with the same key as Name.
                    if (!string.IsNullOrWhiteSpace(column.Name) &&
                        excelHeaderToSharePointFieldKey.TryGetValue(column.Name, out var mapped) &&
                        !string.IsNullOrWhiteSpace(mapped))
                    {
                        column.Name = mapped;
                        column.DisplayName = mapped;
                    }
                }

                foreach (var item in listData.Items)
                {
                    // The dictionary is rebuilt, not renamed in place, because keys cannot be
                    // changed in place. If a mapped name equals another field's key, whichever is
                    // written later overwrites the earlier value. A field that the mapping leaves
                    // out, or maps to a blank target, is dropped with its column.
                    var newFields = new Dictionary<string, object?>();
                    foreach (var field in item.Fields)
                    {
                        // Items are keyed by field name, so this drops and renames the same
                        // headers that the column pass did.
                        if (excelHeaderToSharePointFieldKey.TryGetValue(field.Key, out var mapped) &&
                            !string.IsNullOrWhiteSpace(mapped))
                        {
                            newFields[mapped] = field.Value;
                        }
                    }

                    item.Fields = newFields;
                }
            }

            // Only the rule count and sheet count are logged, not the individual renames.
            _logger.LogInformation(
                "Applied Excel column mappings ({RuleCount} rules) to {SheetCount} worksheet(s)",
                excelHeaderToSharePointFieldKey.Count,
                excelData.Count);
        }

        /// <inheritdoc />
        public Dictionary<string, ListColumnsAndItemsResult> CloneAndApplyImportRowRange(
            Dictionary<string, ListColumnsAndItemsResult> source,
            BusinessImportOptions options)
        {
            // Trimming runs on the dictionary returned by CloneExcelWorkbookData, not on source;
            // null options leave that result with all its rows.
            var working = CloneExcelWorkbookData(source);
            ApplyImportRowOrdinalRangeInPlace(working, options);
            return working;
        }

        /// <inheritdoc />
        public Dictionary<string, ListColumnsAndItemsResult> CloneImportWorkbook(
            Dictionary<string, ListColumnsAndItemsResult> source)
        {
            // Null is rejected here instead of being passed to the copy routine.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            return CloneExcelWorkbookData(source);
        }

        /// <inheritdoc />
        public Dictionary<string, ListColumnsAndItemsResult> ApplyMaxTotalImportRows(
            Dictionary<string, ListColumnsAndItemsResult> source,
            int? maxTotalRows)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Without a cap, the same instance comes back unchanged.
            if (!maxTotalRows.HasValue)
            {
                return source;
            }

            var cap = maxTotalRows.Value;
            // A cap of zero or less empties every sheet.
            if (cap <= 0)
            {
                foreach (var sheet in source.Values)
                {
                    sheet.Items = new List<ItemInfo>();
                }

                return source;
            }

            // The budget is spent across sheets in dictionary enumeration order. A cap of 50 over
            // sheets of 30, 40 and 10 rows keeps all 30, then the first 20, then none.
            var remaining = cap;
            foreach (var sheet in source.Values)
            {
                var items = sheet.Items;
                if (remaining <= 0)
                {
                    sheet.Items = new List<ItemInfo>();
                    continue;
                }

                // Sheets with null or empty items use none of the budget; a null list stays null.
                if (items == null || items.Count == 0)
                {
                    continue;
                }

                if (items.Count <= remaining)
                {
                    remaining -= items.Count;
                    continue;
                }

                sheet.Items = items.Take(remaining).ToList();
                remaining = 0;
            }

            // Returns the same dictionary it mutated, not a copy.
            return source;
        }

        /// <summary>
        ///     Mutates <paramref name="excelData"/> in place: merged sheets (<see cref="ImportSourceMergeUtilities"/>) use per-file
        ///     <see cref="BusinessImportOptions.ImportRowRangeBySourceFilePath"/> slices; other sheets use workbook range FROM/To.
        /// </summary>
        private static void ApplyImportRowOrdinalRangeInPlace(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            BusinessImportOptions? options)
        {
            // Null options, null data or no sheets leave everything as it is.
            if (options == null || excelData == null || excelData.Count == 0)
            {
                return;
            }

            var perFile = options.ImportRowRangeBySourceFilePath;
            var hasPerFile = perFile != null && perFile.Count > 0;
            Dictionary<string, PerFileImportRowRange>? normalizedPerFile = null;
            // Per-file keys are normalised once and compared ignoring case. Keys that normalise to
            // blank are dropped, and if two keys normalise to the same path, the later one wins.
            if (hasPerFile)
            {
                normalizedPerFile = new Dictionary<string, PerFileImportRowRange>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in perFile!)
                {
                    var n = ImportSourceMergeUtilities.NormalizeImportPathForLookup(kvp.Key);
                    if (!string.IsNullOrWhiteSpace(n))
                    {
                        normalizedPerFile[n] = kvp.Value;
                    }
                }
            }

            // The ordered source paths let TryGetSourcePathFromMergedSheetKey map a merged sheet
            // key back to the file it came from.
            var ordered = options.ImportSourceFilePathsOrdered;
            foreach (var kvp in excelData)
            {
                var data = kvp.Value;
                var items = data.Items;
                // Items must be non-null here, since its Count is read directly.
                var n = items.Count;
                if (n == 0)
                {
                    continue;
                }

                int start;
                int end;
                // A per-file range applies only when the sheet key resolves to a non-blank source
                // path; all other sheets use the workbook-wide range.
                if (hasPerFile &&
                    normalizedPerFile != null &&
                    ImportSourceMergeUtilities.TryGetSourcePathFromMergedSheetKey(kvp.Key, ordered, out var sourcePath) &&
                    !string.IsNullOrWhiteSpace(sourcePath))
                {
                    var pathKey = ImportSourceMergeUtilities.NormalizeImportPathForLookup(sourcePath);
                    if (normalizedPerFile.TryGetValue(pathKey, out var range))
                    {
                        // Ordinals are 1-based and inclusive. A start below 1 is raised to 1, and
                        // an end of zero or less means through the last row.
                        start = Math.Max(1, range.StartOrdinal);
                        end = range.EndOrdinal <= 0 ? n : range.EndOrdinal;
                    }
                    else
                    {
                        // Merged sheet whose source path isn't in the per-file dictionary: use the workbook range.
                        start = Math.Max(1, options.ImportRowRangeStartOrdinal);
                        end = options.ImportRowRangeEndOrdinal <= 0 ? n : options.ImportRowRangeEndOrdinal;
                    }
                }
                else
                {
                    start = Math.Max(1, options.ImportRowRangeStartOrdinal);
                    end = options.ImportRowRangeEndOrdinal <= 0 ? n : options.ImportRowRangeEndOrdinal;
                }

                // The clamps below keep any non-empty sheet at one row or more. With 10 rows,
                // start 15 and end 20 become 10 and 10, so only the last row stays.
                if (start > n)
                {
                    start = n;
                }

                if (end > n)
                {
                    end = n;
                }

                // A reversed range such as start 5, end 2 becomes 5 to 5, a single row.
                if (end < start)
                {
                    end = start;
                }

                // With 10 rows, start 4 and end 0, end becomes 10, so Skip(3).Take(7) keeps rows 4
                // to 10.
                data.Items = items.Skip(start - 1).Take(end - start + 1).ToList();
            }
        }

        private static void SyncBatchImportProgressTotalsAndInvoke(
            ImportProgressInfo progressInfo,
            ImportResult importResult,
            bool isUpdate,
            Action<ImportProgressInfo>? progressCallback)
        {
            // Copies the running totals from the result. The success count goes to TotalUpdates or
            // TotalInserts depending on isUpdate, and the other field is left as it was.
            progressInfo.TotalSuccessfulItems = importResult.TotalSuccessfulItems;
            progressInfo.TotalFailedItems = importResult.TotalFailedItems;
            if (isUpdate)
            {
                progressInfo.TotalUpdates = importResult.TotalSuccessfulItems;
            }
            else
            {
                progressInfo.TotalInserts = importResult.TotalSuccessfulItems;
            }

            progressCallback?.Invoke(progressInfo);
        }

        /// <summary>
        /// Imports Excel data to SharePoint list using batch processing with progress tracking
        /// </summary>
        public async Task<ImportResult> ImportExcelDataToSharePointListBatchAsync(
            Dictionary<string, List<ItemInfo>> itemData,
            IAccessTokenProvider tokenProvider,
            string siteId,
            string listId,
            string? sheetName = null,
            int batchSize = 20,
            bool isUpdate = false,
            Action<ImportProgressInfo>? progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            // Every check below runs before any network call, so bad arguments fail without
            // touching the list.
            if (itemData == null || !itemData.Any())
                throw new ArgumentException("Item data cannot be null or empty", nameof(itemData));
            if (tokenProvider == null)
                throw new ArgumentNullException(nameof(tokenProvider));
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentException("Site ID cannot be null or empty", nameof(siteId));
            if (string.IsNullOrWhiteSpace(listId))
                throw new ArgumentException("List ID cannot be null or empty", nameof(listId));
            // Batches are limited to between 1 and 20 items.
            if (batchSize <= 0 || batchSize > 20)
                throw new ArgumentException("Batch size must be between 1 and 20", nameof(batchSize));

            var importResult = new ImportResult();
            // When sheetName is given, only that sheet is processed, even if it is missing from
            // itemData; otherwise every key is processed in dictionary order.
            var sheetsToProcess = sheetName != null ? new[] { sheetName } : itemData.Keys.ToArray();
            var progressInfo = new ImportProgressInfo
            {
                TotalSheets = sheetsToProcess.Length,
                CurrentSheetIndex = 0
            };

            // Calculate total items across all sheets for overall progress
            var totalItemsAcrossAllSheets = sheetsToProcess.Sum(sheet => itemData.ContainsKey(sheet) ? itemData[sheet].Count : 0);
            // Counts items across sheets so the overall percentage carries over from one sheet to
            // the next.
            var processedItemsAcrossAllSheets = 0;

            foreach (var currentSheetName in sheetsToProcess)
            {
                cancellationToken.ThrowIfCancellationRequested();

                progressInfo.CurrentSheetIndex++;
                progressInfo.CurrentSheetName = currentSheetName;
                progressInfo.ProcessedItemsInCurrentSheet = 0;
                progressInfo.CurrentBatch = 0;

                // A missing sheet gets an error, and no SheetImportResult is added for it.
                if (!itemData.ContainsKey(currentSheetName))
                {
                    importResult.Errors.Add($"Sheet '{currentSheetName}' not found in item data");
                    SyncBatchImportProgressTotalsAndInvoke(progressInfo, importResult, isUpdate, progressCallback);
                    continue;
                }

                var sheetItems = itemData[currentSheetName];
                var sheetResult = new SheetImportResult { SheetName = currentSheetName };
                progressInfo.TotalItemsInCurrentSheet = sheetItems.Count;
                // For example, 45 items with a batch size of 20 gives 3 batches.
                progressInfo.TotalBatches = (int)Math.Ceiling((double)sheetItems.Count / batchSize);

                try
                {
                    progressInfo.StatusMessage = $"Preparing sheet “{currentSheetName}” — reading SharePoint columns...";
                    SyncBatchImportProgressTotalsAndInvoke(progressInfo, importResult, isUpdate, progressCallback);

                    var accessToken = await tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                    // The list's columns are read again for each sheet, although siteId and listId
                    // stay the same for the whole call.
                    var sharePointColumns = await GetListColumnsAsync(accessToken, siteId, listId, false);

                    // Read-only columns are dropped once per sheet, before any batch is built.
                    var writableSharePointColumns = sharePointColumns.Where(c => !c.ReadOnly).ToList();

                    // Process in batches
                    var items = sheetItems.ToList();
                    for (int i = 0; i < items.Count; i += batchSize)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        progressInfo.CurrentBatch++;

                        // The last batch can be short: 45 items split into 20, 20 and 5, and the
                        // last message reads rows 41–45 of 45.
                        var batchItems = items.Skip(i).Take(batchSize).ToList();
                        progressInfo.StatusMessage = $"Sheet “{currentSheetName}” — importing row(s) {i + 1}–{i + batchItems.Count} of {progressInfo.TotalItemsInCurrentSheet}...";
                        // The callback fires here without a totals sync, so it shows the totals
                        // from the previous sync.
                        progressCallback?.Invoke(progressInfo);

                        // Process batch with retry logic (token refreshed here for long-running sheets)
                        var currentAccessToken = await tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                        await ProcessBatchWithRetryAsync(
                            currentAccessToken,
                            siteId,
                            listId,
                            batchItems,
                            writableSharePointColumns,
                            sheetResult,
                            importResult,
                            currentSheetName,
                            progressInfo,
                            isUpdate,
                            progressCallback,
                            cancellationToken);

                        // Update progress after batch
                        progressInfo.ProcessedItemsInCurrentSheet += batchItems.Count;
                        processedItemsAcrossAllSheets += batchItems.Count;
                        progressInfo.CurrentSheetProgressPercentage = (double)progressInfo.ProcessedItemsInCurrentSheet / progressInfo.TotalItemsInCurrentSheet * 100;
                        // Neither division can be by zero: this line runs only inside a batch, so
                        // the current sheet and the overall total each have at least one item.
                        progressInfo.OverallProgressPercentage = (double)processedItemsAcrossAllSheets / totalItemsAcrossAllSheets * 100;

                        SyncBatchImportProgressTotalsAndInvoke(progressInfo, importResult, isUpdate, progressCallback);
                    }

                    progressInfo.StatusMessage = $"Finished sheet “{currentSheetName}”.";
                    SyncBatchImportProgressTotalsAndInvoke(progressInfo, importResult, isUpdate, progressCallback);
                }
                catch (OperationCanceledException)
                {
                    // The cancellation is reported and then rethrown, so this sheet's result is
                    // not added and the failed-item distribution below never runs.
                    progressInfo.StatusMessage = $"Stopped while importing sheet “{currentSheetName}”.";
                    SyncBatchImportProgressTotalsAndInvoke(progressInfo, importResult, isUpdate, progressCallback);
                    throw;
                }
                catch (Exception ex)
                {
                    // ProcessBatchWithRetryAsync has already added its own message to sheetResult,
                    // so one failure can leave two entries here. Processing then goes on with the
                    // next sheet.
                    sheetResult.Errors.Add($"Error processing sheet '{currentSheetName}': {ex.Message}");
                    importResult.Errors.Add($"Error processing sheet '{currentSheetName}': {ex.Message}");
                    progressInfo.StatusMessage = $"Problem in sheet “{currentSheetName}”: {ex.Message}";
                    SyncBatchImportProgressTotalsAndInvoke(progressInfo, importResult, isUpdate, progressCallback);
                }

                // Added even when the sheet stopped partway, so the batches that did succeed still
                // count.
                importResult.SheetResults.Add(sheetResult);
            }

            // Append all failed items to ImportResult.AllFailedItems
            if (progressInfo.FailedItems.Any())
            {
                // Failed items collect on the shared progress object across all sheets and are
                // copied into the result only here, at the end.
                importResult.AllFailedItems.AddRange(progressInfo.FailedItems);

                // Also distribute failed items to their respective SheetResults
                foreach (var failedItem in progressInfo.FailedItems)
                {
                    // Matched by sheet name; the first SheetImportResult with that name receives
                    // the item.
                    var sheetResult = importResult.SheetResults.FirstOrDefault(s => s.SheetName == failedItem.SheetName);
                    if (sheetResult != null)
                    {
                        sheetResult.FailedItemsDetails.Add(failedItem);
                    }
                }
            }

            progressInfo.StatusMessage = "Import finished.";
            // Forced to 100 even when sheets were skipped or failed.
            progressInfo.OverallProgressPercentage = 100;
            SyncBatchImportProgressTotalsAndInvoke(progressInfo, importResult, isUpdate, progressCallback);

            return importResult;
        }

        private async Task ProcessBatchWithRetryAsync(
            string accessToken,
            string siteId,
            string listId,
            List<ItemInfo> batchItems,
            List<ColumnInfo> writableSharePointColumns,
            SheetImportResult sheetResult,
            ImportResult importResult,
            string sheetName,
            ImportProgressInfo progressInfo,
            bool isUpdate,
            Action<ImportProgressInfo>? progressCallback,
            CancellationToken cancellationToken)
        {
            // Attempts run from 0 to 3, which allows up to four calls with waits of 1, 2 and 4
            // seconds (2^attempt) between them.
            var maxRetries = 3;
            var attempt = 0;

            while (attempt <= maxRetries)
            {
                try
                {
                    await ProcessBatchAsync(
                        accessToken,
                        siteId,
                        listId,
                        batchItems,
                        writableSharePointColumns,
                        sheetName,
                        sheetResult,
                        progressInfo,
                        importResult,
                        isUpdate,
                        progressCallback,
                        cancellationToken);
                    break; // Success, exit retry loop
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (HttpRequestException httpEx) when (httpEx.Message.Contains("429") || httpEx.Message.Contains("503"))
                {
                    // Rate limit or service unavailable - check if we should retry
                    if (attempt == maxRetries)
                    {
                        // Only exceptions whose message text contains "429" or "503" reach this
                        // block; on the fourth attempt the error is recorded and rethrown.
                        sheetResult.Errors.Add($"Batch processing failed for sheet '{sheetName}' after {maxRetries} retries: {httpEx.Message}");
                        throw;
                    }

                    // Calculate exponential backoff delay
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    Console.WriteLine($"Rate limit hit for sheet '{sheetName}', attempt {attempt + 1}/{maxRetries + 1}. Waiting {delay.TotalSeconds} seconds before retry...");
                    // The wait honours cancellation. Because it runs inside the catch block, a
                    // cancelled wait throws straight out of the method.
                    await Task.Delay(delay, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Other exceptions - don't retry
                    sheetResult.Errors.Add($"Batch processing failed for sheet '{sheetName}': {ex.Message}");
                    // Other failures are recorded once and rethrown at once, with no further
                    // attempts.
                    throw;
                }

                // The counter advances only after a retryable failure, since success leaves the
                // loop through break.
                attempt++;
            }
        }

        /// <summary>
        /// Enumerates the ids of all SharePoint sites visible to the caller (paged Graph site search).
        /// </summary>
        public async Task<List<string>> GetSiteIdsRawAsync(string accessToken)
        {
            // Disposed at the end of the method. The bearer header is set on this client instance,
            // not on the factory.
            using var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            try
            {
                // The site search uses the wildcard query and CancellationToken.None, so this call
                // cannot be cancelled.
                var rows = await GetAllODataRowsAsync<GraphSiteSearchItem>(
                        httpClient,
                        $"{MicrosoftGraphV1Base}/sites?search=*",
                        CancellationToken.None)
                    .ConfigureAwait(false);

                // Null or empty ids are removed, and duplicates that differ only in case collapse
                // to the first one seen.
                return rows
                    .Select(r => r.Id)
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Cast<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so callers still see the original
                // exception.
                _logger.LogWarning(ex, "Failed to enumerate SharePoint sites from Graph /sites?search=* (paged).");
                throw;
            }
        }
    }
}
