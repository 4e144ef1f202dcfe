/*
 * Deletes the items the planner marks in each group through the import service's batched delete,
 * and reports progress and per-item results. ResolveAsync flattens the groups into one ordered
 * list tagged with each item's group index. It then drops skipped keys and caps the count. It
 * derives cumulative per-group boundaries so that the progress callback can turn a processed-item
 * count into a count of finished groups. The flattened order is shared by the delete requests, the
 * batch results and the failure indices, so position i means the same item in all three.
 * Cancellation is logged with the last processed count and rethrown.
 */
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Services.Duplicates;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Deletes duplicate list items via Graph $batch.
/// </summary>
public sealed class DuplicateResolutionService : IDuplicateResolutionService
{
    /// <summary>
    /// Passed to the batch call as the number of deletes per request; Microsoft Graph JSON batching
    /// accepts at most 20 requests per batch.
    /// </summary>
    private const int BatchSize = 20;

    private readonly IImportService _importService;
    private readonly IAccessTokenProvider _accessTokenProvider;
    private readonly ILogger<DuplicateResolutionService> _logger;

    public DuplicateResolutionService(
        IImportService importService,
        IAccessTokenProvider accessTokenProvider,
        ILogger<DuplicateResolutionService> logger)
    {
        _importService = importService;
        _accessTokenProvider = accessTokenProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DuplicateResolutionResult>> ResolveAsync(
        IReadOnlyList<DuplicateGroup> groups,
        IProgress<DuplicateResolutionProgress>? progress,
        CancellationToken cancellationToken,
        int? maxDeletesInThisRun = null,
        IReadOnlySet<(string SiteId, string ListId, string ItemId)>? skipItemKeys = null)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Requests a token before any planning and discards the returned value; the provider
        // itself is handed to the batch call.
        await _accessTokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);

        int totalGroups = groups.Count;
        var flatWithIndex = new List<(int GroupIndex, DuplicateGroup Group, DuplicateCandidateItem Item)>();
        // Items are appended group by group in group order, so each group's deletes form one
        // contiguous run; the boundaries below rely on this.
        for (int g = 0; g < totalGroups; g++)
        {
            var group = groups[g];
            foreach (var item in DuplicateDeletionPlanner.GetItemsToDelete(group))
            {
                flatWithIndex.Add((g, group, item));
            }
        }

        // Matching uses the set's own comparison on the site, list and item ID tuple. The skip
        // filter runs before the cap, so skipped items do not use up the limit.
        if (skipItemKeys is { Count: > 0 })
        {
            flatWithIndex = flatWithIndex
                .Where(t => !skipItemKeys.Contains((t.Item.SiteId, t.Item.ListId, t.Item.ItemId)))
                .ToList();
        }

        // Take keeps the earliest items, so earlier groups are filled before later ones. For
        // example, groups needing 3, 2 and 4 deletes with a cap of 4 keep 3, 1 and 0.
        if (maxDeletesInThisRun is { } maxDeletes && flatWithIndex.Count > maxDeletes)
        {
            flatWithIndex = flatWithIndex.Take(maxDeletes).ToList();
        }

        var groupItemCountsTruncated = new int[totalGroups];
        foreach (var (groupIndex, _, _) in flatWithIndex)
        {
            groupItemCountsTruncated[groupIndex]++;
        }

        // Running totals of the counts per group; counts of 3, 1 and 0 give boundaries 3, 4, 4. A
        // group with no deletes counts as finished once the groups before it are.
        var groupBoundariesTruncated = new int[totalGroups];
        int acc = 0;
        for (int g = 0; g < totalGroups; g++)
        {
            acc += groupItemCountsTruncated[g];
            groupBoundariesTruncated[g] = acc;
        }

        var deleteRequests = flatWithIndex
            .Select(f => new GraphItemDeleteRequest(f.Item.SiteId, f.Item.ListId, f.Item.ItemId))
            .ToList();

        int skipKeyCount = skipItemKeys?.Count ?? 0;
        _logger.LogDebug(
            "Duplicate resolve started: {GroupCount} group(s), {DeleteCount} delete(s), batch size {BatchSize}, maxDeletes={MaxDeletes}, skipKeys={SkipCount}",
            totalGroups,
            deleteRequests.Count,
            BatchSize,
            maxDeletesInThisRun,
            skipKeyCount);

        // With nothing to delete, the batch service is never called; completion is reported with
        // all groups done and an empty result is returned.
        if (deleteRequests.Count == 0)
        {
            _logger.LogDebug("Duplicate resolve skipped: no items to delete");
            progress?.Report(new DuplicateResolutionProgress(
                "Completed",
                totalGroups,
                totalGroups,
                string.Empty,
                0,
                0,
                0,
                "",
                null));
            return Array.Empty<DuplicateResolutionResult>();
        }

        // Written by the progress callback so that the cancellation log can show how far the run
        // got.
        int lastProcessedCount = 0;
        IReadOnlyList<GraphBatchItemResult> batchResults;
        try
        {
            batchResults = await _importService.BatchDeleteListItemsAsync(
                _accessTokenProvider,
                deleteRequests,
                BatchSize,
                p =>
                {
                    lastProcessedCount = p.ProcessedItems;
                    int completedGroups = 0;
                    for (int g = 0; g < totalGroups; g++)
                    {
                        // Stops at the first group whose boundary exceeds the processed count, so
                        // completedGroups is the length of the fully processed prefix. With
                        // boundaries 3, 4, 4: a count of 3 gives 1, and a count of 4 gives 3.
                        if (groupBoundariesTruncated[g] <= p.ProcessedItems)
                        {
                            completedGroups = g + 1;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Shows the first unfinished group, or an empty string once every group is
                    // done.
                    string currentDisplay = completedGroups < totalGroups
                        ? groups[completedGroups].BusinessKeyDisplay
                        : string.Empty;

                    IReadOnlyList<DuplicateResolutionResult>? newlyFailed = null;
                    if (p.NewlyFailedItems.Count > 0)
                    {
                        var list = new List<DuplicateResolutionResult>(p.NewlyFailedItems.Count);
                        foreach (var b in p.NewlyFailedItems)
                        {
                            // b.Index is a position in deleteRequests, which matches
                            // flatWithIndex; indices out of range are dropped from the report.
                            if (b.Index >= 0 && b.Index < flatWithIndex.Count)
                            {
                                var (_, group, item) = flatWithIndex[b.Index];
                                list.Add(new DuplicateResolutionResult
                                {
                                    GroupId = group.GroupId,
                                    SiteId = item.SiteId,
                                    ItemId = item.ItemId,
                                    ListId = item.ListId,
                                    ListName = item.ListName,
                                    Action = group.ResolutionAction,
                                    Success = false,
                                    ErrorMessage = b.ErrorMessage ?? $"HTTP {b.StatusCode}",
                                });
                            }
                        }

                        newlyFailed = list;
                    }

                    progress?.Report(new DuplicateResolutionProgress(
                        "Deleting duplicates",
                        completedGroups,
                        totalGroups,
                        currentDisplay,
                        p.ProcessedItems,
                        p.SuccessfulItems,
                        p.FailedItems,
                        p.StatusMessage,
                        newlyFailed));
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug(
                "Duplicate resolve cancelled after {ProcessedCount}/{DeleteCount} item(s)",
                lastProcessedCount,
                deleteRequests.Count);
            throw;
        }

        var results = new List<DuplicateResolutionResult>(flatWithIndex.Count);
        int successCount = 0;
        int failCount = 0;
        for (int i = 0; i < flatWithIndex.Count; i++)
        {
            // Batch results are read by the same index as the flattened list. A null entry adds no
            // result and counts as neither a success nor a failure.
            var batch = batchResults[i];
            if (batch is null)
            {
                continue;
            }

            var (_, group, item) = flatWithIndex[i];
            if (!batch.Success)
            {
                failCount++;
                _logger.LogWarning(
                    "Failed to delete item {ItemId} from list {ListId}: {Status} {Error}",
                    item.ItemId,
                    item.ListId,
                    batch.StatusCode,
                    batch.ErrorMessage);
            }
            else
            {
                successCount++;
            }

            // A failure with no error message falls back to its HTTP status text; a success
            // carries an empty message.
            results.Add(new DuplicateResolutionResult
            {
                GroupId = group.GroupId,
                SiteId = item.SiteId,
                ItemId = item.ItemId,
                ListId = item.ListId,
                ListName = item.ListName,
                Action = group.ResolutionAction,
                Success = batch.Success,
                ErrorMessage = batch.Success ? string.Empty : batch.ErrorMessage ?? $"HTTP {batch.StatusCode}"
            });
        }

        _logger.LogDebug(
            "Duplicate resolve completed: {SuccessCount} succeeded, {FailureCount} failed",
            successCount,
            failCount);

        // Uses results.Count rather than the request count, so items whose batch result was null
        // are not reported as processed.
        progress?.Report(new DuplicateResolutionProgress(
            "Completed",
            totalGroups,
            totalGroups,
            string.Empty,
            results.Count,
            successCount,
            failCount,
            "",
            null));

        return results;
    }
}
