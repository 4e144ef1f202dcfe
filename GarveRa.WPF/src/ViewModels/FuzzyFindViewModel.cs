/*
 * A view model that searches cached SharePoint list items with fuzzy matching and shows the
 * matches in a grid, capped by a licence limit. On first display, InitializeAsync loads the item
 * cache from disk, or starts a background download after making sure lists are loaded and a token
 * can be obtained. Progress and cache-cleared events from the fuzzy-find service are moved onto
 * the WPF dispatcher and update the bound properties; while a download runs, they also re-run the
 * current search. FindAsync stores the full match set in _cachedFuzzyMatches, and
 * RefreshDisplayedMatchesAndBannerFromCache rebuilds Results, the status text and the limit banner
 * from it, including when subscription entitlements change. Updates from the edit panel replace
 * matching rows in place.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Licensing;
using GarveRa.WPF.Models.FuzzyFind;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.FuzzyFind;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// Fuzzy-find SharePoint items across all lists. The cache is hydrated or downloaded
/// the first time this view is opened. <see cref="FindCommand"/> runs an in-memory
/// fuzzy match across all cached items.
/// </summary>
public partial class FuzzyFindViewModel : ObservableObject, IDisposable, IDiscardableProgress
{
    /// <summary>
    /// Upper bound passed to the service search; the licence limit is applied afterwards to what it
    /// returns, so the grid never shows more than this many rows.
    /// </summary>
    private const int MaxResults = 200;

    private readonly ILogger<FuzzyFindViewModel> _logger;
    private readonly IFuzzyFindService _fuzzyFindService;
    private readonly ISharePointListsService _listsService;
    private readonly GarveRa.WPF.Services.IAuthenticationService _authenticationService;
    private readonly IAccessTokenProvider _accessTokenProvider;
    private readonly ILicenseService _licenseService;
    private readonly ISubscriptionEntitlementSource _subscriptionEntitlementSource;

    /// <summary>
    /// Token for the current search; each new FindAsync cancels the previous one so only the latest
    /// query writes results.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Prevents subscribing to the service events twice, and tells Dispose whether there is
    /// anything to unsubscribe.
    /// </summary>
    private bool _progressSubscribed;
    /// <summary>
    /// Set before the first await in InitializeAsync, so repeated or overlapping calls return at
    /// once, and a failed first attempt is not retried.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set by RescanAsync when the user stops a scan, and cleared by the next completion event so
    /// the status can report "Scan cancelled." instead of staying on "Stopping scan…".
    /// </summary>
    private bool _stopRequested;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private string _progressMessage = "Preparing fuzzy-find catalogue…";
    [ObservableProperty] private int _downloadedItemsCount;
    [ObservableProperty] private int _listsTotal;
    [ObservableProperty] private int _listsDone;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private int _totalMatchesFound;
    [ObservableProperty] private bool _showFuzzyFindResultsLimitNotice;
    [ObservableProperty] private string _fuzzyFindResultsLimitNoticeText = string.Empty;

    /// <summary>Per-item edit/download panel state and commands.</summary>
    public FuzzyFindEditViewModel EditViewModel { get; }

    /// <summary>Last full search result set; <see cref="Results"/> is capped by the licence limit.</summary>
    private readonly List<FuzzyFindResult> _cachedFuzzyMatches = new();

    /// <summary>Fuzzy-find matches displayed in the grid.</summary>
    public ObservableCollection<FuzzyFindResult> Results { get; } = new();

    /// <summary>
    /// Caption for the toggling Scan button. Reads “Scan” when idle and
    /// “Stop Scan” while a download is in flight.
    /// </summary>
    public string ScanButtonText => IsDownloading ? "Stop Scan" : "Scan";

    /// <summary>Show the faded overlay only while the search itself is running.</summary>
    public bool ShowSearchingOverlay => IsSearching && !IsDownloading;

    /// <summary>
    /// ScanButtonText and ShowSearchingOverlay are computed from these flags, so they are not
    /// notified automatically and must be raised by hand when the flags change.
    /// </summary>
    partial void OnIsDownloadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ScanButtonText));
        OnPropertyChanged(nameof(ShowSearchingOverlay));
    }

    partial void OnIsSearchingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSearchingOverlay));
    }

    public FuzzyFindViewModel(
        ILogger<FuzzyFindViewModel> logger,
        IFuzzyFindService fuzzyFindService,
        ISharePointListsService listsService,
        GarveRa.WPF.Services.IAuthenticationService authenticationService,
        IAccessTokenProvider accessTokenProvider,
        ILicenseService licenseService,
        ISubscriptionEntitlementSource subscriptionEntitlementSource,
        FuzzyFindEditViewModel editViewModel)
    {
        _logger = logger;
        _fuzzyFindService = fuzzyFindService;
        _listsService = listsService;
        _authenticationService = authenticationService;
        _accessTokenProvider = accessTokenProvider;
        _licenseService = licenseService;
        _subscriptionEntitlementSource = subscriptionEntitlementSource;
        EditViewModel = editViewModel;
        EditViewModel.ItemUpdated += OnItemUpdated;
        _subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;
    }

    /// <summary>
    /// Entitlements may change the licence limit, so the cached matches are re-capped on the UI
    /// thread; nothing runs when there are no cached matches.
    /// </summary>
    private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (_cachedFuzzyMatches.Count > 0)
            {
                RefreshDisplayedMatchesAndBannerFromCache();
            }
        });
    }

    /// <summary>
    /// For the discardable-progress contract, only an active download counts as unsaved work, and
    /// discarding it cancels the download.
    /// </summary>
    public bool HasUnsavedProgress => IsDownloading;

    public void DiscardProgress()
    {
        if (IsDownloading)
        {
            _fuzzyFindService.CancelDownload();
        }
    }

    /// <summary>Opens the edit/download panel for a result row.</summary>
    public Task OpenEditAsync(FuzzyFindResult result) => EditViewModel.OpenAsync(result);

    /// <summary>Prompts to save or discard unsaved edit changes before leaving.</summary>
    public Task<bool> RequestCloseEditAsync() => EditViewModel.RequestCloseAsync();

    /// <summary>
    /// Events can arrive off the UI thread, so the handler re-posts itself to the dispatcher before
    /// touching Results.
    /// </summary>
    private void OnItemUpdated(object? sender, FuzzyFindItemUpdatedEventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnItemUpdated(sender, e));
            return;
        }

        for (var i = 0; i < Results.Count; i++)
        {
            var row = Results[i];
            if (row.Item is not null &&
                string.Equals(row.Item.ListId, e.ListId, StringComparison.Ordinal) &&
                string.Equals(row.Item.ItemId, e.ItemId, StringComparison.Ordinal))
            {
                var updatedItem = e.UpdatedCachedItem ?? row.Item;
                // The row is replaced with a new result rather than changed in place, which makes
                // the ObservableCollection raise a replace notification for the grid. The matched
                // value is read again from the updated fields when the field still exists;
                // otherwise the old value is kept. Score and matched field are unchanged.
                Results[i] = new FuzzyFindResult
                {
                    Score = row.Score,
                    MatchedField = row.MatchedField,
                    MatchedFieldDisplayName = row.MatchedFieldDisplayName,
                    MatchedValue = updatedItem.Fields.TryGetValue(row.MatchedField, out var v)
                        ? v ?? string.Empty
                        : row.MatchedValue,
                    Item = updatedItem
                };
            }
        }
    }

    /// <summary>
    /// Auto-called the first time the view becomes visible: hydrates the fuzzy-find
    /// cache from disk when possible; if the cache is still not ready, ensures lists
    /// are loaded and starts a download via
    /// <see cref="IFuzzyFindService.StartBackgroundDownloadAsync"/>.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized) return;
        _initialized = true;

        SubscribeToProgress();
        // Shows any count already in memory before the awaits below.
        DownloadedItemsCount = _fuzzyFindService.CachedItemsCount;

        try
        {
            // An empty key turns off hydration from disk both here and in EnsureListsLoadedAsync.
            var userKey = await GetUserKeyAsync().ConfigureAwait(false);

            // Hydrate from the per-user cache BEFORE we start any background work.
            if (!_fuzzyFindService.IsCacheReady && !string.IsNullOrEmpty(userKey) &&
                _fuzzyFindService.TryHydrateFromCache(userKey))
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is not null)
                {
                    // ConfigureAwait(false) may have left the UI thread, so bound properties are
                    // set through the dispatcher.
                    await dispatcher.InvokeAsync(() =>
                    {
                        DownloadedItemsCount = _fuzzyFindService.CachedItemsCount;
                        ProgressMessage = string.Empty;
                    });
                }
            }

            // Cache is ready - no need to start a download at all.
            if (_fuzzyFindService.IsCacheReady)
            {
                return;
            }

            // Otherwise kick off a download.
            await StartDownloadAsync(userKey).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fuzzy-find initialize failed.");
            StatusMessage = "Could not start background download.";
        }
    }

    /// <summary>
    /// Toggling Scan button. Idle → start a download; while a download
    /// is in flight, the same button cancels it.
    /// </summary>
    [RelayCommand]
    private async Task RescanAsync()
    {
        try
        {
            // The same command acts as a toggle: while downloading it only asks the service to
            // cancel, and the final progress event finishes the state change.
            if (IsDownloading)
            {
                _stopRequested = true;
                _fuzzyFindService.CancelDownload();
                StatusMessage = "Stopping scan…";
                return;
            }

            var userKey = await GetUserKeyAsync().ConfigureAwait(false);
            await StartDownloadAsync(userKey).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fuzzy-find: scan toggle failed.");
            StatusMessage = "Could not toggle scan.";
        }
    }

    private async Task StartDownloadAsync(string userKey)
    {
        // Lists are loaded first so the download has a list set to work from. Failure there is
        // logged inside and does not stop the steps below.
        await EnsureListsLoadedAsync(userKey).ConfigureAwait(false);
        try
        {
            // Validate that we can produce a token before starting the download.
            await _accessTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            StatusMessage = "Not signed in — cannot download list items.";
            return;
        }

        // The returned task is not awaited, so this method returns while the download continues;
        // progress is observed through the ProgressChanged subscription.
        _fuzzyFindService.StartBackgroundDownloadAsync(_accessTokenProvider, userKey);
    }

    [RelayCommand]
    private async Task FindAsync()
    {
        // Whitespace-only input counts as empty, and clears the cached matches, the grid and the
        // banner.
        var query = SearchText?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(query))
        {
            _cachedFuzzyMatches.Clear();
            TotalMatchesFound = 0;
            Results.Clear();
            ApplyFuzzyFindResultsLimitBanner(0, 0);
            StatusMessage = "Enter text to search.";
            return;
        }

        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;
        IsSearching = true;
        StatusMessage = _fuzzyFindService.IsDownloading
            ? $"Searching {_fuzzyFindService.CachedItemsCount:N0} items (download in progress)…"
            : $"Searching {_fuzzyFindService.CachedItemsCount:N0} items…";

        try
        {
            // ConfigureAwait(true) resumes on the captured context, which is the UI thread when
            // the command runs from the view, so Results can be changed after the await.
            var matches = await _fuzzyFindService.SearchAsync(query, MaxResults, ct).ConfigureAwait(true);
            // A newer search has cancelled this one, so its results are stale and are dropped
            // without touching the display.
            if (ct.IsCancellationRequested) return;

            // The full match set is kept so it can be re-capped later, for example on an
            // entitlement change, without searching again.
            _cachedFuzzyMatches.Clear();
            _cachedFuzzyMatches.AddRange(matches);
            RefreshDisplayedMatchesAndBannerFromCache();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fuzzy-find search failed.");
            StatusMessage = "Search error.";
        }
        finally
        {
            IsSearching = false;
        }
    }

    private void RefreshDisplayedMatchesAndBannerFromCache()
    {
        TotalMatchesFound = _cachedFuzzyMatches.Count;

        // A null limit means no cap. Example: 200 cached matches with a limit of 50 shows 50 rows
        // and the status "50 of 200 matches shown (…)"; with no limit all 200 are shown.
        var maxResults = _licenseService.GetLimit(LicenseLimit.MaxFuzzyFindResults);
        IEnumerable<FuzzyFindResult> toDisplay = maxResults is null
            ? _cachedFuzzyMatches
            : _cachedFuzzyMatches.Take(maxResults.Value);

        Results.Clear();
        foreach (var match in toDisplay)
        {
            Results.Add(match);
        }

        UpdateFuzzyFindStatusMessageAfterSearch(Results.Count, TotalMatchesFound);
        ApplyFuzzyFindResultsLimitBanner(Results.Count, TotalMatchesFound);
    }

    private void UpdateFuzzyFindStatusMessageAfterSearch(int displayedMatchCount, int totalMatchCount)
    {
        if (totalMatchCount == 0)
        {
            StatusMessage = "No matches.";
            return;
        }

        var cachedItemCount = _fuzzyFindService.CachedItemsCount;
        // Results are shorter than the total only when the licence cap cut them, so that case gets
        // the "x of y" form.
        var wasResultListLimitedForLicense = displayedMatchCount < totalMatchCount;
        StatusMessage = wasResultListLimitedForLicense
            ? $"{displayedMatchCount} of {totalMatchCount} matches shown ({cachedItemCount:N0} items scanned)."
            : $"{displayedMatchCount} match{(displayedMatchCount == 1 ? string.Empty : "es")} ({cachedItemCount:N0} items scanned).";
    }

    private void ApplyFuzzyFindResultsLimitBanner(int matchesDisplayed, int totalMatchesFound)
    {
        // The formatter decides whether to show the notice and what it says, based on the licence
        // service and the two counts.
        var (showNotice, noticeText) = FuzzyFindResultsLimitNoticeFormatter.Build(
            _licenseService,
            matchesDisplayed,
            totalMatchesFound);

        ShowFuzzyFindResultsLimitNotice = showNotice;
        FuzzyFindResultsLimitNoticeText = noticeText;
    }

    private void SubscribeToProgress()
    {
        if (_progressSubscribed) return;
        _fuzzyFindService.ProgressChanged += OnProgressChanged;
        _fuzzyFindService.DataCleared += OnDataCleared;
        _progressSubscribed = true;
    }

    private void OnProgressChanged(object? sender, FuzzyFindDownloadProgress e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnProgressChanged(sender, e));
            return;
        }

        // The flag is read from the service rather than from the event, so the Scan button follows
        // the service's actual state.
        IsDownloading = _fuzzyFindService.IsDownloading;
        ListsTotal = e.ListsTotal;
        ListsDone = e.ListsDone;
        DownloadedItemsCount = e.ItemsDownloadedTotal;
        ProgressMessage = BuildProgressMessage(e);

        // Only a completion event that follows a user stop reports cancellation; a normal
        // completion leaves StatusMessage as it is.
        if (e.IsComplete && _stopRequested)
        {
            _stopRequested = false;
            StatusMessage = "Scan cancelled.";
        }

        // While a download is running, each progress event re-runs the current query so new items
        // appear in the results. Searches are not started while one is running, and the final
        // completion event starts none.
        if (!e.IsComplete && !string.IsNullOrEmpty(SearchText) && !IsSearching)
        {
            _ = FindAsync();
        }
    }

    private static string BuildProgressMessage(FuzzyFindDownloadProgress e)
    {
        if (e.IsComplete)
        {
            // Example: 1,234 items over 1 list in 95 seconds gives "Ready. 1,234 items across 1
            // list (1m 35s)."; with zero lists only "Ready." is shown.
            return e.ListsTotal == 0
                ? "Ready."
                : $"Ready. {e.ItemsDownloadedTotal:N0} items across {e.ListsTotal} list{(e.ListsTotal == 1 ? string.Empty : "s")} ({FormatElapsed(e.Elapsed)}).";
        }

        // Without a current list position or name, the service message is used if there is one,
        // and a generic elapsed-time text otherwise.
        if (e.ListIndex <= 0 || string.IsNullOrEmpty(e.CurrentListName))
        {
            return e.Message ?? $"Downloading… ({FormatElapsed(e.Elapsed)})";
        }

        // When the list total is unknown, only the done count is shown. Example: index 2 of 5,
        // list "Tasks", 120 of 300 gives "list (2/5): Tasks - 120/300 items - elapsed 45s".
        var itemsText = e.CurrentListItemsTotal is null
            ? $"{e.CurrentListItemsDone:N0} items"
            : $"{e.CurrentListItemsDone:N0}/{e.CurrentListItemsTotal.Value:N0} items";

        return $"list ({e.ListIndex}/{e.ListsTotal}): {e.CurrentListName} - {itemsText} - elapsed {FormatElapsed(e.Elapsed)}";
    }

    /// <summary>
    /// Whole units are truncated. Example: 3725 seconds has TotalHours of about 1.03, so the result
    /// is "1h 2m 5s"; 59.9 seconds gives "59s".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed.TotalHours >= 1)
        {
            return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m {elapsed.Seconds}s";
        }

        if (elapsed.TotalMinutes >= 1)
        {
            return $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
        }

        return $"{(int)elapsed.TotalSeconds}s";
    }

    private void OnDataCleared(object? sender, EventArgs e)
    {
        // Resets everything derived from the cache: matches, grid, banner and progress counters.
        void Apply()
        {
            _cachedFuzzyMatches.Clear();
            TotalMatchesFound = 0;
            Results.Clear();
            ApplyFuzzyFindResultsLimitBanner(0, 0);
            DownloadedItemsCount = 0;
            ListsTotal = 0;
            ListsDone = 0;
            ProgressMessage = "Fuzzy-find cache cleared.";
            StatusMessage = string.Empty;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Apply);
        }
        else
        {
            Apply();
        }
    }

    /// <summary>
    /// Tries the cheapest source first: lists already in memory, then the per-user disk cache (only
    /// with a non-empty key), then a live fetch.
    /// </summary>
    private async Task EnsureListsLoadedAsync(string userKey)
    {
        // 1) Lists already held in memory.
        if (_listsService.CurrentSharePointLists is { Count: > 0 })
        {
            return;
        }

        // 2) Lists cache from disk - avoids the Graph round-trip on cold start.
        if (!string.IsNullOrEmpty(userKey) && _listsService.TryHydrateFromCache(userKey))
        {
            return;
        }

        // 3) Fall back to the live Graph fetch.
        var token = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
        // With no token the method returns quietly, and the download is still started by
        // StartDownloadAsync.
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            // A failed fetch is only logged, so the caller goes on to the token check and the
            // download.
            await _listsService.GetOrLoadListsAsync(token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fuzzy-find: could not preload SharePoint lists.");
        }
    }

    /// <summary>
    /// The email is preferred, then the display name; any failure or missing value gives an empty
    /// string, which callers treat as "no per-user cache".
    /// </summary>
    private async Task<string> GetUserKeyAsync()
    {
        try
        {
            var email = await _authenticationService.GetUserEmailAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(email)) return email!;
            return await _authenticationService.GetUserDisplayNameAsync().ConfigureAwait(false) ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fuzzy-find: could not resolve user key.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Detaches every event handler added in the constructor and in SubscribeToProgress, so the
    /// services no longer hold this instance, and cancels any search still running.
    /// </summary>
    public void Dispose()
    {
        _subscriptionEntitlementSource.Changed -= OnSubscriptionEntitlementsChanged;

        if (_progressSubscribed)
        {
            _fuzzyFindService.ProgressChanged -= OnProgressChanged;
            _fuzzyFindService.DataCleared -= OnDataCleared;
            _progressSubscribed = false;
        }

        EditViewModel.ItemUpdated -= OnItemUpdated;

        _searchCts?.Cancel();
        _searchCts?.Dispose();
    }
}
