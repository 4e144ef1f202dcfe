/*
 * Sends SharePoint list-item deletes and creates to Microsoft Graph through the JSON $batch
 * endpoint, and reads every item of a list page by page. The public batch methods turn each
 * request into a sub-request holding a method, a relative URL and an optional body, then hand the
 * full list to ExecuteGraphBatchRequestsCoreAsync and count the outcomes it returns. For one slice
 * [start, end) of the sub-requests, SendBatchWithWholeBatchRetryAsync wraps SendBatchOnceAsync in
 * a retry loop. SendBatchOnceAsync posts a single $batch, maps sub-ids back to slice positions in
 * a results array shared with the caller, and passes per-item throttled entries once to
 * RetryThrottledItemsAsync. Waits for backoff and Retry-After go through DelayWithCountdownAsync,
 * so the progress callback can show a live countdown. GetAllListItems follows @odata.nextLink
 * until it runs out and flattens each item's fields into display values.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Http;
using Microsoft.Kiota.Abstractions;
using GarveRa.Services.Services.Import.Helpers;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using System.Data;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Telrenor.SharePointImport.Models;
using Microsoft.Extensions.Logging;

namespace GarveRa.Services.Services.Import
{
    public partial class ImportService : IImportService
    {
        /// <summary>
        /// Deletes list items in batches and returns one result slot per request, counting and
        /// logging the outcomes on the way out.
        /// </summary>
        public async Task<IReadOnlyList<GraphBatchItemResult>> BatchDeleteListItemsAsync(
            IAccessTokenProvider tokenProvider,
            IReadOnlyList<GraphItemDeleteRequest> requests,
            int batchSize = 20,
            Action<GraphBatchProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(tokenProvider);
            ArgumentNullException.ThrowIfNull(requests);

            // Builds one DELETE sub-request per input, in input order, so position i of
            // subRequests matches requests[i]; the URL is relative because $batch sub-requests are
            // resolved against the Graph version root.
            var subRequests = new List<GraphBatchSubRequest>(requests.Count);
            for (int i = 0; i < requests.Count; i++)
            {
                var r = requests[i];
                subRequests.Add(new GraphBatchSubRequest(
                    Method: "DELETE",
                    Url: $"/sites/{r.SiteId}/lists/{r.ListId}/items/{r.ItemId}",
                    Body: null));
            }

            _logger.LogDebug(
                "Graph batch delete started: {DeleteCount} item(s), batch size {BatchSize}",
                requests.Count,
                batchSize);

            // The flags here are fixed rather than taken from the caller: extractNewItemId is
            // false because a delete yields no new item, and leaveUnattemptedAsNull is true, which
            // is why null entries can appear in the results counted below.
            var results = await ExecuteGraphBatchRequestsCoreAsync(
                graphClient: null,
                subRequests,
                cancellationToken,
                batchSize,
                progress,
                tokenProvider,
                accessToken: null,
                extractNewItemId: false,
                suppressGraphBatchHttpCancellation: true,
                leaveUnattemptedAsNull: true)
                .ConfigureAwait(false);

            // The two counts are only for the completion log; the results list is returned
            // unchanged.
            var successCount = 0;
            var failureCount = 0;
            foreach (var res in results)
            {
                // Null slots are neither successes nor failures. For example, 20 results with 5
                // nulls and 12 successes log 12 succeeded and 3 failed.
                if (res == null) continue;
                if (res.Success) successCount++;
                else failureCount++;
            }
            _logger.LogDebug(
                "Graph batch delete completed: {SuccessCount} succeeded, {FailureCount} failed",
                successCount,
                failureCount);

            return results;
        }

        /// <summary>
        /// Creates list items in batches and, unlike the delete path, lets the caller choose
        /// whether HTTP cancellation of the batch is suppressed and whether unattempted slots stay
        /// null.
        /// </summary>
        public async Task<IReadOnlyList<GraphBatchItemResult>> BatchCreateListItemsAsync(
            IAccessTokenProvider tokenProvider,
            IReadOnlyList<GraphItemCreateRequest> requests,
            int batchSize = 20,
            Action<GraphBatchProgress>? progress = null,
            CancellationToken cancellationToken = default,
            bool suppressGraphBatchHttpCancellation = false,
            bool leaveUnattemptedAsNull = false)
        {
            ArgumentNullException.ThrowIfNull(tokenProvider);
            ArgumentNullException.ThrowIfNull(requests);

            var subRequests = new List<GraphBatchSubRequest>(requests.Count);
            for (int i = 0; i < requests.Count; i++)
            {
                var r = requests[i];
                // Wraps the column values under a "fields" key, the shape Graph takes for a new
                // list item. The values are copied into a new dictionary, so adding or removing
                // keys in r.Fields after this point does not change the queued body.
                var body = new Dictionary<string, object?> { ["fields"] = new Dictionary<string, object?>(r.Fields) };
                subRequests.Add(new GraphBatchSubRequest(
                    Method: "POST",
                    Url: $"/sites/{r.SiteId}/lists/{r.ListId}/items",
                    Body: body));
            }

            _logger.LogDebug(
                "Graph batch create started: {CreateCount} item(s), batch size {BatchSize}",
                requests.Count,
                batchSize);

            // extractNewItemId is true so each successful result carries the id Graph assigned to
            // the created item, read from the sub-response body.
            var results = await ExecuteGraphBatchRequestsCoreAsync(
                graphClient: null,
                subRequests,
                cancellationToken,
                batchSize,
                progress,
                tokenProvider,
                accessToken: null,
                extractNewItemId: true,
                suppressGraphBatchHttpCancellation,
                leaveUnattemptedAsNull).ConfigureAwait(false);

            // Null slots, which can occur when leaveUnattemptedAsNull is true, are skipped by both
            // counters.
            var successCount = 0;
            var failureCount = 0;
            foreach (var res in results)
            {
                if (res == null) continue;
                if (res.Success) successCount++;
                else failureCount++;
            }
            _logger.LogDebug(
                "Graph batch create completed: {SuccessCount} succeeded, {FailureCount} failed",
                successCount,
                failureCount);

            return results;
        }

        /// <summary>
        /// Sleeps for <paramref name="totalSeconds"/>, reporting a monotonic countdown via <paramref name="emitProgress"/>
        /// once per second. Cancellation is honoured by every <c>Task.Delay</c>, so a Stop click interrupts within ~1s
        /// instead of waiting out the full Retry-After.
        /// </summary>
        private static async Task DelayWithCountdownAsync(int totalSeconds, Action<int> emitProgress, CancellationToken cancellationToken)
        {
            // With totalSeconds 3 this emits 3, 2 and 1 and waits about three seconds. A value of
            // zero or less emits nothing and returns at once. When the token is cancelled,
            // Task.Delay throws an OperationCanceledException, which leaves this method without
            // any final emit.
            var remaining = totalSeconds;
            while (remaining > 0)
            {
                // Emitting before each wait means the first value shown is the full count, and the
                // callback never receives 0.
                emitProgress(remaining);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                remaining--;
            }
        }

        /// <summary>
        /// Sends one <c>$batch</c> POST for the chunk. If the whole batch returns 429/503, backs off exponentially
        /// and resends, up to three times. Otherwise hands off to
        /// <see cref="SendBatchOnceAsync"/> so per-item throttling can be picked up and retried separately.
        /// </summary>
        private async Task SendBatchWithWholeBatchRetryAsync(
            HttpClient httpClient,
            IReadOnlyList<GraphBatchSubRequest> all,
            int start,
            int end,
            GraphBatchItemResult?[] results,
            bool extractNewItemId,
            Action<GraphBatchProgress>? progress,
            int batchNumber,
            int totalBatches,
            int processedSoFar,
            int totalItems,
            int successfulSoFar,
            int failedSoFar,
            CancellationToken cancellationToken,
            CancellationToken graphBatchHttpCancellationToken)
        {
            // attempt counts retries made so far, not sends. With a cap of three, the slice can be
            // posted up to four times.
            var attempt = 0;
            while (true)
            {
                try
                {
                    await SendBatchOnceAsync(
                        httpClient, all, start, end, results, extractNewItemId,
                        progress, batchNumber, totalBatches, processedSoFar, totalItems,
                        successfulSoFar, failedSoFar, cancellationToken, graphBatchHttpCancellationToken).ConfigureAwait(false);
                    // A normal return, including a non-throttle HTTP failure that
                    // SendBatchOnceAsync has already written into results, ends the loop with no
                    // retry.
                    return;
                }
                catch (HttpRequestException hre) when (hre.Message.Contains("429") || hre.Message.Contains("503"))
                {
                    // The catch matches on message text, which works because the throw in
                    // SendBatchOnceAsync embeds the status code in its message. Any other
                    // exception, including cancellation, passes straight through to the caller.
                    if (attempt >= 3)
                    {
                        _logger.LogWarning(
                            hre,
                            "Graph $batch throttled after {Retries} retries; marking batch as failed",
                            3);
                        // Once the retries are used up, every slot in the slice is overwritten as
                        // a failure with status 429, whichever of the two throttle codes the last
                        // response carried.
                        for (int i = start; i < end; i++)
                        {
                            results[i] = new GraphBatchItemResult
                            {
                                Index = i,
                                Success = false,
                                StatusCode = 429,
                                ErrorMessage = $"Throttled after {3} retries: {hre.Message}"
                            };
                        }
                        return;
                    }

                    // Exponential backoff of 2^attempt seconds gives waits of 1, 2 and 4 seconds
                    // for attempts 0, 1 and 2, or 7 seconds in all before the final failure.
                    var delaySeconds = (int)Math.Pow(2, attempt);
                    _logger.LogInformation(
                        "Graph $batch throttled; retry {Attempt}/{Max} after {Delay}s",
                        attempt + 1,
                        3,
                        delaySeconds);

                    // The progress counters are passed through unchanged because no item in this
                    // slice has been settled yet. The message shows the retry about to happen, for
                    // example (1/3) during the first wait.
                    await DelayWithCountdownAsync(
                        delaySeconds,
                        remaining => progress?.Invoke(new GraphBatchProgress
                        {
                            BatchNumber = batchNumber,
                            TotalBatches = totalBatches,
                            ProcessedItems = processedSoFar,
                            TotalItems = totalItems,
                            SuccessfulItems = successfulSoFar,
                            FailedItems = failedSoFar,
                            StatusMessage = $"Rate limited — waiting {remaining}s before retry ({attempt + 1}/{3})"
                        }),
                        cancellationToken).ConfigureAwait(false);

                    attempt++;
                }
            }
        }

        /// <summary>
        /// Sends one <c>$batch</c> POST for the chunk. On a successful HTTP response, classifies items by inner status:
        /// per-item 429/503 get captured into <c>itemsToRetry</c> and re-submitted as a sub-batch; everything else is
        /// recorded as terminal success or failure. Throws on whole-batch 429/503 so the outer retry loop can
        /// back off and try the entire batch again.
        /// </summary>
        private async Task SendBatchOnceAsync(
            HttpClient httpClient,
            IReadOnlyList<GraphBatchSubRequest> all,
            int start,
            int end,
            GraphBatchItemResult?[] results,
            bool extractNewItemId,
            Action<GraphBatchProgress>? progress,
            int batchNumber,
            int totalBatches,
            int processedSoFar,
            int totalItems,
            int successfulSoFar,
            int failedSoFar,
            CancellationToken cancellationToken,
            CancellationToken graphBatchHttpCancellationToken)
        {
            // Sub-request ids are 1-based strings local to this batch. For start 20 and end 40
            // they run "1" to "20" and map back to indexes 20 to 39. Graph echoes the id on each
            // sub-response, and this map is the only way outcomes find their slot.
            var idToOriginalIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            var graphBatchRequests = new List<object>(end - start);
            for (int i = start; i < end; i++)
            {
                var sub = (i - start + 1).ToString();
                idToOriginalIndex[sub] = i;

                var reqObj = new Dictionary<string, object?>
                {
                    ["id"] = sub,
                    ["method"] = all[i].Method,
                    ["url"] = all[i].Url
                };
                // Only sub-requests with a body get a JSON Content-Type header and a body. A
                // DELETE goes out with just its id, method and url.
                if (all[i].Body != null)
                {
                    reqObj["headers"] = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
                    reqObj["body"] = all[i].Body;
                }
                graphBatchRequests.Add(reqObj);
            }

            // The anonymous type serializes as {"requests":[...]}. System.Text.Json keeps the
            // property name exactly as written, which matches the lowercase key $batch expects.
            var batchPayload = new { requests = graphBatchRequests };
            var json = JsonSerializer.Serialize(batchPayload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The HTTP send and body reads use graphBatchHttpCancellationToken, while every
            // countdown wait uses cancellationToken. The two tokens can therefore stop network I/O
            // and waiting independently.
            using var response = await httpClient.PostAsync(
                "https://graph.microsoft.com/v1.0/$batch",
                content,
                graphBatchHttpCancellationToken).ConfigureAwait(false);

            // The Retry-After header is honoured on any response, including a successful one, and
            // before the status is checked. A throttled reply carrying Retry-After 10 therefore
            // waits 10 seconds here and then another 1, 2 or 4 seconds of outer backoff after the
            // throw.
            if (response.Headers.TryGetValues("Retry-After", out var headerValues))
            {
                var headerRetry = headerValues.FirstOrDefault();
                // Only a positive integer number of seconds is used. A header in HTTP-date form
                // fails int.TryParse and causes no wait.
                if (int.TryParse(headerRetry, out int retryAfterSeconds) && retryAfterSeconds > 0)
                {
                    await DelayWithCountdownAsync(
                        retryAfterSeconds,
                        remaining => progress?.Invoke(new GraphBatchProgress
                        {
                            BatchNumber = batchNumber,
                            TotalBatches = totalBatches,
                            ProcessedItems = processedSoFar,
                            TotalItems = totalItems,
                            SuccessfulItems = successfulSoFar,
                            FailedItems = failedSoFar,
                            StatusMessage = $"Rate limited — waiting {remaining}s"
                        }),
                        cancellationToken).ConfigureAwait(false);
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                var rawMessage = await response.Content.ReadAsStringAsync(graphBatchHttpCancellationToken).ConfigureAwait(false);
                var sc = (int)response.StatusCode;
                // The thrown message contains "status 429" or "status 503", which is what the
                // exception filter in SendBatchWithWholeBatchRetryAsync looks for. Nothing is
                // written to results before this throw.
                if (sc is 429 or 503)
                {
                    // Throw so SendBatchWithWholeBatchRetryAsync can back off and retry the whole batch.
                    throw new HttpRequestException($"Batch request throttled with status {sc}: {rawMessage}");
                }

                // Any other failed whole-batch status is final. Every slot in the slice gets that
                // status, with the error text pulled from the raw body, and no retry is made.
                _logger.LogWarning("Graph $batch failed with {Status}: {Body}", response.StatusCode, rawMessage);

                for (int i = start; i < end; i++)
                {
                    results[i] = new GraphBatchItemResult
                    {
                        Index = i,
                        Success = false,
                        StatusCode = sc,
                        ErrorMessage = $"Batch failed with status {sc}: {GraphErrorMessageExtractor.ExtractFromRaw(rawMessage, sc)}"
                    };
                }
                return;
            }

            var responseBody = await response.Content.ReadAsStringAsync(graphBatchHttpCancellationToken).ConfigureAwait(false);
            // A body that is not valid JSON makes Deserialize throw a JsonException. It is not
            // caught here, so it leaves through the retry wrapper as well.
            var doc = JsonSerializer.Deserialize<JsonElement>(responseBody);

            // Without a responses array no item can be matched, so the whole slice is marked
            // failed with status 0 to show there was no per-item HTTP status.
            if (!doc.TryGetProperty("responses", out var responsesProp))
            {
                for (int i = start; i < end; i++)
                {
                    results[i] = new GraphBatchItemResult
                    {
                        Index = i,
                        Success = false,
                        StatusCode = 0,
                        ErrorMessage = "Graph $batch response had no 'responses' array."
                    };
                }
                return;
            }

            var itemsToRetry = new List<int>();
            var batchedRetryAfterSeconds = 0;

            // Entries are matched by id rather than by position, so sub-responses returned in any
            // order still land in the right slot.
            foreach (var respItem in responsesProp.EnumerateArray())
            {
                // An entry missing id or status, or whose id is not in this batch's map, is
                // skipped. Its slot keeps whatever value it already had.
                if (!respItem.TryGetProperty("id", out var idProp) || !respItem.TryGetProperty("status", out var statusProp))
                    continue;

                var subId = idProp.GetString() ?? string.Empty;
                if (!idToOriginalIndex.TryGetValue(subId, out var originalIndex)) continue;

                var statusCode = statusProp.GetInt32();

                // Pick up the inner Retry-After header (sub-responses can echo nested header values per item).
                if (respItem.TryGetProperty("headers", out var subHeaders))
                {
                    foreach (var hdr in subHeaders.EnumerateObject())
                    {
                        if (hdr.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase))
                        {
                            // Values that do not parse as an integer are ignored and leave the
                            // running maximum unchanged.
                            if (int.TryParse(hdr.Value.GetString(), out int inner))
                                batchedRetryAfterSeconds = Math.Max(batchedRetryAfterSeconds, inner);
                        }
                    }
                }

                if (statusCode is >= 200 and < 300)
                {
                    string? newId = null;
                    // A new id is recorded only when the caller asked for it and the success body
                    // is a JSON object with an id property. Otherwise NewItemId stays null even
                    // though Success is true.
                    if (extractNewItemId
                        && respItem.TryGetProperty("body", out var bodyEl)
                        && bodyEl.ValueKind == JsonValueKind.Object
                        && bodyEl.TryGetProperty("id", out var newIdProp))
                    {
                        newId = newIdProp.GetString();
                    }

                    results[originalIndex] = new GraphBatchItemResult
                    {
                        Index = originalIndex,
                        Success = true,
                        StatusCode = statusCode,
                        NewItemId = newId
                    };
                }
                else if (statusCode is 429 or 503)
                {
                    // Don't mark as failed yet — re-queue for next pass once Retry-After has elapsed.
                    itemsToRetry.Add(originalIndex);
                }
                else
                {
                    // The error text comes from the sub-response body when one is present.
                    // Otherwise it falls back to a bare form such as "HTTP 404".
                    var errorMessage = respItem.TryGetProperty("body", out var subErrBody)
                        ? GraphErrorMessageExtractor.Extract(subErrBody, statusCode)
                        : $"HTTP {statusCode}";

                    results[originalIndex] = new GraphBatchItemResult
                    {
                        Index = originalIndex,
                        Success = false,
                        StatusCode = statusCode,
                        ErrorMessage = errorMessage
                    };
                }
            }

            // With no throttled items, every matched slot is already final and no extra request is
            // sent.
            if (itemsToRetry.Count == 0) return;

            // For per-item retries, wait for the max nested Retry-After across all items in this batch, if any was given.
            if (batchedRetryAfterSeconds > 0)
            {
                await DelayWithCountdownAsync(
                    batchedRetryAfterSeconds,
                    remaining => progress?.Invoke(new GraphBatchProgress
                    {
                        BatchNumber = batchNumber,
                        TotalBatches = totalBatches,
                        ProcessedItems = processedSoFar,
                        TotalItems = totalItems,
                        SuccessfulItems = successfulSoFar,
                        FailedItems = failedSoFar,
                        StatusMessage = $"SharePoint throttled {itemsToRetry.Count} item(s) — waiting {remaining}s"
                    }),
                    cancellationToken).ConfigureAwait(false);
            }

            // The throttled subset gets exactly one more attempt. Whatever that pass returns is
            // final for those items.
            await RetryThrottledItemsAsync(
                httpClient, all, itemsToRetry, results, extractNewItemId, cancellationToken, graphBatchHttpCancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Re-submits the throttled subset as one new <c>$batch</c> POST, writing final outcomes back into <paramref name="results"/>.
        /// Any sub-item that comes back 429/503 again simply gets recorded as failed (we don't loop indefinitely).
        /// </summary>
        private async Task RetryThrottledItemsAsync(
            HttpClient httpClient,
            IReadOnlyList<GraphBatchSubRequest> all,
            List<int> itemsToRetry,
            GraphBatchItemResult?[] results,
            bool extractNewItemId,
            CancellationToken cancellationToken,
            CancellationToken graphBatchHttpCancellationToken)
        {
            // Ids are renumbered from 1 over the subset, so retry indexes [3, 7, 15] become "1",
            // "2" and "3" mapped back to 3, 7 and 15.
            var idToOriginalIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            var retryRequests = new List<object>(itemsToRetry.Count);
            for (int i = 0; i < itemsToRetry.Count; i++)
            {
                int origIndex = itemsToRetry[i];
                var sub = (i + 1).ToString();
                idToOriginalIndex[sub] = origIndex;

                var reqObj = new Dictionary<string, object?>
                {
                    ["id"] = sub,
                    ["method"] = all[origIndex].Method,
                    ["url"] = all[origIndex].Url
                };
                if (all[origIndex].Body != null)
                {
                    reqObj["headers"] = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
                    reqObj["body"] = all[origIndex].Body;
                }
                retryRequests.Add(reqObj);
            }

            var retryBatchPayload = new { requests = retryRequests };
            var retryJson = JsonSerializer.Serialize(retryBatchPayload);
            using var retryContent = new StringContent(retryJson, Encoding.UTF8, "application/json");
            using var retryResponse = await httpClient.PostAsync(
                "https://graph.microsoft.com/v1.0/$batch",
                retryContent,
                graphBatchHttpCancellationToken).ConfigureAwait(false);

            // A failed retry request marks every retried item as failed with that status. This
            // includes 429 and 503, since nothing here throws for an outer retry.
            if (!retryResponse.IsSuccessStatusCode)
            {
                var raw = await retryResponse.Content.ReadAsStringAsync(graphBatchHttpCancellationToken).ConfigureAwait(false);
                var sc = (int)retryResponse.StatusCode;
                foreach (var idx in itemsToRetry)
                {
                    results[idx] = new GraphBatchItemResult
                    {
                        Index = idx,
                        Success = false,
                        StatusCode = sc,
                        ErrorMessage = $"Retry batch failed with status {sc}: {GraphErrorMessageExtractor.ExtractFromRaw(raw, sc)}"
                    };
                }
                return;
            }

            var retryBody = await retryResponse.Content.ReadAsStringAsync(graphBatchHttpCancellationToken).ConfigureAwait(false);
            var retryDoc = JsonSerializer.Deserialize<JsonElement>(retryBody);

            // A missing responses array fails only the retried items, with status 0. Slots already
            // settled in the first pass are left as they are.
            if (!retryDoc.TryGetProperty("responses", out var retryResponsesProp))
            {
                foreach (var idx in itemsToRetry)
                {
                    results[idx] = new GraphBatchItemResult
                    {
                        Index = idx,
                        Success = false,
                        StatusCode = 0,
                        ErrorMessage = "Retry $batch response had no 'responses' array."
                    };
                }
                return;
            }

            // As in the first pass, entries with no id, no status or an unknown id are skipped,
            // and their slots keep their earlier value.
            foreach (var respItem in retryResponsesProp.EnumerateArray())
            {
                if (!respItem.TryGetProperty("id", out var idProp) || !respItem.TryGetProperty("status", out var statusProp))
                    continue;

                var subId = idProp.GetString() ?? string.Empty;
                if (!idToOriginalIndex.TryGetValue(subId, out var origIndex)) continue;

                var statusCode = statusProp.GetInt32();

                if (statusCode is >= 200 and < 300)
                {
                    string? newId = null;
                    if (extractNewItemId
                        && respItem.TryGetProperty("body", out var bodyEl)
                        && bodyEl.ValueKind == JsonValueKind.Object
                        && bodyEl.TryGetProperty("id", out var newIdProp))
                    {
                        newId = newIdProp.GetString();
                    }

                    results[origIndex] = new GraphBatchItemResult
                    {
                        Index = origIndex,
                        Success = true,
                        StatusCode = statusCode,
                        NewItemId = newId
                    };
                }
                else
                {
                    var errorMessage = respItem.TryGetProperty("body", out var subErrBody)
                        ? GraphErrorMessageExtractor.Extract(subErrBody, statusCode)
                        : $"HTTP {statusCode}";

                    results[origIndex] = new GraphBatchItemResult
                    {
                        Index = origIndex,
                        Success = false,
                        StatusCode = statusCode,
                        ErrorMessage = errorMessage
                    };
                }
            }
        }

        /// <summary>
        /// Delegates to <see cref="GetAllListItems"/>, which pages via <c>@odata.nextLink</c>.
        /// </summary>
        public async Task<List<ItemInfo>> GetListItemsAsync(string accessToken, string siteId, string listId, bool assumeAccessTokenAlreadyValidated = false)
        {
            // The flag is passed to GetAllListItems as true whatever value the caller supplied.
            return await GetAllListItems(accessToken, siteId, listId, assumeAccessTokenAlreadyValidated: true);
        }

        public async Task<List<ItemInfo>> GetAllListItems(string accessToken, string siteId, string listId, bool assumeAccessTokenAlreadyValidated = false)
        {
            _logger.LogDebug("List items fetch started for site {SiteId}, list {ListId}", siteId, listId);
            // Builds a Graph client from the given access token. Every page of this listing is
            // requested through that client.
            var graphClient = _authenticationService.CreateGraphClient(accessToken);
            var allItems = new List<ItemInfo>();

            try
            {
                // Expanding fields fills item.Fields.AdditionalData with the column values.
                // Without it, each ItemInfo would hold only its Id.
                var response = await graphClient.Sites[siteId].Lists[listId].Items.GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Expand = new[] { "fields" };
                });

                if (response?.Value != null)
                {
                    foreach (var item in response.Value)
                    {
                        var itemInfo = new ItemInfo();
                        itemInfo.Id = item.Id;

                        if (item.Fields != null)
                        {
                            // Each column value goes through ExtractDisplayValue and is stored
                            // under its column name. A repeated key overwrites the earlier value.
                            foreach (var field in item.Fields.AdditionalData)
                            {
                                var displayValue = ExtractDisplayValue(field.Value);
                                itemInfo.Fields[field.Key] = displayValue;
                            }
                        }

                        allItems.Add(itemInfo);
                    }
                }

                // The loop runs while the last page reported a next link. A null response also
                // ends it, because the null-conditional yields null.
                while (response?.OdataNextLink != null)
                {
                    try
                    {
                        // The next link is used as the URL template as it stands. It already
                        // carries the query, including the skip token and the fields expansion, so
                        // no parameters are added here.
                        var requestInfo = new RequestInformation
                        {
                            HttpMethod = Method.GET,
                            UrlTemplate = response.OdataNextLink
                        };

                        // Sends through the client's request adapter with the
                        // ListItemCollectionResponse factory, so each later page parses into the
                        // same shape as the first and is flattened by the same field loop.
                        response = await graphClient.RequestAdapter.SendAsync(
                            requestInfo,
                            factory: ListItemCollectionResponse.CreateFromDiscriminatorValue);

                        if (response?.Value != null)
                        {
                            foreach (var item in response.Value)
                            {
                                var itemInfo = new ItemInfo();
                                itemInfo.Id = item.Id;

                                if (item.Fields != null)
                                {
                                    foreach (var field in item.Fields.AdditionalData)
                                    {
                                        var displayValue = ExtractDisplayValue(field.Value);
                                        itemInfo.Fields[field.Key] = displayValue;
                                    }
                                }

                                allItems.Add(itemInfo);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on a later page is logged and rethrown, so no partial list is
                        // returned.
                        _logger.LogError(ex, "Error retrieving next page of items from site {SiteId}, list {ListId}", siteId, listId);
                        throw;
                    }
                }

                // This point is reached only after the last page, so the count logged and returned
                // covers every page fetched.
                _logger.LogDebug("Retrieved {ItemCount} items from site {SiteId}, list {ListId}", allItems.Count, siteId, listId);
                return allItems;
            }
            catch (Exception ex)
            {
                // A failure on any page reaches here. It is logged and rethrown, so
                // the caller gets no partial list.
                _logger.LogError(ex, "Error retrieving items from site {SiteId}, list {ListId}", siteId, listId);
                throw;
            }
        }
    }
}
