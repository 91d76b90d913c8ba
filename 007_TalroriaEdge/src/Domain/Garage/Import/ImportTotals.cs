/*
 * Builds the control rows that set the manifest's own totals beside what the planned rows add up
 * to. Controls reads the staged BALANCE, STOCK and JOB rows by id and splits each entity's planned
 * rows into those carried in and those left out. It sums each side with Sum and hands both to
 * Control, which works out the difference. A section is added only when its entity has staged
 * rows, so an export without stock gives no stock control.
 */
using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

/* Import — the control totals. One side of the comparison is the manifest's own totals; the other is what the planned rows add up to.

   The control is balance + excluded = amount, so it does not round: a difference means something is missing, and what was left out stands next to it, with the amount.
*/

public static class ImportTotals
{
    // Plain sum; cells that do not parse come in as 0.

    public static decimal Sum(IEnumerable<decimal> values)
    {
        decimal t = 0;
        foreach (var v in values)
        {
            t += v;
        }

        return t;
    }

    /// <summary>
    /// The difference is expected − actual − excluded: expected 1000, actual 900 and excluded 100
    /// give 0. With no manifest figure the difference is null, not a number.
    /// </summary>
    public static ImportControlDto Control(string key, string label, decimal? expected, decimal actual,
        decimal excluded = 0, string? note = null) =>
        new(key, label, expected, actual, expected is null ? null : expected.Value - actual - excluded, note);

    // The four controls: receivables, payables, stock value and old job invoices, each against the manifest's control figure.

    public static List<ImportControlDto> Controls(IReadOnlyDictionary<string, string> manifest, ImportPlanInput input)
    {
        decimal? Manifest(string k) => ImportCells.ParseDecimal(ImportCells.Get(manifest, k));
        // Row ids must be unique, because ToDictionary throws on a duplicate.
        var balances = input.RowsOf("BALANCE").ToDictionary(r => r.Id);
        var planned = input.PlannedOf("BALANCE");

        var result = new List<ImportControlDto>();
        if (balances.Count > 0)
        {
            var linked = planned.Where(p => p.Action == "LINK").ToList();
            // Left-out rows are picked by reason code, not by action, so a row that is neither
            // LINK nor this reason is in neither sum.
            var offBook = planned.Where(p => p.ReasonCode == "BALANCE_PARTY_NOT_IMPORTED").ToList();
            // Every planned row id must be among the staged rows, or the lookup throws; a balance
            // that does not parse counts as 0.
            decimal Amount(PlannedRow p) => ImportCells.ParseDecimal(ImportCells.Get(balances[p.RowId].Cells, "balance")).GetValueOrDefault();
            bool Customer(PlannedRow p) => PartyPlanner.TalroriaKind(ImportCells.Get(balances[p.RowId].Cells, "kind")) == "CUSTOMER";

            var owed = Sum(linked.Where(Customer).Select(Amount));
            var neg = Sum(offBook.Where(Customer).Select(Amount));
            // The note is null when nothing was left out; "0.00##" writes two to four decimals.
            result.Add(Control("receivable", "Customers owe you (net)", Manifest("ctl_receivable_net"), owed, neg,
                neg == 0 ? null : $"Left out: {offBook.Count(Customer)} row(s), {neg.ToString("0.00##", CultureInfo.InvariantCulture)}"));
            // Negated, so a supplier balance of -250 counts as 250 owed.
            var owe = -Sum(linked.Where(p => !Customer(p)).Select(Amount));
            var negOwe = -Sum(offBook.Where(p => !Customer(p)).Select(Amount));
            result.Add(Control("payable", "You owe suppliers (net)", Manifest("ctl_payable_net"), owe, negOwe,
                negOwe == 0 ? null : $"Left out: {offBook.Count(p => !Customer(p))} row(s), {negOwe.ToString("0.00##", CultureInfo.InvariantCulture)}"));
        }

        var stock = input.RowsOf("STOCK").ToDictionary(r => r.Id);
        if (stock.Count > 0)
        {
            var planSt = input.PlannedOf("STOCK");
            var sLinked = planSt.Where(p => p.Action == "LINK").Select(p => stock[p.RowId]).ToList();
            // Any stock row not linked counts as left out.
            var sOff = planSt.Where(p => p.Action != "LINK").Select(p => stock[p.RowId]).ToList();
            // Value is qty × avg_rate, so 4 × 12.50 gives 50.00.
            decimal Value(StagedRow r) => ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "qty")).GetValueOrDefault() * ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "avg_rate")).GetValueOrDefault();
            var neg = Sum(sOff.Select(Value));
            result.Add(Control("stock", "Parts stock value", Manifest("ctl_stock_value"), Sum(sLinked.Select(Value)), neg,
                neg == 0 ? null : $"Left out: {sOff.Count} row(s), {neg.ToString("0.00##", CultureInfo.InvariantCulture)}"));
        }

        var jobs = input.RowsOf("JOB").ToDictionary(r => r.Id);
        if (jobs.Count > 0)
        {
            var planSv = input.PlannedOf("JOB");
            decimal Total(PlannedRow p) => ImportCells.ParseDecimal(ImportCells.Get(jobs[p.RowId].Cells, "invoice_total")).GetValueOrDefault();
            // Each job lands on exactly one side, by its effective action.
            var sales = planSv.Where(p => ImportPlanner.WillExist(p.Effective)).ToList();
            var off = planSv.Where(p => !ImportPlanner.WillExist(p.Effective)).ToList();
            var neg = Sum(off.Select(Total));
            // The note counts only left-out jobs with a nonzero total, though the excluded sum
            // covers all of them.
            result.Add(Control("jobs", "Old job invoices (total)", Manifest("ctl_jobs_total"), Sum(sales.Select(Total)), neg,
                neg == 0 ? null : $"Left out: {off.Count(p => Total(p) != 0)} job(s), {neg.ToString("0.00##", CultureInfo.InvariantCulture)}"));
        }

        return result;
    }
}
