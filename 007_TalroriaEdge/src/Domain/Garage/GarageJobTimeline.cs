using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

// The full life of a job card for the JC Hub drawer: quote issued / sent, each line's answer at the counter, the work order state
// changes, the bay moves and notes, the items added and parts issued at billing, the documents raised, the settlements and the
// gate-pass release. Labour is one WORK_STARTED row per technician (their first timer start) and one LINE_DONE row per finished line.
public static class GarageJobTimeline
{
    /// <summary>
    /// These kind codes must equal the string literals in the SQL unions. The Kind value of each
    /// row is compared against them, and they also set the tie order in the final sort.
    /// </summary>
    public const string Status = "STATUS";
    public const string QuoteIssued = "QUOTE_ISSUED";
    public const string QuoteSent = "QUOTE_SENT";
    public const string LineAnswer = "LINE_ANSWER";
    public const string Bay = "BAY";
    public const string WorkStarted = "WORK_STARTED";
    public const string LineDone = "LINE_DONE";
    public const string Document = "DOCUMENT";
    public const string Payment = "PAYMENT";
    public const string Released = "RELEASED";
    public const string Note = "NOTE";
    public const string CounterItem = "COUNTER_ITEM";      // an item added at the counter on the invoice step
    public const string PartIssued = "PART_ISSUED";        // a stock part issued at billing (the invoice is the issue)

    /// <summary>
    /// Column names from the first select of the union map onto these properties by name. Kind
    /// defaults to empty text so a row is never left without one.
    /// </summary>
    private sealed class Row
    {
        public string Kind { get; set; } = "";
        public DateTime At { get; set; }
        public string? Text { get; set; }
        public string? Detail { get; set; }
        public string? Who { get; set; }
        public string? Note { get; set; }   // the remark carried on a workflow step or a line answer
    }

    /// <summary>
    /// The transaction may be null. When clockInstalled is false, no WORK_STARTED or LINE_DONE rows
    /// appear at all. The branch arguments limit only the documents and the settlements; the
    /// workflow, quote, bay, note and release rows are filtered only by company and job.
    /// </summary>
    public static async Task<List<JobTimelineEvent>> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, bool clockInstalled, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        var events = new List<JobTimelineEvent>();

        // The status changes from the workflow log, the quote issuances and the sent shares of revisions, the counter's line answers,
        // the bay moves and notes, the counter items, the parts issued at billing and the gate-pass release.
        const string sql =
            // The workflow log carries the step changes; to_state is a code, shown by the definition's state name when one matches.
            "SELECT 'STATUS' AS Kind, wh.acted_at AS At, COALESCE(ts.name, wh.to_state) AS Text,\r\n" +
            "       CASE WHEN wh.from_state IS NULL THEN NULL ELSE COALESCE(fs.name, wh.from_state) END AS Detail,\r\n" +
            "       COALESCE(NULLIF(u.full_name, ''), u.username) AS Who, NULLIF(btrim(wh.note), '') AS Note\r\n" +
            "FROM doc_workflow_history wh\r\n" +
            "JOIN doc j ON j.id = wh.doc_id\r\n" +
            "LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted\r\n" +
            "LEFT JOIN workflow_state ts ON ts.definition_id = wd.id AND ts.code = wh.to_state AND NOT ts.is_deleted\r\n" +
            "LEFT JOIN workflow_state fs ON fs.definition_id = wd.id AND fs.code = wh.from_state AND NOT fs.is_deleted\r\n" +
            "LEFT JOIN app_user u ON u.id = wh.actor_user_id\r\n" +
            "WHERE wh.doc_id = @JobId AND wh.company_id = @CompanyId AND NOT wh.is_deleted\r\n" +
            "UNION ALL\r\n" +
            "SELECT 'QUOTE_ISSUED', r.issued_at, r.revision_no::text, r.reason, COALESCE(NULLIF(u.full_name, ''), u.username), NULL\r\n" +
            "FROM garage_estimate_revision r LEFT JOIN app_user u ON u.id = r.issued_by\r\n" +
            "WHERE r.garage_job_id = @JobId AND r.company_id = @CompanyId AND NOT r.is_deleted\r\n" +
            "UNION ALL\r\n" +
            "SELECT 'QUOTE_SENT', COALESCE(s.sent_at, s.updated_at), r.revision_no::text, s.channel, COALESCE(NULLIF(u.full_name, ''), u.username), NULL\r\n" +
            "FROM garage_estimate_revision r\r\n" +
            "JOIN share_log s ON s.company_id = r.company_id AND s.entity_type = 'GARAGE_ESTIMATE_REVISION' AND s.entity_id = r.id\r\n" +
            "                AND s.status = 'SENT' AND NOT s.is_deleted\r\n" +
            "LEFT JOIN app_user u ON u.id = COALESCE(s.created_by, s.updated_by)\r\n" +
            "WHERE r.garage_job_id = @JobId AND r.company_id = @CompanyId AND NOT r.is_deleted\r\n" +
            "UNION ALL\r\n" +
            "SELECT 'LINE_ANSWER', a.decided_at, a.decision, COALESCE(NULLIF(btrim(a.description), ''), i.name, ''),\r\n" +
            "       NULLIF(btrim(a.approver_name), ''), NULLIF(btrim(a.note), '')\r\n" +
            "FROM garage_line_approval a LEFT JOIN item i ON i.id = a.item_id\r\n" +
            "WHERE a.garage_job_id = @JobId AND a.company_id = @CompanyId AND NOT a.is_deleted AND a.basis <> 'MIGRATED'\r\n" +
            "UNION ALL\r\n" +
            "SELECT 'BAY', b.at, COALESCE(NULLIF(btrim(b.data->>'to'), ''), ''), NULLIF(btrim(b.data->>'from'), ''),\r\n" +
            "       COALESCE(NULLIF(u.full_name, ''), u.username), NULL\r\n" +
            "FROM audit_log b LEFT JOIN app_user u ON u.id = b.user_id\r\n" +
            "WHERE b.company_id = @CompanyId AND b.event = 'garage.bay' AND b.entity = 'doc' AND b.entity_id = @JobId AND NOT b.is_deleted\r\n" +
            "UNION ALL\r\n" +
            "SELECT 'NOTE', n.at, COALESCE(n.data->>'text', ''), NULL, COALESCE(NULLIF(u.full_name, ''), u.username), NULL\r\n" +
            "FROM audit_log n LEFT JOIN app_user u ON u.id = n.user_id\r\n" +
            "WHERE n.company_id = @CompanyId AND n.event = 'garage.job.note' AND n.entity = 'doc' AND n.entity_id = @JobId AND NOT n.is_deleted\r\n" +
            "UNION ALL\r\n" +
            "-- owner 2026-10-22 (C): an item added at the counter on the invoice step (a line of a live invoice of the job flagged addedAtBilling)\r\n" +
            "SELECT 'COUNTER_ITEM', COALESCE(inv.posted_at, inv.doc_date::timestamptz), COALESCE(NULLIF(btrim(cl.description), ''), ci.name, ''),\r\n" +
            "       inv.doc_no, COALESCE(NULLIF(cu.full_name, ''), cu.username), NULL\r\n" +
            "FROM doc inv\r\n" +
            "JOIN doc_line cl ON cl.doc_id = inv.id AND NOT cl.is_deleted AND COALESCE((cl.extra->>'addedAtBilling')::boolean, false)\r\n" +
            "LEFT JOIN item ci ON ci.id = cl.item_id\r\n" +
            "LEFT JOIN app_user cu ON cu.id = inv.updated_by\r\n" +
            "WHERE inv.garage_job_id = @JobId AND inv.company_id = @CompanyId AND inv.doc_type = 'SI' AND inv.status IN ('SUBMITTED', 'AMENDED') AND NOT inv.is_deleted\r\n" +
            "UNION ALL\r\n" +
            "-- owner 2026-10-22: a stock part of a job line that a live invoice took out of the store - \"issued at billing\" (the invoice IS the issue; JobPartsIssue)\r\n" +
            "SELECT 'PART_ISSUED', COALESCE(inv.posted_at, inv.doc_date::timestamptz),\r\n" +
            "       COALESCE(NULLIF(btrim(pl.description), ''), pi.name, '') || ' × ' || trim_scale(pl.qty)::text,\r\n" +
            "       inv.doc_no, COALESCE(NULLIF(pu.full_name, ''), pu.username), NULL\r\n" +
            "FROM doc inv\r\n" +
            "JOIN doc_line pl ON pl.doc_id = inv.id AND NOT pl.is_deleted AND pl.ref_line_id IS NOT NULL\r\n" +
            "                AND NOT COALESCE((pl.extra->>'addedAtBilling')::boolean, false)\r\n" +
            "JOIN item pi ON pi.id = pl.item_id AND pi.item_type = 'STOCK'\r\n" +
            "LEFT JOIN app_user pu ON pu.id = inv.updated_by\r\n" +
            "WHERE inv.garage_job_id = @JobId AND inv.company_id = @CompanyId AND inv.doc_type = 'SI' AND inv.status IN ('SUBMITTED', 'AMENDED') AND NOT inv.is_deleted\r\n" +
            "  AND NOT EXISTS (SELECT 1 FROM garage_insurance_claim xc WHERE xc.excess_invoice_id = inv.id AND NOT xc.is_deleted)\r\n" +
            "UNION ALL\r\n" +
            "SELECT 'RELEASED', r.released_at, COALESCE(r.gate_pass_no, ''), NULLIF(btrim(r.released_to_name), ''),\r\n" +
            "       COALESCE(NULLIF(u.full_name, ''), u.username), NULL\r\n" +
            "FROM garage_release r LEFT JOIN app_user u ON u.id = r.released_by\r\n" +
            "WHERE r.garage_job_id = @JobId AND r.company_id = @CompanyId AND r.kind = 'RELEASE'";
        // Dapper maps the union by the aliases of the first select, so each later branch must keep
        // the same column order: kind, time, text, detail, who, note.
        IEnumerable<Row> rows = await conn.QueryAsync<Row>(new CommandDefinition(sql,
            new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
        foreach (Row r in rows)
        {
            // The two revision rows carry the revision number as Text - render it as the revision label.
            string text = (r.Kind == QuoteIssued || r.Kind == QuoteSent) && int.TryParse(r.Text, out int revNo)
                ? JobHubTotals.RevisionLabel(revNo) : (r.Text ?? "");
            // Workflow and audit rows carry no document, so the document id, type, number and
            // total are null and the advisory flag is false.
            events.Add(new JobTimelineEvent(Utc(r.At), r.Kind, text, r.Detail, r.Who, null, null, null, null, false, r.Note));
        }

        // Time - one WORK_STARTED per technician (their first timer start on a line: the technician as the text, the line's label as
        // the detail), and one LINE_DONE per finished line.
        if (clockInstalled)
        {
            // The events are read for this one job, and all later labour rows derive from this
            // filtered list.
            List<WorkEvent> live = WorkTime.Live(await GarageWorkReader.JobEventsAsync(conn, tx, companyId, [jobId], ct));
            var names = (await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct))
                .ToDictionary(t => t.Id, t => t.Name);
            // Labels are keyed by job and line. A missing label leaves the detail null for a work
            // start and the text empty for a finished line.
            Dictionary<(Guid JobId, Guid LineKey), string> labels = await GarageWorkReader.LineLabelsAsync(conn, tx, companyId, [jobId], ct);
            // Rows with no line key are dropped first. Each technician then keeps only their
            // earliest remaining event, so a technician who worked several lines still gets one
            // WORK_STARTED row. TechnicianId is forced non-null here, so every live event with a
            // line key must carry a technician.
            foreach (WorkEvent e in live.Where(e => e.LineKey != null).GroupBy(e => e.TechnicianId!.Value).Select(g => g.OrderBy(e => e.OccurredAt).First()))
                events.Add(new JobTimelineEvent(e.OccurredAt, WorkStarted, names.GetValueOrDefault(e.TechnicianId!.Value) ?? "",
                    e.LineKey is { } lineKey ? labels.GetValueOrDefault((jobId, lineKey)) : null,
                    names.GetValueOrDefault(e.TechnicianId!.Value)));
            // A line marked done - a row of its own at its last done event, so a job that sat for days still shows its steps on their
            // own dates.
            Dictionary<Guid, bool> done = WorkTime.DoneLines(live);
            // Only lines that DoneLines still reports as done qualify, so a line reopened after
            // being marked done shows no row. Among a done line's LINE_DONE events, the latest one
            // dates the row.
            foreach (WorkEvent e in live.Where(e => e.Kind == LineDone && e.LineKey is { } key && done.GetValueOrDefault(key)).GroupBy(e => e.LineKey!.Value).Select(g => g.OrderBy(e => e.OccurredAt).Last()))
                events.Add(new JobTimelineEvent(e.OccurredAt, LineDone, labels.GetValueOrDefault((jobId, e.LineKey!.Value)) ?? "", null,
                    e.TechnicianId is { } tid ? names.GetValueOrDefault(tid) : null));
        }

        // The documents raised against the job (drafts left out), one dated row each; an order, a spend or an adjustment is flagged
        // advisory.
        List<JobDocument> docs = (await JobDocumentsReader.LoadAsync(conn, tx, companyId, jobId, allBranches, allowedBranchIds, ct)).Documents.Where(d => !d.IsDraft).ToList();
        // The ids are taken after drafts are removed, so drafts get neither a date lookup nor
        // settlement rows.
        Guid[] docIds = [.. docs.Select(d => d.DocId)];
        // Settlements are only looked up for invoices that survived the branch filter and the
        // draft filter, so a user never sees payments against an invoice hidden from them.
        Guid[] invoiceIds = [.. docs.Where(d => d.DocType == "SI").Select(d => d.DocId)];
        // The lookup is skipped when there are no documents. The stored timestamp is preferred
        // over the reader's date string because it carries a time of day for ordering.
        Dictionary<Guid, DateTime> dates = docIds.Length == 0 ? [] : (await conn.QueryAsync<(Guid Id, DateTime At)>(new CommandDefinition(
            "SELECT id, COALESCE(posted_at, doc_date::timestamptz) FROM doc WHERE id = ANY(@Ids)", new { Ids = docIds }, tx, cancellationToken: ct)))
            .ToDictionary(r => r.Id, r => r.At);
        foreach (JobDocument doc in docs)
        {
            // Only these three types are flagged. Every other document type, including credits,
            // counts toward the customer's side.
            bool advisory = doc.DocType is "PI" or "EXP" or "ADJ";   // an order / a spend / an adjustment is not customer debt
            // When the doc table returns no date for a document, the fallback is the reader's Date
            // string read as yyyy-MM-dd at midnight UTC. A string in any other format throws
            // FormatException. The fallback is parsed even when a stored date exists, because it
            // is the argument to GetValueOrDefault.
            events.Add(new JobTimelineEvent(Utc(dates.GetValueOrDefault(doc.DocId, DateTime.SpecifyKind(DateTime.ParseExact(doc.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture), DateTimeKind.Utc))),
                Document, doc.Kind, doc.PartyName, null, doc.DocId, doc.DocType, GarageWorkReader.BaseNo(doc.DocNo), doc.Total, advisory));
        }

        // The settlements against the job's invoices - each tender and each document that posted against the invoice's receivable -
        // one dated row each.
        if (invoiceIds.Length != 0)
        {
            // The HAVING clause drops documents whose receivable postings net to under half a
            // cent, so an entry and its reversal on one document leave no row. The doc_id <>
            // against_doc_id test leaves out the invoice's own posting. Credit minus debit is
            // positive when a document reduces the receivable.
            const string paid =
                // The documents that hit the invoices' receivable (negative when they debit it), limited to the caller's branches
                // unless all branches are allowed.
                "SELECT k.id AS DocId, k.doc_type AS DocType, k.doc_no AS DocNo, COALESCE(k.posted_at, k.doc_date::timestamptz) AS At,\r\n" +
                "       SUM(g.credit - g.debit) AS Amount, inv.doc_no AS InvoiceNo\r\n" +
                "FROM gl_entry g JOIN account ac ON ac.id = g.account_id\r\n" +
                "JOIN doc k ON k.id = g.doc_id AND k.status IN ('SUBMITTED','AMENDED') AND NOT k.is_deleted\r\n" +
                "           AND (@AllBranches OR k.branch_id = ANY(@Allowed))\r\n" +
                "JOIN doc inv ON inv.id = g.against_doc_id\r\n" +
                "WHERE g.against_doc_id = ANY(@Invoices) AND g.doc_id <> g.against_doc_id AND ac.account_type = 'Receivable' AND NOT g.is_deleted\r\n" +
                "GROUP BY k.id, k.doc_type, k.doc_no, k.posted_at, k.doc_date, inv.doc_no\r\n" +
                "HAVING ABS(SUM(g.credit - g.debit)) > 0.005\r\n" +
                "UNION ALL\r\n" +
                // The tenders - every mode but CREDIT, with the mode as the detail.
                "SELECT pay.doc_id, 'TENDER', inv.doc_no, COALESCE(inv.posted_at, inv.doc_date::timestamptz), pay.amount, pay.mode\r\n" +
                "FROM doc_payment pay JOIN doc inv ON inv.id = pay.doc_id\r\n" +
                "WHERE pay.doc_id = ANY(@Invoices) AND pay.mode <> 'CREDIT' AND pay.amount > 0 AND NOT pay.is_deleted";
            IEnumerable<PaymentRow> pays = await conn.QueryAsync<PaymentRow>(new CommandDefinition(paid,
                new { Invoices = invoiceIds, AllBranches = allBranches, Allowed = allowedBranchIds.ToArray() }, tx, cancellationToken: ct));
            foreach (PaymentRow p in pays)
                events.Add(new JobTimelineEvent(Utc(p.At), Payment, p.DocType, p.InvoiceNo, null, p.DocId, p.DocType == "TENDER" ? "SI" : p.DocType,
                    GarageWorkReader.BaseNo(p.DocNo), p.Amount, false));
        }

        // Newest first. Events with the same timestamp are then ordered by kind, compared
        // ordinally, so the drawer shows the same order on every load instead of whatever order
        // the union happened to return.
        return events.OrderByDescending(e => e.At).ThenBy(e => e.Kind, StringComparer.Ordinal).ToList();
    }

    // A settlement row - a tender (the mode + the amount) or a document posted against the order's invoice.
    private sealed class PaymentRow
    {
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public Guid DocId { get; set; }
        public DateTime At { get; set; }
        public decimal Amount { get; set; }
        public string? InvoiceNo { get; set; }
    }

    /// <summary>
    /// This only relabels the kind, with no conversion. It relies on the stored values already
    /// being UTC; a local time would be shifted by its offset on display.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
