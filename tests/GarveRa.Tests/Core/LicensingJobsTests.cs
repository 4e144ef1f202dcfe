/*
 * Drives the registered licensing services over one InMemoryLicensingPorts store, covering
 * issuing, revocation, auditing, seat tracking, plan changes, admin queries, desktop verification,
 * signing and idempotency. After each service call, tests read the store's public lists and save
 * count, so the assertions cover both the answer and what was committed. IssueAsync is the shared
 * setup: it creates licenses through the issuer and returns the first id. Tests move the store's
 * clock to order records in time or to tell their timestamps apart.
 */
using System.Text.Json;
using GarveRa.Core.Abstractions;
using GarveRa.Core.Contracts.Admin;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Core.Services;
using GarveRa.Domain.Entities;
using GarveRa.Domain.Enums;
using GarveRa.Licensing.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Tests.Core;

/// <summary>The jobs of the licensing core, through the services as AddLicensingApplication registers them.</summary>
public class LicensingJobsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty store and a
    /// fresh service scope.
    /// </summary>
    private readonly InMemoryLicensingPorts _store = new();
    private readonly IServiceProvider _sp;

    public LicensingJobsTests() => _sp = _store.Services();

    /// <summary>
    /// Resolves from the store's scope and throws if the service is not registered.
    /// </summary>
    private T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    private async Task<Guid> IssueAsync(LicensePlan plan = LicensePlan.Paid, int quantity = 1, int? maxActivations = null,
        string email = "User@Example.com", string? subscriptionId = "sub_1", string? invoiceId = null)
    {
        // The customer name has surrounding spaces, so the stored name shows whether it was
        // trimmed.
        var (response, error) = await Get<LicenseIssuerService>().CreateAsync(
            new CreateLicenseRequest(" Contoso ", email, plan, null, null, quantity, "cus_1", invoiceId, null,
                subscriptionId, null, "monthly", null, maxActivations), "1.2.3.4", "ua", default);
        // Any error message fails the test. With a quantity above one, only the first license id
        // is returned, and the others are reachable through the store.
        Assert.Null(error);
        return response!.Licenses[0].LicenseId;
    }

    [Fact]
    public async Task Issue_creates_each_licence_with_catalog_features_and_audit_in_one_save()
    {
        // Three licenses must come from a single SaveChangesAsync, with one LicenseCreated audit
        // per license.
        await IssueAsync(quantity: 3, maxActivations: 2);

        Assert.Equal(1, _store.Saves);
        Assert.Equal(3, _store.Licenses.Count);
        Assert.All(_store.Licenses, l =>
        {
            Assert.Equal("Contoso", l.CustomerName);
            // The Paid plan's catalog features, serialised as a JSON array of names.
            // LicensingRulesTests checks the same list from the catalog side.
            Assert.Equal("[\"UserTemplates\",\"CrossListDuplicateComparison\"]", l.FeaturesJson);
            Assert.Equal(2, l.MaxActivations);
            Assert.Equal("active", l.StripeSubscriptionStatus);
            Assert.Equal(_store.UtcNow, l.IssuedAtUtc);
        });
        // Audit license ids line up one to one with license ids, in the order both lists were
        // committed.
        Assert.Equal(_store.Licenses.Select(l => (Guid?)l.Id), _store.Audits.Select(a => a.LicenseId));
        Assert.All(_store.Audits, a => Assert.Equal(AuditEventType.LicenseCreated, a.EventType));
    }

    /// <summary>
    /// Each row puts one value just past an edge. The error must start with the field's name, and
    /// nothing may be saved.
    /// </summary>
    [Theory]
    [InlineData(0, null, "Quantity")]
    [InlineData(251, null, "Quantity")]
    [InlineData(1, 0, "MaxActivations")]
    [InlineData(1, 251, "MaxActivations")]
    public async Task Issue_refuses_out_of_bounds_quantity_or_activations_and_writes_nothing(int quantity, int? max, string field)
    {
        var (response, error) = await Get<LicenseIssuerService>().CreateAsync(
            new CreateLicenseRequest("C", "c@x.com", LicensePlan.Free, null, null, quantity, MaxActivations: max), null, null, default);

        Assert.Null(response);
        Assert.StartsWith(field, error);
        Assert.Equal(0, _store.Saves);
    }

    [Fact]
    public async Task Revoke_cancels_the_licence_and_audits_the_raw_reason()
    {
        var id = await IssueAsync();

        // The reason is given with spaces: the license must store it trimmed, while the audit
        // keeps the raw text.
        var result = await Get<RevocationService>().RevokeAsync(id, " refund ", null, null, default);

        var license = _store.Licenses.Single();
        Assert.Equal((true, (string?)null), result);
        Assert.Equal(SubscriptionStatus.Canceled, license.Status);
        Assert.Equal("canceled", license.StripeSubscriptionStatus);
        Assert.Equal("refund", license.RevocationReason);
        Assert.Equal(_store.UtcNow, license.RevokedAtUtc);
        Assert.Equal(" refund ", _store.Audits.Single(a => a.EventType == AuditEventType.LicenseRevoked).Reason);
        // An unknown id gives false with a message rather than an exception.
        Assert.Equal((false, "License not found."), await Get<RevocationService>().RevokeAsync(Guid.NewGuid(), "x", null, null, default));
    }

    [Fact]
    public async Task Audit_stages_events_with_an_id_and_never_fails_the_caller()
    {
        // One event carries its own id and one has none. They are committed with a direct save
        // because RecordAsync only stages.
        var audit = Get<AuditService>();
        var given = new AuditEvent { Id = Guid.NewGuid() };
        var blank = new AuditEvent();
        await audit.RecordAsync(given, default);
        await audit.RecordAsync(blank, default);
        await _store.SaveChangesAsync(default);

        // Committed order matches recording order, and the blank event has been given a fresh id.
        Assert.Equal([given, blank], _store.Audits);
        Assert.NotEqual(Guid.Empty, blank.Id);
        _store.FailAudit = true;
        // With the audit store throwing, RecordAsync must complete normally. The test passes only
        // if no exception escapes.
        await audit.RecordAsync(new AuditEvent(), default);
    }

    [Fact]
    public async Task Seats_reuse_the_same_machine_flag_overage_and_release_all()
    {
        var seats = Get<LicenseSeatAssignmentService>();
        var license = Guid.NewGuid();
        // The first sighting of fingerprint [1, 2] creates a seat.
        var first = await seats.RecordSeatSeenAsync(license, 1, [1, 2], "PC1", "Win", "1.0", default);
        // Moving the clock an hour makes the second sighting's LastSeenAtUtc differ from the
        // first.
        _store.UtcNow = _store.UtcNow.AddHours(1);
        // Same fingerprint with an empty machine name and OS: the existing seat is reused, the
        // blank fields keep their earlier values, and the version becomes 1.1.
        var again = await seats.RecordSeatSeenAsync(license, 1, [1, 2], "", "", "1.1", default);
        // A different fingerprint creates a second seat, and the assertions below expect it to be
        // flagged as overage.
        var second = await seats.RecordSeatSeenAsync(license, 1, [3], "PC2", "Win", "1.0", default);

        Assert.Same(first, again);
        Assert.Equal(("PC1", "1.1", _store.UtcNow), (again.MachineName, again.AppVersion, again.LastSeenAtUtc));
        Assert.False(first.IsOverage);
        Assert.True(second.IsOverage);
        Assert.Equal(2, _store.Seats.Count);

        // Remembers the save count, so the two release calls can be shown to add a single save
        // together.
        var saves = _store.Saves;
        Assert.Equal(2, await seats.ReleaseAllForLicenseAsync(license, default));
        Assert.All(_store.Seats, s => Assert.Equal(_store.UtcNow, s.ReleasedAtUtc));
        // A second release finds no active seats and returns 0.
        Assert.Equal(0, await seats.ReleaseAllForLicenseAsync(license, default));
        Assert.Equal(saves + 1, _store.Saves);
    }

    [Fact]
    public async Task Change_plan_rewrites_features_and_audits_only_a_real_change()
    {
        var id = await IssueAsync();
        var service = Get<LicensePlanChangeService>();

        // Paid to Free reports found and changed. Features become empty, and the audit holds the
        // trimmed reason and a JSON payload naming the old and new plans.
        Assert.Equal((true, true, (string?)null), await service.ChangePlanAsync(id, LicensePlan.Free, " downgrade ", null, null, default));
        Assert.Equal("[]", _store.Licenses.Single().FeaturesJson);
        var audit = _store.Audits.Single(a => a.EventType == AuditEventType.LicensePlanChanged);
        Assert.Equal(("downgrade", "{\"OldPlan\":\"Paid\",\"NewPlan\":\"Free\"}"), (audit.Reason, audit.PayloadJson));

        // Asking for the current plan again is found, but Changed is false.
        Assert.Equal((true, false, (string?)null), await service.ChangePlanAsync(id, LicensePlan.Free, null, null, null, default));
        // Editing the stored license directly works because the tracked read returns this same
        // object.
        _store.Licenses.Single().Status = SubscriptionStatus.Canceled;
        // A canceled license is not moved to another plan.
        Assert.False((await service.ChangePlanAsync(id, LicensePlan.Paid, null, null, null, default)).Changed);
        // An unknown id reports (false, false) with no message.
        Assert.Equal((false, false, (string?)null), await service.ChangePlanAsync(Guid.NewGuid(), LicensePlan.Paid, null, null, null, default));
    }

    [Fact]
    public async Task Admin_queries_return_detail_invoice_licences_and_released_seats()
    {
        // Two licenses share one invoice. A seat with fingerprint bytes 0xAB 0x01 is recorded and
        // then released, so the admin seat list must include released seats.
        var id = await IssueAsync(quantity: 2, invoiceId: "in_1");
        await Get<LicenseSeatAssignmentService>().RecordSeatSeenAsync(id, 1, [0xAB, 0x01], "PC", "Win", "1.0", default);
        await Get<LicenseSeatAssignmentService>().ReleaseAllForLicenseAsync(id, default);
        var admin = Get<AdminLicenseQueryService>();

        var detail = await admin.GetLicenseAsync(id, default);
        // The plan comes back as its name, and the Paid catalog has two features.
        Assert.Equal(("Paid", 2), (detail!.Plan, detail.Features.Count));
        Assert.Null(await admin.GetLicenseAsync(Guid.NewGuid(), default));
        // The invoice id is passed with spaces, so the query must trim it before matching and
        // return both licenses.
        Assert.Equal(2, (await admin.ListLicensesByStripeInvoiceIdAsync(" in_1 ", default)).Count);
        var seat = Assert.Single(await admin.ListSeatAssignmentsAsync(id, default));
        // Fingerprint bytes are shown as upper-case hex without separators: 0xAB, 0x01 becomes
        // AB01.
        Assert.Equal(("AB01", _store.UtcNow), (seat.MachineFingerprintHashHex, seat.ReleasedAtUtc));
    }

    [Fact]
    public async Task Desktop_verification_offers_activation_for_an_active_paid_subscription_and_signs_it()
    {
        // A free license without a subscription is issued first, then a paid one a day later, so
        // the paid license is the newer one.
        await IssueAsync(LicensePlan.Free, subscriptionId: null);
        _store.UtcNow = _store.UtcNow.AddDays(1);
        await IssueAsync(LicensePlan.Paid);

        // The email is given with spaces: the answer echoes it trimmed, while the signed payload
        // carries it trimmed and lower-cased.
        var answer = await Get<AccountLicenseQueryService>().BuildDesktopVerificationAsync(" User@Example.com ", default);

        Assert.Equal("User@Example.com", answer.ResolvedMicrosoftEmail);
        Assert.Equal(2, answer.Licenses.Count);
        Assert.True(answer.CanActivateMachine);
        // The seat identity comes from the paid license's subscription id, customer id, status
        // text and email.
        Assert.Equal(new StripeSeatIdentity("sub_1", "cus_1", "active", "User@Example.com"), answer.StripeSeatForActivation);
        var payload = Payload(answer.SignedStatus!);
        Assert.Equal("user@example.com", payload.SubjectEmailNormalized);
        Assert.Equal(("Paid", "Active", true), (payload.Plan, payload.SubscriptionStatus, payload.HasActiveSubscription));

        // An email with no licenses still gets a signed status, which reports Free without an
        // active subscription, and activation is not offered.
        var none = await Get<AccountLicenseQueryService>().BuildDesktopVerificationAsync("nobody@x.com", default);
        Assert.False(none.CanActivateMachine);
        Assert.Equal(("Free", false), (Payload(none.SignedStatus!).Plan, Payload(none.SignedStatus!).HasActiveSubscription));
    }

    [Fact]
    public void Sign_binds_the_normalised_email_and_returns_the_signer_artifact()
    {
        var status = new DesktopLicenseStatusDto("Paid", "Active", "sub_1", null, null, true);

        var signed = Get<DesktopLicenseStatusSigningService>().Sign(status, " A@B.COM ");

        // Signing the captured payload again must reproduce the returned artifact, so the service
        // hands back the signer's output unchanged.
        Assert.Equal(_store.SignCanonicalPayload(_store.LastSignedPayload!), new SignedLicenseArtifact(signed.Payload, signed.Signature, signed.KeyId));
        Assert.Contains("\"subjectEmailNormalized\":\"a@b.com\"", _store.LastSignedPayload);
        // The signed payload leaves out the subscription status text and carries a 300-second time
        // to live.
        Assert.DoesNotContain("stripeSubscriptionStatus", _store.LastSignedPayload);
        Assert.Equal(300, Payload(signed).TtlSeconds);
    }

    /// <summary>
    /// Decodes base64url by mapping - and _ back to + and / and padding with = to a multiple of
    /// four (a 10-character payload becomes 12), then reads the JSON.
    /// </summary>
    private static DesktopLicenseStatusPayloadDto Payload(SignedDesktopLicenseStatusDto signed) =>
        JsonSerializer.Deserialize<DesktopLicenseStatusPayloadDto>(
            Convert.FromBase64String(signed.Payload.Replace('-', '+').Replace('_', '/').PadRight((signed.Payload.Length + 3) / 4 * 4, '=')))!;

    [Fact]
    public async Task Idempotency_reserves_then_reports_in_progress_conflict_replay_and_retry()
    {
        var service = Get<IdempotencyService>();

        // The key is trimmed, so " k1 " and "k1" name the same reservation.
        var reserved = Assert.IsType<IdempotencyReserved>(await service.TryReserveAsync(" k1 ", "POST /licenses", "h1", default));
        // Same key, endpoint and hash while the row is still pending: the request is reported as
        // in progress.
        Assert.IsType<IdempotencyInProgress>(await service.TryReserveAsync("k1", "POST /licenses", "h1", default));
        // Same key and endpoint with a different request hash: a conflict.
        Assert.IsType<IdempotencyConflict>(await service.TryReserveAsync("k1", "POST /licenses", "h2", default));
        // Keys are per endpoint, so the same key reserves freely on another endpoint.
        Assert.IsType<IdempotencyReserved>(await service.TryReserveAsync("k1", "POST /other", "h2", default));

        await service.MarkCompletedAsync(reserved.PendingId, 201, "{\"ok\":true}", default);
        // After completion, the same request replays the stored status code and body.
        Assert.Equal(new IdempotencyReplay(201, "{\"ok\":true}"), await service.TryReserveAsync("k1", "POST /licenses", "h1", default));

        // Deleting the pending row frees the key for a fresh reservation.
        await service.DeletePendingAsync(reserved.PendingId, default);
        Assert.IsType<IdempotencyReserved>(await service.TryReserveAsync("k1", "POST /licenses", "h1", default));
    }
}
