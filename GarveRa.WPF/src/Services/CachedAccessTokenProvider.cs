using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;

namespace GarveRa.WPF.Services;

/// <summary>
/// Wraps <see cref="IAuthenticationService.SignInSilentAsync"/> in a short-lived in-memory cache
/// so repeated Microsoft Graph calls do not each go through a silent token acquisition.
///
/// The most recently acquired silent token is kept in memory together with the expiry reported
/// for it. Calls made while that token is still fresh return it directly; a silent sign-in only
/// happens when the cached token is missing or gets close to its expiry.
///
/// Thread-safe: a <see cref="SemaphoreSlim"/> serializes the refresh path so concurrent callers
/// can't race the silent acquisition.
/// </summary>
public sealed class CachedAccessTokenProvider : IAccessTokenProvider
{
    /// <summary>
    /// Proactive-refresh headroom. A cached access token is considered stale once
    /// <c>DateTimeOffset.UtcNow &gt;= ExpiresOn - RefreshBuffer</c>, which triggers one
    /// <see cref="IAuthenticationService.SignInSilentAsync"/> call.
    /// </summary>
    private static readonly TimeSpan RefreshBuffer = TimeSpan.FromMinutes(5);

    private readonly IAuthenticationService _authenticationService;
    private readonly ILogger<CachedAccessTokenProvider> _logger;

    private string? _cachedToken;
    private DateTimeOffset _cachedExpiry;

    /// <summary>
    /// Serializes concurrent refresh attempts so only one caller issues the silent acquisition
    /// when several Graph calls race for a fresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>DI-injected constructor.</summary>
    /// <param name="authenticationService">MSAL-backed silent sign-in service; consulted only when the local cache is empty or near expiry.</param>
    /// <param name="logger">Logger for debug-level cache lifecycle tracing.</param>
    public CachedAccessTokenProvider(IAuthenticationService authenticationService, ILogger<CachedAccessTokenProvider> logger)
    {
        _authenticationService = authenticationService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (IsCachedTokenStillFresh())
        {
            _logger.LogDebug("Access token cache hit; expiry {Expiry:o}", _cachedExpiry);
            // The fast path reads both fields without the lock; a reader may pair a new token with
            // an old expiry or the reverse, so the pair is only as consistent as the last
            // completed refresh.
            return _cachedToken!;
        }

        // Cancellation only applies to waiting for the lock; SignInSilentAsync takes no token, so
        // a refresh already under way runs to completion.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed while we waited on the lock; re-check before
            // issuing a second silent acquisition.
            if (IsCachedTokenStillFresh())
            {
                _logger.LogDebug("Access token cache hit; expiry {Expiry:o}", _cachedExpiry);
                return _cachedToken!;
            }

            _logger.LogDebug("Access token cache is empty or near expiry ({Expiry:o}); requesting silent refresh", _cachedExpiry);
            // Exceptions thrown here escape through the finally, so the lock is released and the
            // cache keeps its previous token and expiry.
            var result = await _authenticationService.SignInSilentAsync().ConfigureAwait(false);
            if (result == null || string.IsNullOrEmpty(result.AccessToken))
            {
                _logger.LogDebug("Access token refresh failed: silent sign-in returned no token");
                // A null result or empty token leaves the cache unchanged, so the next call tries
                // a silent refresh again instead of caching the failure.
                throw new UnauthorizedAccessException("Failed to acquire access token: silent sign-in returned no result. The user may need to sign in again.");
            }

            // The token is assigned before the expiry; a lock-free reader on the fast path can
            // briefly see the new token with the previous expiry.
            _cachedToken = result.AccessToken;
            _cachedExpiry = result.ExpiresOn;
            _logger.LogDebug("Access token refreshed; new expiry {Expiry:o}", _cachedExpiry);
            return _cachedToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Returns <c>true</c> when the cached token exists and we have more than
    /// <see cref="RefreshBuffer"/> of remaining life.
    /// </summary>
    /// <returns><c>true</c> if the cached token is safe to hand back without a refresh.</returns>
    private bool IsCachedTokenStillFresh()
    {
        // With a 5-minute buffer, a token expiring at 10:00 UTC counts as fresh only until 09:55;
        // from then on every call refreshes. An unset expiry (default value) always counts as
        // stale.
        return !string.IsNullOrEmpty(_cachedToken)
            && DateTimeOffset.UtcNow < _cachedExpiry - RefreshBuffer;
    }
}
