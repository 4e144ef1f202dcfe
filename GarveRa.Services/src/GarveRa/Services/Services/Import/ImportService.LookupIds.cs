/*
 * Rewrites the text in lookup-column cells of imported sheet data as SharePoint lookup item IDs,
 * using Microsoft Graph. The main method checks its inputs and gets the target list's columns,
 * either preloaded or fetched. It keeps the non-system lookup columns, and for each one asks Graph
 * for its source list and source column. ReadLookupSourceValueMapAsync then pages through that
 * source list to build a case-insensitive map from value to item ID. Finally every item of every
 * sheet is walked, each field key is matched to a lookup column with IsLookupColumnHeader, and
 * resolved cells are overwritten in place; the same dictionary that came in is returned.
 */
using System.Diagnostics;
using System.Text.Json;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Lists.Item.Items;
using Microsoft.Kiota.Abstractions;
using Telrenor.SharePointImport.Models;
using Array = System.Array;

namespace GarveRa.Services.Services.Import;

public partial class ImportService : IImportService
{
    /// <summary>
    /// Items in excelData are changed in place and the same dictionary is returned. lookupProgress
    /// is called once per lookup column, before that column's mapping is built.
    /// </summary>
    public async Task<Dictionary<string, ListColumnsAndItemsResult>> ConvertLookupStringValuesToLookupIdsAsync(
        string siteId, string listId, Dictionary<string, ListColumnsAndItemsResult> excelData, string accessToken,
        IReadOnlyList<ColumnInfo>? preloadedListColumns = null,
        Action<LookupResolutionProgress>? lookupProgress = null)
    {
        // One stopwatch serves both the success summary and the elapsed time logged in the catch
        // block.
        var totalStopwatch = Stopwatch.StartNew();

        _logger.LogInformation("Starting lookup string values to lookup IDs conversion for site: {SiteId}, list: {ListId}",
            siteId, listId);

        // Validation sits inside the try, so an ArgumentException from these checks is also logged
        // by the catch block before being rethrown.
        try
        {
            // Validate all input parameters
            if (excelData == null || !excelData.Any())
            {
                _logger.LogError("Excel data is null or empty");
                throw new ArgumentException("Excel data cannot be null or empty", nameof(excelData));
            }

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

            // Calculate total items and columns for logging
            var totalItems = excelData.Values.Sum(sheet => sheet.Items.Count);
            // totalItems is reused later as the denominator for progress percentages.
            var totalColumns = excelData.Values.Sum(sheet => sheet.Columns.Count);

            _logger.LogInformation("Processing {SheetCount} sheets with {TotalItems} items and {TotalColumns} columns",
                excelData.Count, totalItems, totalColumns);

            // Step 1: Get SharePoint list columns and identify lookup columns
            _logger.LogDebug("Retrieving SharePoint list columns for site: {SiteId}, list: {ListId}", siteId, listId);
            var columnRetrievalTime = 0L;
            List<ColumnInfo> listColumns;
            // An empty preloaded list is treated like no list and falls through to a Graph fetch;
            // a non-empty one goes through CloneColumnInfos rather than being used directly.
            if (preloadedListColumns != null && preloadedListColumns.Count > 0)
            {
                var cloneStopwatch = Stopwatch.StartNew();
                listColumns = CloneColumnInfos(preloadedListColumns);
                cloneStopwatch.Stop();
                columnRetrievalTime = cloneStopwatch.ElapsedMilliseconds;
                _logger.LogDebug("Used preloaded list columns for lookup conversion ({ColumnCount})", listColumns.Count);
            }
            else
            {
                var columnRetrievalStopwatch = Stopwatch.StartNew();
                listColumns = await GetListColumnsAsync(accessToken, siteId, listId, true);
                columnRetrievalStopwatch.Stop();
                columnRetrievalTime = columnRetrievalStopwatch.ElapsedMilliseconds;
            }
            _logger.LogInformation(
                "Retrieved {TotalColumns} total columns from SharePoint list in {ColumnRetrievalTime}ms",
                listColumns.Count, columnRetrievalTime);

            // The data type is compared as an exact, case-sensitive string, and system lookup
            // columns are excluded even when they match.
            var lookupColumns = listColumns
                .Where(c => c.DataType == "microsoft.graph.lookupColumn" && !c.IsSystemColumn)
                .ToList();

            _logger.LogInformation("Found {LookupColumnCount} lookup columns: {LookupColumnNames}",
                lookupColumns.Count, string.Join(", ", lookupColumns.Select(lc => lc.Name)));

            // Returning here creates no Graph client and makes no further calls; the data comes
            // back untouched.
            if (!lookupColumns.Any())
            {
                _logger.LogInformation("No lookup columns found in the SharePoint list, returning original data");
                return excelData;
            }

            // Step 2: Create Graph client for lookup list operations
            var graphClient = _authenticationService.CreateGraphClient(accessToken);

            // Keyed by the lookup column's internal Name. A column gets an entry only when its
            // source map holds at least one value, so a column missing here has its cells counted
            // as skipped below.
            var lookupMappings = new Dictionary<string, Dictionary<string, string>>();

            // Step 3: For each lookup column, get the lookup options and create mapping
            var lookupMappingStopwatch = Stopwatch.StartNew();
            _logger.LogInformation("Building lookup mappings for {LookupColumnCount} lookup columns", lookupColumns.Count);

            for (var lookupColumnIndex = 0; lookupColumnIndex < lookupColumns.Count; lookupColumnIndex++)
            {
                // Reported before the column is processed, with a 1-based index: for 3 lookup
                // columns the callback sees 1/3, 2/3, 3/3. A null Name is passed as an empty
                // string.
                lookupProgress?.Invoke(new LookupResolutionProgress(
                    lookupColumnIndex + 1,
                    lookupColumns.Count,
                    lookupColumns[lookupColumnIndex].Name ?? string.Empty));

                var lookupColumn = lookupColumns[lookupColumnIndex];
                // Each column has its own try, so a Graph failure for one column is logged and the
                // loop moves on; that column simply gets no mapping.
                try
                {
                    // The column is fetched by internal Name from the target list to read
                    // Lookup.ListId and Lookup.ColumnName, which name the source list and the
                    // source column whose values the cells hold.
                    _logger.LogDebug("Processing lookup column: {ColumnName}", lookupColumn.Name);

                    // Get the lookup column details to find the source list
                    var graphColumn = await graphClient.Sites[siteId].Lists[listId].Columns[lookupColumn.Name]
                        .GetAsync();

                    _logger.LogDebug("Retrieved column details for {ColumnName}: lookupColumnId={LookupColumnName}, lookupColumnListId={LookupListId}",
                        lookupColumn.Name, graphColumn?.Lookup?.ColumnName, graphColumn?.Lookup?.ListId);

                    // Both the source list and the source column must be present; if either is
                    // missing the column is only warned about and left unmapped.
                    if (graphColumn?.Lookup?.ListId != null && graphColumn?.Lookup?.ColumnName != null)
                    {
                        var lookupListId = graphColumn.Lookup.ListId;
                        var lookupColumnName = graphColumn.Lookup.ColumnName;

                        var lookupMap = await ReadLookupSourceValueMapAsync(
                            graphClient, siteId, lookupListId, lookupColumnName, lookupColumn);
                        // An empty map is not stored, so its cells take the skipped path instead
                        // of counting as failed conversions.
                        if (lookupMap.Count > 0)
                        {
                            // Add to the lookupMappings dictionary with complete mapping
                            lookupMappings[lookupColumn.Name] = lookupMap;
                        }
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Lookup column {ColumnName} has missing lookup configuration (ListId or ColumnName is null)",
                            lookupColumn.Name);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing lookup column {ColumnName}: {ErrorMessage}",
                        lookupColumn.Name, ex.Message);
                }
            }

            lookupMappingStopwatch.Stop();
            _logger.LogInformation(
                "Completed lookup mapping creation in {MappingTime}ms for {MappingCount} columns",
                lookupMappingStopwatch.ElapsedMilliseconds, lookupMappings.Count);

            // Step 4: Process each sheet and convert lookup IDs in the data
            _logger.LogInformation("Processing {ItemCount} Excel items for lookup conversion",
                totalItems);

            var conversionStopwatch = Stopwatch.StartNew();

            // Track conversion statistics
            var processedItems = 0;
            var convertedFields = 0;
            var failedConversions = 0;
            var skippedFields = 0;

            // Sheets and items are changed directly; no copy of excelData is made.
            foreach (var sheet in excelData.Values)
            {
                _logger.LogDebug("Processing sheet with {ItemCount} items",
                    sheet.Items.Count);

                foreach (var item in sheet.Items)
                {
                    processedItems++;

                    // Convert lookup string values to IDs
                    var updatedFields = new Dictionary<string, object>();
                    var itemConversionStats = new Dictionary<string, int>
                    {
                        ["converted"] = 0,
                        ["failed"] = 0,
                        ["skipped"] = 0
                    };

                    // Every field of an item lands in exactly one counter: converted, failed or
                    // skipped, including fields that are not lookups. For an item with 3 fields
                    // where one lookup cell resolves, converted rises by 1 and skipped by 2.
                    foreach (var field in item.Fields)
                    {
                        // The first lookup column in list order whose name or display name matches
                        // the key is used, even if a later column would also match.
                        var lookupColumn = lookupColumns.FirstOrDefault(lc => IsLookupColumnHeader(lc, field.Key));

                        if (lookupColumn != null && lookupMappings.TryGetValue(lookupColumn.Name, out var mapping))
                        {
                            // The trimmed text is used only for the blank check and for logging;
                            // the resolver below receives the raw cell value.
                            var fieldValue = field.Value?.ToString()?.Trim();

                            if (!string.IsNullOrWhiteSpace(fieldValue))
                            {
                                // On failure the cell keeps its original text and is counted as
                                // failed, so the item is still sent on with a string in a lookup
                                // field.
                                if (TryResolveLookupFieldValueToId(field.Value, mapping, out var lookupId))
                                {
                                    _logger.LogDebug("Resolving lookup column {ColumnName} cell to ID '{LookupId}'",
                                        lookupColumn.Name, lookupId);
                                    // The header key is kept and only the value changes, so a
                                    // "Category" cell holding a source value ends up holding that
                                    // value's item ID under "Category".
                                    updatedFields[field.Key] = lookupId;
                                    itemConversionStats["converted"]++;
                                    convertedFields++;
                                }
                                else
                                {
                                    _logger.LogWarning(
                                        "Lookup value '{FieldValue}' not found in mapping for column {ColumnName}, keeping original value",
                                        fieldValue, lookupColumn.Name);
                                    itemConversionStats["failed"]++;
                                    failedConversions++;
                                }
                            }
                            else
                            {
                                itemConversionStats["skipped"]++;
                                skippedFields++;
                            }
                        }
                        else
                        {
                            itemConversionStats["skipped"]++;
                            skippedFields++;
                        }
                    }

                    // Changes are applied only after the loop over item.Fields, so the collection
                    // is never written while it is being enumerated.
                    foreach (var updatedField in updatedFields)
                    {
                        item.Fields[updatedField.Key] = updatedField.Value;
                    }

                    // Log progress every 500 items for large datasets
                    if (totalItems > 1000 && processedItems % 500 == 0)
                    {
                        // Logged only for runs over 1000 items, counting across all sheets. With
                        // 2000 items it logs at 500 (25.0%), 1000, 1500 and 2000.
                        var progress = (double)processedItems / totalItems * 100;
                        _logger.LogInformation(
                            "Lookup conversion progress: {Progress:F1}% ({ProcessedItems}/{TotalItems} items processed)",
                            progress, processedItems, totalItems);
                    }
                }
            }

            conversionStopwatch.Stop();
            totalStopwatch.Stop();

            // Calculate conversion statistics
            var totalFields = convertedFields + failedConversions + skippedFields;
            // Guarded so an empty run gives 0 rather than dividing by zero. With 8 converted, 2
            // failed and 10 skipped, the rates are 40.0% and 10.0%.
            var conversionRate = totalFields > 0 ? (double)convertedFields / totalFields * 100 : 0;
            var failureRate = totalFields > 0 ? (double)failedConversions / totalFields * 100 : 0;

            _logger.LogInformation(
                "Lookup conversion completed in {TotalTime}ms. Processed {ProcessedItems} items with {TotalFields} field conversions",
                totalStopwatch.ElapsedMilliseconds, processedItems, totalFields);

            _logger.LogInformation(
                "Conversion statistics: {ConvertedFields} converted ({ConversionRate:F1}%), {FailedConversions} failed ({FailureRate:F1}%), {SkippedFields} skipped",
                convertedFields, conversionRate, failedConversions, failureRate, skippedFields);

            // Counts only columns that produced a mapping, not every lookup column that was found.
            _logger.LogInformation(
                "Lookup mapping statistics: {LookupColumnCount} lookup columns processed",
                lookupMappings.Count);

            if (failedConversions > 0)
            {
                _logger.LogWarning(
                    "Some lookup values could not be converted. Check the warnings above for details.");
            }

            // The same instance that was passed in, now with resolved cells replaced.
            return excelData;
        }
        catch (Exception ex)
        {
            // Errors for a single lookup column are caught inside the loop and never reach here.
            // This block sees validation errors, column retrieval failures and errors raised
            // during conversion.
            totalStopwatch.Stop();
            _logger.LogError(ex,
                "Error occurred during lookup string to ID conversion for site: {SiteId}, list: {ListId} after {ElapsedTime}ms. Error: {ErrorMessage}",
                siteId, listId, totalStopwatch.ElapsedMilliseconds, ex.Message);

            // Log specific error types for better debugging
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
                _logger.LogError("Invalid argument - check site ID, list ID, and lookup column configurations");
            }

            // Rethrown with its original stack after the type-specific hints are logged.
            throw;
        }
    }

    /// <summary>
    /// True when a sheet header names the lookup column by internal name, display name, or
    /// either one with "LookupId" appended, all ignoring case.
    /// </summary>
    private static bool IsLookupColumnHeader(ColumnInfo lc, string key) =>
        lc.Name.Equals(key, StringComparison.OrdinalIgnoreCase) ||
        lc.DisplayName.Equals(key, StringComparison.OrdinalIgnoreCase) ||
        (lc.Name + "LookupId").Equals(key, StringComparison.OrdinalIgnoreCase) ||
        (lc.DisplayName + "LookupId").Equals(key, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pages through the lookup source list (500 items a page) and maps each trimmed value of
    /// its source column to the first item ID that carries it. The map is empty when nothing
    /// was read; a failed later page keeps what earlier pages gave.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadLookupSourceValueMapAsync(
        GraphServiceClient graphClient, string siteId, string lookupListId, string lookupColumnName, ColumnInfo lookupColumn)
    {
        var processingStopwatch = Stopwatch.StartNew();
        _logger.LogDebug("Retrieving lookup values from list {LookupListId} for column {LookupColumnName}",
            lookupListId, lookupColumnName);

        // Get items from the lookup list with pagination support
        var lookupMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ListItemCollectionResponse? lookupItems = null;
        var duplicateCount = 0;
        var emptyValueCount = 0;

        // The first page goes through the typed request builder with fields expanded, so each
        // item's column values arrive in Fields.AdditionalData. An exception from this first
        // request is not caught here; it reaches the caller's per-column catch, and that column
        // gets no mapping.
        lookupItems = await graphClient.Sites[siteId].Lists[lookupListId].Items
            .GetAsync(requestConfiguration =>
            {
                requestConfiguration.Headers.Add("Accept", "application/json;odata=nometadata");
                requestConfiguration.QueryParameters.Expand = new[] { "fields" };
                requestConfiguration.QueryParameters.Top = 500; // Fetch 500 items per page
            });

        if (lookupItems?.Value != null)
        {
            _logger.LogDebug(
                "Retrieved {ItemCount} items from lookup list for column {ColumnName} (first page)",
                lookupItems.Value.Count, lookupColumn.Name);

            // The map compares keys without case, so "North" and "north" count as one value.
            foreach (var item in lookupItems.Value)
            {
                if (item.Fields?.AdditionalData != null)
                {
                    foreach (var field in item.Fields.AdditionalData)
                    {
                        // The field key must equal the source column's internal name exactly, with
                        // case; every other field of the item is ignored.
                        if (field.Key == lookupColumnName && field.Value != null)
                        {
                            // Values are stringified and trimmed, so a source value of " Oslo " is
                            // stored under "Oslo" and matches a trimmed cell.
                            var fieldValue = field.Value.ToString()?.Trim() ?? string.Empty;
                            var itemId = item.Id;
                            if (!string.IsNullOrWhiteSpace(fieldValue) &&
                                !string.IsNullOrWhiteSpace(itemId))
                            {
                                // The first item keeps the value. If items 4 and 9 both hold
                                // "Oslo", the map holds "4" and duplicateCount becomes 1.
                                if (lookupMap.ContainsKey(fieldValue))
                                {
                                    duplicateCount++;
                                    _logger.LogWarning(
                                        "Duplicate lookup value '{FieldValue}' found for column {ColumnName}, keeping first occurrence",
                                        fieldValue, lookupColumn.Name);
                                }
                                else
                                {
                                    lookupMap[fieldValue] = itemId;
                                }
                            }
                            else
                            {
                                // A blank value and a missing item ID are counted together here as
                                // empty.
                                emptyValueCount++;
                            }
                        }
                    }
                }
            }
        }

        // Handle pagination if there are more items
        while (lookupItems?.OdataNextLink != null)
        {
            try
            {
                // The next link is a complete URL from the previous response and is sent unchanged
                // as the request template.
                var requestInfo = new RequestInformation
                {
                    HttpMethod = Method.GET,
                    UrlTemplate = lookupItems.OdataNextLink
                };

                var nextPageResponse = await graphClient.RequestAdapter
                    .SendAsync<ListItemCollectionResponse>(
                        requestInfo, ListItemCollectionResponse.CreateFromDiscriminatorValue);
                // Replacing lookupItems lets the while condition read this page's next link.
                lookupItems = nextPageResponse;

                if (nextPageResponse?.Value != null)
                {
                    _logger.LogDebug(
                        "Retrieved {ItemCount} items from lookup list for column {ColumnName} (next page)",
                        nextPageResponse.Value.Count, lookupColumn.Name);

                    // Same rules as the first page: exact key match, trimmed value, first item
                    // wins, and blanks counted as empty.
                    foreach (var item in nextPageResponse.Value)
                    {
                        if (item.Fields?.AdditionalData != null)
                        {
                            foreach (var field in item.Fields.AdditionalData)
                            {
                                if (field.Key == lookupColumnName && field.Value != null)
                                {
                                    var fieldValue = field.Value.ToString()?.Trim() ?? string.Empty;
                                    var itemId = item.Id;
                                    if (!string.IsNullOrWhiteSpace(fieldValue) &&
                                        !string.IsNullOrWhiteSpace(itemId))
                                    {
                                        if (lookupMap.ContainsKey(fieldValue))
                                        {
                                            duplicateCount++;
                                            _logger.LogWarning(
                                                "Duplicate lookup value '{FieldValue}' found for column {ColumnName}, keeping first occurrence",
                                                fieldValue, lookupColumn.Name);
                                        }
                                        else
                                        {
                                            lookupMap[fieldValue] = itemId;
                                        }
                                    }
                                    else
                                    {
                                        emptyValueCount++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error retrieving next page of lookup items from site {SiteId}, list {LookupListId} for column {ColumnName}",
                    siteId, lookupListId, lookupColumn.Name);
                // Stops paging but keeps every entry from earlier pages, so the caller may get a
                // partial map without any exception.
                break;
            }
        }

        // An empty map is only warned about here; callers leave that column's cells as text.
        if (lookupMap.Count > 0)
        {
            // Reports the number of distinct values in the map, not the number of items read,
            // since duplicates and blanks are left out.
            _logger.LogDebug(
                "Retrieved total {ItemCount} items from lookup list for column {ColumnName}",
                lookupMap.Count, lookupColumn.Name);

            processingStopwatch.Stop();

            _logger.LogInformation(
                "Created mapping for lookup column {ColumnName} with {MappingCount} entries in {ProcessingTime}ms (duplicates: {DuplicateCount}, empty values: {EmptyValueCount})",
                lookupColumn.Name,
                lookupMap.Count,
                processingStopwatch.ElapsedMilliseconds,
                duplicateCount,
                emptyValueCount);
        }
        else
        {
            // This also fires when items came back but none held a non-blank value in the source
            // column.
            _logger.LogWarning("No items retrieved from lookup list for column {ColumnName}",
                lookupColumn.Name);
        }
        return lookupMap;
    }
}
