/*
 * Finds duplicate SharePoint list items by a composite key built from chosen columns. ScanAsync
 * authenticates once, then loads the columns and all items of each selected list through the
 * import service. Each row becomes a candidate holding its keys, user-column values and dates.
 * Candidates are bucketed by a partition key that follows the within/across options, and buckets
 * of two or more become groups with a preselected keeper. Progress is reported per list, per
 * fetched page, and once before grouping.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Loads SharePoint list items and groups duplicates by multi-column business key.
/// </summary>
public sealed class DuplicateDetectionService : IDuplicateDetectionService
{
    /// <summary>
    /// Joins the normalized key parts, and the list id to the key in within-list mode. For parts
    /// "A" and "B" the normalized key is "A", this character, "B", unlike the " | " used for
    /// display.
    /// </summary>
    private const char KeyPartSeparator = '\u001F';

    private readonly IImportService _importService;
    private readonly IAuthenticationService _authenticationService;
    private readonly ILogger<DuplicateDetectionService> _logger;

    public DuplicateDetectionService(
        IImportService importService,
        IAuthenticationService authenticationService,
        ILogger<DuplicateDetectionService> logger)
    {
        _importService = importService;
        _authenticationService = authenticationService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<DuplicateGroup>> ScanAsync(
        IReadOnlyList<DuplicateBusinessKeySelection> selections,
        DuplicateScanOptions options,
        IProgress<DuplicateScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selections);
        ArgumentNullException.ThrowIfNull(options);

        // A scan with both flags off is rejected before authentication or any load.
        if (!options.CompareWithinLists && !options.CompareAcrossLists)
        {
            throw new InvalidOperationException(
                "Select at least one of \"within lists\" or \"across lists\" scan options.");
        }

        if (selections.Count == 0)
        {
            _logger.LogDebug("Duplicate scan skipped: no list selections");
            return Array.Empty<DuplicateGroup>();
        }

        // One token serves every list in the loop. A null or empty token stops the scan before any
        // list is loaded.
        var accessToken = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(accessToken))
        {
            throw new InvalidOperationException("No access token available. Please authenticate first.");
        }

        var candidates = new List<DuplicateCandidateItem>();
        var totalLists = selections.Count;
        var completedLists = 0;
        var fetchedTotal = 0;

        try
        {
            _logger.LogDebug(
                "Duplicate scan started: {ListCount} list(s), within={CompareWithinLists}, across={CompareAcrossLists}",
                totalLists,
                options.CompareWithinLists,
                options.CompareAcrossLists);

            foreach (var sel in selections)
            {
                cancellationToken.ThrowIfCancellationRequested();

                progress?.Report(new DuplicateScanProgress(
                    "Loading items",
                    completedLists,
                    totalLists,
                    sel.ListName,
                    fetchedTotal));

                // The columns are read only to learn which field keys count as user columns. Only
                // those fields are copied into each candidate's FieldValues.
                var columns = await _importService.GetListColumnsAsync(accessToken, sel.SiteId, sel.ListId, false).ConfigureAwait(false);
                var userColumnKeys = DuplicateRestoreFieldMapper.GetUserColumnFieldKeysFromColumns(columns);

                // Snapshot of the running total, captured per list because fetchedTotal changes
                // later. With 120 items from earlier lists and a page report of 50, progress shows
                // 170.
                var fetchedBeforeThisList = fetchedTotal;
                var innerProgress = new Progress<(int Fetched, int? Total)>(p =>
                {
                    progress?.Report(new DuplicateScanProgress(
                        "Loading items",
                        completedLists,
                        totalLists,
                        sel.ListName,
                        fetchedBeforeThisList + p.Fetched));
                });

                var rows = await _importService.GetAllListItemsWithProgressAsync(
                    accessToken,
                    sel.SiteId,
                    sel.ListId,
                    innerProgress,
                    cancellationToken).ConfigureAwait(false);

                fetchedTotal += rows.Count;

                foreach (var row in rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // With IgnoreEmptyKeys off, rows whose key parts are all empty keep an empty
                    // normalized key and fall into one shared bucket.
                    var (displayKey, normalizedKey) = BuildBusinessKeys(row, sel.SelectedColumns, options);
                    if (options.IgnoreEmptyKeys && string.IsNullOrEmpty(normalizedKey))
                    {
                        continue;
                    }

                    // Case-insensitive, so if the row holds two keys that differ only in case, the
                    // later one wins.
                    var fieldValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in row.Fields)
                    {
                        if (!userColumnKeys.Contains(kv.Key))
                        {
                            continue;
                        }

                        fieldValues[kv.Key] = kv.Value;
                    }

                    // The row's own dates take precedence. The Created and Modified fields are
                    // parsed only when the row value is null.
                    var created = row.Created ?? TryParseDateFromFields(row.Fields, "Created");
                    var modified = row.Modified ?? TryParseDateFromFields(row.Fields, "Modified");

                    candidates.Add(new DuplicateCandidateItem
                    {
                        SiteId = sel.SiteId,
                        ListId = sel.ListId,
                        ListName = sel.ListName,
                        ItemId = row.Id,
                        BusinessKeyDisplay = displayKey,
                        BusinessKeyNormalized = normalizedKey,
                        FieldValues = fieldValues,
                        CreatedDateTime = created,
                        ModifiedDateTime = modified,
                    });
                }

                completedLists++;
                _logger.LogDebug(
                    "Duplicate scan loaded list {ListName}: {ItemCount} item(s), {CompletedLists}/{TotalLists} list(s), {CandidateCount} candidate(s)",
                    sel.ListName,
                    rows.Count,
                    completedLists,
                    totalLists,
                    candidates.Count);
                progress?.Report(new DuplicateScanProgress(
                    "Loading items",
                    completedLists,
                    totalLists,
                    sel.ListName,
                    fetchedTotal));
            }

            // The item figure here is the candidate count, which is lower than the fetched rows
            // when empty keys were skipped.
            progress?.Report(new DuplicateScanProgress(
                "Grouping",
                totalLists,
                totalLists,
                string.Empty,
                candidates.Count));

            _logger.LogDebug("Duplicate scan grouping {CandidateCount} candidate(s)", candidates.Count);

            // Ordinal comparison is enough because any case folding is already in the normalized
            // key.
            var partitions = new Dictionary<string, List<DuplicateCandidateItem>>(StringComparer.Ordinal);
            foreach (var c in candidates)
            {
                var key = BuildPartitionKey(c, options);
                if (!partitions.TryGetValue(key, out var bucket))
                {
                    bucket = new List<DuplicateCandidateItem>();
                    partitions[key] = bucket;
                }

                bucket.Add(c);
            }

            var groups = new List<DuplicateGroup>();
            foreach (var bucket in partitions.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (bucket.Count < 2)
                {
                    continue;
                }

                // Across-only mode partitions by key alone, so a bucket whose items all come from
                // one list is dropped. With both modes on, such buckets are kept.
                if (!options.CompareWithinLists && options.CompareAcrossLists)
                {
                    var distinctLists = bucket.Select(x => x.ListId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    if (distinctLists < 2)
                    {
                        continue;
                    }
                }

                // Both keys come from the first candidate, the earliest in selection and row
                // order. With IgnoreCase on, other members' display text may differ in case.
                var first = bucket[0];
                var g = new DuplicateGroup
                {
                    BusinessKeyDisplay = first.BusinessKeyDisplay,
                    BusinessKeyNormalized = first.BusinessKeyNormalized,
                    Items = new ObservableCollection<DuplicateCandidateItem>(bucket),
                };

                // Default keeper: newest modified instance (tie-break: newest created). Stable when dates missing.
                var keeper = bucket
                    .OrderByDescending(x => x.ModifiedDateTime ?? DateTime.MinValue)
                    .ThenByDescending(x => x.CreatedDateTime ?? DateTime.MinValue)
                    .First();

                // Missing dates sort as DateTime.MinValue, so an undated item loses to any dated
                // one.
                g.SelectedItemToKeep = keeper;
                g.ResolutionAction = DuplicateResolutionAction.KeepSelected;
                groups.Add(g);
            }

            groups.Sort((a, b) => string.Compare(a.BusinessKeyDisplay, b.BusinessKeyDisplay, StringComparison.OrdinalIgnoreCase));
            _logger.LogDebug(
                "Duplicate scan completed: {GroupCount} group(s) from {CandidateCount} candidate(s)",
                groups.Count,
                candidates.Count);
            return groups;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any check or from the item fetch is logged with how far loading
            // got, then rethrown, so no partial groups are returned.
            _logger.LogDebug(
                "Duplicate scan cancelled after {CompletedLists}/{TotalLists} list(s), {CandidateCount} candidate(s)",
                completedLists,
                totalLists,
                candidates.Count);
            throw;
        }
    }

    /// <summary>
    /// Within-only mode prefixes the list id, so equal keys in different lists fall into separate
    /// buckets. For list L1 and key "ABC" the result is "L1", separator, "ABC". The other enabled
    /// combination uses the key alone, so a bucket can span lists.
    /// </summary>
    private static string BuildPartitionKey(DuplicateCandidateItem item, DuplicateScanOptions options)
    {
        if (options.CompareWithinLists && !options.CompareAcrossLists)
        {
            return item.ListId + KeyPartSeparator + item.BusinessKeyNormalized;
        }

        return item.BusinessKeyNormalized;
    }

    /// <summary>
    /// Builds both keys from the selected columns in order. With TrimWhitespace and IgnoreCase on,
    /// the value " Abc " plus a missing field give the display key "Abc | " and the normalized key
    /// "ABC" plus separator. When every part is empty the normalized key is empty, while the
    /// display still holds the joins.
    /// </summary>
    private static (string Display, string Normalized) BuildBusinessKeys(
        ItemInfo row,
        IReadOnlyList<ColumnInfo> keyColumns,
        DuplicateScanOptions options)
    {
        var displayParts = new List<string>();
        var normalizedParts = new List<string>();
        foreach (var col in keyColumns)
        {
            // A missing column becomes an empty part, so it still keeps its position in both keys.
            var raw = GetFieldRaw(row, col) ?? string.Empty;
            if (options.TrimWhitespace)
            {
                raw = raw.Trim();
            }

            displayParts.Add(raw);
            // Case folding affects only the normalized key. The display keeps the trimmed original
            // text.
            var norm = raw;
            if (options.IgnoreCase)
            {
                norm = norm.ToUpperInvariant();
            }

            normalizedParts.Add(norm);
        }

        var display = string.Join(" | ", displayParts);
        var normalized = normalizedParts.All(string.IsNullOrEmpty)
            ? string.Empty
            : string.Join(KeyPartSeparator.ToString(), normalizedParts);
        return (display, normalized);
    }

    /// <summary>
    /// Matches the column's internal name first, then its display name, both ignoring case, and
    /// takes the first match in key order. Returns null when neither is present.
    /// </summary>
    private static string? GetFieldRaw(ItemInfo row, ColumnInfo col)
    {
        var key = row.Fields.Keys.FirstOrDefault(k =>
            string.Equals(k, col.Name, StringComparison.OrdinalIgnoreCase));
        if (key != null && row.Fields.TryGetValue(key, out var v))
        {
            return FormatFieldValue(v);
        }

        key = row.Fields.Keys.FirstOrDefault(k =>
            string.Equals(k, col.DisplayName, StringComparison.OrdinalIgnoreCase));
        if (key != null && row.Fields.TryGetValue(key, out v))
        {
            return FormatFieldValue(v);
        }

        return null;
    }

    /// <summary>
    /// Null values, and values whose ToString returns null, become empty strings.
    /// </summary>
    private static string FormatFieldValue(object? value)
    {
        return value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Finds the field ignoring case and returns a DateTime value unchanged. Any other value is
    /// parsed from its text with the invariant culture, read as UTC when no zone is given, and
    /// converted to UTC. Absent or unparseable values give null.
    /// </summary>
    private static DateTime? TryParseDateFromFields(IReadOnlyDictionary<string, object?> fields, string fieldName)
    {
        var key = fields.Keys.FirstOrDefault(k =>
            string.Equals(k, fieldName, StringComparison.OrdinalIgnoreCase));
        if (key == null || !fields.TryGetValue(key, out var v) || v == null)
        {
            return null;
        }

        if (v is DateTime dt)
        {
            return dt;
        }

        if (DateTime.TryParse(
                v.ToString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return parsed;
        }

        return null;
    }
}
