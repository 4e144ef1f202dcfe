/*
 * Enumerates the lists of a SharePoint site and all its subsites through Microsoft Graph, and
 * sends groups of sub-requests to Graph as JSON batches. It also holds the checks that tell
 * generic lists, hidden lists and system columns apart. The site walk runs sibling subsites in
 * parallel. They share one processed-site set guarded by a lock, so each site is claimed once.
 * Errors are counted in a FetchFailureTracker instead of being thrown. The batch executor splits
 * the sub-requests into chunks of at most 20 and sets a fresh bearer header per chunk. It hands
 * each chunk to SendBatchWithWholeBatchRetryAsync and keeps one result slot per sub-request,
 * aligned with the input by index.
 */
using Telrenor.SharePointImport.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GraphList = Microsoft.Graph.Models.List;

namespace GarveRa.Services.Services.Import
{
    public partial class ImportService : IImportService
    {
        /// <summary>
        /// Recursively walks this site and every descendant subsite. Each site is visited
        /// at most once across parallel siblings.
        /// </summary>
        private async Task<List<GraphList>> GetVisibleNonSystemListsRecursivelyAsync(
            GraphServiceClient graphClient,
            string siteId,
            HashSet<string> processedSites,
            object processedSitesLock,
            FetchFailureTracker failures)
        {
            // Starts empty, so a site already claimed by another branch contributes nothing to the
            // combined result.
            var lists = new List<GraphList>();

            // The check and the add happen under one lock because HashSet is not thread-safe.
            // Without it, two parallel branches reaching the same site could both pass the check
            // and list it twice.
            lock (processedSitesLock)
            {
                if (processedSites.Contains(siteId))
                {
                    return lists;
                }
                processedSites.Add(siteId);
            }

            // An exception from this site's paging is caught here rather than propagated. Lists
            // appended before the failure are still returned at the end, and the tracker lets the
            // caller see that the catalogue is partial.
            try
            {
                await AppendVisibleGenericListsFromSitePagedAsync(
                        graphClient,
                        siteId,
                        lists)
                    .ConfigureAwait(false);

                // Recurse into descendant subsites.
                var siteIds = await CollectChildSiteIdsPagedAsync(graphClient, siteId).ConfigureAwait(false);

                // A leaf site returns only its own lists.
                if (siteIds.Count == 0)
                {
                    return lists;
                }

                // Every child is walked concurrently with the same set, lock and tracker. The
                // Select is lazy, and Task.WhenAll enumerates it, which starts all the child walks
                // at once.
                var tasks = siteIds.Select(id => GetVisibleNonSystemListsRecursivelyAsync(
                    graphClient, id,
                    processedSites, processedSitesLock, failures));
                var siteLists = await Task.WhenAll(tasks).ConfigureAwait(false);

                // Task.WhenAll returns results in subsite order, not completion order, so the
                // combined list keeps a stable parent-then-children order.
                foreach (var siteListCollection in siteLists)
                {
                    lists.AddRange(siteListCollection);
                }
            }
            catch (Exception ex)
            {
                // The count is incremented with Interlocked, so parallel branches failing together
                // are all recorded.
                failures.MarkFailed();
                _logger.LogWarning(ex, "SharePoint catalogue: failed enumerating lists/subsites for site {SiteId}", siteId);
            }

            return lists;
        }

        private static bool IsGenericList(GraphList list)
        {
            // A list without the list facet yields null here and so counts as not generic.
            return list.ListProp?.Template == "genericList";
        }

        private static bool IsListHidden(GraphList list)
        {
            // Graph sends the flag inside the list facet ("list": {"hidden": true}), read as ListProp.
            return list.ListProp?.Hidden == true;
        }

        /// <summary>
        /// Identifies whether a column is a system column that should be excluded from import/export operations.
        /// </summary>
        /// <param name="column">The column definition to evaluate</param>
        /// <returns>True if the column is a system column, false otherwise</returns>
        private static bool IsSystemColumn(Microsoft.Graph.Models.ColumnDefinition column)
        {
            // An unnamed column is kept, not treated as a system column.
            if (column.Name == null) return false;

            // Lowercasing makes every name check below case-insensitive, for example "Created"
            // becomes "created" and matches the list.
            var columnName = column.Name.ToLowerInvariant();

            // Common system columns that should be excluded
            var systemColumns = new[]
            {
                "title", "id", "created", "modified", "createdby", "modifiedby",
                "author", "editor", "authorlookupid", "editorlookupid",
                "appauthorlookupid", "appeditorlookupid", "linktitle", "linktitle2",
                "docicon", "filetype", "filesize", "fileleafref", "filelink",
                "contenttype", "contenttypeid", "version", "versionnumber", "revision",
                "revisionnumber", "checkoutuser", "checkoutdate", "checkincomment",
                "checkoutcomment", "checkoutversion", "owshiddenversion",
                "workflowversion", "workflowinstanceid", "workflowstatus",
                "workflowoutcome", "workflowname", "workflowtemplate",
                "workflowassignedto", "workflowstartdate", "workflowenddate",
                "workflowduration", "workflowcomments", "workflowhistory",
                "workflowtasks", "workflowapprovalstatus", "workflowapprovaldate",
                "workflowapprovalcomments", "workflowapprovalassignedto",
                "workflowapprovaloutcome", "workflowapprovalhistory",
                "workflowapprovaltasks", "workflowapprovaltemplate",
                "workflowapprovalname", "workflowapprovalinstanceid",
                "workflowapprovalversion", "workflowapprovalstatus",
                "workflowapprovaldate", "workflowapprovalcomments",
                "workflowapprovalassignedto", "workflowapprovaloutcome",
                "workflowapprovalhistory", "workflowapprovaltasks",
                "workflowapprovaltemplate", "workflowapprovalname",
                "workflowapprovalinstanceid", "workflowapprovalversion",
                "workflowapprovalstatus", "workflowapprovaldate",
                "workflowapprovalcomments", "workflowapprovalassignedto",
                "workflowapprovaloutcome", "workflowapprovalhistory",
                "workflowapprovaltasks", "workflowapprovaltemplate",
                "workflowapprovalname", "workflowapprovalinstanceid",
                "workflowapprovalversion", "workflowapprovalstatus",
                "workflowapprovaldate", "workflowapprovalcomments",
                "workflowapprovalassignedto", "workflowapprovaloutcome",
                "workflowapprovalhistory", "workflowapprovaltasks",
                "workflowapprovaltemplate", "workflowapprovalname",
                "workflowapprovalinstanceid", "workflowapprovalversion"
            };

            // A leading underscore marks a system column before any other test.
            if (columnName.StartsWith("_")) return true;

            // Check if it's a known system column
            if (systemColumns.Contains(columnName)) return true;

            // Check for common system column patterns
            if (column.ReadOnly ?? false) return true;

            // Check for columns that contain common system markers
            if (columnName.Contains("system") || columnName.Contains("internal") ||
                columnName.Contains("hidden") || columnName.Contains("metadata"))
                return true;

            // For example, a writable column "Status" passes every test and is kept, while
            // "HiddenNotes" was already excluded by the "hidden" substring check.
            return false;
        }

        /// <summary>OData JSON often carries numbers as strings; read them leniently with case-insensitive property names.</summary>
        private static readonly JsonSerializerOptions GraphODataJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        /// <summary>
        /// Being static, this counter is shared by every ImportService instance in the process and
        /// is not reset between imports.
        /// </summary>
        private static int _totalItemsProcessed = 0;
        private static readonly object _counterLock = new object();

        /// <summary>
        /// Adapts a delegate to IProgress&lt;T&gt;. Unlike Progress&lt;T&gt;, Report runs the
        /// delegate synchronously on the reporting thread instead of posting to a captured
        /// synchronization context.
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

        /// <summary>
        /// One entry of a Graph JSON batch: HTTP method, request URL and an optional body, null
        /// when the request carries none.
        /// </summary>
        private sealed record GraphBatchSubRequest(string Method, string Url, object? Body);

        /// <summary>
        /// Treats (sheet name, row number) keys as equal when the names match ignoring case and the
        /// row numbers are equal, with a null row equal only to another null row.
        /// </summary>
        private sealed class SheetRowKeyComparer : IEqualityComparer<(string, int?)>
        {
            public bool Equals((string, int?) x, (string, int?) y)
            {
                return string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase)
                    && Nullable.Equals(x.Item2, y.Item2);
            }

            public int GetHashCode((string, int?) v)
            {
                // Multiplication binds tighter than XOR, so this is (nameHash * 397) ^ rowHash. A
                // null row hashes to 0, and using the same case-insensitive comparer as Equals
                // keeps equal keys on equal hashes.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(v.Item1) * 397 ^ v.Item2.GetHashCode();
            }
        }

        /// <summary>
        /// Choices keeps the column's defined order for display, while ChoiceSet gives
        /// case-insensitive membership checks.
        /// </summary>
        private sealed class ChoiceColumnConstraint
        {
            public bool AllowTextEntry { get; init; }

            public string DisplayName { get; init; } = string.Empty;

            public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();

            /// <summary>
            /// With this comparer, "Open" and "open" count as the same choice.
            /// </summary>
            public HashSet<string> ChoiceSet { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets parallel site walks record failures without a lock; callers only need to know
        /// whether any failure occurred.
        /// </summary>
        private sealed class FetchFailureTracker
        {
            private int _failures;

            public void MarkFailed()
            {
                Interlocked.Increment(ref _failures);
            }

            /// <summary>
            /// The volatile read sees increments made on other threads.
            /// </summary>
            public bool HasFailures => Volatile.Read(ref _failures) > 0;
        }

        /// <summary>
        /// Returns one result per sub-request at the same index. If leaveUnattemptedAsNull is set,
        /// cancellation returns the array with unfinished slots null. Otherwise cancellation
        /// propagates, and a normal run leaves no slot null.
        /// </summary>
        private async Task<IReadOnlyList<Telrenor.SharePointImport.Models.GraphBatchItemResult>> ExecuteGraphBatchRequestsCoreAsync(
                GraphServiceClient? graphClient,
                IReadOnlyList<ImportService.GraphBatchSubRequest> subRequests,
                CancellationToken cancellationToken,
                int batchSize,
                Action<Telrenor.SharePointImport.Models.GraphBatchProgress>? progress,
                IAccessTokenProvider? tokenProvider,
                string? accessToken,
                bool extractNewItemId,
                bool suppressGraphBatchHttpCancellation,
                bool leaveUnattemptedAsNull)
        {
            // Microsoft Graph JSON batching accepts at most 20 requests per batch.
            if (batchSize <= 0 || batchSize > 20)
            {
                throw new ArgumentException("Batch size must be between 1 and 20", nameof(batchSize));
            }

            var total = subRequests.Count;
            var results = new Telrenor.SharePointImport.Models.GraphBatchItemResult[total];
            // Empty input returns an empty array before any HTTP client is created or progress is
            // reported.
            if (total == 0)
            {
                return results;
            }

            // For example, 45 sub-requests with batch size 20 give Ceiling(2.25) = 3 chunks,
            // covering indexes 0–19, 20–39 and 40–44.
            var outerBatches = (int)Math.Ceiling((double)total / batchSize);
            var processedItems = 0;
            var successfulItems = 0;
            var failedItems = 0;
            // With suppression, the HTTP sends get CancellationToken.None, so a chunk already in
            // flight is not aborted. Cancellation is still observed at the checks before and after
            // each chunk.
            var batchHttpToken = suppressGraphBatchHttpCancellation ? CancellationToken.None : cancellationToken;

            // One client is reused for every chunk and disposed when the method returns.
            using var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            try
            {
                for (int b = 0; b < outerBatches; b++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The token is fetched per chunk, so a long run can pick up a renewed token
                    // from the provider. Without a provider, the fixed accessToken is required to
                    // be non-null.
                    var bearer = tokenProvider != null
                        ? await tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false)
                        : accessToken!;
                    httpClient.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);

                    // Continuing the example, chunk b = 2 gives start 40, end Min(60, 45) = 45 and
                    // batchCount 5.
                    var start = b * batchSize;
                    var end = Math.Min(start + batchSize, total);
                    var batchCount = end - start;

                    // Reported before sending, so the counts still reflect only earlier chunks;
                    // for the last chunk the message reads "Processing item(s) 41–45 of 45".
                    progress?.Invoke(new Telrenor.SharePointImport.Models.GraphBatchProgress
                    {
                        BatchNumber = b + 1,
                        TotalBatches = outerBatches,
                        ProcessedItems = processedItems,
                        TotalItems = total,
                        SuccessfulItems = successfulItems,
                        FailedItems = failedItems,
                        StatusMessage = $"Processing item(s) {processedItems + 1}–{processedItems + batchCount} of {total}",
                    });

                    // Receives the shared results array, the range [start, end) and the counters
                    // as they stood before this chunk. The counters are passed by value, so only
                    // the loop below updates them.
                    await SendBatchWithWholeBatchRetryAsync(
                        httpClient,
                        subRequests,
                        start,
                        end,
                        results,
                        extractNewItemId,
                        progress,
                        b + 1,
                        outerBatches,
                        processedItems,
                        total,
                        successfulItems,
                        failedItems,
                        cancellationToken,
                        batchHttpToken).ConfigureAwait(false);

                    for (var i = start; i < end; i++)
                    {
                        // A slot left empty means the response had no entry for that item. It is
                        // recorded as a failure with StatusCode 0 so that successes plus failures
                        // always equal batchCount.
                        if (results[i] == null)
                        {
                            results[i] = new Telrenor.SharePointImport.Models.GraphBatchItemResult
                            {
                                Index = i,
                                Success = false,
                                StatusCode = 0,
                                ErrorMessage = "Batch did not produce a result for this item.",
                            };
                        }
                        if (results[i].Success)
                            successfulItems++;
                        else
                            failedItems++;
                    }

                    processedItems += batchCount;

                    // The list is allocated only when this chunk has a failure; otherwise an empty
                    // array is reported.
                    List<Telrenor.SharePointImport.Models.GraphBatchItemResult>? newlyFailedThisBatch = null;
                    for (var idx = start; idx < end; idx++)
                    {
                        var r = results[idx];
                        if (r != null && !r.Success)
                        {
                            newlyFailedThisBatch ??= new List<Telrenor.SharePointImport.Models.GraphBatchItemResult>();
                            newlyFailedThisBatch.Add(r);
                        }
                    }

                    progress?.Invoke(new Telrenor.SharePointImport.Models.GraphBatchProgress
                    {
                        BatchNumber = b + 1,
                        TotalBatches = outerBatches,
                        ProcessedItems = processedItems,
                        TotalItems = total,
                        SuccessfulItems = successfulItems,
                        FailedItems = failedItems,
                        StatusMessage = $"Processed {processedItems} of {total} item(s)",
                        NewlyFailedItems = newlyFailedThisBatch ?? (IReadOnlyList<Telrenor.SharePointImport.Models.GraphBatchItemResult>)Array
                            .Empty<Telrenor.SharePointImport.Models.GraphBatchItemResult>(),
                    });

                    // Checked after the progress report, so a cancelled run stops before fetching
                    // a token for the next chunk.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (OperationCanceledException) when (leaveUnattemptedAsNull)
            {
                // Returns the partly filled array, where slots of chunks not finished, and any
                // items an interrupted chunk did not write, remain null.
                return results;
            }

            if (!leaveUnattemptedAsNull)
            {
                // Defensive: any index that's still default-constructed should be marked
                // as not-attempted (StatusCode 0) so callers don't see a misleading "success".
                for (int i = 0; i < total; i++)
                {
                    if (results[i] == null)
                    {
                        results[i] = new Telrenor.SharePointImport.Models.GraphBatchItemResult
                        {
                            Index = i,
                            Success = false,
                            StatusCode = 0,
                            ErrorMessage = "Request was not attempted (batch incomplete).",
                        };
                    }
                }
            }

            return results;
        }
    }
}
