/*
 * Supplies the period record, the section runner, the row classes that receive query columns, the
 * sales query holder and two builders that turn customer and item rows into page sections. A
 * single Run is shared by all sections of a request: TryAsync and Skip add at most one entry per
 * section name to Unavailable, so the first reason recorded for a name is the one reported. The
 * builders read only their arguments and rank, filter and total rows in memory, with Pct and
 * ChangePct supplying the percentages.
 */
using System.Diagnostics;
using System.Globalization;
using Npgsql;

namespace Talroria.Edge.Api;

// Pieces of ManagementSalesApi that its partial files use and no file declared, written from
// their callers: the period, the per-section run log, the query row shapes (named after the SQL
// aliases they receive), the SalesQueries state and the customer/item section builders.
internal static partial class ManagementSalesApi
{
    /// <summary>The chosen period and the equal-length period before it (TryPeriod).</summary>
    internal sealed record Period(DateOnly From, DateOnly To, DateOnly PriorFrom, DateOnly PriorTo, int Days)
    {
        public string FromIso => Iso(From);
        public string ToIso => Iso(To);
        public string PriorFromIso => Iso(PriorFrom);
        public string PriorToIso => Iso(PriorTo);
    }

    /// <summary>Runs each section; a failed section yields null and is listed as unavailable.</summary>
    private sealed class Run
    {
        /// <summary>
        /// Callers read this after every section has run, to report which sections are missing from
        /// the result.
        /// </summary>
        public List<AnalyticsUnavailable> Unavailable { get; } = new();

        /// <summary>
        /// Only Npgsql, invalid-operation and invalid-cast exceptions are caught, and any other
        /// exception propagates. InvalidOperationException also covers Dapper's QuerySingleAsync
        /// finding no row or more than one row. On failure the method returns default, which is
        /// null for the class, record and list results the overview asks for.
        /// </summary>
        public async Task<T?> TryAsync<T>(string section, Func<Task<T>> query)
        {
            try { return await query(); }
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or InvalidCastException)
            {
                Skip(section, "Could not be calculated.");
                return default;
            }
        }

        /// <summary>
        /// The first reason for a section wins. A later Skip or failure under the same name, such
        /// as the receivables correction query after the outstanding one, leaves the earlier entry
        /// in place.
        /// </summary>
        public void Skip(string section, string reason)
        {
            if (!Unavailable.Any(u => u.Section == section)) Unavailable.Add(new AnalyticsUnavailable(section, reason));
        }
    }

    /// <summary>Open balance on one side of the ledger and its overdue part (OpenItemsAsync).</summary>
    private sealed record OpenItems(decimal Total, decimal Overdue, int OverdueCount);

    internal sealed class SummaryRow
    {
        public decimal Sales { get; set; } public decimal Gp { get; set; } public decimal Sold { get; set; }
        public decimal Returned { get; set; } public decimal Discount { get; set; } public decimal Gross { get; set; }
        public long Docs { get; set; } public long ReturnDocs { get; set; }
        public decimal PSales { get; set; } public decimal PGp { get; set; } public decimal PSold { get; set; }
        public decimal PReturned { get; set; } public decimal PDiscount { get; set; } public decimal PGross { get; set; }
        public long PDocs { get; set; }
    }

    private sealed class SalesmanDbRow
    {
        public Guid? Id { get; set; } public string Name { get; set; } = "";
        public decimal Sales { get; set; } public decimal Gp { get; set; } public long Docs { get; set; }
        public decimal Prior { get; set; } public decimal Discount { get; set; } public decimal Gross { get; set; }
        public decimal Excess { get; set; }
    }

    internal sealed class CustomerDbRow
    {
        public Guid? Id { get; set; } public string Name { get; set; } = "";
        public decimal Sales { get; set; } public decimal Gp { get; set; } public long Docs { get; set; }
        public decimal Prior { get; set; } public DateTime? FirstSale { get; set; }
    }

    private sealed class ItemDbRow
    {
        public Guid? Id { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = "";
        public decimal Sales { get; set; } public decimal Gp { get; set; } public decimal Qty { get; set; }
        public decimal Prior { get; set; } public decimal BelowCostGp { get; set; }
    }

    private sealed class GroupDbRow
    {
        public Guid? Id { get; set; } public string Name { get; set; } = "";
        public decimal Sales { get; set; } public decimal Gp { get; set; } public decimal Qty { get; set; }
    }

    private sealed class SalesmanItemDbRow
    {
        public Guid? SalesmanId { get; set; } public string Salesman { get; set; } = "";
        public Guid? ItemId { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = "";
        public decimal Sales { get; set; } public decimal Gp { get; set; } public decimal Qty { get; set; }
    }

    private sealed class RuleDbRow
    {
        public string Code { get; set; } = ""; public string Name { get; set; } = ""; public string? RuleType { get; set; }
        public long Docs { get; set; } public decimal Sales { get; set; } public decimal Discount { get; set; } public decimal Gp { get; set; }
    }

    private sealed class PromoDbRow
    {
        public decimal PSales { get; set; } public decimal PGp { get; set; } public decimal PDisc { get; set; }
        public decimal PGross { get; set; } public long PDocs { get; set; }
        public decimal OSales { get; set; } public decimal OGp { get; set; } public decimal ODisc { get; set; }
        public decimal OGross { get; set; } public long ODocs { get; set; }
    }

    /// <summary>The sales-page queries over one fact source, company, period and branch.</summary>
    private sealed partial class SalesQueries(NpgsqlConnection conn, string src, object args, CancellationToken ct,
        Period p, Guid companyId, Guid? branchId, decimal targetMargin, string basis)
    {
        /// <summary>The period summary once read; the customer shares are taken of its sales.</summary>
        internal SummaryRow? sr;
    }

    /// <summary>Customers of the period: the top ones, gainers and decliners against the prior period,
    /// new against returning and the concentration on the biggest five.</summary>
    private static CustomerSection BuildCustomers(List<CustomerDbRow> rows, DateOnly from, decimal totalSales)
    {
        // A customer is new only with an id and a first sale on or after the period start. The
        // time of day is dropped before comparing, so a first sale at 23:00 on the day before from
        // still counts as returning.
        bool IsNew(CustomerDbRow r) => r.Id is not null && r.FirstSale is { } fs && DateOnly.FromDateTime(fs) >= from;
        PerfCustomerRow ToRow(CustomerDbRow r) =>
            new(r.Id, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), (int)r.Docs, r.Prior, r.Sales - r.Prior,
                ChangePct(r.Sales, r.Prior), r.Sales > 0 && totalSales > 0 ? Pct(r.Sales, totalSales) : null, IsNew(r));

        // Rows without an id stay out of the rankings and movers and appear only in the last value
        // of the split, as the sales with no customer.
        var named = rows.Where(r => r.Id is not null).ToList();
        // Only customers with positive sales are ranked, and ties are broken by name so the order
        // is stable.
        var ranked = named.Where(r => r.Sales > 0).OrderByDescending(r => r.Sales).ThenBy(r => r.Name).ToList();
        // With ranked sales of 50, 30, 20, 10, 5 and 5, the five largest sum to 115 and the sixth
        // customer is left out.
        var top5 = ranked.Take(5).Sum(r => r.Sales);
        // Customers with zero sales are left out of both counts. Customers with negative sales are
        // still counted and lower the sum.
        var split = new CustomerSplit(
            named.Count(r => r.Sales != 0 && IsNew(r)), named.Where(r => r.Sales != 0 && IsNew(r)).Sum(r => r.Sales),
            named.Count(r => r.Sales != 0 && !IsNew(r)), named.Where(r => r.Sales != 0 && !IsNew(r)).Sum(r => r.Sales),
            rows.Where(r => r.Id is null).Sum(r => r.Sales));
        // The count includes only customers with positive sales. The leader's name and share are
        // null when no customer sold anything.
        var concentration = new CustomerConcentration(top5, Pct(top5, totalSales), ranked.Count,
            ranked.FirstOrDefault()?.Name, ranked.Count == 0 ? null : Pct(ranked[0].Sales, totalSales));
        // Gainers are sorted by largest rise first and decliners by largest fall first, five of
        // each. They are taken from all named customers, so they can include customers outside the
        // top ten.
        return new CustomerSection(
            ranked.Take(10).Select(ToRow).ToList(),
            named.Where(r => r.Sales - r.Prior > 0).OrderByDescending(r => r.Sales - r.Prior).Take(5).Select(ToRow).ToList(),
            named.Where(r => r.Sales - r.Prior < 0).OrderBy(r => r.Sales - r.Prior).Take(5).Select(ToRow).ToList(),
            split, concentration);
    }

    /// <summary>Best sellers, the category and brand groups, and the margin leak: what was sold below
    /// cost and how far the items under the target margin fall short of it.</summary>
    private static ItemSection BuildItems(List<ItemDbRow> rows, List<PerfGroupRow> categories, List<PerfGroupRow> brands,
        decimal targetMargin)
    {
        // Zero-sales items are dropped, but items with negative net sales are kept and sort to the
        // bottom. Ties are broken by code.
        var top = rows.Where(r => r.Sales != 0).OrderByDescending(r => r.Sales).ThenBy(r => r.Code).Take(20)
            .Select(r => new PerfItemRow(r.Id, r.Code, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), r.Qty, r.Prior, ChangePct(r.Sales, r.Prior)))
            .ToList();
        // With sales of 1000 and a target of 25, the required gross profit is 250. A gross profit
        // of 180 leaves a shortfall of 70, and 300 leaves 0. Items with no positive sales never
        // have a shortfall.
        decimal Shortfall(ItemDbRow r) => r.Sales > 0 ? Math.Max(0m, r.Sales * targetMargin / 100m - r.Gp) : 0m;
        var belowCost = rows.Where(r => r.BelowCostGp < 0).ToList();
        var belowTarget = rows.Where(r => Shortfall(r) > 0).ToList();
        // An item sold below cost that still meets the target has a shortfall of 0, so it sorts
        // after every item with a shortfall and may fall outside the ten.
        var leakRows = rows.Where(r => r.BelowCostGp < 0 || Shortfall(r) > 0)
            .OrderByDescending(r => Shortfall(r)).ThenBy(r => r.Code).Take(10)
            .Select(r => new PerfLeakRow(r.Id, r.Code, r.Name, r.Sales, r.Gp, Pct(r.Gp, r.Sales), Shortfall(r), r.BelowCostGp < 0))
            .ToList();
        // The sign is flipped so the below-cost loss reads as a positive amount: BelowCostGp
        // values of -40 and -60 give 100.
        var leak = new MarginLeak(targetMargin, -belowCost.Sum(r => r.BelowCostGp), belowCost.Count,
            belowTarget.Sum(Shortfall), belowTarget.Count, leakRows);
        return new ItemSection(top, categories, brands, leak);
    }
}
