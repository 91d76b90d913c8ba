using System.Collections.Generic;
using System.Linq;
using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One row of Talroria.SvcGarage.Documents — a document (vehicle invoice ZSI / vehicle
/// quotation ZSQ / purchase invoice PI / subwork PI) that is associated with a Job.
/// </summary>
public sealed record JobDocument(
    Guid JobId,
    Guid DocId,
    string DocNo,
    string DocType,
    string Kind,           /* ZSI | ZSQ | PURCHASE | SUBWORK */
    string Status,
    string Date,
    Guid? PartyId,
    string PartyName,
    decimal Net, decimal Vat, decimal Total,
    bool IsDraft,
    bool LinkedByJob,      /* JOB_NO column points at this job             */
    bool TaggedToCentre,   /* NOTE tag points at this job (older estimates) */
    bool HasSubworkLine,   /* PIs — a line is charged to subwork            */
    bool HasPurchaseLine,  /* PIs — a line is charged to Direct (no subwork) */
    decimal SubworkNet, decimal SubworkVat, decimal SubworkTotal,
    decimal PurchaseNet, decimal PurchaseVat, decimal PurchaseTotal);

/// <summary>Money totals for one document kind on a job.</summary>
public sealed record JobDocumentKindTotals(
    string Kind, int Count, decimal Net, decimal Vat, decimal Total);

/// <summary>The result of GetDocumentsAsync — the rows plus per-kind totals.</summary>
public sealed record JobDocuments(
    Guid JobId,
    IReadOnlyList<JobDocument> Documents,
    IReadOnlyList<JobDocumentKindTotals> Totals)
{
    /// <summary>
    /// This includes drafts. Use LiveOf where only confirmed documents should count.
    /// </summary>
    public IReadOnlyList<JobDocument> Of(string kind) => Of(Documents, kind);
    // Live documents only — a draft is not confirmed business, so a count or a sidebar
    // list built from it would be wrong. Callers that genuinely want drafts too (and
    // say so where they show them) use the unfiltered Of().
    public IReadOnlyList<JobDocument> LiveOf(string kind) => Of(Documents.Where(d => !d.IsDraft).ToList(), kind);
    /// <summary>
    /// A PI carrying both a Direct and a subwork line appears in both the PURCHASE and SUBWORK
    /// lists. A non-PI document never appears in either. An unknown or differently cased kind falls
    /// to an exact Kind match and usually yields an empty list.
    /// </summary>
    private static IReadOnlyList<JobDocument> Of(IReadOnlyList<JobDocument> documents, string kind) => kind switch
    {
        // Purchase vs Subwork on a Job are NOT document kinds in the table — they are two
        // lines on the same PI. So split on the line's destination rather than on d.Kind.
        "PURCHASE" => documents.Where(d => d.DocType == "PI" && d.HasPurchaseLine).ToList(),
        "SUBWORK" => documents.Where(d => d.DocType == "PI" && d.HasSubworkLine).ToList(),
        _ => documents.Where(d => d.Kind == kind).ToList(),
    };

    /// <summary>
    /// This reads the precomputed Totals rather than Documents, so it need not agree with
    /// LiveOf(kind).Count. A kind with no totals row gives 0.
    /// </summary>
    public int CountOf(string kind) => Totals.FirstOrDefault(t => t.Kind == kind)?.Count ?? 0;
    /// <summary>
    /// Missing kind gives 0m, the same as a kind whose documents sum to zero.
    /// </summary>
    public decimal TotalOf(string kind) => Totals.FirstOrDefault(t => t.Kind == kind)?.Total ?? 0m;
    /// <summary>
    /// Numbers follow Documents order with drafts dropped. With take = 3 and two live documents,
    /// two numbers come back.
    /// </summary>
    public List<string> Nos(string kind, int take = 3) => LiveOf(kind).Take(take).Select(d => d.DocNo).ToList();
}
