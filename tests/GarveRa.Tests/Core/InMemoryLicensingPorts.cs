/*
 * Implements the licensing core's repository, unit-of-work, clock and signer ports in one
 * in-memory object, so tests can run the registered services and then inspect plain lists.
 * License, seat and audit adds go into a private staging list and reach the public lists only when
 * SaveChangesAsync runs, which also counts each save. Idempotency keys skip staging and land at
 * once. Services builds a container in which every port resolves to this same instance, so the
 * services and the test share one state. Queries read only the committed lists, so anything staged
 * but not yet saved is invisible to them.
 */
using System.Security.Cryptography;
using System.Text;
using GarveRa.Core;
using GarveRa.Core.Abstractions;
using GarveRa.Core.Utilities;
using GarveRa.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Tests.Core;

/// <summary>
/// The host's part of the licensing core, in memory: one store holds every port. Adds are staged
/// and only become visible on SaveChangesAsync, as with a unit of work. Members no service calls throw.
/// </summary>
public sealed class InMemoryLicensingPorts :
    ILicenseRepository, ILicenseSeatAssignmentRepository, IAuditRepository,
    IIdempotencyKeyRepository, IUnitOfWork, IClock, ILicenseSigner
{
    /// <summary>
    /// Holds added licenses, seats and audit events in the order they were added, until
    /// SaveChangesAsync moves them to their lists.
    /// </summary>
    private readonly List<object> _staged = [];
    public List<License> Licenses { get; } = [];
    public List<LicenseSeatAssignment> Seats { get; } = [];
    public List<AuditEvent> Audits { get; } = [];
    public List<IdempotencyKey> Keys { get; } = [];
    /// <summary>
    /// Goes up once per SaveChangesAsync call, even when nothing is staged, so tests can assert
    /// exactly how many saves a job made.
    /// </summary>
    public int Saves { get; private set; }
    /// <summary>
    /// While true, adding an audit event throws instead of staging it, which simulates a failing
    /// audit store.
    /// </summary>
    public bool FailAudit { get; set; }
    /// <summary>
    /// Value handed out as IClock.UtcNow. Tests move it by assigning, so every timestamp a service
    /// writes can be compared exactly.
    /// </summary>
    public DateTime UtcNow { get; set; } = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The last canonical JSON given to the signer, so a test can sign it again or search its
    /// fields.
    /// </summary>
    public string? LastSignedPayload { get; private set; }

    /// <summary>A scope of the services as AddLicensingApplication registers them, over this store.</summary>
    public IServiceProvider Services()
    {
        // The ports are registered after AddLicensingApplication. If that call registers any of
        // these interfaces too, these later registrations are the ones resolved.
        var services = new ServiceCollection().AddLogging().AddLicensingApplication();
        services.AddSingleton<ILicenseRepository>(this).AddSingleton<ILicenseSeatAssignmentRepository>(this)
            .AddSingleton<IAuditRepository>(this).AddSingleton<IIdempotencyKeyRepository>(this)
            .AddSingleton<IUnitOfWork>(this).AddSingleton<IClock>(this).AddSingleton<ILicenseSigner>(this);
        // Returns the provider of a created scope, so services registered as scoped can be
        // resolved from it.
        return services.BuildServiceProvider().CreateScope().ServiceProvider;
    }

    /// <summary>
    /// Commits the staged items into their lists in add order and returns how many were staged,
    /// like a unit of work's count of written rows.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken)
    {
        Saves++;
        var n = _staged.Count;
        foreach (var item in _staged)
        {
            if (item is License l) Licenses.Add(l);
            else if (item is LicenseSeatAssignment s) Seats.Add(s);
            else if (item is AuditEvent a) Audits.Add(a);
        }
        // Clearing after the loop means a later save with nothing new commits nothing and returns
        // 0.
        _staged.Clear();
        return Task.FromResult(n);
    }

    public Task AddAsync(License license, CancellationToken cancellationToken) => Stage(license);
    /// <summary>
    /// While FailAudit is set, the throw happens in the call itself rather than in a returned task,
    /// and nothing is staged.
    /// </summary>
    public Task AddAsync(AuditEvent auditEvent, CancellationToken cancellationToken) =>
        FailAudit ? throw new InvalidOperationException("audit store down") : Stage(auditEvent);
    public Task AddAsync(LicenseSeatAssignment assignment, CancellationToken cancellationToken)
    {
        // Gives an assignment without an id a new one, so callers see a non-empty Id right after
        // the add, before any save.
        if (assignment.Id == Guid.Empty) assignment.Id = Guid.NewGuid();
        return Stage(assignment);
    }

    private Task Stage(object item) { _staged.Add(item); return Task.CompletedTask; }

    /// <summary>
    /// Reads committed licenses only, so a license added but not yet saved is not found.
    /// </summary>
    public Task<License?> GetByIdAsync(Guid id, CancellationToken cancellationToken) =>
        Task.FromResult(Licenses.FirstOrDefault(l => l.Id == id));
    /// <summary>
    /// Tracked and untracked reads return the same object, so a service's changes to the returned
    /// license show in Licenses whether or not it saves.
    /// </summary>
    public Task<License?> GetByIdTrackedAsync(Guid id, CancellationToken cancellationToken) => GetByIdAsync(id, cancellationToken);
    public Task<IReadOnlyList<License>> ListByStripeInvoiceIdAsync(string stripeInvoiceId, CancellationToken cancellationToken) =>
        List(l => l.StripeInvoiceId == stripeInvoiceId);
    public Task<IReadOnlyList<License>> ListByNormalizedCustomerEmailAsync(string normalizedEmail, CancellationToken cancellationToken) =>
        List(l => l.CustomerEmail?.Trim().ToLowerInvariant() == normalizedEmail);
    /// <summary>
    /// Newest first by IssuedAtUtc, returned as a new list.
    /// </summary>
    private Task<IReadOnlyList<License>> List(Func<License, bool> match) =>
        Task.FromResult<IReadOnlyList<License>>(Licenses.Where(match).OrderByDescending(l => l.IssuedAtUtc).ToList());

    public Task<IReadOnlyList<License>> ListByAspNetUserIdAsync(Guid aspNetUserId, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<IReadOnlyList<License>> ListTrackedByStripeSubscriptionIdAsync(string stripeSubscriptionId, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<IReadOnlyList<License>> ListTrackedActivePaidWithStripeSubscriptionAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<IReadOnlyList<License>> FindLinkCandidatesByCustomerEmailAsync(string normalizedEmail, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>
    /// SequenceEqual compares the fingerprint bytes one by one; == on two arrays would compare
    /// references only.
    /// </summary>
    public Task<LicenseSeatAssignment?> FindActiveAsync(Guid licenseId, byte[] machineFingerprintHash, CancellationToken cancellationToken) =>
        Task.FromResult(Active(licenseId).FirstOrDefault(s => s.MachineFingerprintHash.SequenceEqual(machineFingerprintHash)));
    public Task<int> CountActiveForLicenseAsync(Guid licenseId, CancellationToken cancellationToken) =>
        Task.FromResult(Active(licenseId).Count());
    public Task<IReadOnlyList<LicenseSeatAssignment>> ListForLicenseIncludingReleasedAsync(Guid licenseId, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<LicenseSeatAssignment>>(Seats.Where(s => s.LicenseId == licenseId).ToList());
    public Task<int> ReleaseAllForLicenseAsync(Guid licenseId, DateTime releaseTimeUtc, CancellationToken cancellationToken)
    {
        // Materialised first: Active filters on ReleasedAtUtc, so evaluating it again after the
        // update would yield nothing and the count would be 0.
        var active = Active(licenseId).ToList();
        // Seats are changed in place without staging, so the release shows at once whether or not
        // a save follows.
        active.ForEach(s => s.ReleasedAtUtc = releaseTimeUtc);
        return Task.FromResult(active.Count);
    }
    private IEnumerable<LicenseSeatAssignment> Active(Guid licenseId) =>
        Seats.Where(s => s.LicenseId == licenseId && s.ReleasedAtUtc is null);

    public Task<IdempotencyKey?> GetByKeyAndEndpointAsync(string key, string endpointKey, CancellationToken cancellationToken) =>
        Task.FromResult(Keys.FirstOrDefault(k => k.Key == key && k.EndpointKey == endpointKey));
    public async Task<bool> TryAddPendingAsync(IdempotencyKey entity, CancellationToken cancellationToken)
    {
        // A second row with the same key and endpoint is refused with false. The same key under
        // another endpoint is accepted.
        if (await GetByKeyAndEndpointAsync(entity.Key, entity.EndpointKey, cancellationToken) is not null) return false;
        // Added directly, not staged, so the next lookup sees the reservation without a save.
        Keys.Add(entity);
        return true;
    }
    public Task MarkCompletedAsync(Guid id, int responseStatusCode, string responseBody, CancellationToken cancellationToken)
    {
        // Single throws when no row, or more than one row, has this id.
        var row = Keys.Single(k => k.Id == id);
        (row.ResponseStatusCode, row.ResponseBody) = (responseStatusCode, responseBody);
        return Task.CompletedTask;
    }
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        // Removing an id that is not present does nothing.
        Keys.RemoveAll(k => k.Id == id);
        return Task.CompletedTask;
    }

    /// <summary>Signs with HMAC-SHA256 under a test key (the host's signer is Ed25519).</summary>
    public SignedLicenseArtifact SignCanonicalPayload(string canonicalJsonPayloadUtf8)
    {
        // Captured before signing, so a test can later sign the exact same text and compare the
        // results.
        LastSignedPayload = canonicalJsonPayloadUtf8;
        var bytes = Encoding.UTF8.GetBytes(canonicalJsonPayloadUtf8);
        // The artifact holds the payload bytes and their HMAC, both base64url-encoded, plus a
        // fixed key id. The same input always gives the same artifact.
        return new SignedLicenseArtifact(Base64Url.Encode(bytes), Base64Url.Encode(HMACSHA256.HashData("test-key"u8, bytes)), "test");
    }
}
