/*
 * Builds two owner reports, inventory health and POS performance, by running aggregate SQL over
 * posted ledger, document, shift and till-event rows for one company and packing the results into
 * response records. Each handler checks the feature gate and the owner guard, parses an optional
 * from/to window with TryPeriod (which also derives an equal-length prior window), then calls its
 * builder on one open connection. A builder runs its sections one after another through Safe, so a
 * data error in one section is listed in `unavailable` and that section comes back null while the
 * others still render. In the POS builder the sections share captured state: the takings section
 * sets `now` and `prior`, the over/short section fills `shiftAgg`, and the cashiers section fills
 * `names` and `cashierStats`. Later sections read these values, so the order of the awaits
 * matters.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>Analytics — inventory health and POS and cashier performance. Thin readers over posted
/// stock and sales data: the computations live in the shared <b>Talroria.Edge.Domain</b>
/// <b>…Assessment</b> classes. Feature gated, restricted to owner analytics, and tenant scoped.</summary>
internal static class ManagementOpsApi
{
    /// <summary>
    /// Upper bound on the inclusive day count that TryPeriod accepts; any longer window is rejected
    /// as a validation error rather than clipped.
    /// </summary>
    internal const int MaxWindowDays = 732;
    internal const int ExpiryWarnDays = 60;

    /// <summary>
    /// Registers both reports as GET routes under the supplied builder; query-string from/to and
    /// the injected services are bound to the handler parameters by name.
    /// </summary>
    public static void MapManagementOps(this IEndpointRouteBuilder api)
    {
        api.MapGet("analytics/inventory-health", InventoryHealthAsync);
        api.MapGet("analytics/pos-performance", PosPerformanceAsync);
    }

    // ----- inventory health --------------------------------------------------------------------

    /// <summary>On hand, cost of stock held, issues and sales for every stock item over the period.
    /// All quantity sign work happens in SQL.</summary>
    private sealed class InvFactRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public decimal? ReorderLevel { get; set; }
        public decimal? MaxStock { get; set; }
        /// <summary>
        /// Net quantity across all ledger history up to the period end, not just movements inside
        /// the period.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
        /// <summary>
        /// Value of movements dated before the period start, meaning the stock value at the opening
        /// of the period; the SQL turns it into 0 when the item has no earlier movement.
        /// </summary>
        public decimal OpenValue { get; set; }
        /// <summary>
        /// Units consumed in the period: sales, POS, delivery and return documents counted as out
        /// minus in, so returns reduce it, plus gross manufacturing issues.
        /// </summary>
        public decimal ConsQty { get; set; }
        public decimal ConsValue { get; set; }
        public decimal SalesRevenue { get; set; }
        /// <summary>
        /// Days from the item's last non-reversal issue on a submitted or amended sale, POS,
        /// delivery or manufacturing document up to the period end; null when there is no such
        /// issue.
        /// </summary>
        public int? DaysSinceLastOut { get; set; }
        /// <summary>
        /// Days from the first non-reversal receipt of the item up to the period end; null when the
        /// item has never been received.
        /// </summary>
        public int? DaysSinceFirstIn { get; set; }
    }

    /// <summary>
    /// When no dates are given, the window runs from today minus 89 days through today, so it
    /// covers 90 days inclusive. The gate and the guard each return an error IResult that ends the
    /// request early.
    /// </summary>
    public static async Task<IResult> InventoryHealthAsync(string? from, string? to,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Inventory); if (gate is not null) return gate;
        var guard = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Inventory health", ct); if (guard is not null) return guard;

        // DateTime.Now reads the server's local clock, so "today" is the server-local date.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (!TryPeriod(from, to, today.AddDays(-89), today, out var period, out var error))
            return ApiErrors.Validation(error!);

        // Every query below filters on this company id, which keeps the report tenant scoped.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var dto = await BuildInventoryAsync(conn, companyId, period, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// A blank or whitespace bound falls back to its default. A given bound is trimmed and must
    /// match yyyy-MM-dd exactly under the invariant culture. On any failure this returns false,
    /// leaves `period` null and puts a message in `error`.
    /// </summary>
    internal static bool TryPeriod(string? from, string? to, DateOnly defFrom, DateOnly defTo,
        out OpsPeriod period, out string? error)
    {
        period = null!;
        error = null;
        var a = defFrom;
        var b = defTo;
        if (!string.IsNullOrWhiteSpace(from) && !DateOnly.TryParseExact(from.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out a))
        {
            error = "from must be a YYYY-MM-DD date.";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(to) && !DateOnly.TryParseExact(to.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out b))
        {
            error = "to must be a YYYY-MM-DD date.";
            return false;
        }
        if (a > b)
        {
            error = "from must not be after to.";
            return false;
        }
        // Inclusive count, so equal from and to give 1 day, and the 1st through the 31st of a
        // month gives 31.
        var days = b.DayNumber - a.DayNumber + 1;
        if (days > MaxWindowDays)
        {
            error = $"The period is limited to {MaxWindowDays} days.";
            return false;
        }
        // The prior period is the same number of days, ending the day before this one starts.
        var priorTo = a.AddDays(-1);
        // Worked example: a 10-day period from the 11th to the 20th of a month gives priorTo = the
        // 10th and priorFrom = the 10th minus 9 days = the 1st. Every date is turned into an ISO
        // string that the SQL casts with ::date.
        period = new OpsPeriod(Iso(a), Iso(b), days, Iso(priorTo.AddDays(-(days - 1))), Iso(priorTo));
        return true;
    }

    /// <summary>
    /// Format used for every period bound sent to SQL and for the dates returned in OpsPeriod.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Runs one section; a data error marks the section unavailable instead of failing the whole report.</summary>
    private static async Task<T?> Safe<T>(List<OpsUnavailable> unavailable, string section, Func<Task<T>> run)
        where T : class
    {
        // Only the four listed exception types are absorbed. Any other exception, cancellation
        // included, propagates and fails the whole request.
        try
        {
            return await run();
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or InvalidCastException or FormatException)
        {
            // The message is fixed and exception details are not passed back. Callers read the
            // null result through ?. and ?? fallbacks.
            unavailable.Add(new OpsUnavailable(section, "This section could not be computed from the posted data."));
            return null;
        }
    }

    /// <summary>
    /// Reads the company's base currency, falling back to "AED" when the lookup returns null. It
    /// then reads the decimal places for that code with a case-insensitive match on a non-deleted
    /// currency row, falling back to 2.
    /// </summary>
    private static async Task<(string Currency, int Decimals)> MoneyAsync(NpgsqlConnection conn, Guid companyId,
        CancellationToken ct)
    {
        var cur = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct)) ?? "AED";
        var decimals = (await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = UPPER(@Cur) AND NOT is_deleted LIMIT 1",
            new { Cur = cur }, cancellationToken: ct))) ?? 2;
        return (cur, decimals);
    }

    /// <summary>
    /// Percent change measured against the size of the baseline, rounded to one decimal with halves
    /// away from zero, and null when the baseline is 0. Example: 150 against 120 gives 25.0.
    /// Against -100, -50 gives +50.0, because the Abs keeps an improvement from a negative baseline
    /// positive.
    /// </summary>
    private static decimal? ChangePct(decimal now, decimal before) =>
        before == 0 ? null : Math.Round((now - before) / Math.Abs(before) * 100, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The sections run one at a time on the single connection. Only the assessment depends on the
    /// others, and it takes zeros or nulls for any section that failed.
    /// </summary>
    internal static async Task<InventoryHealthDto> BuildInventoryAsync(NpgsqlConnection conn, Guid companyId,
        OpsPeriod p, CancellationToken ct)
    {
        var (currency, decimals) = await MoneyAsync(conn, companyId, ct);
        var unavailable = new List<OpsUnavailable>();
        var args = new
        {
            C = companyId, p.From, p.To, p.PriorFrom, p.PriorTo,
            Warn = ExpiryWarnDays
        };

        var stock = await Safe(unavailable, "stock health", async () =>
        {
            // The led CTE sums ledger rows per item up to the period end for balance, value,
            // opening value, consumption and day gaps. The sales CTE sums net revenue per item
            // inside the period. A STOCK item is kept only if it has ledger rows or a positive
            // reorder level, and only if it is active or holds a non-zero balance. Example: an
            // inactive item with a zero balance is dropped, while an active item with reorder
            // level 10 and no movements is kept with zeros.
            var rows = await conn.QueryAsync<InvFactRow>(new CommandDefinition(
                $@"WITH led AS (
  SELECT sl.item_id,
         SUM(sl.qty_in - sl.qty_out)                                            AS qty,
         SUM(sl.value_delta)                                                    AS val,
         SUM(sl.value_delta) FILTER (WHERE d.doc_date < @From::date)            AS open_val,
         COALESCE(SUM(sl.qty_out - sl.qty_in) FILTER (WHERE d.doc_type IN ('SI','POS','DN','SR')
                    AND d.doc_date BETWEEN @From::date AND @To::date), 0)
           + COALESCE(SUM(sl.qty_out) FILTER (WHERE d.doc_type = 'MFG'
                    AND d.doc_date BETWEEN @From::date AND @To::date), 0)       AS cons_qty,
         COALESCE(SUM(-sl.value_delta) FILTER (WHERE d.doc_type IN ('SI','POS','DN','SR')
                    AND d.doc_date BETWEEN @From::date AND @To::date), 0)
           + COALESCE(SUM(-sl.value_delta) FILTER (WHERE d.doc_type = 'MFG' AND sl.qty_out > 0
                    AND d.doc_date BETWEEN @From::date AND @To::date), 0)        AS cons_val,
         (@To::date - MAX(d.doc_date) FILTER (WHERE d.doc_type IN ('SI','POS','DN','MFG') AND sl.qty_out > 0
                    AND NOT sl.is_reversal AND d.status IN ('SUBMITTED','AMENDED')))  AS days_last_out,
         (@To::date - MIN(d.doc_date) FILTER (WHERE sl.qty_in > 0 AND NOT sl.is_reversal)) AS days_first_in
  FROM stock_ledger sl JOIN doc d ON d.id = sl.doc_id
  WHERE sl.company_id = @C AND NOT sl.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date
  GROUP BY sl.item_id),
sales AS (
  SELECT item_id, SUM(net_amount) AS rev FROM fact_sales_line
  WHERE company_id = @C AND NOT is_deleted AND item_id IS NOT NULL AND doc_date BETWEEN @From::date AND @To::date
  GROUP BY item_id)
SELECT i.id AS Id, i.code AS Code, i.name AS Name, COALESCE(c.name, 'Uncategorised') AS Category,
       i.reorder_level AS ReorderLevel, i.maximum_stock AS MaxStock,
       COALESCE(led.qty, 0) AS Qty, COALESCE(led.val, 0) AS Value, COALESCE(led.open_val, 0) AS OpenValue,
       COALESCE(led.cons_qty, 0) AS ConsQty, COALESCE(led.cons_val, 0) AS ConsValue, COALESCE(s.rev, 0) AS SalesRevenue,
       led.days_last_out AS DaysSinceLastOut, led.days_first_in AS DaysSinceFirstIn
FROM item i
LEFT JOIN led ON led.item_id = i.id
LEFT JOIN sales s ON s.item_id = i.id
LEFT JOIN item_category c ON c.id = i.category_id
WHERE i.company_id = @C AND NOT i.is_deleted AND i.item_type = 'STOCK'
  AND (led.item_id IS NOT NULL OR COALESCE(i.reorder_level, 0) > 0)
  AND (i.is_active OR COALESCE(led.qty, 0) <> 0)", args, cancellationToken: ct));
            // Maps positionally into InvItemFact, so the argument order must match that record's
            // constructor.
            return rows.Select(r => new InvItemFact(r.Id, r.Code, r.Name, r.Category, r.ReorderLevel, r.MaxStock,
                r.Qty, r.Value, r.OpenValue, r.ConsQty, r.ConsValue, r.SalesRevenue, r.DaysSinceLastOut,
                r.DaysSinceFirstIn)).ToList();
        });
        // Skipped when the stock section failed. Otherwise the analyzer receives the facts
        // together with the period length in days.
        var analysis = stock is null ? null : InventoryAnalyzer.Analyze(stock, p.Days);

        var trend = await Safe(unavailable, "stock value trend", async () =>
        {
            // Generates 12 points. For g = 0..11 each point is the last day of the month g months
            // before the end month, capped at the period end so the newest point is the end date
            // itself. Example: with the end on the 15th, g = 0 gives the 15th and g = 1 gives the
            // last day of the previous month. Each value is the cumulative ledger value of stock
            // items up to that point, in ascending date order.
            var rows = await conn.QueryAsync<(string Period, decimal Value)>(new CommandDefinition(
                $@"SELECT to_char(p.pt, 'YYYY-MM-DD') AS Period,
       COALESCE((SELECT SUM(sl.value_delta) FROM stock_ledger sl JOIN doc d ON d.id = sl.doc_id JOIN item si ON si.id = sl.item_id
                 WHERE sl.company_id = @C AND NOT sl.is_deleted AND NOT d.is_deleted AND d.doc_date <= p.pt AND {StockItems.Sql("si")}), 0) AS Value
FROM (SELECT LEAST((date_trunc('month', @To::date) - make_interval(months => g) + interval '1 month' - interval '1 day')::date, @To::date) AS pt
      FROM generate_series(0, 11) g) p
ORDER BY p.pt", args, cancellationToken: ct));
            return rows.Select(r => new InvTrendPoint(r.Period, r.Value)).ToList();
        });

        // Turns a stored reason code into its label from StockReasons.All. A code with no match,
        // such as free document reason text or "No reason given", is shown exactly as stored.
        InvShrinkReason R(ShrinkRow r) => new(StockReasons.All.FirstOrDefault(x => x.Code == r.Reason)?.Label ?? r.Reason,
            r.NetLoss, r.Units, (int)r.Docs);

        // Covers adjustment documents in the window, excluding opening-stock adjustments. NetLoss
        // negates the value change, so a write-off that lowers stock value shows as a positive
        // loss. Units is out minus in. Docs counts distinct documents that are submitted or
        // amended. Rows come back largest loss first.
        async Task<List<ShrinkRow>> ShrinkRows(string a, string b)
        {
            // The reason lives on the line (dl.extra->>'reasonCode'), with the document reason as a fallback.
            var rows = await conn.QueryAsync<ShrinkRow>(new CommandDefinition(
                $@"SELECT COALESCE(NULLIF(btrim(dl.extra->>'reasonCode'), ''), NULLIF(btrim(d.extra->>'reason'), ''), 'No reason given') AS Reason,
       COALESCE(SUM(-sl.value_delta), 0) AS NetLoss,
       COALESCE(SUM(sl.qty_out - sl.qty_in), 0) AS Units,
       COUNT(DISTINCT d.id) FILTER (WHERE d.status IN ('SUBMITTED','AMENDED')) AS Docs
FROM stock_ledger sl JOIN doc d ON d.id = sl.doc_id
LEFT JOIN doc_line dl ON dl.id = sl.doc_line_id
JOIN item si ON si.id = sl.item_id AND {StockItems.Sql("si")}
WHERE sl.company_id = @C AND NOT sl.is_deleted AND NOT d.is_deleted AND d.doc_type = 'ADJ'
  AND NOT {OpeningStock.IsOpeningSql("d")}   -- opening stock (an old opening ADJ) is not shrinkage
  AND d.doc_date BETWEEN @A::date AND @B::date
GROUP BY 1 ORDER BY 2 DESC", new { C = companyId, A = a, B = b }, cancellationToken: ct));
            return rows.AsList();
        }
        var shrink = await Safe(unavailable, "shrinkage", async () =>
        {
            // The current and prior windows use the same query. Totals are summed here, the change
            // is null when the prior loss was 0, and the reason breakdown covers the current
            // window only.
            var nowRows = await ShrinkRows(p.From, p.To);
            var priorRows = await ShrinkRows(p.PriorFrom, p.PriorTo);
            return new InvShrinkage(nowRows.Sum(r => r.NetLoss), priorRows.Sum(r => r.NetLoss),
                ChangePct(nowRows.Sum(r => r.NetLoss), priorRows.Sum(r => r.NetLoss)),
                (int)nowRows.Sum(r => r.Docs), nowRows.Select(R).ToList());
        });

        var expiry = await Safe(unavailable, "expiry", async () =>
        {
            // Counts active STOCK items that track expiry; when it is 0 the batch query is skipped
            // and an empty list stands in.
            var tracked = (int)await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM item WHERE company_id = @C AND NOT is_deleted AND is_active AND item_type = 'STOCK' AND track_expiry", args, cancellationToken: ct));
            // For each item and batch, sums the remaining quantity and value up to the period end.
            // A batch's expiry is the latest expiry recorded on its lines, and Days is that date
            // minus the end date. Only batches with stock left and an expiry on or before end +
            // Warn survive. Example: with Warn 60, an expiry 10 days before the end gives Days
            // -10, and one 30 days after gives 30.
            var batches = tracked == 0 ? new List<BatchRow>() : (await conn.QueryAsync<BatchRow>(new CommandDefinition(
                $@"SELECT i.id AS ItemId, i.code AS Code, i.name AS Name, dl.batch_no AS Batch,
       to_char(MAX(dl.expiry_date), 'YYYY-MM-DD') AS Expiry, (MAX(dl.expiry_date) - @To::date) AS Days,
       SUM(sl.qty_in - sl.qty_out) AS Qty, SUM(sl.value_delta) AS Value
FROM stock_ledger sl
JOIN doc d ON d.id = sl.doc_id
JOIN doc_line dl ON dl.id = sl.doc_line_id
JOIN item i ON i.id = sl.item_id
WHERE sl.company_id = @C AND NOT sl.is_deleted AND NOT d.is_deleted AND i.track_expiry AND {StockItems.Sql("i")}
  AND dl.batch_no IS NOT NULL AND d.doc_date <= @To::date
GROUP BY i.id, i.code, i.name, dl.batch_no
HAVING SUM(sl.qty_in - sl.qty_out) > 0 AND MAX(dl.expiry_date) IS NOT NULL AND MAX(dl.expiry_date) <= @To::date + @Warn
ORDER BY MAX(dl.expiry_date), i.code", args, cancellationToken: ct))).AsList();
            var expired = batches.Where(r => r.Days < 0).ToList();
            // A batch expiring on the end date itself (Days 0) counts as near expiry, not expired.
            var near = batches.Where(r => r.Days >= 0).ToList();
            // Counts and values cover every matching batch, but the returned list holds only the
            // first 15 in expiry-date order.
            return new InvExpiry(tracked, expired.Count, expired.Sum(r => r.Value),
                near.Count, near.Sum(r => r.Value),
                batches.Take(15).Select(r => new InvBatch(r.ItemId, r.Code, r.Name, r.Batch, r.Expiry, r.Days, r.Qty, r.Value)).ToList());
        });

        var negative = await Safe(unavailable, "negative stock", async () =>
        {
            // Balances are computed per item and warehouse up to the period end. The -0.0001
            // threshold ignores tiny decimal residues, so only real shortfalls count. The most
            // negative positions come first, capped at 15, with a blank warehouse code when the
            // warehouse row is missing.
            var rows = await conn.QueryAsync<NegRow>(new CommandDefinition(
                $@"SELECT i.id AS ItemId, i.code AS Code, i.name AS Name, COALESCE(w.code, '') AS Warehouse, t.qty AS Qty
FROM (SELECT sl.item_id, sl.warehouse_id, SUM(sl.qty_in - sl.qty_out) AS qty
      FROM stock_ledger sl JOIN doc d ON d.id = sl.doc_id
      WHERE sl.company_id = @C AND NOT sl.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date
      GROUP BY sl.item_id, sl.warehouse_id HAVING SUM(sl.qty_in - sl.qty_out) < -0.0001) t
JOIN item i ON i.id = t.item_id
LEFT JOIN warehouse w ON w.id = t.warehouse_id
WHERE NOT i.is_deleted AND {StockItems.Sql("i")}
ORDER BY t.qty LIMIT 15", args, cancellationToken: ct));
            return rows.Select(r => new InvNegativePosition(r.ItemId, r.Code, r.Name, r.Warehouse, r.Qty)).ToList();
        });

        // Failed shrinkage, expiry or negative-stock sections contribute zeros, or a null prior
        // loss, so the assessment can still be written from the stock analysis alone.
        var assessment = analysis is null
            ? new List<string> { "The stock figures could not be computed, so there is nothing to assess." }
            : InventoryAssessment.Lines(analysis, new InvExtras(shrink?.NetLoss ?? 0, shrink?.PriorNetLoss,
                expiry?.ExpiredBatches ?? 0, expiry?.ExpiredValue ?? 0, expiry?.NearExpiryBatches ?? 0,
                expiry?.NearExpiryValue ?? 0, expiry?.TrackedItems ?? 0, negative?.Count ?? 0),
                currency, decimals, p.Days).ToList();

        // The unavailable list travels with the DTO so the client can mark which sections are
        // missing; the numeric arguments to InvRules are passed through as given.
        return new InventoryHealthDto(p, currency, decimals, analysis, trend, shrink, expiry, negative, assessment,
            new InvRules(
                "A = items that together make up the first 80% of consumption value, B = the next 15%, C = the last 5%. Consumption = stock issued to sales, POS and production over the period, at cost, net of returns.",
                "Estimated sales lost = average daily sales of the item over the period x the days it has been out of stock (days since its last issue). A guide, not a ledger figure.",
                90, 180, 180, ExpiryWarnDays), unavailable);
    }

    // ----- POS and cashier performance ---------------------------------------------------------

    private const string PosOk = "d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted";

    /// <summary>
    /// With no dates the window is month to date, from the 1st of the current month through today.
    /// </summary>
    public static async Task<IResult> PosPerformanceAsync(string? from, string? to,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Pos); if (gate is not null) return gate;
        var guard = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "POS and cashier performance", ct); if (guard is not null) return guard;

        var today = DateOnly.FromDateTime(DateTime.Now);
        if (!TryPeriod(from, to, new DateOnly(today.Year, today.Month, 1), today, out var period, out var error))
            return ApiErrors.Validation(error!);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var dto = await BuildPosAsync(conn, companyId, period, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Section order matters. Takings must run before audit, promotions and the assessment because
    /// they read `now`. Cash over/short must run before terminals and cashiers because they read
    /// `shiftAgg`. Cashiers must finish before the attention block because it reads `cashierStats`.
    /// </summary>
    internal static async Task<PosPerformanceDto> BuildPosAsync(NpgsqlConnection conn, Guid companyId,
        OpsPeriod p, CancellationToken ct)
    {
        var (currency, decimals) = await MoneyAsync(conn, companyId, ct);
        var unavailable = new List<OpsUnavailable>();
        // Formats an amount as currency code plus number at the company's decimals;
        // CashierRisk.Rank receives it for its text.
        string Money(decimal v) => currency + " " + OwnerDigestText.Money(v, decimals);
        var args = new { C = companyId, p.From, p.To };

        // ---- takings, with the prior comparison ----
        async Task<WindowRow> Window(string a, string b)
        {
            var w = new { C = companyId, A = a, B = b };
            // Counts receipts and sums their grand totals for submitted or amended POS documents
            // in the window.
            var sales = await conn.QuerySingleAsync<(long Receipts, decimal Takings)>(new CommandDefinition(
                $@"SELECT COUNT(*), COALESCE(SUM(d.grand_total), 0) FROM doc d
WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date BETWEEN @A::date AND @B::date", w, cancellationToken: ct));
            // Sums line quantities on those receipts, excluding deleted lines; this feeds items
            // per receipt.
            var items = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                $@"SELECT COALESCE(SUM(l.qty), 0) FROM doc_line l JOIN doc d ON d.id = l.doc_id
WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted AND d.doc_date BETWEEN @A::date AND @B::date", w, cancellationToken: ct));
            // POS refunds are sales-return documents marked with posAction RETURN, counted and
            // summed in the same window.
            var refunds = await conn.QuerySingleAsync<(long N, decimal V)>(new CommandDefinition(
                @"SELECT COUNT(*), COALESCE(SUM(d.grand_total), 0) FROM doc d
WHERE d.company_id = @C AND d.doc_type = 'SR' AND d.extra->>'posAction' = 'RETURN' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
  AND d.doc_date BETWEEN @A::date AND @B::date", w, cancellationToken: ct));
            return new WindowRow { Receipts = sales.Receipts, Takings = sales.Takings, Items = items,
                Refunds = refunds.N, RefundValue = refunds.V };
        }

        // Assigned inside the takings lambda. If that section fails they stay null, so audit
        // reports zero refunds, the promotion share falls to 0 and the assessment is skipped.
        WindowRow? now = null, prior = null;
        var takings = await Safe(unavailable, "takings", async () =>
        {
            now = await Window(p.From, p.To);
            prior = await Window(p.PriorFrom, p.PriorTo);
            // Average ticket, set to 0 when there are no receipts so nothing divides by zero.
            // Example: 5000 over 200 receipts gives 25.
            var avg = now.Receipts > 0 ? now.Takings / now.Receipts : 0;
            var priorAvg = prior.Receipts > 0 ? prior.Takings / prior.Receipts : 0;
            // Items per receipt is rounded to 2 decimals, and net takings is takings minus refund
            // value. The average-ticket change is null whenever the prior window had no receipts.
            return new PosKpis((int)now.Receipts, now.Takings, avg,
                now.Receipts > 0 ? Math.Round(now.Items / now.Receipts, 2, MidpointRounding.AwayFromZero) : 0,
                (int)now.Refunds, now.RefundValue, now.Takings - now.RefundValue,
                ChangePct(now.Takings, prior.Takings), ChangePct(now.Receipts, prior.Receipts),
                prior.Receipts > 0 ? ChangePct(avg, priorAvg) : null, ChangePct(now.Refunds, prior.Refunds),
                prior.Takings, (int)prior.Receipts);
        });

        // Windows of up to 92 days are bucketed by day; 93 days or more are bucketed by month.
        var granularity = p.Days > 92 ? "month" : "day";
        var trend = await Safe(unavailable, "trend", async () =>
        {
            // Both `unit` and the format pattern are only ever one of two fixed literals, so the
            // interpolated SQL contains no caller text.
            var unit = granularity == "month" ? "month" : "day";
            var period = unit == "month" ? "YYYY-MM" : "YYYY-MM-DD";
            // The generated series starts at the truncated start date, so every bucket appears.
            // The LEFT JOIN leaves empty buckets with COUNT(d.id) = 0 and takings 0. The doc_date
            // bound keeps documents outside the window out of a partial first or last month.
            var sql =
                $@"SELECT to_char(g, '{period}') AS Period, COUNT(d.id) AS Receipts, COALESCE(SUM(d.grand_total), 0) AS Takings
FROM generate_series(date_trunc('{unit}', @From::date), @To::date, '1 {unit}'::interval) g
LEFT JOIN doc d ON d.company_id = @C AND {PosOk} AND date_trunc('{unit}', d.doc_date) = g
  AND d.doc_date BETWEEN @From::date AND @To::date
GROUP BY g ORDER BY g";
            var rows = await conn.QueryAsync<(string Period, long Receipts, decimal Takings)>(new CommandDefinition(sql, args, cancellationToken: ct));
            return rows.Select(r => new PosTrendPoint(r.Period, (int)r.Receipts, r.Takings)).ToList();
        });

        // ---- hours and terminals ----
        var hourly = await Safe(unavailable, "hourly takings", async () =>
        {
            // The hour comes from posted_at, so receipts with no posted_at are left out and the 24
            // hourly totals can add up to less than the takings figure.
            var rows = await conn.QueryAsync<HourRow>(new CommandDefinition(
                @"SELECT EXTRACT(HOUR FROM d.posted_at)::int AS Hour, COUNT(*) AS N, COALESCE(SUM(d.grand_total), 0) AS Total
FROM doc d WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.posted_at IS NOT NULL AND d.doc_date BETWEEN @From::date AND @To::date
GROUP BY 1", args, cancellationToken: ct));
            var byHour = rows.ToDictionary(r => r.Hour);
            // Fills all 24 hours from 0 to 23, putting zero rows where no receipts were posted.
            return Enumerable.Range(0, 24).Select(h =>
                byHour.TryGetValue(h, out var r) ? new PosHourRow(h, (int)r.N, r.Total) : new PosHourRow(h, 0, 0)).ToList();
        });

        // Every cashier keyed by user id, resolved to a legible name: a removed user is "Removed user",
        // and a receipt with no recorded cashier is "Unknown cashier".
        var names = new Dictionary<Guid, string>();
        // Reads `names` when called, so results depend on whether the cashiers section has already
        // replaced it. A null id maps to "Unknown cashier", and any id not in the dictionary maps
        // to "Removed user".
        string Name(Guid? id) => id is { } v && names.TryGetValue(v, out var n) ? n : id is null ? "Unknown cashier" : "Removed user";

        // Cash over/short per shift, kept for both the terminal and the cashier tables, split by terminal and cashier.
        var shiftAgg = await Safe(unavailable, "cash over/short", async () =>
        {
            // Groups shifts closed in the window by opener and terminal; the end bound `< To + 1`
            // takes in the whole last day. A shift is short when over_short is below -0.009, with
            // a null counted as 0.
            var rows = await conn.QueryAsync<ShiftAgg>(new CommandDefinition(
                @"SELECT s.opened_by AS UserId, s.terminal AS Terminal, COUNT(*) AS Shifts,
       COUNT(*) FILTER (WHERE COALESCE(s.over_short, 0) < -0.009) AS ShortShifts, COALESCE(SUM(s.over_short), 0) AS OverShort
FROM pos_shift s
WHERE s.company_id = @C AND NOT s.is_deleted AND s.closed_at >= @From::date AND s.closed_at < @To::date + 1
GROUP BY s.opened_by, s.terminal", args, cancellationToken: ct));
            return rows.AsList();
        });

        var terminals = await Safe(unavailable, "terminals", async () =>
        {
            // The terminal a receipt was rung on — recorded once on the document (extra.terminal), so it does not depend on
            // the shift still being on file. Legacy receipts are matched to their shift by id.
            var rows = await conn.QueryAsync<TermRow>(new CommandDefinition(
                @"SELECT COALESCE(NULLIF(d.extra->>'terminal', ''), s.terminal, 'Unknown') AS Terminal, COUNT(*) AS Receipts, COALESCE(SUM(d.grand_total), 0) AS Takings
FROM doc d LEFT JOIN pos_shift s ON s.id::text = d.extra->>'shiftId' AND s.company_id = d.company_id
WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
GROUP BY 1 ORDER BY 3 DESC", args, cancellationToken: ct));
            var rowsArr = rows.AsList();
            var shifts = shiftAgg ?? new List<ShiftAgg>();
            // Shift counts and over/short are matched to terminal names case-insensitively. A
            // terminal that had shifts but no receipts in the window does not appear, because the
            // list is driven by receipts.
            return rowsArr.Select(r => new PosTerminalRow(r.Terminal, (int)r.Receipts, r.Takings,
                r.Receipts > 0 ? r.Takings / r.Receipts : 0,
                (int)shifts.Where(s => string.Equals(s.Terminal, r.Terminal, StringComparison.OrdinalIgnoreCase)).Sum(s => s.Shifts),
                shifts.Where(s => string.Equals(s.Terminal, r.Terminal, StringComparison.OrdinalIgnoreCase)).Sum(s => s.OverShort))).ToList();
        });

        // Per cashier — receipts, takings, refunds, cancelled receipts, voids, manual discounts, price overrides and shift over/short.
        // The risk rule lives on CashierRisk.
        List<CashierStat>? cashierStats = null;
        var cashiers = await Safe(unavailable, "cashiers", async () =>
        {
            // A receipt's cashier is the till user who rang it, falling back to the opener of the shift.
            var rows = await conn.QueryAsync<SaleRow>(new CommandDefinition(
                @"SELECT COALESCE(d.posted_by, s.opened_by) AS UserId,
       COUNT(*) FILTER (WHERE d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED')) AS Receipts,
       COALESCE(SUM(d.grand_total) FILTER (WHERE d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED')), 0) AS Takings,
       COUNT(*) FILTER (WHERE d.doc_type = 'SR' AND d.status IN ('SUBMITTED','AMENDED')) AS Refunds,
       COALESCE(SUM(d.grand_total) FILTER (WHERE d.doc_type = 'SR' AND d.status IN ('SUBMITTED','AMENDED')), 0) AS RefundValue
FROM doc d LEFT JOIN pos_shift s ON s.id::text = d.extra->>'shiftId' AND s.company_id = d.company_id
WHERE d.company_id = @C AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
  AND (d.doc_type = 'POS' OR (d.doc_type = 'SR' AND d.extra->>'posAction' = 'RETURN'))
GROUP BY 1", args, cancellationToken: ct));
            var sales = rows.AsList();
            // Attributed to whoever cancelled (extra.cancelledBy), falling back to the taking cashier for receipts made before that was recorded.
            var crows = await conn.QueryAsync<CountRow>(new CommandDefinition(
                @"SELECT COALESCE(NULLIF(d.extra->>'cancelledBy', '')::uuid, d.posted_by, s.opened_by) AS UserId, COUNT(*) AS N, COALESCE(SUM(d.grand_total), 0) AS Amount
FROM doc d LEFT JOIN pos_shift s ON s.id::text = d.extra->>'shiftId' AND s.company_id = d.company_id
WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.extra->>'posAction' = 'CANCEL' AND NOT d.is_deleted
  AND d.doc_date BETWEEN @From::date AND @To::date
GROUP BY 1", args, cancellationToken: ct));
            var cancels = crows.AsList();
            // Line voids, manual discounts and price overrides, attributed from pos_event by its user.
            var erows = await conn.QueryAsync<EventRow>(new CommandDefinition(
                @"SELECT e.user_id AS UserId, e.event_type AS Kind, COUNT(*) AS N, COALESCE(SUM(e.old_value), 0) AS Amount
FROM pos_event e
WHERE e.company_id = @C AND NOT e.is_deleted AND e.occurred_at >= @From::date AND e.occurred_at < @To::date + 1
  AND e.event_type IN ('LINE_VOID','MANUAL_DISCOUNT','PRICE_OVERRIDE','RECEIPT_REPRINT')
GROUP BY e.user_id, e.event_type", args, cancellationToken: ct));
            var events = erows.AsList();
            // Gathers every non-null user id from sales, cancellations, events and shifts and
            // removes duplicates, so each person gets one row.
            var ids = sales.Select(r => r.UserId).Concat(cancels.Select(r => r.UserId)).Concat(events.Select(r => r.UserId))
                .Concat((shiftAgg ?? new List<ShiftAgg>()).Select(r => r.UserId)).Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToArray();
            // Names come from full_name, falling back to username, and the lookup is skipped when
            // there are no ids. Soft-deleted users are not filtered, so only an id with no
            // app_user row shows as "Removed user".
            names = ids.Length == 0 ? new Dictionary<Guid, string>() : (await conn.QueryAsync<NameRow>(new CommandDefinition(
                "SELECT id AS Id, COALESCE(NULLIF(full_name, ''), username) AS Name FROM app_user WHERE id = ANY(@Ids)",
                new { Ids = ids }, cancellationToken: ct))).ToDictionary(r => r.Id, r => r.Name);
            // Appending a null key gives unattributed activity its own "Unknown cashier" row
            // alongside the real users.
            var userKeys = ids.Select(i => (Guid?)i).Append(null!).ToList();
            var list = new List<CashierStat>();
            foreach (var id in userKeys)
            {
                var s = sales.Where(r => r.UserId == id).ToList();
                var cs = cancels.Where(r => r.UserId == id).ToList();
                var ev = events.Where(r => r.UserId == id).ToList();
                var sf = (shiftAgg ?? new List<ShiftAgg>()).Where(r => r.UserId == id).ToList();
                var c = new CashierStat(id, Name(id),
                    (int)s.Sum(r => r.Receipts), s.Sum(r => r.Takings), (int)s.Sum(r => r.Refunds), s.Sum(r => r.RefundValue),
                    (int)cs.Sum(r => r.N), Count(ev, "LINE_VOID"), Count(ev, "MANUAL_DISCOUNT"), Count(ev, "PRICE_OVERRIDE"),
                    (int)sf.Sum(r => r.Shifts), (int)sf.Sum(r => r.ShortShifts), sf.Sum(r => r.OverShort));
                // A user is listed only when at least one of receipts, risk events, price
                // overrides or closed shifts is positive.
                if (c.Receipts > 0 || CashierRisk.Events(c) > 0 || c.PriceOverrides > 0 || c.ShiftsClosed > 0) list.Add(c);
                static int Count(List<EventRow> rows, string kind) => (int)rows.Where(r => r.Kind == kind).Sum(r => r.N);
            }
            // Set only when this section succeeds; otherwise it stays null and the attention block
            // is skipped.
            cashierStats = list;
            // Rows are ordered by takings, highest first. The average ticket is 0 for a user with
            // no receipts, and the per-100 rate comes from CashierRisk.
            return list.OrderByDescending(c => c.Takings).Select(c => new PosCashierRow(c.UserId, c.Name, c.Receipts, c.Takings,
                c.Receipts > 0 ? c.Takings / c.Receipts : 0, c.Refunds, c.RefundValue, c.Cancellations, c.Voids,
                c.Discounts, c.PriceOverrides, CashierRisk.Per100(CashierRisk.Events(c), c.Receipts),
                c.ShiftsClosed, c.ShortShifts, c.OverShort)).ToList();
        });

        // ---- till audit ----
        var audit = await Safe(unavailable, "till audit", async () =>
        {
            // Total cancelled POS receipts in the window across all statuses, not split by
            // cashier.
            var cancels = await conn.QuerySingleAsync<(long N, decimal V)>(new CommandDefinition(
                @"SELECT COUNT(*), COALESCE(SUM(d.grand_total), 0) FROM doc d
WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.extra->>'posAction' = 'CANCEL' AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date", args, cancellationToken: ct));
            // Groups events of every type; the null user id lets the shared EventRow shape hold
            // these totals.
            var events = await conn.QueryAsync<EventRow>(new CommandDefinition(
                @"SELECT NULL::uuid AS UserId, e.event_type AS Kind, COUNT(*) AS N, COALESCE(SUM(e.old_value), 0) AS Amount
FROM pos_event e
WHERE e.company_id = @C AND NOT e.is_deleted AND e.occurred_at >= @From::date AND e.occurred_at < @To::date + 1
GROUP BY e.event_type", args, cancellationToken: ct));
            // Keys are unique because the query groups by event_type, so ToDictionary cannot hit a
            // duplicate.
            var ev = events.ToDictionary(r => r.Kind);
            static int N(Dictionary<string, EventRow> e, string k) => (int)(e.TryGetValue(k, out var r) ? r.N : 0);
            // Refund figures are reused from the takings window and read as 0 when that section
            // failed. The void amount is the summed old_value of LINE_VOID events.
            return new PosAudit((int)(now?.Refunds ?? 0), now?.RefundValue ?? 0, (int)cancels.N, cancels.V,
                N(ev, "LINE_VOID"), ev.TryGetValue("LINE_VOID", out var voidRow) ? voidRow.Amount : 0,
                N(ev, "MANUAL_DISCOUNT"), N(ev, "PRICE_OVERRIDE"), N(ev, "RECEIPT_REPRINT"));
        });

        // ---- tender mix ----
        var paymentMix = await Safe(unavailable, "payment mix", async () =>
        {
            // Sums payments on submitted or amended POS receipts by tender mode, largest first, so
            // the first row is the top mode that the assessment uses.
            var rows = await conn.QueryAsync<(string Mode, decimal Amount)>(new CommandDefinition(
                @"SELECT pay.mode, COALESCE(SUM(pay.amount), 0) FROM doc_payment pay JOIN doc d ON d.id = pay.doc_id
WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT pay.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
GROUP BY pay.mode ORDER BY 2 DESC", args, cancellationToken: ct));
            var list = rows.AsList();
            var total = list.Sum(r => r.Amount);
            // Share of all tender, to one decimal, and 0 when the total is not positive. Example:
            // 750 out of 1000 gives 75.0.
            return list.Select(r => new PosTender(r.Mode, r.Amount,
                total > 0 ? Math.Round(r.Amount / total * 100, 1, MidpointRounding.AwayFromZero) : 0)).ToList();
        });

        // ---- cash counting and drawer audit ----
        var cash = await Safe(unavailable, "drawer cash", async () =>
        {
            // The 40 most recent shifts closed in the window that have a recorded over_short. The
            // cashier name comes from the shift opener, with fallbacks down to "Unknown cashier".
            var shifts = await conn.QueryAsync<(Guid Id, string Terminal, string Cashier, string Closed, decimal OverShort)>(new CommandDefinition(
                @"SELECT s.id, s.terminal, COALESCE(NULLIF(u.full_name, ''), u.username, 'Unknown cashier'), to_char(s.closed_at, 'YYYY-MM-DD'), s.over_short
FROM pos_shift s LEFT JOIN app_user u ON u.id = s.opened_by
WHERE s.company_id = @C AND NOT s.is_deleted AND s.closed_at >= @From::date AND s.closed_at < @To::date + 1 AND s.over_short IS NOT NULL
ORDER BY s.closed_at DESC LIMIT 40", args, cancellationToken: ct));

            // Per-day totals include shifts with no recorded over_short: COUNT counts them, while
            // SUM leaves them out.
            var days = await conn.QueryAsync<(string Day, long N, decimal V)>(new CommandDefinition(
                @"SELECT to_char(s.closed_at, 'YYYY-MM-DD'), COUNT(*), COALESCE(SUM(s.over_short), 0)
FROM pos_shift s
WHERE s.company_id = @C AND NOT s.is_deleted AND s.closed_at >= @From::date AND s.closed_at < @To::date + 1
GROUP BY 1 ORDER BY 1", args, cancellationToken: ct));

            // Every shift closed in the window, with a null over_short read as 0, so an uncounted
            // shift still adds to ShiftsClosed but counts as neither short nor over.
            var allShifts = (await conn.QueryAsync<decimal?>(new CommandDefinition(
                @"SELECT s.over_short FROM pos_shift s
WHERE s.company_id = @C AND NOT s.is_deleted AND s.closed_at >= @From::date AND s.closed_at < @To::date + 1", args, cancellationToken: ct)))
                .Select(v => v ?? 0m).ToList();

            // For posted cash movements in the window, groups count, amount and the number
            // approved by kind.
            var movements = await conn.QueryAsync<(string Kind, long N, decimal V, long A)>(new CommandDefinition(
                @"SELECT m.kind, COUNT(*), COALESCE(SUM(m.amount), 0), COUNT(*) FILTER (WHERE m.approved_by IS NOT NULL)
FROM pos_cash_movement m
WHERE m.company_id = @C AND NOT m.is_deleted AND m.status = 'POSTED' AND m.occurred_at >= @From::date AND m.occurred_at < @To::date + 1
GROUP BY m.kind", args, cancellationToken: ct));
            var mv = movements.ToDictionary(r => r.Kind);
            // The top 6 paid-out reasons by amount. Reasons are lower-cased and trimmed, so
            // entries that differ only in case or spacing merge.
            var reasons = await conn.QueryAsync<(string Reason, long N, decimal V)>(new CommandDefinition(
                @"SELECT lower(btrim(m.reason)), COUNT(*), COALESCE(SUM(m.amount), 0)
FROM pos_cash_movement m
WHERE m.company_id = @C AND NOT m.is_deleted AND m.status = 'POSTED' AND m.kind = 'PAID_OUT'
  AND m.occurred_at >= @From::date AND m.occurred_at < @To::date + 1
GROUP BY 1 ORDER BY 3 DESC LIMIT 6", args, cancellationToken: ct));

            // A missing kind yields the default tuple, so its amount and counts read as 0.
            var paidIn = mv.TryGetValue("PAID_IN", out var pi) ? pi : default;
            var paidOut = mv.TryGetValue("PAID_OUT", out var po) ? po : default;

            // Shifts below -0.009 count as short and above 0.009 as over. The short total is a
            // positive magnitude. Example: over/short values [-5, 0, 3] give 3 shifts, 1 short, 1
            // over, net -2, short total 5 and over total 3.
            return new PosCashControl(allShifts.Count, allShifts.Count(v => v < -0.009m), allShifts.Count(v => v > 0.009m),
                allShifts.Sum(), -allShifts.Where(v => v < 0).Sum(), allShifts.Where(v => v > 0).Sum(),
                shifts.Select(s => new PosShiftRow(s.Id, s.Terminal, s.Cashier, s.Closed, s.OverShort)).ToList(),
                days.Select(d => new PosOverShortDay(d.Day, (int)d.N, d.V)).ToList(),
                paidIn.V, (int)paidIn.N, paidOut.V, (int)paidOut.N, (int)paidOut.A,
                reasons.Select(r => new PosMovementReason(r.Reason, (int)r.N, r.V)).ToList());
        });

        // ---- promotions and exchanges — how much of the takings the promotions engine is driving ----
        var promotions = await Safe(unavailable, "promotions", async () =>
        {
            // Counts receipts whose extra.promotions is present and non-empty.
            var used = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                @"SELECT COUNT(*) FROM doc d WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
  AND COALESCE(d.extra->>'promotions', '') <> ''", args, cancellationToken: ct));
            // Splits each receipt's comma list, trims each code and drops blanks. A receipt
            // carrying two codes counts once under each and adds its full grand total to both, so
            // the code rows are not additive. The query keeps the top 8 by count, then by code.
            var rows = await conn.QueryAsync<(string Code, long N, decimal V)>(new CommandDefinition(
                @"SELECT x.code, COUNT(*), COALESCE(SUM(x.grand_total), 0)
FROM (SELECT btrim(c) AS code, d.grand_total
      FROM doc d, unnest(string_to_array(d.extra->>'promotions', ',')) AS c
      WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
        AND COALESCE(d.extra->>'promotions', '') <> '') x
WHERE x.code <> ''
GROUP BY x.code ORDER BY 2 DESC, 1 LIMIT 8", args, cancellationToken: ct));
            var list = rows.AsList();
            // The receipt share uses the current window's receipt count and falls to 0 when
            // takings failed. Example: 40 promoted receipts out of 200 gives 20.0. Each code's
            // share is relative to promoted receipts only.
            var totalReceipts = now?.Receipts ?? 0;
            return new PosPromotions((int)used, totalReceipts > 0 ? Math.Round((decimal)used * 100 / totalReceipts, 1, MidpointRounding.AwayFromZero) : 0,
                list.Select(r => new PosPromoRow(r.Code, (int)r.N, r.V,
                    used > 0 ? Math.Round((decimal)r.N * 100 / used, 1, MidpointRounding.AwayFromZero) : 0)).ToList());
        });

        var exchanges = await Safe(unavailable, "exchanges", async () =>
        {
            // Counts POS receipts that carry an exchangeRef and are not flagged as rolled back.
            var exchanged = await conn.QuerySingleAsync<(long N, decimal V)>(new CommandDefinition(
                @"SELECT COUNT(*), COALESCE(SUM(d.grand_total), 0) FROM doc d
WHERE d.company_id = @C AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
  AND COALESCE(d.extra->>'exchangeRef', '') <> '' AND COALESCE(d.extra->>'exchangeRolledBack', '') <> 'true'", args, cancellationToken: ct));
            return new PosExchanges((int)exchanged.N, exchanged.V);
        });

        PosAttention? attention = null;
        // The numbers written in the rule text must be kept in step with the 20, 5, 1.5 and 2
        // passed alongside it. The shop-wide rate pools all listed cashiers' events and receipts.
        if (cashierStats is not null)
        {
            var ranked = CashierRisk.Rank(cashierStats, Money);
            var companyPer100 = CashierRisk.Per100(cashierStats.Sum(CashierRisk.Events), cashierStats.Sum(c => c.Receipts));
            attention = new PosAttention(ranked, "A cashier is listed when (1) refunds + cancelled receipts + line voids + manual discounts per 100 receipts are at least 1.5 times the shop average (and there are at least 20 receipts and 5 such events), or (2) the till was short on 2 or more closed shifts. This is a prompt for a conversation, not a finding: a busy returns desk or a training cashier can look like this for good reasons.",
                20, 5, 1.5m, 2, companyPer100);
        }

        var assessment = new List<string>();
        // Only the takings figures are required here; every other section feeds in as 0 or null
        // when it failed.
        if (takings is null || now is null || prior is null)
            assessment.Add("The till figures could not be computed, so there is nothing to assess.");
        else
        {
            // OrderByDescending is stable, so when hours tie on receipts the earliest hour wins.
            // The hour is passed as null when even the busiest hour had no receipts.
            var busiestHour = hourly?.OrderByDescending(h => h.Receipts).FirstOrDefault();
            var topMode = paymentMix?.FirstOrDefault();
            // The busiest-hour share rounds with Math.Round's default midpoint rule instead of the
            // away-from-zero rule used elsewhere. Example: 30 out of 200 receipts gives 15.0.
            assessment.AddRange(PosAssessment.Lines(new PosFigures((int)now.Receipts, now.Takings, (int)prior.Receipts,
                prior.Takings, (int)now.Refunds, now.RefundValue, audit?.Cancellations ?? 0, audit?.Voids ?? 0,
                audit?.Discounts ?? 0, audit?.PriceOverrides ?? 0, cash?.ShiftsClosed ?? 0, cash?.ShortShifts ?? 0,
                cash?.OverShortNet ?? 0, cash?.PaidIn ?? 0, cash?.PaidOut ?? 0, cash?.PaidOutCount ?? 0, topMode?.Mode,
                topMode?.SharePct ?? 0, busiestHour is { Receipts: > 0 } ? busiestHour.Hour : null,
                busiestHour is { Receipts: > 0 } && now.Receipts > 0 ? Math.Round((decimal)busiestHour.Receipts * 100 / now.Receipts, 1) : 0,
                promotions?.ReceiptsWithPromotion ?? 0, promotions?.Rows.FirstOrDefault()?.Code, attention?.Cashiers.Count ?? 0,
                exchanges?.Count ?? 0), currency, decimals));
        }

        // Granularity is returned so the client knows whether trend periods are YYYY-MM or
        // YYYY-MM-DD labels.
        return new PosPerformanceDto(p, currency, decimals, takings, granularity, trend, hourly, terminals, cashiers, paymentMix,
            audit, cash, promotions, exchanges, attention, assessment, unavailable);
    }

    // ----- shared ------------------------------------------------------------------------------

    private sealed class ShrinkRow { public string Reason { get; set; } = ""; public decimal NetLoss { get; set; } public decimal Units { get; set; } public long Docs { get; set; } }
    /// <summary>
    /// Days is the integer difference between the batch expiry and the period end, negative once
    /// expired.
    /// </summary>
    private sealed class BatchRow { public Guid ItemId { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public string Batch { get; set; } = ""; public string Expiry { get; set; } = ""; public int Days { get; set; } public decimal Qty { get; set; } public decimal Value { get; set; } }
    private sealed class NegRow { public Guid ItemId { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public string Warehouse { get; set; } = ""; public decimal Qty { get; set; } }
    private sealed class SaleRow { public Guid? UserId { get; set; } public long Receipts { get; set; } public decimal Takings { get; set; } public long Refunds { get; set; } public decimal RefundValue { get; set; } }
    private sealed class CountRow { public Guid? UserId { get; set; } public long N { get; set; } public decimal Amount { get; set; } }
    private sealed class EventRow { public Guid? UserId { get; set; } public string Kind { get; set; } = ""; public long N { get; set; } public decimal Amount { get; set; } }
    /// <summary>
    /// Keyed by shift opener and terminal; a shift with no opener falls under a null UserId, which
    /// the cashier loop maps to "Unknown cashier".
    /// </summary>
    private sealed class ShiftAgg { public Guid? UserId { get; set; } public string Terminal { get; set; } = ""; public long Shifts { get; set; } public long ShortShifts { get; set; } public decimal OverShort { get; set; } }
    private sealed class NameRow { public Guid Id { get; set; } public string Name { get; set; } = ""; }
    private sealed class TermRow { public string Terminal { get; set; } = ""; public long Receipts { get; set; } public decimal Takings { get; set; } }
    private sealed class HourRow { public int Hour { get; set; } public long N { get; set; } public decimal Total { get; set; } }
    /// <summary>
    /// Filled by hand in Window rather than by Dapper, holding one window's receipts, item quantity
    /// and POS refunds.
    /// </summary>
    private sealed class WindowRow { public long Receipts { get; set; } public decimal Takings { get; set; } public decimal Items { get; set; } public long Refunds { get; set; } public decimal RefundValue { get; set; } }
}
