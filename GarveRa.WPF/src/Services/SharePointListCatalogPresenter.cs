/*
 * Loads the SharePoint list catalog, sorts it by DisplayName and hands the result to ListsUpdated
 * subscribers on the WPF dispatcher thread. PrepareAsync serves in-memory or per-user cached lists
 * when there are any and falls back to an authenticated fetch when there are none. Either way it
 * then starts the service's background refresh. Whenever the service later raises ListsChanged,
 * the lists are re-sorted and raised again. ReloadAsync marks the service's lists stale and
 * fetches again. The ListsChanged handler is attached by the first PrepareAsync or ReloadAsync
 * call and detached by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarveRa.Services;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Prepares authenticated SharePointLists for shell composition and emits sorted view data for the selector.
/// </summary>
public sealed class SharePointListCatalogPresenter : ISharePointListCatalogPresenter, IDisposable
{
    private readonly ISharePointListsService _listsService;
    private readonly IAuthenticationService _authenticationService;
    private readonly ILogger<SharePointListCatalogPresenter> _logger;
    /// <summary>
    /// Makes sure the handler is attached only once, and lets Dispose detach it only if it was ever
    /// attached.
    /// </summary>
    private bool _listsChangedSubscribed;
    /// <summary>
    /// Volatile so that a write from Dispose is seen by checks on other threads, such as the
    /// service's event thread or the dispatcher callback.
    /// </summary>
    private volatile bool _disposed;

    public SharePointListCatalogPresenter(
        ISharePointListsService listsService,
        IAuthenticationService authenticationService,
        ILogger<SharePointListCatalogPresenter> logger)
    {
        _listsService = listsService;
        _authenticationService = authenticationService;
        _logger = logger;
    }

    /// <inheritdoc />
    public event Action<IReadOnlyList<SharePointListInfo>>? ListsUpdated;

    /// <inheritdoc />
    public async Task<bool> PrepareAsync(Action<bool>? setLoading = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Subscribing before any load means lists produced by the background refresh started below
        // still reach ListsUpdated.
        SubscribeToListsChanged();
        cancellationToken.ThrowIfCancellationRequested();

        List<SharePointListInfo>? cached = await TryResolveListsFromCacheOnlyAsync(cancellationToken)
            .ConfigureAwait(false);
        // An empty cached list counts as a miss, so the API path is taken and this method returns
        // false.
        bool hydratedFromCache = cached is { Count: > 0 };

        if (hydratedFromCache)
        {
            _logger.LogDebug("SharePoint catalog prepared from cache: {Count} list(s)", cached!.Count);
            RaiseListsUpdated(cached);
            // The loading indicator is never switched on for a cache hit; it is only set to false.
            InvokeSetLoading(setLoading, false);
        }
        else
        {
            try
            {
                _logger.LogDebug("SharePoint catalog loading from API");
                InvokeSetLoading(setLoading, true);

                string? token = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
                // The token call takes no cancellation token, so cancellation is checked only
                // after it returns.
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(token))
                {
                    // The finally block still clears the loading flag before this exception
                    // reaches the caller.
                    throw new InvalidOperationException("No access token available. Please authenticate first.");
                }

                List<SharePointListInfo> listsData = (await _listsService.GetOrLoadListsAsync(token).ConfigureAwait(false))
                    .OrderBy(l => l.DisplayName)
                    .ToList();

                _logger.LogDebug("SharePoint catalog loaded from API: {Count} list(s)", listsData.Count);
                RaiseListsUpdated(listsData);
            }
            finally
            {
                InvokeSetLoading(setLoading, false);
            }
        }

        // If cancellation arrives here, lists have already been raised but the background refresh
        // is skipped.
        cancellationToken.ThrowIfCancellationRequested();
        // Awaited on both paths, but any failure inside it is logged and swallowed, so this call
        // does not throw.
        await TriggerBackgroundRefreshAsync().ConfigureAwait(false);

        _logger.LogDebug("SharePoint catalog prepare completed; hydratedFromCache={HydratedFromCache}", hydratedFromCache);
        return hydratedFromCache;
    }

    /// <inheritdoc />
    public async Task ReloadAsync(Action<bool>? setLoading = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        SubscribeToListsChanged();
        try
        {
            _logger.LogDebug("SharePoint catalog reload started");
            InvokeSetLoading(setLoading, true);

            cancellationToken.ThrowIfCancellationRequested();
            string? token = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("No access token available. Please authenticate first.");
            }

            // Marks the in-memory lists stale, so the get-or-load below fetches instead of serving them.
            _listsService.LastRefreshTime = null;
            List<SharePointListInfo> listsData = (await _listsService.GetOrLoadListsAsync(token).ConfigureAwait(false))
                .OrderBy(l => l.DisplayName)
                .ToList();

            // A cancellation after the fetch raises no ListsUpdated event, even though the fetch
            // has already completed.
            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogDebug("SharePoint catalog reload completed: {Count} list(s)", listsData.Count);
            RaiseListsUpdated(listsData);
        }
        finally
        {
            InvokeSetLoading(setLoading, false);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before detaching so that any dispatcher callback or event handler that runs
        // afterwards sees the flag and does nothing.
        _disposed = true;
        if (_listsChangedSubscribed)
        {
            _listsService.ListsChanged -= OnServiceListsChanged;
            _listsChangedSubscribed = false;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SharePointListCatalogPresenter));
        }
    }

    private void SubscribeToListsChanged()
    {
        if (_listsChangedSubscribed)
        {
            return;
        }

        _listsService.ListsChanged += OnServiceListsChanged;
        _listsChangedSubscribed = true;
    }

    /// <summary>
    /// Tries the service's in-memory lists first and only then hydrates from the per-user cache; an
    /// empty user key skips hydration. Returns a sorted copy, or null when nothing is found.
    /// </summary>
    private async Task<List<SharePointListInfo>?> TryResolveListsFromCacheOnlyAsync(CancellationToken cancellationToken)
    {
        List<SharePointListInfo>? cachedLists = _listsService.CurrentSharePointLists;
        if (cachedLists is null || cachedLists.Count == 0)
        {
            string userKey = await GetUserKeyAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(userKey) && _listsService.TryHydrateFromCache(userKey))
            {
                cachedLists = _listsService.CurrentSharePointLists;
            }
        }

        if (cachedLists is null || cachedLists.Count == 0)
        {
            return null;
        }

        return cachedLists.OrderBy(l => l.DisplayName).ToList();
    }

    /// <summary>
    /// Prefers the email, then the display name, then an empty string. Because the catch also traps
    /// OperationCanceledException, a cancellation here returns an empty key. The caller's own
    /// cancellation check then throws.
    /// </summary>
    private async Task<string> GetUserKeyAsync(CancellationToken cancellationToken)
    {
        try
        {
            string email = await _authenticationService.GetUserEmailAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(email))
            {
                return email;
            }

            string displayName = await _authenticationService.GetUserDisplayNameAsync().ConfigureAwait(false) ?? string.Empty;
            cancellationToken.ThrowIfCancellationRequested();
            return displayName;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Could not resolve user key for SharePoint lists cache: {Error}", ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses CancellationToken.None, so the prepare caller's token does not apply to key resolution
    /// here. A missing token skips the refresh without logging.
    /// </summary>
    private async Task TriggerBackgroundRefreshAsync()
    {
        try
        {
            string? accessToken = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(accessToken))
            {
                return;
            }

            string userKey = await GetUserKeyAsync(CancellationToken.None).ConfigureAwait(false);
            await _listsService.StartBackgroundRefreshAsync(accessToken, userKey).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Background SharePoint lists refresh aborted.");
        }
    }

    private static void InvokeSetLoading(Action<bool>? setLoading, bool value)
    {
        if (setLoading == null)
        {
            return;
        }

        // With no Application, as outside a WPF host, the callback runs directly on the current
        // thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so the awaiting thread waits until the UI has applied the
            // loading state.
            dispatcher.Invoke(() => setLoading(value));
        }
        else
        {
            setLoading(value);
        }
    }

    /// <summary>
    /// Expects a list already sorted by DisplayName, and delivers it on the dispatcher thread when
    /// one exists.
    /// </summary>
    private void RaiseListsUpdated(IReadOnlyList<SharePointListInfo> orderedSortedSnapshot)
    {
        if (_disposed)
        {
            return;
        }

        // Copying the delegate to a local keeps an unsubscribe between the null check and the call
        // from causing a null invocation.
        Action<IReadOnlyList<SharePointListInfo>>? handler = ListsUpdated;
        if (handler == null)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() =>
            {
                // Invoke may run after Dispose has completed on another thread, so the flag is
                // checked again inside the callback.
                if (!_disposed)
                {
                    handler(orderedSortedSnapshot);
                }
            });
        }
        else
        {
            handler(orderedSortedSnapshot);
        }
    }

    private void OnServiceListsChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        List<SharePointListInfo>? updated = _listsService.CurrentSharePointLists;
        // Only null is ignored here; an empty list is forwarded, which clears the selector, unlike
        // PrepareAsync's cache path.
        if (updated == null)
        {
            return;
        }

        // For example, lists named "Tasks" and "Assets" are raised as "Assets", "Tasks", matching
        // the order used by PrepareAsync and ReloadAsync.
        List<SharePointListInfo> orderedSortedSnapshot = updated.OrderBy(l => l.DisplayName).ToList();
        _logger.LogDebug("SharePoint catalog updated from background refresh: {Count} list(s)", orderedSortedSnapshot.Count);
        RaiseListsUpdated(orderedSortedSnapshot);
    }
}
