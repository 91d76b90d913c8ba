/*
 * Builds the paged "Recommended Work" report of job-card and estimate lines whose customer
 * decision is not Approved. One chain of CTEs feeds both queries. It first picks the newest
 * approval for each line key, then the in-scope job cards with a closed flag, then each line with
 * a derived status. The same CTE text and filter run twice in the caller's transaction, once for
 * the total count and once for the page. The page rows are mapped to RecommendedWorkRow, with
 * DecidedAt passed through ServiceApprovalReader.Utc.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Every detailed line where the customer's decision is not Approved — the "Recommended Work" report (Declined /
/// Not done / Withdrawn). One row per (job line, in the job card or one of its estimates/amendments), the precedence
/// withdrawn → declined → not done. A closed card with nothing recorded shows Not done; an IR is not a job card and
/// never appears.
/// </summary>
public static class RecommendedWorkQuery
{
    /// <summary>
    /// Lines whose CASE gave no status are dropped here. A line is dated by its decision date, or
    /// by its document date when undecided. Both bounds are inclusive, and a null bound turns that
    /// side off.
    /// </summary>
    private const string Filter = """
        WHERE r.rec_status IS NOT NULL
          AND (@From::date IS NULL OR COALESCE(r.decided_at::date, r.doc_date) >= @From::date)
          AND (@To::date   IS NULL OR COALESCE(r.decided_at::date, r.doc_date) <= @To::date)
        """;

    /// <summary>
    /// latest keeps one non-deleted approval per (doc, line key): the highest recorded_at, with id
    /// breaking ties. A job card counts as closed when it is cancelled, sits in a terminal state of
    /// the active JC workflow, or passes the billed predicate. Its rows are its own lines plus the
    /// lines of its submitted or amended AWV docs. A withdrawal wins whatever the hash. A decline
    /// counts only while its hash matches the current line. NOT_DONE applies only to closed JC
    /// lines that have no decision, a pending one, or a stale hash. Any other line, for example an
    /// approved line whose hash matches, gets NULL.
    /// </summary>
    private static readonly string Ctes = $"""
        WITH latest AS (
          SELECT DISTINCT ON (a.doc_id, a.garage_line_key)
                 a.doc_id, a.garage_line_key, a.decision, a.garage_line_hash, a.decided_at, a.recorded_at,
                 a.approver_name, a.channel, a.note
          FROM garage_line_approval a
          WHERE a.company_id = @CompanyId AND NOT a.is_deleted
          ORDER BY a.doc_id, a.garage_line_key, a.recorded_at DESC, a.id DESC
        ), jobs AS (
          SELECT j.id, j.doc_no, j.doc_date, j.status, j.workflow_state, j.garage_vehicle_id, j.party_id,
                 (j.status = 'CANCELLED' OR COALESCE(ws.is_terminal, false)
                  OR {ServiceApprovalReader.BilledPredicate("j.id")}) AS closed
          FROM doc j
          LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
          LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
          WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted
            AND j.status IN ('SUBMITTED','AMENDED','CANCELLED')
            AND (@JobId::uuid   IS NULL OR j.id = @JobId)
            AND (@AssetId::uuid IS NULL OR j.garage_vehicle_id = @AssetId)
            AND (@PartyId::uuid IS NULL OR j.party_id = @PartyId)
            AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
        ), rows AS (
          SELECT j.*, d.id AS line_doc_id, d.doc_type AS line_doc_type, l.id AS line_id, l.line_no,
                 COALESCE(l.garage_line_key, l.id) AS garage_line_key, l.item_id, l.description, l.qty, l.line_total,
                 a.decided_at, a.recorded_at, a.approver_name, a.channel, a.note,
                 CASE
                   WHEN a.decision = 'WITHDRAWN' THEN 'WITHDRAWN'
                   WHEN a.decision = 'DECLINED' AND a.garage_line_hash = l.garage_line_hash THEN 'DECLINED'
                   WHEN d.doc_type = 'JC' AND j.closed
                        AND (a.decision IS NULL OR a.decision = 'PENDING' OR a.garage_line_hash IS DISTINCT FROM l.garage_line_hash) THEN 'NOT_DONE'
                 END AS rec_status
          FROM jobs j
          JOIN doc d ON NOT d.is_deleted
                    AND (d.id = j.id OR (d.doc_type = 'AWV' AND d.garage_job_id = j.id AND d.status IN ('SUBMITTED','AMENDED')))
          JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
          LEFT JOIN latest a ON a.doc_id = d.id AND a.garage_line_key = COALESCE(l.garage_line_key, l.id)
        )
        """;

    /// <summary>
    /// Returns one page of report rows together with the count of all matching rows, so the caller
    /// can work out how many pages there are.
    /// </summary>
    public static async Task<(IReadOnlyList<RecommendedWorkRow> Rows, int Total)> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, RecommendedWorkFilter f,
        bool allBranches, Guid[] allowedBranchIds, CancellationToken ct)
    {
        // The dates are sent as invariant yyyy-MM-dd text and cast with ::date in SQL. Size and
        // Page are raised to at least 1, so a Page of 0 becomes 1 and gives OFFSET 0.
        var args = new
        {
            CompanyId = companyId,
            f.JobId, f.AssetId, f.PartyId,
            From = f.From?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = f.To?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            AllBranches = allBranches, AllowedBranchIds = allowedBranchIds,
            Size = Math.Max(1, f.Size), Page = Math.Max(1, f.Page),
        };
        // The count runs the same CTEs and filter as the page query, so the total agrees with the
        // rows that paging walks through.
        var total = await conn.ExecuteScalarAsync<int>(new CommandDefinition($$"""
            {{Ctes}}
            SELECT count(*)::int FROM rows r
            {{Filter}}
            """, args, tx, cancellationToken: ct));

        // For the phone, the mobile is used if it holds 7 or more digits, otherwise a non-empty
        // phone, otherwise any non-empty mobile; a mobile "12-34" has 4 digits, so the phone wins.
        // RevisionNo is the earliest revision that added the line as NEW. Rows are ordered newest
        // decision first with undecided rows last; with Page 3 and Size 20 the offset is 40.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition($$"""
            {{Ctes}}
            SELECT r.id AS JobId, r.doc_no AS JobDocNo, r.doc_date::text AS JobDate, r.status AS JobStatus,
                   r.workflow_state AS WorkflowState, r.garage_vehicle_id AS AssetId, sa.plate_display AS Plate,
                   p.id AS PartyId, p.code AS PartyCode, p.name AS PartyName, COALESCE(CASE WHEN length(regexp_replace(COALESCE(p.mobile, ''), '[^0-9]', '', 'g')) >= 7 THEN p.mobile END, NULLIF(p.phone, ''), NULLIF(p.mobile, '')) AS PartyPhone,
                   r.line_doc_id AS DocId, r.line_doc_type AS DocType, r.garage_line_key AS LineKey, i.code AS ItemCode,
                   COALESCE(NULLIF(btrim(r.description),''), i.name, '') AS Description, r.qty AS Qty, r.line_total AS LineTotal,
                   rv.revision_no AS RevisionNo, r.rec_status AS Status, r.decided_at AS DecidedAt,
                   NULLIF(r.approver_name, '') AS ApproverName, r.channel AS Channel, NULLIF(r.note, '') AS Note
            FROM rows r
            LEFT JOIN party p ON p.id = r.party_id
            LEFT JOIN item i ON i.id = r.item_id
            LEFT JOIN garage_vehicle sa ON sa.id = r.garage_vehicle_id
            LEFT JOIN LATERAL (SELECT min(er.revision_no) AS revision_no
                               FROM garage_estimate_revision_line rl JOIN garage_estimate_revision er ON er.id = rl.revision_id
                               WHERE rl.garage_job_id = r.id AND rl.garage_line_key = r.garage_line_key AND rl.change_kind = 'NEW') rv ON TRUE
            {{Filter}}
            ORDER BY r.recorded_at DESC NULLS LAST, r.doc_date DESC, r.doc_no, r.line_no
            LIMIT @Size OFFSET (@Page - 1) * @Size
            """, args, tx, cancellationToken: ct));
        // The rows are read into a list here, so the result no longer depends on the connection.
        return (rows.Select(r => r.ToRecord()).ToList(), total);
    }

    /// <summary>The Dapper view-model — same shape as the public row.</summary>
    private sealed class Row
    {
        public Guid JobId { get; set; }
        public string JobDocNo { get; set; } = "";
        /// <summary>
        /// Holds doc_date cast to text in SQL, not a parsed date.
        /// </summary>
        public string JobDate { get; set; } = "";
        public string JobStatus { get; set; } = "";
        public string WorkflowState { get; set; } = "";
        public Guid? AssetId { get; set; }
        public string? Plate { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string? PartyPhone { get; set; }
        public Guid DocId { get; set; }
        public string DocType { get; set; } = "";
        /// <summary>
        /// Holds garage_line_key, or the line's own id when the line has no key.
        /// </summary>
        public Guid LineKey { get; set; }
        public string? ItemCode { get; set; }
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>
        /// Null when no NEW revision line exists for this job and key.
        /// </summary>
        public int? RevisionNo { get; set; }
        /// <summary>
        /// Always WITHDRAWN, DECLINED or NOT_DONE, because the filter drops the NULL status.
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>
        /// Null for lines that have no approval record.
        /// </summary>
        public DateTime? DecidedAt { get; set; }
        public string? ApproverName { get; set; }
        public string? Channel { get; set; }
        public string? Note { get; set; }

        /// <summary>
        /// Arguments are passed by position and must follow the record's parameter order. A null
        /// DecidedAt stays null; any other value goes through ServiceApprovalReader.Utc.
        /// </summary>
        public RecommendedWorkRow ToRecord() => new(
            JobId, JobDocNo, JobDate, JobStatus, WorkflowState, AssetId, Plate,
            PartyId, PartyCode, PartyName, PartyPhone, DocId, DocType, LineKey, ItemCode, Description, Qty, LineTotal,
            RevisionNo, Status, DecidedAt is null ? null : ServiceApprovalReader.Utc(DecidedAt.Value), ApproverName, Channel, Note);
    }
}
