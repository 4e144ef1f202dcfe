using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Service for managing shared SharePoint lists data across operations.
/// Serves as a single source of truth for SharePoint lists throughout the application.
/// </summary>
public interface ISharePointListsService
{
    /// <summary>
    /// Gets the current SharePoint lists, or null if not loaded
    /// </summary>
    List<SharePointListInfo>? CurrentSharePointLists { get; set; }

    /// <summary>
    /// Gets the currently selected list, or null if none selected
    /// </summary>
    SharePointListInfo? SelectedList { get; set; }

    /// <summary>
    /// Gets the last refresh time, or null if never refreshed
    /// </summary>
    DateTime? LastRefreshTime { get; set; }

    /// <summary>
    /// Event raised when SharePoint lists data changes
    /// </summary>
    event EventHandler? ListsChanged;

    /// <summary>
    /// Event raised when SharePoint lists data is cleared
    /// </summary>
    event EventHandler? ListsCleared;

    /// <summary>
    /// Event raised when a list selection changes
    /// </summary>
    event EventHandler? ListSelected;

    /// <summary>
    /// Gets the cached lists or fetches new ones if cache is invalid/empty
    /// </summary>
    /// <param name="accessToken">Access token for Graph API</param>
    /// <returns>List of SharePoint lists</returns>
    Task<List<SharePointListInfo>> GetOrLoadListsAsync(string accessToken);

    /// <summary>
    /// Clears all SharePoint lists data
    /// </summary>
    void ClearData();

    /// <summary>
    /// Sets the selected SharePoint list
    /// </summary>
    /// <param name="list">The selected list</param>
    void SetSelectedList(SharePointListInfo? list);

    /// <summary>
    /// Gets whether there are any cached lists
    /// </summary>
    bool HasData { get; }

    /// <summary>
    /// Gets whether we have a selected list
    /// </summary>
    bool IsDataValid { get; }

    /// <summary>
    /// Gets whether cached data has expired
    /// </summary>
    bool IsDataStale { get; }

    /// <summary>
    /// Cache expiration time (default: 24 hours)
    /// </summary>
    TimeSpan CacheExpiration { get; set; }

    /// <summary>
    /// Synchronously populate the in-memory cache from the on-disk snapshot when a valid
    /// entry exists for the supplied user key. No network activity.
    /// </summary>
    /// <returns>True when the in-memory cache is populated, false when there is no usable on-disk entry.</returns>
    bool TryHydrateFromCache(string userKey);

    /// <summary>
    /// Kick off a non-interactive background refresh that calls Graph and writes the result to disk.
    /// Safe to call when the service has nothing in memory; events fire once the refresh succeeds.
    /// </summary>
    Task StartBackgroundRefreshAsync(string accessToken, string userKey);
}
