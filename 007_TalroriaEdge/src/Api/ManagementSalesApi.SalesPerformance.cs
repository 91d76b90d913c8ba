using System.Diagnostics;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Api;

/// <summary>
/// Management→ Sales: ONE read-only call returns the whole Sales Performance page —
/// summary cards, the branch heat map, the salesman ranking, the basis footnote and every
/// report fact. Like Purchases, a single failed query never sinks the page: a block
/// that cannot be computed is simply absent.
/// </summary>
internal static partial class ManagementSalesApi
{
    private static async Task<SalesPerformanceResult> SalesPerformanceAsync(
        NpgsqlConnection conn,
        string src,
        CancellationToken ct,
        Period p,
        decimal targetMargin,
        Guid companyId,
        Guid? branchId,
        string basis,
        Stopwatch sw)
    {
        var run = new Run();

        var company = await CompanyAsync(conn, companyId, ct);

        // One argument object shared by every block query, so all of them see the same company,
        // period, prior window and branch.
        var args = new { C = companyId, From = p.FromIso, To = p.ToIso, PFrom = p.PriorFromIso, PTo = p.PriorToIso, Branch = branchId };
        var q = new SalesQueries(conn, src, args, ct, p, companyId, branchId, targetMargin, basis);

        // Each block runs through the same Run, which yields null when its query fails and records
        // the block name in Unavailable, so one failure never aborts the response.
        var sr = await run.TryAsync("summary",
            () => q.Summary());
        q.sr = sr;
        // Prior-period margin is null when there were no prior sales, so the page shows no margin
        // rather than one computed against zero.
        SalesSummary? summary = sr is null ? null : new SalesSummary(
            sr.Sales, sr.PSales, ChangePct(sr.Sales, sr.PSales),
            sr.Gp, Pct(sr.Gp, sr.Sales),
            sr.PSales == 0 ? null : Pct(sr.PGp, sr.PSales),
            (int)sr.Docs, (int)sr.PDocs, Avg(sr.Sold, (int)sr.Docs), Avg(sr.PSold, (int)sr.PDocs),
            sr.Discount, sr.Returned);

        var heat = await run.TryAsync("heat map",
            () => q.Heat());

        var salesmen = await run.TryAsync("salesmen",
            () => q.Salesmen());

        var customers = await run.TryAsync("customers",
            () => q.Customers());

        // Items and items by salesman also receive the resolved basis, so their cost figures match
        // the basis stamped on the envelope.
        var items = await run.TryAsync("items",
            () => q.Items());

        var discount = await run.TryAsync("discounts",
            () => GetDiscounts(conn, src, args, salesmen, sr, ct));

        var returns = await run.TryAsync("returns",
            () => GetReturns(conn, src, args, sr, ct));

        var itemsBySalesman = await run.TryAsync("items by salesman",
            () => q.ItemsBySalesman());

        var trend = await run.TryAsync("trend",
            () => q.Trend());

        var noCost = await run.TryAsync("sold with no cost yet",
            () => q.SoldNoCost());

        var lines = new List<string>();
        // Without the summary there are no period totals to compare, so the assessment is a single
        // line instead of being built from partial data.
        if (sr is null)
            lines.Add("Sales figures could not be calculated, so nothing can be said about this period.");
        else
        {
            // Every block other than the summary may be null here; each is read with a neutral
            // default (empty list or zero), so a failed block weakens the text rather than
            // stopping it.
            var facts = new Talroria.Edge.Domain.SalesFacts(
                company.Item2,
                company.Item3,
                sr.Sales,
                sr.PSales,
                sr.Gp,
                heat?.Cells ?? [],
                (salesmen ?? []).Select(s => new Talroria.Edge.Domain.NamedAmount(s.Name, s.Sales)).ToList(),
                Top5CustomerSales: customers?.Concentration.Top5Sales ?? 0m,
                CustomerSalesTotal: sr.Sales,
                TopCustomer: customers?.Concentration.TopCustomer,
                TopCustomerSales: customers?.Top.FirstOrDefault(c => c.Sales > 0)?.Sales ?? 0m,
                BelowCostLoss: items?.Leak.BelowCostLoss ?? 0m,
                BelowCostItems: items?.Leak.BelowCostItems ?? 0,
                TargetShortfall: items?.Leak.TargetShortfall ?? 0m,
                BelowTargetItems: items?.Leak.BelowTargetItems ?? 0,
                TargetMarginPct: targetMargin,
                Discount: sr.Discount,
                GrossBeforeDiscount: sr.Gross,
                PriorDiscount: sr.PDiscount,
                PriorGrossBeforeDiscount: sr.PGross,
                // The half of Sales that went through a promotion, the profit it still made, and
                // what the remainder was worth — so the text can say how much of the latter came
                // from promoted merchandise rather than quietly skipping that stock.
                PromoSales: discount?.Promo.PromoSales ?? 0m,
                PromoGrossProfit: discount?.Promo.PromoGrossProfit ?? 0m,
                OtherSales: discount?.Promo.OtherSales ?? 0m,
                OtherGrossProfit: discount?.Promo.OtherGrossProfit ?? 0m,
                Returned: sr.Returned,
                Sold: sr.Sold,
                PriorReturned: sr.PReturned,
                PriorSold: sr.PSold,
                PeriodDays: p.Days);
            // The assessment lines are added only once every block above has either produced a
            // value or failed.
            lines.AddRange(Talroria.Edge.Domain.SalesText.Assessment(facts));
        }

        // The branch list for the filter is independent of the data.
        var branches = await run.TryAsync("branch list",
            () => q.Branches());

        // Stopped before the result is built, so the elapsed time reported covers every block
        // query and the branch list, but not the serialisation of the response.
        sw.Stop();

        // The period fields come from the same Period that fed the queries, so the dates shown
        // always match the data.
        return new SalesPerformanceResult(
            company.Item1,
            company.Item2,
            company.Item3,
            p.FromIso,
            p.ToIso,
            p.PriorFromIso,
            p.PriorToIso,
            p.Days,
            branchId,
            branches ?? [],
            summary,
            heat,
            salesmen,
            customers,
            items,
            discount,
            returns,
            lines,
            run.Unavailable,
            sw.ElapsedMilliseconds,
            basis,
            Talroria.Edge.Reports.CostBasis.LabelOf(basis),
            Talroria.Edge.Reports.CostBasis.DescriptionOf(basis),
            // The basis the page asked for — stamped so the client never prices with a basis the
            // numbers were not computed under.
            basis,
            itemsBySalesman,
            trend,
            noCost);
    }
}
