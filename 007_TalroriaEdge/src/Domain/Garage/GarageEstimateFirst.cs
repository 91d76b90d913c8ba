/*
 * Stores and checks the per-company estimate-first switch and the single estimate row behind each
 * garage job card, all through Dapper on a connection and transaction the caller supplies.
 * CreateAsync reuses ForJobAsync both to return an existing estimate and to read back a newly
 * inserted one. The string builders splice a caller's table alias into correlated subqueries, so
 * job lists can show the estimate number and estimate state without a separate query.
 * DraftRefusalAsync and EnsureSubmittableAsync are the gates: allocation is refused while the job
 * is DRAFT with an estimate, and submission is refused while the estimate is OPEN or DECLINED.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>Raised by estimate-first acceptance handling.</summary>
public sealed class GarageEstimateException(string code, string message, int status = 422) : Exception(message)
{
    /// <summary>
    /// Machine-readable code kept apart from the human message.
    /// </summary>
    public string Code { get; } = code;
    /// <summary>
    /// Defaults to 422 unless the constructor is given another value.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// Estimate-first job cards: a job moves on its customer estimate. The per-tenant switch
/// (<c>garage.estimateFirst</c>) defaults off; when on, every standard job has exactly one
/// estimate revision (<c>GARAGE_EST</c>) that must be approved before the job card can be submitted.
/// </summary>
public static class GarageEstimateFirst
{
    /// <summary>
    /// The app_setting key whose jsonb value holds the boolean enabled flag that IsEnabledAsync
    /// reads and SetEnabledAsync writes.
    /// </summary>
    public const string SettingKey = "garage.estimateFirst";
    public const string SeriesType = "GARAGE_EST";
    /// <summary>
    /// Status values as stored in garage_job_estimate.status; the SQL fragments below compare
    /// against the literal 'OPEN', so changing a value here needs the SQL changed too.
    /// </summary>
    public const string Open = "OPEN";
    public const string Approved = "APPROVED";
    public const string Declined = "DECLINED";
    /// <summary>
    /// Thrown by EnsureSubmittableAsync when the estimate is OPEN or DECLINED.
    /// </summary>
    public const string NotApprovedCode = "GARAGE_ESTIMATE_NOT_APPROVED";

    /// <summary>accept answers "use decline" (409) rather than a validation error.</summary>
    public const string UseDeclineCode = "ESTIMATE_USE_DECLINE";

    /// <summary>
    /// Each alias matches a Row property name, so Dapper maps by name; lpo_date and result are cast
    /// to text to fit string properties, and DecidedByName falls back to username when full_name is
    /// null or blank, or is null when no user joins. In ForJobAsync's locked read, FOR UPDATE OF e
    /// locks only the estimate row, because PostgreSQL rejects row locks on the nullable side of
    /// the app_user outer join.
    /// </summary>
    private const string RowColumns = """
        e.id AS Id, e.company_id AS CompanyId, e.branch_id AS BranchId, e.garage_job_id AS JobId, e.est_no AS EstNo, e.status AS Status,
        e.decided_at AS DecidedAt, e.decided_by AS DecidedBy, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS DecidedByName,
        e.approver_name AS ApproverName, e.approver_phone AS ApproverPhone, e.channel AS Channel,
        e.evidence_attachment_id AS EvidenceAttachmentId, e.lpo_no AS LpoNo, e.lpo_date::text AS LpoDate,
        e.decline_reason AS DeclineReason, e.approved_job_no AS ApprovedJobNo, e.idempotency_key AS IdempotencyKey,
        e.payload_hash AS PayloadHash, e.result::text AS Result, e.row_version AS RowVersion
        """;

    /// <summary>The per-tenant switch: a boolean <c>enabled</c> in <c>app_setting</c>, default false.</summary>
    public static async Task<bool> IsEnabledAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // The CASE yields false when enabled is missing or is not a JSON boolean, for example the
        // string "true"; a soft-deleted setting returns no row at all.
        const string Sql = """
            SELECT CASE WHEN jsonb_typeof(value->'enabled') = 'boolean' THEN (value->>'enabled')::boolean ELSE false END
            FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """;
        // No row gives a null bool?, and comparing with true turns both null and false into false,
        // so the switch is off by default.
        return await conn.ExecuteScalarAsync<bool?>(
            new CommandDefinition(Sql, new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct)) == true;
    }

    /// <summary>Jsonb-merge upsert of the switch (preserves other keys).</summary>
    public static Task SetEnabledAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? userId, bool enabled, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, jsonb_build_object('enabled', @Enabled), @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """, new { CompanyId = companyId, Key = SettingKey, Enabled = enabled, UserId = userId }, tx, cancellationToken: ct));

    /// <summary>The single (non-deleted) estimate revision behind a job card, FOR UPDATE optional.</summary>
    public static Task<Row?> ForJobAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, CancellationToken ct, bool forUpdate = false) =>
        conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition($"""
            SELECT {RowColumns}
            FROM garage_job_estimate e
            LEFT JOIN app_user u ON u.id = e.decided_by
            WHERE e.garage_job_id = @JobId AND NOT e.is_deleted
            {(forUpdate ? "FOR UPDATE OF e" : "")}
            """, new { JobId = jobId }, tx, cancellationToken: ct));

    /// <summary>A job card's OPEN estimate, or null.</summary>
    public static async Task<Row?> OpenEstimateForAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, CancellationToken ct)
    {
        // Uses the unlocked read, so the returned row is not locked; APPROVED, DECLINED or no
        // estimate all give null.
        var row = await ForJobAsync(conn, tx, jobId, ct);
        return row?.Status == Open ? row : null;
    }

    /// <summary>
    /// The idempotent leg of estimate-first creation: returns the job's existing estimate, otherwise
    /// stamps the DRAFT job with the user and adds the job's single GARAGE_EST estimate revision in OPEN.
    /// </summary>
    public static async Task<(Row Row, bool Created)> CreateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocNumbering numbering,
        Guid companyId, Guid? branchId, Guid jobId, Guid userId, CancellationToken ct)
    {
        // ForJobAsync reads with QuerySingleOrDefault, which throws if a job has two non-deleted
        // estimates, so one estimate per job is assumed throughout.
        var existing = await ForJobAsync(conn, tx, jobId, ct);
        // An existing estimate in any status ends creation with Created false, so a repeated call
        // allocates no second number and inserts no second row.
        if (existing is not null)
        {
            return (existing, false);
        }

        // Stamp updated_by on the DRAFT job header.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE doc SET updated_by = @UserId WHERE id = @JobId AND status = 'DRAFT'",
            new { JobId = jobId, UserId = userId }, tx, cancellationToken: ct));
        // The number is taken from the GARAGE_EST series for this company and branch on the same
        // connection and transaction, before the row that stores it exists.
        var estNo = await numbering.AllocateAsync(conn, tx, companyId, branchId, SeriesType, userId, ct);
        // Only the listed columns are written; id, row_version and the decision columns come from
        // the table, which is why the row is read back afterwards.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO garage_job_estimate (company_id, branch_id, garage_job_id, est_no, status, updated_by)
            VALUES (@CompanyId, @BranchId, @JobId, @EstNo, 'OPEN', @UserId)
            """, new { CompanyId = companyId, BranchId = branchId, JobId = jobId, EstNo = estNo, UserId = userId }, tx, cancellationToken: ct));
        // Reading back through ForJobAsync gives the same shape other callers get, including
        // database-filled columns and the joined decider name.
        return (await ForJobAsync(conn, tx, jobId, ct)!, true);
    }

    /// <summary>Display job No for estimate-first job-header lists/details: a DRAFT job shows its estimate No (display rule only).</summary>
    public static string JobDisplayNo(string alias) =>
        $"(CASE WHEN {alias}.status = 'DRAFT' THEN COALESCE((SELECT est.est_no FROM garage_job_estimate est " +
        $"WHERE est.garage_job_id = {alias}.id AND NOT est.is_deleted LIMIT 1), {alias}.doc_no) ELSE {alias}.doc_no END)";

    /// <summary>The job's estimate No (correlated), or null when estimate-first was off at creation.</summary>
    public static string EstNoOf(string alias) =>
        $"(SELECT est.est_no FROM garage_job_estimate est WHERE est.garage_job_id = {alias}.id AND NOT est.is_deleted LIMIT 1)";

    /// <summary>True for a DRAFT job whose estimate is OPEN (mid-estimating); a DRAFT job without estimate is false.</summary>
    public static string IsOpenEstimate(string alias) =>
        $"({alias}.status = 'DRAFT' AND EXISTS (SELECT 1 FROM garage_job_estimate est WHERE est.garage_job_id = {alias}.id " +
        $"AND est.status = 'OPEN' AND NOT est.is_deleted))";

    /// <summary>True for an estimate-first DRAFT job — its card is under approval (not shop work).</summary>
    public static string IsEstimateDraft(string alias) =>
        $"({alias}.status = 'DRAFT' AND EXISTS (SELECT 1 FROM garage_job_estimate est WHERE est.garage_job_id = {alias}.id " +
        $"AND NOT est.is_deleted))";

    /// <summary>Allocation refusal for a DRAFT job with an estimate, naming that estimate; null otherwise.</summary>
    public static async Task<string?> DraftRefusalAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, CancellationToken ct)
    {
        // The join on doc limits the check to DRAFT jobs: a job past DRAFT, or one without a
        // non-deleted estimate, returns no row and so no refusal.
        var estNo = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT e.est_no FROM garage_job_estimate e JOIN doc d ON d.id = e.garage_job_id
            WHERE e.garage_job_id = @JobId AND NOT e.is_deleted AND d.status = 'DRAFT'
            """, new { JobId = jobId }, tx, cancellationToken: ct));
        // A found number becomes the shared ApproveFirst text, so every refusal for the same
        // estimate reads alike.
        return estNo is null ? null : ApproveFirst(estNo);
    }

    /// <summary>The canonical estimate-first user-facing message.</summary>
    public static string ApproveFirst(string estNo) => "Approve estimate " + estNo + " first.";

    /// <summary>Submit refusal for estimate-first jobs whose estimate is not approved (OPEN or DECLINED).</summary>
    /// <b>await-audit:</b> terminal awaited read.
    public static async Task EnsureSubmittableAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, CancellationToken ct)
    {
        // The nullable tuple is null when the job has no estimate, which is the case for jobs
        // created while the switch was off.
        var est = await conn.QuerySingleOrDefaultAsync<(string EstNo, string Status)?>(new CommandDefinition(
            "SELECT est_no AS EstNo, status AS Status FROM garage_job_estimate WHERE garage_job_id = @JobId AND NOT is_deleted",
            new { JobId = jobId }, tx, cancellationToken: ct));
        // Only OPEN and DECLINED block; APPROVED or no estimate lets submission go on, and the
        // switch itself is not read here, so turning it off does not release a job whose estimate
        // is still open.
        if (est is not null && est.Value.Status is Open or Declined)
        {
            throw new TalroriaPostingException(NotApprovedCode, "Estimate " + est.Value.EstNo + " is not approved yet. Use Approve estimate to open the job card.");
        }
    }

    /// <summary>One estimate revision row (the GET/open/decline read shape).</summary>
    public sealed class Row
    {
        /// <summary>
        /// Settable properties with a parameterless constructor let Dapper fill this from the
        /// RowColumns aliases.
        /// </summary>
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public Guid? BranchId { get; set; }
        public Guid JobId { get; set; }
        public string EstNo { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime? DecidedAt { get; set; }
        public Guid? DecidedBy { get; set; }
        public string? DecidedByName { get; set; }
        public string? ApproverName { get; set; }
        public string? ApproverPhone { get; set; }
        public string? Channel { get; set; }
        public Guid? EvidenceAttachmentId { get; set; }
        public string? LpoNo { get; set; }
        /// <summary>
        /// Holds the date in PostgreSQL's text form, because the query casts lpo_date to text.
        /// </summary>
        public string? LpoDate { get; set; }
        public string? DeclineReason { get; set; }
        public string? ApprovedJobNo { get; set; }
        public string? IdempotencyKey { get; set; }
        public string? PayloadHash { get; set; }
        /// <summary>
        /// The result column cast to text and left unparsed.
        /// </summary>
        public string? Result { get; set; }
        /// <summary>
        /// Filled from row_version, which the insert in CreateAsync leaves to the table.
        /// </summary>
        public long RowVersion { get; set; }
    }
}

/// <summary>An issued estimate revision with its number and draft.</summary>
public sealed record IssuedRevision(Guid RevisionId, int RevisionNo, EstimateRevisionDraft Draft);
