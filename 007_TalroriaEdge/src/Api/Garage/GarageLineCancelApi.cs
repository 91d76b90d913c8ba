/*
 * Cancels a service line on a garage job card through two endpoints: one reports what the cancel
 * screen needs, the other carries the cancel out. Both build the same Facts from the line's
 * approval state, workshop events, replayed clocks and the net materials issued for the line, and
 * both apply the same chargeOnly rule. CancelAsync first validates the request and the job version
 * on a short-lived connection. It then calls other garage handlers in turn: it returns the parts,
 * then either withdraws the line or amends it down to a reduced charge. The job row version is
 * re-read between these steps.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>Cancel a service line - entirely, or charge only for work done (amended job card rebilled as an adjusted additional-work sheet).</summary>
public static class GarageLineCancelApi
{
    /// <summary>The adjusted additional-work lines of a cancelled line carry this remark - also how parts issued for it are found.</summary>
    public const string RemarkPrefix = "For line #";
    /// <summary>The line the customer is charged now carries what it was charged before this suffix.</summary>
    public const string ChargedSuffix = " (cancelled - charged for work done)";

    /// <summary>
    /// Both routes use guid constraints, so a jobId or lineKey that is not a GUID matches neither
    /// route.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{jobId:guid}/lines/{lineKey:guid}/cancel-info", InfoAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/lines/{lineKey:guid}/cancel", CancelAsync);
    }

    /// <summary>Materials issued for this line that are still out on the job.</summary>
    private static async Task<List<CancelLinePartDto>> MaterialsForLineAsync(
        NpgsqlConnection conn, Guid companyId, Guid jobId, int lineNo, CancellationToken ct)
    {
        // A billed part is a STOCK ledger row. Net = out - in.
        const string Sql = @"SELECT i.code AS ItemCode, i.name AS Name, u.code AS Uom, COALESCE(SUM(s.qty_out) - SUM(s.qty_in), 0) AS Net
FROM doc d
JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
JOIN item i ON i.id = l.item_id
LEFT JOIN uom u ON u.id = i.base_uom
JOIN stock_ledger s ON s.doc_line_id = l.id AND NOT s.is_deleted
WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'ADJ'
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  AND l.extra->>'remarks' = @Remark
GROUP BY i.code, i.name, u.code
HAVING COALESCE(SUM(s.qty_out) - SUM(s.qty_in), 0) > 0
ORDER BY i.code";
        var rows = await conn.QueryAsync<MaterialRow>(new CommandDefinition(Sql,
            new { CompanyId = companyId, JobId = jobId, Remark = $"{RemarkPrefix}{lineNo}" }, cancellationToken: ct));
        // Source "MATERIAL" marks entries that CancelAsync sends back through an IN material issue
        // and that need the garage.workshop.manage permission.
        return rows.Select(r => new CancelLinePartDto(r.ItemCode, r.Name, r.Net, r.Uom, "MATERIAL")).ToList();
    }

    /// <summary>
    /// Dapper fills this by the column aliases in the query, so the alias names and property names
    /// must stay in step.
    /// </summary>
    private sealed class MaterialRow
    {
        public string ItemCode { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Net { get; set; }
        public string? Uom { get; set; }
    }

    /// <summary>
    /// Snapshot of the line shared by both endpoints. Parts may start with one TAKEN entry followed
    /// by the MATERIAL entries.
    /// </summary>
    private sealed record Facts(ServiceLineState Line, List<CancelLinePartDto> Parts, bool PartsTaken, bool ClockRunning, decimal ClockedHours, bool Done);

    /// <summary>
    /// Returns null when lineKey is not among the lines loaded for the job; both callers turn that
    /// into a 404.
    /// </summary>
    private static async Task<Facts?> FactsAsync(NpgsqlConnection conn, Guid companyId, Guid jobId, Guid lineKey, CancellationToken ct)
    {
        var state = await ServiceApprovalReader.LoadAsync(conn, null, companyId, jobId, ct);
        var line = state.FirstOrDefault(s => s.Line.LineKey == lineKey);
        if (line is null) return null;

        // Worked = a clock event on the line, or the technician recorded the work done.
        var events = WorkTime.Live(await GarageWorkReader.JobEventsAsync(conn, null, companyId, [jobId], ct));
        // GetValueOrDefault yields false for lines with no workshop events.
        var done = WorkTime.DoneLines(events).GetValueOrDefault(lineKey);
        var taken = WorkTime.PartsTaken(events).GetValueOrDefault(lineKey);

        // Clocks are replayed up to the current time. Their segments are then filtered to this job
        // and line before the hours are summed.
        var clocks = WorkTime.ReplayAll(await GarageWorkReader.ClockEventsForJobsAsync(conn, null, companyId, [jobId], ct), DateTimeOffset.UtcNow);
        var segments = clocks.Values.SelectMany(c => c.Segments).Where(s => s.JobId == jobId && s.LineKey == lineKey).ToList();
        // Hours are the sum of the rounded per-segment values, not of the raw durations.
        var hours = WorkTime.RoundedParts(segments).Values.Sum();
        // Any clock currently running on this job and line sets this flag, and that blocks the
        // cancel.
        var running = clocks.Values.Any(c => c.Running && c.JobId == jobId && c.LineKey == lineKey);

        var parts = await MaterialsForLineAsync(conn, companyId, jobId, line.Line.LineNo, ct);
        // Only a stock item that was marked taken gets the TAKEN entry, which carries the line's
        // full quantity. A non-stock line, or a line with no item, never gets one.
        if (taken && line.Line.ItemId is not null
            && string.Equals(line.Line.ItemType, "STOCK", StringComparison.OrdinalIgnoreCase))
            parts.Insert(0, new CancelLinePartDto(line.Line.ItemCode ?? "", line.Line.DisplayDescription,
                line.Line.Qty, line.Line.UomCode, "TAKEN"));
        return new Facts(line, parts, taken, running, hours, done);
    }

    /// <summary>What the cancel screen needs: the line, what is still on it, what the cancelling user may choose, and the job version.</summary>
    public static async Task<IResult> InfoAsync(Guid jobId, Guid lineKey, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // A non-null gate is an error result for missing garage entitlement, and it is returned
        // unchanged.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (job, jobErr) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (jobErr is not null) return jobErr;
        var facts = await FactsAsync(conn, companyId, jobId, lineKey, ct);
        if (facts is null) return ApiErrors.NotFound($"Line {lineKey} is not a line of this job card or of its additional work.");
        // The guard verdict is only reported to the screen here. CancelAsync enforces it
        // separately with GarageJobRules.CheckAsync.
        var verdict = await JobActionGuard.CheckAsync(conn, null, companyId, jobId, "CANCEL_LINE", ct);
        var state = facts.Line;
        // Users who cannot see prices get null rate and totals and a false chargeOnly. For
        // example, an approved job card line with 1.5 clocked hours gives chargeOnly true for a
        // price-viewing user, while the same line with 0 hours and not done gives false.
        var showPrices = GarageAccess.CanSeePrices(user);
        // Same rule as CancelAsync.
        var chargeOnly = showPrices && state.IsJobCardLine && state.Decision == "APPROVED"
                         && (facts.ClockedHours > 0m || facts.Done);
        // Net before VAT is LineTotal minus VatAmt, so a total of 120 with 20 VAT shows 100. The
        // row version at the end is what the client sends back as JobRowVersion.
        return Results.Ok(new CancelLineInfoDto(jobId, lineKey, state.Line.DocType, state.Line.DisplayDescription,
            state.Line.Qty, state.Line.UomCode, showPrices ? state.Line.Rate : null,
            showPrices ? state.Line.LineTotal - state.Line.VatAmt : null, showPrices ? state.Line.LineTotal : null,
            !showPrices, state.Decision, state.Decision == "WITHDRAWN", state.Line.ConsumedQty > 0,
            GarageJobRules.ToDto(verdict),
            facts.Parts, facts.PartsTaken, facts.ClockRunning, facts.ClockedHours, facts.Done, chargeOnly,
            facts.Parts.Any(p => p.Source == "MATERIAL"), job.RowVersion));
    }

    /// <summary>
    /// Checks run before any change is made: request fields first, then job state, then the choices
    /// against the facts, then permissions and the charge amount. Only after all of them pass do
    /// the parts, withdrawal or amendment calls happen.
    /// </summary>
    public static async Task<IResult> CancelAsync(Guid jobId, Guid lineKey, CancelLineRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IPostingEngine posting, IAuditWriter audit, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        // Reason codes are trimmed and upper-cased, so " other " is accepted as OTHER.
        var reasonCode = (req.ReasonCode ?? "").Trim().ToUpperInvariant();
        if (!GarageCancelReasons.All.Contains(reasonCode))
            return GarageErrors.Validation("REASON_REQUIRED", "Choose why the line is cancelled.");
        var reasonText = string.IsNullOrWhiteSpace(req.ReasonText) ? null : req.ReasonText.Trim();
        // The 300-character limit applies to the trimmed text. A blank text is treated as no text
        // at all.
        if (reasonText is not null && reasonText.Length > 300)
            return GarageErrors.Validation("REASON_TOO_LONG", $"Keep the reason under {300} characters.");
        if (reasonCode == "OTHER" && (reasonText is null || reasonText.Length < 3))
            return GarageErrors.Validation("REASON_REQUIRED", "Type why the line is cancelled.");
        // A blank parts or charge value means no choice was made. Each becomes required only
        // later, when the facts call for it.
        var parts = string.IsNullOrWhiteSpace(req.Parts) ? null : req.Parts.Trim().ToUpperInvariant();
        if (parts is not (null or "RETURN" or "KEEP")) return GarageErrors.Validation("PARTS_INVALID", "Parts: return them to the store, or keep them for another job.");
        var charge = string.IsNullOrWhiteSpace(req.Charge) ? null : req.Charge.Trim().ToUpperInvariant();
        if (charge is not (null or "NONE" or "CHARGE")) return GarageErrors.Validation("CHARGE_INVALID", "Work done: don't charge, or charge for the work done.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        long rowVersion;
        Facts facts;
        string currency;
        // This connection is closed before any side effect, because the handlers called later open
        // their own connections.
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            var (job, jobErr) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
            if (jobErr is not null) return jobErr;
            // Optimistic concurrency: any change to the job since the client loaded it rejects the
            // cancel.
            if (job.RowVersion != req.JobRowVersion)
                return ApiErrors.Conflict("ROW_VERSION_CONFLICT", $"Job card {job.DocNo} was changed by someone else. Reload it and try again.");
            var f = await FactsAsync(conn, companyId, jobId, lineKey, ct);
            if (f is null) return ApiErrors.NotFound($"Line {lineKey} is not a line of this job card or of its additional work.");
            facts = f;
            currency = job.Currency;
            rowVersion = job.RowVersion;
            // A line already withdrawn is a done step, not a block.
            if (facts.Line.Decision == "WITHDRAWN")
                return Results.Ok(new CancelLineResult(lineKey, "CANCELLED", false, ["This line is already cancelled."], job.RowVersion));
            // A non-null result means the job's state does not allow cancelling a line, and that
            // result is returned as-is.
            var guard = await GarageJobRules.CheckAsync(conn, null, companyId, jobId, "CANCEL_LINE", ct, false);
            if (guard is not null) return guard;
            // A line with any consumed quantity is already invoiced and cannot be cancelled here.
            if (facts.Line.Line.ConsumedQty > 0m)
                return ApiErrors.Conflict("LINE_INVOICED", "This line is already on an invoice. Open the invoice and press Correct this invoice.");
            if (facts.ClockRunning)
                return ApiErrors.Conflict("LINE_CLOCK_RUNNING", "Someone is clocked in on this line. Clock out first, then cancel the line.");
        }

        var showPrices = GarageAccess.CanSeePrices(user);
        var s = facts.Line;
        var chargeOnly = showPrices && s.IsJobCardLine && s.Decision == "APPROVED"
                         && (facts.ClockedHours > 0m || facts.Done);
        // A parts choice is demanded only when something is still out on the line, and a charge
        // choice only when chargeOnly holds.
        if (facts.Parts.Count > 0 && parts is null)
            return GarageErrors.Validation("PARTS_CHOICE_REQUIRED", "Parts were issued for this line. Return them to the store, or keep them for another job.");
        if (chargeOnly && charge is null)
            return GarageErrors.Validation("CHARGE_CHOICE_REQUIRED", "Work was already done on this line. Charge for the work done, or don't charge.");
        if (charge == "CHARGE" && !chargeOnly)
            return GarageErrors.Validation("CHARGE_NOT_POSSIBLE", "Only approved work that was started or finished can be charged for.");
        // With no user object, the permission checks below are skipped.
        if (user is not null)
        {
            if (parts == "RETURN" && facts.Parts.Any(p => p.Source == "TAKEN") && !user.Has("garage.workshop.clock"))
                return ApiErrors.Forbidden("Missing permission garage.workshop.clock (to take the part off the workshop list).");
            if (parts == "RETURN" && facts.Parts.Any(p => p.Source == "MATERIAL") && !user.Has("garage.workshop.manage"))
                return ApiErrors.Forbidden("Missing permission garage.workshop.manage (to return materials to the store).");
            if (charge == "CHARGE" && !user.Has("garage.amend"))
                return ApiErrors.Forbidden("Missing permission garage.amend (to change the price of the line).");
        }
        var chargeAmount = 0m;
        if (charge == "CHARGE")
        {
            chargeAmount = req.ChargeAmount ?? 0m;
            // The charge must be strictly between zero and the net price. With a net of 100, 99.99
            // is accepted, while 0 and 100 are both rejected.
            var invoicedNet = s.Line.LineTotal - s.Line.VatAmt;
            if (chargeAmount <= 0m)
                return GarageErrors.Validation("CHARGE_AMOUNT_REQUIRED", "Type the amount to charge for the work done (before VAT).");
            if (chargeAmount >= invoicedNet)
                return GarageErrors.Validation("CHARGE_NOT_LOWER", $"The charge for work done must be less than the line's price ({invoicedNet.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} before VAT).");
        }

        // The note reads "Cancelled: " plus the reason label, and then " - " plus the typed text
        // when there is one.
        var note = "Cancelled: " + GarageCancelReasons.Label(reasonCode) + (reasonText is null ? "" : " - " + reasonText);
        var notes = new List<string>();
        var partsReturned = false;
        if (facts.Parts.Count > 0 && parts == "RETURN")
        {
            if (facts.Parts.Any(p => p.Source == "TAKEN"))
            {
                // Not yet moved - mark it as not taken.
                var taken = await GarageWorkshopApi.PartTakenAsync(jobId, new WorkPartTakenRequest(lineKey, false, null, note, null), ent, db, scope, ct);
                if (GarageTestStatus(taken) >= 400) return taken;
                notes.Add("The part is back on the shelf (it had not left the store yet).");
                partsReturned = true;
            }
            var materials = facts.Parts.Where(p => p.Source == "MATERIAL").ToList();
            if (materials.Count > 0)
            {
                // Materials come back the same way they were issued: an IN material issue.
                var back = new JobMaterialsRequest("IN",
                    materials.Select(m => new JobMaterialLineRequest(m.ItemCode, m.Qty, null, lineKey,
                        $"{RemarkPrefix}{s.Line.LineNo}", null, null, null)).ToList(), null,
                    "Returned: line cancelled (" + GarageCancelReasons.Label(reasonCode) + ")",
                    req.IdempotencyKey is null ? null : req.IdempotencyKey + "-parts");
                // The "-parts" suffix keeps this issue's idempotency key separate from the key
                // used for the decision below.
                var issued = await GarageMaterialsApi.IssueAsync(jobId, back, ent, db, scope, posting, audit, ct);
                if (GarageTestStatus(issued) >= 400) return issued;
                notes.Add("The materials were returned to the store.");
                partsReturned = true;
            }
            note += ". Parts returned to the store";
        }
        else if (facts.Parts.Count > 0)
        {
            // Keeping the parts changes no stock; only the note and the message record the choice.
            note += ". Parts kept for another job";
            notes.Add("The parts stay with you for another job. Their cost stays on this job until they are used.");
        }

        // Returning parts can change the job's version, so it is read again here. If the query
        // finds no job card row, the version loaded earlier is used.
        var useVersion = await RowVersionAsync(db, companyId, jobId, ct) ?? rowVersion;
        if (charge == "CHARGE")
        {
            var reduced = await ReduceAsync(jobId, lineKey, useVersion, chargeAmount, note, req.ChargeNote, currency,
                companyId, userId, ent, db, scope, users, posting, ct);
            if (reduced is not null) return reduced;
            notes.Add("The line now charges only for the work done.");
        }
        else
        {
            // Withdrawal is recorded as a WITHDRAWN decision that carries the line's current hash.
            var decided = await GarageEstimatesApi.RecordDecisionsAsync(jobId,
                new RecordLineDecisionsRequest(useVersion,
                    [new LineDecisionInput(lineKey, "WITHDRAWN", facts.Line.CurrentHash)],
                    null, null, null, null, null, note, true, false, req.IdempotencyKey, null),
                ent, db, scope, ct);
            if (GarageTestStatus(decided) >= 400) return decided;
        }
        // The final row version is read again so the client can continue without reloading.
        return Results.Ok(new CancelLineResult(lineKey, charge == "CHARGE" ? "CHARGED" : "CANCELLED", partsReturned, notes,
            (await RowVersionAsync(db, companyId, jobId, ct)) ?? useVersion));
    }

    /// <summary>
    /// A result that does not expose a status code, or exposes a null one, counts as 200.
    /// </summary>
    private static int GarageTestStatus(IResult result) => result is IStatusCodeHttpResult s ? s.StatusCode ?? 200 : 200;

    /// <summary>
    /// Returns null when no undeleted JC document with this id exists for the company.
    /// </summary>
    private static async Task<long?> RowVersionAsync(NpgsqlDataSource db, Guid companyId, Guid jobId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        return await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT row_version FROM doc WHERE id = @JobId AND company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted",
            new { JobId = jobId, CompanyId = companyId }, cancellationToken: ct));
    }

    /// <summary>Charge for the work done: the job card is amended so the line bills one unit of the kept amount, then the approved price is recorded on a newly issued revision.</summary>
    private static async Task<IResult?> ReduceAsync(Guid jobId, Guid lineKey, long rowVersion, decimal amount, string note,
        string? chargeNote, string currency, Guid companyId, Guid userId, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        // Runs in two phases: first the amended job card is built from a consistent read and sent
        // through DocsApi.AmendAsync, then a revision is issued and the approved price is recorded
        // under the job lock.
        DocSubmitRequest request;
        decimal invoicedNet;
        // RepeatableRead keeps the header build and the line states consistent with each other.
        // The commit writes nothing that is shown here.
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct))
        {
            var (built, buildErr) = await GarageJobHeader.BuildRequestAsync(conn, tx, companyId, jobId,
                new UpdateJobHeaderRequest(rowVersion, null, null, null, null, null, null, null, null, null, null), ct);
            if (buildErr is not null) return buildErr;

            var states = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct);
            // First throws if the line has disappeared since CancelAsync loaded its facts.
            var state = states.First(s => s.Line.LineKey == lineKey);
            // For example, a line of 2 at 60 with a 10% discount and a charge of 40 becomes 1 at
            // 40 with no discount, so its net is 40.
            invoicedNet = state.Line.LineTotal - state.Line.VatAmt;
            // The line becomes one unit of the amount charged for the work done.
            request = built with
            {
                Lines = built.Lines.Select(l => l.LineKey == lineKey
                    ? l with { Qty = 1, Rate = amount, DiscPct = 0m, Description = state.Line.DisplayDescription + ChargedSuffix }
                    : l).ToList()
            };
            await tx.CommitAsync(ct);
        }

        // The amend carries the row version inside the built request, so a concurrent change makes
        // it fail. Its error is then returned.
        var amended = await DocsApi.AmendAsync(jobId, request, ent, db, scope, users, posting, ct);
        if (GarageTestStatus(amended) >= 400) return amended;

        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct))
        {
            // The job is locked before a revision covering only this line is issued and its
            // decision recorded.
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            var issued = await GarageEstimateService.IssueRevisionAsync(conn, tx, companyId, jobId, userId, "ISSUED",
                "Line cancelled - charged for work done", null, [lineKey], null, ct);
            var states = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct);
            var state = states.First(s => s.Line.LineKey == lineKey);
            // The decision note holds the old and new net prices, such as "Charged for work done:
            // 40 before VAT (was 108)", followed by the trimmed charge note if one was given.
            var decision = GarageEstimateService.Snapshot(state,
                issued.RevisionId, "APPROVED", "LINE",
                currency, "Workshop", null,
                "DIRECT", null, null,
                $"{note}. Charged for work done: {amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} before VAT (was {invoicedNet.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})"
                      + (string.IsNullOrWhiteSpace(chargeNote) ? "" : " - " + chargeNote.Trim()), DateTimeOffset.UtcNow);

            await GarageEstimateService.RecordDecisionsAsync(conn, tx, companyId, jobId, userId, Guid.NewGuid(), [decision], null, "", ct);
            await tx.CommitAsync(ct);
        }
        // A null result tells CancelAsync that the charge was applied.
        return null;
    }
}
