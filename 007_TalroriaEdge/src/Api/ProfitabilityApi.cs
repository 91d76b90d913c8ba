/*
 * Serves five profitability reports from a PostgreSQL sales fact through Dapper, and returns each
 * one as a minimal-API result. Every endpoint runs in the same order: a feature gate, an
 * owner-analytics check, date validation, a stopwatch, the company id from the request scope, one
 * pooled connection, one or more SQL queries, in-memory shaping, then `Results.Ok`. The grid and
 * the trend endpoint share the static `Dims` table, which supplies the SQL fragments for each
 * grouping. The private row classes are Dapper targets, filled by matching column aliases to
 * property names. `TryDate`, `Iso`, `NullIfBlank` and `D` keep date parsing, parameter formatting
 * and rounding the same across all reports.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// The profitability surface — the gross margin, its two drivers (price and cost), and its write-off
/// (discount). Five endpoints: the item/dimension report (classification grid over the priced sales
/// fact, cost frozen at posting), the customer value report (segments + true profit + at-risk +
/// cohorts), the gross-profit bridge (why it changed, bar by bar), the salesman scorecard (who writes
/// money in, who gives it away, who collects), and the monthly profit trend for one key.
/// </summary>
internal static class ProfitabilityApi
{
    /// <summary>groupBy value → (id column, label, sub-label, join).</summary>
    private static readonly Dictionary<string, (string IdCol, string Label, string Sub, string Join)> Dims =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["item"] = ("f.item_id::text", "concat_ws(' ', i.code, i.name)",
                "concat_ws(' · ', cat.name, br.name)",
                "LEFT JOIN item i ON i.id = f.item_id LEFT JOIN item_category cat ON cat.id = f.category_id LEFT JOIN item_brand br ON br.id = f.brand_id"),
            ["category"] = ("f.category_id::text", "COALESCE(cat.name, 'Uncategorised')", "cat.code",
                "LEFT JOIN item_category cat ON cat.id = f.category_id"),
            ["brand"] = ("f.brand_id::text", "COALESCE(br.name, 'Unbranded')", "br.code",
                "LEFT JOIN item_brand br ON br.id = f.brand_id"),
            ["group"] = ("f.item_group_id::text", "COALESCE(ig.name, 'Ungrouped')", "ig.code",
                "LEFT JOIN item_group ig ON ig.id = f.item_group_id"),
            ["variant"] = ("COALESCE(f.variant_code, '—')", "COALESCE(f.variant_code, 'Unspecified')", "NULL",
                ""),
            ["customer"] = ("f.party_id::text", "COALESCE(p.name, 'Cash customer')", "p.code",
                "LEFT JOIN party p ON p.id = f.party_id"),
            ["salesman"] = ("f.salesman_id::text", "COALESCE(e.name, 'Unassigned')", "e.code",
                "LEFT JOIN employee e ON e.id = f.salesman_id AND NOT e.is_deleted"),
        };

    /// <summary>Sort the grid by.</summary>
    private static readonly Dictionary<string, string> RankBy = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gp"] = "gross_profit",
        ["gppct"] = "gp_pct",
        ["gpperunit"] = "gp_per_unit",
        ["revenue"] = "revenue",
        ["qty"] = "qty",
    };

    /// <summary>
    /// Item Profitability (dimension grid) — the analytical counterpart to Item Sales. Groups the
    /// priced sales fact by the chosen dimension (item / category / brand / group / variant / customer
    /// / salesman), shows GP %, GP per unit, stars (&gt; <c>starPct</c>) and drains (&lt;
    /// <c>drainPct</c>), negative-GP "balance below cost" rows, the full totals row, and the
    /// never-sold stratum (stocked, no invoice in N days, with its tied-up capital) so dead stock is
    /// never hidden. Cost freezes at posting (<c>cost_at_post</c>).
    /// </summary>
    public static async Task<IResult> ProfitabilityAsync(
        ProfitabilityRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before the analytics permission check, and both run before any
        // input is read. A caller without the feature gets the gate result even when the body is
        // missing or invalid.
        var gate = ApiErrors.FeatureGate(ent, Feature.Profitability);
        if (gate is not null) return gate;
        var deny = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Profitability", ct);
        if (deny is not null) return deny;
        if (req is null) return ApiErrors.Validation("request body is required.");
        // `TryDate` accepts only an exact `yyyy-MM-dd` string after trimming, so a null or
        // differently formatted date is rejected here.
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Equal dates are allowed and give a one-day window, because the SQL uses an inclusive
        // `BETWEEN`.
        if (to < from) return ApiErrors.Validation("to must be on or after from.");

        // Grouping defaults to item, and the lookup ignores case, so "Brand" finds the brand
        // entry. The SQL below splices in `dim` fragments taken from the dictionary, never the
        // request string itself.
        var groupBy = (req.GroupBy ?? "item").Trim();
        if (!Dims.TryGetValue(groupBy, out var dim))
            return ApiErrors.Validation($"groupBy '{groupBy}' is not available.");
        // Spaces are removed before lookup, so "gp pct" matches "gppct". An unknown or missing
        // value falls back to ordering by gross profit. The result only drives the in-memory sort
        // switch below.
        var order = RankBy.TryGetValue((req.RankBy ?? "gp").Replace(" ", ""), out var ob)
            ? ob : "gross_profit";

        // The elapsed time from here until just before the response is returned as `Ms`.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // `MIN` around the label columns only picks one value for expressions that are not in
        // `GROUP BY`. `HAVING` drops groups whose quantity, revenue and cost each sum to zero,
        // such as a sale cancelled out by its return. A null `@Branch` disables the branch filter.
        var sql = $"""
            SELECT {dim.IdCol} AS Key,
                   MIN({dim.Label}) AS Label,
                   MIN({dim.Sub}) AS SubLabel,
                   SUM(f.qty) AS Qty,
                   SUM(f.net_amount) AS Revenue,
                   SUM(f.cost_amount) AS Cost,
                   SUM(f.gross_profit) AS GrossProfit
            FROM fact_sales_line f
            {dim.Join}
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted
              AND f.doc_date BETWEEN @From::date AND @To::date
              AND (@IncludeReturns OR NOT f.is_return)
              AND (@Branch IS NULL OR f.branch_id = @Branch::uuid)
            GROUP BY {dim.IdCol}
            HAVING SUM(f.qty) <> 0 OR SUM(f.net_amount) <> 0 OR SUM(f.cost_amount) <> 0
            """;
        // The anonymous object's property names bind to the `@` parameters. Dates are passed as
        // ISO strings and cast to `date` inside the SQL.
        var rows = (await conn.QueryAsync<ProfitAgg>(new CommandDefinition(sql,
                new
                {
                    CompanyId = companyId,
                    From = Iso(from),
                    To = Iso(to),
                    req.IncludeReturns,
                    Branch = NullIfBlank(req.Branch),
                }, cancellationToken: ct))).AsList();

        // The total is taken over every grouped row before the show filter or Top N cap.
        // `ContributionPct` is therefore a share of the whole result: rows with GP 300 and 700
        // give 30% and 70%. A negative-GP row lowers the total, so other shares can exceed 100.
        var totalGp = rows.Sum(r => r.GrossProfit);
        var shaped = rows
            .Select(a =>
            {
                // GP % is rounded before it is classified, so thresholds compare 2-decimal values.
                // Revenue 1000 and GP 250 give 25.00; with `StarPct` 20 that row is a Star.
                // Negative GP is tested first, so a below-cost row is never labelled Drain. A
                // zero-revenue row gets 0% and becomes a Drain whenever `DrainPct` is above zero.
                var gpPct = a.Revenue != 0 ? MoneyMath.Round2(a.GrossProfit / a.Revenue * 100m) : 0m;
                var cls = a.GrossProfit < 0 ? "BelowCost"
                    : gpPct > req.StarPct ? "Star"
                    : gpPct < req.DrainPct ? "Drain" : "Core";
                // A null key or label shows as "—". Per-unit averages fall back to 0 when net
                // quantity is zero, which avoids dividing by zero.
                return new ProfitRow(a.Key ?? "—", a.Label ?? "—", NullIfBlank(a.SubLabel),
                    Qty: MoneyMath.Round2(a.Qty),
                    AvgSell: a.Qty != 0 ? MoneyMath.Round2(a.Revenue / a.Qty) : 0m,
                    AvgCost: a.Qty != 0 ? MoneyMath.Round2(a.Cost / a.Qty) : 0m,
                    Revenue: MoneyMath.Round2(a.Revenue),
                    Cost: MoneyMath.Round2(a.Cost),
                    GrossProfit: MoneyMath.Round2(a.GrossProfit),
                    GpPct: gpPct,
                    GpPerUnit: a.Qty != 0 ? MoneyMath.Round2(a.GrossProfit / a.Qty) : 0m,
                    ContributionPct: totalGp != 0
                        ? MoneyMath.Round2(a.GrossProfit / totalGp * 100m) : 0m,
                    Classification: cls);
            })
            .ToList();

        // The show filter picks the table's rows (stars / drains / balance-below-cost / all)…
        var filtered = (req.Show ?? "all").Trim().ToLowerInvariant() switch
        {
            "stars" => shaped.Where(r => r.Classification == "Star").ToList(),
            "drains" => shaped.Where(r => r.Classification == "Drain").ToList(),
            "belowcost" => shaped.Where(r => r.Classification == "BelowCost").ToList(),
            _ => shaped,
        };
        // …then the rank-by sort and the optional Top N cap.
        filtered = order switch
        {
            "gp_pct" => filtered.OrderByDescending(r => r.GpPct).ToList(),
            "gp_per_unit" => filtered.OrderByDescending(r => r.GpPerUnit).ToList(),
            "revenue" => filtered.OrderByDescending(r => r.Revenue).ToList(),
            "qty" => filtered.OrderByDescending(r => r.Qty).ToList(),
            _ => filtered.OrderByDescending(r => r.GrossProfit).ToList(),
        };
        // The cap is applied after sorting, so it keeps the top N by the chosen measure. A null,
        // zero or negative `TopN` leaves the list uncapped.
        if (req.TopN.HasValue && req.TopN > 0) filtered = filtered.Take(req.TopN.Value).ToList();

        // The never-sold stratum — stocked but out of demand. Item grouping only (other groupings
        // are not items), joined to the stock ledger for the capital tied up.
        var stocked = 0;
        // `never` feeds only the KPI block and never adds rows to the grid.
        NeverSold never;
        // This comparison ignores case, as the `Dims` lookup does, so "Item" also enables the
        // item-only figures.
        var byItem = groupBy.Equals("item", StringComparison.OrdinalIgnoreCase);
        if (byItem)
        {
            // Counts every active, non-deleted item of the company, whatever the date window.
            stocked = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM item WHERE company_id = @CompanyId AND is_active AND NOT is_deleted",
                new { CompanyId = companyId }, cancellationToken: ct));

            // An item counts as never sold when it has no non-deleted sales line dated after `To`
            // minus `Days`. With `Days` 30, sales from the 30 days ending at `To` exclude the
            // item. There is no upper bound, so sales after `To` exclude it too. The lateral
            // subquery sums every ledger `value_delta` for the item, and `ON true` keeps items
            // with no ledger rows at a capital of 0.
            var neverSql = """
                SELECT COUNT(*) AS Count, COALESCE(SUM(s.value), 0) AS Capital
                FROM item it
                LEFT JOIN LATERAL (
                    SELECT COALESCE(SUM(sl.value_delta), 0) AS value
                    FROM stock_ledger sl WHERE sl.item_id = it.id AND NOT sl.is_deleted) s ON true
                WHERE it.company_id = @CompanyId AND it.is_active AND NOT it.is_deleted
                  AND NOT EXISTS (
                    SELECT 1 FROM fact_sales_line f
                    WHERE f.item_id = it.id AND NOT f.is_deleted
                      AND f.doc_date > (@To::date - @Days::int))
                """;
            // An aggregate with no `GROUP BY` always returns exactly one row, which is what
            // `QuerySingleAsync` expects.
            never = await conn.QuerySingleAsync<NeverSold>(new CommandDefinition(neverSql,
                new { CompanyId = companyId, To = Iso(to), Days = req.NeverSoldDays }, cancellationToken: ct));
        }
        else
        {
            // Non-item groupings report zero never-sold count and capital.
            never = new NeverSold();
        }

        // KPIs use `shaped`, not `filtered`, so the show filter and Top N change the table but not
        // the KPI cards.
        var stars = shaped.Where(r => r.Classification == "Star").ToList();
        // Below-cost rows count as drains in the KPI, so DrainGp includes their negative GP.
        var drains = shaped.Where(r => r.Classification is "Drain" or "BelowCost").ToList();
        // `ItemsSold` is the number of grouped rows, so under a non-item grouping it counts
        // customers, brands and so on.
        var kpis = new ProfitKpis(
            ItemsSold: shaped.Count,
            ItemsStocked: stocked,
            StarCount: stars.Count,
            StarGpSharePct: totalGp != 0
                ? MoneyMath.Round2(stars.Sum(r => r.GrossProfit) / totalGp * 100m) : 0m,
            DrainCount: drains.Count,
            DrainGp: MoneyMath.Round2(drains.Sum(r => r.GrossProfit)),
            NeverSoldCount: never.Count,
            NeverSoldCapital: MoneyMath.Round2(never.Capital));

        // Totals sum the rows actually shown, after the show filter and cap, unlike the KPIs. They
        // add values that were already rounded.
        var tq = filtered.Sum(r => r.Qty);
        var tr = filtered.Sum(r => r.Revenue);
        var tc = filtered.Sum(r => r.Cost);
        var tg = filtered.Sum(r => r.GrossProfit);
        // Per-unit averages and GP per unit are left at 0 in the totals row. Contribution is fixed
        // at 100 even when the rows are filtered. GP % is recomputed from the summed revenue and
        // GP, not averaged across rows.
        var totals = new ProfitRow("TOTAL", $"TOTAL — {filtered.Count} {(byItem ? "items" : "rows")}",
            null, MoneyMath.Round2(tq), 0m, 0m, MoneyMath.Round2(tr), MoneyMath.Round2(tc),
            MoneyMath.Round2(tg), tr != 0 ? MoneyMath.Round2(tg / tr * 100m) : 0m, 0m, 100m, "");

        sw.Stop();
        // `[.. filtered]` spreads the list into the result's collection type.
        return Results.Ok(new ProfitabilityResult(
            Title: byItem ? "Item Profitability" : $"Profitability — by {groupBy}",
            Crumb: byItem ? "Reports ▸ Profit ▸ Item-wise" : "Reports ▸ Profit",
            GroupBy: groupBy,
            Kpis: kpis,
            Rows: [.. filtered],
            Totals: totals,
            RowCount: filtered.Count,
            Ms: sw.ElapsedMilliseconds,
            Note: $"cost frozen at posting (cost_at_post) · Star > {req.StarPct}% · Drain < {req.DrainPct}%"));
    }

    /// <summary>
    /// Customer Profitability — <c>CUSTOMER_PROFITABILITY</c>. Takes the customer aggregates of the
    /// priced sales fact and adds the calendar figures from the GL: average pay days (settled
    /// invoices, days from invoice to covering settlement), from which true profit is gross profit
    /// net of the cost of the credit lent — <c>gross_profit − revenue × pay days / 365 ×
    /// cost-of-capital %</c>. Segments by recency and order-count thresholds, at-risk = last order
    /// older than N days, and acquisition-year cohorts.
    /// </summary>
    public static async Task<IResult> CustomerProfitAsync(
        CustomerProfitRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same gate-then-permission order as the grid. This endpoint does not null-check the body
        // before reading its dates.
        var gate = ApiErrors.FeatureGate(ent, Feature.Profitability);
        if (gate is not null) return gate;
        var deny = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Customer profitability", ct);
        if (deny is not null) return deny;
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // A percentage per annum, for example 12 for 12%. It is used unchanged in the
        // cost-of-credit formula and echoed in the KPIs and note.
        var rate = req.CostOfCapitalPct;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        // One parameter object serves both queries below, and the SQL references parameters by
        // name.
        var args = new { CompanyId = companyId, From = Iso(from), To = Iso(to), req.IncludeReturns };
        await using var conn = await db.OpenConnectionAsync(ct);

        // Per-customer sales aggregates (cost frozen at posting, same as the item grid).
        const string salesSql = """
            SELECT f.party_id::text AS PartyId,
                   MIN(COALESCE(p.code, '')) AS Code,
                   MIN(COALESCE(p.name, 'Cash customer')) AS Name,
                   MIN(e.name) AS Salesman,
                   SUM(f.net_amount) AS Revenue,
                   SUM(f.gross_profit) AS GrossProfit,
                   COUNT(DISTINCT f.doc_id) AS Orders,
                   MAX(f.doc_date) AS LastOrder,
                   MIN(f.doc_date) AS FirstOrder
            FROM fact_sales_line f
            LEFT JOIN party p ON p.id = f.party_id
            LEFT JOIN employee e ON e.id = f.salesman_id AND NOT e.is_deleted
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted
              AND f.doc_date BETWEEN @From::date AND @To::date
              AND (@IncludeReturns OR NOT f.is_return)
            GROUP BY f.party_id
            HAVING SUM(f.net_amount) <> 0 OR SUM(f.gross_profit) <> 0
            """;
        // Sales lines with no customer form a single group with a null `PartyId`, labelled "Cash
        // customer". `Orders` counts distinct documents, not lines.
        var facts = (await conn.QueryAsync<CustAgg>(new CommandDefinition(salesSql, args,
            cancellationToken: ct))).AsList();

        // Average pay days per customer from settlement utilization: only invoices COVERED by
        // settlements count (coverage = applied ≥ face); the pay date is the latest settlement's date.
        const string payDaysSql = """
            WITH ar AS (
              SELECT id FROM account
              WHERE company_id = @CompanyId AND account_type = 'Receivable'
                AND NOT is_group AND NOT is_deleted ORDER BY code LIMIT 1),
            inv AS (
              SELECT d.id, d.party_id, d.doc_date, COALESCE(d.fx_rate,1) AS fx, d.grand_total AS face
              FROM doc d
              WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI','POS')
                AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
                AND d.doc_date BETWEEN @From::date AND @To::date),
            knock AS (
              SELECT g.against_doc_id AS inv_id, SUM(g.credit - g.debit) AS applied,
                     MAX(sd.doc_date) AS last_settle
              FROM gl_entry g
              JOIN ar ON ar.id = g.account_id
              JOIN doc sd ON sd.id = g.doc_id AND NOT sd.is_deleted
              JOIN inv ON inv.id = g.against_doc_id
              WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              GROUP BY g.against_doc_id)
            SELECT i.party_id::text AS PartyId,
                   COALESCE(ROUND(AVG(k.last_settle - i.doc_date)
                            FILTER (WHERE k.applied >= i.face * i.fx - 0.005)), 0)::int AS AvgPayDays
            FROM inv i LEFT JOIN knock k ON k.inv_id = i.id
            GROUP BY i.party_id
            """;
        // A null party id becomes the key "", matching the "" that shaping uses for the
        // cash-customer row. Each party, including null, is one group, so the keys are unique.
        var payDays = (await conn.QueryAsync<PayDaysRow>(new CommandDefinition(payDaysSql, args,
                cancellationToken: ct)))
            .ToDictionary(r => r.PartyId ?? "", r => r.AvgPayDays, StringComparer.Ordinal);

        // Shape per-customer rows.
        var avgGpPct = facts.Sum(f => f.Revenue) != 0
            ? MoneyMath.Round2(facts.Sum(f => f.GrossProfit) / facts.Sum(f => f.Revenue) * 100m) : 0m;
        // Pay-day averages and cost of credit are computed per customer here, and the list is then
        // sorted and capped.
        var rows = facts.Select(a =>
            {
                // `days` stays 0 when the customer has no pay-day entry, which makes capital tied
                // and cost of credit zero. Revenue 365,000 at 30 days gives 30,000 tied; at a rate
                // of 12 that costs 3,600; GP 50,000 then leaves a true profit of 46,400.
                var gpPct = a.Revenue != 0 ? MoneyMath.Round2(a.GrossProfit / a.Revenue * 100m) : 0m;
                payDays.TryGetValue(a.PartyId ?? "", out var days);
                var outstanding = MoneyMath.Round2(a.Revenue * days / 365m);
                var cost = MoneyMath.Round2(outstanding * rate / 100m);
                // Verdicts compare the customer's GP % with the revenue-weighted portfolio GP %.
                // With a portfolio average of 20: 22% is Grow, 15% is Watch (at least 12), 10% is
                // Renegotiate. Any negative-GP customer is Drop, whatever its percentage.
                var verdict = a.GrossProfit < 0 ? "Drop"
                    : gpPct >= avgGpPct ? "Grow"
                    : gpPct >= avgGpPct * 0.6m ? "Watch"
                    : "Renegotiate";
                // A null code becomes "", a null name becomes "—", and a blank salesman becomes
                // null.
                return new CustomerProfitRow(a.PartyId ?? "", a.Code ?? "", a.Name ?? "—",
                    NullIfBlank(a.Salesman),
                    Revenue: MoneyMath.Round2(a.Revenue),
                    GrossProfit: MoneyMath.Round2(a.GrossProfit),
                    GpPct: gpPct,
                    AvgPayDays: days,
                    CapitalTied: outstanding,
                    CostOfCredit: cost,
                    TrueProfit: MoneyMath.Round2(a.GrossProfit - cost),
                    Action: verdict);
            })
            .OrderByDescending(r => r.Revenue)
            .Take(Math.Max(req.TopN, 1))
            .ToArray();

        // KPI: contribution of the top five by profit to total profit.
        var totalGp = facts.Sum(f => f.GrossProfit);
        // The top five are taken from the revenue-capped rows but divided by GP over all
        // customers. A `TopN` below five leaves fewer than five rows to sum.
        var top5 = rows.OrderByDescending(r => r.GrossProfit).Take(5).Sum(r => r.GrossProfit);
        // A customer is at risk when its last order falls strictly before `to` minus `AtRiskDays`.
        // With `to` on day 100 and 60 days, the cutoff is day 40: a last order on day 39 is at
        // risk, day 40 is not. Only customers with sales in the window can appear.
        var cutoff = to.AddDays(-req.AtRiskDays);
        // The registered count comes from the party master, covering active customers and parties
        // of both kinds, and ignores the date window.
        var activeCount = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
            SELECT COUNT(*) FROM party
            WHERE company_id = @CompanyId AND kind IN ('CUSTOMER','BOTH') AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId }, cancellationToken: ct));
        // `DateOnly.FromDateTime` drops any time part before the comparison.
        var atRisk = facts.Where(f => f.LastOrder is { } d && DateOnly.FromDateTime(d) < cutoff).ToList();
        // Min and max GP % skip zero-revenue rows and come from the capped rows only.
        var gpPcts = rows.Where(r => r.Revenue != 0).Select(r => r.GpPct).ToList();
        var kpis = new CustomerProfitKpis(
            ActiveCustomers: facts.Count,
            RegisteredCustomers: activeCount,
            Top5GpSharePct: totalGp != 0 ? MoneyMath.Round2(top5 / totalGp * 100m) : 0m,
            AvgGpPct: avgGpPct,
            GpPctMin: gpPcts.Count > 0 ? gpPcts.Min() : 0m,
            GpPctMax: gpPcts.Count > 0 ? gpPcts.Max() : 0m,
            CostOfCredit: MoneyMath.Round2(rows.Sum(r => r.CostOfCredit)),
            CostOfCapitalPct: rate,
            AtRiskCount: atRisk.Count,
            AtRiskGp: MoneyMath.Round2(atRisk.Sum(f => f.GrossProfit)));

        // Segments over the window: days since last order (as of the window end) and order count.
        var asOf = to;
        // Recency is measured from the window end, not from today. A missing last order scores
        // 9999, which places the customer in Lost.
        int DaysSince(CustAgg a) => a.LastOrder is { } d
            ? asOf.DayNumber - DateOnly.FromDateTime(d).DayNumber : 9999;
        // Sorts order counts ascending and takes index `Count / 2`. For counts 1, 2, 5, 9 that is
        // index 2, so the median is 5: the upper middle value when the count is even.
        var medianOrders = facts.Count > 0
            ? facts.OrderBy(f => f.Orders).ElementAt(facts.Count / 2).Orders : 0;
        // Segments are computed over every customer aggregate, not only the capped rows.
        RfmSegmentRow Seg(string name, Func<CustAgg, bool> pick, string play)
        {
            var members = facts.Where(pick).ToList();
            return new RfmSegmentRow(name, members.Count,
                MoneyMath.Round2(members.Sum(x => x.Revenue)),
                MoneyMath.Round2(members.Sum(x => x.GrossProfit)), play);
        }
        // The rules are not exclusive. A customer within 30 days but below the median matches
        // Loyal only. A customer at 31–60 days at or above the median matches no segment. Segment
        // totals therefore need not add up to the customer count.
        var segments = new[]
        {
            // Corner splits: recency ≤30 with orders at/above the median = Champions, ≤60 with
            // fewer orders = Loyal; 61–90 days = Slipping; >90 days = Lost.
            Seg("Champions", f => DaysSince(f) <= 30 && f.Orders >= medianOrders, "Protect · early access"),
            Seg("Loyal", f => DaysSince(f) <= 60 && f.Orders < medianOrders, "Upsell packs"),
            Seg("Slipping", f => DaysSince(f) is > 60 and <= 90, "Call this week"),
            Seg("Lost (90d+)", f => DaysSince(f) > 90, "Win-back offer"),
        };

        // Cohorts: acquisition year → customers, revenue, profit %, repeat rate.
        var cohorts = facts.Where(f => f.FirstOrder is not null)
            .GroupBy(f => f.FirstOrder!.Value.Year)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Cohorts group by the year of each customer's earliest order inside the window,
                // so the year depends on the chosen `from`.
                var rev = g.Sum(x => x.Revenue);
                var gp = g.Sum(x => x.GrossProfit);
                // A customer counts as repeat with more than one distinct order. 1 repeat out of 4
                // customers gives 25.00.
                var repeat = g.Count(x => x.Orders > 1);
                return new CohortRow($"Acquired {g.Key}", g.Count(),
                    MoneyMath.Round2(rev),
                    rev != 0 ? MoneyMath.Round2(gp / rev * 100m) : 0m,
                    g.Any() ? MoneyMath.Round2(repeat * 100m / g.Count()) : 0m);
            }).ToArray();

        // Rows, segments and cohorts all come from the same aggregates, so they describe one
        // window.
        sw.Stop();
        return Results.Ok(new CustomerProfitResult(
            "Customer Profitability & Value",
            "Reports ▸ Profit ▸ Customer-wise",
            kpis, [.. rows], segments, cohorts,
            RowCount: rows.Length,
            Ms: sw.ElapsedMilliseconds,
            Note: $"true profit = GP − capital tied × {rate}% p.a. · pay days from settled invoices"));
    }

    /// <summary>
    /// Gross-Profit Bridge — the movement analysis. Per-item sales in a prior window and the current
    /// window; the change is split into volume, mix, price, discount and cost-inflation bars that
    /// reconcile by construction (the residual must be ~0), with the largest driver, the largest drag
    /// and a one-line narrative.
    /// </summary>
    public static async Task<IResult> GpBridgeAsync(
        GpBridgeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same gate-then-permission order as the other reports.
        var gate = ApiErrors.FeatureGate(ent, Feature.Profitability);
        if (gate is not null) return gate;
        var deny = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Gross profit bridge", ct);
        if (deny is not null) return deny;
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        if (to < from) return ApiErrors.Validation("to must be on or after from.");

        // Prior window: explicit if given, else the immediately preceding period of equal length.
        DateOnly priorFrom, priorTo;
        // Both prior dates must parse for the explicit window to be used. If either is missing or
        // malformed, the equal-length default applies.
        if (TryDate(req.PriorFrom, out var pf) && TryDate(req.PriorTo, out var pt))
        {
            priorFrom = pf;
            priorTo = pt;
        }
        else
        {
            // Inclusive day count. A current window of days 11–20 gives 10 days, so the prior
            // window is days 1–10.
            var days = to.DayNumber - from.DayNumber + 1;
            priorTo = from.AddDays(-1);
            priorFrom = priorTo.AddDays(-(days - 1));
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Captures the connection, company id and branch. Item lines without an item id collapse
        // into one "unmapped" key. There is no returns filter, so returns are always included.
        // Gross, discount, net and cost stay separate for the bar split.
        async Task<Dictionary<string, GpBridge.Side>> WindowAsync(DateOnly a, DateOnly b)
        {
            const string sql = """
                SELECT COALESCE(f.item_id::text, 'unmapped') AS Key,
                       SUM(f.qty) AS Qty, SUM(f.gross_amount) AS Gross,
                       SUM(f.discount_amount) AS Discount, SUM(f.net_amount) AS Net,
                       SUM(f.cost_amount) AS Cost
                FROM fact_sales_line f
                WHERE f.company_id = @CompanyId AND NOT f.is_deleted
                  AND f.doc_date BETWEEN @From::date AND @To::date
                  AND (@Branch IS NULL OR f.branch_id = @Branch::uuid)
                GROUP BY f.item_id
                """;
            var rows = await conn.QueryAsync<BridgeAgg>(new CommandDefinition(sql,
                new { CompanyId = companyId, From = Iso(a), To = Iso(b), Branch = NullIfBlank(req.Branch) },
                cancellationToken: ct));
            return rows.ToDictionary(r => r.Key ?? "unmapped",
                r => new GpBridge.Side(r.Qty, r.Gross, r.Discount, r.Net, r.Cost),
                StringComparer.Ordinal);
        }

        // The two windows are awaited one after the other, because a single Npgsql connection
        // cannot run commands concurrently.
        var prior = await WindowAsync(priorFrom, priorTo);
        var current = await WindowAsync(from, to);
        // The bars, residual, prior GP, current GP and change returned here are all read from this
        // result.
        var bridge = GpBridge.Build(prior, current);

        // The bar order also breaks ties: the sorts below are stable, so among equal amounts the
        // earlier bar wins.
        var bars = new[]
        {
            new GpBridgeBar("volume", "Volume", bridge.Volume, "sold more or fewer units at the prior margin"),
            new GpBridgeBar("mix", "Mix", bridge.Mix, "growth skewed toward richer or thinner lines"),
            new GpBridgeBar("price", "Price", bridge.Price, "list price moved"),
            new GpBridgeBar("discount", "Discount", bridge.Discount, "discount per unit deepened or eased"),
            new GpBridgeBar("cost", "Cost inflation", bridge.CostInflation, "purchase cost per unit moved"),
        };
        // Only positive bars can be the best and only negative bars the worst, so zero bars are
        // neither. Both are null when no bar qualifies.
        var best = bars.Where(b => b.Amount > 0).OrderByDescending(b => b.Amount).FirstOrDefault();
        var worst = bars.Where(b => b.Amount < 0).OrderBy(b => b.Amount).FirstOrDefault();
        // The residual as a percentage of absolute prior GP. A residual of 0.40 against a prior GP
        // of 2,000 gives 0.02. A zero prior GP reports 0.
        var residualPct = bridge.PriorGp != 0
            ? MoneyMath.Round2(Math.Abs(bridge.Residual) / Math.Abs(bridge.PriorGp) * 100m) : 0m;
        // With a worst bar of Discount at −1,200 and a best of Volume at 800, the text reads:
        // "Discount cost 1,200 this period, partly offset by Volume at +800. Recovering discount
        // …". `N0` formats with the current thread culture.
        var narrative = worst is null
            ? best is null
                ? "Gross profit is unchanged between the two periods."
                : $"{best.Label} added {best.Amount:N0} — the largest single driver of the improvement."
            : $"{worst.Label} cost {Math.Abs(worst.Amount):N0} this period"
              + (best is not null ? $", partly offset by {best.Label} at +{best.Amount:N0}" : "")
              + $". Recovering {worst.Label.ToLowerInvariant()} to the prior level is worth {Math.Abs(worst.Amount):N0}.";

        // The response also echoes the prior window it used, so a defaulted window is visible to
        // the caller.
        sw.Stop();
        // The reconciled flag is true when the residual is under half a cent in absolute value.
        return Results.Ok(new GpBridgeResult(
            "Gross profit bridge", "Reports ▸ Profit ▸ Bridge",
            bridge.PriorGp, bridge.CurrentGp, bridge.Change, bars, bridge.Residual, residualPct,
            Math.Abs(bridge.Residual) < 0.005m,
            best?.Label ?? "—", worst?.Label ?? "—", narrative, sw.ElapsedMilliseconds,
            $"prior window {Iso(priorFrom)} → {Iso(priorTo)} · bars reconcile by construction"));
    }

    /// <summary>
    /// Salesman Scorecard — the people view. Per salesman: revenue and gross profit (GP % weighted),
    /// discount %, the discount leakage on sales above the policy cap, the collection picture
    /// (billed-side collect %), average pay days, and orders — flagged when leakage exceeds the
    /// chosen amount. Also the largest above-cap invoices and target attainment.
    /// </summary>
    public static async Task<IResult> SalesmanScorecardAsync(
        SalesmanScorecardRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same gate-then-permission order as the other reports.
        var gate = ApiErrors.FeatureGate(ent, Feature.Profitability);
        if (gate is not null) return gate;
        var deny = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Salesman scorecard", ct);
        if (deny is not null) return deny;
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // All five queries below run on this one connection, in sequence.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        var args = new { CompanyId = companyId, From = Iso(from), To = Iso(to), req.IncludeReturns };
        await using var conn = await db.OpenConnectionAsync(ct);

        // Lines with no salesman group under the id "—". `Orders` excludes return and reversal
        // documents even when `IncludeReturns` lets their amounts into revenue. `Leakage` sums the
        // stored excess-discount amount.
        const string salesSql = """
            SELECT COALESCE(f.salesman_id::text, '—') AS SalesmanId,
                   MIN(COALESCE(e.code, '')) AS Code,
                   MIN(COALESCE(e.name, 'Unassigned')) AS Name,
                   SUM(f.net_amount) AS Revenue,
                   SUM(f.gross_profit) AS GrossProfit,
                   SUM(f.gross_amount) AS Gross,
                   SUM(f.discount_amount) AS Discount,
                   SUM(f.discount_excess_amount) AS Leakage,
                   COUNT(DISTINCT f.doc_id) FILTER (WHERE NOT f.is_return AND NOT f.is_reversal) AS Orders
            FROM fact_sales_line f
            LEFT JOIN employee e ON e.id = f.salesman_id AND NOT e.is_deleted
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted
              AND f.doc_date BETWEEN @From::date AND @To::date
              AND (@IncludeReturns OR NOT f.is_return)
            GROUP BY f.salesman_id
            HAVING SUM(f.net_amount) <> 0 OR SUM(f.gross_profit) <> 0
            """;
        // `facts` drives the row list, so a salesman with billing but no qualifying sales lines
        // gets no row.
        var facts = (await conn.QueryAsync<SalesAgg>(new CommandDefinition(salesSql, args,
            cancellationToken: ct))).AsList();

        // Collection %: payments tendered on the invoice plus settlements knocked against it later
        // (attributed through the invoice the settlement knocks), over the billed amount.
        const string collectSql = """
            WITH ar AS (
              SELECT id FROM account WHERE company_id = @CompanyId AND account_type = 'Receivable'
                AND NOT is_group AND NOT is_deleted ORDER BY code LIMIT 1),
            inv AS (
              SELECT d.id, d.salesman_id, COALESCE(d.fx_rate,1) AS fx, d.grand_total AS face
              FROM doc d
              WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI','POS')
                AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
                AND d.doc_date BETWEEN @From::date AND @To::date),
            tender AS (
              SELECT i.salesman_id, SUM(dp.amount * i.fx) AS amt
              FROM doc_payment dp JOIN inv i ON i.id = dp.doc_id
              WHERE NOT dp.is_deleted AND dp.mode <> 'CREDIT'
              GROUP BY i.salesman_id),
            knock AS (
              SELECT i.salesman_id, SUM(g.credit - g.debit) AS amt
              FROM gl_entry g JOIN ar ON ar.id = g.account_id
              JOIN inv i ON i.id = g.against_doc_id
              WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              GROUP BY i.salesman_id),
            billed AS (SELECT salesman_id, SUM(face * fx) AS amt FROM inv GROUP BY salesman_id)
            SELECT COALESCE(b.salesman_id::text, '—') AS SalesmanId,
                   COALESCE(b.amt, 0) AS Billed,
                   COALESCE(t.amt, 0) + COALESCE(k.amt, 0) AS Collected
            FROM billed b
            LEFT JOIN tender t ON t.salesman_id IS NOT DISTINCT FROM b.salesman_id
            LEFT JOIN knock k ON k.salesman_id IS NOT DISTINCT FROM b.salesman_id
            """;
        // The query starts from billed invoices, so only salesmen with submitted or amended
        // invoices in the window have an entry. `IS NOT DISTINCT FROM` lets the null-salesman
        // group join its own tender and knock sums. Collected adds non-credit tender on the
        // invoice to receivable credits minus debits against it, both in base currency via `fx`.
        var collect = (await conn.QueryAsync<CollectRow>(new CommandDefinition(collectSql, args,
                cancellationToken: ct)))
            .ToDictionary(r => r.SalesmanId ?? "—", r => r, StringComparer.Ordinal);

        // The same coverage rule as the customer pay days, grouped by salesman. The id is aliased
        // `PartyId` so the `PayDaysRow` class can be reused.
        const string payDaysSql = """
            WITH ar AS (
              SELECT id FROM account WHERE company_id = @CompanyId AND account_type = 'Receivable'
                AND NOT is_group AND NOT is_deleted ORDER BY code LIMIT 1),
            inv AS (
              SELECT d.id, d.salesman_id, d.doc_date, COALESCE(d.fx_rate,1) AS fx, d.grand_total AS face FROM doc d
              WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI','POS')
                AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
                AND d.doc_date BETWEEN @From::date AND @To::date),
            knock AS (
              SELECT g.against_doc_id AS inv_id, SUM(g.credit - g.debit) AS applied,
                     MAX(sd.doc_date) AS last_settle
              FROM gl_entry g JOIN ar ON ar.id = g.account_id
              JOIN doc sd ON sd.id = g.doc_id AND NOT sd.is_deleted
              JOIN inv ON inv.id = g.against_doc_id
              WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              GROUP BY g.against_doc_id)
            SELECT COALESCE(i.salesman_id::text, '—') AS PartyId,
                   COALESCE(ROUND(AVG(k.last_settle - i.doc_date)
                            FILTER (WHERE k.applied >= i.face * i.fx - 0.005)), 0)::int AS AvgPayDays
            FROM inv i LEFT JOIN knock k ON k.inv_id = i.id
            GROUP BY i.salesman_id
            """;
        // The key falls back to "—", matching the salesman ids used in the other lookups.
        var payDays = (await conn.QueryAsync<PayDaysRow>(new CommandDefinition(payDaysSql, args,
                cancellationToken: ct)))
            .ToDictionary(r => r.PartyId ?? "—", r => r.AvgPayDays, StringComparer.Ordinal);

        // Each salesman's row joins the three lookups by the same id text.
        var rows = facts.Select(a =>
            {
                // The id matches the "—" fallback used by both lookups, so the unassigned group
                // finds its collection and pay-day figures.
                var id = a.SalesmanId ?? "—";
                var gpPct = a.Revenue != 0 ? MoneyMath.Round2(a.GrossProfit / a.Revenue * 100m) : 0m;
                // Discount % is measured against gross, not net. A gross of 10,000 with 800
                // discount gives 8.00.
                var disc = a.Gross != 0 ? MoneyMath.Round2(a.Discount / a.Gross * 100m) : 0m;
                collect.TryGetValue(id, out var c);
                // `c` is null when the salesman has no billing entry, and the percentage is then
                // 0. Billed 10,000 with 7,500 collected gives 75.00.
                var collPct = c is { Billed: > 0 } ? MoneyMath.Round2(c.Collected / c.Billed * 100m) : 0m;
                // A missing pay-day entry leaves `days` at 0.
                payDays.TryGetValue(id, out var days);
                return new SalesmanRow(id, a.Code ?? "", a.Name ?? "Unassigned",
                    Revenue: MoneyMath.Round2(a.Revenue),
                    GrossProfit: MoneyMath.Round2(a.GrossProfit),
                    GpPct: gpPct,
                    AvgDiscountPct: disc,
                    DiscountLeakage: MoneyMath.Round2(a.Leakage),
                    Orders: a.Orders,
                    CollectionPct: collPct,
                    AvgPayDays: days,
                    Flag: a.Leakage > req.LeakageFlagAed ? "Discount leak" : "On policy");
            })
            .OrderByDescending(r => r.Revenue)
            .ToArray();

        // Totals are summed from the rounded per-salesman rows.
        var totalRevenue = rows.Sum(r => r.Revenue);
        var totalGp = rows.Sum(r => r.GrossProfit);

        // GP % and discount % come from summed amounts, not averaged percentages. Collection %
        // uses every billing entry, including salesmen without a row. Pay days are an unweighted
        // mean of the integer averages, and `Math.Round` rounds a midpoint to even: 10 and 15 give
        // 12.5, which rounds to 12.
        var totals = new SalesmanRow("TOTAL", "", "TOTAL",
            Revenue: MoneyMath.Round2(totalRevenue),
            GrossProfit: MoneyMath.Round2(totalGp),
            GpPct: totalRevenue != 0 ? MoneyMath.Round2(totalGp / totalRevenue * 100m) : 0m,
            AvgDiscountPct: facts.Sum(f => f.Gross) != 0
                ? MoneyMath.Round2(facts.Sum(f => f.Discount) / facts.Sum(f => f.Gross) * 100m) : 0m,
            DiscountLeakage: MoneyMath.Round2(rows.Sum(r => r.DiscountLeakage)),
            Orders: rows.Sum(r => r.Orders),
            CollectionPct: collect.Values.Sum(c => c.Billed) > 0
                ? MoneyMath.Round2(collect.Values.Sum(c => c.Collected) / collect.Values.Sum(c => c.Billed) * 100m) : 0m,
            AvgPayDays: rows.Length != 0 ? (int)Math.Round(rows.Average(r => (double)r.AvgPayDays)) : 0,
            Flag: "");

        // The above-cap invoices behind the leakage alert card.
        const string leakSql = """
            SELECT dc.doc_no AS DocNo,
                   COALESCE(p.name, 'Cash customer') AS Customer,
                   COALESCE(e.name, 'Unassigned') AS Salesman,
                   MAX(f.policy_cap_pct) AS PolicyCapPct,
                   MAX(f.discount_pct) AS GivenPct,
                   SUM(f.discount_excess_amount) AS ExcessAed,
                   MAX(au.full_name) AS ApproverName,
                   bool_or(f.self_approved) AS SelfApproved
            FROM fact_sales_line f
            JOIN doc dc ON dc.id = f.doc_id
            LEFT JOIN party p ON p.id = f.party_id
            LEFT JOIN employee e ON e.id = f.salesman_id AND NOT e.is_deleted
            LEFT JOIN app_user au ON au.id = f.approved_by
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted
              AND f.doc_date BETWEEN @From::date AND @To::date
              AND f.discount_excess_amount <> 0
            GROUP BY dc.doc_no, p.name, e.name
            ORDER BY SUM(f.discount_excess_amount) DESC
            LIMIT 50
            """;
        // At most 50 invoices, largest excess first. Lines group by document number, customer name
        // and salesman name. The cap % and given % are the maxima across lines, and an invoice is
        // self-approved if any of its lines is.
        var leakage = (await conn.QueryAsync<LeakDetail>(new CommandDefinition(leakSql, args,
            cancellationToken: ct))).AsList();

        // Target attainment: sales_target plans joined to actual revenue in the period.
        const string targetSql = """
            SELECT COALESCE(e.name, 'Unassigned') AS Name,
                   COALESCE(SUM(t.revenue_target), 0) AS RevenueTarget,
                   COALESCE(SUM(t.gp_target), 0) AS GpTarget
            FROM sales_target t
            LEFT JOIN employee e ON e.id = t.salesman_id AND NOT e.is_deleted
            WHERE t.company_id = @CompanyId AND NOT t.is_deleted
              AND t.period_month >= to_char(@From::date, 'YYYY-MM')
              AND t.period_month <= to_char(@To::date, 'YYYY-MM')
            GROUP BY e.name
            """;
        // Targets are summed per employee name, not per id.
        var targets = (await conn.QueryAsync<TargetAgg>(new CommandDefinition(targetSql, args,
            cancellationToken: ct))).AsList();
        var targetRows = rows.Select(r =>
        {
            // Targets match rows by name, ignoring case, and the first match wins. The
            // "Unassigned" row picks up targets with no matching employee.
            var t = targets.FirstOrDefault(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase));
            var rt = t?.RevenueTarget ?? 0m;
            var gt = t?.GpTarget ?? 0m;
            // A revenue target of 50,000 against revenue of 40,000 gives 80.00. `HasTarget` is
            // true when either target is non-zero.
            return new TargetRow(r.Name, rt, r.Revenue,
                rt != 0 ? MoneyMath.Round2(r.Revenue / rt * 100m) : 0m,
                gt,
                r.GrossProfit,
                gt != 0 ? MoneyMath.Round2(r.GrossProfit / gt * 100m) : 0m,
                rt != 0 || gt != 0);
        }).ToArray();

        sw.Stop();
        // The leakage total sums only the listed invoices, at most 50, so it can be below the
        // per-salesman leakage total.
        return Results.Ok(new SalesmanScorecardResult(
            "Salesman Scorecard", "Reports ▸ Profit ▸ Salesman",
            rows, totals,
            leakage.Select(l => new LeakageRow(l.DocNo ?? "", l.Customer ?? "", l.Salesman ?? "",
                l.PolicyCapPct.GetValueOrDefault(), l.GivenPct, MoneyMath.Round2(l.ExcessAed),
                l.ApproverName, l.SelfApproved)).ToArray(),
            MoneyMath.Round2(leakage.Sum(l => l.ExcessAed)),
            targetRows,
            targetRows.Any(t => t.HasTarget),
            sw.ElapsedMilliseconds,
            "leakage = discount beyond the poster's cap, frozen at posting · collection counts invoice tender + later receipts"));
    }

    /// <summary>GP trend — <c>PROFIT_TREND</c>: the selected key's quantity, revenue, cost, gross
    /// profit and GP %, one column per month in the window, as a matrix grid.</summary>
    public static async Task<IResult> ProfitTrendAsync(
        ProfitabilityRequest req, string key, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        // Same gate-then-permission order as the other reports.
        var gate = ApiErrors.FeatureGate(ent, Feature.Profitability);
        if (gate is not null) return gate;
        var deny = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Profit trend", ct);
        if (deny is not null) return deny;
        // There is no from-before-to check here. A reversed window yields no month columns,
        // leaving only the Total column.
        if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(req.To, out var to)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Uses the same grouping table as the grid, so a key taken from a grid row selects the
        // same lines.
        var groupBy = (req.GroupBy ?? "item").Trim();
        if (!Dims.TryGetValue(groupBy, out var dim))
            return ApiErrors.Validation($"groupBy '{groupBy}' is not available.");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The placeholders are filled with `Replace` because this is a constant raw string. These
        // are its only braces.
        const string sql = """
            SELECT f.period_month AS MonthKey,
                   SUM(f.qty) AS Qty, SUM(f.net_amount) AS Revenue,
                   SUM(f.cost_amount) AS Cost, SUM(f.gross_profit) AS GrossProfit
            FROM fact_sales_line f
            {0}
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted
              AND f.doc_date BETWEEN @From::date AND @To::date
              AND {1} = @Key
              AND (@IncludeReturns OR NOT f.is_return)
            GROUP BY f.period_month
            ORDER BY f.period_month
            """;
        // `@Key` is compared with the grouping's id expression as text. For item it must be the
        // id's text form. For variant, "—" selects lines with no variant code. Null-id groupings
        // never match, because their id expression is null.
        var raw = sql.Replace("{0}", dim.Join).Replace("{1}", dim.IdCol);
        var trendRows = (await conn.QueryAsync<TrendRow>(new CommandDefinition(raw, new
        {
            CompanyId = companyId, From = Iso(from), To = Iso(to), Key = key, req.IncludeReturns,
        }, cancellationToken: ct))).AsList();

        // Materialise the window month by month so gaps read as gaps, not compressed columns.
        var monthIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var cols = new List<string>();
        // Runs from the first of `from`'s month to the first of `to`'s month, inclusive. A
        // mid-January to early-March window gives three columns. Keys follow the `yyyy-MM` form of
        // `period_month`. Labels show the month name only, so windows over a year repeat labels
        // while the column ids stay distinct.
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= new DateOnly(to.Year, to.Month, 1); m = m.AddMonths(1))
        {
            monthIndex[m.ToString("yyyy-MM", CultureInfo.InvariantCulture)] = cols.Count;
            cols.Add(m.ToString("MMM", CultureInfo.InvariantCulture));
        }
        // One slot per month. Months without sales keep zero in every array.
        var n = cols.Count;
        var qty = new decimal[n];
        var rev = new decimal[n];
        var cost = new decimal[n];
        var gp = new decimal[n];
        // A row whose month key is not in the window map is skipped.
        foreach (var r in trendRows)
            if (monthIndex.TryGetValue(r.MonthKey ?? "", out var i))
            {
                qty[i] = r.Qty;
                rev[i] = r.Revenue;
                cost[i] = r.Cost;
                gp[i] = r.GrossProfit;
            }
        // Every slot gets a value; a month with no revenue shows 0, not null.
        var gpPct = new decimal?[n];
        for (var i = 0; i < n; i++)
            gpPct[i] = rev[i] != 0 ? MoneyMath.Round2(gp[i] / rev[i] * 100m) : 0m;

        // The Total column sums the unrounded arrays and then rounds. Total GP % is computed from
        // those sums.
        var rows = new[]
        {
            new MatrixRow("Qty sold", "sub", 1, D(qty), MoneyMath.Round2(qty.Sum()), "qty"),
            new MatrixRow("Revenue", "sub", 1, D(rev), MoneyMath.Round2(rev.Sum()), "money"),
            new MatrixRow("Cost", "sub", 1, D(cost), MoneyMath.Round2(cost.Sum()), "money"),
            new MatrixRow("Gross Profit", "total", 0, D(gp), MoneyMath.Round2(gp.Sum()), "money"),
            new MatrixRow("GP %", "total", 0, gpPct,
                rev.Sum() != 0 ? MoneyMath.Round2(gp.Sum() / rev.Sum() * 100m) : 0m, "pct"),
        };
        // Every month column carries the whole window's from and to dates, not its own month's
        // bounds.
        var columns = cols.Select((c, i) => new MatrixColumn($"c{i}", c, "period", Iso(from), Iso(to)))
            .Append(new MatrixColumn("total", "Total", "total", Iso(from), Iso(to))).ToArray();
        var keyLabel = trendRows.Count > 0 ? key : key;
        sw.Stop();
        return Results.Ok(new MatrixResult(
            ReportKey: "PROFIT_TREND",
            Title: $"Gross profit by month — {keyLabel}",
            Crumb: "Reports ▸ Profit ▸ Trend",
            Columns: columns,
            Rows: rows,
            Ratios: [],
            Meta: new MatrixMeta(rows.Length, sw.ElapsedMilliseconds, ["cost frozen at posting"],
                Basis: "accrual", Note: $"{groupBy} drill")));
    }

    /// <summary>
    /// Rounds each value to two decimals and widens it to nullable, the cell type the matrix rows
    /// take.
    /// </summary>
    internal static decimal?[] D(decimal[] values) =>
        values.Select(v => (decimal?)MoneyMath.Round2(v)).ToArray();

    /// <summary>
    /// Filled by Dapper from the bridge query; property names must equal the SQL aliases.
    /// </summary>
    private sealed class BridgeAgg
    {
        public string? Key { get; set; }
        public decimal Qty { get; set; }
        public decimal Gross { get; set; }
        public decimal Discount { get; set; }
        public decimal Net { get; set; }
        public decimal Cost { get; set; }
    }

    /// <summary>
    /// Filled by the scorecard sales query. A null salesman id arrives as "—" from the query.
    /// </summary>
    private sealed class SalesAgg
    {
        public string? SalesmanId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public decimal Revenue { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal Gross { get; set; }
        public decimal Discount { get; set; }
        public decimal Leakage { get; set; }
        public int Orders { get; set; }
    }

    /// <summary>
    /// One billing entry per salesman; `Collected` can be compared directly with `Billed`.
    /// </summary>
    private sealed class CollectRow
    {
        public string? SalesmanId { get; set; }
        public decimal Billed { get; set; }
        public decimal Collected { get; set; }
    }

    /// <summary>
    /// The cap % is nullable because a document's lines may have no cap recorded. It is read with
    /// `GetValueOrDefault`, so a missing cap shows as 0.
    /// </summary>
    private sealed class LeakDetail
    {
        public string? DocNo { get; set; }
        public string? Customer { get; set; }
        public string? Salesman { get; set; }
        public decimal? PolicyCapPct { get; set; }
        public decimal GivenPct { get; set; }
        public decimal ExcessAed { get; set; }
        public string? ApproverName { get; set; }
        public bool SelfApproved { get; set; }
    }

    /// <summary>
    /// Keyed by employee name, which is how targets are matched to scorecard rows.
    /// </summary>
    private sealed class TargetAgg
    {
        public string? Name { get; set; }
        public decimal RevenueTarget { get; set; }
        public decimal GpTarget { get; set; }
    }

    /// <summary>
    /// Dates from the `date` columns are read as `DateTime` and converted with
    /// `DateOnly.FromDateTime` wherever they are compared.
    /// </summary>
    private sealed class CustAgg
    {
        public string? PartyId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Salesman { get; set; }
        public decimal Revenue { get; set; }
        public decimal GrossProfit { get; set; }
        public int Orders { get; set; }
        public DateTime? LastOrder { get; set; }
        public DateTime? FirstOrder { get; set; }
    }

    /// <summary>
    /// Shared by the customer and salesman pay-day queries; both alias their id column as
    /// `PartyId`.
    /// </summary>
    private sealed class PayDaysRow
    {
        public string? PartyId { get; set; }
        public int AvgPayDays { get; set; }
    }

    /// <summary>
    /// `MonthKey` must use the `yyyy-MM` form to find its column.
    /// </summary>
    private sealed class TrendRow
    {
        public string? MonthKey { get; set; }
        public decimal Qty { get; set; }
        public decimal Revenue { get; set; }
        public decimal Cost { get; set; }
        public decimal GrossProfit { get; set; }
    }

    /// <summary>
    /// Parses exactly `yyyy-MM-dd` with the invariant culture after trimming. A null input becomes
    /// "" and fails.
    /// </summary>
    private static bool TryDate(string? raw, out DateOnly value) =>
        DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out value);

    /// <summary>
    /// The same invariant format is used for SQL parameters and display strings, so the `::date`
    /// casts in SQL always receive ISO dates.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Filled by the grid query's aliases; `Key`, `Label` and `SubLabel` may be null for unmatched
    /// joins.
    /// </summary>
    private sealed class ProfitAgg
    {
        public string? Key { get; set; }
        public string? Label { get; set; }
        public string? SubLabel { get; set; }
        public decimal Qty { get; set; }
        public decimal Revenue { get; set; }
        public decimal Cost { get; set; }
        public decimal GrossProfit { get; set; }
    }

    /// <summary>
    /// A new instance holds zero count and capital, the values reported for non-item groupings.
    /// </summary>
    private sealed class NeverSold
    {
        public int Count { get; set; }
        public decimal Capital { get; set; }
    }

    private static string? NullIfBlank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
