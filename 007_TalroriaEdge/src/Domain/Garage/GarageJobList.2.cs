using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The Job Card hub list - every job (JC) in a period: desk-entered, walk-in, API, WhatsApp. The list adds the
/// columns the JC doc keeps in its extra columns: the received/promised instant (workflow plan 4b) and the bay.
/// Reference lookups (workflow plan 5a): the same three-term match the estimate lookup uses, plus the insurance
/// claim number (via the IJobHubInsurance overlay port) and a free name/number/make/model search. Plan 8: the
/// state filter and tiles, the RECEIVED chip (non-terminal, not drafts), and the delivered date.
/// </summary>
public static class GarageJobList
{
    public const string SortDate = "date";
    public const string SortJobNo = "jobNo";
    public const string SortPlate = "plate";
    public const string SortCustomer = "customer";
    public const string SortStatus = "status";
    public const string SortDays = "days";
    public const string SortDelivered = "delivered";
    public static readonly string[] SortKeys = [SortDate, SortJobNo, SortPlate, SortCustomer, SortStatus, SortDays, SortDelivered];

    private static readonly Regex AmendSuffix = new("/A\\d+$", RegexOptions.CultureInvariant);
    // The tile key of a row - "CLOSED" for the closed-derived tail, "CANCELLED" for a cancelled JC - OR-ed with the user's
    // garage.jcStateMap overrides (a garage that parks cancelled jobs at JC state REJECTED gets them in the Cancelled tile)
    private static readonly string TileSql = GarageJobTile.KeySql("d.workflow_state", "d.status");
    // HOLD reason: the note the user typed on the HOLD hop, shown on Front Desk's Hold stage row (owner request 2026-10-15)
    // - only while the job is actually on hold and not cancelled.
    private const string HoldReasonSql =
        "(CASE WHEN d.workflow_state = 'ON_HOLD' AND d.status <> 'CANCELLED' THEN\r\n    (SELECT NULLIF(btrim(wh.note), '') FROM doc_workflow_history wh\r\n      WHERE wh.doc_id = d.id AND wh.to_state = 'ON_HOLD' AND NOT wh.is_deleted ORDER BY wh.acted_at DESC LIMIT 1) END)";
    // "the columns after the workflow moves": the delivered date is the last move to DELIVERED a job ever had in its
    // history (so the closed-derived tail carries it); the workflow_state = 'DELIVERED' test means a job that walked
    // back off the tile shows no stale delivered date on its row.
    private const string DeliveredAtSql =
        "(CASE WHEN d.workflow_state = 'DELIVERED' THEN COALESCE(\r\n    (SELECT max(wh.acted_at) FROM doc_workflow_history wh WHERE wh.doc_id = d.id AND wh.to_state = 'DELIVERED'),\r\n    (SELECT max(g.released_at) FROM garage_release g\r\n      WHERE g.company_id = d.company_id AND g.garage_job_id = d.id AND g.kind = 'RELEASE' AND NOT g.is_deleted)) END)"; // the INVOICED chip: a non-deleted posted SI on the JC (matches Estimate Lookup's Invoiced derivation)
    private const string InvoicedSql =
        "EXISTS (SELECT 1 FROM doc si WHERE si.company_id = d.company_id AND si.garage_job_id = d.id AND si.doc_type = 'SI'\r\n        AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted)";
    // the non-terminal-or-in-range gate (owner request 2026-09-19): an open job shows however old it is - it is at the shop
    // now, owned by the people currently using this screen - and the chosen period governs only the closed tail. workflow_state IS NULL
    // (a JC saved under a custom branch journey, or a state code that has since gone) counts as non-terminal on purpose.
    private const string TerminalSql = "(COALESCE(ws.is_terminal, false) OR d.status = 'CANCELLED')";
    private const string BaseFrom =
        "FROM doc d\r\nLEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted\r\nLEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted";
    private const string BaseWhere =
        "d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted\r\n  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))";

    /// <summary>
    /// Strips one trailing amendment marker such as "/A2", so "JC-100/A2" becomes "JC-100" and all
    /// amendments of a job share one job number. A null doc number gives "".
    /// </summary>
    public static string JobNoOf(string docNo) => AmendSuffix.Replace(docNo?.Trim() ?? "", "");

    /// <summary>The per-state tiles counted across the window chips + Period (drafts drew their own rails, request 2026-10-16).</summary>
    public static async Task<IReadOnlyList<JobTileDto>> TilesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, DateOnly from, DateOnly? to, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // Drafts are left out here because they have their own count. Terminal jobs older than
        // From are dropped, but open jobs are counted however old they are, the same gate the list
        // page applies. GROUP BY 1 groups on the tile expression, so each tile key is counted
        // once.
        var counts = (await conn.QueryAsync<(string Tile, int Count)>(new CommandDefinition(
            $"SELECT {TileSql} AS Tile, count(*)::int AS Count\r\n{BaseFrom}\r\nWHERE {BaseWhere} AND d.status <> 'DRAFT'\r\n  AND (d.doc_date >= @From::date OR NOT {TerminalSql})\r\n  AND (@To::date IS NULL OR d.doc_date <= @To::date)\r\nGROUP BY 1",
            new
            {
                CompanyId = companyId, From = from.ToDateTime(TimeOnly.MinValue),
                To = to?.ToDateTime(TimeOnly.MinValue), AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray()
            },
            tx, cancellationToken: ct))).ToList();
        // Every key in GarageJobTile.Keys gets a tile, so a state with no jobs still shows 0. ALL
        // is the sum of every grouped row, including any tile value that matches no listed key, so
        // ALL can exceed the sum of the other tiles.
        return GarageJobTile.Keys.Select(key => new JobTileDto(key,
            key == "ALL" ? counts.Sum(r => r.Count) : counts.Where(r => r.Tile == key).Sum(r => r.Count))).ToList();
    }

    /// <summary>The standing Drafts-tab count (every draft, every date, inside branch scope - never a page of one, owner bug 2026-10-16)
    /// and the Drafts rail's one-week group (plan 5): nil <paramref name="to"/> = the whole tab.</summary>
    public static Task<int> DraftCountAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, DateOnly? to, CancellationToken ct)
        => conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM doc d\r\nWHERE d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted\r\n  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds)) AND d.status = 'DRAFT' AND (@To::date IS NULL OR d.doc_date <= @To::date)",
            new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(), To = to?.ToDateTime(TimeOnly.MinValue) },
            tx, cancellationToken: ct));

    // plan 4 (2026-09-14): Excel-style per-column multi-select replaces the single-state filter that lumped everything
    // CANCELLED under one bucket, so "Repair-STARTED" vs "Repair-PAUSED" vs "Repair-CANCELLED" are filterable distinctly.
    // Pure OR within a column; AND across columns.
    public static async Task<PagedResult<JobListRowDto>> PageAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, GarageClock clock, JobListQuery query, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds,
        IJobHubInsurance insurance, bool canSeePrices, CancellationToken ct, bool canSeeInsurance = true)
    {
        var q = query.Q?.Trim();
        // A one-character search is dropped entirely, so it never runs the LIKE arms against every
        // job.
        if (q is { Length: < 2 }) q = null;
        // the insurance overlay hit feeds the OR-ed search arm - both states, the detail shows which
        IReadOnlyCollection<Guid>? claimMatches = q is null || !canSeeInsurance ? null : await insurance.JobIdsAsync(conn, tx, companyId, q, null, ct);
        // the warranty tickbox pins to the jobs on a WARRANTY claim. An installed insurance AND warranty overlay is a requirement -
        // without both tables the overlay reads nothing, so the filter must match nothing rather than everything
        IReadOnlyCollection<Guid>? insuranceJobs = null;
        if (query.InsuranceOnly)
        {
            // A null answer from the overlay is treated as an empty set. Together with the
            // Available check, the tickbox then returns an empty page with a total of 0 instead of
            // falling through to no filter.
            insuranceJobs = await insurance.JobIdsAsync(conn, tx, companyId, null, true, ct) ?? [];
            if (!insurance.Available || insuranceJobs.Count == 0) return new PagedResult<JobListRowDto>([], 0, query.Page, query.Size);
        }
        // the ALL tile is no state filter
        var states = query.States?.Where(s => s != "ALL").Distinct().ToArray();
        // Terms parses the raw text into plate, VIN, name and phone parts. Each part left null
        // switches off its own OR arm in the SQL.
        var terms = q is null ? null : GarageLookupApi.Terms.From(q);
        // Total is count(*) OVER(), which is taken before LIMIT and OFFSET, so every row carries
        // the full match count. When DeliveredDays is set, the From gate is lifted and the
        // recent-delivery window takes its place, so a job opened long ago but delivered recently
        // still lists. Drafts and non-drafts never mix on one page.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(
            $"SELECT d.id AS JobId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.status AS Status,\r\n       d.workflow_state AS StateCode, ws.name AS StateName, ws.tone AS StateTone,\r\n       {TerminalSql} AS Terminal,\r\n       d.party_id AS PartyId, p.code AS PartyCode, p.name AS PartyName,\r\n       d.garage_vehicle_id AS AssetId, a.plate_display AS PlateDisplay, a.make AS Make, a.model AS Model,\r\n       a.model_year::int AS Year, a.secondary_ref AS Vin, e.name AS AdvisorName,\r\n       d.extra->>'receivedAt' AS ReceivedAt, d.extra->>'promisedAt' AS PromisedAt,\r\n       NULLIF(btrim(d.extra->>'bay'), '') AS Bay, d.grand_total AS Value,\r\n       NULLIF(btrim(d.lpo_no), '') AS LpoNo, NULLIF(btrim(d.manual_ref), '') AS ManualRef,\r\n       NULLIF(btrim(split_part(COALESCE(d.extra->>'complaints', ''), E'\\n', 1)), '') AS Complaint,\r\n       {DeliveredAtSql} AS DeliveredAt,\r\n       {HoldReasonSql} AS HoldReason,\r\n       {InvoicedSql} AS Invoiced,\r\n       (count(*) OVER())::int AS Total\r\n{BaseFrom}\r\nLEFT JOIN party p ON p.id = d.party_id\r\nLEFT JOIN garage_vehicle a ON a.id = d.garage_vehicle_id AND a.company_id = d.company_id\r\nLEFT JOIN employee e ON e.id = d.salesman_id\r\nWHERE {BaseWhere}\r\n  AND ((@Drafts AND d.status = 'DRAFT') OR (NOT @Drafts AND d.status <> 'DRAFT'))\r\n  AND (@DeliveredDays::int IS NOT NULL OR d.doc_date >= @From::date OR NOT {TerminalSql})\r\n  AND (@To::date IS NULL OR d.doc_date <= @To::date)\r\n  AND (@DeliveredDays::int IS NULL OR {DeliveredAtSql} >= now() - make_interval(days => @DeliveredDays::int))\r\n  AND (@States::text[] IS NULL OR {TileSql} = ANY(@States))\r\n  AND (@Invoiced::boolean IS NULL OR {InvoicedSql} = @Invoiced::boolean)\r\n  AND (@AdvisorId::uuid IS NULL OR d.salesman_id = @AdvisorId::uuid)\r\n  AND (@InsuranceJobs::uuid[] IS NULL OR d.id = ANY(@InsuranceJobs))\r\n  AND (@OnlyJobIds::uuid[] IS NULL OR d.id = ANY(@OnlyJobIds))\r\n  AND (@Q::text IS NULL\r\n       OR upper(d.doc_no) LIKE @JobPrefix ESCAPE '\\'\r\n       OR upper(d.doc_no) LIKE @JobAfterDash ESCAPE '\\'\r\n       -- owner request 2026-10-26: the customer's LPO no. and the manual (paper) reference no. of the job\r\n       OR upper(COALESCE(d.lpo_no, '')) LIKE @JobContains ESCAPE '\\'\r\n       OR upper(COALESCE(d.manual_ref, '')) LIKE @JobContains ESCAPE '\\'\r\n       OR (@PlateNumber::text IS NOT NULL AND a.asset_class = 'VEHICLE'\r\n           AND (a.primary_ref = @PlateNumber OR (@PlatePrefix AND a.primary_ref LIKE @PlatePrefixLike ESCAPE '\\'))\r\n           AND (@PlateCode::text IS NULL OR a.ref_code = @PlateCode)\r\n           AND (@PlateRegion::text IS NULL OR a.ref_region = @PlateRegion))\r\n       OR (@Vin::text IS NOT NULL AND a.secondary_ref LIKE @VinLike ESCAPE '\\')\r\n       OR (@Name::text IS NOT NULL AND (lower(p.name) LIKE @Name ESCAPE '\\'\r\n                                        OR (p.name_ar IS NOT NULL AND lower(p.name_ar) LIKE @Name ESCAPE '\\')))\r\n       OR (@Nsn::text IS NOT NULL\r\n           AND ((p.phone IS NOT NULL AND regexp_replace(COALESCE(p.phone, ''), '\\D', '', 'g') LIKE @NsnLike)\r\n                OR (p.mobile IS NOT NULL AND regexp_replace(COALESCE(p.mobile, ''), '\\D', '', 'g') LIKE @NsnLike)))\r\n       OR (cardinality(@WordLikes) > 0 AND {GarageSearchText.FoldSql("COALESCE(p.name, '') || ' ' || COALESCE(p.name_ar, '')")} LIKE ALL(@WordLikes))\r\n       OR (cardinality(@WordLikes) > 0 AND {GarageSearchText.FoldSql("COALESCE(a.make, '') || ' ' || COALESCE(a.model, '') || ' ' || COALESCE(a.colour, '')")} LIKE ALL(@WordLikes))\r\n       OR d.id = ANY(@ClaimJobIds))\r\nORDER BY {OrderBy(query.Sort, query.Descending)}\r\nLIMIT @Size OFFSET @Offset",
            new
            {
                CompanyId = companyId,
                AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(),
                query.Drafts,
                From = query.From.ToDateTime(TimeOnly.MinValue), To = query.To?.ToDateTime(TimeOnly.MinValue),
                States = states is { Length: > 0 } ? states : null,
                query.AdvisorId, InsuranceJobs = insuranceJobs?.ToArray(), OnlyJobIds = query.OnlyJobIds?.ToArray(), query.DeliveredDays, query.Invoiced,
                Q = q, JobPrefix = q is null ? null : GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%",
                JobAfterDash = q is null ? null : "%-" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%",
                JobContains = q is null ? null : "%" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%",
                PlateNumber = terms?.PlateNumber, PlatePrefix = terms?.PlatePrefix ?? false, terms?.PlatePrefixLike, PlateCode = terms?.PlateCode, PlateRegion = terms?.PlateRegion,
                Vin = terms?.Vin, VinLike = terms?.VinLike, Name = terms?.Name, Nsn = terms?.Nsn, terms?.NsnLike,
                // every space-separated word must be somewhere in the customer or the car (locked 2026-10-08)
                WordLikes = q is null ? Array.Empty<string>() : GarageSearchText.LikeTokens(q), ClaimJobIds = (claimMatches ?? []).ToArray(),
                query.Size, Offset = (query.Page - 1) * query.Size
            }, tx, cancellationToken: ct))).AsList();

        // page past the end (e.g. a stale page cached across a filter change) - an empty page carrying the real total,
        // counted by a one-row read of page 1
        if (rows.Count == 0 && query.Page > 1)
        {
            // A page past the end returns no rows, so the window count is lost with them.
            // Re-running the same filters as page 1, size 1, costs one row and recovers the real
            // total. The recursion cannot repeat because page 1 never takes this branch.
            var firstPage = await PageAsync(conn, tx, companyId, clock, query with { Page = 1, Size = 1 }, allBranches,
                allowedBranchIds, insurance, canSeePrices, ct, canSeeInsurance);
            return new PagedResult<JobListRowDto>([], firstPage.Total, query.Page, query.Size);
        }

        // The insurance overlay is loaded only for the job ids on this page. The mask is applied
        // per row, so rows the caller may not see insurance for still get a claim entry, but a
        // masked one.
        var claims = rows.Count == 0
            ? new Dictionary<Guid, JobHubInsuranceDto>()
            : (await insurance.LoadAsync(conn, tx, companyId, rows.Select(r => r.JobId).ToArray(), canSeePrices, ct))
                .ToDictionary(kv => kv.Key, kv => JobHubInsuranceMask.Apply(kv.Value, canSeeInsurance));
        // Total comes from the first row because every row carries the same window count. An empty
        // page 1 reports 0.
        var items = rows.Select(r => ToDto(r, clock, claims.GetValueOrDefault(r.JobId), canSeePrices)).ToList();
        return new PagedResult<JobListRowDto>(items, rows.Count == 0 ? 0 : rows[0].Total, query.Page, query.Size);
    }

    private static string OrderBy(string sort, bool descending)
    {
        var direction = descending ? "DESC" : "ASC";
        // LAST in the day (owner request 2026-07-09): among same-day jobs the receipt time decides first / last across
        // all four directions - the date-only / non-terminal fallback breaks ties the same way
        var receivedAtEpoch = "CASE WHEN (COALESCE(ws.is_terminal, false) OR d.status = 'CANCELLED') THEN NULL WHEN d.extra->>'receivedAt' ~ '^\\d{4}-\\d{2}-\\d{2}T' THEN (d.extra->>'receivedAt')::timestamptz ELSE d.doc_date::timestamptz END";
        // Every branch ends on d.id so that rows with equal keys keep a fixed order between pages.
        // Without that tie-break, OFFSET paging could repeat or skip rows.
        return sort switch
        {
            SortJobNo => $"d.doc_no {direction}, d.id",
            // never-delivered jobs sink to the bottom whichever way the sort runs (owner mid-feature change 2026-10-15)
            SortDelivered => $"(CASE WHEN d.workflow_state = 'DELIVERED' THEN COALESCE(\r\n    (SELECT max(wh.acted_at) FROM doc_workflow_history wh WHERE wh.doc_id = d.id AND wh.to_state = 'DELIVERED'),\r\n    (SELECT max(g.released_at) FROM garage_release g\r\n      WHERE g.company_id = d.company_id AND g.garage_job_id = d.id AND g.kind = 'RELEASE' AND NOT g.is_deleted)) END) {direction} NULLS LAST, d.doc_no DESC, d.id",
            SortPlate => $"a.plate_display {direction} NULLS LAST, d.doc_no DESC, d.id",
            SortCustomer => $"lower(p.name) {direction} NULLS LAST, d.doc_no DESC, d.id",
            SortStatus => $"CASE WHEN d.status = 'CANCELLED' THEN 99 ELSE COALESCE(ws.sort_order, 98) END {direction}, d.doc_no DESC, d.id",
            SortDays => $"{receivedAtEpoch} {(descending ? "ASC" : "DESC")} NULLS LAST, d.doc_no DESC, d.id",
            _        => $"d.doc_date {direction}, d.doc_no {direction}, d.id"
        };
    }

    private static JobListRowDto ToDto(Row r, GarageClock clock, JobHubInsuranceDto? claim, bool canSeePrices)
    {
        var isDraft = r.Status == "DRAFT";
        // Draft and cancelled override the workflow columns. Every flag below, including received,
        // days, overdue and due today, follows from the state returned here, not from the raw row.
        var (stateCode, stateName, stateTone, terminal) = StateOf(r, isDraft);
        var receivedAt = ParseInstant(r.ReceivedAt);
        var promisedAt = ParseInstant(r.PromisedAt);
        var received = !terminal && !isDraft; // draft JCs are not "received" yet
        // Days are counted from the local date of receipt. If receivedAt is missing or unparsable,
        // the doc date is used instead. Terminal jobs and drafts get null rather than a running
        // count.
        int? daysToday = received
            ? clock.DaysSince(receivedAt is { } at ? clock.LocalDate(at) : DateOnly.ParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            : null;
        var promised = promisedAt is { } promisedValue ? clock.LocalDate(promisedValue) : (DateOnly?)null;
        return new JobListRowDto(
            r.JobId, JobNoOf(r.DocNo), r.DocNo, r.Date, r.Status, stateCode, stateName, stateTone, terminal,
            r.PartyId, r.PartyCode, r.PartyName, r.AssetId, r.PlateDisplay, r.Make, r.Model, r.Year, r.Vin, r.AdvisorName,
            receivedAt?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), promisedAt?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            daysToday,
            Overdue: received && promised is { } overdueDate && overdueDate < clock.Today, DueToday: received && promised is { } promisedDate && promisedDate == clock.Today,
            claim is not null, claim?.ClaimNo, claim?.InsurerName,
            r.Bay,
            canSeePrices && !isDraft ? r.Value : null, Trunc(r.Complaint), r.DeliveredAt?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            Trunc(stateCode == "ON_HOLD" ? r.HoldReason : null), r.LpoNo, r.ManualRef, r.Invoiced);
    }

    // a draft's workflow state reads as "Draft"; a cancelled doc (status axis) reads as Cancelled regardless of the workflow step.
    private static (string? Code, string Name, string Tone, bool Terminal) StateOf(Row r, bool isDraft)
    {
        if (isDraft) return (null, "Draft", "draft", false);
        if (r.Status == "CANCELLED") return ("CANCELLED", "Cancelled", "danger", true);
        return (r.StateCode, GarageJobTile.Word(r.StateCode, r.StateName), r.StateTone, r.Terminal);
    }

    private static DateTimeOffset? ParseInstant(string? text)
        => string.IsNullOrWhiteSpace(text) || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? null : at;

    /// <summary>A label-length display cap for add-on text (full text stays in the detail modal + tooltip).</summary>
    private static string? Trunc(string? text) => text is not null && text.Length > 160 ? text[..160] : text;

    private sealed class Row
    {
        public Guid JobId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string? StateCode { get; set; }
        public string? StateName { get; set; }
        public string? StateTone { get; set; }
        public bool Terminal { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public Guid? AssetId { get; set; }
        public string? PlateDisplay { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Vin { get; set; }
        public string? AdvisorName { get; set; }
        public string? ReceivedAt { get; set; }
        public string? PromisedAt { get; set; }
        public string? Bay { get; set; }
        public decimal? Value { get; set; }
        public string? Complaint { get; set; }
        /// <summary>
        /// DeliveredAt is read as a DateTime and then converted with ToUniversalTime. That
        /// conversion assumes the driver returns it as UTC or local, not as Unspecified.
        /// </summary>
        public DateTime? DeliveredAt { get; set; }
        public string? HoldReason { get; set; }
        public string? LpoNo { get; set; }
        public string? ManualRef { get; set; }
        public bool Invoiced { get; set; }
        public int Total { get; set; }
    }
}
