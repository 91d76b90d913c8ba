/*
 * Builds one paged register of estimate rows from three database sources: priced job-card estimate
 * revisions, customer quotations stored as SQ documents, and the first estimate request of each
 * garage job. ListAsync first checks access, paging, the status filter and the date filters. It
 * then runs the three capped queries on one connection with a single shared parameter object and
 * works out each revision's status from service-line states loaded once for all its jobs. Finally
 * it merges, filters, sorts and pages the rows in memory. StatusOfJob and StatusOfQuote map line
 * states or quotation fields onto the shared Statuses list, and prices are nulled for users who
 * may not see them.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The Estimate register — a union over the estimate lifecycle that already exists: every
/// garage job's EST-#### request (garage_job_estimate), every customer estimate (SQ), and
/// every priced estimate revision.  Each revision row's status is worked from its own line
/// states (ServiceApprovalReader), never a saved flag: AWAITING / APPROVED / DECLINED / EXPIRED /
/// OUT_OF_DATE, plus DRAFT / CANCELLED for customer estimates.
/// Every source query is capped at the scan size.  Prices permission-gated; search + sort.
/// </summary>
internal static class GarageEstimateRegister
{
    // INVARIANT: the register's seven statuses, in the grid's order.
    internal static readonly string[] Statuses =
        { "AWAITING", "APPROVED", "DECLINED", "EXPIRED", "OUT_OF_DATE", "DRAFT", "CANCELLED" };

    /// <summary>
    /// DefaultSize and MaxSize are passed to GarageAccess.Paging. Scan is bound as the LIMIT of
    /// each of the three queries, so at most 3 × 2000 = 6000 rows are ever merged, and counts and
    /// pages only cover those scanned rows.
    /// </summary>
    private const int DefaultSize = 50, MaxSize = 200, Scan = 2000;

    /// <summary>
    /// Takes a status filter, from/to dates as yyyy-MM-dd, a free-text term q, and allRevisions
    /// (only the value 1 lists older revisions). It answers with a PagedResult of
    /// EstimateRegisterRowDto or with an error result.
    /// </summary>
    public static async Task<IResult> ListAsync(
        string? status, string? from, string? to, string? q, int? allRevisions, int? page, int? size,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null result from Gate is returned unchanged, ending the request before any user
        // lookup or database work.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var user = await scope.UserAsync(ct);
        var canSee = GarageAccess.CanSeePrices(user);
        // A null user skips this check, and it also skips the SQ view check further down. A
        // signed-in user needs either the issue or the prices.view permission, while canSee
        // separately decides whether totals are shown.
        if (user is not null && !user.Has("garage.estimate.issue") && !user.Has("garage.prices.view"))
            return ApiErrors.Forbidden("Missing permission garage.estimate.issue.");

        var (pageNo, pageSize, pageError) = GarageAccess.Paging(page, size, DefaultSize, MaxSize);
        if (pageError is not null) return pageError;
        // Trimmed and upper-cased, so " approved" matches APPROVED. A blank value means no status
        // filter.
        var wanted = string.IsNullOrWhiteSpace(status) ? null : status!.Trim().ToUpperInvariant();
        if (wanted is not null && Array.IndexOf(Statuses, wanted) < 0)
            return GarageErrors.Validation("STATUS_INVALID", "status must be AWAITING, APPROVED, DECLINED, EXPIRED, OUT_OF_DATE, DRAFT or CANCELLED.");
        // TryDate succeeds on blank input, so only a malformed non-blank date fails. If from
        // fails, to is not parsed, and either failure gives the same DATE_INVALID error.
        if (!TryDate(from, out var fromDate) || !TryDate(to, out var toDate))
            return GarageErrors.Validation("DATE_INVALID", "from and to must be dates (yyyy-MM-dd).");

        var companyId = await scope.CompanyIdAsync(ct);
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);
        // INVARIANT: search only when something was typed — a blank q is a full scan.
        var term = string.IsNullOrWhiteSpace(q) ? null : GarageAccess.LikeTerm(q!);
        // The company's local day, used by Past to compare valid-until dates for EXPIRED.
        var today = await ReportsApi.LocalTodayAsync(db, scope, ct);
        // Null, 0 or any other number leaves only the latest revision per job, because the
        // revision SQL keeps rows where @Every is true or revision_no equals the job's maximum.
        var every = allRevisions is 1; // every issued revision row past the union one (off by default)
        var args = new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds,
                         From = fromDate?.ToDateTime(TimeOnly.MinValue), To = toDate?.ToDateTime(TimeOnly.MinValue),
                         Q = term is null ? null : $"%{term}%", Every = every, Scan };

        // One connection serves every query below, and it is disposed when the method returns.
        await using var conn = await db.OpenConnectionAsync(ct);
        // (a) every issued revision, branch-scoped.
        var revs = (await conn.QueryAsync<RevRow>(new CommandDefinition(RevisionsSql, args, cancellationToken: ct))).AsList();
        // The quotation query runs only for a null user or one holding the SQ view permission.
        // Otherwise the quotation part of the union is simply empty.
        var quotes = (user is null || user.Has(PermissionCatalog.DocPermission("SQ", "view")))
            ? (await conn.QueryAsync<QuoteRow>(new CommandDefinition(QuotesSql, args, cancellationToken: ct))).AsList()
            : new List<QuoteRow>();

        // Line states are loaded in one call for every distinct job among the revisions and looked
        // up per job below.
        var jobIds = revs.Select(r => r.JobId).Distinct().ToArray();
        var states = await ServiceApprovalReader.LoadManyAsync(conn, null, companyId, jobIds, ct);
        // INVARIANT: every ISSUED revision's own line-key set — so an older revision
        // row is judged from ONLY its own estimate's lines, never the job's later lines.
        var keysByRevision = new Dictionary<Guid, HashSet<Guid>>();
        // Every row is latest when every is off, so this extra query only runs when older revision
        // rows are actually listed.
        if (every && revs.Any(r => !r.IsLatest))
        {
            var rows = await conn.QueryAsync<(Guid RevisionId, Guid LineKey)>(new CommandDefinition(
                @"SELECT revision_id AS RevisionId, garage_line_key AS LineKey FROM garage_estimate_revision_line
WHERE revision_id = ANY(@Ids) AND NOT is_deleted",
                new { Ids = revs.Where(r => !r.IsLatest).Select(r => r.RevisionId).ToArray() }, cancellationToken: ct));
            foreach (var (rid, key) in rows)
            {
                // Groups line keys per revision id. A revision with no live line rows gets no
                // entry, so its filtered state list below is empty, and StatusOfJob then returns
                // APPROVED: no quote, no stale line, and no decline.
                if (!keysByRevision.TryGetValue(rid, out var set)) keysByRevision[rid] = set = new HashSet<Guid>();
                set.Add(key);
            }
        }
        // (b) the EST-#### request of every garage job, branch-scoped like the (a) query.
        var firsts = (await conn.QueryAsync<FirstRow>(new CommandDefinition(FirstsSql, args, cancellationToken: ct))).AsList();

        // Presized to the sum of the three source counts, since each source row becomes exactly
        // one register row.
        var rows_ = new List<EstimateRegisterRowDto>(revs.Count + quotes.Count + firsts.Count);
        // Rows of kind ESTIMATE use the job id as their row id. Any saved status other than
        // APPROVED or DECLINED shows as AWAITING, and approver and channel are shown only for
        // approved requests. Dates are written with the invariant culture as yyyy-MM-dd, so the
        // ordinal sort below orders them correctly.
        foreach (var f in firsts)
            rows_.Add(new EstimateRegisterRowDto("ESTIMATE", f.JobId.ToString(), f.JobId, null, null,
                f.EstNo, f.DocDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), f.Customer, f.Plate, f.JobNo,
                canSee ? f.Total : null, f.Currency, null,
                f.Status switch { "APPROVED" => "APPROVED", "DECLINED" => "DECLINED", _ => "AWAITING" },
                f.Status == "APPROVED" ? f.ApprovedBy : null, f.Status == "APPROVED" ? f.Channel : null, true, 1,
                f.LpoNo, null, f.DeclineReason));

        // Rows of kind JOB use the revision id as their row id. Status and approver are derived
        // per row and not read from any stored column.
        foreach (var r in revs)
        {
            // A job with no loaded states is treated as having no lines at all.
            var jobStates = states.GetValueOrDefault(r.JobId) ?? Array.Empty<ServiceLineState>();
            // INVARIANT: a non-latest revision row is worked from ONLY its own
            // estimate's lines — the job's LATER lines (a “with-tyres re-quote”) must not
            // re-colour an approved re-issue.  Its status and approver come from those lines.
            var ownStates = r.IsLatest
                ? jobStates
                : jobStates.Where(s => keysByRevision.TryGetValue(r.RevisionId, out var set) && set.Contains(s.Line.LineKey)).ToList();
            // Only the latest revision counts unissued or revised job-card lines. For example, an
            // older revision whose own line is whole-job covered while the job has a newer
            // UNISSUED line shows AWAITING or EXPIRED, never OUT_OF_DATE.
            var rowStatus = StatusOfJob(ownStates, r.ValidUntil, today, includeUnissued: r.IsLatest);
            // Approver and channel are taken from the same line subset as the status, so an older
            // row never names a later approval.
            var (by, via) = ApprovedBy(ownStates);
            // The issued timestamp is cut to its first ten characters, so it compares against the
            // other rows' yyyy-MM-dd dates.
            rows_.Add(new EstimateRegisterRowDto("JOB", r.RevisionId.ToString(), r.JobId, null, r.RevisionNo,
                GarageEstimatesApi.DocNoDisplay(r.JobDocNo, r.RevisionNo), GarageAccess.Iso(r.IssuedAt)[..10],
                r.Customer, r.Plate, r.JobDocNo, canSee ? r.TotalInclVat : null, r.Currency,
                r.ValidUntil, rowStatus, by, via, r.IsLatest, r.RevisionCount, r.LpoNo, r.ManualRef, null));
        }
        // Rows of kind QUOTE carry the document id as the quote id and a null job id. They are
        // always shown as latest, with a revision count of 1.
        foreach (var d in quotes)
            // INVARIANT: a customer estimate on the estimate surface has no service lines, so the
            // garage five do not apply; LOST is the only sales wording that names a decline.
            rows_.Add(new EstimateRegisterRowDto("QUOTE", d.Id.ToString(), null, d.Id, null,
                d.DocNo, d.DocDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), d.Customer, d.Plate, null,
                canSee ? d.GrandTotal : null, d.Currency, d.ValidUntil, StatusOfQuote(d, today), null, null, true, 1,
                d.LpoNo, d.ManualRef, null));

        // Statuses exist only after the rows are built, so the filter runs in memory after the
        // capped queries, not in SQL.
        var filtered = wanted is null ? rows_ : rows_.Where(x => x.Status == wanted).ToList();
        // INVARIANT: newest first across the union (date desc), number desc for the ties.
        var sorted = filtered
            .OrderByDescending(x => x.Date, StringComparer.Ordinal)
            .ThenByDescending(x => x.EstimateNo, StringComparer.Ordinal)
            .ToList();
        // The total after status filtering and before paging, reported alongside the page.
        var count = sorted.Count;
        // For page 3 of size 50, rows 100 to 149 of the sorted list are returned. A page past the
        // end returns an empty list with the same count.
        var pageRows = sorted.Skip((pageNo - 1) * pageSize).Take(pageSize).ToList();
        return Results.Ok(new PagedResult<EstimateRegisterRowDto>(pageRows, count, pageNo, pageSize));
    }

    // INVARIANT: the pricing status of a job, from its service lines.
    // OUT_OF_DATE = a job-wide quote in hand AND work that moved (any job-card line 'unissued'/'revised').
    // AWAITING / EXPIRED = a quote in hand that is not yet decided / is now past its valid-until date.
    // APPROVED = any line approved, or any line not on the job card.
    // DECLINED = some line declined (or withdrawn) and none approved; otherwise APPROVED.
    // The caller passes a NON-latest revision's own lines with includeUnissued=false — an
    // older issue is not out of date because the job has later lines.
    internal static string StatusOfJob(IReadOnlyList<ServiceLineState> states, string? validUntil, DateOnly today,
        bool includeUnissued = true)
    {
        // The first count is the number of lines GarageEstimatesApi.CoveredByWholeJob accepts. The
        // second counts job-card lines in UNISSUED or REVISED issue state, and it is forced to 0
        // when includeUnissued is false.
        var quote = states.Count(GarageEstimatesApi.CoveredByWholeJob);
        var stale = includeUnissued
            ? states.Count(s => s.IsJobCardLine && s.IssueState is "UNISSUED" or "REVISED")
            : 0;
        // For example, one covered line plus one UNISSUED job-card line gives OUT_OF_DATE. This
        // rule outranks expiry, so an out-of-date quote is never shown as EXPIRED.
        if (stale > 0 && quote > 0) return "OUT_OF_DATE";
        if (quote > 0) return Past(validUntil, today) ? "EXPIRED" : "AWAITING";
        // One approved line outweighs any number of declined ones. A single line that is not on
        // the job card also gives APPROVED regardless of decisions.
        if (states.Any(s => s.Decision == "APPROVED") || states.Any(s => !s.IsJobCardLine)) return "APPROVED";
        // Reached only with no approved and no off-card lines. For example, one DECLINED line and
        // one undecided line give DECLINED, while an empty list falls through to APPROVED.
        return states.Any(s => s.Decision is "DECLINED" or "WITHDRAWN") ? "DECLINED" : "APPROVED";
    }

    // INVARIANT: classic quote workflow — DRAFT/CANCELLED win; a quote a job card was made
    // from is an APPROVED estimate; a 'Lost' quote is an honest DECLINED (the only sales
    // 'don't proceed' answer there is); otherwise past-due = EXPIRED.
    private static string StatusOfQuote(QuoteRow d, DateOnly today)
    {
        // The order of these checks matters. A cancelled or draft quote is never reported as
        // DECLINED, and a LOST quote stays DECLINED even when a job card was made from it.
        if (d.Status == "CANCELLED") return "CANCELLED";
        if (d.Status == "DRAFT") return "DRAFT";
        if (string.Equals(d.QuoteStatus, "LOST", StringComparison.OrdinalIgnoreCase)) return "DECLINED";
        if (d.Converted) return "APPROVED";
        return Past(d.ValidUntil, today) ? "EXPIRED" : "AWAITING";
    }

    /// <summary>
    /// A missing value, a value shorter than ten characters, or one that does not parse is never
    /// past, so such rows stay AWAITING. Only the first ten characters are parsed, and a
    /// valid-until equal to today is not yet past.
    /// </summary>
    private static bool Past(string? validUntil, DateOnly today)
        => !string.IsNullOrEmpty(validUntil) && validUntil.Length >= 10 &&
           DateOnly.TryParseExact(validUntil[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var d) && d < today;

    // INVARIANT: who answered and through which channel — the latest approval that names both;
    // blanks when no approval records them.
    private static (string? By, string? Via) ApprovedBy(IReadOnlyList<ServiceLineState> states)
    {
        // Only approved lines whose latest record has a channel and a non-blank approver name
        // qualify. The one with the newest RecordedAt wins, so name and channel always come from
        // the same record.
        var latest = states.Where(s => s.Decision == "APPROVED" && s.Latest is not null && s.Latest.Channel is not null && !string.IsNullOrWhiteSpace(s.Latest.ApproverName))
            .OrderByDescending(s => s.Latest!.RecordedAt).Select(s => s.Latest).FirstOrDefault();
        return latest is null ? (null, null) : (latest.ApproverName, latest.Channel);
    }

    // INVARIANT: a filter date is a calendar day, parsed exactly as yyyy-MM-dd; a blank one is no filter.
    private static bool TryDate(string? value, out DateOnly? date)
    {
        // The out value is set to null first, so it is defined on every path, including blank
        // input.
        date = null;
        // Blank input returns true with a null date. Otherwise the assignment inside the condition
        // stores the parsed day, and the is-not-null test on a freshly assigned value always
        // passes.
        return string.IsNullOrWhiteSpace(value) ||
               DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                   && (date = d) is not null;
    }

    /// <summary>Every issued revision of a submitted or amended job card.  The S0 of a job whose
    /// estimate-first request was approved is left out, since its ESTIMATE row already lists it.</summary>
    private const string RevisionsSql = @"SELECT r.id AS RevisionId, r.revision_no AS RevisionNo, j.id AS JobId, j.doc_no AS JobDocNo, r.issued_at AS IssuedAt,
       r.total_incl_vat AS TotalInclVat, r.valid_until::text AS ValidUntil, btrim(j.currency) AS Currency,
       p.name AS Customer, v.plate_display AS Plate,
       (r.revision_no = mx.max_no) AS IsLatest, mx.n::int AS RevisionCount,
       NULLIF(btrim(j.lpo_no), '') AS LpoNo, NULLIF(btrim(j.manual_ref), '') AS ManualRef
FROM garage_estimate_revision r
JOIN doc j ON j.id = r.garage_job_id AND j.company_id = r.company_id AND j.doc_type = 'JC' AND NOT j.is_deleted
JOIN LATERAL (SELECT max(x.revision_no) AS max_no, count(*) AS n FROM garage_estimate_revision x
              WHERE x.garage_job_id = r.garage_job_id AND NOT x.is_deleted) mx ON true
LEFT JOIN party p ON p.id = j.party_id
LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id AND v.company_id = j.company_id
WHERE r.company_id = @CompanyId AND NOT r.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
  AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
  AND (@Every OR r.revision_no = mx.max_no)
  -- TASK EST1 (review): the S0 an approval issued IS the approved estimate-first row below (EST-0001 → its JC); listed once
  AND NOT (r.revision_no = 0 AND EXISTS (SELECT 1 FROM garage_job_estimate e
                                         WHERE e.garage_job_id = j.id AND e.status = 'APPROVED' AND NOT e.is_deleted))
  AND (@From::date IS NULL OR r.issued_at::date >= @From::date)
  AND (@To::date IS NULL OR r.issued_at::date <= @To::date)
  AND (@Q::text IS NULL OR lower(j.doc_no) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(v.plate_display, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(p.name, '')) LIKE @Q ESCAPE '\' OR lower(COALESCE(p.name_ar, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(p.code, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(j.lpo_no, '')) LIKE @Q ESCAPE '\' OR lower(COALESCE(j.manual_ref, '')) LIKE @Q ESCAPE '\')
ORDER BY r.issued_at DESC, r.revision_no DESC
LIMIT @Scan";

    // INVARIANT: a customer estimate (the SQ surface) counts as converted once a live job card
    // refers to it, directly or through a source link.
    private const string QuotesSql = @"SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_date AS DocDate, d.status AS Status, d.grand_total AS GrandTotal,
       btrim(d.currency) AS Currency, d.extra->>'validUntil' AS ValidUntil, d.extra->>'quoteStatus' AS QuoteStatus,
       p.name AS Customer, v.plate_display AS Plate,
       EXISTS (SELECT 1 FROM doc j WHERE j.company_id = d.company_id AND j.doc_type = 'JC' AND NOT j.is_deleted
                 AND j.status <> 'CANCELLED' AND (j.ref_doc_id = d.id
                   OR EXISTS (SELECT 1 FROM doc_source_link sl WHERE sl.doc_id = j.id AND sl.source_doc_id = d.id AND NOT sl.is_deleted))) AS Converted,
       NULLIF(btrim(d.lpo_no), '') AS LpoNo, NULLIF(btrim(d.manual_ref), '') AS ManualRef
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id AND v.company_id = d.company_id
WHERE d.company_id = @CompanyId AND d.doc_type = 'SQ' AND NOT d.is_deleted
  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
  AND (@From::date IS NULL OR d.doc_date >= @From::date) AND (@To::date IS NULL OR d.doc_date <= @To::date)
  AND (@Q::text IS NULL OR lower(d.doc_no) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(v.plate_display, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(p.name, '')) LIKE @Q ESCAPE '\' OR lower(COALESCE(p.name_ar, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(p.code, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(d.lpo_no, '')) LIKE @Q ESCAPE '\' OR lower(COALESCE(d.manual_ref, '')) LIKE @Q ESCAPE '\')
ORDER BY d.doc_date DESC, d.doc_no DESC
LIMIT @Scan";

    /// <summary>
    /// Selects one row per live garage_job_estimate together with its job document. Date, total and
    /// currency come from that document, and the estimate's own LPO number is preferred over the
    /// document's. Branch, date and search filters mirror the other two queries, and ordering is
    /// newest document date first.
    /// </summary>
    private const string FirstsSql = @"SELECT e.garage_job_id AS JobId, e.est_no AS EstNo, d.doc_date AS DocDate, e.status AS Status, d.grand_total AS Total,
       btrim(d.currency) AS Currency, p.name AS Customer, v.plate_display AS Plate, e.approved_job_no AS JobNo,
       NULLIF(btrim(COALESCE(e.lpo_no, d.lpo_no)), '') AS LpoNo, e.decline_reason AS DeclineReason,
       e.approver_name AS ApprovedBy, e.channel AS Channel
FROM garage_job_estimate e
JOIN doc d ON d.id = e.garage_job_id AND d.company_id = e.company_id AND NOT d.is_deleted
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id AND v.company_id = d.company_id
WHERE e.company_id = @CompanyId AND NOT e.is_deleted
  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
  AND (@From::date IS NULL OR d.doc_date >= @From::date) AND (@To::date IS NULL OR d.doc_date <= @To::date)
  AND (@Q::text IS NULL OR lower(e.est_no) LIKE @Q ESCAPE '\' OR lower(COALESCE(e.approved_job_no, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(v.plate_display, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(p.name, '')) LIKE @Q ESCAPE '\' OR lower(COALESCE(p.name_ar, '')) LIKE @Q ESCAPE '\'
       OR lower(COALESCE(d.lpo_no, '')) LIKE @Q ESCAPE '\')
ORDER BY d.doc_date DESC, e.est_no DESC
LIMIT @Scan";

    /// <summary>
    /// Columns are matched to these constructor parameters by their SQL aliases. IsLatest and
    /// RevisionCount come from a lateral max and count over all live revisions of the job, so they
    /// ignore the date and search filters.
    /// </summary>
    private sealed record RevRow(Guid RevisionId, int RevisionNo, Guid JobId, string JobDocNo, DateTime IssuedAt,
        decimal TotalInclVat, string? ValidUntil, string? Currency, string Customer, string? Plate,
        bool IsLatest, int RevisionCount, string? LpoNo = null, string? ManualRef = null);
    /// <summary>
    /// Status is the request's saved status, which ListAsync collapses to APPROVED, DECLINED or
    /// AWAITING. ApprovedBy and Channel are read from the request itself, not from line states.
    /// </summary>
    private sealed record FirstRow(Guid JobId, string EstNo, DateTime DocDate, string Status, decimal Total, string? Currency,
        string Customer, string? Plate, string? JobNo, string? LpoNo, string? DeclineReason, string? ApprovedBy, string? Channel);
    /// <summary>
    /// ValidUntil and QuoteStatus are read as text from the document's JSON extra field and may be
    /// null. Converted is computed in SQL from live job cards that point at the quote.
    /// </summary>
    private sealed record QuoteRow(Guid Id, string DocNo, DateTime DocDate, string Status, decimal GrandTotal, string? Currency,
        string? ValidUntil, string? QuoteStatus, string Customer, string? Plate, bool Converted, string? LpoNo = null, string? ManualRef = null);
}
