using Dapper;
using Npgsql;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Reports;

/// Reads behind the Ledger &amp; Books module — the statement a row opens into (an account or a
/// debtors / creditors bill) and the bills list itself.
internal static partial class LedgerBooksApi
{
    /// A statement over a From / To window: opening, debit and credit totals, closing and its
    /// lines. The group and contact fields serve the printed envelope.
    public sealed record StatementResult(string Kind, string Code, string Name, string TypeLabel,
        string From, string To, decimal Opening, decimal Debit, decimal Credit, decimal Closing,
        int Entries, IReadOnlyList<StatementLine> Lines, string GroupCode = "", string GroupName = "",
        string Address = "", string Trn = "", string Contact = "", string ClosingInWords = "");


    /// A statement row as read, addressable by the amendment trail through its document id and
    /// its GL entry id.
    private sealed class RawLine : AmendTrail.IStatementRow
    {
        /// <summary>
        /// Reversal flag, posting time and amendment sequence are kept on the raw row only and are
        /// not copied into StatementLine.
        /// </summary>
        public bool IsReversal { get; set; }
        public DateTime PostedAt { get; set; }
        public int AmendSeq { get; set; }

        /// <summary>
        /// A null DocId is handed to the amendment trail as an empty string, so it never sees null
        /// through the interface.
        /// </summary>
        string AmendTrail.IStatementRow.DocId => DocId ?? "";
        /// <summary>
        /// The trail addresses a row by its GL entry id, not by its position in the list.
        /// </summary>
        string AmendTrail.IStatementRow.RowId => GlEntryId;
        public string AccountId { get; set; } = "";
        public string Status { get; set; } = "";
        public string Event { get; set; } = "";
        public string GlEntryId { get; set; } = "";
        public string Date { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        /// <summary>
        /// DocId and LpoDate have no empty default, so a read can leave them null; DocId is guarded
        /// where the trail reads it.
        /// </summary>
        public string DocId { get; set; }
        public string LpoNo { get; set; } = "";
        public string LpoDate { get; set; }
        public string Narr { get; set; } = "";
        public string ManualRef { get; set; } = "";
        public string ChequeNo { get; set; } = "";
        public string Contra { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    /// One outstanding bill (a debtors or creditors document). GlEntryIds carries the member
    /// legs of the row.
    public sealed partial record BillRow(string PartyCode, string PartyName, string DocId, string DocType,
        bool Opening, string DocNo, string ManualNo, string LpoNo, string LpoDate,
        string SupplierBillNo, string BillDate, string Entered, string Date, string Due, int Days,
        decimal Total, decimal Received, decimal Balance, string Salesman, string[] GlEntryIds);
}
