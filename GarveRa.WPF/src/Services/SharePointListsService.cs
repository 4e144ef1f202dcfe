/*
 * Keeps one in-memory catalogue of SharePoint lists, filled from a per-user disk snapshot
 * (TryHydrateFromCache) or from Graph through the import service (GetOrLoadListsAsync,
 * StartBackgroundRefreshAsync). Every Graph load ends in Replace, which swaps the lists under
 * _sync, stamps the refresh time, saves a snapshot when a user key is known and raises
 * ListsChanged. A generation counter ties each load to the state it started from, so a load
 * finishing after ClearData is discarded instead of restoring cleared lists. Events are raised
 * outside the lock.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Holds the signed-in user's SharePoint list catalogue in memory, loads it through
/// <see cref="IImportService"/> and keeps a per-user copy in <see cref="ISharePointListsCache"/>.
/// Members may be called from pool threads; the state is guarded by one lock.
/// </summary>
public sealed class SharePointListsService : ISharePointListsService
{
    private readonly IImportService _importService;
    private readonly ISharePointListsCache _cache;
    private readonly ILogger<SharePointListsService> _logger;
    /// <summary>
    /// Guards _lists, _selectedList, _lastRefreshTime, _userKey and _generation; held only for
    /// short reads and writes, never across an await or event.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Admits one background refresh at a time; taken with a zero timeout, so a second request is
    /// skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private List<SharePointListInfo>? _lists;
    private SharePointListInfo? _selectedList;
    private DateTime? _lastRefreshTime;

    /// <summary>Normalized key of the user the lists belong to; snapshots are saved only under a known key.</summary>
    private string _userKey = string.Empty;

    /// <summary>Bumped by ClearData, so a load that was already running when the data was cleared is dropped.</summary>
    private int _generation;

    public SharePointListsService(
        IImportService importService,
        ISharePointListsCache cache,
        ILogger<SharePointListsService> logger)
    {
        _importService = importService;
        _cache = cache;
        _logger = logger;
    }

    public event EventHandler? ListsChanged;
    public event EventHandler? ListsCleared;
    public event EventHandler? ListSelected;

    public List<SharePointListInfo>? CurrentSharePointLists
    {
        get { lock (_sync) return _lists; }
        set { lock (_sync) _lists = value; }
    }

    public SharePointListInfo? SelectedList
    {
        get { lock (_sync) return _selectedList; }
        set { lock (_sync) _selectedList = value; }
    }

    /// <summary>UTC time of the last load or of the hydrated snapshot.</summary>
    public DateTime? LastRefreshTime
    {
        get { lock (_sync) return _lastRefreshTime; }
        set { lock (_sync) _lastRefreshTime = value; }
    }

    public TimeSpan CacheExpiration { get; set; } = TimeSpan.FromHours(24);

    public bool HasData => CurrentSharePointLists is { Count: > 0 };

    public bool IsDataValid => SelectedList is not null;

    /// <summary>
    /// Stale when nothing was loaded or the age reaches CacheExpiration (&gt;=); a snapshot saved
    /// 25 hours ago is stale under the 24-hour default.
    /// </summary>
    public bool IsDataStale =>
        LastRefreshTime is not { } refreshed || DateTime.UtcNow - refreshed >= CacheExpiration;

    public async Task<List<SharePointListInfo>> GetOrLoadListsAsync(string accessToken)
    {
        var current = CurrentSharePointLists;
        if (current is { Count: > 0 } && !IsDataStale)
        {
            _logger.LogDebug("SharePoint lists served from memory: {Count} list(s)", current.Count);
            return current;
        }

        // Captured before the await so that a ClearData during the load makes Replace drop the
        // result.
        var generation = Volatile.Read(ref _generation);
        // The all-sites flag is ignored here: a partial catalogue still replaces the current one,
        // unlike the background refresh.
        var (lists, _) = await LoadFromGraphAsync(accessToken).ConfigureAwait(false);
        // Null keeps the user key already held, so a snapshot is saved only if hydration or a
        // background refresh set one.
        Replace(lists, generation, null);
        return lists;
    }

    public void ClearData()
    {
        lock (_sync)
        {
            _lists = null;
            _selectedList = null;
            _lastRefreshTime = null;
            _userKey = string.Empty;
            // Invalidates every load started before this point; Replace compares against this
            // value.
            _generation++;
        }

        // A failure to clear the disk copy is only logged, so the in-memory reset and ListsCleared
        // still happen.
        try
        {
            _cache.Clear();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not clear the SharePoint lists cache.");
        }

        ListsCleared?.Invoke(this, EventArgs.Empty);
    }

    public void SetSelectedList(SharePointListInfo? list)
    {
        SelectedList = list;
        ListSelected?.Invoke(this, EventArgs.Empty);
    }

    public bool TryHydrateFromCache(string userKey)
    {
        var normalized = NormalizeUserKey(userKey);
        if (normalized.Length == 0)
        {
            return false;
        }

        try
        {
            var snapshot = _cache.Load();
            if (snapshot is null || snapshot.Lists is not { Count: > 0 })
            {
                return false;
            }

            // Both keys are trimmed and lower-cased, so " Ab@Cd " in the snapshot matches "ab@cd"
            // from the caller.
            if (!string.Equals(NormalizeUserKey(snapshot.UserKey), normalized, StringComparison.Ordinal))
            {
                _logger.LogDebug("SharePoint lists cache belongs to a different user; ignoring.");
                return false;
            }

            // No generation bump and no ListsChanged here; the snapshot's saved time is kept, so
            // IsDataStale reflects its real age.
            lock (_sync)
            {
                _lists = snapshot.Lists;
                _lastRefreshTime = snapshot.SavedAtUtc.UtcDateTime;
                _userKey = normalized;
            }

            _logger.LogDebug("Hydrated {Count} SharePoint list(s) from the on-disk cache.", snapshot.Lists.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to hydrate SharePoint lists from the on-disk cache.");
            return false;
        }
    }

    /// <summary>
    /// Starts the refresh on the thread pool and returns at once; a refresh already running makes
    /// this call a no-op. A refresh that does not reach every site keeps the current lists.
    /// </summary>
    public Task StartBackgroundRefreshAsync(string accessToken, string userKey)
    {
        // Wait(0) returns at once; false means another refresh holds the gate.
        if (!_refreshGate.Wait(0))
        {
            _logger.LogDebug("SharePoint lists background refresh skipped: already running.");
            return Task.CompletedTask;
        }

        var normalized = NormalizeUserKey(userKey);
        var generation = Volatile.Read(ref _generation);
        // Fire-and-forget: the returned task completes immediately and never carries the refresh's
        // outcome; errors are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                var (lists, allSucceeded) = await LoadFromGraphAsync(accessToken).ConfigureAwait(false);
                // A partial catalogue is dropped so one unreadable site cannot shrink the lists
                // already held.
                if (!allSucceeded)
                {
                    _logger.LogWarning("SharePoint lists background refresh incomplete; keeping the current lists.");
                    return;
                }

                // An empty user key becomes null, which keeps the key already held instead of
                // blanking it.
                Replace(lists, generation, normalized.Length > 0 ? normalized : null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SharePoint lists background refresh failed.");
            }
            finally
            {
                // Released on every path, including the early return and exceptions, so later
                // refreshes are not blocked.
                _refreshGate.Release();
            }
        });

        return Task.CompletedTask;
    }

    private async Task<(List<SharePointListInfo> Lists, bool AllSucceeded)> LoadFromGraphAsync(string accessToken)
    {
        var siteIds = await _importService.GetSiteIdsRawAsync(accessToken).ConfigureAwait(false);
        var (success, results) = await _importService
            .GetVisibleNonSystemListsFromSiteIdsWithSiteMappingAsync(accessToken, siteIds)
            .ConfigureAwait(false);
        if (!success)
        {
            _logger.LogWarning("Some SharePoint sites could not be read; the list catalogue may be incomplete.");
        }

        // Flattens per-site results; ToListInfo prefers the list's own parent site id, falls back
        // to the walked site id, and uses Name when DisplayName is missing.
        var lists = results
            .SelectMany(r => r.Lists.Select(l => ToListInfo(l, r.SiteId)))
            .ToList();
        _logger.LogDebug("Loaded {Count} SharePoint list(s) from {SiteCount} site(s)", lists.Count, siteIds.Count);
        return (lists, success);
    }

    /// <summary>
    /// Replaces the in-memory lists (and the user key when given), stamps the refresh time, saves the snapshot
    /// and raises ListsChanged; does nothing when the data was cleared since <paramref name="generation"/>.
    /// </summary>
    private void Replace(List<SharePointListInfo> lists, int generation, string? userKeyToSet)
    {
        var now = DateTime.UtcNow;
        string userKey;
        lock (_sync)
        {
            // A mismatch means ClearData ran after the load began; state, cache and events are
            // left untouched.
            if (generation != _generation)
            {
                _logger.LogDebug("SharePoint lists load finished after the data was cleared; dropped.");
                return;
            }

            _userKey = userKeyToSet ?? _userKey;
            _lists = lists;
            _lastRefreshTime = now;
            userKey = _userKey;
        }

        // The disk snapshot is written only for a known user key.
        if (userKey.Length > 0)
        {
            try
            {
                _cache.Save(new SharePointListsCacheSnapshot(userKey, lists, new DateTimeOffset(now)));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not save the SharePoint lists cache.");
            }
        }

        ListsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Lists of subsites are returned under the site the walk started from, so the list's own parent site wins.</summary>
    private static SharePointListInfo ToListInfo(List list, string siteId) =>
        new()
        {
            Id = list.Id ?? string.Empty,
            Name = list.Name ?? string.Empty,
            DisplayName = list.DisplayName ?? list.Name ?? string.Empty,
            Description = list.Description ?? string.Empty,
            WebUrl = list.WebUrl ?? string.Empty,
            CreatedDateTime = list.CreatedDateTime?.UtcDateTime,
            LastModifiedDateTime = list.LastModifiedDateTime?.UtcDateTime,
            IsHidden = list.ListProp?.Hidden ?? false,
            IsSystem = SharePointSystemListNames.IsKnownSystem(list.Name),
            ListTemplate = list.ListProp?.Template ?? string.Empty,
            SiteId = string.IsNullOrEmpty(list.ParentReference?.SiteId) ? siteId : list.ParentReference.SiteId,
        };

    /// <summary>
    /// Null, empty or whitespace gives an empty string, which callers treat as an unknown user.
    /// </summary>
    private static string NormalizeUserKey(string? userKey) =>
        string.IsNullOrWhiteSpace(userKey) ? string.Empty : userKey.Trim().ToLowerInvariant();
}
