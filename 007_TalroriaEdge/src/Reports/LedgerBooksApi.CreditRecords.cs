/*
 * Declares the data shapes of a credit statement: a raw bill with dates, day count, total and
 * balance; party groups pairing bill rows with their figures; per-document-kind amounts; and a
 * result joining headline totals, two OtherBlock sections and the party groups. The types carry
 * data without behaviour.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Reports;

/// <summary>
/// Reports → Account Statement — customer and supplier: the bills, the
/// party groups, the per-kind totals and the statement itself.
/// </summary>
internal static partial class LedgerBooksApi
{
    public sealed partial record BillRow;

    private sealed partial class BillRaw
    {
        public bool    Opening  { get; set; }
        /// <summary>
        /// Dates stay strings, so no parsing or ordering happens here.
        /// </summary>
        public string  LpoDate  { get; set; }
        public string  BillDate { get; set; }
        public string  Entered  { get; set; }
        public int     Days     { get; set; }
        public decimal Total    { get; set; }
        public decimal Balance  { get; set; }
    }

    /// <summary>
    /// Total, Received and Balance sit beside Rows; nothing here keeps them in step with the rows.
    /// </summary>
    public sealed record PartyGroup(
        string PartyCode, string PartyName,
        decimal Total, decimal Received, decimal Balance,
        IReadOnlyList<BillRow> Rows);

    public sealed record KindAmount(string DocType, int Documents, decimal Amount);

    public sealed record CreditStatementResult(
        string Kind, string AsOf, string From, int OpenInvoices,
        decimal TotalValue, decimal Received, decimal Balance, decimal Overdue,
        int Parties, decimal Net, OtherBlock Others,
        OtherBlock Credits, IReadOnlyList<PartyGroup> Groups);

    /// <summary>
    /// Serves both Others and Credits in the result, each with a count, amount, per-kind breakdown
    /// and rows.
    /// </summary>
    public sealed record OtherBlock(int Documents, decimal Amount,
        IReadOnlyList<KindAmount> Kinds, IReadOnlyList<BillRow> Rows);
}
