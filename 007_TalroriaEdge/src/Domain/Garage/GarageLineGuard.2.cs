using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Posting-time guard for an invoice built off a job (SI / PFI). Sits in the post pipeline and
/// validates only when the invoice is actually <i>linked</i> to a job —
/// <c>doc.service_order_id</c> set or a line sourced from a job-card/AWV line — so an ordinary
/// invoice posts unchanged. The linked doc must be a posted job card the workflow has not closed;
/// the party must be that job's customer, or an insurance company the insurance guard allows, and
/// the excess Sales Invoice to an insurer skips the remaining checks. A JC/AWV-sourced line must
/// not point at a deleted source line or at another job. The only line an invoice may carry without
/// a source is an item added at the counter, and only on the customer's own Sales Invoice. Every
/// traced line must be billable, priced no higher (and discounted no less) than the job line, and
/// keep its tax code and unit of measure. A Sales Invoice may not bill a part already issued to the
/// job as a material, and on a proforma invoice each line's quantity must fit the remaining open
/// quantity on its trace.
/// </summary>
internal static class GarageLineGuard
{
    public static async Task ValidateAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        PostingEngine.DocHeader doc, bool garageLicensed, CancellationToken ct)
    {
        // The line query left-joins the source line and its document, so a line without a source
        // still loads with every Src field null. JobSourced is then false for it.
        var lines = (await conn.QueryAsync<GuardLine>(new CommandDefinition(@"
SELECT l.id AS Id, l.line_no AS LineNo, l.item_id AS ItemId, l.qty AS Qty, l.rate AS Rate, l.disc_pct AS DiscPct,
       l.tax_code_id AS TaxCodeId, l.uom_id AS UomId, l.ref_line_id AS RefLineId,
       sl.is_deleted AS SrcLineDeleted, sl.uom_id AS SrcUomId, sd.id AS SrcDocId, sd.doc_type AS SrcType,
       sd.doc_no AS SrcNo, sd.garage_job_id AS SrcJobId,
       COALESCE((l.extra->>'addedAtBilling')::boolean, false) AS AddedAtBilling
FROM doc_line l
LEFT JOIN doc_line sl ON sl.id = l.ref_line_id
LEFT JOIN doc sd ON sd.id = sl.doc_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted
ORDER BY l.line_no",
                new { DocId = doc.Id }, tx, cancellationToken: ct))).AsList();
        // Guarded whenever the invoice is linked to a job or carries a line sourced from one.
        if (doc.ServiceOrderId is null && !lines.Any(l => l.JobSourced)) return;

        // The licence is checked only after the early return, so an invoice not linked to a job
        // posts without the feature.
        if (!garageLicensed)
            throw new TalroriaPostingException("LICENSE_FEATURE",
                "Feature 'PackGarage' is not licensed; cannot post a job invoice.");

        var noun = Noun(doc.DocType);

        // The workflow definition is joined per company for JC documents. When the job has no
        // matching state, WorkflowTerminal comes back false, so only the legacy status gates
        // billing.
        var job = doc.ServiceOrderId is { } jobId
            ? await conn.QuerySingleOrDefaultAsync<JobRow>(new CommandDefinition(@"
SELECT d.doc_no AS DocNo, d.party_id AS PartyId, d.status AS Status, d.workflow_state AS WorkflowState,
       ws.name AS WorkflowStateName, COALESCE(ws.is_terminal, false) AS WorkflowTerminal
FROM doc d
LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted
WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted",
                new { JobId = jobId, doc.CompanyId }, tx, cancellationToken: ct))
            : null;
        // A missing, deleted, other-company or non-JC job is treated like an unlinked one. A job
        // that is neither SUBMITTED nor AMENDED counts as not posted unless its status is
        // CANCELLED.
        if (job is null || job.Status is not ("SUBMITTED" or "AMENDED"))
            throw new TalroriaPostingException("GARAGE_JOB_LINK",
                $"This {noun} has lines from a job card, but it is not linked to a posted job" +
                $"{(job is null ? "" : $" ({Display(job.DocNo)} is {(job.Status == "CANCELLED" ? "cancelled" : "not posted yet")})")}.");
        // The amendment suffix is stripped here, so every later message names the job as the
        // cashier knew it.
        var jobNo = Display(job.DocNo);
        // a job the workflow closed is no longer billable, whatever its legacy status says (§4.1)
        if (ClosedForBilling(job.WorkflowState, job.WorkflowTerminal))
            throw new TalroriaPostingException("GARAGE_JOB_CLOSED",
                string.Equals(job.WorkflowState, "CANCELLED", StringComparison.OrdinalIgnoreCase)
                    ? "This job is cancelled, so it cannot be invoiced."
                    : "This job is " + (job.WorkflowStateName ?? job.WorkflowState ?? "closed").ToLowerInvariant() + ", so it cannot be invoiced.");
        // The excess Sales Invoice is the only invoice an insurer is ever billed; it legitimately
        // mixes garages-own lines with the job's AWV/JC-sourced lines, so it must not hit the
        // party or line checks below.
        var excessSiToInsurer = doc.DocType == "SI"
            && await GarageInsuranceGuard.IsExcessInvoiceAsync(conn, tx, doc.Id, ct);
        // This return comes before the party, counter-item, source, approval, price, tax, unit,
        // issued-part and quantity checks, so none of them applies to the excess Sales Invoice.
        if (excessSiToInsurer) return;

        // A different party passes only when the insurance guard allows an insurer as the target.
        // The hint is fetched only on refusal.
        if (doc.PartyId != job.PartyId
            && !await GarageInsuranceGuard.AllowsInsurerTargetAsync(conn, tx, doc, "JC", doc.ServiceOrderId!.Value, doc.ServiceOrderId, garageLicensed, ct))
            throw new TalroriaPostingException("GARAGE_PARTY_MISMATCH",
                $"The customer on this {noun} is not the job card's customer ({jobNo})" + await GarageInsuranceGuard.InsurerHintAsync(conn, tx, doc, doc.ServiceOrderId!.Value, ct) + ".");

        // a line that tracks a job-card/AWV line must not be pointing at a deleted line
        // or a line that now lives on another job (§3.1)
        foreach (var l in lines)
            if (l.JobSourced && l.SrcLineDeleted == true)
                throw new TalroriaPostingException("GARAGE_JOB_CHANGED", $"{Display(l.SrcNo)} changed after this draft was made — use Refresh from job.");
        // A JC source must be the linked job itself, while an AWV source must carry that job's id.
        foreach (var l in lines)
            if ((l.SrcType == "JC" && l.SrcDocId != doc.ServiceOrderId)
                || (l.SrcType == "AWV" && l.SrcJobId != doc.ServiceOrderId))
                throw new TalroriaPostingException("GARAGE_JOB_MISMATCH", $"Line {l.LineNo}: {Display(l.SrcNo)} belongs to another job.");

        // An item added at the counter (§5.1.1) is an ordinary plain invoice line the cashier typed
        // at billing — "Added at billing" on the grid, an <c>addedAtBilling</c> marker in
        // <c>doc_line.extra</c>, no source <c>ref_line_id</c>. It is not insurance cash, so a
        // proforma, or the SI that claims it, must not carry one; such a line belongs on the
        // customer's own Sales Invoice.
        var counterItems = lines.Where(CounterItem).ToList();
        // A counter item passes only on a Sales Invoice whose party is the job's own customer. The
        // same Sales Invoice billed to an allowed insurer is refused here.
        if (counterItems.Count > 0
            && (doc.DocType != "SI" || doc.PartyId != job.PartyId))
            throw new TalroriaPostingException("GARAGE_COUNTER_ITEM",
                $"Line {counterItems[0].LineNo}: an item added at the counter goes on the customer's own invoice — not on a proforma or the insurance company's invoice.");

        // an invoice bills the job's lines — every line but a counter item must trace to a job-card/AWV line
        foreach (var l in lines)
            if (!CounterItem(l) && (l.RefLineId is null || !l.JobSourced))  // counter item, no source (§5.1.1)
                throw new TalroriaPostingException("GARAGE_LINE_UNSOURCED", $"Line {l.LineNo}: a job invoice can only bill job lines — add it through an Additional Work Voucher.");

        // approval + price, per line; a line that is not billable fails here.
        var states = (await JobLineStates.LoadAsync(conn, tx, doc.CompanyId, doc.ServiceOrderId!.Value, ct))
            .ToDictionary(s => s.LineId);
        // All refused lines are collected before throwing, so the message can count every line
        // still awaiting the customer. A traced line with no entry in the job's line states is
        // skipped here and in the price, tax and unit checks below.
        var notApproved = lines.Where(l => l.RefLineId is { } rl && states.TryGetValue(rl, out var s) && !s.Billable).ToList();
        if (notApproved.Count > 0)
            throw new TalroriaPostingException("GARAGE_LINE_NOT_APPROVED", NotApprovedMessage(notApproved.Select(l => (l.LineNo, states[l.RefLineId!.Value])).ToList()));
        foreach (var l in lines)
        {
            if (l.RefLineId is not { } refId || !states.TryGetValue(refId, out var st)) continue;
            // A rate equal to the job line's passes. Both checks are needed because a lower
            // discount at the same rate would raise the charge just as a higher rate would.
            if (l.Rate > st.Rate || l.DiscPct < st.DiscPct)
                throw new TalroriaPostingException("GARAGE_LINE_PRICE", st.DocType == "AWV"
                    ? $"Line {l.LineNo}: price is above the additional work voucher — amend the voucher."
                    : $"Line {l.LineNo}: price is above the approved estimate — amend the job and re-approve.");
        }
        foreach (var l in lines)
        {
            if (l.RefLineId is not { } refId || !states.TryGetValue(refId, out var st)) continue;
            if (l.TaxCodeId != st.TaxCodeId) throw new TalroriaPostingException("GARAGE_LINE_TAX", $"Line {l.LineNo}: tax code differs from the job line.");
        }
        foreach (var l in lines)
        {
            if (l.RefLineId is not { } refId || !states.TryGetValue(refId, out _)) continue;
            // The unit is compared with the source line's own unit from the line query, not with
            // the job line state used for price and tax.
            if (l.UomId != l.SrcUomId) throw new TalroriaPostingException("GARAGE_LINE_UOM", $"Line {l.LineNo}: unit of measure differs from the job line.");
        }
        // a part already issued to this job as a material (a non-consumable ADJ) would leave the
        // store a second time when the Sales Invoice posts
        if (doc.DocType == "SI")
        {
            var itemIds = lines.Where(l => l.RefLineId is not null && l.ItemId is not null).Select(l => l.ItemId!.Value).Distinct().ToArray();
            // The sum is issued minus returned per item over non-consumable ADJ documents of this
            // job, so a part returned in full nets to zero and drops out through HAVING. Only the
            // first offending part by name is reported.
            if (itemIds.Length > 0 && await conn.QueryFirstOrDefaultAsync<(string Name, decimal Qty)?>(new CommandDefinition(@"
SELECT i.name, SUM(s.qty_out - s.qty_in)
FROM stock_ledger s
JOIN doc d ON d.id = s.doc_id
JOIN item i ON i.id = s.item_id
WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'ADJ' AND NOT d.is_deleted
  AND COALESCE(d.extra->>'garageKind', '') <> 'CONSUMABLE' AND NOT s.is_deleted AND s.item_id = ANY(@Items)
GROUP BY i.name HAVING SUM(s.qty_out - s.qty_in) > 0
ORDER BY i.name LIMIT 1",
                new { doc.CompanyId, JobId = doc.ServiceOrderId!.Value, Items = itemIds }, tx, cancellationToken: ct)) is (var partName, var stockOut))
                throw new TalroriaPostingException("GARAGE_PART_ALREADY_ISSUED",
                    $"{partName}: {QtyText(stockOut)} already issued to this job as a material, so the invoice would take it out of the store twice. Return it to the store first (Parts tab, Return to Store; a manager reopens a completed job for that), then make the invoice.");
        }

        // remaining billable per trace (§5.1 step 4) — proforma invoice only.
        if (doc.DocType == "PFI")
        {
            // This dictionary is keyed by job line id, so it keeps a running total of what this
            // proforma has already billed against each trace.
            var remaining = new Dictionary<Guid, decimal>();
            foreach (var l in lines)
            {
                if (l.RefLineId is not { } refId || !states.TryGetValue(refId, out var st)) continue;
                var prior = remaining.GetValueOrDefault(st.LineId);
                remaining[st.LineId] = prior + l.Qty;
                // Quantities add up per job line, not per invoice line, so two invoice lines
                // tracing the same job line share its open quantity. With an open quantity of 5
                // and lines of 3 and 3, the second line fails and the message reports 2 left to
                // bill.
                if (prior + l.Qty > st.OpenQty)
                    throw new TalroriaPostingException("GARAGE_LINE_QTY", $"Line {l.LineNo}: only {QtyText(st.OpenQty - prior)} left to bill on {Display(st.DocNo)} line {st.LineNo}.");
            }
        }
    }

    /// <summary>
    /// What still needs the customer before a line can be invoiced, as the refusal's words.
    /// "Approve it now" stays only while a refused line is still pending or stale; otherwise the
    /// first refused line was declined or taken off the job, and the message says so.
    /// </summary>
    internal static string NotApprovedMessage(IReadOnlyList<(int LineNo, JobLineState State)> refused)
    {
        // Lines are counted by distinct job line, so two invoice lines tracing one pending job
        // line count as one. When none is pending or stale, only the first refused line is named.
        var answerable = refused.Where(r => r.State.State is "PENDING" or "STALE")
            .Select(r => r.State.LineId).Distinct().Count();
        return answerable switch
        {
            1 => "1 line still needs the customer's OK — approve it now.",
            > 1 => $"{answerable} lines still need the customer's OK — approve them now.",
            _ => refused[0].State.State == "DECLINED"
                ? $"Line {refused[0].LineNo} was declined by the customer, so it cannot be invoiced. Take it off the invoice."
                : $"Line {refused[0].LineNo} was taken off the job, so it cannot be invoiced. Take it off the invoice.",
        };
    }

    /// <summary>
    /// A terminal workflow state with this code still leaves the job billable. The comparison
    /// ignores case.
    /// </summary>
    internal const string DeliveredState = "DELIVERED";

    /// <summary>
    /// closed-to-billing per the live workflow: the job's current state is terminal and it did not
    /// end at DELIVERED — a job that never ran workflow transitions has no terminal state, so the
    /// legacy status still owns the gate. Returned conditions only; call sites own wording.
    /// </summary>
    internal static bool ClosedForBilling(string? workflowState, bool workflowTerminal)
        => workflowTerminal && !string.Equals(workflowState, DeliveredState, StringComparison.OrdinalIgnoreCase);

    /// <summary>item added at the counter: marked <c>extra.addedAtBilling</c> since
    /// the UI tags the grid "Added at billing", and still source-less</summary>
    private static bool CounterItem(GuardLine l) => l.AddedAtBilling && l.RefLineId is null;

    /// <summary>doc_no as the cashier saw it when the document was created — the stored number
    /// may carry a "/A1" amendment suffix, which stays internal; strip it so the invoice message
    /// does not suggest the document is an amendment.</summary>
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A null number displays as an empty string. Only a trailing "/A" followed by digits is
    /// removed, so "JC-7/A2" displays as "JC-7".
    /// </summary>
    private static string Display(string? docNo) => AmendSuffix.Replace(docNo ?? "", "");

    /// <summary>the customer's own noun in refusal text (garage convention: proforma invoice, invoice)</summary>
    private static string Noun(string docType)
        => docType == "PFI" ? "proforma invoice" : "invoice";

    /// <summary>quantities in shop talk — a whole number shows whole, a part keeps its decimals</summary>
    private static string QtyText(decimal qty) => qty.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A row of the invoice's non-deleted lines, ordered by line number, with its source line and
    /// source document folded in.
    /// </summary>
    private sealed class GuardLine
    {
        public Guid Id { get; set; }
        public int LineNo { get; set; }
        public Guid? ItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public Guid? TaxCodeId { get; set; }
        public Guid? UomId { get; set; }
        public Guid? RefLineId { get; set; }
        public bool? SrcLineDeleted { get; set; }
        public Guid? SrcUomId { get; set; }
        public Guid? SrcDocId { get; set; }
        public string? SrcType { get; set; }
        public string? SrcNo { get; set; }
        public Guid? SrcJobId { get; set; }
        public bool AddedAtBilling { get; set; }
        /// <summary>
        /// Only JC and AWV sources count as job lines. A line sourced from any other document type
        /// is unsourced for this guard.
        /// </summary>
        public bool JobSourced => SrcType is "JC" or "AWV";
    }

    /// <summary>
    /// The linked job card together with its live workflow state and whether that state is
    /// terminal.
    /// </summary>
    private sealed class JobRow
    {
        public string DocNo { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string Status { get; set; } = "";
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        public bool WorkflowTerminal { get; set; }
    }
}
