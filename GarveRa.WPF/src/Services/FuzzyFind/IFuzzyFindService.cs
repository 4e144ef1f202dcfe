using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models.FuzzyFind;

namespace GarveRa.WPF.Services.FuzzyFind;

/// <summary>
/// Service managing the Fuzzy Find search data cache.
/// Downloads SharePoint list items in the background and fuzzy-matches against all field values.
/// </summary>
public interface IFuzzyFindService
{
    /// <summary>
    /// Whether a background download is currently in progress.
    /// </summary>
    bool IsDownloading { get; }

    /// <summary>
    /// Whether the cache has data available for searching.
    /// </summary>
    bool IsCacheReady { get; }

    /// <summary>
    /// Total number of items currently cached across all lists.
    /// </summary>
    int CachedItemsCount { get; }

    /// <summary>
    /// Timestamp of the last completed download, or null if never downloaded.
    /// </summary>
    DateTime? LastRefreshTime { get; }

    /// <summary>
    /// Fires for each per-list status update during download.
    /// The rail indicator subscribes to this.
    /// </summary>
    event EventHandler<FuzzyFindDownloadProgress>? ProgressChanged;

    /// <summary>
    /// Fires when the cache is cleared (e.g., user signs out).
    /// </summary>
    event EventHandler? DataCleared;

    /// <summary>
    /// Synchronously hydrate the in-memory cache from the on-disk snapshot when a valid entry
    /// exists for the supplied user key. No network activity.
    /// </summary>
    bool TryHydrateFromCache(string userKey);

    /// <summary>
    /// Start a non-interactive background download when the on-disk cache is missing or stale.
    /// The download runs detached (not awaited by the caller). If a download is already in progress,
    /// returns immediately.
    /// </summary>
    Task StartBackgroundDownloadAsync(IAccessTokenProvider tokenProvider, string userKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancel an in-flight download.
    /// </summary>
    void CancelDownload();

    /// <summary>
    /// Search the cached data with a fuzzy match against all field values.
    /// </summary>
    Task<IReadOnlyList<FuzzyFindResult>> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default);

    /// <summary>
    /// After a successful SharePoint write, replaces cached values for the item with the same
    /// keys sent on the write body (<paramref name="updatedFields"/>). Matches the selected sheet
    /// row instead of refetching the whole list. No-op when the cache is not ready or the item is
    /// not in the cache.
    /// </summary>
    FuzzyFindItem? UpdateCachedItemFields(string listId, string itemId, IReadOnlyDictionary<string, string> updatedFields);

    /// <summary>
    /// Clear all cached items and reset state.
    /// </summary>
    void ClearData();
}
