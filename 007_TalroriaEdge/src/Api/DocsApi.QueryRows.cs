/*
 * Declares the private row shapes that DocsApi's query code loads database results into: parties,
 * source documents, document headers and lines, document chains and the links between them, live
 * child documents, past line prices and currency word names. Each type is a nested private class
 * made only of public get/set properties and an implicit parameterless constructor. That is the
 * shape Dapper needs to build an object per result row and fill its properties by matching column
 * names. Only other parts of the partial DocsApi class can see these types, so changing a property
 * name here also means changing the matching column name or alias in those queries.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// A minimal party record, with an identity, two classification strings and a whole-day credit
    /// count; CreditDays is an int, so it stays 0 when no value is assigned.
    /// </summary>
    private sealed class PartyRow
    {
        public Guid Id { get; set; }
        public string Kind { get; set; } = "";
        public string Type { get; set; } = "";
        public int CreditDays { get; set; }
    }

    /// <summary>
    /// Holds only the type, status and optional branch of a source document, enough to decide
    /// things about it without loading the full header.
    /// </summary>
    private sealed class SourceRow
    {
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? BranchId { get; set; }
    }

    /// <summary>
    /// A full document header in one flat row, where party, branch, warehouse, payment term,
    /// salesman, vehicle and service order fields sit beside the document's own fields. Nullable
    /// members can be absent without an error.
    /// </summary>
    private sealed class HeaderRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Type { get; set; } = "";
        /// <summary>
        /// The dates in this row are strings, so any parsing or formatting of them happens where
        /// the row is used.
        /// </summary>
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string Currency { get; set; } = "";
        /// <summary>
        /// The 1m initializer means a header whose rate is never assigned reads as a factor of 1
        /// rather than 0.
        /// </summary>
        public decimal FxRate { get; set; } = 1m;
        public int AmendSeq { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public decimal Subtotal { get; set; }
        public decimal DocDiscount { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal Rounding { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal DiscountAfterTax { get; set; }
        /// <summary>
        /// The two percentages are nullable, unlike the DiscountAfterTax amount, so "no percentage"
        /// stays separate from a percentage of zero.
        /// </summary>
        public decimal? DiscountBeforeTaxPct { get; set; }
        public decimal? DiscountAfterTaxPct { get; set; }
        public Guid? RefDocId { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? VehPlate { get; set; }
        public string? VehMake { get; set; }
        public string? VehModel { get; set; }
        public int? VehYear { get; set; }
        public string? VehVin { get; set; }
        public decimal? VehKm { get; set; }
        public string? Location { get; set; }
        public string? ManualRef { get; set; }
        public decimal? LandedCost { get; set; }
        public bool RcmApplied { get; set; }
        public string? RcmStatementEn { get; set; }
        public string? RcmStatementAr { get; set; }
        public Guid? BranchId { get; set; }
        public string? BranchCode { get; set; }
        public string? WarehouseCode { get; set; }
        public string? PartyTrn { get; set; }
        public string? PartyNameAr { get; set; }
        public string? PartyAddress { get; set; }
        public string? Notes { get; set; }
        public string? PartyLegalName { get; set; }
        public string? SupplyDate { get; set; }
        public string? ExpectedDate { get; set; }
        public int PaymentTermsDays { get; set; }
        public string? DueDate { get; set; }
        public string? PaymentTermCode { get; set; }
        public string? PaymentTermName { get; set; }
        public string? SalesmanCode { get; set; }
        public string? SalesmanName { get; set; }
        public string? SupplierInvoiceNo { get; set; }
        public string? SupplierInvoiceDate { get; set; }
        /// <summary>
        /// Extra is kept as raw text; System.Text.Json is imported here for reading such text as
        /// JSON.
        /// </summary>
        public string? Extra { get; set; }
        public Guid? AssetId { get; set; }
        public Guid? ServiceOrderId { get; set; }
        public string? ServiceOrderNo { get; set; }
        public string? ServiceJobCenterCode { get; set; }
        /// <summary>
        /// RowVersion is a non-null long, so it is 0 in any row built without a value for it.
        /// </summary>
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// One document line, including its tax, discount-rule, batch, serial, return and
    /// source-document details; most members are nullable because a given line may carry only some
    /// of them.
    /// </summary>
    private sealed class DocLineRow
    {
        public int LineNo { get; set; }
        public string? ItemCode { get; set; }
        public string? Description { get; set; }
        public decimal Qty { get; set; }
        public string? Uom { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal DiscAmt { get; set; }
        public string? TaxCode { get; set; }
        public decimal Taxable { get; set; }
        public decimal? VatRate { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
        public string? WarehouseCode { get; set; }
        public string? RackCode { get; set; }
        public Guid? RefLineId { get; set; }
        /// <summary>
        /// ConsumedQty is a non-nullable decimal, so a line with no value for it reads as 0.
        /// </summary>
        public decimal ConsumedQty { get; set; }
        public Guid? Id { get; set; }
        public string? ReturnReasonCode { get; set; }
        public string? ReturnAction { get; set; }
        /// <summary>
        /// An array-valued column maps to this property; it stays null, not an empty array, when
        /// nothing is assigned.
        /// </summary>
        public string[]? SerialNos { get; set; }
        public string? SourceDocNo { get; set; }
        public string? SourceDocType { get; set; }
        public string? SourceDocDate { get; set; }
        public int? SourceLineNo { get; set; }
        public string? SourceLpoNo { get; set; }
        public string? SourceLpoDate { get; set; }
        public string? SourceLocation { get; set; }
        public string? RcmCategoryCode { get; set; }
        public decimal? RcmTaxableValue { get; set; }
        public string? RcmStatementEn { get; set; }
        public string? RcmStatementAr { get; set; }
        public Guid? DiscountRuleId { get; set; }
        public string? DiscountRuleCode { get; set; }
        public string? DiscountRuleName { get; set; }
        public string? DiscountDetailId { get; set; }
        public string? DiscountReason { get; set; }
        public string? Extra { get; set; }
        public string? BatchNo { get; set; }
        public string? ExpiryDate { get; set; }
        public Guid? LineKey { get; set; }
        public decimal? ManualCost { get; set; }
        public Guid? SourceJobId { get; set; }
        public string? JobCenterCode { get; set; }
        public int? SourceRevisionNo { get; set; }
        public string? SourceOrigin { get; set; }
        public string? ItemName { get; set; }
    }

    /// <summary>
    /// One document in a chain, with its quantity and amount totals summed into TotalQty,
    /// ConsumedQty and TotalAmount.
    /// </summary>
    private sealed class ChainDocRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Type { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public int AmendSeq { get; set; }
        public Guid? BranchId { get; set; }
        public decimal TotalQty { get; set; }
        public decimal ConsumedQty { get; set; }
        public decimal TotalAmount { get; set; }
        // The workflow close flag, mode and reason kept in extra.wf (false/null when absent).
        public bool WfClosed { get; set; }
        public string? WfClosedMode { get; set; }
        public string? WfClosedReason { get; set; }
    }

    /// <summary>
    /// A directed link from SourceDocId to TargetDocId. RelationQty is always a number, but
    /// RelationAmount may be null, so a link can carry a quantity without an amount.
    /// </summary>
    private sealed class ChainEdgeRow
    {
        public Guid SourceDocId { get; set; }
        public Guid TargetDocId { get; set; }
        public string Relation { get; set; } = "";
        public decimal RelationQty { get; set; }
        public decimal? RelationAmount { get; set; }
        public bool DraftReserved { get; set; }
    }

    /// <summary>
    /// Only the number, type and status of a child document, enough to name it in a result without
    /// loading its header.
    /// </summary>
    private sealed class LiveChildRow
    {
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// One past line together with its document and party, for listing earlier prices of an item.
    /// </summary>
    private sealed class LineHistoryRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Date { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string? Description { get; set; }
        public decimal Qty { get; set; }
        public string? Uom { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public string? TaxCode { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>
        /// CostAtPost is nullable, so a line with no recorded cost stays distinct from a cost of
        /// zero.
        /// </summary>
        public decimal? CostAtPost { get; set; }
    }

    /// <summary>
    /// Singular, plural and Arabic names for a currency's main unit and its subunit, which are the
    /// pieces needed to write an amount in words.
    /// </summary>
    private sealed class MoneyWordsRow
    {
        public string? UnitName { get; set; }
        public string? UnitNamePlural { get; set; }
        public string? UnitNameAr { get; set; }
        public string? SubunitName { get; set; }
        public string? SubunitNamePlural { get; set; }
        public string? SubunitNameAr { get; set; }
        /// <summary>
        /// SubunitRatio is a plain int and reads as 0 when no value is assigned.
        /// </summary>
        public int SubunitRatio { get; set; }
    }
}
