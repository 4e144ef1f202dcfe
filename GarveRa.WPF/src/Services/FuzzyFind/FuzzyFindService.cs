/*
 * Builds an in-memory index of SharePoint list items and searches it by fuzzy text matching.
 * StartBackgroundDownloadAsync walks the visible lists and finds each list's text-like columns.
 * For each item it keeps the non-blank values of those columns, plus a lowercase copy with
 * diacritics removed, and appends the item to a shared list. After each list it saves a snapshot
 * through the items cache, and TryHydrateFromCache can later refill the index from that snapshot
 * when the user key matches. SearchAsync copies the items and the field-name map under one lock,
 * then scores each item against the normalized query. ClearData empties both memory and the saved
 * cache, and it also runs when the lists service raises ListsCleared.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using FuzzySharp;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Graph;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.FuzzyFind;

namespace GarveRa.WPF.Services.FuzzyFind;

/// <summary>
/// _items and _fieldDisplayNameByListId are only touched under _itemsLock, while _cachedUserKey and
/// _lastRefreshTime are plain fields written from whichever thread runs the caller.
/// </summary>
public sealed class FuzzyFindService : IFuzzyFindService
{
    /// <summary>
    /// Column types indexed when metadata comes from the item content type; any other type, such as
    /// number or date, is never searched.
    /// </summary>
    private static readonly HashSet<SharePointColumnType> MatchableColumnTypes = new()
    {
        SharePointColumnType.Text,
        SharePointColumnType.Choice,
        SharePointColumnType.Lookup,
        SharePointColumnType.User,
    };

    /// <summary>
    /// Graph data-type strings accepted by the fallback column lookup, compared case-insensitively;
    /// there is no user entry, so that path indexes only text, choice and lookup columns.
    /// </summary>
    private static readonly HashSet<string> MatchableDataTypeStrings = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft.graph.textColumn",
        "microsoft.graph.choiceColumn",
        "microsoft.graph.lookupColumn",
    };

    // Resolves a list's field key to its display name (returned verbatim if unresolved).
    // Used from Search on a snapshot copy taken under _itemsLock, so the underlying dictionary
    // is not aliased against the loader thread's writes.
    internal static string ResolveMatchedFieldDisplayName(
        Dictionary<string, Dictionary<string, string>> fieldDisplayNameByListId,
        string? listId,
        string fieldKey)
    {
        // The raw key is returned when the list has no map, the key is absent, or its display name
        // is blank; for example, key "Title" mapped to "Name" gives "Name", and mapped to "  "
        // gives "Title".
        if (fieldDisplayNameByListId.TryGetValue(listId!, out var byField) &&
            byField.TryGetValue(fieldKey, out var display) &&
            !string.IsNullOrWhiteSpace(display))
        {
            return display;
        }
        return fieldKey;
    }

    private readonly ILogger<FuzzyFindService> _logger;
    private readonly IImportService _importService;
    private readonly ISharePointListsService _listsService;
    private readonly IFuzzyFindItemsCache _cache;

    /// <summary>
    /// Shared between the download loop, searches and edits; every read or write goes through
    /// _itemsLock.
    /// </summary>
    private readonly List<FuzzyFindItem> _items = new();
    private readonly object _itemsLock = new();
    /// <summary>
    /// Single permit, taken with a zero wait, so a second download started while one is running
    /// returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _downloadGate = new(1, 1);

    // Friendly-name lookup keyed by list id, written by the loader thread (under _itemsLock) and read by Search.
    private readonly Dictionary<string, Dictionary<string, string>> _fieldDisplayNameByListId = new(StringComparer.Ordinal);

    /// <summary>
    /// Replaced for each download and linked to the caller's token, so either the caller or
    /// CancelDownload can stop the run.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Normalized user key that saved snapshots are tagged with; PersistCache does nothing while it
    /// is null or empty.
    /// </summary>
    private string? _cachedUserKey;
    private DateTime? _lastRefreshTime;
    /// <summary>
    /// Volatile so IsDownloading, read from other threads, sees the latest value written by the
    /// download.
    /// </summary>
    private volatile bool _isDownloading;

    public FuzzyFindService(
        ILogger<FuzzyFindService> logger,
        IImportService importService,
        ISharePointListsService listsService,
        IFuzzyFindItemsCache cache)
    {
        _logger = logger;
        _importService = importService;
        _listsService = listsService;
        _cache = cache;
        // Sign-out clears the lists service; the items of the signed-out user go with it.
        _listsService.ListsCleared += (_, _) => ClearData();
    }

    public event EventHandler<FuzzyFindDownloadProgress>? ProgressChanged;
    public event EventHandler? DataCleared;

    public bool IsDownloading => _isDownloading;

    /// <summary>
    /// True as soon as any item is present, including the partial results of a download still in
    /// progress.
    /// </summary>
    public bool IsCacheReady
    {
        get
        {
            lock (_itemsLock)
            {
                return _items.Count > 0;
            }
        }
    }

    public int CachedItemsCount
    {
        get
        {
            lock (_itemsLock)
            {
                return _items.Count;
            }
        }
    }

    public DateTime? LastRefreshTime => _lastRefreshTime;

    /// <summary>
    /// Returns false for a blank key, a missing or empty snapshot, a snapshot of another user, or
    /// any exception; only on success does it replace the in-memory items.
    /// </summary>
    public bool TryHydrateFromCache(string? userKey)
    {
        var normalized = NormalizeUserKey(userKey);
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        try
        {
            var snapshot = _cache.Load();
            if (snapshot is null || snapshot.Items is null || snapshot.Items.Count == 0)
            {
                return false;
            }

            // Both sides are trimmed and lowercased first, so a stored key " ABC " matches a
            // requested "abc".
            if (!string.Equals(NormalizeUserKey(snapshot.UserKey), normalized, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Fuzzy-find items cache belongs to a different user; ignoring.");
                return false;
            }

            foreach (var item in snapshot.Items)
            {
                // Search scores only NormalizedFields, so these are rebuilt from each item's
                // Fields before the items become visible.
                item.NormalizedFields = BuildNormalizedFields(item.Fields);
            }

            lock (_itemsLock)
            {
                _items.Clear();
                // The display-name map is emptied and not refilled, so hydrated items report raw
                // field keys as MatchedFieldDisplayName until a download runs.
                _fieldDisplayNameByListId.Clear();
                _items.AddRange(snapshot.Items);
            }

            _cachedUserKey = normalized;
            // The refresh time reflects when the snapshot was saved, not when it was loaded.
            _lastRefreshTime = snapshot.SavedAtUtc.UtcDateTime;

            _logger.LogInformation(
                "Hydrated {Count} fuzzy-find items from on-disk cache.",
                snapshot.Items.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to hydrate fuzzy-find items from on-disk cache.");
            return false;
        }
    }

    public async Task StartBackgroundDownloadAsync(
        IAccessTokenProvider tokenProvider,
        string? userKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokenProvider);

        // WaitAsync(0) returns false immediately when the gate is held, which is how concurrent
        // calls are turned away.
        if (!await _downloadGate.WaitAsync(0).ConfigureAwait(false))
        {
            _logger.LogDebug("Fuzzy-find background download skipped — already running.");
            return;
        }

        _downloadCts?.Dispose();
        _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _downloadCts.Token;
        _isDownloading = true;

        var normalizedUserKey = NormalizeUserKey(userKey);
        // A blank key keeps the previous one, so saves stay tagged with the earlier user; with no
        // earlier key, nothing is persisted.
        _cachedUserKey = string.IsNullOrEmpty(normalizedUserKey) ? _cachedUserKey : normalizedUserKey;

        // The index is emptied up front, so searches during the download see only the lists
        // finished so far.
        lock (_itemsLock)
        {
            _items.Clear();
            _fieldDisplayNameByListId.Clear();
        }

        // A null list collection is treated as empty, and hidden lists are never scanned.
        var visibleLists = (_listsService.CurrentSharePointLists ?? new List<SharePointListInfo>())
            .Where(l => !l.IsHidden)
            .ToList();

        var stopwatch = Stopwatch.StartNew();
        var listsDone = 0;

        try
        {
            // The loop runs on the thread pool; if ct is already cancelled, the task is cancelled
            // before it starts and the outer catch handles it.
            await Task.Run(async () =>
            {
                RaiseProgress(new FuzzyFindDownloadProgress
                {
                    ListsTotal = visibleLists.Count,
                    ListsDone = 0,
                    Elapsed = stopwatch.Elapsed,
                    Message = visibleLists.Count == 0
                        ? "No lists to scan."
                        : $"Starting download…",
                });

                for (var i = 0; i < visibleLists.Count; i++)
                {
                    // Cancellation between lists ends the loop quietly; a cancellation thrown
                    // inside the token provider or the download is rethrown so the outer catch
                    // logs it.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    var list = visibleLists[i];
                    var listIndex = i + 1;

                    try
                    {
                        // A token is requested again for every list rather than once for the whole
                        // run.
                        var accessToken = await tokenProvider.GetAccessTokenAsync(ct).ConfigureAwait(false);
                        await DownloadListItemsAsync(accessToken, list, listIndex, visibleLists.Count, stopwatch, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and the loop moves on, and listsDone still
                        // counts the failed list.
                        _logger.LogWarning(ex, "Fuzzy-find: failed to download items from list {ListName} ({ListId})", list.DisplayName, list.Id);
                    }

                    listsDone++;
                    int itemsDoneNow;
                    lock (_itemsLock)
                    {
                        itemsDoneNow = _items.Count;
                    }

                    // Updated after every list, including one that failed or was skipped.
                    _lastRefreshTime = DateTime.UtcNow;
                    if (!ct.IsCancellationRequested)
                    {
                        // Saving after each list keeps partial progress on disk; once cancelled,
                        // nothing more is saved.
                        PersistCache();
                    }

                    RaiseProgress(new FuzzyFindDownloadProgress
                    {
                        ListsTotal = visibleLists.Count,
                        ListsDone = listsDone,
                        ListIndex = listIndex,
                        CurrentListName = list.DisplayName,
                        ItemsDownloadedTotal = itemsDoneNow,
                        Elapsed = stopwatch.Elapsed,
                        Message = $"Finished {list.DisplayName}",
                    });
                }
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Fuzzy-find background download cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fuzzy-find background download failed.");
        }
        finally
        {
            // The flag is cleared and the gate released before the final event, so handlers of the
            // IsComplete event see IsDownloading false and can start a new download.
            _isDownloading = false;
            _downloadGate.Release();

            int totalItems;
            lock (_itemsLock)
            {
                totalItems = _items.Count;
            }

            RaiseProgress(new FuzzyFindDownloadProgress
            {
                ListsTotal = visibleLists.Count,
                ListsDone = listsDone,
                ItemsDownloadedTotal = totalItems,
                Elapsed = stopwatch.Elapsed,
                IsComplete = true,
                Message = ct.IsCancellationRequested ? "Download cancelled." : "Download complete.",
            });
        }
    }

    public void CancelDownload()
    {
        try
        {
            // Exceptions are swallowed, for example the ObjectDisposedException that Cancel throws
            // on a disposed source.
            _downloadCts?.Cancel();
        }
        catch
        {
        }
    }

    public Task<IReadOnlyList<FuzzyFindResult>> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<FuzzyFindResult>>(() =>
        {
            // Blank queries and non-positive limits give an empty result without taking the lock.
            if (string.IsNullOrWhiteSpace(query) || maxResults <= 0)
            {
                return Array.Empty<FuzzyFindResult>();
            }

            FuzzyFindItem[] snapshot;
            Dictionary<string, Dictionary<string, string>> fieldDisplaySnapshot;
            // Both copies are taken under one lock, so the item set and the name map are
            // consistent and loader writes cannot change them while scoring runs.
            lock (_itemsLock)
            {
                snapshot = _items.ToArray();
                fieldDisplaySnapshot = _fieldDisplayNameByListId.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new Dictionary<string, string>(kvp.Value, kvp.Value.Comparer),
                    StringComparer.Ordinal);
            }

            if (snapshot.Length == 0)
            {
                return Array.Empty<FuzzyFindResult>();
            }

            var normalizedQuery = NormalizeText(query);
            // A query made only of combining marks normalizes to empty and returns no results.
            if (string.IsNullOrEmpty(normalizedQuery))
            {
                return Array.Empty<FuzzyFindResult>();
            }

            // Capacity is capped at 1024 so a large index does not preallocate a huge list.
            var results = new List<FuzzyFindResult>(Math.Min(snapshot.Length, 1024));

            foreach (var item in snapshot)
            {
                // Cancellation after the scan starts stops it early, and the partial results are
                // still ranked and returned.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var bestScore = 0;
                var bestField = string.Empty;
                var bestValue = string.Empty;

                foreach (var (fieldKey, normalizedValue) in item.NormalizedFields)
                {
                    if (string.IsNullOrEmpty(normalizedValue))
                    {
                        continue;
                    }

                    int score;
                    // A substring hit scores the maximum 100; for example, the query "cafe"
                    // against "Café au lait" normalizes to "cafe au lait" and contains it.
                    if (normalizedValue.Contains(normalizedQuery, StringComparison.Ordinal))
                    {
                        score = 100;
                    }
                    else
                    {
                        // Otherwise FuzzySharp's weighted ratio gives a score from 0 to 100.
                        score = Fuzz.WeightedRatio(normalizedQuery, normalizedValue);
                    }

                    // Strict comparison means that on a tie the field met first in dictionary
                    // order wins.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestField = fieldKey;
                        // Display the original (un-normalized) value so the user sees what they
                        // actually typed/see in SharePoint, not diacritic-stripped lowercase.
                        bestValue = item.Fields.TryGetValue(fieldKey, out var raw)
                            ? raw ?? string.Empty
                            : normalizedValue;
                        // 100 is the highest possible score, so the remaining fields of this item
                        // are not scored.
                        if (bestScore == 100)
                        {
                            break;
                        }
                    }
                }

                // Only items with a zero score are dropped, so weak fuzzy matches still appear
                // below stronger ones.
                if (bestScore > 0)
                {
                    results.Add(new FuzzyFindResult
                    {
                        Score = bestScore,
                        MatchedField = bestField,
                        MatchedFieldDisplayName = ResolveMatchedFieldDisplayName(fieldDisplaySnapshot, item.ListId, bestField),
                        MatchedValue = bestValue,
                        Item = item,
                    });
                }
            }

            // The whole list is sorted by score descending, with ties ordered by list name
            // ignoring case, before it is cut to maxResults.
            return results
                .OrderByDescending(r => r.Score)
                .ThenBy(
                    r => r.Item.ListDisplayName,
                    StringComparer.OrdinalIgnoreCase
                )
                .Take(maxResults)
                .ToList();
        }, cancellationToken);
    }

    public void ClearData()
    {
        // A running download is cancelled first; the saved cache is then cleared, and DataCleared
        // is raised even if clearing the file fails.
        CancelDownload();

        lock (_itemsLock)
        {
            _items.Clear();
            _fieldDisplayNameByListId.Clear();
        }

        _lastRefreshTime = null;
        _cachedUserKey = null;

        try
        {
            _cache.Clear();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not clear fuzzy-find items cache file.");
        }

        DataCleared?.Invoke(this, EventArgs.Empty);
    }

    public FuzzyFindItem? UpdateCachedItemFields(
        string listId,
        string itemId,
        IReadOnlyDictionary<string, string?> updatedFields)
    {
        // Null is returned when an argument is missing or empty, or when no cached item has this
        // list and item id.
        if (string.IsNullOrEmpty(listId) || string.IsNullOrEmpty(itemId) || updatedFields is null || updatedFields.Count == 0)
        {
            return null;
        }

        FuzzyFindItem? target;
        lock (_itemsLock)
        {
            target = _items.FirstOrDefault(i =>
                string.Equals(i.ListId, listId, StringComparison.Ordinal) &&
                string.Equals(i.ItemId, itemId, StringComparison.Ordinal));
            if (target is null)
            {
                return null;
            }

            foreach (var kvp in updatedFields)
            {
                // Only fields the item already has are changed; keys the item lacks are ignored. A
                // blank value removes the field from both dictionaries, so {"Title": ""} drops
                // Title from search.
                if (target.Fields.ContainsKey(kvp.Key))
                {
                    var value = kvp.Value ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        target.Fields.Remove(kvp.Key);
                        target.NormalizedFields.Remove(kvp.Key);
                    }
                    else
                    {
                        target.Fields[kvp.Key] = value;
                        target.NormalizedFields[kvp.Key] = NormalizeText(value);
                    }
                }
            }
        }

        // Persist off the UI thread so saving a row doesn't freeze the view.
        Task.Run(PersistCache);
        return target;
    }

    /// <summary>
    /// Indexes one list; a list with no matchable columns is skipped without storing names or
    /// items.
    /// </summary>
    private async Task DownloadListItemsAsync(
        string accessToken,
        SharePointListInfo list,
        int listIndex,
        int listsTotal,
        Stopwatch stopwatch,
        CancellationToken ct)
    {
        var (matchableFieldKeys, friendlyNames) = await ResolveMatchableFieldsAsync(accessToken, list, ct).ConfigureAwait(false);
        if (matchableFieldKeys.Count == 0)
        {
            _logger.LogDebug("Fuzzy-find: list {ListName} has no text/choice/lookup columns; skipping items.", list.DisplayName);
            return;
        }

        lock (_itemsLock)
        {
            // Display names are stored before the items, and they stay even if the items are later
            // discarded on cancellation.
            _fieldDisplayNameByListId[list.Id] = friendlyNames;
        }

        RaiseProgress(new FuzzyFindDownloadProgress
        {
            ListsTotal = listsTotal,
            ListsDone = listIndex - 1,
            ListIndex = listIndex,
            CurrentListName = list.DisplayName,
            CurrentListItemsDone = 0,
            CurrentListItemsTotal = null,
            ItemsDownloadedTotal = CachedItemsCount,
            Elapsed = stopwatch.Elapsed,
            Message = $"Starting {list.DisplayName}",
        });

        // Created inside the background task with no synchronization context, so callbacks run on
        // the thread pool and may arrive out of order.
        var itemsProgress = new Progress<(int Done, int? Total)>(p =>
        {
            int itemsBefore;
            lock (_itemsLock)
            {
                itemsBefore = _items.Count;
            }

            RaiseProgress(new FuzzyFindDownloadProgress
            {
                ListsTotal = listsTotal,
                ListsDone = listIndex - 1,
                ListIndex = listIndex,
                CurrentListName = list.DisplayName,
                CurrentListItemsDone = p.Done,
                CurrentListItemsTotal = p.Total,
                ItemsDownloadedTotal = itemsBefore + p.Done,
                Elapsed = stopwatch.Elapsed,
            });
        });

        var rawItems = await _importService.GetAllListItemsWithProgressAsync(
            accessToken,
            list.SiteId,
            list.Id,
            itemsProgress,
            ct).ConfigureAwait(false);

        var bucketed = new List<FuzzyFindItem>(rawItems.Count);

        foreach (var rawItem in rawItems)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // Only matchable columns whose values give non-blank text are kept, and an item with
            // none of them is dropped.
            var fieldsForItem = new Dictionary<string, string>(matchableFieldKeys.Count);
            foreach (var fieldKey in matchableFieldKeys)
            {
                if (rawItem.Fields.TryGetValue(fieldKey, out var fieldValue) && fieldValue is not null)
                {
                    var text = fieldValue.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        fieldsForItem[fieldKey] = text;
                    }
                }
            }

            if (fieldsForItem.Count == 0)
                continue;

            bucketed.Add(new FuzzyFindItem
            {
                SiteId = list.SiteId,
                ListId = list.Id,
                ListDisplayName = list.DisplayName,
                ListWebUrl = list.WebUrl,
                ItemId = rawItem.Id ?? string.Empty,
                Fields = fieldsForItem,
                NormalizedFields = BuildNormalizedFields(fieldsForItem),
            });
        }

        lock (_itemsLock)
        {
            // A cancelled list contributes no items, even though its items were downloaded.
            if (!ct.IsCancellationRequested)
            {
                _items.AddRange(bucketed);
            }
        }
    }

    /// <summary>
    /// Tries the item content-type metadata first; if that throws or yields no keys, it uses the
    /// list columns, and if those throw it returns empty sets, which makes the caller skip the
    /// list.
    /// </summary>
    private async Task<(HashSet<string> MatchableFieldKeys, Dictionary<string, string> FriendlyNames)> ResolveMatchableFieldsAsync(
        string accessToken,
        SharePointListInfo list,
        CancellationToken ct)
    {
        try
        {
            var rawColumns = await _importService
                .GetSharePointColumnMetadataForItemContentTypeAsync(
                    accessToken,
                    list.SiteId,
                    list.Id,
                    ct)
                .ConfigureAwait(false);
                
            var matchable = rawColumns
                .Where(c => MatchableColumnTypes.Contains(c.ColumnType) && !string.IsNullOrEmpty(c.InternalName))
                .ToList();

            if (matchable.Count > 0)
            {
                // SharePointColumnMetadataByFieldKey maps field keys to columns; its keys become
                // the matchable set.
                var keyToColumn = SharePointColumnMetadataByFieldKey.ToDictionary(matchable, null);
                var keys = keyToColumn.Keys.ToHashSet(StringComparer.Ordinal);
                if (keys.Count > 0)
                {
                    var friendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in keyToColumn)
                    {
                        // A blank display name falls back to the internal name.
                        friendlyNames[kvp.Key] = string.IsNullOrWhiteSpace(kvp.Value.DisplayName) ? kvp.Value.InternalName : kvp.Value.DisplayName;
                    }
                    return (keys, friendlyNames);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fuzzy-find: Item-content-type metadata unavailable for list {ListName}; falling back to GetListColumnsAsync.", list.DisplayName);
        }

        try
        {
            // No cancellation token is passed to this call.
            var columns = await _importService.GetListColumnsAsync(accessToken, list.SiteId, list.Id).ConfigureAwait(false);
            var matchable = new HashSet<string>(StringComparer.Ordinal);
            var friendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var c in columns.Where(c => MatchableDataTypeStrings.Contains(c.DataType) && !string.IsNullOrEmpty(c.Name)))
            {
                // The fallback key comes from SharePointImportColumnMapping.GetGraphFieldKey; it
                // may return an empty set without an exception, which also skips the list.
                var key = SharePointImportColumnMapping.GetGraphFieldKey(c);
                matchable.Add(key);
                friendlyNames[key] = string.IsNullOrWhiteSpace(c.DisplayName) ? c.Name! : c.DisplayName;
            }
            return (matchable, friendlyNames);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fuzzy-find: could not resolve column types for list {ListName} ({ListId}).", list.DisplayName, list.Id);
            return (new HashSet<string>(StringComparer.Ordinal), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Does nothing without a user key; items are copied under the lock and saved outside it, and
    /// any failure is logged.
    /// </summary>
    private void PersistCache()
    {
        if (string.IsNullOrEmpty(_cachedUserKey))
        {
            return;
        }

        try
        {
            List<FuzzyFindItem> snapshot;
            lock (_itemsLock)
            {
                snapshot = _items.ToList();
            }

            _cache.Save(new FuzzyFindCacheSnapshot
            {
                Version = FuzzyFindCacheSnapshot.CurrentVersion,
                UserKey = _cachedUserKey,
                SavedAtUtc = DateTimeOffset.UtcNow,
                Items = snapshot,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist fuzzy-find items cache.");
        }
    }

    /// <summary>
    /// Handler exceptions are logged and swallowed, so a faulty subscriber cannot end a download;
    /// the event is raised on the calling thread.
    /// </summary>
    private void RaiseProgress(FuzzyFindDownloadProgress progress)
    {
        try
        {
            ProgressChanged?.Invoke(this, progress);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fuzzy-find progress handler threw.");
        }
    }

    /// <summary>
    /// The result uses ordinal keys, whatever comparer the input dictionary has.
    /// </summary>
    private static Dictionary<string, string> BuildNormalizedFields(Dictionary<string, string> fields)
    {
        var normalized = new Dictionary<string, string>(fields.Count, StringComparer.Ordinal);
        foreach (var (key, value) in fields)
        {
            normalized[key] = NormalizeText(value);
        }

        return normalized;
    }

    /// <summary>
    /// Trims, decomposes to FormD, drops non-spacing marks, recomposes and lowercases; " Ångström "
    /// becomes "angstrom", while "ø", which has no decomposition, stays "ø".
    /// </summary>
    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var decomposed = value.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);

        foreach (var ch in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            sb.Append(ch);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// Blank keys become empty; others are trimmed and lowercased so cache ownership checks ignore
    /// case and surrounding spaces.
    /// </summary>
    private static string NormalizeUserKey(string? userKey)
    {
        return string.IsNullOrWhiteSpace(userKey) ? string.Empty : userKey.Trim().ToLowerInvariant();
    }
}
