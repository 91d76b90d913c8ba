/*
 * Builds the SQL behind a garage's job-card hub and shapes its results. Every query starts from
 * the same document base: this company, job-card type, not deleted, and within branch scope. The
 * tile-key expression is computed once and reused, so tiles, funnel buckets and the state filter
 * sort jobs into the same buckets. The count methods each run one aggregate query. PageAsync first
 * asks the insurance seam for matching job ids, then runs one filtered, searched and sorted query,
 * and maps each raw row through ToDto and StateOf using the garage clock. Nothing here keeps state
 * between calls; callers supply an open connection and an optional transaction.
 */
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The Jobs hub projection: the vehicle tiles with their counts, the funnel, the state-pill filter,
/// the range, and the book. Each tile counts its own <see cref="GarageJobTile.KeySql"/>.
/// </summary>
public static class GarageJobList
{
    /// <summary>The sortable columns; anything else is the date book.</summary>
    public const string SortDate = "date";
    public const string SortJobNo = "jobNo";
    public const string SortPlate = "plate";
    public const string SortCustomer = "customer";
    public const string SortStatus = "status";
    public const string SortDays = "days";
    public const string SortDelivered = "delivered";

    /// <summary>The stored order keys a request may sort by.</summary>
    public static readonly string[] SortKeys =
        [SortDate, SortJobNo, SortPlate, SortCustomer, SortStatus, SortDays, SortDelivered];

    /// <summary>
    /// A job is terminal when its workflow state row is flagged terminal or the document itself is
    /// cancelled. When no state row joins, COALESCE yields false, so such a job counts as open
    /// unless it is cancelled.
    /// </summary>
    private const string TerminalSql = "(COALESCE(ws.is_terminal, false) OR d.status = 'CANCELLED')";

    // The "Days" sort key: the moment the job came in — the scheduled reception ("receivedAt") when it
    // holds a timestamp, else the doc date. Terminal jobs have no key.
    private const string DaysInSql = "CASE WHEN " + TerminalSql + " THEN NULL"
        + " WHEN d.extra->>'receivedAt' ~ '^\\d{4}-\\d{2}-\\d{2}T'"
        + " THEN (d.extra->>'receivedAt')::timestamptz"
        + " ELSE d.doc_date::timestamptz END";

    // The moment a delivered job was handed over: its DELIVERED transition, else its latest release.
    private const string DeliveredAtSql =
        "(CASE WHEN d.workflow_state = 'DELIVERED' THEN COALESCE("
        + "(SELECT max(wh.acted_at) FROM doc_workflow_history wh WHERE wh.doc_id = d.id AND wh.to_state = 'DELIVERED'),"
        + "(SELECT max(g.released_at) FROM garage_release g"
        + " WHERE g.company_id = d.company_id AND g.garage_job_id = d.id AND g.kind = 'RELEASE' AND NOT g.is_deleted)) END)";

    // The "Put on Hold" reason abbreviates into the ON_HOLD pill, so the
    // full reason shows on the row's second line: the note of the job's latest ON_HOLD transition.
    private const string HoldReasonSql =
        "(CASE WHEN d.workflow_state = 'ON_HOLD' AND d.status <> 'CANCELLED' THEN "
        + "(SELECT NULLIF(btrim(wh.note), '') FROM doc_workflow_history wh"
        + " WHERE wh.doc_id = d.id AND wh.to_state = 'ON_HOLD' AND NOT wh.is_deleted"
        + " ORDER BY wh.acted_at DESC LIMIT 1) END)";

    /// <summary>
    /// The "Invoiced" flag: a submitted or amended sales invoice of the job stands.
    /// </summary>
    private const string InvoicedSql =
        "EXISTS (SELECT 1 FROM doc si WHERE si.company_id = d.company_id AND si.garage_job_id = d.id AND si.doc_type = 'SI'"
        + "\n        AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted)";

    /// <summary>
    /// Both joins are LEFT joins, so a job still appears when its company has no active job-card
    /// workflow or its state code has no state row. Its state name, tone, sort order and terminal
    /// flag are then null.
    /// </summary>
    private const string BaseFrom =
        "FROM doc d\r\n"
        + "LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted\r\n"
        + "LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted";

    private const string BaseWhere =
        "d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted\r\n"
        + "  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))";

    /// <summary>
    /// Trims the stored number and drops a trailing amend suffix: ' 12345/A12 ' gives '12345'. A
    /// null input gives an empty string. The pattern is anchored at the end, so '12/A1X' is
    /// returned unchanged.
    /// </summary>
    public static string JobNoOf(string docNo)
        => AmendSuffix.Replace((docNo ?? "").Trim(), "");

    // The amend suffix ("12345/A1") that JobNoOf strips.
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Evaluated once during type initialisation. It maps a job's workflow state and document
    /// status to a tile key, and that one key drives tile grouping, the funnel's Awaiting and
    /// Approved buckets, and the page's state filter.
    /// </summary>
    private static readonly string TileSql = GarageJobTile.KeySql("d.workflow_state", "d.status");

    /// <summary>The vehicle tiles with their counts over the range and branch scope; ALL sums the others.</summary>
    /// <remarks>
    /// Drafts are left out; terminal jobs count only from the range start, open ones whatever their date.
    /// </remarks>
    public static async Task<IReadOnlyList<JobTileDto>> TilesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        DateOnly from, DateOnly? to, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // Drafts are excluded outright. A terminal job counts only when its doc date is on or
        // after From, while an open job counts whatever its date, so an old job that is still open
        // keeps showing in the tiles. The optional To bound applies to both kinds. GROUP BY 1
        // yields one row per tile key.
        var sql = $"SELECT {TileSql} AS Tile, count(*)::int AS Count\r\n{BaseFrom}\r\nWHERE {BaseWhere} AND d.status <> 'DRAFT'\r\n"
            + $"  AND (d.doc_date >= @From::date OR NOT {TerminalSql})\r\n"
            + $"  AND (@To::date IS NULL OR d.doc_date <= @To::date)\r\nGROUP BY 1";
        // The dates are sent as midnight DateTime values and cast back to date in SQL. A null To
        // is sent as a null parameter, which the IS NULL guard reads as no upper bound. The branch
        // ids are copied to an array so they bind to ANY.
        var counts = (await conn.QueryAsync<(string Tile, int Count)>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = from.ToDateTime(TimeOnly.MinValue),
            To = to?.ToDateTime(TimeOnly.MinValue),
            AllBranches = allBranches,
            AllowedBranchIds = allowedBranchIds.ToArray()
        }, tx, cancellationToken: ct))).ToList();
        // Every key in GarageJobTile.Keys is returned in that order, and a key with no grouped row
        // gets zero. ALL is the sum of every grouped row, including rows whose key is not in Keys.
        // For example, rows of 4 and 2 for two tiles give those tiles 4 and 2, every other tile 0,
        // and ALL 6.
        return GarageJobTile.Keys
            .Select(key => new JobTileDto(key, key == "ALL" ? counts.Sum(r => r.Count) : counts.Where(r => r.Tile == key).Sum(r => r.Count)))
            .ToList();
    }

    /// <summary>The draft tile's true count — drafts minus estimate drafts, up to the range end.</summary>
    public static Task<int> DraftCountAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds, DateOnly? to, CancellationToken ct)
        => conn.ExecuteScalarAsync<int>(new CommandDefinition(
            $"SELECT count(*)::int FROM doc d\r\nWHERE {BaseWhere} AND d.status = 'DRAFT' AND NOT {GarageEstimateFirst.IsEstimateDraft("d")}"
            + " AND (@To::date IS NULL OR d.doc_date <= @To::date)",
            new
            {
                CompanyId = companyId,
                AllBranches = allBranches,
                AllowedBranchIds = allowedBranchIds.ToArray(),
                To = to?.ToDateTime(TimeOnly.MinValue),
            }, tx, cancellationToken: ct));

    /// <summary>
    /// Job cards with an open estimate — the "Awaiting approval" tab's count.
    /// </summary>
    public static Task<int> EstimateCountAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
        => conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM doc d\r\n"
            + "WHERE d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted\r\n"
            + "  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds)) AND "
            + GarageEstimateFirst.IsOpenEstimate("d"),
            new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray() },
            tx, cancellationToken: ct));

    /// <summary>The funnel panel's counts over the range.</summary>
    public static async Task<JobFunnelDto> FunnelAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, DateOnly from,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // All buckets come from one scan over jobs dated on or after From. Unlike the tiles, there
        // is no upper bound and no exception for open jobs. The buckets overlap. CheckIns counts
        // every job in range, drafts included. Drafts are drafts with no live estimate row.
        // Estimates counts any job with an estimate or an ESTIMATE revision, whatever its status.
        // Awaiting covers open estimates plus submitted or amended jobs in the NON_APPROVED tile.
        // Approved covers submitted or amended jobs outside CHECK_IN and NON_APPROVED. One job can
        // count in several buckets.
        var sql =
            "SELECT count(*)::int AS CheckIns,\r\n"
            + "       count(*) FILTER (WHERE d.status = 'DRAFT' AND NOT EXISTS (SELECT 1 FROM garage_job_estimate est WHERE est.garage_job_id = d.id AND NOT est.is_deleted))::int AS Drafts,\r\n"
            + "       count(*) FILTER (WHERE EXISTS (SELECT 1 FROM garage_job_estimate est WHERE est.garage_job_id = d.id AND NOT est.is_deleted)"
            + " OR EXISTS (SELECT 1 FROM garage_estimate_revision r WHERE r.garage_job_id = d.id AND r.kind = 'ESTIMATE' AND NOT r.is_deleted))::int AS Estimates,\r\n"
            + $"       count(*) FILTER (WHERE {GarageEstimateFirst.IsOpenEstimate("d")}\r\n"
            + $"                           OR (d.status IN ('SUBMITTED', 'AMENDED') AND {TileSql} = 'NON_APPROVED'))::int AS Awaiting,\r\n"
            + $"       count(*) FILTER (WHERE d.status IN ('SUBMITTED', 'AMENDED')\r\n"
            + $"                           AND {TileSql} NOT IN ('CHECK_IN', 'NON_APPROVED'))::int AS Approved,\r\n"
            + "       count(*) FILTER (WHERE EXISTS (SELECT 1 FROM garage_job_estimate est WHERE est.garage_job_id = d.id AND est.status = 'DECLINED' AND NOT est.is_deleted))::int AS Declined,\r\n"
            + $"       count(*) FILTER (WHERE d.status IN ('SUBMITTED', 'AMENDED'))::int AS Jobs,\r\n"
            + $"       count(*) FILTER (WHERE {InvoicedSql})::int AS Invoiced,\r\n"
            + "       count(*) FILTER (WHERE d.status = 'CANCELLED')::int AS Cancelled\r\n"
            + $"FROM doc d\r\n"
            + $"WHERE {BaseWhere} AND d.doc_date >= @From::date";
        // There is no To parameter, so the funnel runs from From with no end date.
        var p = new
        {
            CompanyId = companyId,
            From = from.ToDateTime(TimeOnly.MinValue),
            AllBranches = allBranches,
            AllowedBranchIds = allowedBranchIds.ToArray()
        };
        // Dapper fills a value tuple by position, so the element order here must match the SELECT
        // column order exactly. An aggregate without GROUP BY always returns exactly one row, so
        // an empty range gives all zeros and QuerySingleAsync does not throw.
        var (checkIns, drafts, estimates, awaiting, approved, declined, jobs, invoiced, cancelled)
            = await conn.QuerySingleAsync<(int CheckIns, int Drafts, int Estimates, int Awaiting, int Approved, int Declined, int Jobs, int Invoiced, int Cancelled)>(
                new CommandDefinition(sql, p, tx, cancellationToken: ct));
        // The range start is sent back as an invariant-culture yyyy-MM-dd string, so its format
        // does not depend on the server culture.
        return new JobFunnelDto(from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            checkIns, drafts, estimates, awaiting, approved, declined, jobs, invoiced, cancelled);
    }

    /// <summary>
    /// The Dapper target for one page row. Its property names match the SELECT aliases of the page
    /// query, so renaming either side silently leaves a property at its default.
    /// </summary>
    private sealed class Row
    {
        public Guid JobId { get; set; }
        public Guid? PartyId { get; set; }
        public Guid? AssetId { get; set; }
        public string DocNo { get; set; } = "";
        /// <summary>
        /// Already formatted as YYYY-MM-DD by to_char. ToDto parses it with that exact pattern for
        /// the age fallback, so the two formats must stay in step.
        /// </summary>
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string? StateCode { get; set; }
        public string? StateName { get; set; }
        public string? StateTone { get; set; }
        public bool Terminal { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string? PlateDisplay { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Vin { get; set; }
        public string? AdvisorName { get; set; }
        /// <summary>
        /// Raw JSON text, with no guarantee it holds a timestamp. ToDto reads it through
        /// ParseInstant, which gives null for empty or unreadable values.
        /// </summary>
        public string? ReceivedAt { get; set; }
        public string? PromisedAt { get; set; }
        public string? Bay { get; set; }
        public decimal? Value { get; set; }
        public string? Complaint { get; set; }
        /// <summary>
        /// Non-null only for DELIVERED jobs. It holds the latest DELIVERED transition, or else the
        /// latest live release of kind RELEASE.
        /// </summary>
        public DateTime? DeliveredAt { get; set; }
        public string? HoldReason { get; set; }
        public string? LpoNo { get; set; }
        public string? ManualRef { get; set; }
        public bool Invoiced { get; set; }
        /// <summary>
        /// Filled by count(*) OVER(), so every row carries the same value: the number of rows
        /// matching all filters before LIMIT and OFFSET.
        /// </summary>
        public int Total { get; set; }
    }

    /// <summary>One filtered, sorted page of rows with its real total; empty when asked past the end.</summary>
    /// <param name="insurance">The claims seam (<see cref="IJobHubInsurance"/>) — the claim search and the claim chips.</param>
    /// <param name="canSeePrices">Whether the caller may see the job values and the claim amounts.</param>
    public static async Task<PagedResult<JobListRowDto>> PageAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, GarageClock clock, JobListQuery query,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds,
        IJobHubInsurance insurance, bool canSeePrices,
        CancellationToken ct, bool canSeeInsurance = true)
    {
        // The Expense Books values: a 2-character minimum, LIKE metacharacters escaped.
        var q = query.Q?.Trim();
        // A one-character query is dropped, so it acts as no search instead of matching almost
        // everything. Whitespace-only input trims to an empty string and is dropped too.
        if (q != null && q.Length < 2)
        {
            q = null;
        }

        // Identity across the seam — the jobs whose claims match the search, resolved to garage jobs.
        // Hidden entirely when the caller may not see insurance.
        IReadOnlyCollection<Guid>? claimMatches = q != null && canSeeInsurance
            ? await insurance.JobIdsAsync(conn, tx, companyId, q, null, ct)
            : null;

        // The Insurance tab's own book — the seam's jobs with a claim; an empty book is an empty page.
        IReadOnlyCollection<Guid>? onlyJobIds = null;
        // For the insurance-only book, the seam is asked for every job with a claim, with no
        // search text and the flag set to true. A null answer becomes an empty list. These ids are
        // bound as @InsuranceJobs, and the caller's own OnlyJobIds list is bound separately, so a
        // job must appear in both when both are given.
        if (query.InsuranceOnly)
        {
            onlyJobIds = await insurance.JobIdsAsync(conn, tx, companyId, null, true, ct) ?? [];
            // If the seam reports itself unavailable, or no job has a claim, the method returns no
            // rows and a total of 0 without running the main query.
            if (!insurance.Available || onlyJobIds.Count == 0)
            {
                return new PagedResult<JobListRowDto>([], 0, query.Page, query.Size);
            }
        }

        // The ALL pseudo-state and duplicates are removed. If nothing remains, the parameter is
        // sent as null, so asking only for ALL means no state filter.
        var states = query.States?.Where(s => s != "ALL").Distinct().ToArray();

        // The value terms, decided once per request.
        var terms = q == null ? null : GarageLookupApi.Terms.From(q);
        // JobPrefix matches a number that starts with the query. JobAfterDash matches one where
        // some part after a dash starts with it, so 'ab12' finds both 'AB12…' and 'X-AB12…'. The
        // query is upper-cased to compare with upper(d.doc_no) and passed through LikeEscape
        // before the wildcards are added, to pair with the ESCAPE clauses.
        string? jobPrefix = q == null ? null : GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%";
        string? jobAfterDash = q == null ? null : "%-" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%";
        // Prefix for the job no., contains for the LPO/manual no.
        string? jobContains = q == null ? null : "%" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%";
        // Per-token LIKEs over the folded party and vehicle names.
        string[] wordLikes = q == null ? [] : GarageSearchText.LikeTokens(q);
        // One round trip returns the page rows plus, through the window count, the filtered total.
        // In the tab clause, Estimates overrides everything else and shows only open estimates.
        // Otherwise Drafts shows non-estimate drafts, All shows everything, and the default shows
        // every non-draft. The From bound is skipped for the estimate book and whenever
        // DeliveredDays is set. With DeliveredDays set, only DELIVERED jobs handed over within
        // that many days pass, since the delivery moment is null for every other state. An empty
        // ClaimJobIds array matches nothing. Page 3 at size 20 reads from offset 40.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(
            $"SELECT d.id AS JobId, {GarageEstimateFirst.JobDisplayNo("d")} AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.status AS Status,\r\n"
            + $"       d.workflow_state AS StateCode, ws.name AS StateName, ws.tone AS StateTone,\r\n"
            + $"       {TerminalSql} AS Terminal,\r\n"
            + $"       d.party_id AS PartyId, p.code AS PartyCode, p.name AS PartyName,\r\n"
            + $"       d.garage_vehicle_id AS AssetId, a.plate_display AS PlateDisplay, a.make AS Make, a.model AS Model,\r\n"
            + $"       a.model_year::int AS Year, a.secondary_ref AS Vin, e.name AS AdvisorName,\r\n"
            + $"       d.extra->>'receivedAt' AS ReceivedAt, d.extra->>'promisedAt' AS PromisedAt,\r\n"
            + $"       NULLIF(btrim(d.extra->>'bay'), '') AS Bay, d.grand_total AS Value,\r\n"
            + $"       NULLIF(btrim(d.lpo_no), '') AS LpoNo, NULLIF(btrim(d.manual_ref), '') AS ManualRef,\r\n"
            + $"       NULLIF(btrim(split_part(COALESCE(d.extra->>'complaints', ''), E'\\n', 1)), '') AS Complaint,\r\n"
            + $"       {DeliveredAtSql} AS DeliveredAt,\r\n"
            + $"       {HoldReasonSql} AS HoldReason,\r\n"
            + $"       {InvoicedSql} AS Invoiced,\r\n"
            + $"       (count(*) OVER())::int AS Total\r\n"
            + $"{BaseFrom}\r\n"
            + $"LEFT JOIN party p ON p.id = d.party_id\r\n"
            + $"LEFT JOIN garage_vehicle a ON a.id = d.garage_vehicle_id AND a.company_id = d.company_id\r\n"
            + $"LEFT JOIN employee e ON e.id = d.salesman_id\r\n"
            + $"WHERE {BaseWhere}\r\n"
            // The Drafts tab leaves estimate drafts out; the "Awaiting approval" tab shows the open estimates.
            + $"  AND ((@Estimates AND {GarageEstimateFirst.IsOpenEstimate("d")})\r\n"
            + $"       OR (NOT @Estimates AND @Drafts AND d.status = 'DRAFT' AND NOT {GarageEstimateFirst.IsEstimateDraft("d")})\r\n"
            + $"       OR (NOT @Estimates AND @All)\r\n"
            + $"       OR (NOT @Estimates AND NOT @Drafts AND d.status <> 'DRAFT'))\r\n"
            + $"  AND (@Estimates OR @DeliveredDays::int IS NOT NULL OR d.doc_date >= @From::date OR NOT {TerminalSql})\r\n"
            + $"  AND (@To::date IS NULL OR d.doc_date <= @To::date)\r\n"
            + $"  AND (@DeliveredDays::int IS NULL OR {DeliveredAtSql} >= now() - make_interval(days => @DeliveredDays::int))\r\n"
            + $"  AND (@States::text[] IS NULL OR {TileSql} = ANY(@States))\r\n"
            // The Invoiced / Not invoiced toggle pair.
            + $"  AND (@Invoiced::boolean IS NULL OR {InvoicedSql} = @Invoiced::boolean)\r\n"
            + $"  AND (@AdvisorId::uuid IS NULL OR d.salesman_id = @AdvisorId::uuid)\r\n"
            + $"  AND (@InsuranceJobs::uuid[] IS NULL OR d.id = ANY(@InsuranceJobs))\r\n"
            + $"  AND (@OnlyJobIds::uuid[] IS NULL OR d.id = ANY(@OnlyJobIds))\r\n"
            + $"  AND (@Q::text IS NULL\r\n"
            + $"       OR upper(d.doc_no) LIKE @JobPrefix ESCAPE '\\' OR upper(d.doc_no) LIKE @JobAfterDash ESCAPE '\\'\r\n"
            // The estimate number finds the job before and after the approval
            + $"       OR upper(COALESCE({GarageEstimateFirst.EstNoOf("d")}, '')) LIKE @JobPrefix ESCAPE '\\'\r\n"
            + $"       OR upper(COALESCE({GarageEstimateFirst.EstNoOf("d")}, '')) LIKE @JobAfterDash ESCAPE '\\'\r\n"
            // The customer's LPO no. and the manual (paper) reference no. of the job
            + $"       OR upper(COALESCE(d.lpo_no, '')) LIKE @JobContains ESCAPE '\\'\r\n"
            + $"       OR upper(COALESCE(d.manual_ref, '')) LIKE @JobContains ESCAPE '\\'\r\n"
            + $"       OR (@PlateNumber::text IS NOT NULL AND a.asset_class = 'VEHICLE'\r\n"
            + $"           AND (a.primary_ref = @PlateNumber OR (@PlatePrefix AND a.primary_ref LIKE @PlatePrefixLike ESCAPE '\\'))\r\n"
            + $"           AND (@PlateCode::text IS NULL OR a.ref_code = @PlateCode)\r\n"
            + $"           AND (@PlateRegion::text IS NULL OR a.ref_region = @PlateRegion))\r\n"
            + $"       OR (@Vin::text IS NOT NULL AND a.secondary_ref LIKE @VinLike ESCAPE '\\')\r\n"
            + $"       OR (@Name::text IS NOT NULL AND (lower(p.name) LIKE @Name ESCAPE '\\'\r\n"
            + $"           OR (p.name_ar IS NOT NULL AND lower(p.name_ar) LIKE @Name ESCAPE '\\')))\r\n"
            + $"       OR (@Nsn::text IS NOT NULL\r\n"
            + $"           AND ((p.phone IS NOT NULL AND regexp_replace(COALESCE(p.phone, ''), '\\D', '', 'g') LIKE @NsnLike)\r\n"
            + $"                OR (p.mobile IS NOT NULL AND regexp_replace(COALESCE(p.mobile, ''), '\\D', '', 'g') LIKE @NsnLike)))\r\n"
            + $"       OR (cardinality(@WordLikes) > 0 AND {GarageSearchText.FoldSql("COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '')")} LIKE ALL(@WordLikes))\r\n"
            + $"       OR (cardinality(@WordLikes) > 0 AND {GarageSearchText.FoldSql("COALESCE(a.make, '') || ' ' || COALESCE(a.model, '') || ' ' || COALESCE(a.colour, '')")} LIKE ALL(@WordLikes))\r\n"
            + $"       OR d.id = ANY(@ClaimJobIds))\r\n"
            + $"ORDER BY {OrderBy(query.Sort, query.Descending)}\r\n"
            + $"LIMIT @Size OFFSET @Offset",
            new
            {
                CompanyId = companyId,
                AllBranches = allBranches,
                AllowedBranchIds = allowedBranchIds.ToArray(),
                Drafts = query.Drafts,
                Estimates = query.Estimates,
                All = query.All,
                From = query.From.ToDateTime(TimeOnly.MinValue),
                To = query.To?.ToDateTime(TimeOnly.MinValue),
                States = states is { Length: > 0 } ? states : null,
                query.AdvisorId,
                InsuranceJobs = onlyJobIds is null ? null : onlyJobIds.ToArray(),
                OnlyJobIds = query.OnlyJobIds is null ? null : query.OnlyJobIds.ToArray(),
                query.DeliveredDays,
                query.Invoiced,
                Q = q,
                JobPrefix = jobPrefix,
                JobAfterDash = jobAfterDash,
                JobContains = jobContains,
                PlateNumber = terms?.PlateNumber,
                PlatePrefix = terms?.PlatePrefix ?? false,
                PlatePrefixLike = terms?.PlatePrefixLike,
                PlateCode = terms?.PlateCode,
                PlateRegion = terms?.PlateRegion,
                Vin = terms?.Vin,
                VinLike = terms?.VinLike,
                Name = terms?.Name,
                Nsn = terms?.Nsn,
                NsnLike = terms?.NsnLike,
                WordLikes = wordLikes,
                ClaimJobIds = (claimMatches ?? []).ToArray(),
                Size = query.Size,
                Offset = (query.Page - 1) * query.Size
            }, tx, cancellationToken: ct))).ToList();
        // An empty page past the first can happen, for example page 5 when only 30 rows now match
        // at size 20. The method then reruns itself as page 1, size 1, only to read the window
        // total, and returns no rows with the real count of 30. The recursion stops because page 1
        // never enters this branch.
        if (rows.Count == 0 && query.Page > 1)
        {
            // The cached tiles can name a count the filtered book no longer has.
            var past = await PageAsync(conn, tx, companyId, clock,
                query with { Page = 1, Size = 1 }, allBranches, allowedBranchIds, insurance, canSeePrices, ct, canSeeInsurance);
            return new PagedResult<JobListRowDto>([], past.Total, query.Page, query.Size);
        }

        // The claim chips, read once for the visible page and masked for callers who may not see insurance.
        var claims = rows.Count == 0
            ? new Dictionary<Guid, JobHubInsuranceDto>()
            : (await insurance.LoadAsync(conn, tx, companyId, rows.Select(r => r.JobId).ToArray(), canSeePrices, ct))
                .ToDictionary(kv => kv.Key, kv => JobHubInsuranceMask.Apply(kv.Value, canSeeInsurance));
        // Insurance details are loaded only for the ids on the visible page, then masked according
        // to canSeeInsurance. The total comes from the first row's window count, or is 0 when page
        // 1 is empty.
        return new PagedResult<JobListRowDto>(
            rows.Select(r => ToDto(r, clock, claims.GetValueOrDefault(r.JobId), canSeePrices)).ToList(),
            rows.Count == 0 ? 0 : rows[0].Total, query.Page, query.Size);
    }

    /// <summary>
    /// Every fragment here is a literal chosen by the sort key, so no request text reaches the
    /// ORDER BY. An unknown or null key falls back to doc-date order. Each order ends with d.id,
    /// which keeps ties stable from one request to the next, so OFFSET paging neither repeats nor
    /// skips rows.
    /// </summary>
    private static string OrderBy(string sort, bool descending)
    {
        var dir = descending ? "DESC" : "ASC";
        // NULLS LAST keeps the rows without a key at the bottom; the doc-no second key breaks ties, newest first.
        // The status sort follows the workflow order (workflow_state sort_order), cancelled last.
        const string statusRank =
            "CASE WHEN d.status = 'CANCELLED' THEN 99"
            + " ELSE COALESCE(ws.sort_order, 98) END";
        // The date order applies the direction to both the date and the doc number. Days inverts
        // the direction: an ascending request lists the latest receptions first, meaning the
        // youngest jobs. Terminal jobs have a null Days key and stay last either way. Status ranks
        // by the workflow's sort order, with a missing order ranked 98 and cancelled jobs 99.
        return sort switch
        {
            SortJobNo => $"d.doc_no {dir}, d.id",
            SortDelivered => $"{DeliveredAtSql} {dir} NULLS LAST, d.doc_no DESC, d.id",
            SortPlate => $"a.plate_display {dir} NULLS LAST, d.doc_no DESC, d.id",
            SortCustomer => $"lower(p.name) {dir} NULLS LAST, d.doc_no DESC, d.id",
            // "Days" is the job's age, so its sort compares the reception instants themselves, in reverse.
            SortDays => $"{DaysInSql} {(descending ? "ASC" : "DESC")} NULLS LAST, d.doc_no DESC, d.id",
            SortStatus => $"{statusRank} {dir}, d.doc_no DESC, d.id",
            _ => $"d.doc_date {dir}, d.doc_no {dir}, d.id"
        };
    }

    private static JobListRowDto ToDto(
        Row r, GarageClock clock, JobHubInsuranceDto? claim, bool canSeePrices)
    {
        // Draft status overrides everything below. A draft reads as Draft, has no age and no due
        // flags, and never shows its value.
        var isDraft = r.Status == "DRAFT";
        var state = StateOf(r, isDraft);
        // Empty or unreadable reception text gives null. The age then falls back to the doc date,
        // while an unreadable promise clears both due flags.
        var received = ParseInstant(r.ReceivedAt);
        var promised = ParseInstant(r.PromisedAt);

        // The age and the "due" flags count live jobs only; the age runs from the reception
        // (else the doc date) to today.
        var counting = !state.Terminal && !isDraft;
        // Age counts from the reception instant, converted to the garage's local date, or else
        // from the doc date. Terminal jobs and drafts get null rather than a number.
        int? days = counting
            ? (received is { } rec ? clock.DaysSince(clock.LocalDate(rec))
                : clock.DaysSince(DateOnly.ParseExact(r.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))
            : null;
        // Overdue means the promised local date is before today; due-today means it equals today.
        // Both are false when there is no readable promise or the job is terminal or a draft. For
        // example, an open job promised yesterday is overdue only.
        var promisedDate = promised is { } pr ? clock.LocalDate(pr) : (DateOnly?)null;
        // Received and promised instants are re-emitted in UTC round-trip form, whatever offset
        // they were stored with. Complaint and hold reason are cut to their first 160 characters,
        // and the hold reason appears only when the resolved state is ON_HOLD. The delivered
        // DateTime is stamped as UTC with SpecifyKind, without changing its clock value. Value is
        // withheld for drafts and for callers without price rights.
        return new JobListRowDto(
            r.JobId,
            JobNoOf(r.DocNo),
            r.DocNo,
            r.Date,
            r.Status,
            state.Code, state.Name, state.Tone, state.Terminal,
            r.PartyId, r.PartyCode, r.PartyName,
            r.AssetId, r.PlateDisplay, r.Make, r.Model, r.Year, r.Vin, r.AdvisorName,
            received?.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            promised?.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            days,
            promisedDate is { } pd && counting && pd < clock.Today,
            promisedDate is { } pt && counting && pt == clock.Today,
            claim is not null,
            claim?.ClaimNo,
            claim?.InsurerName,
            r.Bay,
            canSeePrices && !isDraft ? r.Value : null,
            r.Complaint is { Length: > 160 } complaint ? complaint[..160] : r.Complaint,
            r.DeliveredAt is { } delivered
                ? new DateTimeOffset(DateTime.SpecifyKind(delivered, DateTimeKind.Utc)).ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : null,
            state.Code == "ON_HOLD" ? r.HoldReason is { Length: > 160 } hr ? hr[..160] : r.HoldReason : null,
            r.LpoNo,
            r.ManualRef,
            r.Invoiced);
    }

    /// <summary>
    /// Resolves the card's state in priority order: draft status, then cancelled status, then the
    /// workflow state. A cancelled job always comes out terminal with the danger tone, whatever its
    /// workflow row says.
    /// </summary>
    private static (string? Code, string Name, string? Tone, bool Terminal) StateOf(Row r, bool isDraft)
    {
        if (isDraft)
        {
            return (null, "Draft", "draft", false);
        }

        // A cancelled job-card reads Cancelled, whatever its last operational state was.
        if (r.Status == "CANCELLED")
        {
            return ("CANCELLED", "Cancelled", "danger", true);
        }

        // Otherwise the raw code, tone and terminal flag pass through unchanged. The label comes
        // from GarageJobTile.Word, given the code and the workflow's state name, which is null
        // when no state row joined.
        return (r.StateCode, GarageJobTile.Word(r.StateCode, r.StateName), r.StateTone, r.Terminal);
    }

    /// <summary>
    /// Parses a stored moment; a value without an offset is taken as UTC. Null when empty or unreadable.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string? text)
        => string.IsNullOrWhiteSpace(text)
            || !DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var instant)
            ? null
            : instant;
}
