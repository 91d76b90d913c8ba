/*
 * Holds the private row shapes that CommissionApi's queries fill: FactRow carries one document
 * line's commission data and turns it into a CommissionFact, while OriginRow, CollectedRow,
 * DocInfoRow and SplitShare carry commission origin, collected-amount, document-header and
 * split-share values. Only FactRow has behaviour; the others are plain settable properties.
 */
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class CommissionApi
{
    private sealed partial class FactRow
    {
        public string DocType { get; set; } = "";

        public string DocNo { get; set; } = "";

        public string EmployeeCode { get; set; } = "";

        public string? CategoryCode { get; set; }

        public Guid? BrandId { get; set; }

        public string? BrandCode { get; set; }

        public Guid? PartyId { get; set; }

        public string? PartyCode { get; set; }

        public decimal Qty { get; set; }

        public decimal Net { get; set; }

        public decimal GrossProfit { get; set; }

        public decimal DiscountPct { get; set; }

        public bool BelowCost { get; set; }

        public Guid? RefDocId { get; set; }

        public string? SplitJson { get; set; }

        /// <summary>
        /// DocDate and EventDate are cut to DateOnly, so any time of day is dropped. Arguments
        /// follow the CommissionFact constructor's order rather than declaration order, so
        /// PartyCode and SplitJson come after RefDocId.
        /// </summary>
        public CommissionFact ToFact() => new CommissionFact(Id, DocId, DocLineId, DocType, DocNo, DateOnly.FromDateTime(DocDate), DateOnly.FromDateTime(EventDate), IsReturn, IsReversal, SalesmanId, EmployeeCode, BranchId, BranchCode, ItemId, ItemCode, GroupId, GroupCode, CategoryCode, BrandId, BrandCode, PartyId, Qty, Net, GrossProfit, DiscountPct, BelowCost, RefDocId, PartyCode, SplitJson);
    }

    private sealed class OriginRow
    {
        public Guid FactId { get; set; }

        public Guid EmployeeId { get; set; }

        public string EmployeeCode { get; set; } = "";

        public Guid DocId { get; set; }

        public Guid? DocLineId { get; set; }

        public Guid? ItemId { get; set; }

        public string Kind { get; set; } = "";

        /// <summary>
        /// Defaults to "NET_SALES" whenever the row is built without this property being set.
        /// </summary>
        public string BaseKind { get; set; } = "NET_SALES";

        public string? SchemeId { get; set; }

        public string? RuleId { get; set; }

        public string Timing { get; set; } = "";

        public decimal Base { get; set; }

        public decimal Qty { get; set; }

        /// <summary>
        /// Rate and Unit are nullable, unlike Factor and Split, so a row can leave either one
        /// unset.
        /// </summary>
        public decimal? Rate { get; set; }

        public decimal? Unit { get; set; }

        public decimal Factor { get; set; }

        public decimal Split { get; set; }

        public decimal Amount { get; set; }

        public decimal Net { get; set; }

        public decimal Gp { get; set; }

        public DateTime EventDate { get; set; }
    }

    private sealed class CollectedRow
    {
        public Guid DocId { get; set; }

        public decimal Amount { get; set; }

        /// <summary>
        /// Kept as DateTime here; FactRow.ToFact shows how this file turns such dates into
        /// DateOnly.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>A write-off allocation (bad debt, not cash). CollectedEventsAsync gathers tenders
        /// and receipts only, so it never sets this.</summary>
        public bool WriteOff { get; set; }
    }

    private sealed class DocInfoRow
    {
        public Guid Id { get; set; }

        public string DocType { get; set; } = "";

        public decimal Total { get; set; }

        public DateTime DocDate { get; set; }

        /// <summary>
        /// Nullable, unlike DocDate, so a document can have no due date.
        /// </summary>
        public DateTime? DueDate { get; set; }
    }

    private sealed class SplitShare
    {
        public string EmployeeCode { get; set; } = "";

        public decimal Pct { get; set; }
    }
}
