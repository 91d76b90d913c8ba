using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Reports;

/// <summary>
/// LedgerBooks api endpoints. Every endpoint reads the local Postgres the desktop
/// itself wrote during sync. Nothing here writes.
///
/// /api/ledgers/* is the LedgerBooks contract. The outstanding screen ships
/// names and balances only, so no path this desktop serves carries rates.
/// </summary>
internal static partial class LedgerBooksApi
{
    // ------------------------------------------------------------- outstanding

    /// <summary>
    /// One outstanding balance — a customer in CustomerRows, a supplier in SupplierRows.
    /// Both rows carry all ten fields so the table binds the same columns on either side.
    /// </summary>
    public sealed record OutstandingRow(
        string PartyCode,
        string PartyName,
        string Mobile,
        string Salesman,
        int CreditDays,
        decimal CreditLimit,
        string LastInvoice,
        string LastPayment,
        decimal Overdue,
        decimal Balance);

    /// <summary>
    /// The outstanding report. One screen, both directions: CustomerRows feeds the
    /// Receivable card, SupplierRows the Payable card, and Net compares the two.
    ///
    /// The receivable half stays names and money. Rates are not part of this model;
    /// the supplier half carries none either. CreditLimit is a balance ceiling, not a rate.
    /// </summary>
    public sealed record OutstandingResult(
        string AsOf,
        decimal Receivables,
        int Customers,
        decimal OverdueReceivables,
        decimal Payables,
        int Suppliers,
        decimal Net,
        IReadOnlyList<OutstandingRow> CustomerRows,
        IReadOnlyList<OutstandingRow> SupplierRows,
        // Footer totals for each card.
        decimal CustomerOverdueTotal,
        decimal CustomerBalanceTotal,
        decimal SupplierBalanceTotal);

    /// <summary>
    /// Raw reader shape for one outstanding party. It has no Overdue field, so
    /// OutstandingRow.Overdue is not read straight from this class.
    /// </summary>
    private sealed class OutRaw
    {
        /// <summary>
        /// String fields start as "" so a party whose text value is never set still binds as empty
        /// text rather than null.
        /// </summary>
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Salesman { get; set; } = "";
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        /// <summary>
        /// These two are nullable, unlike the matching non-null strings on OutstandingRow, so a
        /// value has to be supplied when a row is built from this.
        /// </summary>
        public string? LastInvoice { get; set; }
        public string? LastPayment { get; set; }
        /// <summary>
        /// Balance arrives as decimal, which keeps money exact when it is summed into the footer
        /// and card totals.
        /// </summary>
        public decimal Balance { get; set; }
    }

    // ----------------------------------------------------------- chart of accounts

    /// <summary>
    /// One account, or an account group, with its period totals.
    /// </summary>
    public sealed record GroupRow(
        string Code,
        string Name,
        bool IsGroup,
        int Children,
        string Nature,
        decimal Opening,
        decimal Debit,
        decimal Credit,
        decimal Closing);

    /// <summary>
    /// The strip above the list: root down to the account being viewed.
    /// Last entry is the account itself.
    /// </summary>
    public sealed partial record Crumb(string Code, string Name);

    /// <summary>The document behind a party's balance.</summary>
    private sealed partial class BillRaw
    {
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string DocId { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string ManualNo { get; set; } = "";
        public string LpoNo { get; set; } = "";
        public string SupplierBillNo { get; set; } = "";
        /// <summary>
        /// Date and Due are held as text, not DateTime, so any date comparison needs a parse first.
        /// </summary>
        public string Date { get; set; } = "";
        public string Due { get; set; } = "";
        public string Salesman { get; set; } = "";
        /// <summary>
        /// Defaults to an empty array, so a bill with no entry ids can be enumerated without a null
        /// check.
        /// </summary>
        public string[] GlEntryIds { get; set; } = [];
    }
}
