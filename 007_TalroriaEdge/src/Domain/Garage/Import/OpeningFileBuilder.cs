/*
 * Turns imported balance and stock rows into opening-balance files. BuildParties groups party rows
 * by party and kind, signs supplier totals negative, rounds them to the file's decimals and
 * reports control totals for rows that could not be matched. PartyRows then turns those lines into
 * string rows keyed by PartyColumns. BuildStock filters and prices stock rows itself, keyed by
 * StockColumns. Verify compares a prepared figure with the one posted later.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

public static class OpeningFileBuilder
{
    /// <summary>
    /// A null PartyId marks a row that matched no party; such rows never produce a line and only
    /// feed the totals and notes.
    /// </summary>
    public sealed record BalanceLine(int RowNo, string OldId, string? OldCode, string Kind,   // CUSTOMER | SUPPLIER
        decimal Balance, Guid? PartyId, string? PartyCode, string? PartyName);

    public sealed record PartyLine(string Kind, Guid PartyId, string PartyCode, string PartyName,
        decimal Exact, decimal Amount, string Narration);

    public sealed record PartyFile(IReadOnlyList<PartyLine> Lines, OpeningTotalsDto Totals);

    // ------------------------------------------------------------------- party balances
    public static PartyFile BuildParties(IReadOnlyList<BalanceLine> balances, int decimals,
        decimal? ctlReceivable, decimal? ctlPayable)
    {
        var unmatched = balances.Where(b => b.PartyId is null).ToList();
        var lines = new List<PartyLine>();
        var consumed = 0;

        // The key pairs party with kind, so a party listed as both customer and supplier gets two
        // lines. Customers come first, then suppliers, each group ordered by its earliest row.
        foreach (var g in balances.Where(b => b.PartyId is not null)
                                  .GroupBy(b => (b.PartyId!.Value, b.Kind))
                                  .OrderBy(g => g.Key.Item2 == "SUPPLIER" ? 1 : 0)
                                  .ThenBy(g => g.Min(b => b.RowNo)))
        {
            var exact = ImportTotals.Sum(g.Select(b => b.Balance));
            // Supplier sums are negated: supplier rows of 150 and -20 give exact 130 and amount
            // -130.
            var amount = g.Key.Item2 == "SUPPLIER" ? -exact : exact;
            // A party whose rows net to zero at the file's precision gets no line and is counted
            // as consumed instead.
            if (MoneyMath.Round(amount, decimals) == 0)
            {
                consumed++;                 // settled since -> nothing to open
                continue;
            }

            var first = g.OrderBy(b => b.RowNo).First();
            // The trimmed old code is preferred, falling back to the old id. The narration is cut
            // to its first 100 characters.
            var basis = string.IsNullOrWhiteSpace(first.OldCode) ? first.OldId : first.OldCode!.Trim();
            var narration = ("Opening balance from old Selmetix Garage – " + basis).Length > 100
                ? ("Opening balance from old Selmetix Garage – " + basis)[..100]
                : "Opening balance from old Selmetix Garage – " + basis;

            // Exact keeps the unrounded sum and Amount the rounded one, so their gap can be
            // totalled as rounding below.
            lines.Add(new PartyLine(g.Key.Item2, g.Key.Item1, first.PartyCode ?? "", first.PartyName ?? "",
                amount, MoneyMath.Round(amount, decimals), narration));
        }

        var recv = lines.Where(l => l.Kind == "CUSTOMER").ToList();
        var pay  = lines.Where(l => l.Kind == "SUPPLIER").ToList();
        // Each kind's lines are split by sign into debit and credit totals. Their difference is
        // the net that the controls and totals report.
        var totalDr   = ImportTotals.Sum(recv.Where(l => l.Amount > 0).Select(l => l.Amount));
        var totalCr   = ImportTotals.Sum(recv.Where(l => l.Amount < 0).Select(l => -l.Amount));
        var supplierDr= ImportTotals.Sum(pay.Where(l => l.Amount > 0).Select(l => l.Amount));
        var supplierCr= ImportTotals.Sum(pay.Where(l => l.Amount < 0).Select(l => -l.Amount));
        // With 2 decimals, an exact 10.004 written as 10.00 adds -0.004 here.
        var rounding  = ImportTotals.Sum(lines.Select(l => l.Amount - l.Exact));

        // Unmatched rows get the same sign rule as written lines, so their amounts are comparable
        // with the nets.
        static decimal Rum(BalanceLine b) => b.Kind == "SUPPLIER" ? -b.Balance : b.Balance;
        var soldAmount   = ImportTotals.Sum(unmatched.Where(b => b.Kind != "SUPPLIER").Select(b => Rum(b)));
        var boughtAmount = ImportTotals.Sum(unmatched.Where(b => b.Kind == "SUPPLIER").Select(b => Rum(b)));

        // Yields no note when that kind has no unmatched rows. The amount is printed with
        // invariant culture, showing 2 to 4 decimals.
        static string? Note(int count, decimal amount) => count == 0 ? null
            : $"Left out because the customer could not be imported: {count} row(s), {amount.ToString("0.00##", System.Globalization.CultureInfo.InvariantCulture)}";

        // Each control pairs the caller's expected figure (which may be null) with the net of the
        // written lines and the amount of the rows left out.
        var controls = new List<ImportControlDto>
        {
            ImportTotals.Control("receivable", "Customers owe you (net)",      ctlReceivable, totalDr    - totalCr,    soldAmount,   Note(unmatched.Count(b => b.Kind != "SUPPLIER"), soldAmount)),
            ImportTotals.Control("payable",    "You owe suppliers (net)",      ctlPayable,    supplierDr - supplierCr, boughtAmount, Note(unmatched.Count(b => b.Kind == "SUPPLIER"), boughtAmount)),
        };

        var totals = new OpeningTotalsDto(
            lines.Count, consumed, unmatched.Count,
            ImportTotals.Sum(unmatched.Select(b => Rum(b))),
            totalDr, totalCr, totalDr - totalCr,
            supplierDr, supplierCr, supplierDr - supplierCr, rounding,
            null, null, controls);

        return new PartyFile(lines, totals);
    }

    public static readonly IReadOnlyList<string> PartyColumns =
        ["Kind", "Party Code", "Party Name", "Amount", "Control Account", "Narration"];

    public static IReadOnlyList<IReadOnlyDictionary<string, string>> PartyRows(IEnumerable<PartyLine> lines, int decimals) =>
        lines.Select(l => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Kind"]            = l.Kind,
            ["Party Code"]      = l.PartyCode,
            ["Party Name"]      = l.PartyName,
            ["Amount"]          = l.Amount.ToString("F" + decimals.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture),
            ["Control Account"] = "",
            ["Narration"]       = l.Narration,
        }).ToList();

    // ------------------------------------------------------------------- opening stock
    public sealed record StockLine(int RowNo, string ItemCode, string? ItemName, string? Unit,
        bool IsService, decimal Qty, decimal AvgRate);

    public sealed record StockFile(
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows, int Excluded, decimal ExcludedValue,
        decimal ValueExact, decimal ValueInFile, decimal RoundingDifference);

    public static readonly IReadOnlyList<string> StockColumns =
        ["Item Code", "Item Name", "Warehouse", "Qty", "Unit", "Cost Rate", "Remarks"];

    public static StockFile BuildStock(IReadOnlyList<StockLine> stock, string warehouseCode)
    {
        // Rows without an item code, service items and rows with zero or negative quantity are
        // left out of the file.
        var inFile = stock.Where(s => s.ItemCode is not null && !s.IsService && s.Qty > 0).OrderBy(s => s.RowNo).ToList();
        var excl = stock.Except(inFile).ToList();
        var exact = ImportTotals.Sum(inFile.Select(s => s.Qty * s.AvgRate));
        // Values stock at the two-place rate printed in Cost Rate: qty 3 at rate 1.2345 gives 3.69
        // against an exact 3.7035.
        var asPrinted = ImportTotals.Sum(inFile.Select(s => s.Qty * MoneyMath.Round2(s.AvgRate)));

        var rows = inFile.Select(s => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Item Code"]  = s.ItemCode!,
            ["Item Name"]  = s.ItemName ?? "",
            ["Warehouse"]  = warehouseCode,
            ["Qty"]        = s.Qty.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
            ["Unit"]       = s.Unit ?? "",
            ["Cost Rate"]  = MoneyMath.Round2(s.AvgRate).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            ["Remarks"]    = "Opening stock from old Selmetix Garage",
        }).ToList();

        // The excluded value uses unrounded rates. RoundingDifference is the printed value minus
        // the exact value, -0.0135 in the example above.
        return new StockFile(rows, excl.Count,
            ImportTotals.Sum(excl.Select(s => s.Qty * s.AvgRate)),
            exact, asPrinted, asPrinted - exact);
    }

    /// <summary>
    /// Returns MISSING when nothing was posted. Otherwise decimal equality decides, which ignores
    /// scale, so 10.0 and 10.00 match.
    /// </summary>
    public static string Verify(decimal prepared, decimal? posted) =>
        posted is null ? "MISSING" : (posted.Value == prepared ? "MATCH" : "DIFFERENT");
}
