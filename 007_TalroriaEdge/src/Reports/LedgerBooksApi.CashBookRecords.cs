namespace Talroria.Edge.Reports;

/// <summary>
/// Cash book, bank register, and outstanding bills/receivables/payables.
/// </summary>
internal static partial class LedgerBooksApi
{
    /// <summary>One account within a company's account tree.</summary>
    internal sealed partial class TreeAcct { public Guid? ParentId { get; set;
        } public bool IsGroup { get; set; } public string Code { get; set;
        } = ""; public string Name { get; set; } = ""; public string Root {
        // Root is a plain string that defaults to empty, never null, so callers can compare or
        // group by it without a null check.
        get; set; } = ""; }
    /// <summary>Per-account opening balance with debit and credit totals.</summary>
    internal sealed class TreeLeaf { public Guid AccountId { get; set; }
        /// <summary>
        /// Op is the opening balance carried into the period; Dr and Cr are the period's debit and
        /// credit totals.
        /// </summary>
        public decimal Op { get; set; } public decimal Dr { get; set; }
        public decimal Cr { get; set; } }
    /// <summary>One cash or bank account's line in the cash book.</summary>
    public sealed record CashBookRow(string Code, string Name, string AccountNo,
        string Kind, string GroupName, decimal Opening, decimal Receipts,
        decimal Payments, int Entries, decimal Closing);
    /// <summary>Cash book for a period: per-account rows plus the totals.</summary>
    public sealed record CashBookResult(string From, string To, decimal CashInHand,
        decimal BankBalances, decimal TotalClosing, IReadOnlyList<CashBookRow> Rows,
        decimal Opening, decimal Receipts, decimal Payments, int Entries,
        decimal Closing, decimal CardPendingSettlement = 0m);
}
