namespace Talroria.Edge.Domain.Garage;

// The Job Console cost comparison, as a pure pull-model function. It runs against the input it is
// given every time it is asked — there is no write path and no cache.
//
// Sold comes from THIS document's own lines; Cost is read from what posting ACTUALLY produced —
// the job's COS + STOCK ledger, the labour cost as supplied, and per-subwork-document cost. Parts
// still open on the document are added to Cost with the explicit EXPECTED basis, so the basis is
// never silently mixed: LEDGER, EXPECTED or MIXED.

/// <summary>
/// One subwork document's line — drill-down details beneath the SUBWORK category row. LineKey is
/// the document line that sold the work (null when no line claims it).
/// </summary>
public sealed record JobCostSubworkRow(
    Guid DocId,
    string DocNo,
    string Vendor,
    decimal CostNet,
    Guid? LineKey,
    string LineLabel,
    decimal? SoldNet,
    decimal? Markup,
    decimal? MarkupPct);

/// <summary>
/// Everything in this result is built fresh from a single input on each call.
/// </summary>
public sealed record JobCostResult(
    decimal SoldNet,
    decimal CostToDate,
    decimal Margin,
    decimal? MarginPct,
    IReadOnlyList<JobCostRow> Rows,
    IReadOnlyList<JobCostSubworkRow> Subwork,
    int TechniciansWithoutRate,
    decimal ExpectedParts,
    decimal LabourCost,
    // The labour basis the cost was taken on. LabourLinesWithoutCost counts the sold labour lines
    // that could not be priced.
    string MarginBasis = "CLOCK",
    int LabourLinesWithoutCost = 0);

/// <summary>
/// This is stateless: the same input always yields the same result.
/// </summary>
public static class JobCostView
{
    public const string Parts = "PARTS";
    public const string Labour = "LABOUR";
    public const string Subwork = "SUBWORK";
    public const string Expenses = "EXPENSES";
    public const string ShopSupplies = "SHOP_SUPPLIES";

    public const string Ledger = "LEDGER";
    public const string Expected = "EXPECTED";
    public const string Clocked = "CLOCKED";
    public const string Mixed = "MIXED";

    // The value of a materials document is the sum of its lines' values; a missing value counts
    // as zero.
    public static decimal MaterialsDocValue(IEnumerable<decimal?> lineValues)
        => lineValues.Sum(v => v ?? 0m);

    /// <summary>
    /// Category for a document's line: PARTS for a STOCK item, SUBWORK for a line carrying a
    /// subwork item, otherwise LABOUR.
    /// </summary>
    public static string CategoryOf(string itemType, bool isSubworkItem)
        => itemType == "STOCK" ? Parts
            : isSubworkItem ? Subwork : Labour;

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35, where banker's rounding would give
    /// 2.34.
    /// </summary>
    private static decimal Round(decimal value, int decimals)
        => Math.Round(value, decimals, MidpointRounding.AwayFromZero);

    public static JobCostResult Build(JobCostInput input)
    {
        // Only the expected-parts lines are rounded to these decimals. Ledger amounts and totals
        // are used as supplied.
        int dec = input.BaseDecimals;

        decimal Sold(string category) => input.Lines
            .Where(l => l.Category == category).Sum(l => l.Net);

        // EXPECTED — parts from this document's own open parts: qty × factor × unit cost, each
        // line rounded to the base currency's decimals.
        decimal partsSold = input.Lines
            .Where(l => l.Category == Parts && l.OpenQty > 0m)
            .Sum(l => Round(l.OpenQty * l.Factor * l.UnitCost, dec));

        // COST — from what posting did: the job's COS/STOCK ledger plus the expected parts.
        decimal ledgerParts = input.Ledger.PartsCogs + input.Ledger.Materials;
        decimal costParts = ledgerParts + partsSold;
        // The basis follows which cost sources are non-zero. No expected parts means LEDGER even
        // when the ledger is also zero. Only expected parts means EXPECTED. Both means MIXED, e.g.
        // 40 posted plus 15 open gives 55 on MIXED.
        string partsBasis = partsSold == 0m ? Ledger : ledgerParts == 0m ? Expected : Mixed;

        string labourBasis = input.Labour.RowBasis;
        decimal labourCost = input.Labour.Cost;
        decimal clockedHours = input.Labour.ClockedHours;

        // Expenses have no sold side, so that row always carries zero sold and only lowers the
        // margin. Subwork cost comes from the ledger total, not from the drill-down rows.
        var rows = new List<JobCostRow>
        {
            Row(Parts, Sold(Parts), costParts, partsBasis),
            Row(Labour, Sold(Labour), labourCost, labourBasis, clockedHours),
            Row(Subwork, Sold(Subwork), input.Ledger.Subwork, Ledger),
            Row(Expenses, 0m, input.Ledger.Expenses, Ledger),
        };

        // Shop supplies take their own row, but only when there is a cost or a sale to show.
        decimal shopSupplies = input.Ledger.Consumables;
        // The row is skipped only when both sides are zero, so leaving it out never changes the
        // totals.
        if (shopSupplies != 0m || Sold(ShopSupplies) != 0m)
            rows.Add(Row(ShopSupplies, Sold(ShopSupplies), shopSupplies, Ledger));

        // The job totals are sums over the rows actually added, so they always agree with the
        // displayed rows.
        decimal soldNet = rows.Sum(r => r.SoldNet);
        decimal costToDate = rows.Sum(r => r.CostNet);

        var subwork = input.Subwork.Select(s =>
        {
            // Markup stays null when no line sold the work. Its percentage is taken against cost,
            // whereas the job margin percentage is taken against sold.
            decimal? markup = s.SoldNet is { } sold ? sold - s.CostNet : null;
            return new JobCostSubworkRow(s.DocId, s.DocNo, s.Vendor, s.CostNet,
                s.LineKey, s.LineLabel, s.SoldNet, markup,
                markup is { } m ? GaragePct.One(m, s.CostNet) : null);
        }).ToList();

        return new JobCostResult(
            SoldNet: soldNet,
            CostToDate: costToDate,
            Margin: soldNet - costToDate,
            MarginPct: GaragePct.One(soldNet - costToDate, soldNet),
            Rows: rows,
            Subwork: subwork,
            TechniciansWithoutRate: input.Labour.TechniciansWithoutRate,
            ExpectedParts: partsSold,
            LabourCost: labourCost,
            MarginBasis: input.Labour.Basis,
            LabourLinesWithoutCost: input.Labour.LinesWithoutCost);
    }

    /// <summary>
    /// The row margin is plain sold minus cost and goes negative when cost exceeds sold.
    /// </summary>
    internal static JobCostRow Row(string category, decimal sold, decimal cost,
        string basis, decimal? rowHours = null)
        => new(category, sold, cost, sold - cost, basis, rowHours);
}
