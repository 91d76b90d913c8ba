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
    /// <summary>/api/management/sales. Failures of single blocks are in the body.</summary>
    public static async Task<IResult> ManagementSales(
        IEntitlements ent,
        RequestScope scope,
        CancellationToken ct,
        string? from,
        string? to,
        string? branch,
        decimal? targetMargin,
        string? basis,
        NpgsqlDataSource db)
    {
        // Checked before a connection is opened, so a denied caller costs no database work.
        if (!ent.Allows(scope, Entitlement.ManagementSales)) return EntitlementHttp.Deny();

        await using var conn = await db.OpenConnectionAsync(ct);

        // Only the source value is used by the handler itself; the full company tuple is read
        // again inside SalesPerformanceAsync.
        var (src, _, _) = await CompanyAsync(conn, scope.CompanyId, ct);
        var p   = Period.Read(from, to);
        var sw  = Stopwatch.StartNew();
        // A branch that is missing or not a GUID is treated as no filter, covering all branches,
        // rather than rejecting the request.
        Guid? branchId = Guid.TryParse(branch, out var id) ? id : null;

        // The basis the page asked for — whatever the user typed into the URL — is resolved
        // ONCE, here, and stamped on the envelope.
        var resolvedBasis = Reports.CostBasis.Resolve(basis);

        // The assessment is drawn from the client's saved target margin.
        var targetMarginEffective = DataEntryApi.MarginOrDefault(
            await MarginSettings.ReadAsync(conn, scope.CompanyId));

        return Results.Ok(await SalesPerformanceAsync(
            conn, src, ct, p, targetMarginEffective, scope.CompanyId, branchId, resolvedBasis, sw));
    }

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
        var args = new
        {
            CompanyId  = companyId,
            From       = p.FromIso,
            To         = p.ToIso,
            WindowFrom = p.PriorFromIso,
            WindowTo   = p.PriorToIso,
            BranchId   = branchId?.ToString()
        };

        // Each block runs through the same Run, which yields null when its query fails and records
        // the block name in Unavailable, so one failure never aborts the response.
        var sr = await run.TryAsync("summary",
            () => ManagementAnalyticsQueries.SalesAsync(conn, args, ct));
        // Prior-period margin is null when there were no prior sales, so the page shows no margin
        // rather than one computed against zero.
        SalesSummary? summary = sr is null ? null : new SalesSummary(
            sr.Sales, sr.PSales, ChangePct(sr.Sales, sr.PSales),
            sr.Gp, Pct(sr.Gp, sr.Sales),
            sr.PSales == 0 ? null : Pct(sr.PGp, sr.PSales),
            (int)sr.Docs, (int)sr.PDocs, Avg(sr.Sold, (int)sr.Docs), Avg(sr.PSold, (int)sr.PDocs),
            sr.Discount, sr.Returned);

        var heat = await run.TryAsync("heat map",
            () => ManagementAnalyticsQueries.SalesHeatMapAsync(conn, args, ct));

        var salesmen = await run.TryAsync("salesmen",
            () => ManagementAnalyticsQueries.SalesSalesmenAsync(conn, args, ct));

        var customers = await run.TryAsync("customers",
            () => ManagementAnalyticsQueries.SalesCustomersAsync(conn, args, ct));

        // Items and items by salesman also receive the resolved basis, so their cost figures match
        // the basis stamped on the envelope.
        var items = await run.TryAsync("items",
            () => ManagementAnalyticsQueries.SalesItemsAsync(conn, args, src, basis, targetMargin, ct));

        var discount = await run.TryAsync("discounts",
            () => ManagementAnalyticsQueries.SalesDiscountsAsync(conn, args, ct));

        var returns = await run.TryAsync("returns",
            () => ManagementAnalyticsQueries.SalesReturnsAsync(conn, args, ct));

        var itemsBySalesman = await run.TryAsync("items by salesman",
            () => ManagementAnalyticsQueries.SalesItemsBySalesmanAsync(conn, args, src, basis, ct));

        var trend = await run.TryAsync("trend",
            () => ManagementAnalyticsQueries.SalesTrendAsync(conn, args, ct));

        var noCost = await run.TryAsync("sold with no cost yet",
            () => ManagementAnalyticsQueries.SoldWithNoCostYetAsync(conn, args, ct));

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
                (salesmen ?? []).Select(s => new Talroria.Edge.Domain.NamedAmount(s.Name, s.NetSales)).ToList(),
                topFiveSalesShare: customers?.Concentration.Top5Sales ?? 0m,
                periodSales: sr.Sales,
                topCustomerName: customers?.Concentration.TopCustomer,
                topCustomerSales: customers?.Top.FirstOrDefault(c => c.Sales > 0)?.Sales ?? 0m,
                belowCostLoss: items?.Leak.BelowCostLoss ?? 0m,
                belowCostItems: items?.Leak.BelowCostItems ?? 0,
                targetShortfall: items?.Leak.TargetShortfall ?? 0m,
                belowTargetItems: items?.Leak.BelowTargetItems ?? 0,
                targetMargin: targetMargin,
                discount: sr.Discount,
                gross: sr.Gross,
                discountPrior: sr.PDiscount,
                grossPrior: sr.PGross,
                // The half of Sales that went through a promotion, the profit it still made, and
                // what the remainder was worth — so the text can say how much of the latter came
                // from promoted merchandise rather than quietly skipping that stock.
                promoSales: discount?.Promo.PromoSales ?? 0m,
                promoGrossProfit: discount?.Promo.PromoGrossProfit ?? 0m,
                otherSales: discount?.Promo.OtherSales ?? 0m,
                otherGrossProfit: discount?.Promo.OtherGrossProfit ?? 0m,
                returns: sr.Returned,
                sales: sr.Sold,
                returnsPrior: sr.PReturned,
                salesPrior: sr.PSold,
                days: p.Days);
            // The assessment lines are added only once every block above has either produced a
            // value or failed.
            lines.AddRange(Talroria.Edge.Domain.SalesText.Assessment(facts));
        }

        // The branch list for the filter is independent of the data.
        var branches = await run.TryAsync("branch list",
            () => ManagementAnalyticsQueries.BranchesAsync(conn, companyId, ct));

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
