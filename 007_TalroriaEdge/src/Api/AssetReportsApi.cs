/*
 * Three read-only endpoints build fixed-asset reports for the caller's company from the
 * asset_ledger table. Each checks the fixed-assets feature and validates its inputs before opening
 * a connection. The register sums cost and accumulated deltas per asset up to a date. The
 * depreciation schedule lays out monthly charges, where a recorded ledger charge takes precedence
 * over a projection from the asset's terms. The movement report splits cost and accumulated
 * depreciation over a date range into opening, additions, disposals and closing. The register and
 * the movement report both end with a per-account comparison of register balances against
 * general-ledger balances as of their end date.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>Read-only fixed-asset reports: register (as of a date), depreciation schedule, movement.</summary>
internal static class AssetReportsApi
{
    /// <summary>
    /// Returns per-asset cost, accumulated depreciation and written-down value as of asOf, plus
    /// category totals and the GL reconciliation. The inner join on asset_ledger means an asset
    /// with no ledger event on or before asOf never appears, whatever the filters.
    /// </summary>
    public static async Task<IResult> RegisterAsync(string? asOf, string? category, string? status, string? q,
        bool? includeDisposed, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Fixed_Assets_Accounting) is { } gate) { return gate; }
        // A missing asOf becomes today's date. TryDate needs the exact yyyy-MM-dd form after
        // trimming, so a single-digit month or day is rejected.
        if (!TryDate(asOf ?? Today(), out var date))
            return ApiErrors.Validation("asOf must be YYYY-MM-DD.");
        // A blank status becomes null, meaning no status filter; any other value is upper-cased,
        // so "active" is accepted.
        var st = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        if (st is not (null or "ACTIVE" or "DISPOSED"))
            return ApiErrors.Validation("status must be ACTIVE or DISPOSED.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The supplier join only serves the search on party name. HAVING drops assets whose cost
        // and accumulated sums are both zero unless IncludeDisposed is true.
        const string sql = @"
SELECT a.id AS AssetId, a.code AS Code, a.name AS Name, k.code AS CategoryCode, k.name AS CategoryName, a.status AS Status,
       to_char(a.purchase_date, 'YYYY-MM-DD') AS PurchaseDate, to_char(a.dep_start_date, 'YYYY-MM-DD') AS DepStartDate,
       a.method AS Method, a.life_months AS LifeMonths, cc.code AS CostCenterCode, a.location AS Location,
       COALESCE(SUM(l.cost_delta), 0) AS Cost, COALESCE(SUM(l.accum_delta), 0) AS AccumulatedDepreciation,
       COALESCE(SUM(l.cost_delta), 0) - COALESCE(SUM(l.accum_delta), 0) AS WrittenDownValue
FROM fixed_asset a
JOIN asset_category k ON k.id = a.category_id
LEFT JOIN cost_center cc ON cc.id = a.cost_center_id
LEFT JOIN party p ON p.id = a.supplier_id
JOIN asset_ledger l ON l.asset_id = a.id AND NOT l.is_deleted AND l.event_date <= @AsOf::date
WHERE a.company_id = @CompanyId AND NOT a.is_deleted
  AND (@Category::text IS NULL OR k.code = @Category)
  AND (@Q::text IS NULL OR a.code ILIKE @Q ESCAPE '\' OR a.name ILIKE @Q ESCAPE '\' OR COALESCE(a.name_ar, '') ILIKE @Q ESCAPE '\'
       OR COALESCE(a.serial_no, '') ILIKE @Q ESCAPE '\' OR COALESCE(a.location, '') ILIKE @Q ESCAPE '\'
       OR k.code ILIKE @Q ESCAPE '\' OR k.name ILIKE @Q ESCAPE '\' OR COALESCE(p.name, '') ILIKE @Q ESCAPE '\'
       OR COALESCE(cc.code, '') ILIKE @Q ESCAPE '\')
GROUP BY a.id, k.id, cc.id
HAVING (@IncludeDisposed OR SUM(l.cost_delta) <> 0 OR SUM(l.accum_delta) <> 0)
ORDER BY k.code, a.code";

        // Backslashes are escaped first so the escapes added for % and _ are not doubled. For
        // example, 50%_a becomes %50\%\_a%, matching ESCAPE '\' in the SQL.
        var like = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
        // IncludeDisposed is forced on for status DISPOSED. Otherwise HAVING would remove the
        // zero-sum rows, which are exactly the rows the DISPOSED filter keeps.
        var all = (await conn.QueryAsync<AssetRegisterRowDto>(new CommandDefinition(sql,
                new { CompanyId = companyId, AsOf = date, Category = category?.Trim().ToUpperInvariant(), Q = like,
                    IncludeDisposed = (includeDisposed ?? false) || st == "DISPOSED" }, cancellationToken: ct)))
            .AsList();

        // The status filter uses the summed Cost, not the status column: ACTIVE keeps nonzero cost
        // and DISPOSED keeps zero cost as of the date.
        IEnumerable<AssetRegisterRowDto> rows = st switch
        {
            "ACTIVE" => all.Where(r => r.Cost != 0), // fully disposed assets fall out of an active register
            "DISPOSED" => all.Where(r => r.Cost == 0),
            _ => all,
        };
        var list = rows.ToList();
        // Category totals group on the code and name pair and sort by code with ordinal
        // comparison, so upper-case codes sort before lower-case ones.
        var byCategory = list.GroupBy(r => (r.CategoryCode, r.CategoryName)).Select(g => new AssetCategoryTotalDto(
            g.Key.CategoryCode, g.Key.CategoryName, g.Count(), g.Sum(r => r.Cost), g.Sum(r => r.AccumulatedDepreciation),
            g.Sum(r => r.WrittenDownValue))).OrderBy(c => c.CategoryCode, StringComparer.Ordinal).ToList();

        // Grand totals are taken over the filtered list, so they always equal the sum of the
        // category totals.
        var iso = Iso(date);
        var totalCost = list.Sum(r => r.Cost);
        var totalAccum = list.Sum(r => r.AccumulatedDepreciation);
        var totalWdv = list.Sum(r => r.WrittenDownValue);
        // The reconciliation uses the same date but ignores the category, search and status
        // filters, so it always covers the whole company.
        var recon = await ReconcileAsync(conn, companyId, date, ct);
        return Results.Ok(new FixedAssetRegisterReportDto(iso, list, byCategory, totalCost, totalAccum, totalWdv, recon));
    }

    /// <summary>Depreciation schedule: one row per asset, one cell per month in <c>[from, to]</c>.
    /// A month with a recorded charge shows that charge; for an active asset the remaining months
    /// are projected from its terms. The recorded total of all the company's assets is compared
    /// with the depreciation posted to the general ledger over the same months.</summary>
    public static async Task<IResult> ScheduleAsync(string? from, string? to, string? category, string? q, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Fixed_Assets_Accounting) is { } gate) { return gate; }
        // With no from, the schedule starts at January of the current year. With no to, it ends 11
        // months after from, giving 12 periods.
        var fromP = string.IsNullOrWhiteSpace(from) ? Depreciation.PeriodOf(new DateTime(DateTime.Today.Year, 1, 1)) : from.Trim();
        var toP = string.IsNullOrWhiteSpace(to) ? Depreciation.AddMonths(fromP, 11) : to.Trim();
        if (!Depreciation.TryParsePeriod(fromP, out _, out _) || !Depreciation.TryParsePeriod(toP, out _, out _))
            return ApiErrors.Validation("from and to must be YYYY-MM.");
        // Periods are compared as ordinal strings here and in the loop below, so their order
        // relies on the YYYY-MM text form.
        if (string.CompareOrdinal(fromP, toP) > 0)
            return ApiErrors.Validation("from cannot be after to.");
        var periods = new List<string>();
        // Builds the inclusive list of periods. Adding a 61st period returns the error, which also
        // stops the loop for very wide ranges.
        for (var p = fromP; string.CompareOrdinal(p, toP) <= 0; p = Depreciation.AddMonths(p, 1))
        {
            periods.Add(p);
            if (periods.Count > 60) { return ApiErrors.Validation("The schedule covers at most 60 months at a time."); }
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The decimals of the company's base currency are passed to the projection; 2 is used when
        // the lookup returns no row or null.
        var baseDecimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            @"SELECT cur.decimals::int FROM company c JOIN currency cur ON cur.code = c.base_currency WHERE c.id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct)) ?? 2;

        var like = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
        // fromDate is the first day of the from month. A month end on day 31 is shifted by 1 - 31
        // = -30 days, landing on day 1.
        var fromEnd = Depreciation.MonthEnd(fromP);
        var fromDate = fromEnd.AddDays(1 - fromEnd.Day).ToDateTime(TimeOnly.MinValue);
        // One state read covers every period: the ACTIVE ones build the projection, the rest still
        // need a row of their own — a disposed asset keeps its recorded charges, so the periods it
        // survived through still show, and a recorded charge always wins over the projection.
        var states = await conn.QueryAsync<AssetState>(new CommandDefinition(@"
SELECT a.id AS Id, a.code AS Code, a.name AS Name, a.status AS Status, a.source_kind AS SourceKind,
       a.cost AS RegisteredCost, a.opening_accum_dep AS OpeningAccum, a.residual_value AS Residual,
       a.life_months AS LifeMonths, a.method AS Method, a.rb_rate AS RbRate, a.dep_start_date AS DepStart,
       a.asset_account_id AS AssetAccountId, a.accum_dep_account_id AS AccumAccountId,
       a.dep_expense_account_id AS ExpenseAccountId, a.cost_center_id AS CostCenterId, cc.code AS CostCenterCode,
       a.branch_id AS BranchId,
       COALESCE(SUM(l.cost_delta), 0) AS LedgerCost,
       COALESCE(SUM(l.accum_delta), 0) AS LedgerAccum,
       COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event = 'DEP' AND l.period = @Period), 0) AS PeriodCharge,
       COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event = 'DEP' AND l.period > @Period), 0) AS LaterCharge
FROM fixed_asset a
LEFT JOIN cost_center cc ON cc.id = a.cost_center_id
LEFT JOIN asset_ledger l ON l.asset_id = a.id AND NOT l.is_deleted
WHERE a.company_id = @CompanyId AND NOT a.is_deleted
  AND (@Category::text IS NULL OR a.category_id IN (SELECT id FROM asset_category WHERE company_id = @CompanyId AND code = @Category))
  AND (@Q::text IS NULL OR a.code ILIKE @Q ESCAPE '\' OR a.name ILIKE @Q ESCAPE '\')
  AND a.status IN ('ACTIVE', 'DISPOSED')
GROUP BY a.id, cc.code
ORDER BY a.code",
            new
            {
                CompanyId = companyId,
                Period = fromP,
                Category = category?.Trim().ToUpperInvariant(),
                Q = like,
            }, cancellationToken: ct));
        // The state query's LEFT JOIN keeps assets with no ledger rows, with zero sums. Its
        // PeriodCharge and LaterCharge are measured against the from period only.
        var assets = states.AsList();

        // Maps every asset of the company to its category code and status. Only the category code
        // is read below, by indexer, so each asset from the state query must be present.
        var statuses = (await conn.QueryAsync<(Guid Id, string Code, string Status)>(new CommandDefinition(
            @"SELECT a.id, k.code, a.status FROM fixed_asset a JOIN asset_category k ON k.id = a.category_id WHERE a.company_id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct)))
            .ToDictionary(r => r.Id, r => (r.Code, r.Status));

        // Net DEP charges per asset and period across the whole company, unfiltered. Periods whose
        // charges net to zero are dropped by HAVING.
        var depEvents = await conn.QueryAsync<(Guid AssetId, string Period, decimal Charge)>(new CommandDefinition(
            @"SELECT asset_id, period, SUM(accum_delta) FROM asset_ledger
WHERE company_id = @CompanyId AND event = 'DEP' AND NOT is_deleted AND period IS NOT NULL
GROUP BY asset_id, period HAVING SUM(accum_delta) <> 0",
            new { CompanyId = companyId }, cancellationToken: ct));
        // Grouping by asset then period is safe with ToDictionary because the SQL already returns
        // one row per asset and period pair.
        var slicesByAsset = depEvents.GroupBy(e => e.AssetId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(r => r.Period, r => r.Charge));
        // The opening balance per asset sums accumulated deltas of every event kind, not only DEP,
        // dated before the first day of the from month.
        var openingByAsset = (await conn.QueryAsync<(Guid Id, decimal OpeningAccumDelta)>(new CommandDefinition(
                @"SELECT asset_id, COALESCE(SUM(accum_delta), 0) FROM asset_ledger
WHERE company_id = @CompanyId AND NOT is_deleted AND event_date < @From::date GROUP BY asset_id",
                new { CompanyId = companyId, From = fromDate }, cancellationToken: ct)))
            .ToDictionary(r => r.Id, r => r.OpeningAccumDelta);

        var rows = new List<DepreciationScheduleAssetDto>();
        // Both arrays are indexed like periods: totals collects recorded cells and projectedTotals
        // collects projected cells, so the two never overlap.
        var totals = new decimal[periods.Count];
        var projectedTotals = new decimal[periods.Count];

        foreach (var a in assets)
        {
            var recorded = slicesByAsset.GetValueOrDefault(a.Id) ?? new Dictionary<string, decimal>();
            var projected = new Dictionary<string, decimal>();
            // Only active assets with positive ledger cost are projected. Disposed or zero-cost
            // assets show recorded charges only.
            if (a.Status == "ACTIVE" && a.LedgerCost > 0m)
            {
                // The latest recorded period, found by ordinal order, decides where the projection
                // resumes.
                var lastIso = recorded.Count == 0 ? null
                    : recorded.Keys.OrderBy(k => k, StringComparer.Ordinal).Last();
                var terms = a.Terms(a.LedgerCost);
                // With no recorded charge, the projection starts at month 1. Otherwise it resumes
                // one month after the last recorded one; Math.Max keeps the start at least 1.
                var startMonth = lastIso is null ? 1 : Depreciation.MonthIndex(terms.DepStart, lastIso) + 1;
                // The projection is seeded with the ledger's accumulated total and limited to 600
                // months. Only rows falling inside the window are kept.
                foreach (var row in Depreciation.Project(terms, baseDecimals, Math.Max(1, startMonth), a.LedgerAccum, 600))
                {
                    if (string.CompareOrdinal(row.Period, fromP) >= 0 && string.CompareOrdinal(row.Period, toP) <= 0) { projected[row.Period] = row.Charge; }
                }
            }
            var amounts = new List<decimal>(periods.Count);
            var recordedCells = new List<bool>(periods.Count);
            for (var i = 0; i < periods.Count; i++)
            {
                // A recorded charge for the period wins, so a projected figure is never shown or
                // totalled beside it.
                if (recorded.TryGetValue(periods[i], out var charge))
                {
                    amounts.Add(charge); recordedCells.Add(true); totals[i] += charge;
                    continue;
                }
                if (projected.TryGetValue(periods[i], out var p))
                {
                    amounts.Add(p); recordedCells.Add(false); projectedTotals[i] += p;
                    continue;
                }
                // A month with neither a recorded nor a projected charge still gets a zero cell,
                // keeping amounts aligned with periods.
                amounts.Add(0m); recordedCells.Add(false); // fully depreciated, suspended, …
            }
            var opening = openingByAsset.GetValueOrDefault(a.Id);
            // An asset is listed only if it has a nonzero cell or a nonzero opening balance. Its
            // closing figure is the opening plus the window's cells.
            if (!amounts.All(c => c == 0m) || opening != 0m)
            {
                rows.Add(new DepreciationScheduleAssetDto(
                    a.Id, a.Code, a.Name, statuses[a.Id].Code, a.Status, opening, amounts, recordedCells, opening + amounts.Sum()));
            }
        }

        // The recorded total is taken over every asset of the company, like the GL side below, so a
        // category or search filter narrows the rows but not the comparison.
        var totalRecorded = depEvents.Where(e => periods.Contains(e.Period)).Sum(e => e.Charge);
        // toDate is the last day of the to month, so BETWEEN fromDate and toDate covers every day
        // of the window.
        var toDate = Depreciation.MonthEnd(toP).ToDateTime(TimeOnly.MinValue);
        // Net debit of DEP documents on any depreciation expense account named by an asset or a
        // category of the company, inside the window.
        var glCharged = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            @"SELECT COALESCE(SUM(g.debit - g.credit), 0)
FROM gl_entry g JOIN doc d ON d.id = g.doc_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_type = 'DEP'
  AND d.doc_date BETWEEN @From::date AND @To::date
  AND g.account_id IN (SELECT dep_expense_account_id FROM fixed_asset WHERE company_id = @CompanyId
                       UNION SELECT dep_expense_account_id FROM asset_category WHERE company_id = @CompanyId)",
            new { CompanyId = companyId, From = fromDate, To = toDate }, cancellationToken: ct));

        // The difference compares recorded charges with the GL only; projected amounts never enter
        // it.
        return Results.Ok(new DepreciationScheduleReportDto(
            fromP, toP, periods, rows, totals.ToList(), projectedTotals.ToList(), totalRecorded, glCharged,
            totalRecorded - glCharged));
    }

    /// <summary>
    /// Defaults to the calendar year of today: January 1 through December 31.
    /// </summary>
    public static async Task<IResult> MovementAsync(string? from, string? to, string? category, string? q, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Fixed_Assets_Accounting) is { } gate) { return gate; }
        var now = DateTime.Today;
        if (!TryDate(from ?? Iso(new DateTime(now.Year, 1, 1)), out var f))
            return ApiErrors.Validation("from must be YYYY-MM-DD.");
        if (!TryDate(to ?? Iso(new DateTime(now.Year, 12, 31)), out var t))
            return ApiErrors.Validation("to must be YYYY-MM-DD.");
        // Equal from and to are allowed, giving a one-day range.
        if (f > t) return ApiErrors.Validation("from cannot be after to.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var like = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
        // Additions count only ACQ and OPEN cost events and disposals only DISP events, negated so
        // removals show as positive. Closing columns sum every event up to to. Assets without
        // ledger rows are dropped by the inner join.
        const string sql = @"SELECT a.id AS AssetId, a.code AS Code, a.name AS Name, k.code AS CategoryCode,
       COALESCE(SUM(l.cost_delta)  FILTER (WHERE l.event_date < @From::date), 0) AS OpeningCost,
       COALESCE(SUM(l.cost_delta)  FILTER (WHERE l.event_date BETWEEN @From::date AND @To::date AND l.event IN ('ACQ', 'OPEN')), 0) AS Additions,
       COALESCE(-SUM(l.cost_delta) FILTER (WHERE l.event_date BETWEEN @From::date AND @To::date AND l.event = 'DISP'), 0) AS Disposals,
       COALESCE(SUM(l.cost_delta)  FILTER (WHERE l.event_date <= @To::date), 0) AS ClosingCost,
       COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event_date < @From::date), 0) AS OpeningAccumulated,
       COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event_date BETWEEN @From::date AND @To::date AND l.event = 'DEP'), 0) AS Depreciation,
       COALESCE(-SUM(l.accum_delta) FILTER (WHERE l.event_date BETWEEN @From::date AND @To::date AND l.event = 'DISP'), 0) AS DisposalsAccumulated,
       COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event_date <= @To::date), 0) AS ClosingAccumulated,
       COALESCE(SUM(l.proceeds)    FILTER (WHERE l.event_date BETWEEN @From::date AND @To::date AND l.event = 'DISP'), 0) AS DisposalProceeds,
       COALESCE(SUM(l.gain_loss)   FILTER (WHERE l.event_date BETWEEN @From::date AND @To::date AND l.event = 'DISP'), 0) AS GainLoss
FROM fixed_asset a
JOIN asset_category k ON k.id = a.category_id
JOIN asset_ledger l ON l.asset_id = a.id AND NOT l.is_deleted
WHERE a.company_id = @CompanyId AND NOT a.is_deleted
  AND (@Category::text IS NULL OR k.code = @Category)
  AND (@Q::text IS NULL OR a.code ILIKE @Q ESCAPE '\' OR a.name ILIKE @Q ESCAPE '\')
GROUP BY a.id, k.id
ORDER BY k.code, a.code";
        var raw = (await conn.QueryAsync<MovementRaw>(new CommandDefinition(sql,
            new { CompanyId = companyId, From = f, To = t, Category = category?.Trim().ToUpperInvariant(), Q = like },
            cancellationToken: ct))).AsList();

        // A row is kept if any cost or accumulated figure is nonzero. Proceeds, gain or loss and
        // disposal accumulated are not part of this test.
        var list = raw.Where(r => r.OpeningCost != 0 || r.Additions != 0 || r.Disposals != 0 || r.ClosingCost != 0
                               || r.OpeningAccumulated != 0 || r.Depreciation != 0 || r.ClosingAccumulated != 0)
            .Select(r => Row(r.AssetId, r.Code, r.Name, r.CategoryCode, r.OpeningCost, r.Additions, r.Disposals,
                r.ClosingCost, r.OpeningAccumulated, r.Depreciation, r.DisposalsAccumulated, r.ClosingAccumulated,
                r.DisposalProceeds, r.GainLoss)).ToList();

        // Category subtotal rows carry the category code as both code and name.
        var byCategory = list.GroupBy(r => r.CategoryCode)
            .Select(g => Sum(g.Key, g.Key, g))
            .OrderBy(r => r.Code, StringComparer.Ordinal).ToList();
        // The grand total row has an empty code and the name Total.
        var total = Sum("", "Total", list);

        // Reconciles as of the range end, over all company accounts regardless of filters.
        var recon = await ReconcileAsync(conn, companyId, t, ct);
        return Results.Ok(new AssetMovementReportDto(Iso(f), Iso(t), list, byCategory, total, recon));
    }

    /// <summary>
    /// Builds an aggregate row with an empty id by summing every column, including the written-down
    /// values already computed by Row.
    /// </summary>
    private static AssetMovementRowDto Sum(string code, string name, IEnumerable<AssetMovementRowDto> rows)
    {
        var list = rows.ToList();
        return new AssetMovementRowDto(Guid.Empty, code, name, code,
            list.Sum(r => r.OpeningCost), list.Sum(r => r.Additions), list.Sum(r => r.Disposals), list.Sum(r => r.ClosingCost),
            list.Sum(r => r.OpeningAccumulated), list.Sum(r => r.Depreciation), list.Sum(r => r.DisposalsAccumulated),
            list.Sum(r => r.ClosingAccumulated), list.Sum(r => r.OpeningWdv), list.Sum(r => r.ClosingWdv),
            list.Sum(r => r.DisposalProceeds), list.Sum(r => r.GainLoss));
    }

    /// <summary>
    /// Derives written-down values: for example, opening cost 1000 with opening accumulated 250
    /// gives an opening WDV of 750; the closing WDV is worked out the same way.
    /// </summary>
    private static AssetMovementRowDto Row(Guid id, string code, string name, string category, decimal openingCost,
        decimal additions, decimal disposals, decimal closingCost, decimal openingAccum, decimal depreciation,
        decimal disposalsAccum, decimal closingAccum, decimal proceeds, decimal gainLoss) =>
        new(id, code, name, category, openingCost, additions, disposals, closingCost, openingAccum, depreciation,
            disposalsAccum, closingAccum, openingCost - openingAccum, closingCost - closingAccum, proceeds, gainLoss);

    /// <summary>
    /// Collects asset and accumulated-depreciation accounts from categories and assets; UNION
    /// removes duplicate account and kind pairs. The register balance counts only assets whose own
    /// account column points at the account, even for accounts found through a category. The GL
    /// balance is debit minus credit for cost and credit minus debit for accumulated, so both sides
    /// share one sign.
    /// </summary>
    private static async Task<List<AssetGlReconRowDto>> ReconcileAsync(NpgsqlConnection conn, Guid companyId, DateTime asOf, CancellationToken ct)
    {
        const string sql = @"SELECT ac.code AS AccountCode, ac.name AS AccountName, x.kind AS Kind,
       COALESCE((SELECT SUM(CASE WHEN x.kind = 'COST' THEN l.cost_delta ELSE l.accum_delta END)
                 FROM asset_ledger l JOIN fixed_asset a ON a.id = l.asset_id
                 WHERE l.company_id = @CompanyId AND NOT l.is_deleted AND l.event_date <= @AsOf::date
                   AND ((x.kind = 'COST' AND a.asset_account_id = x.id) OR (x.kind = 'ACCUM' AND a.accum_dep_account_id = x.id))), 0) AS RegisterBalance,
       COALESCE((SELECT SUM(CASE WHEN x.kind = 'COST' THEN g.debit - g.credit ELSE g.credit - g.debit END)
                 FROM gl_entry g JOIN doc d ON d.id = g.doc_id
                 WHERE g.company_id = @CompanyId AND g.account_id = x.id AND NOT g.is_deleted AND NOT d.is_deleted
                   AND d.doc_date <= @AsOf::date), 0) AS GlBalance,
       0::numeric AS Difference
FROM (SELECT asset_account_id AS id, 'COST' AS kind FROM asset_category WHERE company_id = @CompanyId AND NOT is_deleted
      UNION SELECT asset_account_id, 'COST' FROM fixed_asset WHERE company_id = @CompanyId AND NOT is_deleted
      UNION SELECT accum_dep_account_id, 'ACCUM' FROM asset_category WHERE company_id = @CompanyId AND NOT is_deleted
      UNION SELECT accum_dep_account_id, 'ACCUM' FROM fixed_asset WHERE company_id = @CompanyId AND NOT is_deleted) x
JOIN account ac ON ac.id = x.id
ORDER BY x.kind, ac.code";
        var rows = await conn.QueryAsync<AssetGlReconRowDto>(new CommandDefinition(sql,
            new { CompanyId = companyId, AsOf = asOf }, cancellationToken: ct));
        // The SQL returns 0 as a placeholder, and the difference is computed here as GL minus
        // register.
        return rows.Select(r => r with { Difference = r.GlBalance - r.RegisterBalance }).ToList();
    }

    // ---- shared ---------------------------------------------------------

    private static string Today() => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture keeps the yyyy-MM-dd output free of local digits or calendars.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Exact parsing accepts only the yyyy-MM-dd form after trimming; null text fails.
    /// </summary>
    private static bool TryDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Receives the movement query; its properties match the SQL column aliases by name. String
    /// properties start empty.
    /// </summary>
    private sealed class MovementRaw
    {
        public Guid AssetId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string CategoryCode { get; set; } = "";
        public decimal OpeningCost { get; set; }
        public decimal Additions { get; set; }
        public decimal Disposals { get; set; }
        public decimal ClosingCost { get; set; }
        public decimal OpeningAccumulated { get; set; }
        public decimal Depreciation { get; set; }
        public decimal DisposalsAccumulated { get; set; }
        public decimal ClosingAccumulated { get; set; }
        public decimal DisposalProceeds { get; set; }
        public decimal GainLoss { get; set; }
    }
}
