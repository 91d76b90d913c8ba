/*
 * Checks a proforma or job-card invoice against its linked garage job card before posting, and
 * throws a TalroriaPostingException with a specific code at the first rule broken. ValidateAsync
 * loads the document's live lines, each joined to the source line and source document it
 * references, and returns early when the document neither links a job nor carries job-sourced
 * lines. Otherwise it loads the job header and checks, in order: job status and closure, payer,
 * source liveness and ownership, counter additions, approval, price, tax, unit, parts already
 * issued (SI only) and remaining quantity (PFI only). Every query runs on the caller's connection
 * and transaction.
 */
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using static Talroria.Edge.Domain.PostingEngine;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The garage contracts around a PFI, an insurer invoice (SI / is_proforma) or a job-card invoice,
/// run inside the approve posting before the generic checks. <c>ApprovePostingAsync</c> already
/// enforced the amend direction (a draft amendment exists → the amendment posts instead).
///
/// <para>Prices are read from the <b>job / AWV header</b>, never the snapshot: the insurer's
/// approved-at snapshot holds the <i>customer</i> price, not the rate charged to the company
/// (customer-amends-only — doubling the company rate needs a job amendment).</para>
/// </summary>
internal static class GarageLineGuard
{
    /// <summary>
    /// Compared case-insensitively in ClosedForBilling, so "delivered" also counts as delivered.
    /// </summary>
    internal const string DeliveredState = "DELIVERED";   // WorkflowStateMachine.DeliveredState — the one terminal state that is not a close-off

    /// <summary>
    /// A job is closed off for billing when it reached a terminal workflow state <b>other than</b>
    /// delivered: cancelled, submitted AND the repairer terminals DECLINED (customer refused) /
    /// NP (repair not pursued). A declined job has no saleable work — the admin-attached
    /// pending/declined block still refuses its lines — so the header is refused before
    /// customer-PFI lines can dodge it by also sitting on a pending-approval AWV.
    /// TERMINAL-FLAGGED only: a tenant-added straight-through state never closes a job.
    /// </summary>
    internal static bool ClosedForBilling(string? workflowState, bool workflowTerminal)
        => workflowTerminal && !string.Equals(workflowState, DeliveredState, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns normally when the document passes or is not a garage document. The order matters:
    /// once the job-link check passes, later steps rely on doc.ServiceOrderId having a value and
    /// job being non-null.
    /// </summary>
    public static async Task ValidateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, bool garageLicensed, CancellationToken ct)
    {
        // Deleted invoice lines are excluded, but the source line is joined even when deleted so
        // SrcLineDeleted can report it. A line with no ref_line_id gets null Src columns, so it is
        // not JobSourced. AddedAtBilling is false when the extra flag is absent.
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
ORDER BY l.line_no", new { DocId = doc.Id }, tx, cancellationToken: ct))).AsList();

        // A document with no job link and no line pointing at a JC or AWV line is not a garage
        // document, so none of these rules apply and no licence is required.
        if (!doc.ServiceOrderId.HasValue && !lines.Any(l => l.JobSourced)) return;
        if (!garageLicensed)
            throw new TalroriaPostingException("LICENSE_FEATURE", "Feature 'PackGarage' is not licensed; cannot post a job invoice.");

        // Used in messages: PFI reads as "proforma invoice", every other type as "invoice".
        var noun = Noun(doc.DocType);

        // The job must be a live JC in the document's company. The state is looked up in the
        // company's active JC workflow, and a code missing there leaves WorkflowTerminal false, so
        // such a job is never closed off.
        JobRow? job = doc.ServiceOrderId.HasValue
            ? await conn.QuerySingleOrDefaultAsync<JobRow>(new CommandDefinition(@"
SELECT d.doc_no AS DocNo, d.party_id AS PartyId, d.status AS Status, d.workflow_state AS WorkflowState,
       ws.name AS WorkflowStateName, COALESCE(ws.is_terminal, false) AS WorkflowTerminal
FROM doc d
LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted
WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted",
                new { JobId = doc.ServiceOrderId.Value, doc.CompanyId }, tx, cancellationToken: ct))
            : null;

        // A null job arrives here when job-sourced lines exist without a ServiceOrderId, or when
        // the link finds no live JC in this company. Only a SUBMITTED or AMENDED job passes.
        if (job is null || job.Status is not ("SUBMITTED" or "AMENDED"))
        {
            // The suffix is empty for a missing job, and any status other than CANCELLED is
            // reported as not posted yet.
            var jobNo = job is null ? "" : $" ({Display(job.DocNo)} is {(job.Status == "CANCELLED" ? "cancelled" : "not posted yet")})";
            throw new TalroriaPostingException("GARAGE_JOB_LINK", $"This {noun} has lines from a job card, but it is not linked to a posted job{jobNo}.");
        }
        var jobNo2 = Display(job.DocNo);
        // Example: DELIVERED with the terminal flag passes. CANCELLED with the flag gets the fixed
        // cancelled message. Any other terminal state shows its lower-cased display name, falling
        // back to its code.
        if (ClosedForBilling(job.WorkflowState, job.WorkflowTerminal))
            throw new TalroriaPostingException(
                "GARAGE_JOB_CLOSED",
                string.Equals(job.WorkflowState, "CANCELLED", StringComparison.OrdinalIgnoreCase)
                    ? "This job is cancelled, so it cannot be invoiced."
                    : "This job is " + (job.WorkflowStateName ?? job.WorkflowState ?? "closed").ToLowerInvariant() + ", so it cannot be invoiced.");

        // CAVEAT A2 / domain decision 5 — a monetary ALLOWANCE against a delivered job rides SI+is_proforma
        // with its own single line (never a negative qty on a tax line), so this guard stops here ONLY for the
        // insurer-proforma (SI) shape. A PFI allowance stays refused: only the insurer's debit arrangement
        // legitimises a document the customer never asked for.
        if (doc.DocType == "SI" && await GarageInsuranceGuard.IsExcessInvoiceAsync(conn, tx, doc.Id, ct)) return;
        // An ADMIN-CONTRACTED invoice's payer is the contracted insurer, not the job's customer — the
        // insurer link itself is checked below (PARTY_MISMATCH when the link is broken).
        if (doc.PartyId != job.PartyId
            && !await GarageInsuranceGuard.AllowsInsurerTargetAsync(conn, tx, doc, "JC", doc.ServiceOrderId!.Value, doc.ServiceOrderId, garageLicensed, ct)
            && !(doc.PartyId is { } payerParty && await GarageLinePayer.IsPayerOfJobAsync(conn, tx, doc.CompanyId, doc.ServiceOrderId!.Value, payerParty, ct)))
        {
            // Reached only after all three payer allowances fail: the job's own customer, an
            // insurer target accepted by GarageInsuranceGuard, or a party GarageLinePayer accepts
            // as payer of the job. The hint is appended to the message as returned.
            var hint = await GarageInsuranceGuard.InsurerHintAsync(conn, tx, doc, doc.ServiceOrderId!.Value, ct);
            throw new TalroriaPostingException("GARAGE_PARTY_MISMATCH",
                $"The customer on this {noun} is not the job card's customer ({jobNo2}){hint}.");
        }

        // the job snapshot a link points at must still exist and be live; the line must belong to THIS job
        foreach (var l in lines)
            if (l.JobSourced && l.SrcLineDeleted == true)
                throw new TalroriaPostingException("GARAGE_JOB_CHANGED", $"{Display(l.SrcNo)} changed after this draft was made — use Refresh from job.");
        // A JC line must come from the linked job card itself, and an AWV line from a voucher
        // whose garage_job_id is that job. Lines with no source pass here and are handled by the
        // counter and unsourced checks.
        foreach (var l in lines)
            if ((l.SrcType == "JC" && l.SrcDocId != doc.ServiceOrderId)
                || (l.SrcType == "AWV" && l.SrcJobId != doc.ServiceOrderId))
                throw new TalroriaPostingException("GARAGE_JOB_MISMATCH", $"Line {l.LineNo}: {Display(l.SrcNo)} belongs to another job.");

        // A job-sourced line's payer must be THE job's customer; no retained ref shape (JC, AWV,
        // counter upgrade) bypasses the line/header party check. A saved partyless PFI/insurer SI
        // inherits payer = the job's customer; a saved foreign party posts the
        // reserved GARAGE_PARTY_MISMATCH. The AWV MC authorises THIS partner — an AWV raised for a
        // mechanical-only line naming another payer no longer clears a parts line. The insurer invoices
        // ONLY his authorised excess (the allowance line) — every other line still belongs to
        // the job's customer.
        await GarageLinePayer.EnsureOnePayerAsync(conn, tx, doc.CompanyId, doc.ServiceOrderId!.Value, job.PartyId, doc.PartyId,
            lines.Where(l => l.JobSourced).Select(l => (l.LineNo, l.RefLineId!.Value)).ToList(), ct);

        // a counter-added line belongs on the CUSTOMER's invoice, and while the job is
        // still being worked (proforma/insurer invoices run off the job card, which was sent before
        // counter additions could exist) a line with no source and no admin override posts nowhere.
        var counter = lines.Where(l => l.AddedAtBilling && l.RefLineId == null).ToList();
        // Counter lines are allowed only on an SI whose party is the job's customer. For example,
        // a PFI, or an SI billed to an insurer, is refused on its first counter line.
        if (counter.Count > 0 && !(doc.DocType == "SI" && doc.PartyId == job.PartyId))
            throw new TalroriaPostingException("GARAGE_COUNTER_ITEM",
                $"Line {counter[0].LineNo}: an item added at the counter goes on the customer's own invoice — not on a proforma or the insurance company's invoice.");
        // A line passes only if it is either a counter addition with no reference, or a reference
        // to a JC or AWV line. A reference to any other document type, or an unreferenced line not
        // flagged AddedAtBilling, is refused.
        foreach (var l in lines)
            if ((!l.AddedAtBilling || l.RefLineId != null) && (l.RefLineId == null || !l.JobSourced))
                throw new TalroriaPostingException("GARAGE_LINE_UNSOURCED",
                    $"Line {l.LineNo}: a job invoice can only bill job lines — add it through an Additional Work Voucher.");

        // States are keyed by job line id. The later steps skip lines whose reference is not in
        // this map, so counter lines are never checked for price, tax, unit or quantity.
        var states = (await JobLineStates.LoadAsync(conn, tx, doc.CompanyId, doc.ServiceOrderId!.Value, ct)).ToDictionary(s => s.LineId);
        JobLineState? StateOf(GuardLine l) => l.RefLineId is { } rid && states.TryGetValue(rid, out var found) ? found : null;
        // All non-billable lines are collected before throwing, so the message can count every
        // pending line instead of stopping at the first.
        var refused = lines.Where(l => StateOf(l) is { } st && !st.Billable).ToList();
        if (refused.Count > 0)
            throw new TalroriaPostingException("GARAGE_LINE_NOT_APPROVED", NotApprovedMessage(refused.Select(l => (l.LineNo, State: StateOf(l))).ToList()));

        foreach (var l in lines)
        {
            // Same lookup as StateOf; lines without a known job-line state are skipped.
            var st = l.RefLineId is { } rid && states.TryGetValue(rid, out var o) ? o : null;
            if (st == null) continue;
            // A higher rate or a smaller discount is refused, for example rate 120 against 100, or
            // 5% discount against 10%. Lower rates and larger discounts pass.
            if (l.Rate > st.Rate || l.DiscPct < st.DiscPct)
                throw new TalroriaPostingException("GARAGE_LINE_PRICE", st.DocType == "AWV"
                    ? $"Line {l.LineNo}: price is above the additional work voucher — amend the voucher."
                    : $"Line {l.LineNo}: price is above the approved estimate — amend the job and re-approve.");
        }
        // The tax code is compared with the job-line state; null on both sides counts as equal.
        foreach (var l in lines) if (states.TryGetValue(l.RefLineId ?? Guid.Empty, out var st) && l.TaxCodeId != st.TaxCodeId)
            throw new TalroriaPostingException("GARAGE_LINE_TAX", $"Line {l.LineNo}: tax code differs from the job line.");
        // The unit is compared with the source line's uom_id from the first query, not with the
        // state, and only for lines whose reference has a state.
        foreach (var l in lines) if (states.TryGetValue(l.RefLineId ?? Guid.Empty, out _) && l.UomId != l.SrcUomId)
            throw new TalroriaPostingException("GARAGE_LINE_UOM", $"Line {l.LineNo}: unit of measure differs from the job line.");

        // issued consumables belong to ONE document — the garage job's own ADJ issue voucher — so a
        // job-CARD invoice (SI) is refused for a part that is still issued to the job as a material.
        if (doc.DocType == "SI")
        {
            // Only items on job-sourced, non-counter lines are checked, and each item only once.
            var consumableItems = lines.Where(l => l.JobSourced && !l.AddedAtBilling && l.ItemId is Guid)
                .Select(l => l.ItemId!.Value).Distinct().ToArray();
            // The query nets quantity out minus quantity in per item over the job's live ADJ
            // documents not marked CONSUMABLE, keeps items still out, and returns the first by
            // name. Example: 3 issued and 1 returned nets 2 and is refused; 1 issued and 2
            // returned nets -1 and passes.
            if (consumableItems.Length > 0)
            {
                // A NEGATIVE net qty is a pending RETURN — the part back IS against an issue;
                // its presence must not refuse the invoicing of the issues that genuinely are still out.
                var hit = await conn.QueryFirstOrDefaultAsync<(string Name, decimal Qty)?>(new CommandDefinition(@"
SELECT i.name, SUM(s.qty_out - s.qty_in)
FROM stock_ledger s
JOIN doc d ON d.id = s.doc_id
JOIN item i ON i.id = s.item_id
WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'ADJ' AND NOT d.is_deleted
  AND COALESCE(d.extra->>'garageKind', '') <> 'CONSUMABLE' AND NOT s.is_deleted AND s.item_id = ANY(@Items)
GROUP BY i.name HAVING SUM(s.qty_out - s.qty_in) > 0
ORDER BY i.name LIMIT 1",
                    new { doc.CompanyId, JobId = doc.ServiceOrderId!.Value, Items = consumableItems }, tx, cancellationToken: ct));
                // A null result means no checked item is still out, so the invoice proceeds.
                if (hit is { } h)
                    throw new TalroriaPostingException("GARAGE_PART_ALREADY_ISSUED",
                        $"{h.Name}: {QtyText(h.Qty)} already issued to this job as a material, so the invoice would take it out of the store twice. Return it to the store first (Parts tab, Return to Store; a manager reopens a completed job for that), then make the invoice.");
            }
        }

        // Quantity limits apply to proformas only. Quantities are summed per job line across
        // invoice lines, so two lines of 3 against an open quantity of 5 are refused on the second
        // line.
        if (doc.DocType == "PFI")
        {
            var used = new Dictionary<Guid, decimal>();
            foreach (var l in lines)
                if (states.TryGetValue(l.RefLineId ?? Guid.Empty, out var st))
                {
                    used[st.LineId] = used.GetValueOrDefault(st.LineId) + l.Qty;
                    // The message gives what was left before this line: open quantity minus what
                    // earlier lines used. In the example that is 5 - 3 = 2.
                    if (used[st.LineId] > st.OpenQty)
                        throw new TalroriaPostingException("GARAGE_LINE_QTY", $"Line {l.LineNo}: only {QtyText(st.OpenQty - (used[st.LineId] - l.Qty))} left to bill on {Display(st.DocNo)} line {st.LineNo}.");
                }
        }
    }

    /// <summary>
    /// Pending and stale lines are counted by distinct job line id, so two invoice lines on one
    /// pending job line count once. Only when none is pending or stale is the first refused line
    /// reported, as declined or else as taken off the job. Callers must pass at least one entry,
    /// because refused[0] is read.
    /// </summary>
    internal static string NotApprovedMessage(IReadOnlyList<(int LineNo, JobLineState? State)> refused)
    {
        var pending = refused.Where(r => r.State?.State is "PENDING" or "STALE").Select(r => r.State!.LineId).Distinct().Count();
        if (pending == 1) return "1 line still needs the customer's OK — approve it now.";
        if (pending > 1) return $"{pending} lines still need the customer's OK — approve them now.";
        var r0 = refused[0];
        return r0.State?.State == "DECLINED"
            ? $"Line {r0.LineNo} was declined by the customer, so it cannot be invoiced. Take it off the invoice."
            : $"Line {r0.LineNo} was taken off the job, so it cannot be invoiced. Take it off the invoice.";
    }

    /// <summary>
    /// Matches a trailing amendment marker such as /A2.
    /// </summary>
    static readonly Regex AmendSuffix = new("/A\\d+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips that marker so messages show the base number, e.g. JC-100/A2 shows as JC-100. A null
    /// number shows as empty.
    /// </summary>
    static string Display(string? docNo) => AmendSuffix.Replace(docNo ?? "", "");
    static string Noun(string docType) => docType == "PFI" ? "proforma invoice" : "invoice";
    /// <summary>
    /// Invariant culture, up to four decimals and no trailing zeros, so 2.5000 prints as 2.5.
    /// </summary>
    static string QtyText(decimal qty) => qty.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// One row of the first query. The Src fields are null when the line has no reference or the
    /// join finds nothing.
    /// </summary>
    sealed class GuardLine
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
        /// <summary>
        /// Nullable because the source-line join may find no row.
        /// </summary>
        public bool? SrcLineDeleted { get; set; }
        public Guid? SrcUomId { get; set; }
        public Guid? SrcDocId { get; set; }
        public string? SrcType { get; set; }
        public string? SrcNo { get; set; }
        public Guid? SrcJobId { get; set; }
        public bool AddedAtBilling { get; set; }
        /// <summary>
        /// True only when the referenced line sits on a JC or AWV document.
        /// </summary>
        public bool JobSourced => SrcType is "JC" or "AWV";
    }

    /// <summary>
    /// Header of the linked job card, as read by the job query.
    /// </summary>
    sealed class JobRow
    {
        public Guid? PartyId { get; set; }
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public string? WorkflowState { get; set; }
        /// <summary>
        /// Null when the state code has no row in the company's active JC workflow.
        /// </summary>
        public string? WorkflowStateName { get; set; }
        public bool WorkflowTerminal { get; set; }
    }
}
