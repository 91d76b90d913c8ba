/*
 * Builds the garage job-card board. One of four prebuilt PostgreSQL statements reads each job's
 * header, and LoadAsync then adds detail to those headers in bulk. The statement is chosen by
 * whether insurance is installed, which adds the claim join, the payer filter and claim search,
 * and by sort direction. Filter values go in as Dapper parameters, and a NULL or false parameter
 * switches its clause off. After the header read, line states, unbilled billable gross and money
 * facts are each loaded once for all returned jobs, and ToRow merges them per job into board rows.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

public static partial class GarageJobBoard
{
    /// <summary>
    /// LoadAsync does not read this cap itself; it caps rows with filter.MaxRows, raised to at
    /// least 1.
    /// </summary>
    public const int DefaultMaxRows = 5000;

    public const string StageOpen = "OPEN";
    public const string StageReady = "READY";
    public const string StageDelivered = "DELIVERED";
    public const string StageCancelled = "CANCELLED";
    public const string StageOther = "OTHER";
    public const string MoneyNone = "NONE";
    public const string MoneyNotInvoiced = "NOT_INVOICED";

    /// <summary>
    /// A job counts as terminal when its workflow state is flagged terminal or the document itself
    /// is cancelled; BaseWhere spells out the same test inline.
    /// </summary>
    private const string Terminal = "(COALESCE(ws.is_terminal, false) OR j.status = 'CANCELLED')";
    /// <summary>
    /// A cancelled document reports CANCELLED whatever its workflow_state holds; BaseWhere repeats
    /// this inline for the state filter.
    /// </summary>
    private const string EffectiveState = "(CASE WHEN j.status = 'CANCELLED' THEN 'CANCELLED' ELSE j.workflow_state END)";

    /// <summary>
    /// Dapper fills this by matching each SQL column alias in HeaderSelect and the claim select to
    /// a property name, so renaming either side breaks the mapping.
    /// </summary>
    private sealed class HeaderRow
    {
        public Guid JobId { get; set; }

        public string DocNoFull { get; set; } = "";

        public DateTime DocDate { get; set; }

        public string DocStatus { get; set; } = "";

        public string Currency { get; set; }

        public string WorkflowState { get; set; }

        public string? StateName { get; set; }

        public bool WorkflowTerminal { get; set; }

        public Guid? BranchId { get; set; }

        public Guid? PartyId { get; set; }

        public string? PartyCode { get; set; }

        public string? PartyName { get; set; }

        public string? PartyPhone { get; set; }

        public Guid? AssetId { get; set; }

        public string? Plate { get; set; }

        public string? Make { get; set; }

        public string? Model { get; set; }

        public int? Year { get; set; }

        public string? Vin { get; set; }

        public Guid? AdvisorId { get; set; }

        public string? AdvisorName { get; set; }

        public string? CentreCode { get; set; }

        /// <summary>
        /// Raw text from the job's extra JSON, not a parsed time; ParseInstant turns such text into
        /// an instant.
        /// </summary>
        public string? ReceivedAt { get; set; }

        public string? PromisedAt { get; set; }

        public DateTime? CompletedAt { get; set; }

        public DateTime? InvoicedAt { get; set; }

        public DateTime? DeliveredAt { get; set; }

        public DateTime? CancelledAt { get; set; }

        public string? HoldNote { get; set; }

        /// <summary>
        /// Text read from extra.garageComeback.covered; LoadAsync keeps lines of jobs whose value
        /// is WARRANTY off the unbilled total.
        /// </summary>
        public string? ComebackCovered { get; set; }

        public decimal? FirstRevisionTotal { get; set; }

        public DateTime? EstimateIssuedAt { get; set; }

        // The claim fields stay NULL when insurance is not installed.
        public Guid? ClaimId { get; set; }

        public string? ClaimNo { get; set; }

        public string? LpoNo { get; set; }

        public string? InsurerName { get; set; }
    }

    /// <summary>
    /// Uses ordinal comparison, so state codes must match in exact case.
    /// </summary>
    private static readonly HashSet<string> SeededStates = new(StringComparer.Ordinal)
    {
        FsmJobCard.Intake, FsmJobCard.AwaitingApproval, FsmJobCard.Approved, FsmJobCard.OnHold,
        FsmJobCard.InProgress, FsmJobCard.WorkDone, FsmJobCard.Invoiced, FsmJobCard.Delivered,
        FsmJobCard.Cancelled
    };

    /// <summary>
    /// The select list ends with a trailing comma, so ClaimSelect or NoClaimSelect must follow it
    /// to complete the list.
    /// </summary>
    private const string HeaderSelect = """
        SELECT j.id AS JobId, j.doc_no AS DocNoFull, j.doc_date AS DocDate, j.status AS DocStatus, btrim(j.currency) AS Currency,
               j.workflow_state AS WorkflowState, ws.name AS StateName, COALESCE(ws.is_terminal, false) AS WorkflowTerminal,
               j.branch_id AS BranchId,
               j.party_id AS PartyId, p.code AS PartyCode, p.name AS PartyName,
               COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS PartyPhone,
               j.garage_vehicle_id AS AssetId, v.plate_display AS Plate, v.make AS Make, v.model AS Model,
               v.model_year::int AS Year, v.secondary_ref AS Vin,
               j.salesman_id AS AdvisorId, e.name AS AdvisorName,
               cc.code AS CentreCode,
               j.extra->>'receivedAt' AS ReceivedAt, j.extra->>'promisedAt' AS PromisedAt,
               h.completed_at AS CompletedAt, h.invoiced_at AS InvoicedAt, h.delivered_at AS DeliveredAt,
               h.cancelled_at AS CancelledAt,
               hold.note AS HoldNote,
               (j.extra->'garageComeback'->>'covered') AS ComebackCovered,
               rev.first_total AS FirstRevisionTotal, rev.latest_issued_at AS EstimateIssuedAt,
        """;

    private const string ClaimSelect = "       cl.id AS ClaimId, cl.claim_no AS ClaimNo, cl.lpo_no AS LpoNo, ip.name AS InsurerName";
    /// <summary>
    /// Typed NULLs keep the same four columns when the claim tables are not joined, so HeaderRow
    /// maps identically in both statement shapes.
    /// </summary>
    private const string NoClaimSelect = "       NULL::uuid AS ClaimId, NULL::text AS ClaimNo, NULL::text AS LpoNo, NULL::text AS InsurerName";

    /// <summary>
    /// Takes only the newest non-deleted claim per job, by highest row_version, so a job with
    /// several claims still yields one header row.
    /// </summary>
    private const string ClaimJoin = """
        LEFT JOIN LATERAL (SELECT c.id, c.claim_no, c.lpo_no, c.insurer_party_id FROM garage_insurance_claim c
                           WHERE c.company_id = j.company_id AND c.garage_job_id = j.id AND NOT c.is_deleted
                           ORDER BY c.row_version DESC LIMIT 1) cl ON true
        LEFT JOIN party ip ON ip.id = cl.insurer_party_id
        """;

    /// <summary>
    /// The lateral subqueries each return at most one row per job. The h block is an aggregate
    /// without GROUP BY, so it always returns one row, with NULL times when no history exists. The
    /// job-centre pick sorts non-deleted codes first, since false sorts before true. The rev block
    /// gives the first revision's total and the latest revision's issue time.
    /// </summary>
    private const string HeaderJoins = """
        FROM doc j
        LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
        LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
        LEFT JOIN party p ON p.id = j.party_id
        LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id AND v.company_id = j.company_id
        LEFT JOIN employee e ON e.id = j.salesman_id
        LEFT JOIN LATERAL (SELECT c.code FROM job_center c
                           WHERE c.garage_job_id = j.id AND c.company_id = j.company_id
                           ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true
        LEFT JOIN LATERAL (SELECT max(wh.acted_at) FILTER (WHERE wh.to_state = 'WORK_DONE') AS completed_at,
                                  max(wh.acted_at) FILTER (WHERE wh.to_state = 'INVOICED')  AS invoiced_at,
                                  max(wh.acted_at) FILTER (WHERE wh.to_state = 'DELIVERED') AS delivered_at,
                                  max(wh.acted_at) FILTER (WHERE wh.to_state = 'CANCELLED') AS cancelled_at
                           FROM doc_workflow_history wh WHERE wh.doc_id = j.id) h ON true
        LEFT JOIN LATERAL (SELECT wh.note FROM doc_workflow_history wh
                           WHERE wh.doc_id = j.id AND wh.to_state = 'ON_HOLD'
                           ORDER BY wh.acted_at DESC, wh.row_version DESC LIMIT 1) hold ON true
        LEFT JOIN LATERAL (SELECT (SELECT f.total_incl_vat FROM garage_estimate_revision f
                                   WHERE f.garage_job_id = j.id AND NOT f.is_deleted ORDER BY f.revision_no LIMIT 1) AS first_total,
                                  (SELECT l.issued_at FROM garage_estimate_revision l
                                   WHERE l.garage_job_id = j.id AND NOT l.is_deleted ORDER BY l.revision_no DESC LIMIT 1) AS latest_issued_at
                          ) rev ON true
        """;

    /// <summary>
    /// Only submitted, amended or cancelled job cards appear. With KeepOpen, an open job dated
    /// before From still shows, so an old unfinished job is not hidden by the date range. The
    /// waiting test here is a coarse prefilter, and LoadAsync applies IsWaiting afterwards.
    /// </summary>
    private const string BaseWhere = """
        WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted
          AND j.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED')
          AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
          AND (@From::date IS NULL OR j.doc_date >= @From::date OR (@KeepOpen AND NOT (COALESCE(ws.is_terminal, false) OR j.status = 'CANCELLED')))
          AND (@To::date IS NULL OR j.doc_date <= @To::date)
          AND (@States::text[] IS NULL OR (CASE WHEN j.status = 'CANCELLED' THEN 'CANCELLED' ELSE j.workflow_state END) = ANY(@States))
          AND (NOT @OpenOnly OR NOT (COALESCE(ws.is_terminal, false) OR j.status = 'CANCELLED'))
          AND (@PartyId::uuid IS NULL OR j.party_id = @PartyId::uuid)
          AND (@PartyCode::text IS NULL OR upper(p.code) = upper(@PartyCode))
          AND (@AdvisorId::uuid IS NULL OR j.salesman_id = @AdvisorId::uuid)
          AND (@AdvisorCode::text IS NULL OR upper(e.code) = upper(@AdvisorCode))
          AND (NOT @WaitingOnly OR (NOT (COALESCE(ws.is_terminal, false) OR j.status = 'CANCELLED')
               AND (j.workflow_state = 'AWAITING_APPROVAL'
                    OR EXISTS (SELECT 1 FROM garage_estimate_revision wr WHERE wr.garage_job_id = j.id AND NOT wr.is_deleted))))
        """;

    /// <summary>
    /// This block opens an AND parenthesis that it does not close; ClaimSearchArm or
    /// NoClaimSearchArm must follow it to close it. Phone matching strips every non-digit from the
    /// stored numbers before the LIKE.
    /// </summary>
    private const string SearchArms = """
          AND (@Q::text IS NULL
               OR upper(j.doc_no) LIKE @QUpper ESCAPE '\'
               OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper ESCAPE '\'
               OR (@PlateNumber::text IS NOT NULL AND v.asset_class = 'VEHICLE'
                   AND (v.primary_ref = @PlateNumber OR (@PlatePrefix AND v.primary_ref LIKE @PlatePrefixLike ESCAPE '\'))
                   AND (@PlateCode::text IS NULL OR v.ref_code = @PlateCode)
                   AND (@PlateRegion::text IS NULL OR v.ref_region = @PlateRegion))
               OR (@VinLike::text IS NOT NULL AND upper(COALESCE(v.secondary_ref, '')) LIKE @VinLike ESCAPE '\')
               OR (@Name::text IS NOT NULL AND (lower(COALESCE(p.name, '')) LIKE @Name ESCAPE '\'
                                                OR lower(COALESCE(p.name_ar, '')) LIKE @Name ESCAPE '\'))
               OR (@NsnLike::text IS NOT NULL
                   AND (regexp_replace(COALESCE(p.phone, ''), '\D', '', 'g') LIKE @NsnLike
                        OR regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g') LIKE @NsnLike))
        """;

    /// <summary>
    /// The first closing parenthesis ends this arm and the second ends the search group opened by
    /// SearchArms.
    /// </summary>
    private const string ClaimSearchArm = "       OR (@ClaimSearch AND upper(COALESCE(cl.claim_no, '')) LIKE @QUpper ESCAPE '\\'))";
    private const string NoClaimSearchArm = "      )";

    private const string NewestFirst = """
        ORDER BY j.doc_date DESC, j.doc_no DESC, j.id DESC
        LIMIT @Limit
        """;

    private const string OldestFirstOrder = """
        ORDER BY j.doc_date, j.doc_no, j.id
        LIMIT @Limit
        """;

    /// <summary>
    /// Present only in the claims statement. Without insurance, LoadAsync returns nothing for
    /// INSURANCE, and CASH behaves like ALL.
    /// </summary>
    private const string PayerArm = "  AND (@Payer = 'ALL' OR (@Payer = 'INSURANCE' AND cl.id IS NOT NULL) OR (@Payer = 'CASH' AND cl.id IS NULL))";

    private const string NL = "\n";

    // The four header statements, built from the parts above joined by `\n`.
    private const string ClaimsBody =
        HeaderSelect + NL + ClaimSelect + NL + HeaderJoins + NL + ClaimJoin + NL + BaseWhere + NL
        + PayerArm + NL + SearchArms + NL + ClaimSearchArm + NL;

    private const string NoClaimsBody =
        HeaderSelect + NL + NoClaimSelect + NL + HeaderJoins + NL + BaseWhere + NL
        + SearchArms + NL + NoClaimSearchArm + NL;

    private const string HeaderWithClaims = ClaimsBody + NewestFirst;

    private const string HeaderWithClaimsOldest = ClaimsBody + OldestFirstOrder;

    private const string HeaderWithoutClaims = NoClaimsBody + NewestFirst;

    private const string HeaderWithoutClaimsOldest = NoClaimsBody + OldestFirstOrder;

    /// <summary>
    /// Groups the four statements by claim support, newest-first before oldest-first in each pair.
    /// </summary>
    internal static (string[] WithClaims, string[] WithoutClaims) HeaderStatements =>
        (new[] { HeaderWithClaims, HeaderWithClaimsOldest },
         new[] { HeaderWithoutClaims, HeaderWithoutClaimsOldest });

    public static async Task<JobBoardResult> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, JobBoardFilter filter, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds,
        GarageReportScope scope, CancellationToken ct)
    {
        // No claims can exist without insurance, so an insurance-only board is empty and the query
        // is skipped.
        if (filter.Payer == "INSURANCE" && !scope.InsuranceInstalled)
        {
            return new JobBoardResult([], false, 0);
        }

        // A MaxRows of 0 or below still yields a board of one row.
        var max = Math.Max(filter.MaxRows, 1);
        var q = string.IsNullOrWhiteSpace(filter.Q) ? null : filter.Q.Trim();
        var terms = q is null ? null : GarageLookupApi.Terms.From(q);

        // A value that parses as a GUID filters by id; any other non-blank value is trimmed and
        // matched case-insensitively as a code.
        Guid? partyId = Guid.TryParse(filter.Party, out var pid) ? pid : null;
        Guid? advisorId = Guid.TryParse(filter.Advisor, out var aid) ? aid : null;

        var sql = scope.InsuranceInstalled
            ? (filter.OldestFirst ? HeaderWithClaimsOldest : HeaderWithClaims)
            : (filter.OldestFirst ? HeaderWithoutClaimsOldest : HeaderWithoutClaims);

        // From and To become midnight DateTimes, and the SQL casts them back to dates. An empty
        // state list is sent as null, which means no state filter.
        var header = (await conn.QueryAsync<HeaderRow>(new CommandDefinition(sql, new
        {
            companyId,
            allBranches,
            AllowedBranchIds = allowedBranchIds.ToArray(),
            From = filter.From?.ToDateTime(TimeOnly.MinValue),
            To = filter.To?.ToDateTime(TimeOnly.MinValue),
            filter.KeepOpen,
            States = filter.StateCodes is { Count: > 0 } ? filter.StateCodes.ToArray() : null,
            filter.OpenOnly,
            PartyId = partyId,
            PartyCode = partyId is null && !string.IsNullOrWhiteSpace(filter.Party) ? filter.Party.Trim() : null,
            AdvisorId = advisorId,
            AdvisorCode = advisorId is null && !string.IsNullOrWhiteSpace(filter.Advisor) ? filter.Advisor.Trim() : null,
            Payer = filter.Payer,
            filter.WaitingOnly,
            filter.ClaimSearch,
            Q = q,
            QUpper = q is null ? null : "%" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%",
            // A plate matches its number exactly, or as a prefix when the
            // terms allow it, narrowed by code and region when given.
            PlateNumber = terms?.PlateNumber,
            PlatePrefix = terms?.PlatePrefix ?? false,
            terms?.PlatePrefixLike,
            PlateCode = terms?.PlateCode,
            PlateRegion = terms?.PlateRegion,
            terms?.VinLike,
            terms?.Name,
            terms?.NsnLike,
            Limit = filter.WaitingOnly ? (int?)null : max + 1
        }, transaction: tx, cancellationToken: ct))).AsList();

        var truncated = !filter.WaitingOnly && header.Count > max;
        if (truncated)
        {
            // Drops the extra probe row so at most max rows remain.
            header.RemoveRange(max, header.Count - max);
        }
        if (header.Count == 0)
        {
            // With no headers, the line, money and foreign reads are skipped.
            return new JobBoardResult([], truncated, 0);
        }

        // ── The jobs' line states, loaded once for the whole board ────────
        var jobIds = header.Select(h => h.JobId).ToArray();
        var states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, jobIds, ct);

        // The open, billable lines of the board's jobs, loaded once for the
        // whole board. Warranty comebacks bill nothing, so their lines stay out.
        var lines = new List<(Guid jobId, Guid lineId, decimal openQty)>();
        var warrantyJobs = header.Where(h => h.ComebackCovered == "WARRANTY").Select(h => h.JobId).ToHashSet();
        foreach (var (jobId, jobStates) in states)
        {
            if (warrantyJobs.Contains(jobId))
            {
                continue;
            }
            // Only billable lines with open quantity left are sent to the unbilled gross query.
            foreach (var state in jobStates.Select(JobLineStates.Map))
            {
                if (state.Billable && state.OpenQty > 0)
                {
                    lines.Add((jobId, state.LineId, state.OpenQty));
                }
            }
        }
        // Gives each job's gross for the collected lines; a job absent from the result passes the
        // default value to ToRow.
        var unbilled = await JobMoneyQueries.BillableGrossByJobAsync(conn, tx, lines, ct);

        // One money read for the whole board.
        var money = await JobMoneyQueries.JobMoneyFactsManyAsync(conn, tx, companyId, jobIds, ct, allBranches, allowedBranchIds);

        var rows = new List<JobBoardRow>(header.Count);
        var foreignCount = 0;
        foreach (var h in header)
        {
            // A job with no line states or money facts still gets a row, using an empty list or
            // zeroed facts.
            var jobStates = states.GetValueOrDefault(h.JobId) ?? [];
            var facts = money.GetValueOrDefault(h.JobId) ?? new JobMoneyFacts([], 0m, 0m);
            var row = ToRow(h, jobStates, unbilled.GetValueOrDefault(h.JobId), facts, scope);
            if (filter.WaitingOnly && !IsWaiting(row))
            {
                continue;
            }
            // Truncation is flagged only when a further waiting job turns up after max rows are
            // kept.
            if (filter.WaitingOnly && rows.Count == max)
            {
                truncated = true;
                break;
            }
            // A row whose currency status is unknown (null) counts as foreign like a true one; two
            // foreign invoices plus a null flag add 3.
            foreignCount += row.ForeignInvoiceCount + (row.IsForeignCurrency != false ? 1 : 0);
            rows.Add(row);
        }

        // The foreign count covers the returned rows only, not the rows cut off by truncation.
        return new JobBoardResult(rows, truncated, foreignCount);
    }

    // Oldest first by received time, else the doc date, then doc no and id
    // for a stable order.
    public static IReadOnlyList<JobBoardRow> OldestFirst(IEnumerable<JobBoardRow> rows) =>
        rows.OrderBy(r => r.ReceivedAt ?? new DateTimeOffset(r.Date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero))
            .ThenBy(r => r.DocNo, StringComparer.Ordinal)
            .ThenBy(r => r.JobId)
            .ToList();

    // A job waits while it is open and either awaits approval or has
    // pending lines.
    public static bool IsWaiting(JobBoardRow row) =>
        !row.Terminal && (row.StateCode == FsmJobCard.AwaitingApproval || row.PendingLineCount > 0);

    /// <summary>
    /// Blank or unparsable text yields null; text without an offset is read as UTC, parsed with
    /// invariant culture.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string? text) =>
        string.IsNullOrWhiteSpace(text)
        || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? null : value;
}
