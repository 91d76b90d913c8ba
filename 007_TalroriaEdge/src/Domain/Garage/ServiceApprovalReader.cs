using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Reads a job's estimate lines together with their revision snapshots and approval decisions.
///
/// Reads ride the caller's tx, so rows the caller has written but not yet committed are visible.
/// </summary>
public static class ServiceApprovalReader
{
    /// <summary>
    /// Loads the ordered lines of a job together with its revision snapshot and decision history.
    /// The job card supplies its own lines, and each submitted or amended estimate posted against the
    /// job supplies its own; revision snapshots apply to job card lines only.
    ///
    /// A convenience read for single-job callers. Batch callers use <see cref="LoadManyAsync"/>.
    /// </summary>
    public static async Task<IReadOnlyList<ServiceLineState>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var byJob = await LoadManyAsync(conn, tx, companyId, new[] { jobId }, ct);
        // An unknown job still gets an entry from LoadManyAsync, so the fallback to an empty array
        // matters only when the job key is missing altogether.
        return byJob.TryGetValue(jobId, out var states) ? states : Array.Empty<ServiceLineState>();
    }

    /// Three round trips regardless of the job count. The queries filter with <c>= ANY(@JobIds)</c>
    /// and partition by job in memory instead of holding one result set per job open at a time.
    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyList<ServiceLineState>>> LoadManyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, IReadOnlyCollection<Guid> jobIds,
        CancellationToken ct)
    {
        var result = new Dictionary<Guid, IReadOnlyList<ServiceLineState>>();
        // Empty input returns an empty dictionary without touching the database.
        if (jobIds.Count == 0) return result;

        // A job card is its own job, so COALESCE falls back to the document id when garage_job_id
        // is empty. The ORDER BY puts the job card's lines before any estimate's, then estimates
        // by date and number, and the per-job grouping below relies on rows of one job arriving
        // together.
        const string linesSql = @"SELECT COALESCE(d.garage_job_id, d.id) AS JobId, d.id AS DocId, d.doc_type AS DocType, d.doc_no AS DocNo,
       l.id AS DocLineId, l.line_no AS LineNo, COALESCE(l.garage_line_key, l.id) AS LineKey,
       l.garage_line_hash AS StampedHash, l.item_id AS ItemId, i.code AS ItemCode,
       COALESCE(l.description, '') AS Description,   -- stored only: the hash never reads the item master
       l.qty AS Qty, l.uom_id AS UomId, u.code AS UomCode, l.rate AS Rate, l.disc_pct AS DiscPct,
       l.disc_amt AS DiscAmt, l.tax_code_id AS TaxCodeId, t.code AS TaxCode,
       l.vat_amt AS VatAmt, l.line_total AS LineTotal, l.consumed_qty AS ConsumedQty, l.ref_line_id AS RefLineId,
       i.name AS ItemName, d.currency AS Currency, i.item_type AS ItemType,
       ig.code AS ItemGroupCode, (i.extra->'garage')::text AS ItemGarageJson
FROM doc d
JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
LEFT JOIN item i ON i.id = l.item_id
LEFT JOIN item_group ig ON ig.id = i.group_id
LEFT JOIN uom u ON u.id = l.uom_id
LEFT JOIN tax_code t ON t.id = l.tax_code_id
WHERE d.company_id = @CompanyId AND NOT d.is_deleted
  AND (   (d.doc_type = 'JC'  AND d.id = ANY(@JobIds))
       OR (d.doc_type = 'AWV' AND d.garage_job_id = ANY(@JobIds) AND d.status IN ('SUBMITTED','AMENDED')))
ORDER BY JobId, (d.doc_type = 'JC') DESC, d.doc_date, d.doc_no, l.line_no";

        // Soft-deleted revisions and soft-deleted revision lines are both left out, so a line
        // removed from a revision has no snapshot for that revision.
        const string snapshotsSql = @"SELECT r.garage_job_id AS JobId, r.id AS RevisionId, r.revision_no AS RevisionNo,
       rl.garage_line_key AS LineKey, rl.garage_line_hash AS LineHash, rl.change_kind AS ChangeKind
FROM garage_estimate_revision_line rl
JOIN garage_estimate_revision r ON r.id = rl.revision_id AND NOT r.is_deleted
WHERE r.company_id = @CompanyId AND r.garage_job_id = ANY(@JobIds) AND NOT rl.is_deleted
ORDER BY r.garage_job_id, rl.garage_line_key, r.revision_no";

        // Rows are filtered by job but grouped by document id, so decisions for an estimate reach
        // the estimate's own lines.
        const string decisionsSql = DecisionSelect + @"
WHERE a.company_id = @CompanyId AND a.garage_job_id = ANY(@JobIds) AND NOT a.is_deleted
ORDER BY a.doc_id, a.garage_line_key, a.recorded_at DESC, a.id DESC";

        // Duplicate ids are removed here, and the same array seeds the empty entries at the end,
        // so each requested job appears exactly once in the result.
        var args = new { CompanyId = companyId, JobIds = jobIds.Distinct().ToArray() };
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            linesSql, args, tx, cancellationToken: ct))).AsList();
        var snapshots = (await conn.QueryAsync<SnapshotDbRow>(new CommandDefinition(
            snapshotsSql, args, tx, cancellationToken: ct))).AsList();
        var decisions = (await conn.QueryAsync<DecisionDbRow>(new CommandDefinition(
            decisionsSql, args, tx, cancellationToken: ct))).AsList();

        // Each group keeps the query's order, ascending revision number, so the resolver receives
        // a line's snapshots oldest first.
        var snapshotsByLine = snapshots.GroupBy(s => (s.JobId, s.LineKey))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<SnapshotRow>)g.Select(s => s.ToRecord()).ToList());
        // Each group keeps the query's order, newest recorded first with id breaking a clock tie,
        // which is the reverse of the order HistoryAsync returns.
        var decisionsByLine = decisions.GroupBy(d => (d.DocId, d.LineKey))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DecisionRow>)g.Select(d => d.ToRecord()).ToList());

        foreach (var job in lines.GroupBy(l => l.JobId))
        {
            var states = new List<ServiceLineState>();
            foreach (var row in job)
            {
                var record = row.ToRecord();
                // Revision snapshots are keyed by job and line key, so only job card lines take
                // them; an estimate line sharing a key would otherwise inherit the job card's
                // history.
                var historic = record.DocType == "JC"
                    && snapshotsByLine.TryGetValue((record.JobId, record.LineKey), out var snap)
                        ? snap : Array.Empty<SnapshotRow>();
                // Decisions are keyed by document and line key, not job, so the same line key on
                // the job card and on an estimate keeps two separate histories.
                var recorded = decisionsByLine.TryGetValue((record.DocId, record.LineKey), out var dec)
                    ? dec : Array.Empty<DecisionRow>();
                states.Add(ServiceLineStateResolver.Resolve(record, historic, recorded));
            }
            result[job.Key] = states;
        }

        // Jobs with no lines still get an entry — the caller should not have to know that an empty
        // estimate produces no rows.
        foreach (var empty in args.JobIds) result.TryAdd(empty, Array.Empty<ServiceLineState>());

        return result;
    }

    /// <summary>
    /// Whether the job named by <paramref name="jobIdExpr"/> — a SQL expression written in the
    /// caller's path, not a value — is billed by a submitted or amended sales invoice, either
    /// directly or through a source link. Excess invoices of an insurance claim do not count.
    /// </summary>
    public static string BilledPredicate(string jobIdExpr) => $"EXISTS (SELECT 1 {BillingDocsOf(jobIdExpr)})";

    public static string BillingDocsOf(string jobIdExpr) =>
        $@"FROM doc bc
WHERE bc.company_id = @CompanyId AND bc.doc_type = 'SI' AND bc.status IN ('SUBMITTED','AMENDED')
  AND NOT bc.is_deleted
  AND NOT EXISTS (SELECT 1 FROM garage_insurance_claim xc WHERE xc.excess_invoice_id = bc.id AND NOT xc.is_deleted)
  AND (bc.garage_job_id = {jobIdExpr}
       OR EXISTS (SELECT 1 FROM doc_source_link bl
                  WHERE bl.doc_id = bc.id AND bl.source_doc_id = {jobIdExpr} AND NOT bl.is_deleted))";

    /// <summary>
    /// One line's decision history, oldest first. Ordered by <c>(recorded_at, id)</c> so a clock tie
    /// cannot produce a different order when the same log is read twice.
    /// </summary>
    public static async Task<IReadOnlyList<DecisionRow>> HistoryAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, Guid lineKey, CancellationToken ct)
    {
        // This repeats DecisionSelect but sorts oldest first and filters by job and line key
        // across every document of the job.
        const string sql = @"SELECT a.garage_job_id AS JobId, a.id AS Id, a.doc_id AS DocId, a.garage_line_key AS LineKey,
       a.revision_id AS RevisionId, r.revision_no AS RevisionNo, a.batch_key AS BatchId,
       a.decision AS Decision, a.basis AS Basis, NULLIF(a.approver_name, '') AS ApproverName,
       a.approver_phone AS ApproverPhone, a.channel AS Channel,
       a.evidence_attachment_id AS EvidenceAttachmentId, a.evidence_doc_id AS EvidenceDocId,
       ed.doc_no AS EvidenceDocNo, a.qty AS Qty, a.rate AS Rate, a.line_total AS LineTotal,
       a.garage_line_hash AS LineHash, a.note AS Note, a.decided_at AS DecidedAt, a.recorded_at AS RecordedAt,
       COALESCE(NULLIF(u.full_name, ''), u.username) AS RecordedBy
FROM garage_line_approval a
LEFT JOIN garage_estimate_revision r ON r.id = a.revision_id
LEFT JOIN doc ed ON ed.id = a.evidence_doc_id
LEFT JOIN app_user u ON u.id = a.recorded_by
WHERE a.company_id = @CompanyId AND a.garage_job_id = @JobId AND a.garage_line_key = @LineKey AND NOT a.is_deleted
ORDER BY a.recorded_at, a.id";
        var rows = await conn.QueryAsync<DecisionDbRow>(new CommandDefinition(
            sql, new { CompanyId = companyId, JobId = jobId, LineKey = lineKey }, tx,
            cancellationToken: ct));
        // Timestamps are stamped as UTC inside ToRecord, so callers receive offsets rather than
        // bare DateTime values.
        return rows.Select(d => d.ToRecord()).AsList();
    }

    /// The (document, line key) pairs of the job's billable lines.
    public static async Task<IReadOnlySet<(Guid DocId, Guid LineKey)>> BillableLineKeysAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var states = await LoadAsync(conn, tx, companyId, jobId, ct);
        // A line key can appear on more than one document of a job, so the pair rather than the
        // key alone identifies a billable line.
        return states.Where(s => s.Billable).Select(s => (s.Line.DocId, s.Line.LineKey)).ToHashSet();
    }

    /// The estimate's totals by decision. The overall total counts approved, declined and
    /// issued-but-unanswered lines.
    public static ServiceApprovalTotals Totals(IReadOnlyList<ServiceLineState> states)
    {
        decimal approved = 0, declined = 0, issuedBackAnswer = 0, pending = 0, withdrawn = 0, direct = 0;
        foreach (var s in states)
        {
            var t = s.Line.LineTotal;
            switch (s.Decision)
            {
                // continue skips the issue-state check below, so a line with a terminal decision
                // is never also counted as pending or awaiting an answer.
                case "WITHDRAWN": withdrawn += t; continue;
                case "DIRECT": direct += t; continue;
                case "APPROVED": approved += t; continue;
                case "DECLINED": declined += t; continue;
            }
            // A line with none of the four terminal decisions counts as awaiting an answer only
            // when it was issued; every other issue state counts as pending.
            if (s.IssueState == "ISSUED") issuedBackAnswer += t; else pending += t;
        }
        // The overall total is approved plus declined plus awaiting-answer; pending, withdrawn and
        // direct amounts are reported but left out of it. For example approved 100, declined 40,
        // awaiting 25 and pending 10 give an overall total of 165.
        return new ServiceApprovalTotals(approved + declined + issuedBackAnswer, approved, declined,
            issuedBackAnswer, pending, withdrawn, direct);
    }

    // ── Materialisation ───────────────────────────────────────────────────────────────────────

    private sealed class LineRow
    {
        public Guid JobId { get; set; } public Guid DocId { get; set; }
        public string DocType { get; set; } = ""; public string DocNo { get; set; } = "";
        public Guid DocLineId { get; set; } public int LineNo { get; set; }
        public Guid LineKey { get; set; } public string StampedHash { get; set; } = "";
        public Guid? ItemId { get; set; } public string? ItemCode { get; set; }
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public Guid? UomId { get; set; } public string? UomCode { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal DiscAmt { get; set; }
        public Guid? TaxCodeId { get; set; } public string? TaxCode { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
        public decimal ConsumedQty { get; set; }
        public Guid? RefLineId { get; set; }
        public string? ItemName { get; set; }
        public string? Currency { get; set; }
        public string? ItemType { get; set; }
        public string? ItemGroupCode { get; set; }
        public string? ItemGarageJson { get; set; }

        /// <summary>
        /// Only Currency is trimmed, which implies it is the padded fixed-length column; trimming
        /// also means a comparison with a currency code is not thrown off by trailing spaces.
        /// </summary>
        public JobLineRow ToRecord()
        {
            // Npgsql reads a bpchar column back space-padded to its declared length.
            return new JobLineRow(JobId, DocId, DocType, DocNo, DocLineId, LineNo, LineKey, StampedHash,
                ItemId, ItemCode, Description, Qty, UomId, UomCode, Rate,
                DiscPct, DiscAmt, TaxCodeId, TaxCode, VatAmt, LineTotal, ConsumedQty, RefLineId, ItemName,
                Currency?.Trim(), ItemType, ItemGroupCode, ItemGarageJson);
        }
    }

    private sealed class SnapshotDbRow
    {
        public Guid JobId { get; set; } public Guid RevisionId { get; set; }
        public int RevisionNo { get; set; } public Guid LineKey { get; set; }
        public string LineHash { get; set; } = ""; public string ChangeKind { get; set; } = "";
        public SnapshotRow ToRecord() => new(RevisionId, RevisionNo, LineKey, LineHash, ChangeKind);
    }

    private sealed class DecisionDbRow
    {
        public Guid JobId { get; set; } public Guid Id { get; set; } public Guid DocId { get; set; }
        public Guid LineKey { get; set; } public Guid? RevisionId { get; set; } public int? RevisionNo { get; set; }
        public Guid BatchId { get; set; } public string Decision { get; set; } = "";
        public string Basis { get; set; } = ""; public string? ApproverName { get; set; }
        public string? ApproverPhone { get; set; } public string? Channel { get; set; }
        public Guid? EvidenceAttachmentId { get; set; } public Guid? EvidenceDocId { get; set; } public string? EvidenceDocNo { get; set; }
        public decimal Qty { get; set; } public decimal Rate { get; set; } public decimal LineTotal { get; set; }
        public string LineHash { get; set; } = ""; public string Note { get; set; } = "";
        public DateTime DecidedAt { get; set; } public DateTime RecordedAt { get; set; } public string RecordedBy { get; set; } = "";

        // `decided_at` and `recorded_at` are read as a bare `DateTime` and stamped as UTC before
        // they leave the reader.
        public DecisionRow ToRecord() => new(Id, DocId, RevisionId, RevisionNo, BatchId, Decision, Basis,
            ApproverName, ApproverPhone, Channel, EvidenceAttachmentId, EvidenceDocId, EvidenceDocNo,
            Qty, Rate, LineTotal, LineHash, Note, Utc(DecidedAt), Utc(RecordedAt), RecordedBy);
    }

    /// <summary>
    /// Stamps a timestamptz value read as a bare <see cref="DateTime"/> with the UTC kind.
    /// </summary>
    internal static DateTimeOffset Utc(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// The ORDER BY is left to each caller so LoadManyAsync can sort newest first while other
    /// readers sort differently.
    /// </summary>
    private const string DecisionSelect =
        @"SELECT a.garage_job_id AS JobId, a.id AS Id, a.doc_id AS DocId, a.garage_line_key AS LineKey,
       a.revision_id AS RevisionId, r.revision_no AS RevisionNo, a.batch_key AS BatchId,
       a.decision AS Decision, a.basis AS Basis, NULLIF(a.approver_name, '') AS ApproverName,
       a.approver_phone AS ApproverPhone, a.channel AS Channel,
       a.evidence_attachment_id AS EvidenceAttachmentId, a.evidence_doc_id AS EvidenceDocId,
       ed.doc_no AS EvidenceDocNo, a.qty AS Qty, a.rate AS Rate, a.line_total AS LineTotal,
       a.garage_line_hash AS LineHash, a.note AS Note, a.decided_at AS DecidedAt, a.recorded_at AS RecordedAt,
       COALESCE(NULLIF(u.full_name, ''), u.username) AS RecordedBy
FROM garage_line_approval a
LEFT JOIN garage_estimate_revision r ON r.id = a.revision_id
LEFT JOIN doc ed ON ed.id = a.evidence_doc_id
LEFT JOIN app_user u ON u.id = a.recorded_by";
}
