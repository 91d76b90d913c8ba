/*
 * Declares the private row and record shapes that PostingEngine uses to carry query results and
 * intermediate posting values; none of them holds behaviour or shared state. The classes have
 * parameterless constructors and settable properties, which suits Dapper's mapping of result
 * columns to properties by name. The positional records are immutable values that are built in
 * code. Because the types are nested and private, every partial part of PostingEngine can use
 * them, but nothing outside the class can.
 */
using Microsoft.Extensions.Options;
using Npgsql;
using System;
using Dapper;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    private sealed record InvoiceAllocation(Guid DocId, decimal AmountDoc, decimal BaseAmount);
    /// <summary>
    /// The initializers act as fallbacks: if a query's result has no FxRate or Currency column,
    /// Dapper leaves the property alone, so the row keeps a rate of 1 and AED instead of 0 and an
    /// empty string.
    /// </summary>
    private sealed class InvoiceOutstandingRow { public Guid DocId { get; set; } public string DocNo { get; set; } = ""; public decimal FxRate { get; set; } = 1m; public decimal Outstanding { get; set; } public string Currency { get; set; } = "AED"; }
    private sealed record JournalVatDraft(string TaxCode, string Direction, decimal Taxable, decimal Vat);
    /// <summary>
    /// The box numbers are nullable, so a tax code with no sale or purchase box maps a database
    /// NULL to null rather than to 0.
    /// </summary>
    private sealed class AdvanceTaxRow { public Guid TaxCodeId { get; set; } public string Code { get; set; } = ""; public decimal Rate { get; set; } public short? BoxSale { get; set; } public short? BoxPurchase { get; set; } }
    private sealed class LiveChildRow { public string DocNo { get; set; } = ""; public string DocType { get; set; } = ""; public string Status { get; set; } = ""; }
    private sealed class LineSourceTypeRow { public Guid TargetLineId { get; set; } public string SourceDocType { get; set; } = ""; }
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
        public decimal ConsumedQty { get; set; }
        public Guid? PartyId { get; set; }
        public Guid CompanyId { get; set; }
        public string Currency { get; set; } = "";
        /// <summary>
        /// If the query doesn't select Factor, the property keeps the initializer value of 1
        /// instead of defaulting to 0.
        /// </summary>
        public decimal Factor { get; set; } = 1m;
        public Guid? SourceServiceOrderId { get; set; }
        public bool SourceClosed { get; set; }
        public string? SourceExtra { get; set; }
    }
    private sealed class ConsumptionReleaseRow { public Guid SourceDocId { get; set; } public Guid SourceLineId { get; set; } public decimal Qty { get; set; } public string Relation { get; set; } = ""; }
    private sealed class ConsumptionChildRow { public string DocNo { get; set; } = ""; public string DocType { get; set; } = ""; public decimal Qty { get; set; } }
    private sealed class FlowStatusRow { public string DocType { get; set; } = ""; public int LineCount { get; set; } public decimal Qty { get; set; } public decimal ConsumedQty { get; set; } }
    private sealed class OrderFlowLineRow { public decimal OrderedQty { get; set; } public decimal FulfilledQty { get; set; } public decimal InvoicedQty { get; set; } }
    private sealed record GrniClear(CalcLine Line, Guid ItemId, Guid WarehouseId, string CostMethod, Guid GrnLineId, Guid GrnDocId, string GrnNo, Guid? GrnPartyId, decimal Clear);
    /// <summary>
    /// Unlike the mutable row classes, this record can't change after it is built; a
    /// with-expression gives a changed copy, and equality compares every field.
    /// </summary>
    private sealed record ReceiptLine(Guid GrnDocId, string GrnNo, Guid? PartyId, bool Accrued, Guid? WarehouseId, decimal Qty, decimal Value);
}
