/*
 * Serves a catalog route and five role-based dashboard routes, each building its JSON tiles by
 * calling existing report and list handlers in-process and reshaping their results. Every
 * dashboard endpoint runs the same steps in order: feature gate, then TryPeriod against the local
 * date from ReportsApi.LocalTodayAsync, then TryWanted for section selection, then one tile per
 * requested section stored in a dictionary keyed by section name. InvokeAsync, RowsAsync and
 * UnwrapAsync turn a non-200 or oddly shaped handler result into a reason string. A failing source
 * therefore becomes an { available = false, reason } tile while the response itself stays 200.
 */
using System.Globalization;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Dashboards API: the five role-based, server-composed dashboards (sales, purchase,
/// finance, inventory, employee). Each endpoint COMPOSES the existing report queries
/// behind the same feature-gated read surface, so every number agrees with the
/// corresponding report.
/// </summary>
internal static class DashboardsApi
{
    /// <summary>
    /// Each section array has three jobs: the catalog publishes it, TryWanted validates requested
    /// names against it, and its order fixes the order of the echoed want list. A name added here
    /// with no matching want.Contains branch is accepted but leaves its key absent from data.
    /// </summary>
    private static readonly string[] SalesSections =
        ["kpi", "trend", "trend12m", "salesmen", "customers", "items", "pending", "receivables"];

    /// <summary>
    /// "suppliers" and "buyers" map to the PurchaseAnalysisAsync dimensions "supplier" and "buyer"
    /// in PurchaseAsync.
    /// </summary>
    private static readonly string[] PurchaseSections =
        ["kpi", "trend", "trend12m", "suppliers", "buyers", "items", "pending", "payables"];

    /// <summary>
    /// Finance has no trend sections, so FinanceAsync takes no by parameter and never calls
    /// Granularity.
    /// </summary>
    private static readonly string[] FinanceSections =
        ["cash", "receivables", "payables", "pdc", "vat", "pnl", "health"];

    /// <summary>
    /// "value" and "warehouses" share one stock-balance fetch, and "movement" and "warehouses"
    /// share one movement fetch, so asking for all four costs three report calls.
    /// </summary>
    private static readonly string[] InventorySections = ["value", "movement", "warehouses", "quality"];

    /// <summary>
    /// "headcount", "joiners" and "documents" are all computed from a single employee list fetch in
    /// EmployeeAsync.
    /// </summary>
    private static readonly string[] EmployeeSections =
        ["headcount", "joiners", "documents", "salesmen", "payroll"];

    /// <summary>
    /// Keys must match the arms of the switch in EmployeeDocumentsTile. A key without an arm reads
    /// null for everyone, so it reports zero recorded and every active employee as not recorded.
    /// Array order is the order of the kinds list in the output.
    /// </summary>
    private static readonly (string Key, string Label)[] DocKinds =
    [
        ("emiratesId", "Emirates ID"),
        ("passport",   "Passport"),
        ("visa",       "Visa"),
        ("labourCard", "Labour Card"),
    ];

    /// <summary>
    /// All routes are GETs relative to whatever group the caller passes in. Plain string parameters
    /// bind from the query string and the remaining handler parameters are supplied by the
    /// framework.
    /// </summary>
    public static void MapTalroriaDashboards(this IEndpointRouteBuilder api)
    {
        // The catalog — one document driving a single server-driven web renderer.
        api.MapGet("/dashboards", CatalogAsync);

        // The dashboard keys in these routes match the first field of each catalog entry and the
        // first argument of each DashboardResult.
        api.MapGet("/dashboards/sales", SalesAsync);
        api.MapGet("/dashboards/purchase", PurchaseAsync);
        api.MapGet("/dashboards/finance", FinanceAsync);
        api.MapGet("/dashboards/inventory", InventoryAsync);
        api.MapGet("/dashboards/employee", EmployeeAsync);
    }

    // ===== The catalog — ONE document driving the server-driven renderer. =====
    public static IResult CatalogAsync() => TypedResults.Ok(new DashboardCatalogEntryDto[]
    {
        new("sales", "Sales", "sales-analysis", SalesSections, "Sales"),
        new("purchase", "Purchase", "purchase-analysis", PurchaseSections, "Purchase"),
        new("finance", "Finance", "financials", FinanceSections, "Accounting"),
        new("inventory", "Inventory", "stock", InventorySections, "Inventory"),
        new("employee", "Employee", "employee", EmployeeSections, "Payroll"),
    });

    /// <summary>
    /// One item-level analysis query feeds the kpi, trend and items tiles together. Every other
    /// section makes its own call. Sections run one after another, so response time grows with the
    /// number of sections requested.
    /// </summary>
    public static async Task<IResult> SalesAsync(
        string? from, string? to, string? by, string? sections,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The sales board is gated on the Reports feature; whatever result FeatureGate returns is
        // passed straight back to the client.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gate) return gate;
        // Today is fetched before parsing even when from and to are both given, because TryPeriod
        // needs it for defaults. A validation failure returns the error result set by TryPeriod.
        if (!TryPeriod(from, to, await ReportsApi.LocalTodayAsync(db, scope, ct), out var f, out var t, out var bad))
            return bad!;
        // want holds canonical section names in array order, so the Contains checks below can use
        // exact, case-sensitive matching.
        if (!TryWanted(sections, SalesSections, out var want, out var bad2)) return bad2!;
        // With no explicit by, a span of 92 days or less (t minus f) gives day grain. A calendar
        // month spans 30 days at most, so it gets day grain; a whole year spans 364 or more, so it
        // gets month grain. by must be exactly "day" or "month", and "Day" falls back to the
        // automatic choice.
        var granularity = Granularity(by, f, t);

        // Only requested sections get a key, so the client can tell "not asked for" (absent) from
        // "asked for but failed" (available = false).
        var data = new Dictionary<string, object?>();
        if (want.Contains("kpi") || want.Contains("trend") || want.Contains("items"))
        {
            // Rows come back per item and per period. SalesTrend regroups them by "period" and
            // GroupSalesByDimension regroups them by "dimension", so one query serves both tiles.
            var (rows, note) = await RowsAsync(ReportsApi.SalesAnalysisAsync(
                Iso(f), Iso(t), "item", null, granularity, ent, db, scope, ct));
            if (want.Contains("kpi"))
            {
                // Prior window of the same length, immediately before the period.
                var (pf, pt) = PriorWindow(f, t);
                // The prior window is queried with no grain because only totals are needed. Its
                // failure reason is discarded: RowsAsync then yields an empty list, the prior sums
                // are 0, and every Pct in the comparison comes out null. The query also runs when
                // the current one failed.
                var (priorRows, _) = await RowsAsync(ReportsApi.SalesAnalysisAsync(
                    Iso(pf), Iso(pt), "item", null, null, ent, db, scope, ct));
                // A failed current query makes the whole KPI tile unavailable, even when the prior
                // rows loaded.
                data["kpi"] = note != null ? Unavailable(note) : SalesKpi(rows, priorRows, Iso(pf), Iso(pt));
            }
            if (want.Contains("trend"))
                data["trend"] = note != null ? Unavailable(note) : SalesTrend(rows, granularity);
            if (want.Contains("items"))
                data["items"] = note != null ? Unavailable(note) : SalesAnalysisTile(GroupSalesByDimension(rows), "item", 10);
        }
        // trend12m depends only on t; the from date has no effect on it.
        if (want.Contains("trend12m"))
            data["trend12m"] = await SalesTrend12mAsync(t, ent, db, scope, ct);
        // Salesmen get a leaderboard of up to 30, while customers below are capped at 10.
        if (want.Contains("salesmen"))
            data["salesmen"] = await SalesDimensionTileAsync("salesman", 30, f, t, ent, db, scope, ct);
        if (want.Contains("customers"))
            data["customers"] = await SalesDimensionTileAsync("customer", 10, f, t, ent, db, scope, ct);
        // Only this section receives f and t; the open-orders part of it is still unwindowed.
        if (want.Contains("pending"))
            data["pending"] = await SalesPendingAsync(f, t, ent, db, scope, ct);
        // Aging takes no period, so receivables is a current snapshot whatever from/to say.
        if (want.Contains("receivables"))
            data["receivables"] = await AgingTileAsync("AR", 10, ent, db, scope, ct);

        // Echoes the effective from/to (defaults filled in) and the canonical section list
        // alongside the tiles.
        return TypedResults.Ok(new DashboardResult("sales", Iso(f), Iso(t), want, data));
    }

    /// <summary>
    /// marginPct example: revenue 200 and grossProfit 50 give 50/200*100 = 25.00. avgSellingPrice
    /// keeps four decimals. Math.Round on decimals uses banker's rounding, so exact midpoints round
    /// to the even digit. Both ratios fall to 0 when the divisor is 0. Pct example: revenue 120
    /// against a prior 100 gives 20.0; a prior of -100 uses its absolute value, so 120 still shows
    /// a rise of 220.0.
    /// </summary>
    private static object SalesKpi(
        List<Dictionary<string, object?>> rows,
        List<Dictionary<string, object?>>? priorRows = null, string? priorFrom = null, string? priorTo = null)
    {
        // Dec counts a missing or null column as 0, so rows without a given figure add nothing
        // instead of failing.
        var qty = rows.Sum(r => Dec(r, "qty"));
        var revenue = rows.Sum(r => Dec(r, "revenue"));
        var cost = rows.Sum(r => Dec(r, "cost"));
        var profit = rows.Sum(r => Dec(r, "grossProfit"));
        return new
        {
            available = true,
            qty,
            revenue,
            cost,
            grossProfit = profit,
            marginPct = revenue != 0 ? Math.Round(profit / revenue * 100, 2) : 0m,
            avgSellingPrice = qty != 0 ? Math.Round(revenue / qty, 4) : 0m,
            // Compare with prior — null Pct = no basis (prior 0), never a fabricated ±%.
            comparison = priorRows == null
                ? (object?)null
                : new
                {
                    from = priorFrom, to = priorTo,
                    revenue = priorRows.Sum(r => Dec(r, "revenue")),
                    revenuePct = Pct(revenue, priorRows.Sum(r => Dec(r, "revenue"))),
                    grossProfit = priorRows.Sum(r => Dec(r, "grossProfit")),
                    grossProfitPct = Pct(profit, priorRows.Sum(r => Dec(r, "grossProfit"))),
                    qty = priorRows.Sum(r => Dec(r, "qty")),
                    qtyPct = Pct(qty, priorRows.Sum(r => Dec(r, "qty"))),
                },
        };
    }

    // The Sales Trend overlay: the 12 months ending <to>, month-grain, always —
    // its own source, NOT the KPI tile's period grain.
    private static async Task<object> SalesTrend12mAsync(
        DateOnly t, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Truncates t to the first of its month and steps back 11 months. A t on the 15th of some
        // month therefore starts on the 1st of the same month one year earlier, which is twelve
        // calendar months including the partial current one.
        var start = new DateOnly(t.Year, t.Month, 1).AddMonths(-11);
        // Month grain is forced here, independent of the period chosen for the KPI and trend
        // tiles.
        var (rows, note) = await RowsAsync(ReportsApi.SalesAnalysisAsync(
            Iso(start), Iso(t), "item", null, "month", ent, db, scope, ct));
        return note != null ? Unavailable(note) : SalesTrend(rows, "month");
    }

    /// <summary>
    /// Points are sorted by the period text. Rows with no period value fall into the empty-string
    /// group, which sorts first.
    /// </summary>
    private static object SalesTrend(List<Dictionary<string, object?>> rows, string granularity) =>
        new
        {
            available = true,
            granularity,
            points = rows.GroupBy(r => Str(r, "period")).OrderBy(g => g.Key).Select(g => new
            {
                period = g.Key,
                qty = g.Sum(r => Dec(r, "qty")),
                revenue = g.Sum(r => Dec(r, "revenue")),
                cost = g.Sum(r => Dec(r, "cost")),
                grossProfit = g.Sum(r => Dec(r, "grossProfit")),
            }).ToList(),
        };

    /// <summary>
    /// Collapses per-period rows into one row per dimension value and sorts by revenue, largest
    /// first. SalesAnalysisTile relies on this order when it takes its top slice.
    /// </summary>
    private static List<Dictionary<string, object?>> GroupSalesByDimension(List<Dictionary<string, object?>> rows) =>
        rows.GroupBy(r => Str(r, "dimension"))
            .Select(g => new Dictionary<string, object?>
            {
                ["dimension"] = g.Key,
                ["qty"] = g.Sum(r => Dec(r, "qty")),
                ["revenue"] = g.Sum(r => Dec(r, "revenue")),
                ["cost"] = g.Sum(r => Dec(r, "cost")),
                ["grossProfit"] = g.Sum(r => Dec(r, "grossProfit")),
            })
            .OrderByDescending(r => Dec(r, "revenue"))
            .ToList();

    /// <summary>
    /// Does not sort: top is simply the first rows in the order received. totals cover every row,
    /// not just the ones shown.
    /// </summary>
    private static object SalesAnalysisTile(List<Dictionary<string, object?>> rows, string by, int top)
    {
        // Totals are computed over the full list before the cap, so they still match the report's
        // bottom line when the leaderboard is truncated.
        var revenue = rows.Sum(r => Dec(r, "revenue"));
        var profit = rows.Sum(r => Dec(r, "grossProfit"));
        return new
        {
            available = true,
            by,
            top = rows.Take(top).ToList(),
            totals = new
            {
                qty = rows.Sum(r => Dec(r, "qty")),
                revenue,
                cost = rows.Sum(r => Dec(r, "cost")),
                grossProfit = profit,
                marginPct = revenue != 0 ? Math.Round(profit / revenue * 100, 2) : 0m,
            },
        };
    }

    // The rep/customer leaderboard (capped, server-ranked) — the date + Dimension slicers.
    private static async Task<object> SalesDimensionTileAsync(
        string by, int top, DateOnly f, DateOnly t, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // No grain is passed, so rows are per dimension value and go straight to the tile in the
        // report's own order.
        var (rows, note) = await RowsAsync(ReportsApi.SalesAnalysisAsync(
            Iso(f), Iso(t), by, null, null, ent, db, scope, ct));
        return note != null ? Unavailable(note) : SalesAnalysisTile(rows, by, top);
    }

    // Open sales orders (PENDING_ORDERS) plus the pending delivery notes; open
    // (unconverted) quotations have no report yet and say so.
    private static async Task<object> SalesPendingAsync(
        DateOnly f, DateOnly t, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Open orders are requested with no date arguments here, while the delivery-note query
        // below is windowed.
        var (orders, ordersNote) = await UnwrapAsync<List<PendingOrderRowDto>>(
            ReportsApi.PendingOrdersAsync("SALES", null, null, ent, db, scope, ct));
        // Wider window than the dashboard period: delivery notes from up to a year before
        // the period start are still pending.
        var (status, statusNote) = await RowsAsync(ReportsApi.DeliveryNoteStatusAsync(
            Iso(f.AddYears(-1)), Iso(t), "PENDING", null, null, ent, db, scope, ct));
        // atRisk.count counts every pending delivery-note row. issued counts rows whose
        // invoicedQty is above 0, and value sums grandTotal over the rest. Example: three rows
        // with invoicedQty 0, 5 and 0 and totals 100, 40 and 60 give count 3, issued 1 and value
        // 160. The five sample rows follow report order.
        return new
        {
            open = ordersNote != null ? Unavailable(ordersNote) : PendingOrdersTile(orders!),
            atRisk = statusNote != null
                ? Unavailable(statusNote)
                : new
                {
                    available = true,
                    count = status.Count,
                    issued = status.Count(r => Dec(r, "invoicedQty") > 0),
                    value = status.Where(r => Dec(r, "invoicedQty") <= 0).Sum(r => Dec(r, "grandTotal")),
                    rows = status.Take(5).ToList(),
                },
            quotations = Unavailable("no report tracks open (unconverted) quotations yet"),
        };
    }

    // Open purchase orders (PENDING_ORDERS, purchase side).
    private static async Task<object> PurchasePendingAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Purchase pending ignores the dashboard period entirely; PurchaseAsync passes it no
        // dates.
        var (rows, note) = await UnwrapAsync<List<PendingOrderRowDto>>(
            ReportsApi.PendingOrdersAsync("PURCHASE", null, null, ent, db, scope, ct));
        return note != null ? Unavailable(note) : PendingOrdersTile(rows!);
    }

    // The shared pending-orders tile: distinct documents, lines, balance qty/value and the
    // five largest open lines.
    private static object PendingOrdersTile(List<PendingOrderRowDto> rows) => new
    {
        available = true,
        count = rows.Select(r => r.DocNo).Distinct().Count(),
        lines = rows.Count,
        qty = rows.Sum(r => r.BalanceQty),
        value = rows.Sum(r => r.BalanceValue),
        rows = rows.OrderByDescending(r => r.BalanceValue).Take(5).ToList(),
    };

    // A receivables/payables aging tile: snapshot TOTAL (reconciles to the ledger balance)
    // + the 0–30-day bucket. topParties = the FEW largest balances.
    private static async Task<object> AgingTileAsync(
        string kind, int topParties, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // kind is passed straight through as "AR" or "AP"; there is no date argument, so the
        // figures are a snapshot.
        var (aging, note) = await UnwrapAsync<AgingDto>(ReportsApi.AgingAsync(kind, ent, db, scope, ct));
        if (note != null) return Unavailable(note);
        // dueEarly is the 1–30-days-overdue bucket and notDue the bucket not yet due; what is
        // overdue longer is the rest of the total.
        var dueEarly = aging!.Rows.Sum(r => r.B0To30);
        // topParties ranks by each party's Total, largest first. The bucket sums above run over
        // all rows, not only the ranked ones.
        return new
        {
            available = true,
            kind,
            dueEarly, // the 0–30-day bucket
            notDue = aging.Rows.Sum(r => r.NotDue), // the not-yet-due bucket
            total = aging.Total, // snapshot — reconciles to the party ledger balance
            topParties = aging.Rows.OrderByDescending(r => r.Total).Take(topParties).ToList(),
        };
    }

    /// <summary>
    /// Same pipeline as SalesAsync, with Purchasing as the gate and a single value measure in place
    /// of revenue, cost and profit.
    /// </summary>
    public static async Task<IResult> PurchaseAsync(
        string? from, string? to, string? by, string? sections,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The purchase board has its own entitlement, unlike the sales board, which relies on
        // Reports.
        if (ApiErrors.FeatureGate(ent, Feature.Purchasing) is { } gate) return gate;
        if (!TryPeriod(from, to, await ReportsApi.LocalTodayAsync(db, scope, ct), out var f, out var t, out var bad))
            return bad!;
        if (!TryWanted(sections, PurchaseSections, out var want, out var bad2)) return bad2!;
        var granularity = Granularity(by, f, t);

        var data = new Dictionary<string, object?>();
        // One item-level query again serves kpi, trend and items.
        if (want.Contains("kpi") || want.Contains("trend") || want.Contains("items"))
        {
            var (rows, note) = await RowsAsync(ReportsApi.PurchaseAnalysisAsync(
                Iso(f), Iso(t), "item", null, granularity, ent, db, scope, ct));
            if (want.Contains("kpi"))
            {
                // Prior window of the same length — the same comparison as the sales KPI.
                var (pf, pt) = PriorWindow(f, t);
                // As on the sales side, a failed prior query is not reported: it leaves prior sums
                // at 0 and the percentages null.
                var (priorRows, _) = await RowsAsync(ReportsApi.PurchaseAnalysisAsync(
                    Iso(pf), Iso(pt), "item", null, null, ent, db, scope, ct));
                // A failed current query blanks the KPI tile even when the prior rows loaded.
                data["kpi"] = note != null ? Unavailable(note) : PurchaseKpi(rows, priorRows, Iso(pf), Iso(pt));
            }
            if (want.Contains("trend"))
                data["trend"] = note != null ? Unavailable(note) : PurchaseTrend(rows, granularity);
            if (want.Contains("items"))
                data["items"] = note != null ? Unavailable(note) : PurchaseAnalysisTile(GroupPurchaseByDimension(rows), "item", 10);
        }
        // Like the sales overlay, this depends only on t.
        if (want.Contains("trend12m"))
            data["trend12m"] = await PurchaseTrend12mAsync(t, ent, db, scope, ct);
        // Suppliers and buyers both use a cap of 10.
        if (want.Contains("suppliers"))
            data["suppliers"] = await PurchaseDimensionTileAsync("supplier", 10, f, t, ent, db, scope, ct);
        if (want.Contains("buyers"))
            data["buyers"] = await PurchaseDimensionTileAsync("buyer", 10, f, t, ent, db, scope, ct);
        // No period arguments reach the pending tile, so it lists every open purchase order.
        if (want.Contains("pending"))
            data["pending"] = await PurchasePendingAsync(ent, db, scope, ct);
        // Payables are the same AP aging snapshot the finance board shows.
        if (want.Contains("payables"))
            data["payables"] = await AgingTileAsync("AP", 10, ent, db, scope, ct);

        // Returns 200 with the effective period and canonical sections even if every tile is
        // unavailable.
        return TypedResults.Ok(new DashboardResult("purchase", Iso(f), Iso(t), want, data));
    }

    /// <summary>
    /// avgUnitRate example: value 1000 over qty 40 gives 25.0000, and it is 0 when qty is 0. Pct
    /// gives null when the prior sum is 0.
    /// </summary>
    private static object PurchaseKpi(
        List<Dictionary<string, object?>> rows,
        List<Dictionary<string, object?>>? priorRows = null, string? priorFrom = null, string? priorTo = null)
    {
        // Only qty and value are read; any other columns in the purchase rows are ignored.
        var qty = rows.Sum(r => Dec(r, "qty"));
        var value = rows.Sum(r => Dec(r, "value"));
        return new
        {
            available = true,
            qty,
            value,
            avgUnitRate = qty != 0 ? Math.Round(value / qty, 4) : 0m,
            comparison = priorRows == null
                ? (object?)null
                : new
                {
                    from = priorFrom, to = priorTo,
                    value = priorRows.Sum(r => Dec(r, "value")),
                    valuePct = Pct(value, priorRows.Sum(r => Dec(r, "value"))),
                    qty = priorRows.Sum(r => Dec(r, "qty")),
                    qtyPct = Pct(qty, priorRows.Sum(r => Dec(r, "qty"))),
                },
        };
    }

    /// <summary>
    /// Same twelve-month window as SalesTrend12mAsync, from the first of the month eleven months
    /// before t through t.
    /// </summary>
    private static async Task<object> PurchaseTrend12mAsync(
        DateOnly t, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // AddMonths handles the year change, so a t in a January starts in the previous February.
        var start = new DateOnly(t.Year, t.Month, 1).AddMonths(-11);
        var (rows, note) = await RowsAsync(ReportsApi.PurchaseAnalysisAsync(
            Iso(start), Iso(t), "item", null, "month", ent, db, scope, ct));
        return note != null ? Unavailable(note) : PurchaseTrend(rows, "month");
    }

    /// <summary>
    /// Points are ordered by period text, with qty and value summed across items within each
    /// period.
    /// </summary>
    private static object PurchaseTrend(List<Dictionary<string, object?>> rows, string granularity) =>
        new
        {
            available = true,
            granularity,
            points = rows.GroupBy(r => Str(r, "period")).OrderBy(g => g.Key).Select(g => new
            {
                period = g.Key,
                qty = g.Sum(r => Dec(r, "qty")),
                value = g.Sum(r => Dec(r, "value")),
            }).ToList(),
        };

    /// <summary>
    /// Orders by value, largest first, so PurchaseAnalysisTile's top slice holds the highest-value
    /// items.
    /// </summary>
    private static List<Dictionary<string, object?>> GroupPurchaseByDimension(List<Dictionary<string, object?>> rows) =>
        rows.GroupBy(r => Str(r, "dimension"))
            .Select(g => new Dictionary<string, object?>
            {
                ["dimension"] = g.Key,
                ["qty"] = g.Sum(r => Dec(r, "qty")),
                ["value"] = g.Sum(r => Dec(r, "value")),
            })
            .OrderByDescending(r => Dec(r, "value"))
            .ToList();

    /// <summary>
    /// Keeps the incoming order and caps the list at top. totals sum every row so they agree with
    /// the report.
    /// </summary>
    private static object PurchaseAnalysisTile(List<Dictionary<string, object?>> rows, string by, int top) =>
        new
        {
            available = true,
            by,
            top = rows.Take(top).ToList(),
            totals = new { qty = rows.Sum(r => Dec(r, "qty")), value = rows.Sum(r => Dec(r, "value")) },
        };

    /// <summary>
    /// by is passed as the report's dimension with no grain, one row per supplier or buyer.
    /// </summary>
    private static async Task<object> PurchaseDimensionTileAsync(
        string by, int top, DateOnly f, DateOnly t, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Whatever reason RowsAsync gives for a refused or malformed result becomes this tile's
        // reason.
        var (rows, note) = await RowsAsync(ReportsApi.PurchaseAnalysisAsync(
            Iso(f), Iso(t), by, null, null, ent, db, scope, ct));
        return note != null ? Unavailable(note) : PurchaseAnalysisTile(rows, by, top);
    }

    /// <summary>
    /// Gated on Accounting. The tiles mix bases: cash and pnl use f..t, receivables and payables
    /// are current snapshots, and vat, health and the balance sheet use t alone.
    /// </summary>
    public static async Task<IResult> FinanceAsync(
        string? from, string? to, string? sections,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A missing Accounting entitlement returns before today's date is even fetched.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;
        if (!TryPeriod(from, to, await ReportsApi.LocalTodayAsync(db, scope, ct), out var f, out var t, out var bad))
            return bad!;
        // sections can narrow the board; for example "vat,pnl" runs only those two tiles.
        if (!TryWanted(sections, FinanceSections, out var want, out var bad2)) return bad2!;

        var data = new Dictionary<string, object?>();
        // Tiles are awaited one after another, in array order.
        if (want.Contains("cash"))
            data["cash"] = await FinanceCashAsync(f, t, ent, db, scope, ct);
        if (want.Contains("receivables"))
            data["receivables"] = await AgingTileAsync("AR", 10, ent, db, scope, ct);
        if (want.Contains("payables"))
            data["payables"] = await AgingTileAsync("AP", 10, ent, db, scope, ct);
        if (want.Contains("pdc"))
            data["pdc"] = await FinancePdcAsync(ent, db, scope, ct);
        // VAT receives only t; FinanceVatAsync derives the filing month from it.
        if (want.Contains("vat"))
            data["vat"] = await FinanceVatAsync(t, ent, db, scope, ct);
        if (want.Contains("pnl"))
            data["pnl"] = await FinancePnlAsync(f, t, ent, db, scope, ct);
        // The health check runs as of t, so it can differ from the balance sheet only if the two
        // reports disagree.
        if (want.Contains("health"))
            data["health"] = await FinanceHealthAsync(t, ent, db, scope, ct);

        // The period echoed here is the one requested, even though several tiles are snapshots or
        // single-date figures.
        return TypedResults.Ok(new DashboardResult("finance", Iso(f), Iso(t), want, data));
    }

    // Cash shows BOTH the as-of summary position (the home dashboard's own numbers) AND
    // the cash-flow report's tie-out for the period; both are labelled, neither hides the other.
    private static async Task<object> FinanceCashAsync(
        DateOnly f, DateOnly t, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // GetAsync receives no dates, so the summary reflects the moment of the request whatever
        // from/to say.
        var (snap, snapNote) = await InvokeAsync(DashboardApi.GetAsync(db, scope, ct));
        // Each source fails independently: a failed cash-flow call blanks reportAsOf but leaves
        // the summary intact.
        var (cf, cfNote) = await InvokeAsync(ReportsApi.CashFlowReportAsync(Iso(f), Iso(t), null, ent, db, scope, ct));
        // If the payload is some other type, snapNote is null and the summary falls back to the
        // plain reason "unavailable".
        var snapValue = snap as DashboardDto;
        return new
        {
            available = true,
            summary = snapValue != null
                ? (object)new
                {
                    // Only these four fields are copied; anything else on the dashboard DTO is not
                    // exposed.
                    cash = snapValue.Cash,
                    receivables = snapValue.Receivables,
                    payables = snapValue.Payables,
                    todaySales = snapValue.TodaySales,
                }
                : Unavailable(snapNote ?? "unavailable"),
            reportAsOf = cf != null
                ? (object)new { available = true, tieOut = Member(cf, "tieOut"), residual = Member(cf, "residual"), rows = Member(cf, "rows") }
                : Unavailable(cfNote ?? "unavailable"),
        };
    }

    // PDCs — board/summary scope only: count + amounts by direction for the open cheques,
    // plus the next maturities.
    private static async Task<object> FinancePdcAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // All cheques are listed with no filters; open ones are selected here in memory.
        var (list, note) = await UnwrapAsync<PdcListDto>(PdcApi.ListAsync(null, null, ent, db, scope, ct));
        if (note != null) return Unavailable(note);
        // Only the exact status strings "REGISTERED" and "DEPOSITED" count as open, and the match
        // is case-sensitive.
        var open = list!.Rows.Where(r => r.Status is "REGISTERED" or "DEPOSITED").ToList();
        // Open cheques whose direction is neither "RECEIVED" nor "ISSUED" appear in nextMaturities
        // but in neither direction total. nextMaturities holds the eight earliest cheque dates.
        return new
        {
            available = true,
            summary = list.Summary, // ALL statuses — includes the closed cheques
            received = new
            {
                open = open.Count(r => r.Direction == "RECEIVED"),
                amount = open.Where(r => r.Direction == "RECEIVED").Sum(r => r.Amount),
            },
            paid = new
            {
                open = open.Count(r => r.Direction == "ISSUED"),
                amount = open.Where(r => r.Direction == "ISSUED").Sum(r => r.Amount),
            },
            nextMaturities = open.OrderBy(r => r.ChequeDate).Take(8).ToList(),
        };
    }

    // The PERIOD's VAT Worksheet position (Output VAT minus Input VAT). Period follows the
    // `to` date (the filing-period convention the worksheet itself uses); `from` does not
    // split this one figure.
    private static async Task<object> FinanceVatAsync(
        DateOnly t, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Turns t into a four-digit year and two-digit month. A t in March gives "YYYY-03", where
        // YYYY is t's year, so every t in the same month yields the same worksheet.
        var period = $"{t.Year:D4}-{t.Month:D2}";
        // The worksheet handler's own refusal or error reaches the tile as its reason.
        var (ws, note) = await UnwrapAsync<VatWorksheetDto>(VatApi.WorksheetAsync(period, ent, db, scope, ct));
        if (note != null) return Unavailable(note);
        return new
        {
            available = true,
            period = ws!.Period,
            output = ws.TotalOutputVat,
            inputCredit = ws.TotalInputVat,
            payable = ws.NetPayable,
            filed = ws.Filed,
            basis = "period follows the dashboard's own 'to' date, not the 'from'..'to' range",
        };
    }

    // This period's P&L facts + the balance sheet as at 'to'.
    private static async Task<object> FinancePnlAsync(
        DateOnly f, DateOnly t, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // P&L runs over the full f..t window.
        var (pl, plNote) = await UnwrapAsync<ProfitLossDto>(
            ReportsApi.ProfitLossAsync(Iso(f), Iso(t), ent, db, scope, ct));
        // The balance sheet takes t only, giving the position at the end of the window.
        var (bs, bsNote) = await UnwrapAsync<BalanceSheetDto>(
            ReportsApi.BalanceSheetAsync(Iso(t), ent, db, scope, ct));
        // There is no outer available flag: profitLoss and balanceSheet each carry their own, so
        // one can fail while the other shows.
        return new
        {
            profitLoss = plNote == null
                ? (object)new
                {
                    // Top lines rank by absolute amount, so a large negative line outranks a small
                    // positive one; each list holds at most six.
                    available = true,
                    from = pl!.From,
                    to = pl.To,
                    income = pl.TotalIncome,
                    expense = pl.TotalExpense,
                    netProfit = pl.NetProfit,
                    topIncome = pl.Income.OrderByDescending(r => Math.Abs(r.Amount)).Take(6).ToList(),
                    topExpense = pl.Expense.OrderByDescending(r => Math.Abs(r.Amount)).Take(6).ToList(),
                }
                : Unavailable(plNote),
            balanceSheet = bsNote == null
                ? (object)new
                {
                    // difference is assets minus liabilities-and-equity and is 0 when the sheet
                    // balances; it is not rounded or given a tolerance.
                    available = true,
                    asOf = bs!.AsOf,
                    assets = bs.TotalAssets,
                    liabilitiesEquity = bs.TotalLiabilitiesEquity,
                    retainedEarnings = bs.RetainedEarnings,
                    difference = bs.TotalAssets - bs.TotalLiabilitiesEquity,
                }
                : Unavailable(bsNote),
        };
    }

    // The trial-balance health check: debit total = credit total.
    private static async Task<object> FinanceHealthAsync(
        DateOnly t, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Runs as of t, the same date as the balance sheet.
        var (tb, note) = await UnwrapAsync<TrialBalanceDto>(
            ReportsApi.TrialBalanceAsync(Iso(t), ent, db, scope, ct));
        if (note != null) return Unavailable(note);
        // Positive when debits exceed credits.
        var variance = tb!.TotalDebit - tb.TotalCredit;
        // balanced allows a variance of less than 0.01 either way: 0.004 counts as balanced, while
        // 0.01 or -0.01 does not.
        return new
        {
            available = true,
            asOf = tb.AsOf,
            debit = tb.TotalDebit,
            credit = tb.TotalCredit,
            variance,
            balanced = Math.Abs(variance) < 0.01m,
            // A link to the full report, a click away.
            detailPath = "/api/v1/reports/tb",
        };
    }

    /// <summary>
    /// today is kept because the value tile is stamped with it: stock balances are current, not as
    /// of t.
    /// </summary>
    public static async Task<IResult> InventoryAsync(
        string? from, string? to, string? sections,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A missing Inventory entitlement returns before the date lookup.
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } gate) return gate;
        // The same local date feeds period defaults and the value tile's asOf.
        var today = await ReportsApi.LocalTodayAsync(db, scope, ct);
        // Defaults to month-to-date when from and to are absent.
        if (!TryPeriod(from, to, today, out var f, out var t, out var bad))
            return bad!;
        // Validation runs before any report call, so a bad section name costs no queries.
        if (!TryWanted(sections, InventorySections, out var want, out var bad2)) return bad2!;

        var data = new Dictionary<string, object?>();
        // stock stays null when neither value nor warehouses is requested. Tiles check the note
        // before dereferencing it.
        List<StockBalanceDto>? stock = null;
        string? stockNote = null;
        // StockAsync takes no dates, so balances are current regardless of the period.
        if (want.Contains("value") || want.Contains("warehouses"))
            (stock, stockNote) = await UnwrapAsync<List<StockBalanceDto>>(
                ReportsApi.StockAsync(ent, db, scope, ct));
        // The movement rows are shared by two tiles and fetched once.
        List<Dictionary<string, object?>>? movement = null;
        string? movementNote = null;
        // Movement is windowed by f..t with the "ALL" argument and no item filter.
        if (want.Contains("movement") || want.Contains("warehouses"))
            (movement, movementNote) = await RowsAsync(ReportsApi.StockMovementAsync(
                Iso(f), Iso(t), null, "ALL", ent, db, scope, ct));

        // asOf is today, not t, because the balance query has no date.
        if (want.Contains("value"))
            data["value"] = stockNote != null ? Unavailable(stockNote) : InventoryValueTile(stock!, today);
        // f and t are echoed on the movement tile because its figures are windowed, unlike the
        // value tile's.
        if (want.Contains("movement"))
            data["movement"] = movementNote != null ? Unavailable(movementNote) : InventoryMovementTile(movement!, f, t);
        // The warehouses tile gets both results and their notes, so it can show a partial picture
        // when only one source failed.
        if (want.Contains("warehouses"))
            data["warehouses"] = InventoryWarehousesTile(stock, stockNote, movement, movementNote);
        // Quality counts come from a separate Stock Status call and ignore the period.
        if (want.Contains("quality"))
            data["quality"] = await InventoryQualityAsync(ent, db, scope, ct);

        // The period echoed is f..t, even though value and quality are current snapshots.
        return TypedResults.Ok(new DashboardResult("inventory", Iso(f), Iso(t), want, data));
    }

    // The balance valuation (client total) — the Stock Balance report's own scope, so this
    // number is that report's bottom line. The tile carries ONE figure and says so.
    private static object InventoryValueTile(List<StockBalanceDto> stock, DateOnly asOf) => new
    {
        available = true,
        asOf = Iso(asOf),
        items = stock.Select(r => r.ItemCode).Distinct().Count(),
        qty = stock.Sum(r => r.BalanceQty),
        value = stock.Sum(r => r.BalanceValue),
        topValue = stock.Where(r => r.BalanceValue != 0).OrderByDescending(r => r.BalanceValue).Take(10).ToList(),
        basis = "single valuation source (stock_ledger); no independent GL-based figure to reconcile against yet",
    };

    // Movement for the period: per-item in/out + value delta, ranked by activity, capped
    // so the tile stays an at-a-glance board. Items AGGREGATE ACROSS WAREHOUSES; the
    // warehouse-detailed rows live in the report, not the dashboard tile.
    private static object InventoryMovementTile(List<Dictionary<string, object?>> rows, DateOnly f, DateOnly t)
    {
        // Groups on code and name together, so one code seen with two different names stays two
        // rows.
        var byItem = rows
            .GroupBy(r => (Str(r, "itemCode"), Str(r, "itemName")))
            .Select(g => new Dictionary<string, object?>
            {
                ["itemCode"] = g.Key.Item1,
                ["itemName"] = g.Key.Item2,
                ["qtyIn"] = g.Sum(r => Dec(r, "qtyIn")),
                ["qtyOut"] = g.Sum(r => Dec(r, "qtyOut")),
                ["valueDelta"] = g.Sum(r => Dec(r, "valueDelta")),
            })
            .ToList();
        // Totals are taken from the per-item sums, which equal the raw row sums.
        var qtyIn = byItem.Sum(r => Dec(r, "qtyIn"));
        var qtyOut = byItem.Sum(r => Dec(r, "qtyOut"));
        // Ranks by combined in-plus-out quantity, not by value. OrderByDescending is stable, so
        // ties keep their grouping order.
        var ranked = byItem.OrderByDescending(r => Dec(r, "qtyIn") + Dec(r, "qtyOut")).Take(10).ToList();
        // topItemSharePct example: totals of in 300 and out 200 make 500; a top item with in 80
        // and out 20 gives 100/500*100 = 20.0. It is 0 when nothing moved.
        return new
        {
            available = true,
            from = Iso(f),
            to = Iso(t),
            movingItems = byItem.Count(r => Dec(r, "qtyIn") != 0 || Dec(r, "qtyOut") != 0),
            qtyIn,
            qtyOut,
            // Share of total moved quantity carried by the single most active item — a
            // concentration risk on the board, not a prescription.
            topItemSharePct = qtyIn + qtyOut > 0 && ranked.Count > 0
                ? Math.Round((Dec(ranked[0], "qtyIn") + Dec(ranked[0], "qtyOut")) / (qtyIn + qtyOut) * 100, 1)
                : 0m,
            topItems = ranked,
        };
    }

    // Balance per warehouse: balance qty/value + the period's movement, ranked by value.
    private static object InventoryWarehousesTile(
        List<StockBalanceDto>? stock, string? stockNote,
        List<Dictionary<string, object?>>? movement, string? movementNote)
    {
        // Gives up only when both sources failed. With one failure the tile still shows, and the
        // Included flags say which half is missing.
        if (stockNote != null && movementNote != null)
            return Unavailable($"balances: {stockNote}; movement: {movementNote}");
        // Case-insensitive keys merge warehouse codes from both sources that differ only in letter
        // case.
        var map = new Dictionary<string, (decimal Qty, decimal Value, decimal In, decimal Out)>(
            StringComparer.OrdinalIgnoreCase);
        if (stock != null)
            foreach (var s in stock)
            {
                // A missing key leaves cur at the default all-zero tuple, so a warehouse's first
                // row starts from zero.
                map.TryGetValue(s.WarehouseCode, out var cur);
                map[s.WarehouseCode] = (cur.Qty + s.BalanceQty, cur.Value + s.BalanceValue, cur.In, cur.Out);
            }
        if (movement != null)
            foreach (var m in movement)
            {
                // Rows lacking warehouseCode get the empty-string key and collect under one
                // unnamed warehouse.
                var code = Str(m, "warehouseCode");
                map.TryGetValue(code, out var cur);
                map[code] = (cur.Qty, cur.Value, cur.In + Dec(m, "qtyIn"), cur.Out + Dec(m, "qtyOut"));
            }
        // Warehouses that appear only in movement have a balance of 0 and sort after any warehouse
        // with a positive balance value.
        return new
        {
            available = true,
            balancesIncluded = stockNote == null,
            movementIncluded = movementNote == null,
            warehouses = map
                .Select(kv => new { warehouseCode = kv.Key, balanceQty = kv.Value.Qty, balanceValue = kv.Value.Value, qtyIn = kv.Value.In, qtyOut = kv.Value.Out })
                .OrderByDescending(r => r.balanceValue)
                .ToList(),
        };
    }

    // Data-quality counts from the Stock Status report: negative-stock items, and how many
    // items carry a reorder level versus none (a replenishment-policy gap).
    private static async Task<object> InventoryQualityAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Both filters are null, so every item the report returns is counted.
        var (rows, note) = await RowsAsync(ReportsApi.StockStatusAsync(null, null, ent, db, scope, ct));
        if (note != null) return Unavailable(note);
        // Only an exact, case-sensitive "NEGATIVE" status counts.
        var negative = rows.Where(r => Str(r, "status") == "NEGATIVE").ToList();
        // A reorder level is tracked when the key exists with any non-null value, so a stored 0
        // still counts as tracked.
        var reorderTracked = rows.Count(r => r.TryGetValue("reorderLevel", out var v) && v != null);
        return new
        {
            available = true,
            total = rows.Count,
            negative = negative.Count,
            negativeItems = negative.Take(10).ToList(),
            reorderTracked,
            noReorderLevel = rows.Count - reorderTracked,
        };
    }

    /// <summary>
    /// Gated on Payroll. Three tiles share one employee fetch; salesmen and payroll each make their
    /// own calls.
    /// </summary>
    public static async Task<IResult> EmployeeAsync(
        string? from, string? to, string? sections,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A missing Payroll entitlement stops the whole board, including the salesman tile.
        if (ApiErrors.FeatureGate(ent, Feature.Payroll) is { } gate) return gate;
        if (!TryPeriod(from, to, await ReportsApi.LocalTodayAsync(db, scope, ct), out var f, out var t, out var bad))
            return bad!;
        if (!TryWanted(sections, EmployeeSections, out var want, out var bad2)) return bad2!;

        var data = new Dictionary<string, object?>();
        List<EmployeeDto>? employees = null;
        string? empNote = null;
        // The employee list is fetched once and only when a section that needs it is requested.
        if (want.Contains("headcount") || want.Contains("joiners") || want.Contains("documents"))
        {
            // On failure m is null, employees stays null and empNote carries the reason the tiles
            // below check first.
            var (m, note) = await UnwrapAsync<EmployeeMastersDto>(EmployeesApi.ListAsync(ent, db, scope, ct));
            employees = m?.Employees;
            empNote = note;
        }

        // The null-forgiving access is reached only when empNote is null, which means UnwrapAsync
        // returned the DTO.
        if (want.Contains("headcount"))
            data["headcount"] = empNote != null ? Unavailable(empNote) : EmployeeHeadcountTile(employees!);
        if (want.Contains("joiners"))
            data["joiners"] = empNote != null ? Unavailable(empNote) : EmployeeJoinersTile(employees!, f, t);
        // Document expiries are judged against t, so a past to date shows expiry status as it
        // stood then.
        if (want.Contains("documents"))
            data["documents"] = empNote != null ? Unavailable(empNote) : EmployeeDocumentsTile(employees!, t);
        // The entitlements are passed into the sales report handler, and any refusal it returns
        // comes back as an unavailable tile.
        if (want.Contains("salesmen"))
            // The salesman leaderboard — the same tile as on the Sales board.
            data["salesmen"] = await SalesDimensionTileAsync("salesman", 30, f, t, ent, db, scope, ct);
        // Payroll combines three independent sources; each can fail on its own.
        if (want.Contains("payroll"))
            data["payroll"] = await EmployeePayrollAsync(f, t, ent, db, scope, ct);

        return TypedResults.Ok(new DashboardResult("employee", Iso(f), Iso(t), want, data));
    }

    /// <summary>
    /// Groups by DesignationTitle under the label department; blank or whitespace titles share the
    /// "(no designation)" bucket. Groups sort by active count, then by total, largest first.
    /// </summary>
    private static object EmployeeHeadcountTile(List<EmployeeDto> employees) => new
    {
        available = true,
        total = employees.Count,
        active = employees.Count(e => e.IsActive),
        inactive = employees.Count(e => !e.IsActive),
        byDepartment = employees
            .GroupBy(e => string.IsNullOrWhiteSpace(e.DesignationTitle) ? "(no designation)" : e.DesignationTitle)
            .Select(g => new
            {
                department = g.Key,
                total = g.Count(),
                active = g.Count(e => e.IsActive),
            })
            .OrderByDescending(r => r.active).ThenByDescending(r => r.total)
            .ToList(),
    };

    // Joiners INSIDE the period, not just since it — otherwise stale hire dates flood the
    // tile. Leavers are NOT period-filterable: the employee record carries no termination
    // date — they stay the current inactive count, and the basis line says so.
    private static object EmployeeJoinersTile(List<EmployeeDto> employees, DateOnly f, DateOnly t)
    {
        // JoinedOn must parse as yyyy-MM-dd after trimming, otherwise the employee is left out.
        // Both ends are inclusive, so someone joining on f or on t counts. Ordering is by the raw
        // text.
        var joiners = employees
            .Where(e => TryIsoDate(e.JoinedOn, out var d) && d >= f && d <= t)
            .OrderBy(e => e.JoinedOn)
            .ToList();
        // The full joiner records are returned without a cap.
        return new
        {
            available = true,
            from = Iso(f),
            to = Iso(t),
            joinedInPeriod = joiners.Count,
            joiners,
            leaversBasis = "no termination date on the employee record — leavers cannot be dated by period; see inactiveTotal for the current inactive headcount",
            inactiveTotal = employees.Count(e => !e.IsActive),
        };
    }

    /// <summary>
    /// asOf is the dashboard's t, so days left are counted from that date rather than from today.
    /// </summary>
    private static object EmployeeDocumentsTile(List<EmployeeDto> employees, DateOnly asOf)
    {
        // Active staff only — compliance obligations, per the legacy card.
        var active = employees.Where(e => e.IsActive).ToList();
        // Builds one summary per document kind, keeping DocKinds order.
        var kinds = DocKinds.Select(k =>
        {
            // Blank or unparsable expiries are dropped here and so fall into notRecorded. DaysLeft
            // is expiry minus asOf in days, so an expiry on asOf gives 0 and counts in within30.
            var dated = active
                .Select(e => k.Key switch
                {
                    "emiratesId" => e.EmiratesIdExpiry,
                    "passport" => e.PassportExpiry,
                    "visa" => e.VisaExpiry,
                    "labourCard" => e.LabourCardExpiry,
                    _ => null,
                })
                .Where(v => !string.IsNullOrWhiteSpace(v) && TryIsoDate(v!, out _))
                .Select(v => new { DaysLeft = ParseIso(v!).DayNumber - asOf.DayNumber, expiryDate = v! })
                .ToList();
            // within90 includes within30, so the two overlap; expired, within90 and later together
            // add up to recorded. soonest puts already-expired documents first because their
            // DaysLeft is negative.
            return new
            {
                key = k.Key,
                label = k.Label,
                recorded = dated.Count,
                notRecorded = active.Count - dated.Count,
                expired = dated.Count(x => x.DaysLeft < 0),
                within30 = dated.Count(x => x.DaysLeft >= 0 && x.DaysLeft <= 30),
                within90 = dated.Count(x => x.DaysLeft >= 0 && x.DaysLeft <= 90),
                later = dated.Count(x => x.DaysLeft > 90),
                soonest = dated.OrderBy(x => x.DaysLeft).Take(5).ToList(),
            };
        }).ToList();
        // allRecordedExpired example: passports 3 recorded and 3 expired, visas 0 recorded, other
        // kinds 2 recorded and 2 expired gives true. It is false when nothing is recorded
        // anywhere.
        return new
        {
            available = true,
            asOf = Iso(asOf),
            activeStaff = active.Count,
            kinds,
            // True when some dates are recorded and every recorded one has already expired.
            allRecordedExpired = kinds.Any(k => k.recorded > 0) && kinds.Where(k => k.recorded > 0).All(k => k.expired == k.recorded),
        };
    }

    /// <summary>
    /// The outer tile is always marked available; each of its three parts carries its own flag and
    /// reason.
    /// </summary>
    private static async Task<object> EmployeePayrollAsync(
        DateOnly f, DateOnly t, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Lists all runs without a filter; the period test happens below in memory.
        var (runList, runsNote) = await UnwrapAsync<PayrollRunListDto>(PayrollApi.ListRunsAsync(null, ent, db, scope, ct));
        // Advances are a snapshot as of t.
        var (advanceRows, advNote) = await RowsAsync(
            ReportsApi.EmployeeAdvancesAsync(Iso(t), null, ent, db, scope, ct));
        // Gratuity is also as of t, and its result is echoed as asOf on the tile.
        var (gratuity, gratNote) = await RowsAsync(
            ReportsApi.GratuityLiabilityAsync(Iso(t), null, ent, db, scope, ct));

        // When the run list failed, an empty list keeps the sums safe, although the runs tile then
        // shows only the reason.
        var runsInPeriod = runsNote == null
            ? runList!.Rows.Where(r => InPeriod(r.Period, f, t)).ToList()
            : [];
        // A payroll run's headcount is summed across runs, so the same employee in two monthly
        // runs counts twice.
        return new
        {
            available = true,
            runs = runsNote != null
                ? Unavailable(runsNote)
                : (object)new
                {
                    available = true,
                    count = runsInPeriod.Count,
                    gross = runsInPeriod.Sum(r => r.Gross),
                    net = runsInPeriod.Sum(r => r.Net),
                    headcount = runsInPeriod.Sum(r => r.Headcount),
                },
            advances = advNote != null
                ? Unavailable(advNote)
                : new { available = true, count = advanceRows.Count, outstanding = advanceRows.Sum(r => Dec(r, "balance")) },
            gratuity = gratNote != null
                ? Unavailable(gratNote)
                : new { available = true, asOf = Iso(t), employees = gratuity.Count, accrual = gratuity.Sum(r => Dec(r, "accrual")) },
        };
    }

    // Payroll period vocabulary is YYYY-MM; a run belongs to the window when its month
    // touches it — day-grain from/to stays meaningful even with monthly runs.
    private static bool InPeriod(string period, DateOnly f, DateOnly t)
    {
        // Accepts only seven characters with a dash at index 4 and unsigned digits on either side;
        // NumberStyles.None rejects signs and spaces. Anything else excludes the run.
        if (period.Length != 7 || period[4] != '-' || !int.TryParse(period.AsSpan(0, 4),
            NumberStyles.None, CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(period.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m)) return false;
        // Checks that the run's month overlaps the window. Example: run month March, f on the 20th
        // of March and t on the 5th of April; March 1 is on or before t and March 31 is on or
        // after f, so the run is included.
        var monthStart = new DateOnly(y, m, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        return monthStart <= t && monthEnd >= f;
    }

    // ===== Shared. =====

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims first, and a null string becomes empty and fails. Zero-padded month and day are
    /// required, so an unpadded month fails.
    /// </summary>
    private static bool TryIsoDate(string raw, out DateOnly value) =>
        DateOnly.TryParseExact(raw?.Trim() ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    /// <summary>
    /// Throws on bad input, which is why callers run TryIsoDate on the value first.
    /// </summary>
    private static DateOnly ParseIso(string raw) =>
        DateOnly.ParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);

    // Default window = month-to-date on the server's local date. Explicit from/to override.
    private static bool TryPeriod(
        string? from, string? to, DateOnly today, out DateOnly f, out DateOnly t, out IResult? error)
    {
        // Defaults are set before parsing, so a missing from or to keeps its month-to-date value.
        f = new DateOnly(today.Year, today.Month, 1);
        t = today;
        error = null;
        if (!string.IsNullOrWhiteSpace(from))
        {
            // The error result is handed back through out, and the endpoint returns it unchanged.
            if (!TryIsoDate(from, out var fp)) { error = ApiErrors.Validation("from must be a YYYY-MM-DD date."); return false; }
            f = fp;
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            if (!TryIsoDate(to, out var tp)) { error = ApiErrors.Validation("to must be a YYYY-MM-DD date."); return false; }
            t = tp;
        }
        // Equal dates are allowed and form a one-day window.
        if (f > t) { error = ApiErrors.Validation("from must be on or before to."); return false; }
        return true;
    }

    /// <summary>
    /// On success want holds canonical names; on failure it is empty and error describes the
    /// problem.
    /// </summary>
    private static bool TryWanted(string? sections, string[] all, out string[] want, out IResult? error)
    {
        error = null;
        // No sections parameter, or only whitespace, means every section.
        if (string.IsNullOrWhiteSpace(sections)) { want = all; return true; }
        // Trims each entry and drops empty ones, so "kpi,,trend " reads as two names.
        var asked = sections.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Matching is case-insensitive. Every unknown name is reported in one message, which also
        // lists the valid ones.
        var bad = asked.Where(a => !all.Contains(a, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (bad.Length > 0)
        {
            want = [];
            error = ApiErrors.Validation(
                $"No such section: {string.Join(", ", bad)}. This dashboard has {string.Join(", ", all)}.");
            return false;
        }
        // Takes spelling and order from all and collapses duplicates: "TREND, kpi,trend" becomes
        // ["kpi","trend"].
        want = all.Where(a => asked.Contains(a, StringComparer.OrdinalIgnoreCase)).ToArray();
        return true;
    }

    // Client-chosen granularity (client_chosen_inputs_not_hardcoded): the window picks the
    // grain — day up to 92 days, month beyond; explicit by=day|month wins.
    private static string Granularity(string? by, DateOnly f, DateOnly t) =>
        by == "day" || by == "month" ? by! : (t.DayNumber - f.DayNumber <= 92 ? "day" : "month");

    // The window of equal length ending the day before the period starts.
    private static (DateOnly From, DateOnly To) PriorWindow(DateOnly f, DateOnly t)
    {
        // Counts the period inclusively, so f equal to t gives 1 day.
        var days = t.DayNumber - f.DayNumber + 1;
        var priorTo = f.AddDays(-1);
        // Example: f on the 1st and t on the 10th makes 10 days; the prior window runs from 9 days
        // before the last day of the previous month through that last day.
        return (priorTo.AddDays(-(days - 1)), priorTo);
    }

    // Change against the prior figure in percent; null when there is no basis (prior 0).
    private static decimal? Pct(decimal now, decimal prior) =>
        prior != 0 ? Math.Round((now - prior) / Math.Abs(prior) * 100, 1) : null;

    /// <summary>
    /// Every failed tile has this shape, so the client can check available on any tile.
    /// </summary>
    private static object Unavailable(string reason) => new { available = false, reason };

    /// <summary>
    /// Missing keys and nulls read as 0; a value that cannot be converted to decimal makes
    /// Convert.ToDecimal throw.
    /// </summary>
    private static decimal Dec(Dictionary<string, object?> row, string key) =>
        row.TryGetValue(key, out var v) && v != null ? Convert.ToDecimal(v) : 0m;

    /// <summary>
    /// Missing keys and null values both read as the empty string.
    /// </summary>
    private static string Str(Dictionary<string, object?> row, string key) =>
        row.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

    /// <summary>
    /// Finds a public instance property by exact name through reflection. It returns null when the
    /// payload is null or has no such property.
    /// </summary>
    private static object? Member(object? payload, string name) =>
        payload?.GetType().GetProperty(name)?.GetValue(payload);

    /// <summary>
    /// An ApiError body becomes "code: message"; any other result falls back to the plain reason
    /// "unavailable".
    /// </summary>
    private static string ReasonOf(IResult result) =>
        (result as IValueHttpResult)?.Value is ApiError e ? $"{e.Code}: {e.Message}" : "unavailable";

    /// <summary>
    /// Exceptions thrown by the handler are not caught here and escape to the endpoint.
    /// </summary>
    private static async Task<(object? Payload, string? Unavailable)> InvokeAsync(Task<IResult> call)
    {
        var result = await call;
        // Any explicit status other than 200 counts as a failure. A result with no status code
        // goes on to the value check.
        if (result is IStatusCodeHttpResult { StatusCode: { } code } && code != StatusCodes.Status200OK)
            return (null, ReasonOf(result));
        // A success needs a non-null value, which is returned as a plain object for callers to
        // cast or inspect.
        return (result as IValueHttpResult)?.Value is { } dto ? (dto, null) : (null, "unexpected response shape");
    }

    /// <summary>
    /// Callers always get a list back, empty on failure, so they can sum and count rows without
    /// null checks.
    /// </summary>
    private static async Task<(List<Dictionary<string, object?>> Rows, string? Unavailable)> RowsAsync(Task<IResult> call)
    {
        var (payload, note) = await InvokeAsync(call);
        if (note != null) return ([], note);
        // The rows property must hold exactly a List of string-to-object dictionaries; any other
        // type counts as an unexpected shape.
        return Member(payload, "rows") is List<Dictionary<string, object?>> rows
            ? (rows, null)
            : ([], "unexpected response shape");
    }

    /// <summary>
    /// The class constraint allows the null payload on failure and the type test on success.
    /// </summary>
    private static async Task<(T? Payload, string? Unavailable)> UnwrapAsync<T>(Task<IResult> call) where T : class
    {
        var (payload, note) = await InvokeAsync(call);
        if (note != null) return (null, note);
        // A success whose value is not a T gets the same shape reason as RowsAsync, so every tile
        // reports that case the same way.
        return payload is T t ? (t, null) : (null, "unexpected response shape");
    }
}
