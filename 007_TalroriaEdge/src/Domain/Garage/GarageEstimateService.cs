/*
 * Issues numbered estimate revisions for a garage job card, records per-line customer decisions,
 * and auto-approves lines carried over from a converted quotation. IssueRevisionAsync loads line
 * states through ServiceApprovalReader, checks any chosen line keys, builds a draft with
 * EstimateRevisionBuilder, allocates the next revision number and writes the header and line rows.
 * Decision rows are shaped by Snapshot and written by RecordDecisionsAsync, which raises a
 * notification when a row is APPROVED. EnsureQuoteRevisionAsync chains these: it issues the first
 * revision with the quote-converted basis, then records approvals for lines still matching the
 * quotation. Every method runs on the caller's connection and transaction and leaves commit or
 * rollback to the caller.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>Shared machinery of the garage estimate-approval loop: issue an estimate revision (Issue-to-customer / Issue more / download all must produce byte-identical numbers), record decisions with their snapshot rows, and the auto-approval rule of a converted quotation.</summary>
public static class GarageEstimateService
{
    /// <summary>
    /// Basis strings stored in the basis column of a revision row; BasisQuoteConverted is the one
    /// this class passes itself, when a quotation's lines seed the first revision.
    /// </summary>
    public const string BasisIssued = "ISSUED";
    public const string BasisQuoteConverted = "QUOTE_CONVERTED";
    public const string BasisAutoOnApproval = "AUTO_ON_APPROVAL";

    /// <summary>Freeze the builder's draft as the next revision: read lines + units + tax codes + job money inside this transaction, fix every money figure, and insert the revision row and its lines. Everything between here and the response uses these stored numbers (brief hash-scope rule).</summary>
    public static async Task<IssuedRevision> IssueRevisionAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, Guid userId, string basis, string? reason,
        DateOnly? validUntil, IReadOnlyCollection<Guid>? onlyKeys, Guid? sourceQuoteId, CancellationToken ct)
    {
        // States are read inside the same transaction as the inserts, so the key checks, the draft
        // and the stored rows all see one consistent view of the job card.
        var states = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct);

        // A null onlyKeys issues every candidate line; a non-null set restricts the draft to those
        // keys after each one passes the two checks below.
        if (onlyKeys is not null)
        {
            // "Issue more" picked specific lines: each must exist, and must not duplicate an unchanged
            // line of an earlier revision (that line is not what was issued — the customer can already act on it).
            var allKeys = states.Where(s => s.IsJobCardLine).Select(s => s.Line.LineKey).ToHashSet();
            // Candidates with no key filter yields every line eligible for issue on the whole
            // card. A key present in allKeys but missing here is a line already issued with
            // unchanged terms.
            var unstamped = EstimateRevisionBuilder.Candidates(states, null).Select(s => s.Line.LineKey).ToHashSet();
            foreach (var k in onlyKeys)
            {
                // Existence is tested first, because an unknown key is also absent from unstamped
                // and would otherwise be misreported as LINE_ALREADY_ISSUED.
                if (!allKeys.Contains(k))
                {
                    // The first bad key aborts the call with HTTP-style status 422, before
                    // anything has been written.
                    throw new GarageEstimateException("LINE_NOT_FOUND", $"lineKeys: '{k}' is not a line of this job card.", 422);
                }
                if (!unstamped.Contains(k))
                {
                    throw new GarageEstimateException("LINE_ALREADY_ISSUED",
                        $"lineKeys: '{k}' was already issued unchanged; only new or changed lines can be issued.", 422);
                }
            }
        }

        var draft = EstimateRevisionBuilder.Build(states, onlyKeys);
        // Checked before a revision number is allocated, so an empty revision row is never
        // inserted.
        if (draft.Lines.Count == 0)
        {
            throw new GarageEstimateException("NOTHING_TO_ISSUE",
                "Nothing to issue: every line of this job card is already in an issued estimate unchanged.", 422);
        }

        // With no revisions MAX is NULL, so the result is -1 + 1 = 0; with revisions 0 and 1
        // already stored it returns 2. No lock is taken here; the unique index on insert settles
        // races.
        var revisionNo = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(MAX(revision_no), -1) + 1 FROM garage_estimate_revision WHERE garage_job_id = @JobId",
            new { JobId = jobId }, tx, cancellationToken: ct));

        // A blank or whitespace-only reason counts as absent; any other reason is stored trimmed.
        var cleanReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        // Revision 0, the first estimate, may omit a reason; S1 and later need one. Example:
        // revisionNo 2 with reason "   " gives REASON_REQUIRED naming S2.
        if (revisionNo >= 1 && cleanReason is null)
        {
            throw new GarageEstimateException("REASON_REQUIRED",
                $"reason is required for an additional quotation (S{revisionNo}), e.g. \"Found during work\".", 422);
        }

        // QuerySingleAsync throws when no doc row matches this job and company. The header values
        // are copied onto the revision so it records the document number, amendment and currency
        // it was priced under.
        var head = await conn.QuerySingleAsync<JobHeadRow>(new CommandDefinition(
            """
            SELECT doc_no AS DocNo, amend_seq AS AmendSeq, currency AS Currency, fx_rate AS FxRate
            FROM doc WHERE id = @JobId AND company_id = @CompanyId
            """, new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));

        // The revision is composed from the current content, so its audit link hashes that content
        // just as the approval/acceptance pages do — anything that changed since surfaces later as drift.
        var payloadHash = await DocContentHash.ComputeAsync(conn, tx, companyId, jobId, ct);

        // MAX(revision_no)+1 plus UNIQUE (garage_job_id, revision_no) serializes concurrent issues. A loser
        // collides on that index: ROLLBACK TO undoes only the insert attempt and the race is reported.
        var revisionId = Guid.Empty;
        // Only the header insert sits inside the savepoint; the line inserts below are outside it
        // and their failures propagate unchanged.
        try
        {
            // In PostgreSQL a failed statement aborts the whole transaction; the savepoint lets a
            // unique violation be undone without losing the caller's earlier work.
            await conn.ExecuteAsync(new CommandDefinition(
                "SAVEPOINT garage_issue_revision", transaction: tx, cancellationToken: ct));

            // Kind is ESTIMATE for revision 0 and ADDITIONAL after that. The money totals come
            // straight from the draft, so the stored figures equal the ones returned. A null
            // validUntil lets the database default to talroria_local_today() + 15; a given date is
            // sent as an invariant yyyy-MM-dd string and cast to date.
            revisionId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO garage_estimate_revision
                  (company_id, garage_job_id, revision_no, kind, basis, source_quote_id, job_doc_no, job_amend_seq,
                   currency, fx_rate, line_count, total_taxable, total_vat, total_incl_vat, prior_approved_incl_vat,
                   running_incl_vat, reason, valid_until, payload_hash, issued_by, updated_by)
                VALUES
                  (@CompanyId, @JobId, @RevisionNo, @Kind, @Basis, @SourceQuoteId, @JobDocNo, @JobAmendSeq,
                   @Currency, @FxRate, @LineCount, @TotalTaxable, @TotalVat, @TotalInclVat, @PriorApproved,
                   @Running, @Reason, COALESCE(@ValidUntil::date, talroria_local_today() + 15), @PayloadHash, @UserId, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    JobId = jobId,
                    RevisionNo = revisionNo,
                    Kind = revisionNo == 0 ? "ESTIMATE" : "ADDITIONAL",
                    Basis = basis,
                    SourceQuoteId = sourceQuoteId,
                    JobDocNo = head.DocNo,
                    JobAmendSeq = head.AmendSeq,
                    Currency = head.Currency,
                    FxRate = head.FxRate,
                    LineCount = draft.Lines.Count,
                    TotalTaxable = draft.TotalTaxable,
                    TotalVat = draft.TotalVat,
                    TotalInclVat = draft.TotalInclVat,
                    PriorApproved = draft.PriorApprovedInclVat,
                    Running = draft.RunningInclVat,
                    Reason = cleanReason,
                    ValidUntil = validUntil?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    PayloadHash = payloadHash,
                    UserId = userId,
                }, tx, cancellationToken: ct));

            // Releasing keeps the inserted header and drops the savepoint, so the name can be
            // reused by a later call on the same transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                "RELEASE SAVEPOINT garage_issue_revision", transaction: tx, cancellationToken: ct));
        }
        catch (PostgresException pe) when (pe.SqlState == PostgresErrorCodes.UniqueViolation)   // 23505
        {
            // Rolling back to the savepoint returns the transaction to a usable state before the
            // 409 is thrown, leaving the caller free to roll back or continue.
            await conn.ExecuteAsync(new CommandDefinition(
                "ROLLBACK TO SAVEPOINT garage_issue_revision", transaction: tx, cancellationToken: ct));
            throw new GarageEstimateException("REVISION_RACE",
                $"S{revisionNo} of this job card was issued by someone else a moment ago. Reload and try again.", 409);
        }

        // Lines are written after the header so revisionId is known. Taxable and ChangeKind come
        // from the draft entry; the remaining terms come from the loaded line, and CurrentHash is
        // stored as the line hash that later decisions compare against.
        foreach (var l in draft.Lines)
        {
            var line = l.State.Line;
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO garage_estimate_revision_line
                  (company_id, revision_id, garage_job_id, garage_line_key, doc_line_id, change_kind, line_no, item_id,
                   item_code, description, qty, uom_id, uom_code, rate, disc_pct, disc_amt, tax_code_id, tax_code,
                   taxable, vat_amt, line_total, garage_line_hash, updated_by)
                VALUES
                  (@CompanyId, @RevisionId, @JobId, @LineKey, @DocLineId, @ChangeKind, @LineNo, @ItemId,
                   @ItemCode, @Description, @Qty, @UomId, @UomCode, @Rate, @DiscPct, @DiscAmt, @TaxCodeId, @TaxCode,
                   @Taxable, @VatAmt, @LineTotal, @LineHash, @UserId)
                """,
                new
                {
                    CompanyId = companyId,
                    RevisionId = revisionId,
                    JobId = jobId,
                    LineKey = line.LineKey,
                    DocLineId = line.DocLineId,
                    ChangeKind = l.ChangeKind,
                    LineNo = line.LineNo,
                    ItemId = line.ItemId,
                    ItemCode = line.ItemCode,
                    Description = line.DisplayDescription,
                    Qty = line.Qty,
                    UomId = line.UomId,
                    UomCode = line.UomCode,
                    Rate = line.Rate,
                    DiscPct = line.DiscPct,
                    DiscAmt = line.DiscAmt,
                    TaxCodeId = line.TaxCodeId,
                    TaxCode = line.TaxCode,
                    Taxable = l.Taxable,
                    VatAmt = line.VatAmt,
                    LineTotal = line.LineTotal,
                    LineHash = l.State.CurrentHash,
                    UserId = userId,
                }, tx, cancellationToken: ct));
        }

        // The draft is returned with the id so the caller can build its response from the same
        // computed figures that were stored.
        return new IssuedRevision(revisionId, revisionNo, draft);
    }

    /// <summary>Insert decision rows and, for APPROVED ones, raise the customer-approved notification. <paramref name="batchId"/> groups one decider's rows together.</summary>
    public static async Task RecordDecisionsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, Guid userId, Guid batchId, IReadOnlyList<DecisionInsert> rows,
        string? idempotencyKey, string payloadHash, CancellationToken ct)
    {
        // One insert per row; all rows share the batch id, idempotency key and payload hash. An
        // empty list inserts nothing and raises no notification.
        foreach (var r in rows)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO garage_line_approval
                  (company_id, garage_job_id, doc_id, garage_line_key, revision_id, batch_key, decision, basis,
                   item_id, description, qty, uom_id, rate, disc_pct, tax_code_id, vat_amt, line_total, currency,
                   garage_line_hash, approver_name, approver_phone, channel, evidence_attachment_id, evidence_doc_id,
                   note, decided_at, recorded_by, idempotency_key, payload_hash, updated_by)
                VALUES
                  (@CompanyId, @JobId, @DocId, @LineKey, @RevisionId, @BatchId, @Decision, @Basis,
                   @ItemId, @Description, @Qty, @UomId, @Rate, @DiscPct, @TaxCodeId, @VatAmt, @LineTotal, @Currency,
                   @LineHash, @ApproverName, @ApproverPhone, @Channel, @EvidenceAttachmentId, @EvidenceDocId,
                   @Note, @DecidedAt, @UserId, @IdempotencyKey, @PayloadHash, @UserId)
                """,
                new
                {
                    CompanyId = companyId,
                    JobId = jobId,
                    r.DocId,
                    r.LineKey,
                    r.RevisionId,
                    BatchId = batchId,
                    r.Decision,
                    r.Basis,
                    r.ItemId,
                    r.Description,
                    r.Qty,
                    r.UomId,
                    r.Rate,
                    r.DiscPct,
                    r.TaxCodeId,
                    r.VatAmt,
                    r.LineTotal,
                    r.Currency,
                    r.LineHash,
                    r.ApproverName,
                    r.ApproverPhone,
                    r.Channel,
                    r.EvidenceAttachmentId,
                    r.EvidenceDocId,
                    r.Note,
                    DecidedAt = r.DecidedAt.UtcDateTime,
                    UserId = userId,
                    IdempotencyKey = idempotencyKey,
                    PayloadHash = payloadHash,
                }, tx, cancellationToken: ct));
        }

        // One notification per call, however many rows are APPROVED, and only after every insert
        // has succeeded.
        if (rows.Any(r => r.Decision == "APPROVED"))
        {
            await GarageNotify.RaiseAsync(conn, tx, companyId, jobId, userId, "garage.customer_approved", null, null, ct);
        }
    }

    /// <summary>Snapshot a line's current approvable terms + hash + money into a <see cref="DecisionInsert"/> (date-instant rule: <paramref name="decidedAt"/> is the caller's trusted instant for this basis).</summary>
    public static DecisionInsert Snapshot(ServiceLineState s, Guid? revisionId, string decision, string basis,
        string currency, string? approverName, string? approverPhone, string channel, Guid? evidenceAttachmentId,
        Guid? evidenceDocId, string? note, DateTimeOffset decidedAt)
    {
        // Terms come from the line and the hash from the state, while currency is supplied by the
        // caller rather than read from the line.
        var l = s.Line;
        return new DecisionInsert(l.DocId, l.LineKey, revisionId, decision, basis, l.ItemId, l.DisplayDescription,
            l.Qty, l.UomId, l.Rate, l.DiscPct, l.TaxCodeId, l.VatAmt, l.LineTotal, currency, s.CurrentHash,
            approverName, approverPhone, channel, evidenceAttachmentId, evidenceDocId, note, decidedAt);
    }

    /// <summary>The newest live revision of the job that carries the given line key, or null when none does.</summary>
    public static async Task<Guid?> LatestRevisionForKeyAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, Guid lineKey, CancellationToken ct)
    {
        // Soft-deleted revisions and revision lines are skipped, and the highest revision number
        // wins. Example: a key issued in S0 and again in S2 returns S2's id; a key never issued
        // returns null.
        return await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT r.id FROM garage_estimate_revision_line rl
            JOIN garage_estimate_revision r ON r.id = rl.revision_id AND NOT r.is_deleted
            WHERE rl.garage_job_id = @JobId AND rl.garage_line_key = @LineKey AND NOT rl.is_deleted
            ORDER BY r.revision_no DESC LIMIT 1
            """, new { JobId = jobId, LineKey = lineKey }, tx, cancellationToken: ct));
    }

    /// <summary>Auto-approval rule: when a job card without revisions converts a quotation, issue its first revision and snapshot APPROVED/QUOTE_ACCEPTED for every converted line whose terms still match the quotation, attributed to the quotation's customer.</summary>
    public static async Task EnsureQuoteRevisionAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, Guid userId, CancellationToken ct)
    {
        // Translates GarageEstimateException into TalroriaPostingException with the same code and
        // message, so posting callers see one exception type; any other exception passes through
        // unchanged.
        try
        {
            await EnsureQuoteRevisionCoreAsync(conn, tx, companyId, jobId, userId, ct);
        }
        catch (GarageEstimateException ex)
        {
            throw new TalroriaPostingException(ex.Code, ex.Message);
        }
    }

    private static async Task EnsureQuoteRevisionCoreAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, Guid userId, CancellationToken ct)
    {
        // The query has no is_deleted filter, so any revision row for the job, soft-deleted or
        // not, stops the auto-approval.
        var hasRevisions = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_estimate_revision WHERE garage_job_id = @JobId)",
            new { JobId = jobId }, tx, cancellationToken: ct));
        if (hasRevisions)
        {
            return;   // the job card already went out as an estimate
        }

        // The first quotation-sourced row names the source quotation.
        var sources = (await conn.QueryAsync<QuoteSourceRow>(new CommandDefinition(
            """
            SELECT l.id AS JcLineId, sd.id AS QuoteId, sd.doc_no AS QuoteNo,
                   sl.item_id AS ItemId, COALESCE(NULLIF(btrim(sl.description), ''), i.name, '') AS Description,
                   sl.qty AS Qty, sl.uom_id AS UomId, sl.rate AS Rate, sl.disc_pct AS DiscPct, sl.tax_code_id AS TaxCodeId,
                   sd.currency AS Currency, sd.extra->>'quoteStatus' AS QuoteStatus
            FROM doc_line l
            JOIN doc_line sl ON sl.id = l.ref_line_id
            JOIN doc sd ON sd.id = sl.doc_id AND sd.doc_type = 'SQ' AND sd.company_id = @CompanyId AND NOT sd.is_deleted
            LEFT JOIN item i ON i.id = sl.item_id
            WHERE l.doc_id = @JobId AND NOT l.is_deleted
            ORDER BY l.line_no
            """, new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct))).AsList();

        // Rows exist only for job-card lines whose ref_line_id points at a line of a non-deleted
        // SQ document of this company; none means nothing came from a quotation.
        if (sources.Count == 0)
        {
            return;
        }

        // The quotation is taken from the lowest-numbered sourced line; the hash comparison below
        // still covers every sourced line, and all approvals cite this quotation.
        var quoteId = sources[0].QuoteId;
        var quoteNo = sources[0].QuoteNo;
        // The status is read from the quotation's extra JSON under quoteStatus and compared
        // case-insensitively, so "lost" and "LOST" both block.
        if (string.Equals(sources[0].QuoteStatus, "LOST", StringComparison.OrdinalIgnoreCase))
        {
            throw new TalroriaPostingException("QUOTE_LOST",
                $"Quotation {quoteNo} is marked lost; a job card cannot be submitted against it.");
        }

        // Looks for another live job card in SUBMITTED or AMENDED status linked to the same
        // quotation through doc_source_link; the earliest by date, then number, is reported.
        var otherJob = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT j.doc_no FROM doc j
            WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND j.id <> @JobId AND NOT j.is_deleted
              AND j.status IN ('SUBMITTED','AMENDED')
              AND EXISTS (SELECT 1 FROM doc_source_link sl
                          WHERE sl.doc_id = j.id AND sl.source_doc_id = @QuoteId AND NOT sl.is_deleted)
            ORDER BY j.doc_date, j.doc_no
            LIMIT 1
            """, new { CompanyId = companyId, JobId = jobId, QuoteId = quoteId }, tx, cancellationToken: ct));
        if (otherJob is not null)
        {
            throw new TalroriaPostingException("QUOTE_ALREADY_CONVERTED",
                $"Quotation {quoteNo} is already the estimate of job card {otherJob}; cancel that job card or remove the quotation lines first.");
        }

        // A null reason is accepted because no revisions existed, so this issue gets revision
        // number 0; null onlyKeys issues every candidate line.
        var issued = await IssueRevisionAsync(conn, tx, companyId, jobId, userId,
            basis: BasisQuoteConverted, reason: null, validUntil: null, onlyKeys: null, sourceQuoteId: quoteId, ct);

        // Name falls back from the quotation's party to the job's party to 'Customer'. For each
        // party the phone prefers a mobile with at least 7 digits, then a non-empty phone, then
        // any non-empty mobile, quotation party first. Example: mobile "12-34" has 4 digits, so a
        // non-empty phone is used.
        var approver = await conn.QuerySingleAsync<ApproverRow>(new CommandDefinition(
            """
            SELECT COALESCE(NULLIF(btrim(qp.name), ''), NULLIF(btrim(jp.name), ''), 'Customer') AS Name,
                   COALESCE(COALESCE(CASE WHEN length(regexp_replace(COALESCE(qp.mobile, ''), '[^0-9]', '', 'g')) >= 7 THEN qp.mobile END, NULLIF(qp.phone, ''), NULLIF(qp.mobile, '')), COALESCE(CASE WHEN length(regexp_replace(COALESCE(jp.mobile, ''), '[^0-9]', '', 'g')) >= 7 THEN jp.mobile END, NULLIF(jp.phone, ''), NULLIF(jp.mobile, ''))) AS Phone
            FROM doc j
            JOIN doc q ON q.id = @QuoteId
            LEFT JOIN party qp ON qp.id = q.party_id
            LEFT JOIN party jp ON jp.id = j.party_id
            WHERE j.id = @JobId
            """, new { JobId = jobId, QuoteId = quoteId }, tx, cancellationToken: ct));

        // The job card's currency is recorded on decision rows; a null result becomes an empty
        // string.
        var currency = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT currency FROM doc WHERE id = @JobId", new { JobId = jobId }, tx, cancellationToken: ct)) ?? "";

        // Keyed by job-card line id; each job-card line has a single ref_line_id, so it appears at
        // most once.
        var byJcLine = sources.ToDictionary(s => s.JcLineId);
        // One instant is shared by every auto-approval row of this conversion.
        var decidedAt = DateTimeOffset.UtcNow;
        var cascadeRows = new List<DecisionInsert>();

        // A converted line whose terms still hash the same as its quotation line counts as accepted
        // by the quotation's customer.
        foreach (var l in issued.Draft.Lines)
        {
            // Recomputes the hash from the quotation line's terms and currency and compares it
            // ordinally with the job line's current hash. Any edit after conversion, such as a
            // changed quantity or rate, gives a different hash and the line is left without an
            // automatic decision.
            if (byJcLine.TryGetValue(l.State.Line.DocLineId, out var src)
                && string.Equals(
                    ServiceLineHash.Compute(new ServiceLineTerms(src.ItemId, src.Description, src.Qty, src.UomId,
                        src.Rate, src.DiscPct, src.TaxCodeId, src.Currency)),
                    l.State.CurrentHash, StringComparison.Ordinal))
            {
                // Each row is attributed to the quotation's customer over the IN_PERSON channel,
                // with the quotation as evidence document and a note naming its number.
                cascadeRows.Add(Snapshot(l.State, issued.RevisionId, "APPROVED",
                    "QUOTE_ACCEPTED", currency, approver.Name ?? "Customer", approver.Phone, "IN_PERSON",
                    null, quoteId, "Accepted quotation " + quoteNo, decidedAt));
            }
        }

        // A fresh batch id groups these rows; no idempotency key is passed and the payload hash is
        // an empty string.
        if (cascadeRows.Count > 0)
        {
            await RecordDecisionsAsync(conn, tx, companyId, jobId, userId, Guid.NewGuid(), cascadeRows, null, "", ct);
        }
    }

    /// <summary>Store each line's recomputed hash in doc_line.garage_line_hash wherever the stored value differs.</summary>
    public static async Task StampLineHashesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, CancellationToken ct)
    {
        // States are recomputed in this transaction so the stamped hashes match the terms as they
        // stand at this point.
        var states = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct);
        foreach (var s in states)
        {
            // A plain string comparison, so a null stamped hash differs from any computed hash and
            // gets written; lines already matching cause no update.
            if (s.Line.StampedHash != s.CurrentHash)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc_line SET garage_line_hash = @Hash WHERE id = @Id",
                    new { Hash = s.CurrentHash, Id = s.Line.DocLineId }, tx, cancellationToken: ct));
            }
        }
    }

    /// <summary>
    /// Dapper fills this by the column aliases of the doc header query; string properties default
    /// to empty.
    /// </summary>
    private sealed class JobHeadRow
    {
        public string DocNo { get; set; } = "";
        public int AmendSeq { get; set; }
        public string Currency { get; set; } = "";
        public decimal FxRate { get; set; }
    }

    /// <summary>
    /// One row per job-card line sourced from a quotation line. Description falls back from the
    /// trimmed quotation text to the item name to an empty string.
    /// </summary>
    private sealed class QuoteSourceRow
    {
        public Guid JcLineId { get; set; }
        public Guid QuoteId { get; set; }
        public string QuoteNo { get; set; } = "";
        public Guid? ItemId { get; set; }
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public Guid? UomId { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public Guid? TaxCodeId { get; set; }
        public string Currency { get; set; } = "";
        public string? QuoteStatus { get; set; }
    }

    /// <summary>
    /// Both fields are nullable because the phone can resolve to null when no party has a usable
    /// number.
    /// </summary>
    private sealed class ApproverRow
    {
        public string? Name { get; set; }
        public string? Phone { get; set; }
    }
}
