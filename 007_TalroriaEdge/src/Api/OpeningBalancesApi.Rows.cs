/*
 * Declares the row and result shapes used by opening-balance entry, nested in a static partial
 * class. Being private, the row classes are visible only inside OpeningBalancesApi. The row
 * classes have settable properties, so values can be assigned one at a time. The public records
 * are immutable and compare by value.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class OpeningBalancesApi
{
    private sealed partial record StockPrep
    {
        /// <summary>
        /// Uses init, so this is set only at creation (from the positional parameter) or in a
        /// with-expression copy.
        /// </summary>
        public string OpeningContra { get; init; } = OpeningContra!;
    }

    private sealed class ClaimRow
    {
        /// <summary>
        /// Nullable, so a claim can exist with no linked document.
        /// </summary>
        public Guid?   DocId     { get; set; }
        /// <summary>
        /// Non-nullable strings start empty, so they are never null after construction.
        /// </summary>
        public string  Key       { get; set; } = "";
        public string  Status    { get; set; } = "";
        public string  DocNo     { get; set; } = "";
        public string? DocStatus { get; set; }
        public string? DocDate   { get; set; }
        public string  Hash      { get; set; } = "";
        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public DateTime? PostedAt { get; set; }
    }

    private sealed class OpeningGlRow
    {
        public string  AccountCode { get; set; } = "";
        public string  AccountName { get; set; } = "";
        public string  PartyCode   { get; set; } = "";
        public string  PartyName   { get; set; } = "";
        public string  Narration   { get; set; } = "";
        public Guid    GlEntryId   { get; set; }
        /// <summary>
        /// Debit and Credit are kept as two separate amounts rather than one signed figure.
        /// </summary>
        public decimal Debit       { get; set; }
        public decimal Credit      { get; set; }
    }

    private sealed class OpeningStockRow
    {
        public string    ItemCode      { get; set; } = "";
        public string    ItemName      { get; set; } = "";
        public string    WarehouseCode { get; set; } = "";
        public string    UomCode       { get; set; } = "";
        public string    BatchNo       { get; set; } = "";
        /// <summary>
        /// A string rather than a DateTime, so an absent date stays empty.
        /// </summary>
        public string    ExpiryDate    { get; set; } = "";
        public decimal   Qty           { get; set; }
        public decimal   Rate          { get; set; }
        /// <summary>
        /// Stored next to Qty and Rate, not computed from them here.
        /// </summary>
        public decimal   Value         { get; set; }
        /// <summary>
        /// May be null, so check it before iterating.
        /// </summary>
        public string[]? SerialNos     { get; set; }
        public Guid      StockLedgerId { get; set; }
    }

    /// <summary>One planned party bill: a pre-built DocSubmitRequest plus its
    /// balance contribution.</summary>
    private sealed record PlannedDoc(
        string Endpoint, string Key, OpeningDocKind Kind, string Hash,
        DocSubmitRequest Request, string Label, string PartyCode, string Ref,
        string Currency, decimal Amount, string Side, string AccountCode,
        string? DueDate, string BillDate, int Lines);

    /// <summary>Per-document outcome of the opening post.</summary>
    public sealed record OpeningPostItem(string Kind, string Key, string Label,
        string Status, Guid? DocId, string? DocNo, string? Error = null);

    /// <summary>Opening post response.</summary>
    public sealed partial record OpeningPostResult(string DocNo, Guid DocId, decimal TotalDebit,
        decimal TotalCredit, string FiscalYear, int Posted, int Skipped,
        List<OpeningPostItem> Items);
}
