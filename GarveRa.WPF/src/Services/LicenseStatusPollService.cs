/*
 * Keeps the desktop app's subscription state current by checking the billing server in the
 * background and falling back to a locally cached result while offline. Start runs one poll at
 * once and then one each minute. A poll first loads the disk cache once, then gets a Graph token
 * without prompting, fetches a signed envelope, verifies it against the signed-in email and
 * applies it to the shared snapshot. Every poll ends by working out the effective active flag and
 * plan. These come from the fresh result or, failing that, from a grace window since the last
 * fresh active attestation, and both events fire when anything changed. All mutable state is
 * guarded by _sync, and Reset clears it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Licensing.Contracts;
using GarveRa.Services.Services.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarveRa.WPF.Services;

/// <summary>
/// Deferred poller: silent Graph token → signed billing envelope → verified snapshot + persistent cache.
/// </summary>
public sealed class LicenseStatusPollService : IDisposable, ISubscriptionEntitlementSource, IDesktopLicenseStatusPollSeeder, ILicensePollSource
{
    private readonly IDesktopBillingApiClient _billingApiClient;
    private readonly IDesktopMicrosoftAuthBridge _authBridge;
    private readonly IDesktopLicenseStatusCache _licenseStatusCache;
    /// <summary>
    /// Does every signature, subject and freshness check; this class only acts on its pass/fail
    /// result and decoded payload.
    /// </summary>
    private readonly DesktopLicenseStatusVerifier _licenseStatusVerifier;
    private readonly LicensingClientOptions _licensingOptions;
    private readonly ILogger<LicenseStatusPollService> _logger;

    /// <summary>How long an active verification is trusted after the last successful fresh attestation.</summary>
    private TimeSpan GracePeriod => TimeSpan.FromDays(
        Math.Max(1, _licensingOptions.SubscriptionVerificationCacheDays));

    /// <summary>
    /// Start creates both the timer and its cancellation source anew; Stop disposes both and sets
    /// them to null.
    /// </summary>
    private PeriodicTimer? _timer;
    private CancellationTokenSource? _loopCts;

    /// <summary>
    /// Guards the snapshots, the freshness flag, the grace fields and the last-reported values;
    /// events are raised only after it is released.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>Latest successfully verified display dto (may be stale/grace).</summary>
    private DesktopLicenseStatusDto? _displaySnapshot;

    /// <summary>
    /// Always replaced together with _displaySnapshot, so both describe the same verified payload.
    /// </summary>
    private DesktopLicenseStatusPayloadDto? _payloadSnapshot;

    /// <summary>True while the latest verified status counts as fresh.</summary>
    private bool _entitlementsFresh;

    /// <summary>
    /// Set before the cache is read, so an empty, expired or invalid cache is tried once per Reset,
    /// not on every poll.
    /// </summary>
    private bool _diskHydrationAttempted;

    /// <summary>When the last fresh server attestation for an ACTIVE subscription was received.</summary>
    private DateTimeOffset? _lastFreshActiveAttestationUtc;

    /// <summary>
    /// Plan text from the last fresh active attestation; the plan calculation uses it only while
    /// the grace window is open.
    /// </summary>
    private string? _lastActivePlan;

    /// <summary>
    /// Last effective values passed on through the events; null means nothing has been reported
    /// yet, which makes the next evaluation a baseline.
    /// </summary>
    private bool? _lastReportedEffectiveActive;
    private LicensePlan? _lastReportedEffectivePlan;

    public LicenseStatusPollService(
        IDesktopBillingApiClient billingApiClient,
        IDesktopMicrosoftAuthBridge authBridge,
        IDesktopLicenseStatusCache licenseStatusCache,
        DesktopLicenseStatusVerifier licenseStatusVerifier,
        IOptions<LicensingClientOptions> licensingOptions,
        ILogger<LicenseStatusPollService> logger)
    {
        _billingApiClient = billingApiClient;
        _authBridge = authBridge;
        _licenseStatusCache = licenseStatusCache;
        _licenseStatusVerifier = licenseStatusVerifier;
        _licensingOptions = licensingOptions.Value;
        _logger = logger;
    }

    public DesktopLicenseStatusDto? Current
    {
        get
        {
            lock (_sync)
                return _displaySnapshot;
        }
    }

    /// <summary>Verified envelope payload for UI.</summary>
    public DesktopLicenseStatusPayloadDto? CurrentPayload
    {
        get
        {
            lock (_sync)
                return _payloadSnapshot;
        }
    }

    /// <summary>True while the latest verified status counts as fresh.</summary>
    public bool EntitlementsFresh
    {
        get
        {
            lock (_sync)
                return _entitlementsFresh;
        }
    }

    /// <summary>
    /// Worked out on each read rather than stored, so it turns false once the grace window passes
    /// even between polls.
    /// </summary>
    public bool HasActiveSubscription
    {
        get
        {
            lock (_sync)
                return ComputeEffectiveActiveLocked();
        }
    }

    public LicensePlan EffectivePlan
    {
        get
        {
            lock (_sync)
                return ComputeEffectivePlanLocked();
        }
    }

    public event EventHandler? StatusChanged;
    public event EventHandler? Changed;

    /// <summary>
    /// Trims and lowercases the expected email, and passes an empty subject when it is blank. The
    /// envelope is verified without the freshness check but then applied as fresh, so an active
    /// seed is also saved to the disk cache.
    /// </summary>
    public void SeedFromVerifiedEnvelope(SignedDesktopLicenseStatusDto envelope, string? expectedSubjectEmailNormalized)
    {
        var subject = string.IsNullOrWhiteSpace(expectedSubjectEmailNormalized)
            ? string.Empty
            : expectedSubjectEmailNormalized.Trim().ToLowerInvariant();
        if (!_licenseStatusVerifier.TryVerify(envelope, subject, enforceFreshness: false, out var payload, out var error))
        {
            _logger.LogWarning("Subscription status seed rejected: {Error}", error);
            return;
        }

        var dirty = ApplySuccessfulVerification(
            envelopeForSnapshot: envelope,
            payload: payload!,
            persistAsActiveCache: payload!.HasActiveSubscription,
            entitlementsFresh: true);

        ReevaluateAndNotifyEffectiveStateChanged(snapshotOrEntitlementsDirty: dirty);
    }

    public void Start()
    {
        // Stopping first cancels any loop already running, so repeated calls never leave two loops
        // polling.
        Stop();
        _loopCts = new CancellationTokenSource();
        var token = _loopCts.Token;
        _timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // The loop runs unobserved; PollOnceAsync catches its own exceptions, and cancellation
        // ends the loop quietly.
        _ = RunLoopAsync(token);
    }

    public void Stop()
    {
        try
        {
            // Any exception from Cancel is swallowed so the dispose and null-out steps below still
            // run.
            _loopCts?.Cancel();
        }
        catch
        {
            // no-op
        }

        _loopCts?.Dispose();
        _loopCts = null;
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Clear cached display state (e.g. interactive sign-out).</summary>
    public void Reset()
    {
        // Stops polling before clearing, so a loop cannot refill the snapshot just wiped.
        Stop();
        bool hadActive;
        lock (_sync)
        {
            // Captured before clearing so that events fire only when the user actually loses an
            // active entitlement.
            hadActive = ComputeEffectiveActiveLocked();
            _displaySnapshot = null;
            _payloadSnapshot = null;
            _entitlementsFresh = false;
            _lastFreshActiveAttestationUtc = null;
            _lastActivePlan = null;
            // Clearing the reported values makes the next evaluation a fresh baseline.
            _lastReportedEffectiveActive = null;
            _lastReportedEffectivePlan = null;
            // Allows the disk cache to be loaded again on the next poll, for example after another
            // sign-in.
            _diskHydrationAttempted = false;
        }

        if (hadActive)
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Runs one poll on the caller's token, separately from the timer loop.
    /// </summary>
    public async Task RefreshNowAsync(CancellationToken cancellationToken = default)
        => await PollOnceAsync(cancellationToken).ConfigureAwait(false);

    public void Dispose() => Stop();

    private async Task RunLoopAsync(CancellationToken appStoppingToken)
    {
        // Polls at once instead of waiting for the first one-minute tick.
        await PollOnceAsync(appStoppingToken).ConfigureAwait(false);

        PeriodicTimer? timer;
        // Reads the field under the lock; null here means Stop ran before the first poll finished.
        lock (_sync)
            timer = _timer;

        if (timer is null)
            return;

        try
        {
            // Ends on cancellation (caught below) or when Stop disposes the timer, which makes the
            // wait return false.
            while (await timer.WaitForNextTickAsync(appStoppingToken).ConfigureAwait(false))
                await PollOnceAsync(appStoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
    }

    /// <summary>
    /// Returns true when the loaded cache changed the display snapshot or its freshness. Example
    /// with a 7-day window: a snapshot whose attestation is 8 days old is deleted and ignored,
    /// while one 2 days old is verified and applied.
    /// </summary>
    private async Task<bool> EnsureDiskHydrateOnceAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_diskHydrationAttempted)
                return false;
            _diskHydrationAttempted = true;
        }

        var snapshot = _licenseStatusCache.Load();
        if (snapshot is null)
            return false;

        var grace = GracePeriod;
        // Older snapshots that have no attestation time fall back to their save time as the start
        // of the grace window.
        var graceBase = snapshot.LastFreshActiveAttestationUtc ?? snapshot.SavedAtUtc;
        if (DateTimeOffset.UtcNow - graceBase >= grace)
        {
            try { _licenseStatusCache.Clear(); } catch (Exception ex) { _logger.LogWarning(ex, "Could not clear expired desktop license status cache."); }
            return false;
        }

        var email = await _authBridge.GetNormalizedSignedInEmailAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(email))
            return false;

        // Cached envelopes are held to the freshness check, unlike live server responses.
        if (!_licenseStatusVerifier.TryVerify(snapshot.Envelope, email, enforceFreshness: true, out var payload, out var err))
        {
            _logger.LogDebug("Cached subscription envelope invalid: {Error}", err);
            return false;
        }

        lock (_sync)
        {
            // Restores the grace window from disk so an active plan survives restarts while the
            // server is unreachable.
            _lastFreshActiveAttestationUtc = snapshot.LastFreshActiveAttestationUtc ?? snapshot.SavedAtUtc;
            _lastActivePlan = snapshot.LastActivePlan ?? payload!.Plan;
        }

        // Freshness comes from the payload's own time window, so a cache from a few minutes
        // earlier can still count as fresh.
        var fresh = DesktopLicenseStatusVerifier.IsWithinFreshnessWindow(payload!, DateTime.UtcNow);
        return ApplySuccessfulVerification(
            snapshot.Envelope,
            payload!,
            persistAsActiveCache: false,
            entitlementsFresh: fresh);
    }

    private async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("License status poll tick");
        // Gathers dirtiness from both the cache load and the live result for the single evaluation
        // in finally.
        var displayDirty = false;

        try
        {
            displayDirty |= await EnsureDiskHydrateOnceAsync(cancellationToken).ConfigureAwait(false);

            // Non-interactive, so a background poll never shows a sign-in prompt; without a cached
            // token the poll ends here.
            var bearer = await _authBridge.AcquireGraphAccessTokenAsync(allowInteractive: false, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                _logger.LogDebug("License status poll skipped: no silent Graph token");
                return;
            }

            var envelope =
                await _billingApiClient.GetLicenseStatusAsync(bearer.Trim(), cancellationToken).ConfigureAwait(false);
            if (envelope is null)
                return;

            var email = await _authBridge.GetNormalizedSignedInEmailAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(email))
                return;

            // A response just fetched from the server is not put through the freshness check and
            // is applied as fresh.
            if (!_licenseStatusVerifier.TryVerify(
                    envelope,
                    email,
                    enforceFreshness: false,
                    out var payload,
                    out var error))
            {
                _logger.LogWarning("License status poll rejected: {Error}", error);
                return;
            }

            displayDirty |= ApplySuccessfulVerification(
                envelopeForSnapshot: envelope,
                payload: payload!,
                persistAsActiveCache: payload!.HasActiveSubscription,
                entitlementsFresh: true);
            return;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("License status poll skipped: billing API unavailable ({Message}).", ex.Message);
            return;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only while the caller's token is not cancelled, so the cancellation came
            // from the HTTP request, not from shutdown.
            _logger.LogWarning("License status poll skipped: billing API request timed out.");
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License status poll failed.");
            return;
        }
        finally
        {
            // Runs on every exit path, including early returns and failures, so grace expiry and
            // notifications still happen when the server is unreachable.
            ReevaluateAndNotifyEffectiveStateChanged(displayDirty);
        }
    }

    /// <summary>
    /// Returns true when the display fields or the freshness flag changed. Only a fresh active
    /// result moves the attestation time to now and writes the disk cache. A fresh inactive result
    /// ends the grace window at once. A non-fresh result leaves the grace fields untouched.
    /// </summary>
    private bool ApplySuccessfulVerification(
        SignedDesktopLicenseStatusDto envelopeForSnapshot,
        DesktopLicenseStatusPayloadDto payload,
        bool persistAsActiveCache,
        bool entitlementsFresh)
    {
        var dto = DesktopLicenseStatusVerifier.ToStatusDto(payload);
        DesktopLicenseStatusCacheSnapshot? cacheSnapshot = null;

        bool displayDirty;
        lock (_sync)
        {
            var previous = _displaySnapshot;
            var wasFresh = _entitlementsFresh;
            displayDirty = !EqualsSnapshot(previous, dto) || wasFresh != entitlementsFresh;

            _displaySnapshot = dto;
            _payloadSnapshot = payload;
            _entitlementsFresh = entitlementsFresh;

            // Seed and live poll pass the payload's own flag here; the disk load passes false and
            // never moves the attestation time.
            if (persistAsActiveCache && payload.HasActiveSubscription)
            {
                if (entitlementsFresh)
                {
                    var now = DateTimeOffset.UtcNow;
                    _lastFreshActiveAttestationUtc = now;
                    _lastActivePlan = payload.Plan;
                    cacheSnapshot = new DesktopLicenseStatusCacheSnapshot(
                        envelopeForSnapshot,
                        SavedAtUtc: DateTimeOffset.UtcNow,
                        LastFreshActiveAttestationUtc: now,
                        LastActivePlan: payload.Plan);
                }
            }
            else if (entitlementsFresh && !payload.HasActiveSubscription)
            {
                _lastFreshActiveAttestationUtc = null;
                _lastActivePlan = null;
            }
        }

        // Disk write happens outside the lock; a failure is only logged and the in-memory state
        // stays applied.
        if (cacheSnapshot is not null)
        {
            try
            {
                _licenseStatusCache.Save(cacheSnapshot);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not persist desktop license status snapshot.");
            }
        }

        return displayDirty;
    }

    /// <summary>
    /// Caller must hold _sync. Example with a 7-day window: a stale snapshot whose last fresh
    /// active attestation was 3 days ago still counts as active; at 7 days it does not.
    /// </summary>
    private bool ComputeEffectiveActiveLocked()
    {
        if (_entitlementsFresh && _displaySnapshot?.HasActiveSubscription == true)
            return true;

        var grace = GracePeriod;
        return _lastFreshActiveAttestationUtc is { } t && DateTimeOffset.UtcNow - t < grace;
    }

    private LicensePlan ComputeEffectivePlanLocked()
    {
        if (_entitlementsFresh && _displaySnapshot is { HasActiveSubscription: true } d)
        {
            // A plan string that does not parse falls back to Free even though the
            // subscription is active.
            return Enum.TryParse<LicensePlan>(d.Plan, ignoreCase: true, out var parsed)
                ? parsed
                : LicensePlan.Free;
        }

        // During grace, returns the remembered plan; if that text is blank or does not parse,
        // falls through to Free.
        if (ComputeEffectiveActiveLocked() && !string.IsNullOrWhiteSpace(_lastActivePlan)
            && Enum.TryParse<LicensePlan>(_lastActivePlan, ignoreCase: true, out var last))
        {
            return last;
        }

        return LicensePlan.Free;
    }

    private void ReevaluateAndNotifyEffectiveStateChanged(bool snapshotOrEntitlementsDirty)
    {
        var entitlementFingerprintChanged = false;

        lock (_sync)
        {
            // Runs first so the values computed below already reflect an expired grace window.
            ExpireGracePastPeriodLocked();

            var active = ComputeEffectiveActiveLocked();
            var plan = ComputeEffectivePlanLocked();

            if (_lastReportedEffectiveActive is null)
            {
                _lastReportedEffectiveActive = active;
                _lastReportedEffectivePlan = plan;
                // Baseline pass: stores the values and notifies only if the snapshot itself
                // changed.
                entitlementFingerprintChanged = snapshotOrEntitlementsDirty;
            }
            else
            {
                entitlementFingerprintChanged =
                    active != _lastReportedEffectiveActive.Value || plan != _lastReportedEffectivePlan.GetValueOrDefault();
                // A change in effective active or plan forces a notification even when the
                // snapshot fields are identical, such as when grace expires.
                snapshotOrEntitlementsDirty |= entitlementFingerprintChanged;
                if (entitlementFingerprintChanged)
                {
                    _logger.LogDebug("License entitlement changed: active={Active}, plan={Plan}", active, plan);
                }

                // Reported values change only when notifying, so subscribers always compare
                // against what they last received.
                if (snapshotOrEntitlementsDirty)
                {
                    _lastReportedEffectiveActive = active;
                    _lastReportedEffectivePlan = plan;
                }
            }
        }

        if (!snapshotOrEntitlementsDirty)
            return;

        // Both events fire together and outside the lock, so handlers can read the public
        // properties without deadlocking.
        StatusChanged?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>When the active subscription has been unverified past the configured cache window, drop the grace state + cache.</summary>
    private void ExpireGracePastPeriodLocked()
    {
        if (_lastFreshActiveAttestationUtc is not { } t)
            return;
        if (DateTimeOffset.UtcNow - t < GracePeriod)
            return;

        _lastFreshActiveAttestationUtc = null;
        _lastActivePlan = null;
        try
        {
            // Called while _sync is held, so this cache deletion runs under the lock.
            _licenseStatusCache.Clear();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not clear desktop license status cache after grace period.");
        }
    }

    private static bool EqualsSnapshot(DesktopLicenseStatusDto? previous, DesktopLicenseStatusDto next)
    {
        // No previous snapshot always counts as a change.
        if (previous is null)
            return false;

        // Ordinal comparison, so a case-only change in any of these strings marks the display
        // dirty; fields not listed here never do.
        return string.Equals(previous.Plan, next.Plan, StringComparison.Ordinal)
               && string.Equals(previous.SubscriptionStatus, next.SubscriptionStatus, StringComparison.Ordinal)
               && string.Equals(previous.StripeSubscriptionId, next.StripeSubscriptionId, StringComparison.Ordinal)
               && string.Equals(previous.StripeSubscriptionStatus, next.StripeSubscriptionStatus, StringComparison.Ordinal)
               && string.Equals(previous.StripeBillingPeriod, next.StripeBillingPeriod, StringComparison.Ordinal)
               && previous.HasActiveSubscription == next.HasActiveSubscription;
    }
}
