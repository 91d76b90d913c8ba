/*
 * Issues new estimate revisions for a garage job and builds the per-line change table for any
 * revision. ReviseAsync locks and checks the job, and picks the candidate lines. It marks those
 * whose change takes effect at once, issues the revision and records workshop APPROVED decisions
 * for them in one transaction. It then builds the change table through BuildChangesAsync, which
 * ChangesAsync also uses for reads. Both paths compare a revision's lines with the latest earlier
 * snapshot from LatestSnapshotsAsync and with the job's current approval state, then add the lines
 * withdrawn since the previous issue.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

// ═══════════════════════════════════════════════════════════════════════════════
//  REVISE ESTIMATE  ·  the change table
//
//  POST /garage/jobs/{jobId}/estimates/revise
//      Issues a new estimate revision from the job as it stands. Lines that
//      were re-stamped after an approval, whose content still matches the
//      last issued snapshot and whose change applies at once, get an
//      APPROVED decision on the new revision carrying the cash effect.
//      Nothing to revise returns 200 without a revision number; otherwise
//      201 with the new revision's change table.
//
//  GET /garage/jobs/{jobId}/estimates/{revisionNo}/changes  (needs garage.read)
//      The change table for one revision: each of its lines against the
//      latest snapshot in earlier revisions, plus the lines withdrawn since
//      the previous issue. Callers without the price right get it without
//      rates and totals.
// ═══════════════════════════════════════════════════════════════════════════════
public static class GarageEstimateRevise
{
    private const string SnapColumns =
        "rl.garage_line_key AS LineKey, r.revision_no AS RevisionNo, rl.item_id AS ItemId, rl.item_code AS ItemCode, rl.description AS Description,\r\n" +
        "rl.qty AS Qty, rl.uom_id AS UomId, rl.rate AS Rate, rl.disc_pct AS DiscPct, rl.tax_code_id AS TaxCodeId, rl.taxable AS Taxable,\r\n" +
        "rl.line_total AS LineTotal, rl.garage_line_hash AS LineHash";

    // ---------------------------------------------------------------------
    // ROUTES
    // ---------------------------------------------------------------------

    public static void Map(IEndpointRouteBuilder api)
    {
        // The route constraints mean a jobId that is not a Guid, or a revisionNo that is not an
        // int, never reaches the handlers.
        api.MapPost("/garage/jobs/{jobId:guid}/estimates/revise",
            ReviseAsync);
        api.MapGet("/garage/jobs/{jobId:guid}/estimates/{revisionNo:int}/changes",
            ChangesAsync);
    }

    // The latest snapshot of each line STRICTLY BEFORE `before` — or ever, when
    // before is null. The baseline for "what changed".
    private static async Task<Dictionary<Guid, SnapRow>> LatestSnapshotsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid jobId, int? before,
        CancellationToken ct)
    {
        // DISTINCT ON with revision_no DESC keeps only the highest-numbered revision per line key;
        // for a line present in revisions 1 and 3, before = 3 yields the revision 1 row. The ::int
        // cast gives the null parameter a type, so the IS NULL branch works when before is null.
        // Deleted revisions and deleted lines never count as a baseline.
        var rows = await conn.QueryAsync<SnapRow>(new CommandDefinition(
            "SELECT DISTINCT ON (rl.garage_line_key) rl.garage_line_key AS LineKey, r.revision_no AS RevisionNo, rl.item_id AS ItemId, rl.item_code AS ItemCode, rl.description AS Description,\r\n" +
            "rl.qty AS Qty, rl.uom_id AS UomId, rl.rate AS Rate, rl.disc_pct AS DiscPct, rl.tax_code_id AS TaxCodeId, rl.taxable AS Taxable,\r\n" +
            "rl.line_total AS LineTotal, rl.garage_line_hash AS LineHash\r\n" +
            "FROM garage_estimate_revision_line rl\r\n" +
            "JOIN garage_estimate_revision r ON r.id = rl.revision_id AND NOT r.is_deleted\r\n" +
            "WHERE r.garage_job_id = @JobId AND NOT rl.is_deleted AND (@Before::int IS NULL OR r.revision_no < @Before::int)\r\n" +
            "ORDER BY rl.garage_line_key, r.revision_no DESC",
            new { JobId = jobId, Before = before }, transaction: tx, cancellationToken: ct));

        // DISTINCT ON leaves one row per key, so this dictionary cannot meet a duplicate key.
        return rows.ToDictionary(r => r.LineKey);
    }

    // ---------------------------------------------------------------------
    // POST /garage/jobs/{jobId}/estimates/revise
    // ---------------------------------------------------------------------

    public static async Task<IResult> ReviseAsync(
        Guid jobId, ReviseEstimateRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId    = await scope.UserIdAsync(ct);
        // A null principal skips the issue-right check below, and is passed on to the price check
        // and to the job load as is.
        var principal = await scope.UserAsync(ct);

        // Issuing needs the estimate right; the change table carries prices.
        if (principal is not null && !principal.Has("garage.estimate.issue"))
            return ApiErrors.Forbidden("Missing permission garage.estimate.issue.");
        if (!GarageAccess.CanSeePrices(principal))
            return ApiErrors.Forbidden("Missing permission garage.prices.view.");

        // validUntil is compared with the company's local date, not the server's, so a value equal
        // to that date passes and anything earlier is rejected.
        var today = await ReportsApi.LocalTodayAsync(db, scope, ct);
        DateOnly? validUntil = null;
        if (!string.IsNullOrWhiteSpace(req.ValidUntil))
        {
            // Exact parsing with the invariant culture accepts only the zero-padded yyyy-MM-dd
            // form after trimming, so a value without leading zeros fails here.
            if (!DateOnly.TryParseExact(req.ValidUntil.Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var v) || v < today)
                return GarageErrors.Validation("VALID_UNTIL_INVALID",
                    "validUntil must be a date (yyyy-MM-dd) of today or later.");
            validUntil = v;
        }
        var reason = string.IsNullOrWhiteSpace(req.Reason)
            ? "Estimate revised"
            : req.Reason.Trim();

        // Any return inside the transaction block disposes the transaction without a commit, so
        // every early exit leaves no revision behind.
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            // Declared outside the transaction block so the committed number is still in scope for
            // revoking links and building the response.
            int revisionNo;

            await using (var tx = await conn.BeginTransactionAsync(
                IsolationLevel.ReadCommitted, ct))
            {
                // 1. Serialize with every other mutation of this job.
                await GarageJobLock.LockAsync(conn, tx, jobId, ct);
                // The row lock is taken after the job lock, and the job is read with forUpdate, so
                // the guard and the staleness checks that follow see a state no concurrent
                // mutation can change before commit.
                var (job, notFound) = await GarageEstimatesApi.LoadJobAsync(
                    conn, tx, companyId, jobId, principal, forUpdate: true, ct);
                if (notFound is not null) return notFound;

                var guard = await GarageJobRules.CheckAsync(conn, tx, companyId,
                    jobId, "REVISE_ESTIMATE", ct);
                if (guard is not null) return guard;

                // The caller's JobRowVersion is checked here; whatever result comes back is
                // returned unchanged and ends the request.
                var stale = await GarageEstimatesApi.CheckOpenAsync(conn, tx,
                    companyId, job!, req.JobRowVersion, ct, "REVISE_ESTIMATE");
                if (stale is not null) return stale;

                // 2. The candidate lines.
                var fresh = await ServiceApprovalReader.LoadAsync(
                    conn, tx, companyId, jobId, ct);
                // An empty candidate list issues nothing: the response carries a null revision
                // number, no changes, zero counts and the job's current row version.
                var candidates = EstimateRevisionBuilder.Candidates(fresh);
                if (candidates.Count == 0)
                    // Nothing to revise.
                    return Results.Ok(new ReviseEstimateResult(
                        null, [], 0, 0, job!.RowVersion));

                // 3. The pre-revision state, per line.
                var before = await LatestSnapshotsAsync(conn, tx, jobId, null, ct);

                // Lines re-stamped after an approval whose content still matches
                // the last snapshot and whose change applies at once: keep the
                // old and the new total for the cash effect.
                var atOnce = new Dictionary<Guid, (decimal Was, decimal Now)>();
                // This baseline is read before the new revision is issued, so it holds the last
                // issued snapshot and not the one about to be written.
                foreach (var c in candidates)
                {
                    // Every condition must hold: the line is REVISED, stale after an APPROVED
                    // decision, and has a latest snapshot. Its hash must also equal the
                    // baseline's, ignoring case. A line lacking a baseline entry is skipped.
                    if (c.IssueState == "REVISED" && c.Stale
                        && c.StaleFromDecision == "APPROVED"
                        && c.Latest is not null
                        && before.TryGetValue(c.Line.LineKey, out var was)
                        && string.Equals(was.LineHash, c.Latest.LineHash,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // The taxable amount is derived as total minus VAT to match the snapshot's
                        // Taxable column; a line totalling 118 with VAT 18 gives 100.
                        var now = new LineTerms(
                            c.Line.ItemId, c.Line.Description,
                            c.Line.Qty, c.Line.UomId,
                            c.Line.Rate, c.Line.DiscPct,
                            c.Line.TaxCodeId,
                            c.Line.LineTotal - c.Line.VatAmt,
                            c.Line.LineTotal);
                        // The classifier compares the snapshot terms with the live terms, and only
                        // an at-once verdict stores the pair (snapshot total, live total) for the
                        // note.
                        if (GarageLineChanges.AppliesAtOnce(
                                GarageLineChanges.Classify(was.Terms(), now)))
                            atOnce[c.Line.LineKey] = (was.LineTotal, c.Line.LineTotal);
                    }
                }

                // 4. Issue the revision.
                var issued = await GarageEstimateService.IssueRevisionAsync(
                    conn, tx, companyId, jobId, userId, "ISSUED", reason,
                    validUntil, null, null, ct);
                revisionNo = issued.RevisionNo;

                // 5. Those lines get an explicit APPROVED row on THIS revision.
                if (atOnce.Count > 0)
                {
                    // The lines are read again after issuing, inside the same transaction, so the
                    // snapshots below are built from whatever state the issue left.
                    var reFresh = (await ServiceApprovalReader.LoadAsync(
                            conn, tx, companyId, jobId, ct))
                        .ToDictionary(s => s.Line.LineKey);
                    // Each decision sits on the new revision with approver Workshop and channel
                    // DIRECT, the same pair BuildChangesAsync filters on, so its note later shows
                    // as that line's workshop decision. DecreaseNote gets the snapshot total and
                    // the live total.
                    var inserts = atOnce.Select(kv => GarageEstimateService.Snapshot(
                            reFresh[kv.Key], issued.RevisionId, "APPROVED", "LINE",
                            job!.Currency, "Workshop", null, "DIRECT", null, null,
                            GarageLineChanges.DecreaseNote(kv.Value.Was, kv.Value.Now),
                            DateTimeOffset.UtcNow))
                        .ToList();
                    // One new Guid is passed for the whole batch of inserts, together with the
                    // shop approver.
                    await GarageEstimateService.RecordDecisionsAsync(conn, tx,
                        companyId, jobId, userId, Guid.NewGuid(),
                        inserts, null, GarageLineChanges.ShopApprover, ct);
                }

                // Only after this commit do the revision and its decisions exist for other
                // connections, including the reads below.
                await tx.CommitAsync(ct);
            }

            // Afterwards, outside the transaction: revoking superseded
            // approval links is best-effort.
            try
            {
                // This runs on the bare connection after commit; only Npgsql and
                // InvalidOperationException failures are swallowed, so other exceptions still
                // reach the caller while the revision stays issued.
                await GarageApprovalLinks.RevokeSupersededAsync(
                    conn, companyId, jobId, revisionNo, userId, ct);
            }
            catch (Exception ex) when (ex is Npgsql.NpgsqlException or InvalidOperationException)
            {
            }

            // The job is read again without a principal or lock only to return the row version the
            // revision left behind.
            var (after, _) = await GarageEstimatesApi.LoadJobAsync(
                conn, null, companyId, jobId, null, false, ct);
            var changes = await BuildChangesAsync(conn, null, companyId,
                jobId, revisionNo, ct);
            // Both counts come from the change table just built, so they reflect the committed
            // state, including the workshop decisions recorded above.
            return Results.Created(
                $"/api/v1/garage/jobs/{jobId}/estimates/{revisionNo}/changes",
                new ReviseEstimateResult(revisionNo, changes,
                    changes.Count(c => c.NeedsApproval),
                    changes.Count(c => c.AppliedNow),
                    after!.RowVersion));
        }
        catch (GarageEstimateException ex)
        {
            return GarageEstimatesApi.EstimateError(ex);
        }
        catch (PostgresException pg) when (pg.SqlState == "40P01")
        {
            // 40P01 is PostgreSQL's deadlock_detected state; it is mapped to the concurrent-update
            // response, and the transaction has not committed.
            return GarageEstimatesApi.ConcurrentUpdate();
        }
    }

    // ---------------------------------------------------------------------
    // GET /garage/jobs/{jobId}/estimates/{revisionNo}/changes
    // ---------------------------------------------------------------------

    public static async Task<IResult> ChangesAsync(
        Guid jobId, int revisionNo,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Loading the job with the caller applies the same job-level visibility as the revise
        // path, but without a lock or transaction.
        var (job, notFound) = await GarageEstimatesApi.LoadJobAsync(
            conn, null, companyId, jobId, user, forUpdate: false, ct);
        if (notFound is not null) return notFound;

        // Prove the revision belongs to THIS job.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_estimate_revision WHERE garage_job_id = @JobId AND revision_no = @N AND NOT is_deleted)",
            new { JobId = jobId, N = revisionNo }, cancellationToken: ct));
        // Without this check, the QuerySingleAsync in BuildChangesAsync would throw for a revision
        // number that does not exist on this job.
        if (!exists)
            return ApiErrors.NotFound($"Estimate S{revisionNo} of this job card was not found.");

        // A caller without the price right sees the change table WITHOUT
        // money on it: rates and totals go null.
        var canSee = GarageAccess.CanSeePrices(user);
        var rows = await BuildChangesAsync(conn, null, companyId, jobId, revisionNo, ct);
        // Quantities, descriptions and verdicts stay; only the four money fields are cleared, and
        // the response flags that prices were hidden.
        if (!canSee) rows = rows
            .Select(c => c with
            {
                OldRate = null, NewRate = null, OldTotal = null, NewTotal = null,
            })
            .ToList();

        return Results.Ok(new RevisionChangesDto(
            jobId, revisionNo,
            $"S{revisionNo}", job!.Currency,
            !canSee, rows));
    }

    /// <summary>
    /// Classifies every line of revision N against the latest snapshot of the
    /// same line in earlier revisions, resolves its approval standing, and adds
    /// the lines withdrawn since the previous issue as REMOVED.
    /// </summary>
    internal static async Task<List<RevisionChangeDto>> BuildChangesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId,
        int revisionNo, CancellationToken ct)
    {
        // QuerySingleAsync throws unless exactly one row matches, so callers must pass a revision
        // that exists; both call sites guarantee this.
        var rev = await conn.QuerySingleAsync<(Guid Id, DateTime IssuedAt)>(new CommandDefinition(
            "SELECT id AS Id, issued_at AS IssuedAt FROM garage_estimate_revision WHERE garage_job_id = @JobId AND revision_no = @N AND NOT is_deleted",
            new { JobId = jobId, N = revisionNo }, transaction: tx, cancellationToken: ct));

        // The previous revision's issue time is the cut-off for withdrawals
        // that belong to THIS revision.
        var prevIssued = await conn.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            "SELECT max(issued_at) FROM garage_estimate_revision WHERE garage_job_id = @JobId AND revision_no < @N AND NOT is_deleted",
            new { JobId = jobId, N = revisionNo }, transaction: tx, cancellationToken: ct));

        // Ordered by line_no so the change table follows the revision's own line order; removed
        // lines are appended after them.
        var mine = (await conn.QueryAsync<SnapRow>(new CommandDefinition(
            "SELECT rl.garage_line_key AS LineKey, r.revision_no AS RevisionNo, rl.item_id AS ItemId, rl.item_code AS ItemCode, rl.description AS Description,\r\n" +
            "rl.qty AS Qty, rl.uom_id AS UomId, rl.rate AS Rate, rl.disc_pct AS DiscPct, rl.tax_code_id AS TaxCodeId, rl.taxable AS Taxable,\r\n" +
            "rl.line_total AS LineTotal, rl.garage_line_hash AS LineHash\r\n" +
            "FROM garage_estimate_revision_line rl\r\n" +
            "JOIN garage_estimate_revision r ON r.id = rl.revision_id\r\n" +
            "WHERE rl.revision_id = @RevisionId AND NOT rl.is_deleted\r\n" +
            "ORDER BY rl.line_no",
            new { RevisionId = rev.Id },
            transaction: tx, cancellationToken: ct))).ToList();

        // Passing revisionNo makes the baseline strictly earlier revisions, so a line first added
        // in this revision has no entry and is classified with a null old side.
        var before = await LatestSnapshotsAsync(conn, tx, jobId, revisionNo, ct);

        // Current state per line, keyed like the snapshots; it can differ from this revision when
        // the job was edited after issuing.
        var states = (await ServiceApprovalReader.LoadAsync(
                conn, tx, companyId, jobId, ct))
            .ToDictionary(s => s.Line.LineKey);

        // Latest workshop approval note per line on this revision.
        var decided = (await conn.QueryAsync<(Guid LineKey, string Note)>(new CommandDefinition(
            "SELECT garage_line_key AS LineKey, note AS Note FROM garage_line_approval\r\nWHERE garage_job_id = @JobId AND revision_id = @RevisionId AND approver_name = @Shop AND channel = 'DIRECT' AND NOT is_deleted\r\nORDER BY recorded_at DESC",
            new { JobId = jobId, RevisionId = rev.Id, Shop = "Workshop" },
            transaction: tx, cancellationToken: ct)))
            .GroupBy(x => x.LineKey)
            .ToDictionary(g => g.Key, g => g.First().Note);

        var result = new List<RevisionChangeDto>();

        foreach (var m in mine)
        {
            before.TryGetValue(m.LineKey, out var was);
            var verdict = GarageLineChanges.Classify(was?.Terms(), m.Terms());
            states.TryGetValue(m.LineKey, out var st);
            // A workshop decision on this revision marks the line as already settled, and its note
            // becomes the reference.
            var pending = decided.TryGetValue(m.LineKey, out var ref_);
            // A line asks for approval only when the workshop has not decided it, the live state
            // is PENDING and the live hash still equals this revision's. A line edited after the
            // issue therefore stops raising here.
            var raise = !pending && st is not null
                && st.Decision == "PENDING"
                && st.CurrentHash == m.LineHash;

            result.Add(new RevisionChangeDto(
                m.LineKey, verdict,
                m.Description ?? "", m.ItemCode,
                was?.Qty, m.Qty, was?.Rate, m.Rate,
                was?.LineTotal, m.LineTotal,
                raise, pending, pending ? ref_ : null));
        }

        // Lines withdrawn since the previous issue and not re-decided since:
        // REMOVED, unless the line was never issued to the customer.
        var removed = (await conn.QueryAsync<RemovedRow>(new CommandDefinition(
                "SELECT a.garage_line_key AS LineKey, a.note AS Note\r\n" +
                "FROM garage_line_approval a\r\n" +
                "WHERE a.garage_job_id = @JobId AND a.decision = 'WITHDRAWN' AND NOT a.is_deleted\r\n" +
                "  AND a.recorded_at > COALESCE(@PrevIssued::timestamptz, '-infinity'::timestamptz) AND a.recorded_at <= @IssuedAt::timestamptz\r\n" +
                "  AND NOT EXISTS (SELECT 1 FROM garage_line_approval n WHERE n.garage_job_id = a.garage_job_id AND n.garage_line_key = a.garage_line_key\r\n" +
                "                  AND n.recorded_at > a.recorded_at AND NOT n.is_deleted)",
                new { JobId = jobId, PrevIssued = prevIssued is { } p ? DateTime.SpecifyKind(p, DateTimeKind.Utc) : (DateTime?)null, IssuedAt = DateTime.SpecifyKind(rev.IssuedAt, DateTimeKind.Utc) },
                transaction: tx, cancellationToken: ct)))
            .ToList();

        foreach (var r in removed)
        {
            // A withdrawn line that is back in this revision is already listed above.
            if (mine.Any(m => m.LineKey == r.LineKey)) continue; // restored + still present
            states.TryGetValue(r.LineKey, out var st);
            before.TryGetValue(r.LineKey, out var was);
            // A line with no earlier snapshot that is still unissued was never shown to the
            // customer, so it is not reported as removed.
            if (was is null && st?.IssueState == "UNISSUED")
                continue; // never sold
            // New-side fields are null, the row counts as settled with no approval needed, and the
            // cleaned note is used, falling back to the raw note when cleaning yields null.
            result.Add(new RevisionChangeDto(
                r.LineKey, "REMOVED",
                st?.Line.DisplayDescription ?? was?.Description ?? "",
                st?.Line.ItemCode ?? was?.ItemCode,
                was?.Qty, null, was?.Rate, null, was?.LineTotal, null,
                false, true, GarageApprovalProof.CleanNote(r.Note) ?? r.Note));
        }

        return result;
    }

    // ---------------------------------------------------------------------
    // private plumbing
    // ---------------------------------------------------------------------

    private sealed class SnapRow
    {
        public Guid LineKey { get; set; }
        public int RevisionNo { get; set; }
        public Guid? ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? Description { get; set; }
        public decimal Qty { get; set; }
        public Guid? UomId { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public Guid? TaxCodeId { get; set; }
        /// <summary>
        /// Amount before tax, which ReviseAsync derives for live lines as total minus VAT.
        /// </summary>
        public decimal Taxable { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>
        /// Compared case-insensitively with live hashes to tell whether a line still matches its
        /// snapshot.
        /// </summary>
        public string LineHash { get; set; } = "";

        /// <summary>
        /// Builds the same shape the classifier receives for live lines, so snapshot and live terms
        /// compare field by field.
        /// </summary>
        public LineTerms Terms() => new(ItemId, Description, Qty, UomId, Rate,
            DiscPct, TaxCodeId, Taxable, LineTotal);
    }

    /// <summary>
    /// One withdrawal from the approval table, keyed by line, with its note.
    /// </summary>
    private sealed class RemovedRow
    {
        public Guid LineKey { get; set; }
        public string? Note { get; set; }
    }
}
