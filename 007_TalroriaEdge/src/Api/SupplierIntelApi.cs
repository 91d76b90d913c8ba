/*
 * Builds a purchase-side report for one company over a date range: monthly purchase-rate drift per
 * item compared with selling-price drift, a scorecard for the top suppliers by spend, and a list
 * of purchases bought above the cheapest supplier's rate for the same item. The endpoint method
 * checks access and dates, runs five SQL aggregations over one open connection, then shapes the
 * rows in memory. Two private helpers turn grouped rows into a month-indexed rate array and reduce
 * that array to a percentage change. Both depend on the month-key-to-slot map, which is built
 * before any query runs.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api
{
    internal static class SupplierIntelApi
    {
        /// <summary>
        /// Row shape shared by the purchase item-month query and the sales query; the sales query
        /// fills Item with an empty string, so item labels come only from purchase rows.
        /// </summary>
        private sealed class RateRow
        {
            public string? ItemId     { get; set; }
            public string? Item       { get; set; }
            public string? MonthKey   { get; set; }
            public decimal Qty        { get; set; }
            public decimal Value      { get; set; }
        }
        private sealed class SupplierAgg
        {
            public string? PartyId        { get; set; }
            public string? Supplier       { get; set; }
            public decimal Spend          { get; set; }
            public int AvgCreditDays      { get; set; }
        }
        /// <summary>
        /// Per supplier, Total counts goods receipts linked to an order that has an expected date,
        /// and OnTime counts those dated on or before that expected date.
        /// </summary>
        private sealed class OnTimeRow
        {
            public string? PartyId { get; set; }
            public int Total       { get; set; }
            public int OnTime      { get; set; }
        }
        /// <summary>
        /// One row per supplier and item over the whole range, where Rate is summed value divided
        /// by summed quantity.
        /// </summary>
        private sealed class SupplierItemRate
        {
            public string? PartyId { get; set; }
            public string? Supplier{ get; set; }
            public string? ItemId  { get; set; }
            public string? Item    { get; set; }
            public decimal Rate    { get; set; }
            public decimal Qty     { get; set; }
        }

        /// <summary>
        /// Returns an error result at the first failed check, in this order: feature entitlement,
        /// owner analytics access, from date, to date, then range order. Only after all of them
        /// pass does it open a connection.
        /// </summary>
        public static async Task<IResult> SupplierIntelAsync(
            SupplierIntelRequest req, Talroria.Contracts.IEntitlements ent,
            NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        {
            var gate = ApiErrors.FeatureGate(ent, Feature.PurchaseIntel);
            if (gate != null) return gate;
            var guard = await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Supplier intelligence", ct);
            if (guard != null) return guard;
            if (!TryDate(req.From, out var from)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
            if (!TryDate(req.To, out var to))     return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
            if (to < from) return ApiErrors.Validation("to must be on or after from.");

            // Timing starts after validation, so the reported elapsed milliseconds cover the
            // company lookup, all queries and the in-memory shaping.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var companyId = await scope.CompanyIdAsync(ct);
            // Dates are passed as ISO strings and cast with ::date in SQL; Top is clamped so that
            // a zero or negative TopItems still keeps one item.
            var args = new { CompanyId = companyId, From = Iso(from), To = Iso(to), Top = Math.Max(1, req.TopItems) };
            await using var con = await db.OpenConnectionAsync(ct);

            // Column/band list: one slot per month from:to, whatever the span.
            var months = new List<string>();
            // Maps each yyyy-MM key to its slot, and MonthRates uses it to place rows. Labels
            // alone can repeat when the range spans years, but the keys stay distinct.
            var idx = new Dictionary<string, int>(StringComparer.Ordinal);
            // Both bounds are moved to the first of their month, so a range from mid-November to
            // early February yields four slots labelled Nov, Dec, Jan, Feb.
            for (var m = new DateOnly(from.Year, from.Month, 1); m <= new DateOnly(to.Year, to.Month, 1); m = m.AddMonths(1))
            { idx[m.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)] = months.Count; months.Add(m.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)); }
            var n = months.Count;

            // Grain: status IN (SUBMITTED,AMENDED), NOT is_deleted, NOT line.is_deleted, period-bounded,
            // qty <> 0. Rate = qty-weighted net of VAT; FX-folded to base currency.
            const string itemMonthSql = @"SELECT l.item_id::text AS ItemId, concat_ws(' ', i.code, i.name) AS Item,
       to_char(date_trunc('month', d.doc_date), 'YYYY-MM') AS MonthKey,
       SUM(l.qty * l.factor) AS Qty,
       SUM((l.line_total - COALESCE(l.vat_amt, 0)) * COALESCE(d.fx_rate, 1)) AS Value
FROM doc_line l
JOIN doc d ON d.id = l.doc_id
JOIN item i ON i.id = l.item_id
WHERE d.company_id = @CompanyId AND d.doc_type = 'PI'
  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
  AND d.doc_date BETWEEN @From::date AND @To::date AND l.qty <> 0
GROUP BY l.item_id, i.code, i.name, MonthKey";

            // Selling-price history for the same items, from the sales fact table (returns excluded).
            const string salesSql = @"SELECT f.item_id::text AS ItemId, '' AS Item, f.period_month AS MonthKey,
       SUM(f.qty) AS Qty, SUM(f.net_amount) AS Value
FROM fact_sales_line f
WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND NOT f.is_return
  AND f.doc_date BETWEEN @From::date AND @To::date AND f.qty <> 0
GROUP BY f.item_id, f.period_month";

            const string supplierSql = @"SELECT p2.id::text AS PartyId, p2.name AS Supplier,
       SUM((l.line_total - COALESCE(l.vat_amt, 0)) * COALESCE(d.fx_rate, 1)) AS Spend,
       COALESCE(ROUND(AVG(COALESCE(d.payment_terms_days, 0))), 0)::int AS AvgCreditDays
FROM doc_line l
JOIN doc d ON d.id = l.doc_id
JOIN party p2 ON p2.id = d.party_id
WHERE d.company_id = @CompanyId AND d.doc_type = 'PI'
  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
  AND d.doc_date BETWEEN @From::date AND @To::date
GROUP BY p2.id, p2.name
ORDER BY SUM((l.line_total - COALESCE(l.vat_amt, 0)) * COALESCE(d.fx_rate, 1)) DESC
LIMIT 25";
            const string onTimeSql = @"SELECT d.party_id::text AS PartyId,
       COUNT(*) AS Total,
       COUNT(*) FILTER (WHERE d.doc_date <= po.expected_date) AS OnTime
FROM doc d
JOIN doc po ON po.id = d.ref_doc_id AND po.doc_type = 'PO' AND po.expected_date IS NOT NULL
WHERE d.company_id = @CompanyId AND d.doc_type = 'GRN'
  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
  AND d.doc_date BETWEEN @From::date AND @To::date
GROUP BY d.party_id";
            const string matrixSql = @"SELECT d.party_id::text AS PartyId, MAX(p2.name) AS Supplier,
       l.item_id::text AS ItemId, MAX(concat_ws(' ', i.code, i.name)) AS Item,
       SUM((l.line_total - COALESCE(l.vat_amt, 0)) * COALESCE(d.fx_rate, 1))
         / NULLIF(SUM(l.qty * l.factor), 0) AS Rate,
       SUM(l.qty * l.factor) AS Qty
FROM doc_line l
JOIN doc d ON d.id = l.doc_id
JOIN party p2 ON p2.id = d.party_id
JOIN item i ON i.id = l.item_id
WHERE d.company_id = @CompanyId AND d.doc_type = 'PI'
  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
  AND d.doc_date BETWEEN @From::date AND @To::date AND l.qty <> 0
GROUP BY d.party_id, l.item_id";

            // The queries run one after another because a single Npgsql connection cannot run
            // commands concurrently.
            var itemRows = (await con.QueryAsync<RateRow>(new CommandDefinition(itemMonthSql, args, cancellationToken: ct))).AsList();
            var salesRows = (await con.QueryAsync<RateRow>(new CommandDefinition(salesSql, args, cancellationToken: ct))).AsList();
            // Sales rate arrays are keyed by item id so each purchase series can look up its
            // selling-price drift; an item with no sales gets a sell drift of 0.
            var sellByItem = salesRows.GroupBy(s => s.ItemId ?? "")
                .ToDictionary(g => g.Key, g => MonthRates(g, idx, n), StringComparer.Ordinal);

            // Each purchase series is ranked by drift, and only the largest cost rises are kept,
            // up to Top items.
            var series = itemRows.GroupBy(s => s.ItemId ?? "")
                .Select(g =>
                {
                    var buy = MonthRates(g, idx, n);
                    var drift = PercentDrift(buy);
                    var sell = sellByItem.TryGetValue(g.Key, out var sr) ? PercentDrift(sr) : 0m;
                    // An item is flagged when cost rose at least 5% and the selling price rose
                    // less than half as much. For example, buy rates of 100 then 108 give a drift
                    // of 8, and a sell drift of 3 is below 4, so the flag is set.
                    return new PriceDriftRow(g.Key, g.First().Item ?? "—", buy, drift, sell, drift >= 5m && sell < drift / 2m);
                })
                .OrderByDescending(r => r.DriftPct)
                .Take(args.Top).ToArray();

            var supRows = (await con.QueryAsync<SupplierAgg>(new CommandDefinition(supplierSql, args, cancellationToken: ct))).AsList();
            var onTime = (await con.QueryAsync<OnTimeRow>(new CommandDefinition(onTimeSql, args, cancellationToken: ct)))
                .ToDictionary(r => r.PartyId ?? "", r => r, StringComparer.Ordinal);
            var itemRates = (await con.QueryAsync<SupplierItemRate>(new CommandDefinition(matrixSql, args, cancellationToken: ct))).AsList();

            var perSupplierItem = itemRates;
            // The cheapest positive rate per item across all suppliers is the benchmark for both
            // the price index and the extra-cost list.
            var bestByItem = perSupplierItem.Where(r => r.Rate > 0)
                .GroupBy(r => r.ItemId ?? "")
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Rate).First(), StringComparer.Ordinal);

            // Supplier scoring: price index = qty-weighted avg of (this rate / best rate) x 100 —
            // an expensive supplier shows a high index.
            var scored = supRows.Select(s =>
            {
                // Scored suppliers come from the top-25-by-spend query, while item rates cover
                // every supplier, so the benchmark may be set by a supplier that is not in the
                // scorecard.
                var mine = perSupplierItem.Where(r => r.PartyId == s.PartyId && r.Rate > 0).ToList();
                decimal den = 0m, num = 0m;
                foreach (var m in mine)
                    if (bestByItem.TryGetValue(m.ItemId ?? "", out var best) && best.Rate > 0)
                    { num += m.Rate / best.Rate * m.Qty; den += m.Qty; }
                // For example, rates of 110 and 100 against best rates of 100, on 20 units each,
                // give num 42 and den 40, so the index is 105. A supplier with no comparable items
                // defaults to 100.
                var priceIndex = den > 0 ? (int)Math.Round(num / den * 100m) : 100;
                var ot = onTime.TryGetValue(s.PartyId ?? "", out var o) ? o : null;
                // With no linked receipts the percentage is 0, which rules out Preferred, but the
                // Standard branch still accepts such a supplier when its index is under 115.
                var onTimePct = ot is { Total: > 0 } ? (int)Math.Round(ot.OnTime * 100.0 / ot.Total) : 0;
                var verdict = priceIndex <= 100 && onTimePct >= 90
                    ? "Preferred"
                    : priceIndex < 115 && (ot is not { Total: > 0 } || onTimePct >= 75)
                        ? "Standard"
                        : "Review";
                // The level string maps one-to-one onto the verdict.
                var level = verdict == "Preferred" ? "ok" : verdict == "Standard" ? "inf" : "bad";
                return new SupplierScoreRow(s.PartyId ?? "", s.Supplier ?? "—", MoneyMath.Round2(s.Spend), onTimePct, 0m, s.AvgCreditDays, priceIndex, verdict, level, ot is { Total: > 0 });
            }).ToArray();

            // The benchmark supplier's own rows produce zero extra cost and are dropped by the
            // 0.005 threshold; the remaining rows are ranked by extra cost and capped at 15.
            var sameItem = perSupplierItem.Where(r => r.Rate > 0 && bestByItem.ContainsKey(r.ItemId ?? ""))
                .Select(r =>
                {
                    var best = bestByItem[r.ItemId ?? ""];
                    // Extra cost is the rate gap times this supplier's quantity; for example, a
                    // rate of 12 against a best of 10 on 50 units gives 100.
                    return new SameItemRow(r.Item ?? "—", r.Supplier ?? "—", MoneyMath.Round2(r.Rate), MoneyMath.Round2(best.Rate), best.Supplier ?? "—", MoneyMath.Round2((r.Rate - best.Rate) * r.Qty));
                })
                .Where(r => r.ExtraCost > 0.005m).OrderByDescending(r => r.ExtraCost).Take(15).ToArray();

            // series is already sorted by drift, largest first, so the story names the flagged
            // item with the biggest cost rise. The count covers only flagged items that survived
            // the Top cut.
            var driftStories = series.Where(d => d.CostUpPriceFlat).ToList();
            var story = driftStories.Count > 0
                ? $"{driftStories[0].Item} cost rose {driftStories[0].DriftPct:0.0}% while its selling price moved {driftStories[0].SellDriftPct:0.0}% — " +
                  $"that gap is margin leaving quietly. {driftStories.Count} item(s) show the same cost-up/price-flat pattern."
                : "No item shows a material cost rise that the selling price failed to follow in this window.";

            sw.Stop();
            // The total extra cost sums the rounded ExtraCost of the listed rows (at most 15), not
            // every purchase made above the benchmark.
            return Results.Ok(new SupplierIntelResult(
                "Supplier Performance & Purchase Price Analysis", "Reports ▸ Purchase ▸ Intelligence",
                months.ToArray(), series, scored, sameItem, MoneyMath.Round2(sameItem.Sum(s => s.ExtraCost)), story,
                sw.ElapsedMilliseconds,
                "rates are qty-weighted, net of VAT, in base currency · price index 100 = cheapest seen"));
        }

        /// <summary>
        /// Null input is treated as empty and fails, surrounding whitespace is trimmed, and any
        /// other format, such as one with a time suffix, is rejected.
        /// </summary>
        private static bool TryDate(string? raw, out DateOnly value) =>
            DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value);
        private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        internal static decimal PercentDrift(decimal?[] s) // first..last non-null rate (0 when no rate / a 0 start)
        {
            // Empty months in between are skipped. A series with only one rated month returns 0
            // because its first and last values are the same, and the result is rounded to two
            // decimals.
            var first = s.FirstOrDefault(x => x.HasValue); var last = s.LastOrDefault(x => x.HasValue);
            return first.HasValue && first.GetValueOrDefault() > 0 && last.HasValue ? MoneyMath.Round2((last.Value - first.Value) / first.Value * 100m) : 0m;
        }
        // Monthly rates are qty-weighted (Sum(Value)/Sum(Qty)); a month with zero qty stays empty.
        private static decimal?[] MonthRates(IEnumerable<RateRow> rows, Dictionary<string, int> idx, int n)
        {
            // Slots stay null for months with no row or zero quantity, and a row whose month key
            // is not in idx is dropped.
            var arr = new decimal?[n];
            foreach (var s in rows)
                if (s.MonthKey != null && idx.TryGetValue(s.MonthKey, out var slot) && s.Qty != 0)
                    arr[slot] = MoneyMath.Round2(s.Value / s.Qty);
            return arr;
        }
    }
}
