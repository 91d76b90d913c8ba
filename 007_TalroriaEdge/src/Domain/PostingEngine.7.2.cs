/*
 * Declares the nested data shapes of the posting engine and holds no logic of its own. Classes
 * with settable properties and parameterless constructors suit Dapper's name-based column mapping,
 * so query results can fill them directly. Positional records are immutable and compare by value,
 * and they carry derived tax splits, allocations and drafts between computations.
 */
using System.Collections.Concurrent;

using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain.Accounting;
using Talroria.Edge.Domain.Books;
using Talroria.Edge.Domain.Documents;
using Talroria.Edge.Domain.Numbering;
using Talroria.Edge.Models;

namespace Talroria.Edge.Domain;

/// <summary>
/// Universal posting engine.
///
/// Takes a finalized document snapshot (header + lines) and produces its postings:
/// GL entries, VAT entries, stock movements and payment legs.
/// </summary>
public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Immutable carrier pairing an account code with a taxable amount and its VAT.
    /// </summary>
    private sealed record AssetPurchaseExtra(
        string FixedAssetAccountCode,
        decimal Taxable,
        decimal Vat);

    /// <summary>
    /// This is internal, so it is visible across the assembly, while every other nested type here
    /// is private.
    /// </summary>
    internal sealed class DocHeader
    {
        public Guid Id { get; set; }
        public string DocType { get; set; } = "";
        public Guid CompanyId { get; set; }
        public Guid? BranchId { get; set; }
        public DateTime DocDate { get; set; }
        public string DocNo { get; set; } = "";
        /// <summary>
        /// An int, so it is 0 when no value is assigned.
        /// </summary>
        public int AmendSeq { get; set; }
        public Guid? PartyId { get; set; }
        public Guid? WarehouseId { get; set; }
        public string Status { get; set; } = "";
        /// <summary>
        /// Currency and BaseCurrency both start as "AED" and FxRate as 1, so a header filled
        /// without these values reads as a same-currency document at rate 1.
        /// </summary>
        public string Currency { get; set; } = "AED";
        public string BaseCurrency { get; set; } = "AED";
        public decimal FxRate { get; set; } = 1m;
        /// <summary>
        /// DocDecimals and BaseDecimals both default to 2 when no value is supplied.
        /// </summary>
        public int DocDecimals { get; set; } = 2;
        public int BaseDecimals { get; set; } = 2;
        public decimal DocDiscount { get; set; }
        /// <summary>Document-level discount applied after tax. Defaults to 0.</summary>
        public decimal DiscountAfterTax { get; set; }
        public decimal Rounding { get; set; }
        public Guid? RefDocId { get; set; }
        public string? Extra { get; set; }
        /// <summary>Link to the garage service order the document was created from.
        /// Null for non-garage documents.</summary>
        public Guid? ServiceOrderId { get; set; }
        /// <summary>Emirate of the party. Null on legacy rows.</summary>
        public string? EmirateCode { get; set; }
    }

    /// <summary>
    /// Value-typed members start at zero or false and nullable ones at null. SerialNos, ItemType
    /// and CostMethod have no initializer, so they stay null unless they are assigned.
    /// </summary>
    private sealed class LineData
    {
        public Guid LineId { get; set; }
        public Guid? ItemId { get; set; }
        public int LineNo { get; set; }
        public decimal Qty { get; set; }
        public decimal Factor { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal DiscAmt { get; set; }
        public Guid? TaxCodeId { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? RackId { get; set; }
        public Guid? RefLineId { get; set; }
        public Guid? RcmCategoryId { get; set; }
        public string? Extra { get; set; }
        public string[] SerialNos { get; set; }
        public string ItemType { get; set; }
        public string CostMethod { get; set; }
        public bool TrackSerial { get; set; }
        /// <summary>
        /// TaxRate, TaxKind and the two box numbers are nullable, so a line without a tax code can
        /// leave them unset.
        /// </summary>
        public decimal? TaxRate { get; set; }
        public string? TaxKind { get; set; }
        public short? BoxSale { get; set; }
        public short? BoxPurchase { get; set; }
    }

    /// <summary>
    /// Box numbers stay nullable here, as in LineData and AdvanceTaxRow, so a missing box passes
    /// through unchanged.
    /// </summary>
    private sealed record AdvanceTaxSplit(Guid TaxCodeId, decimal Taxable, decimal Vat, short? BoxSale, short? BoxPurchase);

    /// <summary>
    /// Holds two amounts per target document, AmountDoc and BaseAmount, as separate values.
    /// </summary>
    private sealed record InvoiceAllocation(Guid DocId, decimal AmountDoc, decimal BaseAmount);

    /// <summary>
    /// Currency and FxRate take the same "AED" and 1 defaults as DocHeader.
    /// </summary>
    private sealed class InvoiceOutstandingRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public decimal Outstanding { get; set; }
        public decimal FxRate { get; set; } = 1m;
        public string Currency { get; set; } = "AED";
    }

    /// <summary>
    /// Unlike AdvanceTaxSplit, this refers to the tax by a code string rather than a Guid, and
    /// Direction is free text.
    /// </summary>
    private sealed record JournalVatDraft(string TaxCode, string Direction, decimal Taxable, decimal Vat);

    private sealed class AdvanceTaxRow
    {
        public Guid TaxCodeId { get; set; }
        public string Code { get; set; } = "";
        public decimal Rate { get; set; }
        public short? BoxSale { get; set; }
        public short? BoxPurchase { get; set; }
    }

    private sealed class LiveChildRow
    {
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
    }

    private sealed class LineSourceTypeRow
    {
        public Guid TargetLineId { get; set; }
        public string SourceDocType { get; set; } = "";
    }

    /// <summary>
    /// Currency here defaults to an empty string, not "AED" as in DocHeader and
    /// InvoiceOutstandingRow.
    /// </summary>
    private sealed class SourceLineRow
    {
        public Guid SourceLineId { get; set; }
        public Guid SourceDocId { get; set; }
        public string SourceDocNo { get; set; } = "";
        public string SourceDocType { get; set; } = "";
        public string SourceStatus { get; set; } = "";
        public int SourceLineNo { get; set; }
        public Guid? ItemId { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Qty and ConsumedQty are held side by side, so the remaining quantity is their
        /// difference. For example, Qty 10 with ConsumedQty 4 leaves 6.
        /// </summary>
        public decimal ConsumedQty { get; set; }
        public Guid? PartyId { get; set; }
        public Guid CompanyId { get; set; }
        public string Currency { get; set; } = "";
        public Guid? SourceServiceOrderId { get; set; }
    }

    /// <summary>
    /// Each row names a source line, its document and a quantity.
    /// </summary>
    private sealed class ConsumptionReleaseRow
    {
        public Guid SourceDocId { get; set; }
        public Guid SourceLineId { get; set; }
        public decimal Qty { get; set; }
    }

    private sealed class ConsumptionChildRow
    {
        public decimal Qty { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
    }

    /// <summary>
    /// Groups a line count with total and consumed quantities under one DocType.
    /// </summary>
    private sealed class FlowStatusRow
    {
        public string DocType { get; set; } = "";
        public int LineCount { get; set; }
        public decimal Qty { get; set; }
        public decimal ConsumedQty { get; set; }
    }

    /// <summary>
    /// Three quantities for one order line, each defaulting to zero.
    /// </summary>
    private sealed class OrderFlowLineRow
    {
        public decimal OrderedQty { get; set; }
        public decimal FulfilledQty { get; set; }
        public decimal InvoicedQty { get; set; }
    }
}
