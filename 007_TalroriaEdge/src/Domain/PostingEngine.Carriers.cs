/*
 * Declares the nested data carriers shared by the posting engine's other partial parts; none of
 * them holds behaviour. The classes have settable properties with defaults, so they can be built
 * empty and filled one property at a time. The positional records are immutable and compare by
 * value, so two instances with equal fields count as equal.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    private sealed partial record AdjustPick
    {
    }

    /// <summary>
    /// The output of an asset adjustment: GL rows plus any advance VAT reversal rows.
    /// </summary>
    private sealed record AdjustmentBuild(List<GlRow> Rows, List<VatRow> AdvanceVatReversals);

    /// <summary>
    /// The VAT-relieving slice of an advance application: the reversal VAT rows plus
    /// the total VAT relieved.
    /// </summary>
    private sealed record AdvanceVatSlice(List<VatRow> Reversals, decimal VatReversed);

    /// <summary>
    /// The string property defaults to empty rather than null, so reading DocNo on an unfilled row
    /// never yields null.
    /// </summary>
    private sealed class AdvanceStateRow
    {
        public Guid DocId { get; set; }
        public decimal PostedNet { get; set; }
        public decimal AppliedNet { get; set; }
        public decimal GrossDoc { get; set; }
        public string DocNo { get; set; } = "";
    }

    /// <summary>
    /// TaxCodeId is required, while Box, RcmCategoryId and EmirateCode are nullable and stay null
    /// unless set; Direction starts as an empty string, not null.
    /// </summary>
    private sealed class AdvanceVatGroup
    {
        public Guid TaxCodeId { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public short? Box { get; set; }
        public Guid? RcmCategoryId { get; set; }
        public string? EmirateCode { get; set; }
        public string Direction { get; set; } = "";
    }

    /// <summary>
    /// Internal rather than private, so other types in the same assembly can use it. With the
    /// defaults, a header whose currency fields are never set reads as an AED document in AED base
    /// currency at FxRate 1, with two decimals on each side.
    /// </summary>
    internal sealed class DocHeader
    {
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public Guid? BranchId { get; set; }
        public DateTime DocDate { get; set; }
        public int AmendSeq { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
        public Guid? WarehouseId { get; set; }
        public string Currency { get; set; } = "AED";
        public string BaseCurrency { get; set; } = "AED";
        public decimal FxRate { get; set; } = 1m;
        public int DocDecimals { get; set; } = 2;
        public int BaseDecimals { get; set; } = 2;
        public decimal DocDiscount { get; set; }
        public decimal DiscountAfterTax { get; set; }
        public decimal Rounding { get; set; }
        public Guid? RefDocId { get; set; }
        public string? Extra { get; set; }
        public Guid? ServiceOrderId { get; set; }
        public string? EmirateCode { get; set; }
    }
    /// <summary>
    /// Unlike FxRate on the header, Factor has no initializer, so it stays 0 unless a value is
    /// assigned.
    /// </summary>
    private sealed class LineData
    {
        public Guid LineId { get; set; }
        public int LineNo { get; set; }
        public Guid? ItemId { get; set; }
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
        /// <summary>
        /// SerialNos is null when never assigned, which differs from an empty array; TrackSerial
        /// defaults to false.
        /// </summary>
        public string[]? SerialNos { get; set; }
        public string? ItemType { get; set; }
        public string? CostMethod { get; set; }
        public bool TrackSerial { get; set; }
        /// <summary>
        /// TaxRate is nullable, so an unset rate stays null instead of reading as a zero rate.
        /// </summary>
        public decimal? TaxRate { get; set; }
        public string? TaxKind { get; set; }
        public short? BoxSale { get; set; }
        public short? BoxPurchase { get; set; }
    }

    private sealed record AppliedKind(string ExtraKey, string DocType, string ControlAccountType);

    private sealed record AssetPurchaseExtra(string FixedAssetAccountCode, decimal Taxable, decimal Vat);

    private sealed record HeldByTransfer(string SerialNo, Guid TransferDocId, Guid ToWarehouseId);

    /// <summary>
    /// Keeps both a sale box and a purchase box for one tax code, where AdvanceVatGroup holds a
    /// single Box plus a Direction.
    /// </summary>
    private sealed record AdvanceTaxSplit(Guid TaxCodeId, decimal Taxable, decimal Vat, short? BoxSale, short? BoxPurchase);
}
