/*
 * Serves a garage job's billing over two endpoints: one reads the job's money picture, the other
 * drafts a sales invoice or proforma from the job's open lines. The read endpoint gathers the
 * job's lines, invoices, stage invoices, advances, release and refusal reason inside one
 * repeatable-read transaction, then masks every amount when the user cannot see prices. The
 * convert endpoint runs its checks in a fixed order: target, feature, permissions, price
 * visibility, job access and then the job's state. It then hands the drafting to GarageJobConvert
 * and commits only when no workflow refusal came back. Both endpoints share PricesRequiredMessage,
 * and the read side uses Convert's own advance-picking function so the two never disagree about
 * which advances an invoice would take.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

// ---------------------------------------------------------------------------
// Garage billing of a job — the sales chain (Talroria.Edge.Api.Garage).
//
// It owns two endpoints:
//
//   POST /api/v1/garage/jobs/{id:guid}/convert   -> drafts a sales invoice (SI) or a proforma (PFI) from the job
//   GET  /api/v1/garage/jobs/{id}/billing        -> what the desk's Bill panel reads
//
// Tenancy: every read and write is stamped with @CompanyId.
// ---------------------------------------------------------------------------

/// <summary>Convert a garage job into billing documents, and read that job's billing picture.</summary>
public static class GarageBillingApi
{
    /// <summary>The reason a user who cannot see prices is refused billing.</summary>
    internal const string PricesRequiredMessage =
        "You need permission to see prices (garage.prices.view) to create an invoice from a job: the invoice carries every price of the job.";

    /// <summary>
    /// Both routes constrain id to a guid, so a malformed id is turned away by routing before
    /// either handler runs.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        // CONVERT — the invoice path.
        api.MapPost("/garage/jobs/{id:guid}/convert", ConvertAsync);
        // BILLING — what the desk's Bill panel reads.
        api.MapGet("/garage/jobs/{id:guid}/billing", BillingAsync);
    }

    /// <summary>
    /// GET /api/v1/garage/jobs/{jobId}/billing — one job's money.
    ///
    /// The customer, the job's lines, every invoice and proforma on the job with the lines it billed, the advances
    /// the next invoice would or would not take (and why), what was invoiced and received, the release, and why the
    /// job cannot be converted. Money fields are null when the user cannot see prices.
    /// </summary>
    public static async Task<IResult> BillingAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement gate runs before any database work, so a refused caller costs no
        // connection.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // This one flag drives every Mask call below and the final pricesHidden flag, so all money
        // fields are hidden or shown together.
        bool canSee = GarageAccess.CanSeePrices(user);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // The access check runs on the bare connection with no transaction, so a denial returns
        // before any transaction is opened.
        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } denied) return denied;

        // Repeatable read gives every query below one snapshot, so lines, documents, outstanding
        // amounts and advances agree with each other; the transaction only reads, and the finally
        // block disposes it on every early return.
        NpgsqlTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        try
        {
            GarageJobConvert.JobCardRow? job = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, id, false, ct);
            // Returning here skips the commit, and disposal in the finally block rolls the empty
            // transaction back.
            if (job is null) return ApiErrors.NotFound("Job card " + id + " not found.");

            string? centre = await ServiceOrders.JobCenterCodeAsync(conn, tx, companyId, id, ct);
            IReadOnlyList<JobLineState> states = await JobLineStates.LoadAsync(conn, tx, companyId, id, ct);
            IReadOnlyDictionary<Guid, Guid> payers = await GarageLinePayer.LoadAsync(conn, tx, companyId, id, ct);
            // The names of the lines' payers.
            IReadOnlyDictionary<Guid, string> payerNames = (await conn.QueryAsync<(Guid Id, string Name)>(new CommandDefinition(
                "SELECT id AS Id, COALESCE(NULLIF(btrim(name), ''), code) AS Name FROM party WHERE id = ANY(@Ids)",
                new { Ids = payers.Values.Distinct().ToArray() }, transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct)))
                .ToDictionary(p => p.Id, p => p.Name);
            // Both payer columns stay null for a line with no payer row; the payer name is also
            // null when its party id is not among the names loaded above.
            List<JobBillingLineDto> lines = states.Select(s => new JobBillingLineDto(
                s.LineId, s.DocId, s.DocType, s.DocNo, s.LineNo, s.ItemCode, s.Description,
                s.Qty, GarageJobConvert.Mask(s.Rate, canSee), GarageJobConvert.Mask(s.DiscPct, canSee),
                GarageJobConvert.Mask(s.VatAmt, canSee), GarageJobConvert.Mask(s.LineTotal, canSee),
                s.ConsumedQty, s.RevisionNo, s.Origin, s.State,
                s.Billable, s.OpenQty, GarageJobConvert.Mask(JobPartBilling.OpenTotal(s), canSee),
                payers.TryGetValue(s.LineId, out Guid pyr) ? pyr : null,
                payers.TryGetValue(s.LineId, out Guid pyr2) ? payerNames.GetValueOrDefault(pyr2) : null)).ToList();

            // A comeback is a closing note, not a bill: its ZERO lines read Billable, but
            // nothing of it converts — so they do not count for the figure, and no invoice would be offered.
            var comeback = JobComeback.Parse(job.Extra);
            // For example, three billable lines with open quantities 2, 0 and 1 give unbilled = 2;
            // a zero-bill comeback forces 0, which later selects the nothing-to-bill refusal.
            int unbilled = comeback is { ZeroBill: true } ? 0
                : states.Count(s => s.Billable && s.OpenQty > 0);

            // Every invoice and proforma the job holds, draft or submitted, and its submitted stage invoices.
            const string docSql =
                "SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, d.status AS Status, d.doc_date AS Date,\r\n" +
                "       d.grand_total AS GrandTotal, p.name AS PartyName, d.party_id AS PartyId\r\n" +
                "FROM doc d LEFT JOIN party p ON p.id = d.party_id\r\n" +
                "WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND NOT d.is_deleted\r\n" +
                "  AND (d.doc_type IN ('SI', 'PFI')\r\n" +
                "       -- Talroria Garage (9057, review 2026-11-18 #3/#6): a posted stage invoice is customer money the job's receipt can pay\r\n" +
                "       OR (d.doc_type = 'STI' AND d.status IN ('SUBMITTED', 'AMENDED')))\r\n" +
                "ORDER BY d.doc_date, d.doc_type DESC, d.doc_no";
            // The SQL orders rows by date, then doc type descending, then number, so within a day
            // SI, then PFI, then STI come first in that order, and the Bill panel lists them in
            // this order.
            List<DocRow> docs = (await conn.QueryAsync<DocRow>(new CommandDefinition(docSql, new { CompanyId = companyId, JobId = id }, transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct))).AsList();
            // Outstanding amounts are fetched only for submitted or amended SI and STI documents;
            // drafts and proformas owe nothing and are left out of the query.
            IReadOnlyDictionary<Guid, decimal> outstanding = await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId,
                docs.Where(d => (d.DocType is "SI" or "STI") && d.Status is "SUBMITTED" or "AMENDED").Select(d => d.Id).ToArray(), ct);

            const string billedSql =
                "SELECT l.doc_id AS DocId, l.ref_line_id AS SourceLineId, i.code AS ItemCode,\r\n" +
                "       COALESCE(NULLIF(btrim(l.description), ''), i.name) AS Description, l.qty AS Qty, l.line_total AS LineTotal\r\n" +
                "FROM doc_line l LEFT JOIN item i ON i.id = l.item_id\r\n" +
                "WHERE l.doc_id = ANY(@Ids) AND NOT l.is_deleted\r\n" +
                "ORDER BY l.doc_id, l.line_no";
            // A lookup is used because its indexer returns an empty sequence for a document with
            // no live lines, so billed[d.Id] below never throws.
            var billed = (await conn.QueryAsync<BilledRow>(new CommandDefinition(billedSql,
                new { Ids = docs.Select(d => d.Id).ToArray() }, transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct))).ToLookup(r => r.DocId);
            // A document's outstanding field is filled only when it is a submitted or amended SI
            // or STI and an outstanding row was found; every other document gets null.
            List<JobBillingDocDto> documents = docs.Select(d => new JobBillingDocDto(
                d.Id, d.DocNo, d.DocType, d.Status, GarageJobConvert.Iso(d.Date),
                GarageJobConvert.Mask(d.GrandTotal, canSee),
                (d.DocType is "SI" or "STI") && d.Status is "SUBMITTED" or "AMENDED" && outstanding.TryGetValue(d.Id, out decimal o)
                    ? GarageJobConvert.Mask(o, canSee)
                    : (decimal?)null,
                d.PartyName, d.PartyId,
                billed[d.Id].Select(b => new JobBilledLineDto(
                    b.SourceLineId, b.ItemCode, b.Description, b.Qty,
                    GarageJobConvert.Mask(b.LineTotal, canSee))).ToList())).ToList();

            // Convert's own rule, from the same function, so the page cannot name advances it would not take.
            List<JobAdvanceDto> advances = [];
            // Advances are computed only for a job with a customer party; a job without one sends
            // an empty advance list.
            if (job.PartyId is Guid partyId)
            {
                // The gross counts only billable lines with open quantity whose payer, as
                // GarageLinePayer.PayerOf resolves it with the job's party, is the job's own
                // party, because lines billed to another payer cannot absorb this customer's
                // advances.
                decimal gross = await JobMoneyQueries.BillableGrossAsync(conn, tx,
                    states.Where(s => s.Billable && s.OpenQty > 0
                        && GarageLinePayer.PayerOf(payers, s.LineId, job.PartyId) == job.PartyId)
                    .Select(s => (s.LineId, s.OpenQty)).ToList(), ct);

                GarageJobConvert.AdvancePicks picks = await GarageJobConvert.PickAdvancesAsync(
                        conn, tx, companyId, id, partyId, job.Currency, gross, ct);

                const string draftPayerSql =
                    "SELECT d.id, COALESCE((SELECT SUM(p.amount) FROM doc_payment p WHERE p.doc_id = d.id AND NOT p.is_deleted), 0)\r\n" +
                    "FROM doc d\r\n" +
                    "WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'SI'\r\n" +
                    "  AND d.status = 'DRAFT' AND d.party_id = @PartyId AND NOT d.is_deleted\r\n" +
                    "  AND (d.doc_discount <> 0 OR COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric <> 0)\r\nLIMIT 1";
                (Guid DocId, decimal Paid)? discountedPayer = await conn.QuerySingleOrDefaultAsync<(Guid, decimal)?>(new CommandDefinition(
                    draftPayerSql, new { CompanyId = companyId, JobId = id, PartyId = partyId }, transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct));
                // When the customer already has a draft SI on this job carrying a document
                // discount or a discount-after-tax, the line gross no longer matches what that
                // invoice will ask for, so the room for advances is recomputed from the draft's
                // payable total and the picks are redone.
                if (discountedPayer is { } discounted)
                {
                    // Takes the currency's decimal places, falling back to 2 when the currency has
                    // no row.
                    int dp = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                        "SELECT decimals FROM currency WHERE code = @Code", new { Code = job.Currency },
                        transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct)) ?? 2;
                    decimal payable = await DocsApi.PayableTotalAsync(conn, tx, discounted.DocId, dp, ct);
                    // An advance bills only the part of the payable the payments on the draft have not cleared.
                    gross = JobMoneyQueries.AdvanceRoom(payable, discounted.Paid);
                    picks = await GarageJobConvert.PickAdvancesAsync(conn, tx, companyId, id, partyId,
                        job.Currency, gross, ct);
                }

                // The applied set and the reason map come from Convert's result, so each candidate
                // below is either applied, spent, or carries Convert's own reason.
                HashSet<Guid> willApply = picks.Applied.Select(a => a.DocId).ToHashSet();
                Dictionary<Guid, string?> reasons = picks.NotApplied.ToDictionary(p => p.DocId, p => p.Reason);
                const string advSql = "SELECT id, status, vat_total FROM doc WHERE id = ANY(@Ids)";
                // Status and VAT are read per candidate advance document to fill fields that the
                // pick result does not carry.
                Dictionary<Guid, (Guid DocId, string? Status, decimal VatTotal)> byId = (await conn.QueryAsync<(Guid DocId, string? Status, decimal VatTotal)>(
                    new CommandDefinition(advSql, new { Ids = picks.Candidates.Select(c => c.DocId).ToArray() }, transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct))).ToDictionary(r => r.DocId);
                foreach (var c in picks.Candidates)
                {
                    // A candidate missing from byId yields the default tuple, so its status falls
                    // back to SUBMITTED and its VAT to 0 below.
                    var row = byId.GetValueOrDefault(c.DocId);
                    bool applied = willApply.Contains(c.DocId);
                    // An advance already used up reads NONE_LEFT; any other one left out carries Convert's reason.
                    string? reason = applied ? null
                        : picks.Spent.Contains(c.DocId) ? "NONE_LEFT"
                        : reasons.GetValueOrDefault(c.DocId);
                    advances.Add(new JobAdvanceDto(c.DocId, c.DocNo, c.Date, row.Status ?? "SUBMITTED",
                        GarageJobConvert.Mask(c.Gross, canSee), GarageJobConvert.Mask(row.VatTotal, canSee),
                        GarageJobConvert.Mask(c.NetPosted, canSee), GarageJobConvert.Mask(c.NetApplied, canSee),
                        applied, reason));
                }
            }

            // The header figure: what the job still owes.
            decimal owed = await JobMoneyQueries.JobOutstandingAsync(conn, tx, companyId, id, ct);
            // Invoiced-of-which-received counts the submitted invoices and the job's live stage invoices.
            List<(decimal Gross, decimal Owes)> live = docs
                .Where(d => d.DocType == "SI" && d.Status is "SUBMITTED" or "AMENDED")
                .Select(d => (d.GrandTotal, outstanding.GetValueOrDefault(d.Id))).ToList();
            // This is the same currency lookup as above, repeated because that one only runs when
            // a discounted draft exists; the fallback is again 2 decimals.
            int stageDp = (await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                "SELECT decimals FROM currency WHERE code = @Code", new { Code = job.Currency }, transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct))) ?? 2;
            IReadOnlyList<GarageStageBilling.StageRow> stages = await GarageStageBilling.LoadStagesAsync(conn, tx, companyId, id, ct);
            // Each live stage invoice contributes what is left of its gross at the currency's
            // decimals; a missing outstanding entry counts as 0 owed, as it does for the SI rows
            // above.
            foreach (var st in stages.Where(s => s.Live))
                live.Add((GarageStageBilling.GrossLeft(st, stageDp), outstanding.GetValueOrDefault(st.DocId)));
            var (invoiced, received, orphaned) = JobMoneyQueries.InvoicedReceived(live);

            const string releaseSql =
                "SELECT id AS Id, gate_pass_no AS GatePassNo, released_at AS ReleasedAt, is_override AS IsOverride\r\n" +
                "FROM garage_release\r\nWHERE company_id = @CompanyId AND garage_job_id = @JobId AND kind = 'RELEASE' AND NOT is_deleted\r\nLIMIT 1";
            // Only the first live RELEASE row is read; no release gives a null summary on the
            // answer.
            ReleaseRow? release = await conn.QuerySingleOrDefaultAsync<ReleaseRow>(new CommandDefinition(releaseSql,
                new { CompanyId = companyId, JobId = id }, transaction: tx, flags: CommandFlags.NoCache, cancellationToken: ct));

            // Why the Convert button is unavailable — "not allowed to see prices" first, then the
            // job-wide refusal, then the nothing-to-invoice one.
            GarageJobConvert.Refusal? blocked =
                !canSee ? new GarageJobConvert.Refusal(StatusCodes.Status403Forbidden, "GARAGE_PRICES_REQUIRED", PricesRequiredMessage)
                : GarageJobConvert.NotBillable(job)
                    ?? GarageJobConvert.DocDiscount(job)
                    ?? (unbilled == 0
                        ? new GarageJobConvert.Refusal(StatusCodes.Status422UnprocessableEntity, "GARAGE_NOTHING_TO_BILL",
                            "There is nothing to invoice yet. A job line is invoiced once the customer has approved it.")
                        : null);

            // Committing a read-only transaction just ends the snapshot; nothing is written here.
            await tx.CommitAsync(ct);

            // Invoiced and received go out as null, not zero, when the job has no live invoice or
            // stage invoice, and the open total is forced to 0 for a zero-bill comeback, matching
            // unbilled.
            return Results.Ok(new JobBillingDto(
                job.Id, job.DocNo, centre, job.PartyId, job.PartyCode, job.PartyName, job.AssetId, job.Currency, job.FlowStatus,
                lines, documents, advances,
                GarageJobConvert.Mask(owed, canSee), unbilled,
                release is null ? null : new JobReleaseSummaryDto(release.Id, release.GatePassNo ?? "", GarageAccess.Iso(release.ReleasedAt), release.IsOverride),
                !canSee,
                blocked?.Code, blocked?.Message,
                live.Count == 0 ? null : GarageJobConvert.Mask(invoiced, canSee),
                live.Count == 0 ? null : GarageJobConvert.Mask(received, canSee),
                GarageJobConvert.Mask(comeback is { ZeroBill: true } ? 0m : JobPartBilling.OpenTotal(states), canSee),
                payers.Count > 0));
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>An advance pick as the client sees it, its money masked when prices are hidden.</summary>
    private static JobAdvancePickDto ToDto(JobAdvancePick a, bool canSee) =>
        new JobAdvancePickDto(a.DocId, a.DocNo, a.Date, GarageJobConvert.Mask(a.Gross, canSee), GarageJobConvert.Mask(a.Amount, canSee), a.Reason);

    /// <summary>An invoice or proforma on the job.</summary>
    private sealed class DocRow
    {
        /// <summary>
        /// Property names match the column aliases in docSql, which is how Dapper fills this row.
        /// </summary>
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime Date { get; set; }
        public decimal GrandTotal { get; set; }
        public string? PartyName { get; set; }
        public Guid? PartyId { get; set; }
    }
    /// <summary>
    /// One live line of a billed document, with the job line it came from when the line carries a
    /// reference.
    /// </summary>
    private sealed class BilledRow
    {
        public Guid DocId { get; set; }
        public Guid? SourceLineId { get; set; }
        public string? ItemCode { get; set; }
        public string? Description { get; set; }
        public decimal Qty { get; set; }
        public decimal LineTotal { get; set; }
    }
    /// <summary>
    /// The job's release row, as read by releaseSql; a null gate pass number is sent as an empty
    /// string.
    /// </summary>
    private sealed class ReleaseRow
    {
        public Guid Id { get; set; }
        public string? GatePassNo { get; set; }
        public DateTime ReleasedAt { get; set; }
        public bool IsOverride { get; set; }
    }

    // -----------------------------------------------------------------------
    // Convert to Sales Invoice / Proforma Invoice
    //
    // The drafting itself belongs to GarageJobConvert. This endpoint checks the target, the permissions and the
    // job's state, then hands the chosen lines over.
    // -----------------------------------------------------------------------
    public static async Task<IResult> ConvertAsync(Guid id, JobConvertRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        // Trimming and upper-casing accept input such as " pfi " as PFI; a null request body gives
        // a null target and is refused here, before req is dereferenced below.
        string? to = req?.To?.Trim().ToUpperInvariant();
        if (to is not ("SI" or "PFI"))
            return GarageErrors.Validation("GARAGE_CONVERT_TARGET", "to must be SI or PFI.");
        // The feature gate comes after target validation, so a bad target reports a validation
        // error even where the feature is off.
        if (ApiErrors.FeatureGate(ent, Feature.JobCard) is { } featureGate) return featureGate;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // The user needs both the job-card view right and the create right for the chosen target
        // document type.
        foreach (string code in new[] { Talroria.Edge.Security.PermissionCatalog.DocPermission("JC", "view"), Talroria.Edge.Security.PermissionCatalog.DocPermission(to, "create") })
            if (user is { } && !user.Has(code)) return ApiErrors.Forbidden("Missing permission " + code + ".");

        // An invoice carries every price of the job, so a user who cannot see prices is refused
        // before a transaction is opened.
        if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden(PricesRequiredMessage);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // As in BillingAsync, job access is checked on the bare connection before the transaction
        // opens.
        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } denied) return denied;
        try
        {
            // The await using declaration rolls the transaction back on every return that skips
            // the commit, including state refusals and workflow refusals.
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            // The job's state rules: "there is nothing to invoice yet" is
            // not the same as "you are not allowed to make the invoice".
            if (await JobActionGuard.LoadFactsAsync(conn, tx, companyId, id, ct, false) is { } convertFacts
                && JobActionGuard.StateVerdict(convertFacts, to == "SI" ? "INVOICE" : "PROFORMA") is { Allowed: false } stateRefusal)
                return GarageJobRules.Refusal(stateRefusal);
            // lineFilter stays null when the request names no lines, and the chosen lines with
            // their quantities pass through to the draft builder unchanged.
            var lineFilter = req.Lines?.Select(l => (l.LineId, l.Qty)).ToList();
            // Convert chooses its advances, so it may refuse — a refusal returns before the commit, and the
            // transaction rolls back when it is disposed.
            (JobConvertOutcome outcome, IResult? workflow) = await GarageJobConvert.BuildDraftAsync(conn, tx, companyId, userId, id, to!, null, to == "SI", req.DraftDocId, ct, lineFilter, req.PayerPartyId);
            // The SI flag passed above is true only for a sales invoice; a workflow result, such
            // as a refusal over advances, returns here without committing.
            if (workflow is not null) return workflow;
            await tx.CommitAsync(ct);
            // Masking mirrors the read endpoint, so advance amounts on the answer follow the same
            // price rule.
            bool canSee = GarageAccess.CanSeePrices(user);
            return Results.Created(
                "/api/v1/docs/" + outcome.DocId,
                // The advances — taken, and left out — are named on the answer.
                new JobConvertResult(outcome.DocId, to!, outcome.Refreshed, outcome.LineCount, outcome.Skipped,
                    outcome.AdvancesApplied.Select(a => GarageBillingApi.ToDto(a, canSee)).ToList(),
                    outcome.AdvancesNotApplied.Select(a => GarageBillingApi.ToDto(a, canSee)).ToList(),
                    !canSee,
                    // Stage advances on their own field; an empty list is sent too.
                    (outcome.StagesApplied ?? new List<JobAdvancePick>()).Select(a => GarageBillingApi.ToDto(a, canSee)).ToList()));
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {   // two requests crossed on the same job's rows
            // The transaction was already disposed and rolled back when its block ended, so a
            // deadlock leaves no partial draft and the caller gets a 409 it can retry.
            return ApiErrors.Conflict("CONCURRENT_UPDATE", "This job is being updated by someone else. Try again in a moment.");
        }
    }
}
