/*
 * Sends one group of spreadsheet rows to a SharePoint list as a single Microsoft Graph JSON batch,
 * creating items with POST or updating them with PATCH, and tallies each row's outcome.
 * ProcessBatchAsync maps each row's fields onto the list's writable columns, posts the batch, and
 * then sorts the per-request responses into successes, final failures and throttled (429 or 503)
 * requests. Throttled requests are sent once more in a second batch after the largest Retry-After
 * seen, and whatever that batch returns is final. Outcomes go into the shared sheet result, import
 * result and progress info under locks. A batch-wide 429 or 503 is thrown back to the caller
 * instead of being recorded.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Telrenor.SharePointImport.Models;
using GarveRa.Core;
using GarveRa.Services.Services.Import.Helpers;

namespace GarveRa.Services.Services.Import;

/// <summary>
/// Service for importing Excel data to SharePoint lists using Microsoft Graph API
/// </summary>
public partial class ImportService : IImportService
{
    /// <summary>
    /// Positions in batchItems serve both as request ids (index + 1) and as the keys that tie
    /// responses back to rows, so the list must not change while the method runs. Counters on
    /// sheetResult and importResult and the lists on progressInfo are only added to, never reset,
    /// so the caller owns their starting state.
    /// </summary>
    private async Task ProcessBatchAsync(
        string accessToken,
        string siteId,
        string listId,
        List<ItemInfo> batchItems,
        List<ColumnInfo> writableSharePointColumns,
        string sheetName,
        SheetImportResult sheetResult,
        ImportProgressInfo progressInfo,
        ImportResult importResult,
        bool isUpdate,
        Action<ImportProgressInfo>? progressCallback,
        CancellationToken cancellationToken)
    {
        // Stays null until per-item outcomes start being recorded. From then on it holds the
        // indexes of throttled rows not yet counted, so the general catch fails only those rows
        // rather than the whole batch.
        List<int>? unrecordedItems = null;
        try
        {
            // The bearer token is set on this client's default headers, so both the first batch
            // and the retry batch carry it. The client is disposed when the method ends.
            using var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var batchRequests = new List<object>();
            // Keeps each row's built request by its index in batchItems, so a throttled row can be
            // resent with the same method, URL and body.
            var requestByItemIndex = new Dictionary<int, Dictionary<string, object>>();

            // Prepare batch requests
            for (int i = 0; i < batchItems.Count; i++)
            {
                var item = batchItems[i];
                // Graph batch ids are strings. Using index + 1 lets a response id be turned back
                // into a row index by subtracting one; for example, id "3" is batchItems[2].
                var requestId = (i + 1).ToString();

                // Prepare fields for this item
                var itemFields = new Dictionary<string, object>();
                foreach (var field in item.Fields)
                {
                    var columnName = field.Key;
                    var value = field.Value;

                    // Matching ignores spaces and case, and strips "lookupid" from the spreadsheet
                    // header only. For example, "Customer LookupId" becomes "customerlookupid",
                    // then "customer", which matches a column named "Customer". "Due Date" becomes
                    // "duedate" and matches the column "Due Date". The first matching column wins.
                    var normalizedFieldName = columnName?.Replace(" ", "").ToLowerInvariant() ?? string.Empty;
                    var sharePointColumn = writableSharePointColumns.FirstOrDefault(c =>
                        c.Name?.Replace(" ", "").ToLowerInvariant() == normalizedFieldName.Replace("lookupid", ""));
                    if (sharePointColumn != null)
                    {
                        var processedValue = ConvertValueForSharePoint(value);
                        // Lookup columns are written under the column name plus "LookupId", so the
                        // value sets the id of the related item. Other columns use the SharePoint
                        // column's own name, not the spreadsheet header.
                        if (sharePointColumn?.DataType == "microsoft.graph.lookupColumn")
                        {
                            itemFields[sharePointColumn.Name + "LookupId"] = processedValue;
                        }
                        else
                        {
                            itemFields[sharePointColumn.Name] = processedValue;
                        }
                    }
                    else
                    {
                        // An unmatched header is skipped with a warning, and the row is still sent
                        // with its remaining fields.
                        sheetResult.Warnings.Add($"Field '{columnName}' not found in SharePoint list '{listId}' (normalized: '{normalizedFieldName}')");
                    }
                }

                if (isUpdate)
                {
                    // Update existing item
                    if (string.IsNullOrEmpty(item.Id))
                    {
                        // Such a row gets an error but no request and no entry in
                        // requestByItemIndex, and it adds nothing to the success or failure
                        // counters here. Its index is simply left unused, so later ids still equal
                        // index + 1.
                        sheetResult.Errors.Add($"Cannot update item {i + 1}: Missing item ID");
                        continue;
                    }

                    // A PATCH to the item's fields resource takes the field map directly as its
                    // body.
                    var updateRequest = new Dictionary<string, object>
                    {
                        ["id"] = requestId,
                        ["method"] = "PATCH",
                        ["url"] = $"/sites/{siteId}/lists/{listId}/items/{item.Id}/fields",
                        ["headers"] = new Dictionary<string, string>
                        {
                            ["Content-Type"] = "application/json"
                        },
                        ["body"] = itemFields
                    };

                    batchRequests.Add(updateRequest);
                    requestByItemIndex[i] = updateRequest;
                }
                else
                {
                    // Create new item
                    var createRequest = new Dictionary<string, object>
                    {
                        ["id"] = requestId,
                        ["method"] = "POST",
                        ["url"] = $"/sites/{siteId}/lists/{listId}/items",
                        ["headers"] = new Dictionary<string, string>
                        {
                            ["Content-Type"] = "application/json"
                        },
                        ["body"] = new { fields = itemFields }
                    };

                    // For a create, the body wraps the field map in a fields property, as the list
                    // items endpoint expects, whereas the update above sends the map bare.
                    batchRequests.Add(createRequest);
                    requestByItemIndex[i] = createRequest;
                }
            }

            // Send batch request
            var batchContent = new
            {
                requests = batchRequests
            };

            // All rows go in one POST to the Graph $batch endpoint. Each inner request's status
            // comes back separately in the response body, so a success status here only means the
            // batch itself was accepted.
            var batchResponse = await httpClient.PostAsync(
                $"https://graph.microsoft.com/v1.0/$batch",
                new StringContent(JsonSerializer.Serialize(batchContent), Encoding.UTF8, "application/json"));

            // Handle throttling on a batch response
            if (batchResponse.Headers.TryGetValues("Retry-After", out var retryAfterValues))
            {
                // A Retry-After on the outer response is waited out here whatever the status,
                // before the success check. The value is parsed as an integer; a non-integer value
                // makes int.Parse throw into the general catch, which fails every row. Cancelling
                // the token during the wait raises OperationCanceledException, which is rethrown.
                await DelayWithCountdownAsync(int.Parse(retryAfterValues.First()), _ => { }, cancellationToken);
            }

            if (batchResponse.IsSuccessStatusCode)
            {
                var batchResponseContent = await batchResponse.Content.ReadAsStringAsync();
                var batchResult = JsonSerializer.Deserialize<JsonElement>(batchResponseContent);

                if (batchResult.TryGetProperty("responses", out var responses))
                {
                    // Throttled inner requests may each carry their own Retry-After. Only the
                    // largest is kept, so one wait covers all of them before the retry batch.
                    var maxRetryAfter = 0;
                    var itemsToRetry = new List<(int requestId, int itemIndex, JsonElement itemResponse)>();
                    var successfulItems = new List<int>();
                    var failedItems = new List<(int requestId, int itemIndex, JsonElement itemResponse, int statusCode)>();

                    // Graph may return inner responses in any order, so each one is matched by its
                    // id rather than its position. Entries lacking an id or a status are ignored.
                    foreach (var itemResponse in responses.EnumerateArray())
                    {
                        if (itemResponse.TryGetProperty("id", out var requestIdElement) &&
                            itemResponse.TryGetProperty("status", out var statusCode))
                        {
                            var statusCodeValue = statusCode.GetInt32();
                            var requestId = int.Parse(requestIdElement.GetString()!);
                            var itemIndex = requestId - 1;

                            if (itemResponse.TryGetProperty("headers", out var headers))
                            {
                                foreach (var header in headers.EnumerateObject())
                                {
                                    if (header.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var retryAfterElement = header.Value;
                                        if (int.TryParse(retryAfterElement.GetString(), out var retryAfterValue))
                                        {
                                            maxRetryAfter = Math.Max(maxRetryAfter, retryAfterValue);
                                        }
                                    }
                                }
                            }

                            // Any 2xx status counts as success. Statuses 429 and 503 mean
                            // throttling and are held for one retry. Every other status is a final
                            // failure.
                            if (statusCodeValue >= 200 && statusCodeValue < 300)
                            {
                                successfulItems.Add(itemIndex);
                            }
                            else if (statusCodeValue == 429 || statusCodeValue == 503)
                            {
                                itemsToRetry.Add((requestId, itemIndex, itemResponse));
                            }
                            else
                            {
                                failedItems.Add((requestId, itemIndex, itemResponse, statusCodeValue));
                            }
                        }
                    }

                    // Successes and failures are recorded only after all responses have been
                    // sorted, so a throttled row is never counted in this pass.
                    foreach (var itemIndex in successfulItems)
                    {
                        // Sheet and import-wide counters are updated together under a lock on
                        // sheetResult, so batches sharing these objects do not lose increments.
                        lock (sheetResult)
                        {
                            sheetResult.SuccessfulItems++;
                            importResult.TotalSuccessfulItems++;
                        }

                        // Guards against a response id that does not map to a row; in that case
                        // the counters above have already been incremented.
                        if (itemIndex < batchItems.Count)
                        {
                            var itemRowNumber = batchItems[itemIndex].ExcelRowNumber;
                            if (itemRowNumber.HasValue)
                            {
                                lock (progressInfo)
                                {
                                    // Only rows with a known spreadsheet row number get a success
                                    // key, because the key is the sheet name plus the row number.
                                    progressInfo.SuccessfulItemKeys.Add(new SuccessfulItemKey(sheetName, itemRowNumber.Value));
                                }
                            }
                        }
                    }

                    foreach (var (requestId, itemIndex, itemResponse, statusCodeValue) in failedItems)
                    {
                        lock (sheetResult)
                        {
                            sheetResult.FailedItems++;
                            importResult.TotalFailedItems++;
                        }

                        if (itemIndex < batchItems.Count)
                        {
                            // The row's original spreadsheet fields are copied into a new
                            // dictionary for the failure record. A missing row number is recorded
                            // as 0.
                            var failedItem = new FailedItemInfo
                            {
                                SheetName = sheetName,
                                RowNumber = batchItems[itemIndex].ExcelRowNumber ?? 0,
                                ItemData = new Dictionary<string, object>(batchItems[itemIndex].Fields),
                                StatusCode = statusCodeValue,
                                FailureTime = DateTime.Now
                            };

                            if (itemResponse.TryGetProperty("body", out var body))
                            {
                                // The extracted message goes into the failure record, while the
                                // sheet's error list gets the full raw JSON body.
                                var errorMessage = GraphErrorMessageExtractor.Extract(body, statusCodeValue);
                                failedItem.ErrorMessage = errorMessage;
                                sheetResult.Errors.Add($"Batch item {requestId} failed with status {statusCodeValue}: {body.GetRawText()}");
                            }
                            else
                            {
                                failedItem.ErrorMessage = $"HTTP {statusCodeValue}";
                                sheetResult.Errors.Add($"Batch item {requestId} failed with status {statusCodeValue}");
                            }

                            lock (progressInfo)
                            {
                                progressInfo.FailedItems.Add(failedItem);
                            }
                        }
                    }

                    // From here on, the general catch counts only these throttled rows as failed,
                    // because the successes and final failures above are already recorded.
                    unrecordedItems = itemsToRetry.Select(t => t.itemIndex).ToList();

                    if (itemsToRetry.Count > 0)
                    {
                        // If no throttled response carried a Retry-After, the retry goes out
                        // immediately.
                        if (maxRetryAfter > 0)
                        {
                            await DelayWithCountdownAsync(maxRetryAfter, _ => { }, cancellationToken);
                        }

                        var retryRequests = new List<object>();
                        for (int i = 0; i < itemsToRetry.Count; i++)
                        {
                            var originalItemIndex = itemsToRetry[i].itemIndex;
                            if (requestByItemIndex.TryGetValue(originalItemIndex, out var originalRequest))
                            {
                                // Each retry request copies the original dictionary and replaces
                                // only its id, which is numbered by position in itemsToRetry. The
                                // headers and body objects are shared with the original request.
                                // For example, if rows at indexes 2 and 5 were throttled, they go
                                // out as ids "1" and "2".
                                var retryRequest = new Dictionary<string, object>(originalRequest)
                                {
                                    ["id"] = (i + 1).ToString()
                                };
                                retryRequests.Add(retryRequest);
                            }
                        }

                        var retryBatchContent = new
                        {
                            requests = retryRequests
                        };

                        var retryResponse = await httpClient.PostAsync(
                            $"https://graph.microsoft.com/v1.0/$batch",
                            new StringContent(JsonSerializer.Serialize(retryBatchContent), Encoding.UTF8, "application/json"));

                        if (retryResponse.IsSuccessStatusCode)
                        {
                            var retryResponseContent = await retryResponse.Content.ReadAsStringAsync();
                            var retryResult = JsonSerializer.Deserialize<JsonElement>(retryResponseContent);

                            if (retryResult.TryGetProperty("responses", out var retryResponses))
                            {
                                foreach (var itemResponse in retryResponses.EnumerateArray())
                                {
                                    if (itemResponse.TryGetProperty("id", out var requestIdElement) &&
                                        itemResponse.TryGetProperty("status", out var statusCode))
                                    {
                                        var statusCodeValue = statusCode.GetInt32();
                                        var requestId = int.Parse(requestIdElement.GetString()!);
                                        // Retry ids index itemsToRetry, not batchItems, so id "2"
                                        // in the example above maps through itemsToRetry[1] back
                                        // to row index 5. Removing the index marks the row as
                                        // recorded, so a later exception does not count it again.
                                        var itemIndex = itemsToRetry[requestId - 1].itemIndex;
                                        unrecordedItems.Remove(itemIndex);

                                        if (statusCodeValue >= 200 && statusCodeValue < 300)
                                        {
                                            lock (sheetResult)
                                            {
                                                sheetResult.SuccessfulItems++;
                                                importResult.TotalSuccessfulItems++;
                                            }

                                            if (itemIndex < batchItems.Count)
                                            {
                                                var itemRowNumber = batchItems[itemIndex].ExcelRowNumber;
                                                if (itemRowNumber.HasValue)
                                                {
                                                    lock (progressInfo)
                                                    {
                                                        progressInfo.SuccessfulItemKeys.Add(new SuccessfulItemKey(sheetName, itemRowNumber.Value));
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Any non-2xx status here, including another 429 or
                                            // 503, is a final failure; there is no further retry.
                                            lock (sheetResult)
                                            {
                                                sheetResult.FailedItems++;
                                                importResult.TotalFailedItems++;
                                            }

                                            if (itemIndex < batchItems.Count)
                                            {
                                                var failedItem = new FailedItemInfo
                                                {
                                                    SheetName = sheetName,
                                                    RowNumber = batchItems[itemIndex].ExcelRowNumber ?? 0,
                                                    ItemData = new Dictionary<string, object>(batchItems[itemIndex].Fields),
                                                    StatusCode = statusCodeValue,
                                                    FailureTime = DateTime.Now
                                                };

                                                if (itemResponse.TryGetProperty("body", out var body))
                                                {
                                                    var errorMessage = GraphErrorMessageExtractor.Extract(body, statusCodeValue);
                                                    failedItem.ErrorMessage = errorMessage;
                                                    sheetResult.Errors.Add($"Retry batch item {requestId} failed with status {statusCodeValue}: {body.GetRawText()}");
                                                }
                                                else
                                                {
                                                    failedItem.ErrorMessage = $"HTTP {statusCodeValue}";
                                                    sheetResult.Errors.Add($"Retry batch item {requestId} failed with status {statusCodeValue}");
                                                }

                                                lock (progressInfo)
                                                {
                                                    progressInfo.FailedItems.Add(failedItem);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // If the retry batch itself is rejected, every retried row is counted
                            // as failed with the retry batch's HTTP status as its error.
                            lock (sheetResult)
                            {
                                sheetResult.FailedItems += itemsToRetry.Count;
                                importResult.TotalFailedItems += itemsToRetry.Count;
                            }

                            foreach (var itemToRetry in itemsToRetry)
                            {
                                var originalItemIndex = itemToRetry.itemIndex;
                                if (originalItemIndex < batchItems.Count)
                                {
                                    var failedItem = new FailedItemInfo
                                    {
                                        SheetName = sheetName,
                                        RowNumber = batchItems[originalItemIndex].ExcelRowNumber ?? 0,
                                        ItemData = new Dictionary<string, object>(batchItems[originalItemIndex].Fields),
                                        ErrorMessage = $"Retry batch failed: {retryResponse.StatusCode}",
                                        StatusCode = (int)retryResponse.StatusCode,
                                        FailureTime = DateTime.Now
                                    };

                                    lock (progressInfo)
                                    {
                                        progressInfo.FailedItems.Add(failedItem);
                                    }
                                }
                            }
                        }
                    }

                    // The processed count advances by the whole batch size, including rows skipped
                    // for a missing id. It is guarded by _counterLock, which is shared by every
                    // call on this instance.
                    lock (_counterLock)
                    {
                        _totalItemsProcessed += batchItems.Count;
                    }
                }
            }
            else
            {
                var errorContent = await batchResponse.Content.ReadAsStringAsync();
                var statusCode = (int)batchResponse.StatusCode;

                // A batch-wide 429 or 503 is thrown rather than recorded, and the catch filter
                // below lets it through. No row is counted, so the caller can wait and resend the
                // whole batch.
                if (statusCode == 429 || statusCode == 503)
                {
                    throw new HttpRequestException(
                        $"Batch request throttled with status {statusCode}: {errorContent}");
                }

                // Any other batch-wide failure marks every row as failed, with the same status and
                // response text.
                sheetResult.Errors.Add($"Batch request failed for sheet '{sheetName}' with status {batchResponse.StatusCode}: {errorContent}");

                lock (sheetResult)
                {
                    sheetResult.FailedItems += batchItems.Count;
                    importResult.TotalFailedItems += batchItems.Count;
                }

                for (int i = 0; i < batchItems.Count; i++)
                {
                    var item = batchItems[i];
                    var failedItem = new FailedItemInfo
                    {
                        SheetName = sheetName,
                        RowNumber = item.ExcelRowNumber ?? 0,
                        ItemData = new Dictionary<string, object>(item.Fields),
                        ErrorMessage = $"Batch request failed: {batchResponse.StatusCode}",
                        StatusCode = (int)batchResponse.StatusCode,
                        FailureTime = DateTime.Now
                    };

                    lock (progressInfo)
                    {
                        progressInfo.FailedItems.Add(failedItem);
                    }
                }

                lock (_counterLock)
                {
                    _totalItemsProcessed += batchItems.Count;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including during a Retry-After wait, propagates without recording any
            // failures.
            throw;
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("429") || ex.Message.Contains("503"))
        {
            // HttpRequestExceptions whose message mentions 429 or 503, including the one thrown
            // above, reach the caller untouched, and no row is counted for them.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, such as a network error or malformed JSON, records a sheet
            // error and fails the rows not yet recorded.
            sheetResult.Errors.Add($"Batch processing failed for sheet '{sheetName}': {ex.Message}");

            // Before the per-item phase, unrecordedItems is null and the whole batch counts; for
            // 20 rows that is indexes 0 to 19. After that phase, only throttled rows still
            // awaiting a retry result count.
            var remainingIndexes = unrecordedItems ?? Enumerable.Range(0, batchItems.Count).ToList();

            lock (sheetResult)
            {
                sheetResult.FailedItems += remainingIndexes.Count;
                importResult.TotalFailedItems += remainingIndexes.Count;
            }

            foreach (var i in remainingIndexes)
            {
                // Indexes that came from response ids may fall outside batchItems, and those get
                // no failure record.
                if (i < 0 || i >= batchItems.Count)
                {
                    continue;
                }
                var item = batchItems[i];
                // No StatusCode is set, since an exception carries no HTTP status here.
                var failedItem = new FailedItemInfo
                {
                    SheetName = sheetName,
                    RowNumber = item.ExcelRowNumber ?? 0,
                    ItemData = new Dictionary<string, object>(item.Fields),
                    ErrorMessage = $"Exception: {ex.Message}",
                    FailureTime = DateTime.Now
                };

                lock (progressInfo)
                {
                    progressInfo.FailedItems.Add(failedItem);
                }
            }

            lock (_counterLock)
            {
                // The processed count advances by the full batch size, even when some rows were
                // recorded before the exception.
                _totalItemsProcessed += batchItems.Count;
            }
        }
    }
}
