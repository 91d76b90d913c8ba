/*
 * Builds a per-document event history on request and records user comments on it. TimelineAsync
 * first loads the document head within the caller's company and applies the feature gate and the
 * branch view check. It then runs one query per source: audit log, ledger, stock ledger, payments,
 * settlements, conversion chain, approvals, workflow, shares, comments, attachments, e-invoice
 * queue and post-dated cheques. Each row becomes a TimelineEvent, and the merged list is sorted by
 * time. AddCommentAsync runs the same existence and access checks, then inserts a doc_comment row
 * that the next timeline read returns. Shared helpers turn ids and database times into UTC stamps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>"What happened to this document" - a unified timeline for one document,
/// stitched from the sources that already recorded each event: the document's own create
/// stamp (uuidv7 creation time), the audit log (edits, workflow transitions, approvals, shares,
/// e-invoicing), the ledger and stock-ledger reversal pairs, the payment rows, and the
/// settlement links (document-to-document applications). Comments can be added to it.
/// A linked document's branch gates which of its events the caller may see.</summary>
internal static class DocTimelineApi
{
    /// <summary>Document type codes -> labels (case-insensitive lookups).</summary>
    static readonly Dictionary<string, string> TypeNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["SQ"] = "Quotation", ["SO"] = "Sales order", ["DN"] = "Delivery note", ["PFI"] = "Proforma invoice",
        ["SI"] = "Sales invoice", ["SR"] = "Sales return", ["PO"] = "Purchase order", ["GRN"] = "Goods receipt",
        ["PI"] = "Purchase invoice", ["PR"] = "Purchase return", ["RV"] = "Receipt", ["PV"] = "Payment",
        ["ADR"] = "Customer advance", ["ADP"] = "Supplier advance", ["JV"] = "Journal", ["CONTRA"] = "Contra",
        ["EXP"] = "Expense", ["STN"] = "Stock transfer", ["ADJ"] = "Stock adjustment", ["OST"] = "Opening stock",
        ["POS"] = "POS sale", ["AOB"] = "Opening fixed assets", ["DEP"] = "Depreciation run",
        ["ASD"] = "Asset disposal", ["AP"] = "Asset purchase", ["YEC"] = "Year-end closing",
        ["ATI"] = "Tax invoice (advance)", ["ATP"] = "Tax invoice (advance purchase)",
        ["ACN"] = "Credit note (advance received)", ["ADN"] = "Debit note (advance paid)"
    };

    /// <summary>
    /// An unknown code is returned unchanged, so a new document type still shows its raw code
    /// rather than failing.
    /// </summary>
    static string TypeName(string type) => TypeNames.TryGetValue(type, out var n) ? n : type;

    /// <summary>
    /// These four values fill TimelineEvent.Group, the coarse bucket a client can filter on. Kind
    /// carries the finer event name, such as "edited" or "ledger".
    /// </summary>
    const string Changes = "changes", Money = "money", Stock = "stock", Documents = "documents";

    /// <summary>
    /// Points at another document from an event. Settlement and chain events use it; all other
    /// events leave Ref null.
    /// </summary>
    internal sealed record TimelineRef(System.Guid Id, string Type, string No, string Status);

    /// <summary>
    /// Amount is null for events with no money value. Currency is set only where the amount is
    /// known to be in this document's currency. Audit carries the parsed audit payload and is
    /// filled only for audit-log events.
    /// </summary>
    internal sealed record TimelineEvent(System.DateTimeOffset At, string Kind, string Group, string Title,
        string? Detail, string? User, decimal? Amount, string? Currency, TimelineRef? Ref,
        JsonNode? Audit);

    internal sealed record TimelineDto(System.Guid DocId, string DocNo, string Type, string Status,
        List<TimelineEvent> Events);

    internal sealed record CommentRequest(string? Body);

    /// <summary>
    /// Dapper fills this record by matching the column aliases in the head query, so each alias
    /// there must keep the same name as a property here.
    /// </summary>
    sealed record HeadRow(System.Guid Id, System.Guid? BranchId, string DocNo, string Type, string Status,
        int AmendSeq, decimal GrandTotal, string Currency, decimal FxRate, System.DateTime? PostedAt,
        string? PostedBy, System.Guid? RefDocId);

    /// <summary>uuidv7 embeds a millisecond timestamp in its first 48 bits, so a document's
    /// creation time is recoverable from its id.</summary>
    internal static System.DateTimeOffset? Uuid7Time(System.Guid id)
    {
        // The "N" format gives 32 hex digits in the standard UUID text order. The first 12 digits
        // are the millisecond field and the 13th digit is the version.
        var hex = id.ToString("N");
        // Any id that is not version 7 has no embedded time, so it returns null and each caller
        // picks its own fallback.
        if (hex[12] != '7') return null;
        // Twelve hex digits fit well within a long, so a parse failure can only come from a
        // non-hex character.
        if (!long.TryParse(hex[..12], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var ms)) return null;
        return System.DateTimeOffset.FromUnixTimeMilliseconds(ms);
    }

    /// <summary>
    /// Database times with Unspecified kind are taken as already being UTC and only relabelled.
    /// Local or Utc values are converted, so no clock offset is added twice.
    /// </summary>
    static System.DateTimeOffset Utc(System.DateTime t) => new(t.Kind == System.DateTimeKind.Unspecified ? System.DateTime.SpecifyKind(t, System.DateTimeKind.Utc) : t.ToUniversalTime());
    /// <summary>
    /// Keeps only the calendar date, as midnight UTC. For example, a deposit stored as 2:30 pm on
    /// some day becomes 00:00 UTC of that day.
    /// </summary>
    static System.DateTimeOffset UtcDate(System.DateTime d) => new(System.DateTime.SpecifyKind(d.Date, System.DateTimeKind.Utc));

    /// <summary>
    /// Commenting needs only view access to the document, not edit access. The Created response
    /// carries the same event shape that TimelineAsync produces for comment rows.
    /// </summary>
    public static async Task<IResult> AddCommentAsync(System.Guid id, CommentRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Trimming happens before both length checks. A body made only of spaces is therefore
        // rejected as empty, and the 2000-character limit counts the trimmed text.
        var body = (req.Body ?? "").Trim();
        if (body.Length == 0) return ApiErrors.Validation("Write the comment first.");
        if (body.Length > 2000) return ApiErrors.Validation("A comment can be at most 2000 characters.");

        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The nullable tuple lets a missing row come back as null instead of a default tuple.
        // Without it, a missing document could not be told apart from a real one.
        var doc = await conn.QuerySingleOrDefaultAsync<(string DocType, System.Guid? BranchId)?>(new CommandDefinition(
            $$"""SELECT {{OpeningStock.DisplayTypeSql("d")}}, d.branch_id FROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted""",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (doc == null) return ApiErrors.NotFound($"Document {id} not found.");
        var (docType, branchId) = doc.Value;

        // The feature gate runs before the branch check, so a company lacking the feature gets
        // that error even if the user's branch would otherwise allow the view.
        var denied = ApiErrors.FeatureGate(ent, DocsApi.FeatureFor(docType));
        if (denied != null) return denied;
        var read = DocsApi.RequireDocAccess(actor, docType, "view", branchId);
        if (read != null) return read;

        // The database sets created_at. Returning it makes the response time match what a later
        // timeline read will show for the same comment.
        var createdAt = await conn.ExecuteScalarAsync<System.DateTime>(new CommandDefinition(
            """
            INSERT INTO doc_comment (company_id, doc_id, body, created_by, updated_by) VALUES (@CompanyId, @Id, @Body, @UserId, @UserId)
            RETURNING created_at
            """, new { CompanyId = companyId, Id = id, Body = body, UserId = userId }, cancellationToken: ct));
        return Results.Created($"/api/v1/docs/{id}/timeline",
            new TimelineEvent(Utc(createdAt), "comment", Changes, "Comment", body, actor?.Username, null, null, null, null));
    }

    /// <summary>
    /// No event source is skipped when it is empty; an empty query just adds nothing. A document
    /// with no history at all still returns its creation event, if its id is version 7.
    /// </summary>
    public static async Task<IResult> TimelineAsync(System.Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The poster name comes through a left join, so PostedBy is null when posted_by is empty
        // or the user row is gone, and the head still loads.
        var head = await conn.QuerySingleOrDefaultAsync<HeadRow>(new CommandDefinition(
            $$"""
            SELECT d.id AS Id, d.branch_id AS BranchId, d.doc_no AS DocNo, {{OpeningStock.DisplayTypeSql("d")}} AS Type, d.status AS Status,
                   d.amend_seq AS AmendSeq, d.grand_total AS GrandTotal, d.currency AS Currency, d.fx_rate AS FxRate,
                   d.posted_at AS PostedAt, u.username::text AS PostedBy, d.ref_doc_id AS RefDocId
            FROM doc d LEFT JOIN app_user u ON u.id = d.posted_by
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head == null) return ApiErrors.NotFound($"Document {id} not found.");

        var denied = ApiErrors.FeatureGate(ent, DocsApi.FeatureFor(head.Type));
        if (denied != null) return denied;
        var read = DocsApi.RequireDocAccess(actor, head.Type, "view", head.BranchId);
        if (read != null) return read;

        var ev = new List<TimelineEvent>();

        // The creation stamp lives only on the document row itself; its time is in the id.
        if (Uuid7Time(id) is { } created)
            ev.Add(new TimelineEvent(created, "created", Changes, $"{TypeName(head.Type)} created", null, null, null, null, null, null));

        // Rows with a null company_id are also accepted, so audit entries written without a
        // company still count for this document.
        var log = await conn.QueryAsync<(System.Guid Id, System.DateTime At, string? User, string Event, string? Data)>(new CommandDefinition(
            """
            SELECT a.id, a.at, u.username::text, a.event, a.data::text
            FROM audit_log a LEFT JOIN app_user u ON u.id = a.user_id
            WHERE (a.company_id = @CompanyId OR a.company_id IS NULL) AND NOT a.is_deleted
              AND a.entity_id = @Id AND a.entity IN ('docs', 'sharing')
            ORDER BY a.at
            """, new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        foreach (var row in log)
        {
            // Only the listed endpoint events become timeline entries. Every other audited event
            // maps to an empty pair and is dropped below.
            var (group, label) = row.Event switch
            {
                "api.put.docs" => ("edited", "Edited"),
                "api.post.docs.submit" => ("submitted", "Submitted"),
                "api.post.docs.amend" => ("amended", "Amended"),
                "api.post.docs.cancel" => ("cancelled", "Cancelled"),
                "api.post.docs.convert" => ("converted", "Converted into another document"),
                "api.post.docs.e-invoice.queue" => ("einvoice", "Queued for e-invoicing"),
                _ => ("", "")
            };
            if (group == "") continue; // other audited endpoints are not part of a doc's story
            JsonNode? data = null;
            // A payload that is not valid JSON is dropped silently, so one bad audit row cannot
            // fail the whole timeline. The event then has no Audit node.
            if (!string.IsNullOrWhiteSpace(row.Data))
                try { data = JsonNode.Parse(row.Data); } catch (System.Exception) { }
            ev.Add(new TimelineEvent(Utc(row.At), group, Changes, label, null, row.User,
                null, null, null, data == null ? null : new JsonObject { ["id"] = row.Id.ToString(), ["event"] = row.Event, ["data"] = data }));
        }

        // Ledger rows are grouped by posting time, reversal flag and updater, so one posting or
        // one reversal becomes a single event. For example, three rows posted together with debits
        // 500, 0 and 0 give "3 ledger lines, total 500.00".
        var gl = await conn.QueryAsync<(System.DateTime At, bool IsReversal, string? User, int Lines, decimal Debit)>(new CommandDefinition(
            """
            SELECT g.posted_at, g.is_reversal, u.username::text, COUNT(*)::int, COALESCE(SUM(g.debit), 0)
            FROM gl_entry g LEFT JOIN app_user u ON u.id = g.updated_by
            WHERE g.doc_id = @Id AND NOT g.is_deleted
            GROUP BY g.posted_at, g.is_reversal, u.username
            ORDER BY g.posted_at
            """, new { Id = id }, cancellationToken: ct));
        // The absolute value is shown, so a group whose debits sum to a negative number still
        // reads as a positive total.
        foreach (var g in gl)
            ev.Add(new TimelineEvent(Utc(g.At), "ledger", Money,
                g.IsReversal ? "Ledger entries reversed" : "Posted to the ledger",
                $"{g.Lines} ledger lines, total {System.Math.Abs(g.Debit):N2} (base currency)", g.User, System.Math.Abs(g.Debit), null, null, null));

        // Grouped the same way as the ledger query, so each stock posting or reversal becomes one
        // event with combined in and out quantities.
        var sl = await conn.QueryAsync<(System.DateTime At, bool IsReversal, string? User, int Lines, decimal In, decimal Out)>(new CommandDefinition(
            """
            SELECT s.posted_at, s.is_reversal, u.username::text, COUNT(*)::int, COALESCE(SUM(s.qty_in), 0), COALESCE(SUM(s.qty_out), 0)
            FROM stock_ledger s LEFT JOIN app_user u ON u.id = s.updated_by
            WHERE s.doc_id = @Id AND NOT s.is_deleted
            GROUP BY s.posted_at, s.is_reversal, u.username
            ORDER BY s.posted_at
            """, new { Id = id }, cancellationToken: ct));
        foreach (var s in sl)
        {
            // If both directions are present, both are shown. If only receipts exist, the text
            // says received; otherwise it says issued, which includes the case where both sums are
            // zero. The 0.#### format drops trailing zeros, so 2.5000 prints as 2.5.
            var qty = s.In > 0 && s.Out > 0 ? $"{s.In:0.####} in, {s.Out:0.####} out"
                : s.In > 0 ? $"{s.In:0.####} received" : $"{s.Out:0.####} issued";
            ev.Add(new TimelineEvent(Utc(s.At), Stock,
                Stock, s.IsReversal ? "Stock movement reversed" : "Stock moved",
                $"{s.Lines} stock lines: {qty}", s.User, null, null, null, null));
        }

        // Payment rows are read only for a posted document. They have no time of their own here,
        // so each one takes the document's posting time and poster.
        if (head.PostedAt is { } posted)
        {
            var pays = await conn.QueryAsync<(string Mode, decimal Amount, string? Ref)>(new CommandDefinition(
                "SELECT mode, amount, ref_no FROM doc_payment WHERE doc_id = @Id AND NOT is_deleted ORDER BY id",
                new { Id = id }, cancellationToken: ct));
            foreach (var p in pays)
                ev.Add(new TimelineEvent(Utc(posted), "payment", Money,
                    $"Paid by {p.Mode.ToLowerInvariant()}",
                    string.IsNullOrWhiteSpace(p.Ref) ? null : $"Ref {p.Ref}", head.PostedBy, p.Amount, head.Currency, null, null));
        }

        // A GRN->BILL chain: the bill's clearing debit on the company's GoodsReceivedNotInvoiced
        // account restates the receipt's own GRNI entries (same terms, opposite signs), so it is
        // excluded here - settlement links a document to money *applied* (cash in/out), not a
        // goods hand-off along a chain that already has its own timeline row below.
        var rawDocFxRate = head.FxRate > 0 ? head.FxRate : 1m;
        // Each document linked through against_doc_id gives one row. Inbound rows are the other
        // document's entries pointing at this one; outbound rows are this document's entries
        // pointing at another. Receivable rows count credit minus debit, Payable rows count debit
        // minus credit, and other account types add zero.
        var rec = await conn.QueryAsync<(System.Guid DocId, string DocType, string DocNo, string Status, System.Guid? BranchId, System.DateTime? At, decimal Amount, bool Inbound, decimal FxRate)>(new CommandDefinition(
            """
            SELECT x.other_id, d.doc_type, d.doc_no, d.status, d.branch_id, x.at, x.amt, x.inbound, COALESCE(NULLIF(d.fx_rate, 0), 1)
            FROM (
              SELECT g.doc_id AS other_id, MIN(g.posted_at) AS at, true AS inbound,
                     SUM(CASE a.account_type WHEN 'Receivable' THEN g.credit - g.debit WHEN 'Payable' THEN g.debit - g.credit ELSE 0 END) AS amt
              FROM gl_entry g JOIN account a ON a.id = g.account_id
              WHERE g.against_doc_id = @Id AND g.doc_id <> @Id AND NOT g.is_deleted
                AND a.account_type IS DISTINCT FROM 'GoodsReceivedNotInvoiced'   -- an invoice clearing a goods receipt's GRNI is not money applied
              GROUP BY g.doc_id
              UNION ALL
              SELECT g.against_doc_id, MIN(g.posted_at), false,
                     SUM(CASE a.account_type WHEN 'Receivable' THEN g.credit - g.debit WHEN 'Payable' THEN g.debit - g.credit ELSE 0 END)
              FROM gl_entry g JOIN account a ON a.id = g.account_id
              WHERE g.doc_id = @Id AND g.against_doc_id IS NOT NULL AND g.against_doc_id <> @Id AND NOT g.is_deleted
                AND a.account_type IS DISTINCT FROM 'GoodsReceivedNotInvoiced'
              GROUP BY g.against_doc_id
            ) x
            JOIN doc d ON d.id = x.other_id AND d.company_id = @CompanyId AND NOT d.is_deleted
            ORDER BY x.at
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        foreach (var r in rec)
        {
            // A linked document in a branch the caller cannot view is skipped entirely, so its
            // number and amount never appear.
            if (DocsApi.RequireDocAccess(actor, r.DocType, "view", r.BranchId) != null) continue;
            // The base-currency amount is divided by the rate of the document whose entries
            // produced it. For example, an inbound amount of 1000 with this document's rate of 4
            // shows as 250.00. A rate of zero is treated as 1, both here and in the query.
            var sameCurrency = System.Math.Round(r.Amount / (r.Inbound ? rawDocFxRate : r.FxRate), 2);
            // A posting and its reversal net to zero in the grouped sum, so a near-zero total
            // marks the link as reversed instead of hiding it.
            var reversed = System.Math.Abs(r.Amount) < 0.0001m;
            var docRef = new TimelineRef(r.DocId, r.DocType, r.DocNo, r.Status);
            // The earliest posting time is used if there is one. Otherwise the linked document's
            // creation time is used, and if none exists the event falls to the current time, which
            // sorts it last.
            var at = r.At is { } atv ? Utc(atv) : Uuid7Time(r.DocId) ?? System.DateTimeOffset.UtcNow;
            ev.Add(new TimelineEvent(at, "applied", Money,
                r.Inbound ? $"{TypeName(r.DocType)} {r.DocNo} applied{(reversed ? " (reversed)" : "")}"
                    : $"Applied to {TypeName(r.DocType)} {r.DocNo}{(reversed ? " (reversed)" : "")}",
                null, null, sameCurrency, r.Inbound ? head.Currency : null, docRef, null));
        }

        // The document chain recorded by converting forward.
        var cid = head.RefDocId;
        // Finds documents one conversion step away in either direction, through ref_doc_id or
        // doc_source_link. Parent is true when the other document is this one's ref_doc_id or one
        // of its sources.
        var chain = await conn.QueryAsync<(System.Guid Id, string DocType, string DocNo, string Status, System.Guid? BranchId, bool Parent)>(new CommandDefinition(
            """
            SELECT d.id, d.doc_type, d.doc_no, d.status, d.branch_id,
                   (d.id = @RefDocId OR EXISTS (SELECT 1 FROM doc_source_link l WHERE l.doc_id = @Id AND l.source_doc_id = d.id AND NOT l.is_deleted)) AS parent
            FROM doc d
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.id <> @Id
              AND (d.id = @RefDocId
                   OR d.ref_doc_id = @Id
                   OR EXISTS (SELECT 1 FROM doc_source_link l WHERE l.doc_id = @Id AND l.source_doc_id = d.id AND NOT l.is_deleted)
                   OR EXISTS (SELECT 1 FROM doc_source_link l WHERE l.source_doc_id = @Id AND l.doc_id = d.id AND NOT l.is_deleted))
            """, new { Id = id, CompanyId = companyId, RefDocId = cid }, cancellationToken: ct));
        foreach (var c in chain)
        {
            // Linked documents the caller may not view are left out, the same way as in the
            // settlement loop.
            if (DocsApi.RequireDocAccess(actor, c.DocType, "view", c.BranchId) != null) continue;
            var docRef = new TimelineRef(c.Id, c.DocType, c.DocNo, c.Status);
            // A parent event is stamped with this document's creation time, because that is when
            // it was made from the parent. A child event uses the child's own creation time and
            // shows the child's status as detail.
            if (c.Parent)
                ev.Add(new TimelineEvent(Uuid7Time(id) ?? System.DateTimeOffset.UtcNow, "chain", Documents,
                    $"Created from {TypeName(c.DocType)} {c.DocNo}", null, null, null, null, docRef, null));
            else
                ev.Add(new TimelineEvent(Uuid7Time(c.Id) ?? System.DateTimeOffset.UtcNow, "chain", Documents,
                    $"{TypeName(c.DocType)} {c.DocNo} created from this", c.Status, null, null, null, docRef, null));
        }

        // Only the request time is shown here. Decisions on the request come from approval_action
        // below.
        var reqs = await conn.QueryAsync<(System.DateTime At, string State, string? User)>(new CommandDefinition(
            """
            SELECT r.requested_at, r.state, u.username::text
            FROM approval_request r LEFT JOIN app_user u ON u.id = r.requested_by
            WHERE r.doc_id = @Id AND NOT r.is_deleted ORDER BY r.requested_at
            """, new { Id = id }, cancellationToken: ct));
        foreach (var r in reqs)
            ev.Add(new TimelineEvent(Utc(r.At), "approval", Changes, "Approval requested", null, r.User, null, null, null, null));

        // Actions reach this document only through the join to its approval requests. The deleted
        // flag is checked on the action rows.
        var acts = await conn.QueryAsync<(System.DateTime At, int Level, string Action, string? Note, string? User)>(new CommandDefinition(
            """
            SELECT x.acted_at, x.level_no, x.action, x.note, u.username::text
            FROM approval_action x
            JOIN approval_request r ON r.id = x.request_id AND r.doc_id = @Id
            LEFT JOIN app_user u ON u.id = x.actor_user_id
            WHERE NOT x.is_deleted ORDER BY x.acted_at
            """, new { Id = id }, cancellationToken: ct));
        foreach (var a in acts)
        {
            // Unknown action codes are shown as stored, so a new action still appears without a
            // mapping.
            var action = a.Action switch
            {
                "APPROVE" => "Approved", "REJECT" => "Rejected", "DELEGATE" => "Delegated",
                "COMMENT" => "Commented", "ESCALATE" => "Escalated", "VOID" => "Approval voided",
                _ => a.Action
            };
            // An action with no user is attributed to "system" instead of being left blank.
            ev.Add(new TimelineEvent(Utc(a.At), "approval", Changes, $"{action} (level {a.Level})",
                string.IsNullOrWhiteSpace(a.Note) ? null : a.Note, a.User ?? "system", null, null, null, null));
        }

        var wf = await conn.QueryAsync<(System.DateTime At, string? FromState, string ToState, string? Note, string? User)>(new CommandDefinition(
            """
            SELECT h.acted_at, h.from_state, h.to_state, h.note, u.username::text
            FROM doc_workflow_history h LEFT JOIN app_user u ON u.id = h.actor_user_id
            WHERE h.doc_id = @Id AND NOT h.is_deleted ORDER BY h.acted_at
            """, new { Id = id }, cancellationToken: ct));
        foreach (var w in wf)
            ev.Add(new TimelineEvent(Utc(w.At), "workflow", Changes,
                string.IsNullOrEmpty(w.FromState) ? $"Moved to {w.ToState}" : $"Moved from {w.FromState} to {w.ToState}",
                string.IsNullOrWhiteSpace(w.Note) ? null : w.Note, w.User, null, null, null, null));

        var shares = await conn.QueryAsync<(System.Guid Id, string Channel, string? To, string Status, string? Error, System.DateTime? SentAt, string? User)>(new CommandDefinition(
            """
            SELECT s.id, s.channel, s.to_address, s.status, s.error_text, s.sent_at, u.username::text
            FROM share_log s LEFT JOIN app_user u ON u.id = s.created_by
            WHERE s.company_id = @CompanyId AND s.entity_type = 'DOC' AND s.entity_id = @Id AND NOT s.is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        foreach (var s in shares)
        {
            // Only channels starting with WHATSAPP are named WhatsApp; every other channel is
            // labelled e-mail.
            var medium = s.Channel.StartsWith("WHATSAPP", System.StringComparison.Ordinal) ? "WhatsApp" : "e-mail";
            // Statuses other than the three listed, including any pending state, read as queued.
            var text = s.Status switch
            {
                "SENT" => $"Sent by {medium} to {s.To}",
                "FAILED" => $"Sending by {medium} to {s.To} failed",
                "CANCELLED" => $"Sending by {medium} to {s.To} cancelled",
                _ => $"Queued to send by {medium} to {s.To}"
            };
            // An unsent share is placed at the share row's creation time, taken from its id. If
            // that is not available, the current time is used.
            var at = s.SentAt is { } sentAt ? Utc(sentAt) : Uuid7Time(s.Id) ?? System.DateTimeOffset.UtcNow;
            ev.Add(new TimelineEvent(at, "share", Documents, text,
                string.IsNullOrWhiteSpace(s.Error) ? null : s.Error, s.User, null, null, null, null));
        }

        var comments = await conn.QueryAsync<(System.DateTime At, string Body, string? User)>(new CommandDefinition(
            """
            SELECT c.created_at, c.body, u.username::text
            FROM doc_comment c LEFT JOIN app_user u ON u.id = c.created_by
            WHERE c.doc_id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted ORDER BY c.created_at
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        foreach (var c in comments)
            ev.Add(new TimelineEvent(Utc(c.At), "comment", Changes, "Comment", c.Body, c.User, null, null, null, null));

        // There is no deleted-row filter here, so removed attachments are still returned and can
        // show both their upload and their removal.
        var atts = await conn.QueryAsync<(string FileName, System.DateTime UploadedAt, System.DateTime UpdatedAt, bool IsDeleted, string? User)>(new CommandDefinition(
            """
            SELECT a.filename, a.uploaded_at, a.updated_at, a.is_deleted, u.username::text
            FROM doc_attachment a LEFT JOIN app_user u ON u.id = a.uploaded_by
            WHERE a.doc_id = @Id ORDER BY a.uploaded_at
            """, new { Id = id }, cancellationToken: ct));
        foreach (var a in atts)
        {
            ev.Add(new TimelineEvent(Utc(a.UploadedAt), "attachment", Documents, $"File attached: {a.FileName}", null, a.User, null, null, null, null));
            // A removed file is stamped with its last update time, taken as the removal time. No
            // user is attached to that event.
            if (a.IsDeleted)
                ev.Add(new TimelineEvent(Utc(a.UpdatedAt), "attachment", Documents, $"File removed: {a.FileName}", null, null, null, null, null, null));
        }

        var einv = await conn.QueryAsync<(string Status, string? Error, System.DateTime? Submitted, System.DateTime? Accepted, System.DateTime? Rejected)>(new CommandDefinition(
            "SELECT status, error_text, submitted_at, accepted_at, rejected_at FROM einvoice_queue WHERE doc_id = @Id AND NOT is_deleted",
            new { Id = id }, cancellationToken: ct));
        // Each stored stamp adds its own event, so one queue row can give up to three entries.
        // Only the rejection carries the error text.
        foreach (var e in einv)
        {
            if (e.Submitted is { } ss) ev.Add(new TimelineEvent(Utc(ss), "einvoice", Documents, "E-invoice submitted", null, null, null, null, null, null));
            if (e.Accepted is { } ac) ev.Add(new TimelineEvent(Utc(ac), "einvoice", Documents, "E-invoice accepted", null, null, null, null, null, null));
            if (e.Rejected is { } rj) ev.Add(new TimelineEvent(Utc(rj), "einvoice", Documents, "E-invoice rejected", e.Error, null, null, null, null, null));
        }

        // Matches a cheque whether this document recorded it or cleared it, so both documents show
        // the cheque's history.
        var pdcs = await conn.QueryAsync<(System.Guid Id, string ChequeNo, decimal Amount, System.DateTime Due, System.DateTime? Deposited, System.DateTime? Cleared, System.DateTime? Bounced, System.DateTime? Cancelled)>(new CommandDefinition(
            """
            SELECT id, cheque_no, amount, due_date, deposited_at, cleared_at, bounced_at, cancelled_at
            FROM pdc WHERE company_id = @CompanyId AND NOT is_deleted AND (doc_id = @Id OR clearance_doc_id = @Id)
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        foreach (var p in pdcs)
        {
            // Registration time comes from the cheque id. The deposit, clear, bounce and cancel
            // steps below are placed at midnight UTC of their date. The amount is shown only on
            // registration and clearing.
            ev.Add(new TimelineEvent(Uuid7Time(p.Id) ?? System.DateTimeOffset.UtcNow, "cheque", Money, $"Cheque {p.ChequeNo} registered",
                $"Due {p.Due:yyyy-MM-dd}", null, p.Amount, null, null, null));
            if (p.Deposited is { } dep) ev.Add(new TimelineEvent(UtcDate(dep), "cheque", Money, $"Cheque {p.ChequeNo} deposited", null, null, null, null, null, null));
            if (p.Cleared is { } cl) ev.Add(new TimelineEvent(UtcDate(cl), "cheque", Money, $"Cheque {p.ChequeNo} cleared", null, null, p.Amount, null, null, null));
            if (p.Bounced is { } bo) ev.Add(new TimelineEvent(UtcDate(bo), "cheque", Money, $"Cheque {p.ChequeNo} bounced", null, null, null, null, null, null));
            if (p.Cancelled is { } ca) ev.Add(new TimelineEvent(UtcDate(ca), "cheque", Money, $"Cheque {p.ChequeNo} cancelled", null, null, null, null, null, null));
        }

        // List.Sort is not stable, so events that share a timestamp have no guaranteed relative
        // order in the response.
        ev.Sort((x, y) => x.At.CompareTo(y.At));
        return Results.Ok(new TimelineDto(head.Id, head.DocNo, head.Type, head.Status, ev));
    }
}
