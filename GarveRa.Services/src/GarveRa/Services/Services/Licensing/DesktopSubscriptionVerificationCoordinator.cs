/*
 * Decides whether the desktop shell may offer full navigation. It checks, in order, a machine
 * license whose e-mail matches the signed-in account, then a cached subscription verification, and
 * finally a live licensing-service call made with a Microsoft Graph token. InitializeAsync works
 * from local state only, while EnsureVerificationAsync can reach the network, save a fresh cache
 * entry and set the verified session. Both paths end in ApplyGateState, which stores the allowed
 * flag, outcome kind and message together and raises AccessChanged. The verified session is set
 * whenever access rests on a subscription response, and cleared when a cached or fetched response
 * does not authorize the signed-in account.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Coordinator: session gate + disk cache + Graph token + licensing API (desktop app shell).
/// </summary>
public sealed class DesktopSubscriptionVerificationCoordinator : IDesktopNavigationAccessService
{
    private readonly ILicenseService _licenseService;
    private readonly ISubscriptionVerifyCache _cache;
    private readonly IVerifiedSubscriptionSession _verifiedSession;
    private readonly IDesktopSubscriptionVerifyClient _verifyClient;
    private readonly IDesktopMicrosoftAuthBridge _authBridge;
    private readonly IOptions<LicensingClientOptions> _options;
    private readonly ILogger<DesktopSubscriptionVerificationCoordinator> _logger;
    private const string LicenseEmailMismatchUserMessage =
        "Your Microsoft account does not match any license on this subscription.";

    /// <summary>
    /// Guards _fullNav, _lastKind and _lastMessage so readers on other threads see one consistent
    /// triple; AccessChanged is always raised outside this lock.
    /// </summary>
    private readonly object _sync = new();
    private bool _fullNav;
    private DesktopVerificationOutcomeKind _lastKind;
    private string? _lastMessage;

    public DesktopSubscriptionVerificationCoordinator(
        ILicenseService licenseService,
        ISubscriptionVerifyCache cache,
        IVerifiedSubscriptionSession verifiedSession,
        IDesktopSubscriptionVerifyClient verifyClient,
        IDesktopMicrosoftAuthBridge authBridge,
        IOptions<LicensingClientOptions> options,
        ILogger<DesktopSubscriptionVerificationCoordinator> logger)
    {
        _licenseService = licenseService;
        _cache = cache;
        _verifiedSession = verifiedSession;
        _verifyClient = verifyClient;
        _authBridge = authBridge;
        _options = options;
        _logger = logger;
    }

    public bool IsFullNavigationAllowed
    {
        get { lock (_sync) { return _fullNav; } }
    }

    public event EventHandler? AccessChanged;

    public DesktopVerificationOutcomeKind LastOutcomeKind
    {
        get { lock (_sync) { return _lastKind; } }
    }

    public string? LastUserMessage
    {
        get { lock (_sync) { return _lastMessage; } }
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Never acquires a token or calls the network, so startup cannot trigger interactive
        // sign-in.
        var (allowed, kind, message) = await ComputeGateAsync(cancellationToken).ConfigureAwait(false);
        // The event is suppressed here and raised unconditionally on the next line, so subscribers
        // always get an initial notification even when the computed state equals the field
        // defaults (false, default kind, null).
        ApplyGateState(allowed, kind, message, raiseEvent: false);
        AccessChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<DesktopVerificationEnsureResult> EnsureVerificationAsync(
        DesktopVerificationEnsureRequest request,
        CancellationToken cancellationToken = default)
    {
        // The machine license wins before any cache or network check. The returned message is
        // nulled when suppression is requested, but the gate state keeps the text so
        // LastUserMessage still shows it.
        if (await IsMachineLicensedForFullAppAsync(cancellationToken).ConfigureAwait(false))
        {
            var res = new DesktopVerificationEnsureResult(
                DesktopVerificationOutcomeKind.LicensedMachineBypass,
                request.SuppressSuccessUserMessage ? null : "This device has an active machine license. Subscription check is optional.");
            ApplyGateState(true, res.Kind, "This device has an active machine license. Subscription check is optional.", raiseEvent: true);
            return res;
        }

        // ForceNetworkRefresh skips the cache shortcut entirely, so a still-valid cache never
        // hides a fresh server answer.
        if (!request.ForceNetworkRefresh)
        {
            var currentEmail = await GetCurrentNormalizedEmailAsync(cancellationToken).ConfigureAwait(false);
            var cacheCheck = TryValidateCacheOnly(currentEmail);
            if (cacheCheck.Kind == DesktopVerificationOutcomeKind.SuccessFromCache)
            {
                // SuccessFromCache is only returned when currentEmail is non-null, which backs the
                // null-forgiving operator. A cache whose resolved e-mail matches is still not
                // enough: its license list must contain the signed-in e-mail as a customer.
                if (!ResponseHasLicenseForEmail(cacheCheck.Entry!.Response, currentEmail!))
                {
                    _verifiedSession.Clear();
                    var mismatch = new DesktopVerificationEnsureResult(
                        DesktopVerificationOutcomeKind.LicenseEmailMismatch,
                        LicenseEmailMismatchUserMessage);
                    ApplyGateState(false, mismatch.Kind, mismatch.UserMessage, raiseEvent: true);
                    return mismatch;
                }

                _verifiedSession.Set(cacheCheck.Entry!.Response);
                // Example with a 7-day cache saved 30 hours ago: FormatAge gives "1 day(s) ago"
                // and 5.75 remaining days round up to 6 day(s).
                var msg =
                    $"Subscription verification is up to date (cached {FormatAge(cacheCheck.Entry.CachedAtUtc)}). Next online check due in {DescribeTtlRemaining(cacheCheck.Entry.CachedAtUtc)}.";
                var quick = new DesktopVerificationEnsureResult(
                    DesktopVerificationOutcomeKind.SuccessFromCache,
                    request.SuppressSuccessUserMessage ? null : msg);
                ApplyGateState(true, quick.Kind, msg, raiseEvent: true);
                return quick;
            }
        }

        // Interactive sign-in is attempted only when the request allows it. A null or blank token
        // denies access but leaves the verified session untouched.
        var token = await _authBridge.AcquireGraphAccessTokenAsync(request.AllowInteractiveMicrosoftSignIn, cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            var noToken = new DesktopVerificationEnsureResult(
                DesktopVerificationOutcomeKind.NoMicrosoftToken,
                "Could not get a Microsoft sign-in token. Sign in to the application, then try again.");
            ApplyGateState(false, noToken.Kind, noToken.UserMessage, raiseEvent: true);
            return noToken;
        }

        // Any non-success or null response takes the failure path below, where an existing cache
        // may still keep the user in.
        var outcome = await _verifyClient.TryVerifyAsync(token.Trim(), cancellationToken).ConfigureAwait(false);
        if (!outcome.Success || outcome.Response == null)
        {
            // Only 401 maps to VerificationRejected. Every other failure, including a missing API key
            // (reported as 400) or a bad signature, is reported as VerificationFailed.
            var kind = outcome.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? DesktopVerificationOutcomeKind.VerificationRejected
                : DesktopVerificationOutcomeKind.VerificationFailed;
            var msg = string.IsNullOrWhiteSpace(outcome.Message)
                ? "Subscription verification failed. Check your licensing API URL, desktop verification key, and connection."
                : outcome.Message!;
            var fail = new DesktopVerificationEnsureResult(kind, msg);
            // The cache is re-read after the failed call to decide on offline continuation. The
            // read can itself clear the cache on a schema or identity mismatch.
            var failEmail = await GetCurrentNormalizedEmailAsync(cancellationToken).ConfigureAwait(false);
            var cache = TryValidateCacheOnly(failEmail);
            var hadValidCache = cache.Kind == DesktopVerificationOutcomeKind.SuccessFromCache;
            var cacheAuthorizesForEmail = hadValidCache && ResponseHasLicenseForEmail(cache.Entry!.Response, failEmail!);
            // Full navigation survives a network failure only if the cache is within its TTL,
            // belongs to the signed-in identity and lists that e-mail among its licenses; the
            // reported kind is still the failure kind.
            var keepFull = cacheAuthorizesForEmail;
            if (keepFull)
            {
                _verifiedSession.Set(cache.Entry!.Response);
            }
            else
            {
                _verifiedSession.Clear();
            }

            // Three cases: cache authorizes, report the failure while keeping access; valid cache
            // without a license for this e-mail, report LicenseEmailMismatch; no usable cache,
            // report the failure and deny.
            var effective = keepFull
                ? fail
                : (hadValidCache && !cacheAuthorizesForEmail
                    ? new DesktopVerificationEnsureResult(DesktopVerificationOutcomeKind.LicenseEmailMismatch, LicenseEmailMismatchUserMessage)
                    : fail);
            ApplyGateState(keepFull, effective.Kind, effective.UserMessage, raiseEvent: true);
            // Returns the same mismatch kind that was just written to the gate state, so callers
            // and LastOutcomeKind agree.
            if (!keepFull && hadValidCache && !cacheAuthorizesForEmail)
            {
                return new DesktopVerificationEnsureResult(DesktopVerificationOutcomeKind.LicenseEmailMismatch, LicenseEmailMismatchUserMessage);
            }

            return fail;
        }

        // The e-mail is read again after the network round trip, so a sign-in change during the
        // call is seen here.
        var signedIn = await GetCurrentNormalizedEmailAsync(cancellationToken).ConfigureAwait(false);
        var fromApi = NormalizeEmail(outcome.Response.ResolvedMicrosoftEmail);
        // A difference between the session e-mail and the server-resolved e-mail is only logged;
        // the decision below rests on the license list checked against the session e-mail.
        if (signedIn is not null && fromApi is not null && !string.Equals(signedIn, fromApi, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Verification response email mismatch (session {SessionEmail} vs response {ResponseEmail}).",
                signedIn,
                fromApi);
        }

        // A null signed-in e-mail also lands here, because ResponseHasLicenseForEmail returns
        // false for it.
        if (!ResponseHasLicenseForEmail(outcome.Response, signedIn))
        {
            _verifiedSession.Clear();
            var mismatch = new DesktopVerificationEnsureResult(
                DesktopVerificationOutcomeKind.LicenseEmailMismatch,
                LicenseEmailMismatchUserMessage);
            ApplyGateState(false, mismatch.Kind, mismatch.UserMessage, raiseEvent: true);
            return mismatch;
        }

        var now = DateTimeOffset.UtcNow;
        // Schema "1" must match the check in TryValidateCacheOnly, which discards entries with any
        // other version. The cache is written only after the license check passes, so a response
        // that did not authorize this user is never stored.
        var entry = new SubscriptionVerifyCacheEntry("1", now, outcome.Response);
        _cache.Save(entry);
        _verifiedSession.Set(outcome.Response);

        var done = new DesktopVerificationEnsureResult(
            DesktopVerificationOutcomeKind.SuccessFromNetwork,
            request.SuppressSuccessUserMessage ? null : "Subscription verification updated from the licensing service.");
        ApplyGateState(true, done.Kind, "Subscription verification updated from the licensing service.", raiseEvent: true);
        return done;
    }

    /// <summary>
    /// Follows the same order as EnsureVerificationAsync but without the network step, so an
    /// absent, expired or foreign cache simply denies access with a hint to open Settings.
    /// </summary>
    private async Task<(bool Allowed, DesktopVerificationOutcomeKind Kind, string Message)> ComputeGateAsync(
        CancellationToken cancellationToken)
    {
        if (await IsMachineLicensedForFullAppAsync(cancellationToken).ConfigureAwait(false))
        {
            return (
                true,
                DesktopVerificationOutcomeKind.LicensedMachineBypass,
                "This device has an active machine license.");
        }

        var currentEmail = await GetCurrentNormalizedEmailAsync(cancellationToken).ConfigureAwait(false);
        var cache = TryValidateCacheOnly(currentEmail);
        if (cache.Kind == DesktopVerificationOutcomeKind.SuccessFromCache)
        {
            if (!ResponseHasLicenseForEmail(cache.Entry!.Response, currentEmail!))
            {
                _verifiedSession.Clear();
                return (
                    false,
                    DesktopVerificationOutcomeKind.LicenseEmailMismatch,
                    LicenseEmailMismatchUserMessage);
            }

            _verifiedSession.Set(cache.Entry!.Response);
            return (
                true,
                DesktopVerificationOutcomeKind.SuccessFromCache,
                $"Using cached subscription verification ({FormatAge(cache.Entry.CachedAtUtc)}). Next online check due in {DescribeTtlRemaining(cache.Entry.CachedAtUtc)}.");
        }

        _verifiedSession.Clear();
        // TryValidateCacheOnly only yields NoCache, CacheExpired, CacheIdentityMismatch or
        // SuccessFromCache, so the default arm stands for NoCache.
        return cache.Kind switch
        {
            DesktopVerificationOutcomeKind.CacheExpired => (
                false,
                DesktopVerificationOutcomeKind.CacheExpired,
                $"Cached verification expired after {_options.Value.SubscriptionVerificationCacheDays} day(s). Connect to the internet and open Settings to refresh."),
            DesktopVerificationOutcomeKind.CacheIdentityMismatch => (
                false,
                DesktopVerificationOutcomeKind.CacheIdentityMismatch,
                "Signed-in Microsoft account does not match cached subscription verification. Sign in with the correct account or open Settings again to re-verify."),
            _ => (
                false,
                DesktopVerificationOutcomeKind.NoCache,
                "Sign in with Microsoft and connect to the licensing service from Settings to use the full application."),
        };
    }

    /// <summary>
    /// Loads the single cache entry and classifies it. Wrong schema and identity mismatch clear the
    /// cache, but an expired entry is kept and returned with its data.
    /// </summary>
    private CacheValidation TryValidateCacheOnly(string? currentNormalizedEmail)
    {
        var entry = _cache.Load();
        if (entry == null)
        {
            return new CacheValidation(DesktopVerificationOutcomeKind.NoCache, null);
        }

        if (!string.Equals(entry.SchemaVersion, "1", StringComparison.Ordinal))
        {
            _cache.Clear();
            return new CacheValidation(DesktopVerificationOutcomeKind.NoCache, null);
        }

        // A configured value of zero or less acts as one day. Example: 7 days and an entry cached
        // at 10:00 UTC expires at 10:00 UTC seven days later, and it is still valid at exactly
        // that instant.
        var maxDays = Math.Max(1, _options.Value.SubscriptionVerificationCacheDays);
        var expires = entry.CachedAtUtc.AddDays(maxDays);
        if (DateTimeOffset.UtcNow > expires)
        {
            return new CacheValidation(DesktopVerificationOutcomeKind.CacheExpired, entry);
        }

        var cacheEmail = NormalizeEmail(entry.Response.ResolvedMicrosoftEmail);
        // If either e-mail is missing, the result is a mismatch, so a cache cannot be used while
        // nobody is signed in.
        if (currentNormalizedEmail is null || cacheEmail is null ||
            !string.Equals(currentNormalizedEmail, cacheEmail, StringComparison.Ordinal))
        {
            _cache.Clear();
            return new CacheValidation(DesktopVerificationOutcomeKind.CacheIdentityMismatch, null);
        }

        return new CacheValidation(DesktopVerificationOutcomeKind.SuccessFromCache, entry);
    }

    /// <summary>
    /// Compares normalized customer e-mails against the signed-in e-mail, so case and surrounding
    /// spaces do not matter; a null license list or a blank e-mail gives false.
    /// </summary>
    private static bool ResponseHasLicenseForEmail(
        DesktopSubscriptionVerifyResponse response,
        string? normalizedSignedInEmail)
    {
        if (string.IsNullOrEmpty(normalizedSignedInEmail) || response.Licenses == null)
        {
            return false;
        }

        foreach (var license in response.Licenses)
        {
            var n = NormalizeEmail(license.CustomerEmail);
            if (n is not null && string.Equals(n, normalizedSignedInEmail, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private async Task<bool> IsMachineLicensedForFullAppAsync(CancellationToken cancellationToken)
    {
        var state = _licenseService.CurrentState;
        // Only Licensed and GracePeriod count. The licence e-mail must also match the signed-in
        // account, so a licensed machine with another user signed in falls through to subscription
        // checks.
        if (state.Status is not (LicenseStatus.Licensed or LicenseStatus.GracePeriod))
        {
            return false;
        }

        // The signed-in e-mail is fetched only after the status check, so an unlicensed machine
        // costs no call to the auth bridge.
        var currentEmail = await GetCurrentNormalizedEmailAsync(cancellationToken).ConfigureAwait(false);
        var licenseEmail = NormalizeEmail(state.CustomerEmail);
        return currentEmail is not null && licenseEmail is not null &&
               string.Equals(currentEmail, licenseEmail, StringComparison.Ordinal);
    }
    private async Task<string?> GetCurrentNormalizedEmailAsync(CancellationToken cancellationToken)
    {
        return await _authBridge.GetNormalizedSignedInEmailAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a gate decision. The change test covers all three fields, and string inequality
    /// compares values, so repeating an identical outcome raises no second event.
    /// </summary>
    private void ApplyGateState(bool fullNavigation, DesktopVerificationOutcomeKind kind, string? userMessage, bool raiseEvent)
    {
        bool changed;
        lock (_sync)
        {
            changed = _fullNav != fullNavigation || _lastKind != kind || _lastMessage != userMessage;
            _fullNav = fullNavigation;
            _lastKind = kind;
            _lastMessage = userMessage;
        }

        if (raiseEvent && changed)
        {
            AccessChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Produces the wait until the next online check. Example with 7 cache days: 2.2 days left
    /// gives "3 day(s).", 0.3 days (7.2 hours) gives "8 hour(s).", and anything under an hour still
    /// shows 1 hour.
    /// </summary>
    private string DescribeTtlRemaining(DateTimeOffset cachedAtUtc)
    {
        var maxDays = Math.Max(1, _options.Value.SubscriptionVerificationCacheDays);
        var expires = cachedAtUtc.AddDays(maxDays);
        var remaining = expires - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return "now";
        }

        if (remaining.TotalDays >= 1)
        {
            return $"{(int)Math.Ceiling(remaining.TotalDays)} day(s).";
        }

        return $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalHours))} hour(s).";
    }

    private static string FormatAge(DateTimeOffset cachedAtUtc)
    {
        // Whole units are truncated, so 47 hours gives "23"-style hours only below 24; at 30 hours
        // the result is "1 day(s) ago". A timestamp in the future gives a negative age and falls
        // into the first branch.
        var age = DateTimeOffset.UtcNow - cachedAtUtc;
        if (age.TotalHours < 1)
        {
            return "less than an hour ago";
        }

        if (age.TotalHours < 24)
        {
            return $"{(int)age.TotalHours} hour(s) ago";
        }

        return $"{(int)age.TotalDays} day(s) ago";
    }

    private static string? NormalizeEmail(string? email)
    {
        // Blank input becomes null rather than an empty string, so the ordinal comparisons
        // elsewhere never treat two blank e-mails as a match.
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Entry is non-null only for SuccessFromCache and CacheExpired; the other kinds carry null.
    /// </summary>
    private sealed record CacheValidation(DesktopVerificationOutcomeKind Kind, SubscriptionVerifyCacheEntry? Entry);
}
