/*
 * Declared nowhere, written from their callers: the row shapes the tax and trade analysis queries
 * (AnalysisBooksApi.5/.6) read, with a property per column alias of their SELECT, and the small
 * balance-sheet methods of BuildBs (AnalysisBooksApi.7).
 */
namespace Talroria.Edge.Reports;

internal static partial class AnalysisBooksApi
{
    /// <summary>One GROUPING SETS row of the VAT analysis: Dim names the set (tax, period, box, party, all).</summary>
    private sealed class VRow
    {
        public string Dim { get; set; } = "";
        public string Direction { get; set; } = "";
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public decimal Rate { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public int Docs { get; set; }
    }

    /// <summary>One GROUPING SETS row of the trade analysis; net figures are invoiced less returns and credit notes.</summary>
    private sealed class TRow
    {
        public string Dim { get; set; } = "";
        public string Key { get; set; } = "";
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
        public int Docs { get; set; }
        public int RetDocs { get; set; }
        public decimal Inv { get; set; }
        public decimal Ret { get; set; }
        public decimal Cn { get; set; }
        public decimal TaxInv { get; set; }
        public decimal TaxRet { get; set; }
        public decimal TaxCn { get; set; }
        public decimal CostInv { get; set; }
        public decimal CostRet { get; set; }
        public decimal QtyInv { get; set; }
        public decimal QtyRet { get; set; }
        public decimal Net => Inv - Ret - Cn;
        public decimal NetTax => TaxInv - TaxRet - TaxCn;
        public decimal NetCost => CostInv - CostRet;
    }

    /// <summary>The ledger's account type is one of the named categories.</summary>
    private static bool IsCat(StatementBooksApi.Led l, params string[] types) => types.Contains(l.A.AccountType);

    /// <summary>Sum of the ledgers' closing balances (debit positive).</summary>
    private static decimal Amt(IEnumerable<StatementBooksApi.Led> ledgers) => ledgers.Sum(l => l.Closing);

    /// <summary>A ratio to two places; nil when the divisor is nil.</summary>
    private static decimal Div(decimal a, decimal b) => b == 0 ? 0m : Math.Round(a / b, 2, MidpointRounding.AwayFromZero);

    /// <summary>One slice of a balance mix: the label and the ledgers' summed closing.</summary>
    private static AnRow MixRow(string label, IEnumerable<StatementBooksApi.Led> ledgers) => An.Row(label, label, [Amt(ledgers)]);
}
