/*
 * Serves two HTTP endpoints for a garage job card: one turns the job's billable lines into a draft
 * SI or PFI, the other returns the job's money roll-up. Both first run the garage gate and resolve
 * company and user from the request scope. Both then call GarageEstimatesApi.LoadJobAsync to get
 * any refusal before touching money. Conversion runs in a read-committed transaction, checks the
 * job's state verdict, builds the draft through GarageJobConvert and turns a PostgreSQL deadlock
 * into a conflict response. The billing view reads every figure inside one repeatable-read
 * transaction, masks amounts for users without the price permission, and works out a blocked
 * reason so clients know in advance whether conversion would be refused.
 */
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Money aimed AT a job: the customer-side conversion from the job's billable lines,
/// and the money roll-up on the job sheet.
/// </summary>
public static class GarageBillingApi
{
    /// <summary>
    /// Shared by ConvertAsync's 403 response and BillingAsync's blocked reason, so both give the
    /// same wording for the same rule.
    /// </summary>
    internal const string PricesRequiredMessage = "You need permission to see prices (garage.prices.view) to create an invoice from a job: the invoice carries every price of the job.";

    /// <summary>Maps the conversion and the job sheet's billing endpoints.</summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        // Both routes constrain id to a GUID, so a path with any other id does not reach these
        // handlers.
        api.MapPost("/garage/jobs/{id:guid}/convert", ConvertAsync);
        api.MapGet("/garage/jobs/{id:guid}/billing", BillingAsync);
    }

    // -------- job → customer document ------------------------------------------

    /// <summary>Turns the job's billable lines into a draft invoice (SI) or proforma (PFI).</summary>
    public static async Task<IResult> ConvertAsync(
        Guid id, JobConvertRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The garage gate comes first; a non-null result is itself the refusal and is returned
        // unchanged.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) { return gate; }

        // Trims and upper-cases the target, so " si " becomes "SI". A null request or null To
        // yields null, which fails the pattern below and returns the validation error.
        var to = req?.To?.Trim().ToUpperInvariant();
        if (to is not ("SI" or "PFI"))
        {
            return GarageErrors.Validation("GARAGE_CONVERT_TARGET", "to must be SI or PFI.");
        }
        // Target validation runs before the feature check, so a malformed target gets a validation
        // error even where the feature would refuse.
        var featureGate = ApiErrors.FeatureGate(ent, Feature.Garage);
        if (featureGate is not null) { return featureGate; }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Requires view on JC documents plus create on the chosen target; for "PFI" that is JC
        // view and PFI create. The first missing one is named in the 403. The check runs only when
        // a user was resolved.
        foreach (var perm in new[] { PermissionCatalog.DocPermission("JC", "view"), PermissionCatalog.DocPermission(to, "create") })
        {
            if (user is not null && !user.Has(perm))
            {
                return ApiErrors.Forbidden($"Missing permission {perm}.");
            }
        }
        // The invoice carries every price of the job.
        if (!GarageAccess.CanSeePrices(user)) { return ApiErrors.Forbidden(PricesRequiredMessage); }

        // The job itself is discarded here; the call serves only to get a denial, such as no
        // access or no such job, before the transaction opens.
        await using var conn = await db.OpenConnectionAsync(ct);
        var (_, denied) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct);
        if (denied is not null) { return denied; }

        try
        {
            // The state facts, the verdict and the draft build share this transaction. It is
            // committed only after BuildDraftAsync succeeds, so every early return disposes it
            // uncommitted and rolls back.
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            // When no facts come back the state check is skipped and BuildDraftAsync alone
            // decides.
            var facts = await JobActionGuard.LoadFactsAsync(conn, tx, companyId, id, ct, false);
            if (facts is not null)
            {
                // SI is checked as an INVOICE action and PFI as a PROFORMA action; a null verdict
                // counts as allowed.
                var verdict = JobActionGuard.StateVerdict(facts, to == "SI" ? "INVOICE" : "PROFORMA");
                if (verdict is not null && !verdict.Allowed) { return GarageJobRules.Refusal(verdict); }
            }

            // The flag argument is true only for invoices. req! holds because a non-null target
            // could only come from a non-null request.
            var (outcome, error) = await GarageJobConvert.BuildDraftAsync(conn, tx, companyId, userId, id, to,
                null, to == "SI", req!.DraftDocId, ct);
            if (error is not null) { return error; }
            await tx.CommitAsync(ct);

            // A user without the price permission was refused above, so canSee is true here and
            // the trailing prices-hidden flag is false.
            var canSee = GarageAccess.CanSeePrices(user);
            // The Location header points at the new draft's document resource.
            return Results.Created($"/api/v1/docs/{outcome.DocId}", new JobConvertResult(
                outcome.DocId, to, outcome.Refreshed, outcome.LineCount, outcome.Skipped,
                outcome.AdvancesApplied.Select(a => ToDto(a, canSee)).ToList(),
                outcome.AdvancesNotApplied.Select(a => ToDto(a, canSee)).ToList(),
                !canSee));
        }
        catch (PostgresException ex) when (ex.SqlState == "40P01")
        {
            // SQLSTATE 40P01 is PostgreSQL's deadlock error; the transaction is rolled back on
            // disposal and the caller is asked to retry.
            return ApiErrors.Conflict("CONCURRENT_UPDATE", "This job is being updated by someone else. Try again in a moment.");
        }
    }

    /// <summary>
    /// Only the gross and the applied amount pass through Mask; id, number, date and reason are
    /// always shown.
    /// </summary>
    private static JobAdvancePickDto ToDto(JobAdvancePick a, bool canSee) => new(
        a.DocId, a.DocNo, a.Date, GarageJobConvert.Mask(a.Gross, canSee), GarageJobConvert.Mask(a.Amount, canSee), a.Reason);

    /// <summary>One job's money picture: its card, its lines with consumption, the
    /// documents filed against it, outstanding, and whether it can be billed.</summary>
    public static async Task<IResult> BillingAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Unlike ConvertAsync, this read is guarded only by the garage gate and LoadJobAsync's
        // denial, with no feature gate or document permission checks.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) { return gate; }

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Prices and amounts below are masked without the price permission.
        var canSee = GarageAccess.CanSeePrices(user);
        await using var conn = await db.OpenConnectionAsync(ct);
        // As in ConvertAsync, the loaded job is discarded and only the denial is used; the job is
        // read again inside the snapshot below.
        var (_, denied) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct);
        if (denied is not null) { return denied; }

        // One snapshot for the figures and the documents below.
        var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        // The transaction is disposed in the finally block, so every return before the commit ends
        // it uncommitted.
        try
        {
            // A job that LoadJobAsync returns as null inside the snapshot still yields a 404.
            var job = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, id, false, ct);
            if (job is null) { return ApiErrors.NotFound($"Job card {id} not found."); }

            // The service centre the job runs under, shown on the job sheet; null when
            // no centre is in play.
            var centre = await ServiceOrders.JobCenterCodeAsync(conn, tx, companyId, id, ct);

            // The job's lines, with what converting them means.
            var states = await JobLineStates.LoadAsync(conn, tx, companyId, id, ct);
            // Quantity, consumed quantity, revision, origin and state stay visible; only rate,
            // discount percent, VAT and line total are masked.
            var lines = states.Select(s => new JobBillingLineDto(
                s.LineId, s.DocId, s.DocType, s.DocNo, s.LineNo, s.ItemCode, s.Description,
                s.Qty, GarageJobConvert.Mask(s.Rate, canSee), GarageJobConvert.Mask(s.DiscPct, canSee),
                GarageJobConvert.Mask(s.VatAmt, canSee), GarageJobConvert.Mask(s.LineTotal, canSee),
                s.ConsumedQty, s.RevisionNo, s.Origin, s.State, s.Billable)).ToList();
            // A zero-bill comeback has nothing to invoice.
            var jcExtra = JobComeback.Parse(job.Extra);
            // Counts billable lines with open quantity above zero, so billable lines open 2, 0 and
            // 1 give 2. A zero-bill comeback forces 0, which later produces GARAGE_NOTHING_TO_BILL
            // unless an earlier refusal wins.
            var unbilled = jcExtra is not null && jcExtra.ZeroBill
                ? 0
                : states.Count(s => s.Billable && s.OpenQty > 0m);

            // Aliases match DocRow's property names so Dapper can map the rows. The query below
            // orders by date, then doc_type descending, which puts an SI ahead of a PFI on the
            // same date, then by number.
            const string docCols = """
                d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, d.status AS Status, d.doc_date AS Date,
                d.grand_total AS GrandTotal, p.name AS PartyName
                """;
            // Party and date come from the document, not the card's default.
            var docs = (await conn.QueryAsync<DocRow>(new CommandDefinition($"""
                SELECT {docCols}
                FROM doc d LEFT JOIN party p ON p.id = d.party_id
                WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type IN ('SI', 'PFI') AND NOT d.is_deleted
                ORDER BY d.doc_date, d.doc_type DESC, d.doc_no
                """,
                new { CompanyId = companyId, JobId = id }, transaction: tx, cancellationToken: ct))).AsList();

            // What is still owed on each live invoice.
            var outstanding = await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId,
                docs.Where(d => d.DocType == "SI"
                             && (d.Status is "SUBMITTED" or "AMENDED")).Select(d => d.Id).ToArray(), ct);
            // Outstanding is filled only for submitted or amended SIs that appear in the
            // outstanding map; drafts, proformas and others get null.
            var documents = docs.Select(d => new JobBillingDocDto(d.Id, d.DocNo, d.DocType, d.Status,
                GarageJobConvert.Iso(d.Date), GarageJobConvert.Mask(d.GrandTotal, canSee),
                d.DocType == "SI" && (d.Status is "SUBMITTED" or "AMENDED") && outstanding.TryGetValue(d.Id, out var o)
                    ? GarageJobConvert.Mask(o, canSee) : null,
                d.PartyName)).ToList();

            // Advances the customer has against this job card, and whether the invoice
            // would apply each of them.
            var advances = new List<JobAdvanceDto>();
            // Advances are listed only when the job card has a party; otherwise the list stays
            // empty.
            if (job.PartyId is { } advPartyId)
            {
                // Uses the same filter as the unbilled count, billable lines with open quantity,
                // but is not zeroed for a zero-bill comeback.
                var jobGross = await JobMoneyQueries.BillableGrossAsync(conn, tx,
                    states.Where(s => s.Billable && s.OpenQty > 0m).Select(s => (s.LineId, s.OpenQty)).ToList(), ct);
                // This first pick is sized by the job's open gross and is replaced below when a
                // discounted draft invoice exists.
                var picks = await GarageJobConvert.PickAdvancesAsync(conn, tx, companyId, id,
                    advPartyId, job.Currency, jobGross, ct);
                // A draft invoice carrying a document discount: the pick is sized from
                // what that draft asks for and what was already paid on it.
                var existingDraft = await conn.QuerySingleOrDefaultAsync<(Guid Id, decimal Paid)?>(
                    new CommandDefinition("""
                        SELECT d.id, COALESCE((SELECT SUM(p.amount) FROM doc_payment p WHERE p.doc_id = d.id AND NOT p.is_deleted), 0)
                        FROM doc d
                        WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'SI'
                          AND d.status = 'DRAFT' AND d.party_id = @PartyId AND NOT d.is_deleted
                          AND (d.doc_discount <> 0 OR COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric <> 0)
                        LIMIT 1
                        """,
                        new { CompanyId = companyId, JobId = id, PartyId = advPartyId }, transaction: tx,
                        cancellationToken: ct));
                // For a draft SI of this party carrying a document or after-tax discount, the pick
                // is redone with the room AdvanceRoom gives from that draft's payable total and
                // what was already paid on it. LIMIT 1 takes a single such draft when there are
                // several.
                if (existingDraft is { } dr)
                {
                    // The currency's decimal places feed the payable total; a missing currency row
                    // or a null value falls back to 2.
                    var exp = await conn.ExecuteScalarAsync<int?>(new CommandDefinition("""
                        SELECT decimals FROM currency WHERE code = @Code
                        """, new { Code = job.Currency }, transaction: tx, cancellationToken: ct)) ?? 2;
                    var existing = await DocsApi.PayableTotalAsync(conn, tx, dr.Id, exp, ct);
                    picks = await GarageJobConvert.PickAdvancesAsync(conn, tx, companyId, id,
                        advPartyId, job.Currency, JobMoneyQueries.AdvanceRoom(existing, dr.Paid), ct);
                }
                // Both lookups are keyed by document id; ToDictionary throws if NotApplied holds
                // the same document twice.
                var applied = picks.Applied.Select(p => p.DocId).ToHashSet();
                var reasons = picks.NotApplied.ToDictionary(p => p.DocId, p => p.Reason);
                // One query fetches status and VAT for all candidates rather than one query per
                // advance.
                var headers = await conn.QueryAsync<(Guid Id, string? Status, decimal VatTotal)>(new CommandDefinition("""
                    SELECT id, status, vat_total FROM doc WHERE id = ANY(@Ids)
                    """, new { Ids = picks.Candidates.Select(c => c.DocId).ToArray() }, transaction: tx,
                    cancellationToken: ct));
                var byId = headers.ToDictionary(r => r.Id);
                foreach (var c in picks.Candidates)
                {
                    // A candidate with no header row gets the default tuple, shown as status
                    // "SUBMITTED" with zero VAT.
                    var r = byId.GetValueOrDefault(c.DocId);
                    var willApply = applied.Contains(c.DocId);
                    // Reason precedence: an applied advance has none, a spent one reads NONE_LEFT,
                    // and any other takes its NotApplied reason or null.
                    var reason = willApply ? null
                        : picks.Spent.Contains(c.DocId) ? "NONE_LEFT" : reasons.GetValueOrDefault(c.DocId);
                    advances.Add(new JobAdvanceDto(c.DocId, c.DocNo, c.Date, r.Status ?? "SUBMITTED",
                        GarageJobConvert.Mask(c.Gross, canSee), GarageJobConvert.Mask(r.VatTotal, canSee),
                        GarageJobConvert.Mask(c.NetPosted, canSee), GarageJobConvert.Mask(c.NetApplied, canSee),
                        willApply, reason));
                }
            }

            // The job's position against its own lines, live invoices and receipts.
            var owed = await JobMoneyQueries.JobOutstandingAsync(conn, tx, companyId, id, ct);
            // Pairs each live invoice's grand total with its outstanding amount; an invoice
            // missing from the map counts as 0 outstanding.
            var live = docs
                .Where(d => d.DocType == "SI" && (d.Status is "SUBMITTED" or "AMENDED"))
                .Select(d => (total: d.GrandTotal, outstanding: outstanding.GetValueOrDefault(d.Id)))
                .ToList();
            // These figures are reported only when at least one live invoice exists; otherwise
            // both amounts are null.
            var figures = JobMoneyQueries.InvoicedReceived(live);
            // The job card's release: null while the vehicle is still on site.
            var release = await conn.QuerySingleOrDefaultAsync<ReleaseRow>(new CommandDefinition("""
                SELECT id AS Id, gate_pass_no AS GatePassNo, released_at AS ReleasedAt, is_override AS IsOverride
                FROM garage_release
                WHERE company_id = @CompanyId AND garage_job_id = @JobId AND kind = 'RELEASE' AND NOT is_deleted
                LIMIT 1
                """, new { CompanyId = companyId, JobId = id }, transaction: tx, cancellationToken: ct));

            // Evaluated here so the UI greys the button before anyone presses it.
            var blocked = !canSee
                ? new GarageJobConvert.Refusal(403, "GARAGE_PRICES_REQUIRED", PricesRequiredMessage)
                : null;
            // Only the first refusal is kept: missing prices, then NotBillable, then DocDiscount,
            // then nothing to bill. Only its code and message reach the response, not its status
            // number.
            blocked ??= GarageJobConvert.NotBillable(job) ?? GarageJobConvert.DocDiscount(job)
                ?? (unbilled == 0
                    ? new GarageJobConvert.Refusal(422, "GARAGE_NOTHING_TO_BILL",
                        "There is nothing to invoice yet. A job line is invoiced once the customer has approved it.")
                    : null);

            // Committing this read-only snapshot simply ends it, after every figure has been read
            // from the same view.
            await tx.CommitAsync(ct);
            // A release with no gate pass number is shown with an empty string, and release is
            // null while no release row exists.
            return Results.Ok(new JobBillingDto(
                Id: job.Id,
                DocNo: job.DocNo,
                JcTimingCenter: centre,
                PartyId: job.PartyId,
                PartyCode: job.PartyCode,
                PartyName: job.PartyName,
                AssetId: job.AssetId,
                Currency: job.Currency,
                FlowStatus: job.FlowStatus,
                Lines: lines,
                Documents: documents,
                Advances: advances,
                Outstanding: GarageJobConvert.Mask(owed, canSee),
                UnbilledLines: unbilled,
                Release: release is null ? null
                    : new JobReleaseSummaryDto(release.Id, release.GatePassNo ?? "",
                        GarageAccess.Iso(release.ReleasedAt), release.IsOverride),
                PricesHidden: !canSee,
                BlockedCode: blocked?.Code,
                BlockedReason: blocked?.Message,
                InvoicedAmount: live.Count == 0 ? null : GarageJobConvert.Mask(figures.Invoiced, canSee),
                ReceivedAmount: live.Count == 0 ? null : GarageJobConvert.Mask(figures.Received, canSee)));
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>The filed-document roll-up rows above.</summary>
    private sealed class DocRow
    {
        /// <summary>Gets or sets Id.</summary>
        public Guid Id { get; set; }
        /// <summary>Gets or sets DocNo.</summary>
        public string DocNo { get; set; } = "";
        /// <summary>Gets or sets DocType.</summary>
        public string DocType { get; set; } = "";
        /// <summary>Gets or sets Status.</summary>
        public string Status { get; set; } = "";
        /// <summary>Gets or sets Date.</summary>
        public DateTime Date { get; set; }
        /// <summary>Gets or sets GrandTotal.</summary>
        public decimal GrandTotal { get; set; }
        /// <summary>Gets or sets PartyName.</summary>
        public string? PartyName { get; set; }
    }

    /// <summary>The card's release row, when there is one.</summary>
    private sealed class ReleaseRow
    {
        /// <summary>Gets or sets Id.</summary>
        public Guid Id { get; set; }
        /// <summary>Gets or sets GatePassNo.</summary>
        public string? GatePassNo { get; set; }
        /// <summary>Gets or sets ReleasedAt.</summary>
        public DateTime ReleasedAt { get; set; }
        /// <summary>Gets or sets IsOverride.</summary>
        public bool IsOverride { get; set; }
    }
}
