/*
 * Assembles one vehicle's complete service history for a single request, combining job cards with
 * legacy visits into one filtered, sorted and paged list. After checking the gate, dates and
 * paging, it resolves what the user may see and opens one repeatable-read transaction for every
 * query. It first computes whole-vehicle data: every job id, service-line states, documents,
 * billed parts, store lines, warranty periods and per-job cost. That data feeds both the header
 * totals and the filters. Only the jobs on the requested page then get detail queries, and all
 * mapping to DTOs happens after the commit, with prices and costs withheld per permission.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Domain.Garage.Import;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageVehicleFullHistoryApi
{
/// <summary>One vehicle's whole history, assembled on the server.</summary>
private static async Task<IResult> FullCoreAsync(Guid id, string? from, string? to, int? take, int? skip,
    bool? warranty, bool? insurance, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
    DateOnly? today, CancellationToken ct)
{
    // The gate runs before any parsing or database work, so a caller it rejects gets its result
    // without a query being made.
    var gate = GarageAccess.Gate(ent);
    if (gate is not null) return gate;

    // Dates are normalised to yyyy-MM-dd so they compare as plain strings.
    string? fromIso = null; string? toIso = null;
    // A null or blank bound leaves its ISO string null, and InRange then skips that side of the
    // comparison.
    if (!string.IsNullOrWhiteSpace(from))
    {
        // Parsing is exact after trimming, so a value with a single-digit month or a time part
        // fails and returns DATE_INVALID instead of being coerced.
        if (!DateOnly.TryParseExact(from.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var f))
            return GarageErrors.Validation("DATE_INVALID", "from must be a date written yyyy-MM-dd.");
        // Re-formatting gives a canonical fixed-width string; because yyyy-MM-dd puts the most
        // significant field first, ordinal string order equals calendar order.
        fromIso = f.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
    if (!string.IsNullOrWhiteSpace(to))
    {
        if (!DateOnly.TryParseExact(to.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var u))
            return GarageErrors.Validation("DATE_INVALID", "to must be a date written yyyy-MM-dd.");
        // Both bounds are inclusive. Nothing checks that from precedes to, so an inverted range
        // matches no visit and yields an empty page.
        toIso = u.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    // PAGING — capped at MaxTake regardless of the request.
    int tk = take ?? DefaultTake;
    // An absent skip starts at the first entry.
    int sk = skip ?? 0;
    // Out-of-range values are rejected with PAGING_INVALID rather than clamped; take must be at
    // least 1 and skip must not be negative.
    if (tk < 1 || tk > MaxTake || sk < 0)
        return GarageErrors.Validation("PAGING_INVALID", $"take must be 1-{MaxTake} and skip 0 or more.");

    // The user is resolved once, and every visibility decision below derives from these flags.
    var user = await scope.UserAsync(ct);
    bool showPrices = GarageAccess.CanSeePrices(user);
    // Cost visibility requires price visibility, so a user allowed cost but not prices sees
    // neither.
    bool showCost = showPrices && GarageAccess.CanSeeCost(user);

    // The company id scopes every query; the branch pair is passed as
    // @AllBranches/@AllowedBranchIds, where a true first value disables the branch filter.
    var companyId = await scope.CompanyIdAsync(ct);
    // When `all` is false, only documents whose branch id is in `allowed` are read by the
    // branch-filtered queries.
    var (all, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);

    // "TODAY" owned ONCE — never defaulted inside a reader.
    var nowUtc = DateTimeOffset.UtcNow;
    // A supplied day pins "today" for the whole request; otherwise it is the UTC date of nowUtc,
    // so the strip and the last-bought fallback share one day and the cost and clock readers share
    // one instant.
    var todayVal = today ?? DateOnly.FromDateTime(nowUtc.UtcDateTime);

    // The connection and the transaction are disposed when the method returns, including on the
    // early not-found return, which ends the transaction without a commit.
    await using var conn = await db.OpenConnectionAsync(ct);
    // RepeatableRead keeps one snapshot for all queries, so header totals, filters and the page
    // detail describe the same data even if writes happen meanwhile.
    await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);

    // Contact details are requested only when the user may see contacts.
    var vehicle = await VehicleRegister.LoadAsync(conn, tx, companyId, id,
        GarageAccess.CanSeeContacts(user), ct);
    // A missing vehicle ends the request with a not-found result before any history query.
    if (vehicle is null) return ApiErrors.NotFound($"Vehicle {id} not found.");

    // The company's base currency is trimmed; no row or a null value becomes an empty string,
    // which is what the totals helpers receive.
    var currency = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
        "SELECT btrim(base_currency) FROM company WHERE id = @C",
        new { C = companyId }, tx, cancellationToken: ct)) ?? "";

    // Every submitted job card of the vehicle within the caller's branches.
    var light = (await conn.QueryAsync<LightRow>(new CommandDefinition(
        "SELECT d.id AS DocId, d.doc_date::text AS Date, d.row_version AS RowVersion, " +
        "EXISTS (SELECT 1 FROM garage_insurance_claim c WHERE c.garage_job_id = d.id AND NOT c.is_deleted) AS HasInsurance " +
        "FROM doc d " +
        "WHERE d.company_id = @CompanyId AND d.garage_vehicle_id = @AssetId AND d.doc_type = 'JC' AND NOT d.is_deleted " +
        "AND d.status IN ('SUBMITTED','AMENDED') AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))",
        new { CompanyId = companyId, AssetId = id, AllBranches = all, AllowedBranchIds = allowed },
        tx, cancellationToken: ct))).AsList();
    // These are all job-card ids of the vehicle in scope, not just the page's, because cost
    // totals, the strip and the filters span the whole history.
    var ids = light.Select(l => l.DocId).ToArray();
    // Legacy visits are listed without cancelled ones; only their light rows are read here, and
    // full documents are fetched later for the page alone.
    var legacy = await LegacyHistoryReader.ListLightAsync(conn, tx, companyId, id,
        includeCancelled: false, ct: ct);

    // Each batch reader is skipped when there are no job ids, and an empty dictionary stands in.
    // The same pattern recurs below, and it keeps later GetValueOrDefault lookups uniform.
    var states = ids.Length == 0
        ? new Dictionary<Guid, IReadOnlyList<ServiceLineState>>()
        : (await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, ids, ct))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    // Meta, documents, billed parts, and costs via the SHARED readers.
    var meta = await OdometersAsync(conn, tx, companyId, id, ids, all, allowed, ct);
    // Documents per job are loaded with the same branch scope as the job list.
    var docsByJob = ids.Length == 0
        ? new Dictionary<Guid, JobDocuments>()
        : (await JobDocumentsReader.LoadManyAsync(conn, tx, companyId, ids, all, allowed, ct))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    // Billed parts per job feed the parts cost and the part drafts.
    var billedParts = ids.Length == 0
        ? new Dictionary<Guid, JobBilledParts>()
        : (await JobPartsIssue.LoadAsync(conn, tx, companyId, ids, ct))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    // Store documents of the jobs, each mapped to its job.
    var storeDocIds = docsByJob.Values
        .SelectMany(j => j.Documents)
        .Where(d => d.Kind == "STORE")
        .Select(d => d.DocId)
        .Distinct().ToArray();
    // A store document listed under more than one job is assigned to the first job seen, so its
    // lines are counted once, toward that job only.
    var storeDocJob = docsByJob.Values
        .SelectMany(j => j.Documents)
        .Where(d => d.Kind == "STORE")
        .GroupBy(d => d.DocId)
        .ToDictionary(g => g.Key, g => g.First().JobId);

    // Store lines, with their stock cost.
    var storeRows = storeDocIds.Length == 0
        ? new List<StoreRow>()
        : (await conn.QueryAsync<StoreRow>(new CommandDefinition(
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date::text AS Date, " +
            "COALESCE(d.extra->>'garageKind', '') = 'CONSUMABLE' AS IsConsumable, " +
            "l.item_id AS ItemId, i.code AS ItemCode, i.name AS ItemName, u.code AS Uom, l.qty AS Qty, " +
            "upper(l.extra->>'direction') AS Direction, -sl.value AS Cost " +
            "FROM doc d " +
            "JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted AND l.item_id IS NOT NULL " +
            "JOIN item i ON i.id = l.item_id " +
            "LEFT JOIN uom u ON u.id = l.uom_id " +
            "LEFT JOIN LATERAL (SELECT sum(s.value_delta) AS value FROM stock_ledger s " +
            "WHERE s.doc_line_id = l.id AND NOT s.is_deleted) sl ON TRUE " +
            "WHERE d.id = ANY(@Ids) AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted " +
            "ORDER BY d.doc_date, d.doc_no, l.line_no",
            new { Ids = storeDocIds }, tx, cancellationToken: ct))).AsList();

    // Warranty periods are needed for stock service lines that have an item and for every item on
    // a store line; Distinct keeps the array free of repeats.
    var periodItemIds = states.Values.SelectMany(v => v)
        .Where(l => l.Line.ItemType == "STOCK" && l.Line.ItemId.HasValue)
        .Select(l => l.Line.ItemId!.Value)
        .Concat(storeRows.Select(r => r.ItemId))
        .Distinct().ToArray();
    // Zero months becomes null, and days or km are read only when the JSON value is a number.
    // Items for which FromRef yields no period are dropped, so ContainsKey later means the item
    // carries a warranty.
    var periods = periodItemIds.Length == 0
        ? new Dictionary<Guid, GarageWarranty.Period>()
        : (await conn.QueryAsync<ItemRow>(new CommandDefinition(
            "SELECT i.id AS Id, NULLIF(i.warranty_months, 0)::int AS Months, " +
            "CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyDays') = 'number' THEN (i.extra->'garage'->>'warrantyDays')::numeric::int END AS Days, " +
            "CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyKm') = 'number' THEN (i.extra->'garage'->>'warrantyKm')::numeric::int END AS Km " +
            "FROM item i WHERE i.company_id = @C AND i.id = ANY(@Ids)",
            new { C = companyId, Ids = periodItemIds }, tx, cancellationToken: ct)))
            .Select(r => (r.Id, Period: GarageWarranty.FromRef(r.Months, r.Days, r.Km)))
            .Where(x => x.Period is not null)
            .ToDictionary(x => x.Id, x => x.Period!);

    // Labour cost is read only for cost viewers with at least one job; otherwise each job falls
    // back to JobLabourCost.None below.
    IReadOnlyDictionary<Guid, JobLabourResult> costs = showCost && ids.Length > 0
        ? await GarageLabourCostReader.LoadAsync(conn, tx, companyId, ids, nowUtc,
            ct: ct)
        : new Dictionary<Guid, JobLabourResult>();

    // Each visit's JOB COST from the SAME shared pieces.
    var jobCost = new Dictionary<Guid, FullHistoryJobCost>();
    // Every job of the vehicle is costed, not only the page's, because the header's cost total
    // sums all jobCost values.
    foreach (var jobId in ids)
    {
        // d0 stays null for a job with no documents, and its sub-work and expense totals then
        // become zero.
        docsByJob.TryGetValue(jobId, out var d0);
        var partsList0 = billedParts.GetValueOrDefault(jobId);
        // A job with no billed-parts entry contributes zero; non-consumable store lines are added
        // to parts, while consumables are kept separate.
        decimal partsSum0 = partsList0 is null ? 0m : partsList0.Items.Sum(i => i.Cost);
        // Store rows are attributed to the job through the document-to-job map built above.
        var rowsOf = storeRows.Where(r => storeDocJob.TryGetValue(r.DocId, out var o) && o == jobId).ToList();
        // A job missing from the cost map, including every job when cost is hidden, uses
        // JobLabourCost.None.
        var labourRow = costs.GetValueOrDefault(jobId) ?? JobLabourCost.None;
        // Only labour lines matter for the partial check; a job with no states uses an empty list.
        var states0 = (states.GetValueOrDefault(jobId) ?? Array.Empty<ServiceLineState>())
            .Where(IsLabourLine).ToList();
        // Cost is marked partial when labour lines lack cost, technicians lack a rate, or a
        // billable labour line has no item and its normalised type is neither SUBWORK nor EXPENSE.
        bool partial = labourRow.LinesWithoutCost > 0 || labourRow.TechniciansWithoutRate > 0
            || states0.Any(l => l.Billable && l.Line.ItemId is null
                && GarageAccess.Norm(l.Line.ItemType) is not "SUBWORK" and not "EXPENSE");
        // Sub-work and expense totals are summed from the job's live documents of those kinds; the
        // partial flag travels with the cost into the visit totals.
        jobCost[jobId] = new FullHistoryJobCost(
            partsSum0 + StoreCost(rowsOf.Where(r => !r.IsConsumable)),
            labourRow.Cost, labourRow.RowBasis,
            StoreCost(rowsOf.Where(r => r.IsConsumable)),
            // Subwork / expense — the REMAINING money lines.
            d0 is null ? 0m : d0.LiveOf("SUBWORK").Sum(d => d.Total),
            d0 is null ? 0m : d0.LiveOf("EXPENSE").Sum(d => d.Total),
            partial);
    }

    // THE SELECTION — the date range, the warranty and the insurance filters.
    // Legacy visits carry no warranty facts, so the warranty filter skips them.
    bool wantWarranty = warranty == true;
    // Null or false leaves a flag off; only an explicit true applies the filter.
    bool wantInsurance = insurance == true;
    // CompareOrdinal ranks null below any string, so a visit with no date fails a from bound but
    // passes a lone to bound.
    bool InRange(string? date) =>
        (fromIso is null || string.CompareOrdinal(date, fromIso) >= 0)
        && (toIso is null || string.CompareOrdinal(date, toIso) <= 0);
    // A job counts as under warranty when any of its lines carries an item that has a loaded
    // warranty period.
    bool HasWarranty(Guid jobId) =>
        (states.GetValueOrDefault(jobId) ?? Array.Empty<ServiceLineState>())
            .Any(l => l.Line.ItemId is Guid item && periods.ContainsKey(item));
    // Job cards must pass the date range, plus the warranty and insurance filters when those are
    // on.
    var cards = light.Where(l => InRange(l.Date)
        && (!wantWarranty || HasWarranty(l.DocId))
        && (!wantInsurance || l.HasInsurance)).ToList();
    // Legacy visits are dropped when either flag is on: the warranty flag yields an empty list,
    // and the insurance flag makes the predicate false for every row.
    var wantLegacySold = wantWarranty ? new List<LegacyLight>()
        : legacy.Where(l => !wantInsurance && InRange(Day(l.VisitDate))).ToList();
    // Entries sort newest day first, with jobs before legacy visits on the same day. Row version
    // and then id break the remaining ties, which makes the order total so paging is stable.
    var entries = cards.Select(c => (Date: c.Date, IsJob: true, Order: c.RowVersion, Id: c.DocId))
        .Concat(wantLegacySold.Select(l => (Date: Day(l.VisitDate), IsJob: false, Order: 0L, Id: l.Id)))
        .OrderByDescending(e => e.Date, StringComparer.Ordinal)
        .ThenByDescending(e => e.IsJob).ThenByDescending(e => e.Order)
        .ThenByDescending(e => e.Id).ToList();
    // Total counts the filtered entries before paging; the header's visit count further down is
    // unfiltered.
    var total = entries.Count;
    // A skip past the end yields an empty page rather than an error.
    var page = entries.Skip(sk).Take(tk).ToList();
    // From here on, detail queries cover only the page's job ids.
    var jobArr = page.Where(e => e.IsJob).Select(e => e.Id).ToArray();
    // Legacy documents are loaded only for the page's legacy entries, with price and insurance
    // visibility passed through.
    var legacyDocs = await LegacyHistoryReader.LoadAsync(conn, tx, companyId,
        page.Where(e => !e.IsJob).Select(e => e.Id).ToList(),
        showPrices, ct, GarageAccess.CanSeeInsurance(user));

    // The page's visits.
    var visits = jobArr.Length == 0
        ? new List<VisitRow>()
        : (await conn.QueryAsync<VisitRow>(new CommandDefinition(
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date::text AS Date, d.workflow_state AS WorkflowState, ws.name AS WorkflowStateName, " +
            "ws.tone AS WorkflowTone, e.name AS AdvisorName, NULLIF(d.extra->>'complaints', '') AS Complaints, " +
            "(SELECT p.name FROM garage_insurance_claim c JOIN party p ON p.id = c.insurer_party_id " +
            "WHERE c.garage_job_id = d.id AND NOT c.is_deleted ORDER BY c.updated_at DESC LIMIT 1) AS InsurerName " +
            "FROM doc d " +
            "LEFT JOIN employee e ON e.id = d.salesman_id AND NOT e.is_deleted " +
            "LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = d.doc_type AND wd.is_active AND NOT wd.is_deleted " +
            "LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted " +
            "WHERE d.id = ANY(@Ids)",
            new { Ids = jobArr }, tx, cancellationToken: ct)))
            .ToDictionary(v => v.DocId).Select(kv => kv.Value).ToList();
    // This lookup drives the page loop; a page job with no visit row is skipped there.
    var visitById = visits.ToDictionary(v => v.DocId);

    // The latest release that was not revoked, per job.
    var releases = jobArr.Length == 0
        ? new Dictionary<Guid, ReleaseRow>()
        : (await conn.QueryAsync<ReleaseRow>(new CommandDefinition(
            "SELECT DISTINCT ON (r.garage_job_id) r.garage_job_id AS JobId, r.gate_pass_no AS GatePassNo, r.released_at::date::text AS ReleasedOn " +
            "FROM garage_release r " +
            "WHERE r.garage_job_id = ANY(@Ids) AND NOT r.is_deleted AND r.kind = 'RELEASE' " +
            "AND NOT EXISTS (SELECT 1 FROM garage_release x WHERE x.revokes_id = r.id AND NOT x.is_deleted) " +
            "ORDER BY r.garage_job_id, r.released_at DESC",
            new { Ids = jobArr }, tx, cancellationToken: ct)))
            .ToDictionary(r => r.JobId);

    // Work events and technician clocks of the page's jobs.
    var eventsByJob = jobArr.Length == 0
        ? new Dictionary<Guid, List<WorkEvent>>()
        : (await GarageWorkReader.JobEventsAsync(conn, tx, companyId, jobArr, ct))
            .GroupBy(e => e.JobId)
            .ToDictionary(g => g.Key, g => g.ToList());
    // Clock events are replayed against the same nowUtc captured earlier, and each job later picks
    // its own segments from every technician's clock.
    var clocks = jobArr.Length == 0
        ? new Dictionary<Guid, TechnicianClock>()
        : WorkTime.ReplayAll(await GarageWorkReader.ClockEventsForJobsAsync(conn, tx, companyId, jobArr, ct), nowUtc);

    // THE ROSTER — names only, never pay.
    var allTechs = await Talroria.Edge.Data.Garage.GarageWorkReader.TechniciansAsync(
        conn, tx, companyId, null, ct);
    // The roster maps technician ids to names; only names reach the response.
    var techNames = allTechs.ToDictionary(t => t.Id, t => t.Name);

    // Invoices — ONE query for the page.
    List<InvoiceRow> invoiceRows = new();
    // Invoices are read only when the page has jobs, and a single query covers the whole page.
    if (jobArr.Length > 0)
    {
        // An invoice links to a job through garage_job_id or, when that is null, through the
        // SiJobLink expression. HasSettlement is true on a non-credit payment, on net receivable
        // entries against the invoice, or on applied customer advance; the 0.005 threshold ignores
        // sub-cent remainders.
        var invoiceSql =
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_date::text AS Date, d.status AS Status, " +
            "btrim(d.currency) AS Currency, d.grand_total AS GrandTotal, " +
            $"COALESCE(d.garage_job_id, {GarageSql.SiJobLink("d")}) AS JobId, " +
            "(EXISTS (SELECT 1 FROM doc_payment pay WHERE pay.doc_id = d.id AND pay.mode <> 'CREDIT' AND pay.amount > 0 AND NOT pay.is_deleted) " +
            " OR ABS(COALESCE((SELECT SUM(k.credit - k.debit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id " +
            "                  WHERE k.against_doc_id = d.id AND kac.account_type = 'Receivable' AND NOT k.is_deleted), 0)) > 0.005 " +
            " OR ABS(COALESCE((SELECT SUM(k.debit - k.credit) FROM gl_entry k JOIN account kac ON kac.id = k.account_id " +
            "                  WHERE k.doc_id = d.id AND k.against_doc_id IS NOT NULL AND kac.account_type = 'CustomerAdvance' AND NOT k.is_deleted), 0)) > 0.005) " +
            "AS HasSettlement " +
            "FROM doc d " +
            "WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = 'SI' " +
            "AND d.status IN ('SUBMITTED','AMENDED') " +
            "AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds)) " +
            $"AND (d.garage_job_id = ANY(@Ids) OR (d.garage_job_id IS NULL AND {GarageSql.SiJobLink("d")} = ANY(@Ids))) " +
            "ORDER BY d.doc_date, d.row_version";
        // Rows come back ordered by date and row version, and that order is kept in each visit's
        // invoice list.
        invoiceRows = (await conn.QueryAsync<InvoiceRow>(new CommandDefinition(invoiceSql,
            new { CompanyId = companyId, Ids = jobArr, AllBranches = all, AllowedBranchIds = allowed },
            tx, cancellationToken: ct))).AsList();
    }

    // The UNSETTLED MONEY on each invoice — from the money queries.
    var outstanding =
        await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId, invoiceRows.Select(r => r.DocId).ToArray(), ct);
    // An invoice absent from the outstanding map gets the dictionary's default value, which the
    // status mapping reads as paid.
    foreach (var r0 in invoiceRows) r0.Outstanding = outstanding.GetValueOrDefault(r0.DocId);
    // This map lets credit notes and receipts that reference an invoice be attributed to that
    // invoice's job.
    var invoiceJob = invoiceRows.ToDictionary(r => r.DocId, r => r.JobId);

    // Credit notes and receipts over them.
    var invIds = invoiceRows.Select(r => r.DocId).ToArray();
    // Credit notes are read only for pages that contain jobs.
    List<CreditRow> creditRows = new();
    if (jobArr.Length > 0)
    {
        // A credit note qualifies when it is linked to a page job directly or references one of
        // the page's invoices.
        var creditSql =
            "SELECT sr.id AS DocId, sr.doc_no AS DocNo, sr.doc_date::text AS Date, sr.status AS Status, " +
            "sr.grand_total AS GrandTotal, sr.garage_job_id AS JobId, sr.ref_doc_id AS RefDocId " +
            "FROM doc sr " +
            "WHERE sr.company_id = @CompanyId AND sr.doc_type = 'SR' AND NOT sr.is_deleted " +
            "AND sr.status IN ('SUBMITTED','AMENDED') " +
            "AND (@AllBranches OR sr.branch_id = ANY(@AllowedBranchIds)) " +
            "AND (sr.garage_job_id = ANY(@Ids) OR sr.ref_doc_id = ANY(@InvIds)) " +
            "ORDER BY sr.doc_date, sr.row_version";
        // The same branch scope applies to credit notes as to invoices.
        creditRows = (await conn.QueryAsync<CreditRow>(new CommandDefinition(creditSql,
            new
            {
                CompanyId = companyId,
                Ids = jobArr,
                InvIds = invIds,
                AllBranches = all,
                AllowedBranchIds = allowed
            },
            tx, cancellationToken: ct))).AsList();
    }
    // Receipts are looked up only when the page has invoices to match them against.
    List<ReceiptRow> receiptRows = new();
    // Without invoice ids there is nothing to match receipts to, so the query is skipped.
    if (invIds.Length > 0)
    {
        // Receivable entries are summed per invoice and receipt, so a receipt spread over two
        // invoices yields two rows, one per invoice. HAVING drops pairs that net to zero.
        const string receiptSql =
            "SELECT g.against_doc_id AS InvoiceId, k.id AS DocId, k.doc_no AS DocNo, " +
            "k.doc_date::text AS Date, k.status AS Status, SUM(g.credit - g.debit) AS Amount " +
            "FROM gl_entry g JOIN account ac ON ac.id = g.account_id " +
            "JOIN doc k ON k.id = g.doc_id AND k.doc_type = 'RV' AND k.status IN ('SUBMITTED','AMENDED') AND NOT k.is_deleted " +
            "              AND (@AllBranches OR k.branch_id = ANY(@AllowedBranchIds)) " +
            "WHERE g.against_doc_id = ANY(@InvIds) AND ac.account_type = 'Receivable' AND NOT g.is_deleted " +
            "GROUP BY g.against_doc_id, k.id, k.doc_no, k.doc_date " +
            "HAVING ABS(SUM(g.credit - g.debit)) > 0.005 ORDER BY k.doc_date, k.doc_no";
        // Receipts are limited to the caller's branches like the other documents.
        receiptRows = (await conn.QueryAsync<ReceiptRow>(new CommandDefinition(receiptSql,
            new { InvIds = invIds, AllBranches = all, AllowedBranchIds = allowed },
            tx, cancellationToken: ct))).AsList();
    }

    // Estimate revisions of the page's jobs.
    var revisions = jobArr.Length == 0
        ? new List<RevisionRow>()
        : (await conn.QueryAsync<RevisionRow>(new CommandDefinition(
            "SELECT r.garage_job_id AS JobId, r.revision_no AS RevisionNo, r.kind AS Kind, r.job_doc_no AS JobDocNo, " +
            "r.issued_at::date::text AS Date, r.total_incl_vat AS Total " +
            "FROM garage_estimate_revision r WHERE r.garage_job_id = ANY(@Ids) AND NOT r.is_deleted " +
            "ORDER BY r.garage_job_id, r.revision_no",
            new { Ids = jobArr }, tx, cancellationToken: ct))).AsList();

    // Purchase invoices raised for the page's jobs — for cost viewers only.
    List<(Guid JobId, JobDocument Doc)> piRefs = showCost
        ? jobArr.SelectMany(j => docsByJob.TryGetValue(j, out var d)
            ? d.LiveOf("PURCHASE").Select(p => (j, p))
            : Enumerable.Empty<(Guid, JobDocument)>())
            .GroupBy(a => (a.Item1, a.Item2.DocId))
            .Select(g => g.First()).ToList()
        : new();
    // One purchase invoice can serve several jobs, so its id is de-duplicated before the line and
    // payment queries.
    var piIds = piRefs.Select(r => r.Doc.DocId).Distinct().ToArray();
    // A line's name is its trimmed description, then the item name, then an empty string.
    var piLines = piIds.Length == 0
        ? new List<PiLineRow>()
        : (await conn.QueryAsync<PiLineRow>(new CommandDefinition(
            "SELECT l.doc_id AS DocId, l.item_id AS ItemId, " +
            "COALESCE(NULLIF(btrim(l.description), ''), i.name, '') AS Name " +
            "FROM doc_line l LEFT JOIN item i ON i.id = l.item_id " +
            "WHERE l.doc_id = ANY(@Ids) AND NOT l.is_deleted ORDER BY l.doc_id, l.line_no",
            new { Ids = piIds }, tx, cancellationToken: ct))).AsList();
    // Owed is the payable balance posted by the purchase invoice itself, and Paid is the net
    // payable debit posted against it; the purchase status later derives from both.
    var piPay = piIds.Length == 0
        ? new Dictionary<Guid, PayRow>()
        : (await conn.QueryAsync<PayRow>(new CommandDefinition(
            "SELECT d.id AS DocId, " +
            "COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id " +
            "          WHERE g.doc_id = d.id AND a.account_type = 'Payable' AND NOT g.is_deleted), 0) AS Owed, " +
            "COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id " +
            "          WHERE g.against_doc_id = d.id AND a.account_type = 'Payable' AND NOT g.is_deleted), 0) AS Paid " +
            "FROM doc d WHERE d.id = ANY(@Ids)",
            new { Ids = piIds }, tx, cancellationToken: ct))).ToDictionary(r => r.DocId);

    // Part drafts, per visit.
    var partDrafts = new Dictionary<Guid, List<PartDraft>>();
    // Part drafts are built only for page jobs; a job without a visit row passes an empty date
    // string.
    foreach (var jobId in jobArr)
    {
        // This date string is what the part draft receives for the visit.
        var evt = visitById.GetValueOrDefault(jobId)?.Date ?? "";
        // Each draft combines the job's service lines, billed parts, its store rows and its work
        // events.
        partDrafts[jobId] = PartDrafts(jobId, evt, states.GetValueOrDefault(jobId) ?? Array.Empty<ServiceLineState>(),
            billedParts.GetValueOrDefault(jobId),
            storeRows.Where(r => storeDocJob.TryGetValue(r.DocId, out var o) && o == jobId).ToList(),
            eventsByJob.GetValueOrDefault(jobId) ?? new List<WorkEvent>());
    }

    // The last purchase of each part's item on or before the visit's date.
    var lastBoughtKeys = showCost
        ? partDrafts.SelectMany(kv => kv.Value.Where(p => p.ItemId.HasValue)
            .Select(p => (JobId: kv.Key, ItemId: p.ItemId!.Value))).Distinct().ToList()
        : new List<(Guid JobId, Guid ItemId)>();
    // Last-bought rows stay empty unless the user can see cost and some part has an item.
    List<LastBoughtRow> lastBoughtRows = new();
    // The query runs only when there is at least one job and item pair to look up.
    if (lastBoughtKeys.Count > 0)
    {
        // Three parallel arrays are unnested into rows. For each row, the lateral query picks the
        // newest submitted purchase line for the item with a positive quantity on or before the
        // date, breaking ties by row version; keys with no such purchase yield no row.
        const string piSql =
            "SELECT q.job_id AS JobId, q.item_id AS ItemId, x.doc_id AS DocId, x.doc_no AS DocNo, x.doc_date AS Date, x.party_id AS PartyId, x.party_name AS PartyName " +
            "FROM unnest(@JobIds::uuid[], @ItemIds::uuid[], @Dates::date[]) AS q(job_id, item_id, on_date) " +
            "CROSS JOIN LATERAL (" +
            "SELECT d.id AS doc_id, d.doc_no, d.doc_date::text AS doc_date, p.id AS party_id, p.name AS party_name " +
            "FROM doc_line l " +
            "JOIN doc d ON d.id = l.doc_id AND d.doc_type = 'PI' AND d.company_id = @CompanyId AND NOT d.is_deleted " +
            "AND d.status IN ('SUBMITTED','AMENDED') AND d.doc_date <= q.on_date " +
            "LEFT JOIN party p ON p.id = d.party_id " +
            "WHERE l.item_id = q.item_id AND NOT l.is_deleted AND l.qty > 0 " +
            "ORDER BY d.doc_date DESC, d.row_version DESC LIMIT 1) x";
        // Dates must align one-to-one with the key order because unnest pairs the arrays by
        // position. A visit date that fails to parse falls back to todayVal at midnight.
        var dates = lastBoughtKeys.Select(k => DateTime.TryParseExact(visitById.GetValueOrDefault(k.JobId)?.Date,
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var onDate)
            ? onDate
            : todayVal.ToDateTime(TimeOnly.MinValue)).ToArray();
        // The job id, item id and date arrays are built from the same key list, keeping their
        // positions aligned.
        lastBoughtRows = (await conn.QueryAsync<LastBoughtRow>(new CommandDefinition(piSql,
            new
            {
                CompanyId = companyId,
                JobIds = lastBoughtKeys.Select(k => k.JobId).ToArray(),
                ItemIds = lastBoughtKeys.Select(k => k.ItemId).ToArray(),
                Dates = dates
            },
            tx, cancellationToken: ct))).AsList();
    }

    // Every invoice of the vehicle, for the header totals.
    var vehicleInvoices = (await conn.QueryAsync<AllInvoiceRow>(new CommandDefinition(
        "SELECT d.status AS Status, btrim(d.currency) AS Currency, d.grand_total AS GrandTotal, 0::numeric AS Outstanding " +
        "FROM doc d " +
        "WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED','AMENDED') " +
        "AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds)) " +
        $"AND (d.garage_vehicle_id = @AssetId OR d.garage_job_id = ANY(@Ids) OR {GarageSql.SiJobLink("d")} = ANY(@Ids))",
        new { CompanyId = companyId, AssetId = id, Ids = ids, AllBranches = all, AllowedBranchIds = allowed },
        tx, cancellationToken: ct))).AsList();
    // Header totals cover every invoice of the vehicle, matched by vehicle, job or invoice-job
    // link; the SQL fixes Outstanding at zero, so only invoiced amounts matter here.
    var vehicleTotals = JobMoneyQueries.VisitTotals(
        vehicleInvoices.Select(r => new VisitInvoice(r.Status, r.Currency, r.GrandTotal, r.Outstanding)), currency);
    // Legacy amounts are summed separately and merged into the header's invoiced total and
    // foreign-currency flag.
    var (legacyInvoiced, legacyForeign) = LegacyHistoryTotals.Sum(
        legacy.Select(l => (l.StateGroup, l.Currency, l.AmountTotal)), currency);
    // First and last visit dates span all job cards and legacy visits, ignoring filters; empty
    // dates are dropped.
    var visitDates = light.Select(l => l.Date)
        .Concat(legacy.Select(l => Day(l.VisitDate)))
        .Where(d => !string.IsNullOrEmpty(d)).ToList();
    // Every read is complete, so the transaction is committed before the in-memory mapping that
    // follows.
    await ((System.Data.Common.DbTransaction)tx).CommitAsync(ct);

    // The strip is built from all job cards and their warranty periods, not just the page.
    var strip = BuildStrip(light, states, periods, meta, vehicle, todayVal);

    // Output keeps the page's sorted order, and job and legacy entries stay interleaved.
    var jobs = new List<FullHistoryJobDto>();
    // Each entry becomes either a legacy visit or a job visit DTO.
    foreach (var entry in page)
    {
        // Legacy entries map through ToLegacy and skip all job detail.
        if (!entry.IsJob)
        {
            // A legacy entry whose document did not load is silently left out, so a page can hold
            // fewer than take items.
            var legacyVisit = legacyDocs.FirstOrDefault(v => v.Id == entry.Id);
            // Price visibility decides whether legacy amounts appear.
            if (legacyVisit is not null) jobs.Add(ToLegacy(legacyVisit, showPrices));
            continue;
        }
        // A job without a visit row is skipped in the same way.
        if (!visitById.TryGetValue(entry.Id, out var visit)) continue;

        var jobId = visit.DocId;
        // A job with no service-line states gets an empty list, which leaves it without labour
        // lines.
        var lines = states.GetValueOrDefault(jobId) ?? Array.Empty<ServiceLineState>();
        var jobEvents = eventsByJob.GetValueOrDefault(jobId) ?? new List<WorkEvent>();
        // Assignments are keyed by line key and technician id pairs, as the lookups below read
        // them.
        var assignments = WorkTime.CurrentAssignments(jobEvents);
        // Line outcomes from the work events feed each labour line's status.
        var outcomes = WorkTime.LineOutcomes(jobEvents);
        // Clock segments of this job are gathered across every technician's clock.
        var segments = clocks.Values.SelectMany(c => c.Segments).Where(s => s.JobId == jobId).ToList();
        // A job missing from the cost map uses FullHistoryJobCost.None.
        var cost = jobCost.GetValueOrDefault(jobId) ?? FullHistoryJobCost.None;
        var docs = docsByJob.GetValueOrDefault(jobId);

        // The job's technician list holds unique names in the order first seen and is sorted when
        // the DTO is built.
        var jobTechs = new List<string>();
        void AddTech(Guid technicianId)
        {
            // Unknown ids and blank names are ignored, and exact-name matching prevents
            // duplicates.
            if (techNames.TryGetValue(technicianId, out var name) && !string.IsNullOrWhiteSpace(name)
                && !jobTechs.Contains(name))
                jobTechs.Add(name);
        }
        // Technicians come from current assignments and then from clocked segments.
        foreach (var assignment in assignments.Keys) AddTech(assignment.Item2);
        // Someone who only clocked time on the job still appears in its technician list.
        foreach (var segment in segments) AddTech(segment.TechnicianId);

        // Labour, service and outsourced lines.
        var labour = new List<FullHistoryLabourDto>();
        // Only labour lines are listed here; parts come from the drafts.
        foreach (var line in lines.Where(IsLabourLine))
        {
            var key = line.Line.LineKey;
            // Assigned names are sorted case-insensitively. Names from clock segments that are not
            // already present are appended after them, unsorted.
            var names = assignments.Where(kv => kv.Key.Item1 == key)
                .Select(kv => techNames.GetValueOrDefault(kv.Key.Item2))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .Distinct()
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The line's own segments feed both the name list and the clocked hours.
            var lineSegments = segments.Where(s => s.LineKey == key).ToList();
            foreach (var raw in lineSegments.Select(s => techNames.GetValueOrDefault(s.TechnicianId))
                         .Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                // Matching is exact, so a name differing only in case would appear twice.
                if (!names.Contains(raw!)) names.Add(raw!);
            }
            // A line counts as hourly when its trimmed UOM code is HR, ignoring case.
            bool isHours = string.Equals(line.Line.UomCode?.Trim(), "HR", StringComparison.OrdinalIgnoreCase);
            // Clocked time wins when positive and is rounded; otherwise an HR line reports its
            // quantity, and other lines report null. For example, a 2 HR line with no clocks shows
            // 2.
            decimal? hours = lineSegments.Sum(WorkTime.Hours) > 0m
                ? WorkTime.Round(lineSegments.Sum(WorkTime.Hours))
                : isHours ? line.Line.Qty : (decimal?)null;
            // A sub-work item is OUTSOURCED; an hourly line, or an item whose garage JSON mentions
            // stdHours, is LABOUR; anything else is SERVICE.
            var kind = GarageCodes.IsSubworkItem(line.Line.ItemCode, line.Line.ItemGroupCode)
                ? "OUTSOURCED"
                : isHours || (line.Line.ItemGarageJson ?? "").Contains("\"stdHours\"") ? "LABOUR" : "SERVICE";
            // The shown amount is the line total minus VAT, and only price viewers get it.
            labour.Add(new FullHistoryLabourDto(key, line.Line.ItemCode, line.Line.DisplayDescription, kind,
                line.Line.Qty, line.Line.UomCode, hours, names, LineStatus(line, outcomes), line.Origin,
                showPrices ? line.Line.LineTotal - line.Line.VatAmt : (decimal?)null));
        }

        // Parts, with where they were bought and their warranty.
        var parts = new List<FullHistoryPartDto>();
        // Each part draft becomes one part row with its source and warranty.
        foreach (var draft in partDrafts.GetValueOrDefault(jobId) ?? new List<PartDraft>())
        {
            string? sourceKind = null;
            Guid? sourcePartyId = null;
            string? sourcePartyName = null;
            Guid? sourceDocId = null;
            string? sourceDocNo = null;
            string? sourceDate = null;
            // A purchase source is resolved only for cost viewers, for drafts with an item, an
            // issue kind other than NOT_YET, and status DONE or OPEN.
            if (showCost && draft.ItemId is Guid itemId && draft.IssueKind != "NOT_YET"
                && (draft.Status is "DONE" or "OPEN"))
            {
                // The preferred source is the newest purchase invoice raised for this job that
                // contains the item, ordered by its date string.
                var forJob = piRefs
                    .Where(p => p.JobId == jobId
                        && piLines.Any(l => l.DocId == p.Doc.DocId && l.ItemId == itemId))
                    .OrderByDescending(p => p.Doc.Date, StringComparer.Ordinal)
                    .Select(p => p.Doc)
                    .FirstOrDefault();
                // A match marks the part as FOR_JOB and copies the supplier and document.
                if (forJob is not null)
                {
                    sourcePartyId = forJob.PartyId;
                    sourcePartyName = forJob.PartyName;
                    sourceDocId = forJob.DocId;
                    sourceDocNo = forJob.DocNo;
                    sourceDate = forJob.Date;
                    // FOR_JOB takes precedence over the last-bought fallback.
                    sourceKind = "FOR_JOB";
                }
                else
                {
                    // Otherwise the part uses the item's last purchase on or before the visit
                    // date, if one was found.
                    var bought = lastBoughtRows.FirstOrDefault(r => r.JobId == jobId && r.ItemId == itemId);
                    if (bought is not null)
                    {
                        sourcePartyId = bought.PartyId;
                        sourcePartyName = bought.PartyName;
                        sourceDocId = bought.DocId;
                        sourceDocNo = bought.DocNo;
                        sourceDate = bought.Date;
                        // LAST_BOUGHT marks a supplier inferred from purchase history rather than
                        // bought for this job.
                        sourceKind = "LAST_BOUGHT";
                    }
                }
            }
            // A period is found only when the draft's item has a warranty period loaded.
            periods.TryGetValue(draft.ItemId ?? Guid.Empty, out var period);
            // The warranty end date is null when there is no period or when the visit date fails
            // to parse; otherwise it runs from the visit day.
            DateOnly? endsOn = period is null || !DateOnly.TryParseExact(visit.Date, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var visitDay)
                ? null
                : GarageWarranty.EndsOn(visitDay, period);
            // Amount needs price visibility and cost needs cost visibility, so one part row can
            // carry either, both or neither.
            parts.Add(new FullHistoryPartDto(draft.LineKey, draft.ItemId, draft.ItemCode, draft.Name, draft.Qty,
                draft.Uom, draft.IssueKind, draft.Status,
                showPrices ? draft.Amount : null,
                showCost ? draft.Cost : null,
                period is null ? null : GarageWarranty.Text(period, false),
                endsOn?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                sourceKind, sourcePartyId, sourcePartyName, sourceDocId, sourceDocNo, sourceDate));
        }

        // Purchase invoices raised for this job.
        var purchases = piRefs.Where(p => p.JobId == jobId)
            .Select(p =>
            {
                // A purchase invoice without a payment row counts as having zero owed and zero
                // paid.
                var payRow = piPay.GetValueOrDefault(p.Doc.DocId);
                // Zero or negative Owed reads PAID, any positive Paid reads PARTIAL, and otherwise
                // UNPAID.
                return new FullHistoryPurchaseDto(p.Doc.DocId, p.Doc.DocNo, "PI", "PURCHASE", p.Doc.Date, p.Doc.PartyId,
                    p.Doc.PartyName, piLines.Where(l => l.DocId == p.Doc.DocId).Select(l => l.Name).ToList(),
                    showCost ? p.Doc.Total : (decimal?)null,
                    (payRow?.Owed ?? 0m) <= 0m ? "PAID" : (payRow?.Paid ?? 0m) > 0m ? "PARTIAL" : "UNPAID");
            })
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .ThenBy(p => p.DocNo, StringComparer.Ordinal)
            .ToList();

        // Consumables issued from the store to this job.
        var consumables = storeRows
            .Where(r => r.IsConsumable && storeDocJob.TryGetValue(r.DocId, out var o) && o == jobId)
            .GroupBy(r => (r.DocId, r.ItemId))
            .Select(g =>
            {
                // Rows are grouped per store document and item. IN lines subtract and others add,
                // so 5 issued and 2 returned nets to 3, and groups netting to zero are dropped.
                var first = g.First();
                // Document, item and unit details come from the group's first row; cost is summed
                // over the whole group for cost viewers.
                return new FullHistoryConsumableDto(first.DocId, first.DocNo, first.Date,
                    first.ItemCode, first.ItemName, g.Sum(r => r.Direction == "IN" ? -r.Qty : r.Qty), first.Uom,
                    showCost ? StoreCost(g) : (decimal?)null);
            })
            .Where(c => c.Qty != 0m)
            .ToList();

        // The visit's documents.
        var docList = new List<FullHistoryDocDto>();
        // Revision 0 is the estimate and later revisions are additional. Each is numbered with the
        // job's base number, a space and S plus the revision number.
        foreach (var revision in revisions.Where(r => r.JobId == jobId))
            docList.Add(new FullHistoryDocDto(null, revision.RevisionNo == 0 ? "ESTIMATE" : "ADDITIONAL", "EST",
                $"{GarageWorkReader.BaseNo(revision.JobDocNo)} S{revision.RevisionNo}", revision.Date, "ISSUED",
                showPrices ? revision.Total : (decimal?)null));
        // Invoice, credit and receipt types are left out here; credits and receipts are added from
        // their own queries below, and invoices appear in the visit's invoice list.
        foreach (var doc in docs?.Documents.Where(d => d.DocType is not ("SI" or "SR" or "RV"))
                            ?? Enumerable.Empty<JobDocument>())
            docList.Add(new FullHistoryDocDto(doc.DocId, doc.Kind, doc.DocType, doc.DocNo, doc.Date, doc.Status,
                showPrices ? doc.Total : (decimal?)null));
        // A credit note belongs to the job directly or through the invoice it references.
        foreach (var credit in creditRows.Where(c => c.JobId == jobId
                     || (c.RefDocId is Guid refId && invoiceJob.TryGetValue(refId, out var refJob) && refJob == jobId)))
            docList.Add(new FullHistoryDocDto(credit.DocId, "CREDIT_NOTE", "SR", credit.DocNo, credit.Date,
                credit.Status, showPrices ? credit.GrandTotal : (decimal?)null));
        // A receipt spanning several of the job's invoices is listed once, with the amount of its
        // first matching row.
        foreach (var receipt in receiptRows
                     .Where(r => invoiceJob.TryGetValue(r.InvoiceId, out var invJob) && invJob == jobId)
                     .GroupBy(r => r.DocId)
                     .Select(g => g.First()))
            docList.Add(new FullHistoryDocDto(receipt.DocId, "RECEIPT", "RV", receipt.DocNo, receipt.Date,
                receipt.Status, showPrices ? receipt.Amount : (decimal?)null));
        // A gate pass is listed only for a release that has a pass number, and it never carries an
        // amount.
        if (releases.TryGetValue(jobId, out var release) && !string.IsNullOrWhiteSpace(release.GatePassNo))
            docList.Add(new FullHistoryDocDto(null, "GATE_PASS", "GP", release.GatePassNo, release.ReleasedOn,
                "ISSUED", null));
        // Documents sort by date, then estimate, additional, other kinds and gate pass last, then
        // by number; a null date sorts first under ordinal comparison.
        docList = docList
            .OrderBy(d => d.Date, StringComparer.Ordinal)
            .ThenBy(d => d.Kind switch { "ESTIMATE" => 0, "ADDITIONAL" => 1, "GATE_PASS" => 3, _ => 2 })
            .ThenBy(d => d.DocNo, StringComparer.Ordinal)
            .ToList();

        // Money of the visit.
        var jobInvoices = invoiceRows.Where(r => r.JobId == jobId).ToList();
        // Visit totals use only this job's invoices from the page query, together with their
        // outstanding amounts.
        var visitTotals = JobMoneyQueries.VisitTotals(
            jobInvoices.Select(r => new VisitInvoice(r.Status, r.Currency, r.GrandTotal, r.Outstanding)), currency);
        // Net sales come from billable lines only, taking each line's total and VAT.
        var soldNet = VehicleFullHistoryMath.SoldNet(lines.Where(l => l.Billable)
            .Select(l => (l.Line.LineTotal, l.Line.VatAmt)));
        // Odometer readings come from the whole-vehicle meta read; a job without one shows nulls.
        var jobMeta = meta.GetValueOrDefault(jobId);
        // This is the same warranty test the filter used.
        var underWarranty = HasWarranty(jobId);
        // The page's job ids all came from light, so First always finds the job.
        var hasInsurance = light.First(l => l.DocId == jobId).HasInsurance;
        // Cost viewers get the full breakdown and margin, price viewers get net sales only, and
        // everyone else gets no totals.
        FullHistoryTotalsDto? totalsDto = showCost
            ? new FullHistoryTotalsDto(soldNet, cost.Parts, cost.Labour, cost.LabourBasis, cost.Consumables,
                cost.Outsourced, cost.Other, VehicleFullHistoryMath.Margin(soldNet, cost), cost.Partial)
            : showPrices
                ? new FullHistoryTotalsDto(soldNet, null, null, null, null, null, null, null, false)
                : null;

        // Invoice status is paid at zero or less outstanding, partial when a settlement exists,
        // and outstanding otherwise.
        jobs.Add(new FullHistoryJobDto("JOB", jobId, GarageWorkReader.BaseNo(visit.DocNo), visit.Date,
            releases.GetValueOrDefault(jobId)?.ReleasedOn, jobMeta?.OdoIn, jobMeta?.OdoOut,
            visit.WorkflowState ?? "", visit.WorkflowStateName ?? visit.WorkflowState ?? "", visit.WorkflowTone,
            SplitComplaints(visit.Complaints),
            jobTechs.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
            visit.AdvisorName, underWarranty, hasInsurance, visit.InsurerName,
            jobInvoices.Select(r => new FullHistoryInvoiceDto(r.DocId, r.DocNo, r.Date, r.Status,
                showPrices ? r.GrandTotal : (decimal?)null, showPrices ? r.Outstanding : (decimal?)null,
                r.Outstanding <= 0m ? "paid" : r.HasSettlement ? "partial" : "outstanding")).ToList(),
            showPrices ? visitTotals.Invoiced : (decimal?)null,
            showPrices ? visitTotals.Outstanding : (decimal?)null,
            labour, parts, purchases, consumables, docList, totalsDto));
    }

    // The vehicle's last odometer reading feeds the header.
    var reading = vehicle.LastReading;
    // A voided reading is treated as absent, so both the value and the read time are null.
    bool readingValid = reading is not null && !reading.IsVoided;
    // The header's visit count covers every job card and legacy visit, while total is the filtered
    // count; the cost total spans every job of the vehicle.
    var header = new VehicleFullHistoryHeaderDto(vehicle.Id, vehicle.PlateRegion, vehicle.PlateShort,
        vehicle.PlateCode, vehicle.PlateNumber, vehicle.PlateDisplay, vehicle.Make, vehicle.Model, vehicle.Year,
        vehicle.Colour, vehicle.Vin, vehicle.Owner?.PartyId, vehicle.Owner?.Name,
        readingValid ? reading!.Value : (decimal?)null,
        readingValid ? reading!.ReadAt : null,
        light.Count + legacy.Count, total,
        visitDates.Count == 0 ? null : visitDates.Min(StringComparer.Ordinal),
        visitDates.Count == 0 ? null : visitDates.Max(StringComparer.Ordinal),
        currency,
        showPrices ? LegacyHistoryTotals.Plus(vehicleTotals.Invoiced, legacyInvoiced) : null,
        showCost ? VehicleFullHistoryMath.Total(jobCost.Values) : (decimal?)null,
        vehicleTotals.HasForeignCurrency | legacyForeign,
        vehicle.IsActive);

    // More pages exist while skip plus this page's size is below total. The two flags report
    // hidden prices and cost, and the timestamp comes from a fresh clock read rather than nowUtc.
    return Results.Ok(new VehicleFullHistoryDto(header, strip, jobs, total, sk, tk,
        sk + page.Count < total, !showPrices, !showCost, GarageAccess.Iso(DateTime.UtcNow)));
}

    /// <summary>A labour line: its item's category is labour (not a stock part, not sub-work).</summary>
    static bool IsLabourLine(ServiceLineState l) =>
        JobCostView.CategoryOf(l.Line.ItemType ?? "SERVICE", false) == JobCostView.Labour;

    /// <summary>A legacy visit's day as the page compares and sorts days (yyyy-MM-dd).</summary>
    static string Day(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
