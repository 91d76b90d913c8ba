/*
 * Turns a legacy visit record into the job shape used by the full vehicle history, and declares a
 * fixed list of document kinds, a store cost sum and the private row classes the rest of this
 * partial class fills and reads. ToLegacy splits a visit's lines into labour and parts by item
 * type, and it blanks every money value when prices are hidden. The row classes are plain holders
 * with public setters. Their non-null strings default to "", so a row that is never given one of
 * these values keeps an empty string, not null. PartDraft alone starts with the issue kind
 * "NOT_YET" and the status "OPEN", and its quantity, amount, cost, issue kind and status can
 * change after it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageVehicleFullHistoryApi
{
    /// <summary>
    /// Each legacy line becomes either a labour entry or a part entry. Fields the legacy record
    /// lacks are passed as null, empty collections or fixed values such as "SERVICE", "BILLING" and
    /// "DONE".
    /// </summary>
    private static FullHistoryJobDto ToLegacy(LegacyVisitDto v, bool showPrices)
    {
        // Labour is any line whose item type is neither STOCK nor PART, compared ignoring case, so
        // a null or unrecognised type lands here. A null quantity becomes 0.
        var labour = v.Lines
            .Where(l => !string.Equals(l.ItemType, "STOCK", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(l.ItemType, "PART", StringComparison.OrdinalIgnoreCase))
            .Select(l => new FullHistoryLabourDto(null, null, l.Description, "SERVICE", l.Qty ?? 0,
                null, null, [], "DONE", null, showPrices ? l.Amount : null))
            .ToList();
        // This filter is the exact complement of the labour filter, so each line appears in
        // exactly one of the two lists. A line typed "part" in lower case still comes here.
        var parts = v.Lines
            .Where(l => string.Equals(l.ItemType, "STOCK", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(l.ItemType, "PART", StringComparison.OrdinalIgnoreCase))
            .Select(l => new FullHistoryPartDto(null, null, "", l.Description, l.Qty ?? 0, null,
                "BILLING", "DONE", showPrices ? l.Amount : null, null, null, null, null, null, null, null, null, null))
            .ToList();
        // The job kind is "LEGACY". Insurance is flagged only when an insurer name is present.
        // Like the line amounts, the visit total is null when showPrices is false, and the
        // complaints text is split by SplitComplaints.
        return new FullHistoryJobDto("LEGACY", v.Id, v.LegacyNo, v.VisitDate, v.DeliveredDate,
            v.Odometer, null, v.StateGroup, v.DisplayStatus, null, SplitComplaints(v.Complaints), [],
            v.AdvisorName, false, v.InsurerName is not null, v.InsurerName, [],
            showPrices ? v.AmountTotal : null, null, labour, parts, [], [], [], null);
    }

    /// <summary>
    /// Holds eight document kinds in a fixed sequence from ESTIMATE to GATE_PASS; a kind that is
    /// not listed has no position in it.
    /// </summary>
    private static readonly string[] DocOrder =
        ["ESTIMATE", "ADDITIONAL", "ADVANCE", "PROFORMA", "INVOICE", "RECEIPT", "CREDIT_NOTE", "GATE_PASS"];

    /// <summary>
    /// A missing cost counts as zero, so rows costing 5, null and 3 sum to 8, and an empty set
    /// gives 0.
    /// </summary>
    private static decimal StoreCost(IEnumerable<StoreRow> rs) => rs.Sum(r => r.Cost ?? 0m);

    private sealed class LightRow
    {
        public Guid DocId { get; set; }
        public string Date { get; set; } = "";
        public bool HasInsurance { get; set; }
        public long RowVersion { get; set; }
    }

    private sealed class VisitRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        public string? WorkflowTone { get; set; }
        public string? AdvisorName { get; set; }
        public string? Complaints { get; set; }
        public string? InsurerName { get; set; }
    }

    private sealed class MetaRow
    {
        public Guid VisitId { get; set; }
        public decimal? OdoIn { get; set; }
        public decimal? OdoOut { get; set; }
    }

    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public int? Months { get; set; }
        public int? Days { get; set; }
        public int? Km { get; set; }
    }

    private sealed class ReleaseRow
    {
        public Guid JobId { get; set; }
        public string ReleasedOn { get; set; } = "";
        public string? GatePassNo { get; set; }
    }

    private sealed class InvoiceRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
        public Guid JobId { get; set; }
        public bool HasSettlement { get; set; }
        public decimal Outstanding { get; set; }
    }

    private sealed class CreditRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// JobId and RefDocId are nullable here, unlike the job key on InvoiceRow, so a credit note
        /// row may carry no job or referenced document.
        /// </summary>
        public Guid? JobId { get; set; }
        public Guid? RefDocId { get; set; }
    }

    private sealed class ReceiptRow
    {
        public Guid InvoiceId { get; set; }
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal Amount { get; set; }
    }

    private sealed class RevisionRow
    {
        public Guid JobId { get; set; }
        public string JobDocNo { get; set; } = "";
        public string Kind { get; set; } = "";
        public int RevisionNo { get; set; }
        public string Date { get; set; } = "";
        public decimal Total { get; set; }
    }

    private sealed class StoreRow
    {
        public Guid DocId { get; set; }
        public bool IsConsumable { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public Guid ItemId { get; set; }
        public string? Uom { get; set; }
        public decimal Qty { get; set; }
        public string? Direction { get; set; }
        public decimal? Cost { get; set; }
    }

    private sealed class PartDraft
    {
        public Guid? LineKey { get; init; }
        public Guid? ItemId { get; init; }
        public decimal Qty { get; set; }
        public string? Uom { get; init; }
        public string ItemCode { get; init; } = "";
        public string Name { get; init; } = "";
        public decimal? Amount { get; set; }
        public string IssueKind { get; set; } = "NOT_YET";
        public decimal? Cost { get; set; }
        public string Status { get; set; } = "OPEN";
    }

    private sealed class PiLineRow
    {
        public Guid DocId { get; set; }
        public Guid? ItemId { get; set; }
        public string Name { get; set; } = "";
    }

    private sealed class PayRow
    {
        public Guid DocId { get; set; }
        public decimal Owed { get; set; }
        public decimal Paid { get; set; }
    }

    private sealed class LastBoughtRow
    {
        public Guid JobId { get; set; }
        public Guid ItemId { get; set; }
        public Guid DocId { get; set; }
        public Guid? PartyId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string? PartyName { get; set; }
    }

    private sealed class AllInvoiceRow
    {
        public string Status { get; set; } = "";
        public string? Currency { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Outstanding { get; set; }
    }
}
