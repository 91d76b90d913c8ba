using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Quotation revision chains — never a silent overwrite of a quote that has gone out.
///
/// A revision is NEW rows: a new SQ carrying the root quote's identity (quoteRootId), the
/// running number (quoteRef) and its own revision (revisionNo, revisionOf, revisionNote). Its lines
/// are copies of the source quote's lines with no <c>ref_line_id</c>. The predecessor is never
/// modified, so the customer's last quote keeps its exact numbers, and the revisions list traces the
/// whole chain.
///
/// The chain is identity, not a separate table: the keys live in the document's <c>extra</c>.
/// Independent quotes (no predecessor) keep their plain document number.
/// </summary>
internal static class QuotationRevisions
{
    internal const string RootKey = "quoteRootId";
    internal const string OfKey = "revisionOf";
    internal const string NoKey = "revisionNo";
    internal const string NoteKey = "revisionNote";
    internal const string RefKey = "quoteRef";

    // Keys carried forward from the saved extra when a document is saved again.
    private static readonly string[] CarriedKeys =
        ["quoteRootId", "revisionOf", "revisionNo", "revisionNote", "quoteRef", "enquiryId", "enquiryNo"];

    internal sealed class SupersedingRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public int? RevisionNo { get; set; }
    }

    private sealed class FamilyHead
    {
        public Guid Id { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public Guid? BranchId { get; set; }
        public Guid RootId { get; set; }
    }

    private sealed class ReviseSource
    {
        public Guid Id { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? BranchId { get; set; }
        public Guid RootId { get; set; }
        public string? QuoteRef { get; set; }
    }

    private sealed class RevisionRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public int RevisionNo { get; set; }
        public string Status { get; set; } = "";
        public string Date { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public string Currency { get; set; } = "";
        public Guid? RevisionOf { get; set; }
        public string? Note { get; set; }
        public string? QuoteRef { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    internal static void MapTalroriaQuotationRevisions(this IEndpointRouteBuilder api)
    {
        api.MapGet("/docs/{id:guid}/revisions", RevisionsAsync);
        api.MapPost("/docs/{id:guid}/revise", ReviseAsync);
    }

    /// <summary>
    /// The newest live SUBMITTED/AMENDED quotation that is a revision of <paramref name="docId"/> — the
    /// document that supersedes it — or null when no revision exists. A draft revision is not live and
    /// never counts.
    /// </summary>
    internal static Task<SupersedingRow?> SupersededByAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, CancellationToken ct) =>
        conn.QueryFirstOrDefaultAsync<SupersedingRow>(new CommandDefinition(
            """
            SELECT id AS Id, doc_no AS DocNo, NULLIF(extra->>'revisionNo', '')::int AS RevisionNo
            FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'SQ' AND NOT is_deleted
              AND status IN ('SUBMITTED', 'AMENDED')
              AND extra->>'revisionOf' = @DocText
            ORDER BY NULLIF(extra->>'revisionNo', '')::int DESC NULLS LAST
            LIMIT 1
            """, new { CompanyId = companyId, DocText = docId.ToString() }, tx, cancellationToken: ct));

    /// <summary>
    /// A 409 when the quotation <paramref name="docId"/> has been revised by a later live quote —
    /// null otherwise. A superseded quotation is read-only.
    /// </summary>
    internal static async Task<IResult?> RejectIfSupersededAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, string what, CancellationToken ct)
    {
        // A draft revision does not make its source read-only; only a submitted or amended
        // revision does.
        var revision = await SupersededByAsync(conn, tx, companyId, docId, ct);
        return revision is null
            ? null
            : ApiErrors.Conflict("QUOTE_SUPERSEDED",
                $"This quotation was replaced by revision {RevisionLabel(revision.RevisionNo)} ({revision.DocNo}), " +
                $"so it is read-only and cannot be {what}. Use the latest revision.");
    }

    /// <summary>
    /// Carries the revision-chain and enquiry keys of an already saved document into the incoming
    /// <paramref name="extraJson"/>, so a save that did not resend them keeps the document's lineage.
    /// Saved keys that are present overwrite the incoming ones. No saved row, no saved extra or none of
    /// the keys saved → the incoming extra is returned untouched.
    /// </summary>
    internal static async Task<string?> CarryRevisionExtraAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid? existingDocId, string? extraJson, CancellationToken ct)
    {
        // A new document has no saved lineage, so the incoming extra is used as sent.
        if (existingDocId is not { } docId) return extraJson;
        var saved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT extra::text FROM doc WHERE id = @Id", new { Id = docId }, tx, cancellationToken: ct));
        // Parse failure of saved extra would throw. The stored column is jsonb, so its text is
        // expected to parse.
        if (string.IsNullOrWhiteSpace(saved) || JsonNode.Parse(saved) is not JsonObject old
            || !CarriedKeys.Any(old.ContainsKey))
            return extraJson;
        // An incoming extra that is not a JSON object, such as an array, is replaced by an empty
        // object before the saved keys are merged in.
        var merged = (JsonNode.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson) as JsonObject)
                     ?? [];
        foreach (var key in CarriedKeys)
        {
            // A key saved as JSON null reads as null here and is not carried over.
            var old2 = old[key];
            // DeepClone is needed because a JsonNode can have only one parent. Without it, adding
            // the node to merged would throw.
            if (old2 is not null) merged[key] = old2.DeepClone();
        }
        return merged.ToJsonString();
    }

    /// <summary>
    /// A 409 if any source line or the header source document belongs to a superseded quotation —
    /// null otherwise (empty id list and no header source → no lookup). The <paramref name="existingDocId"/>
    /// clause exempts quotations the document's own saved lines already source from.
    /// </summary>
    internal static async Task<IResult?> RejectSupersededSourcesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? existingDocId,
        IEnumerable<Guid?> refLineIds, Guid? refDocId, CancellationToken ct)
    {
        // Null line ids are dropped and duplicates removed before the lookup. An empty array then
        // matches no lines through ANY.
        var ids = refLineIds.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToArray();
        // Nothing to check: there are no source lines and no header source.
        if (ids.Length == 0 && refDocId is null) return null;
        var supersededSources = await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT DISTINCT d.id
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type = 'SQ' AND NOT d.is_deleted
              AND (d.id = @RefDocId OR d.id IN (SELECT l.doc_id FROM doc_line l WHERE l.id = ANY(@LineIds)))
              AND (@ExistingId::uuid IS NULL OR NOT EXISTS (
                    SELECT 1 FROM doc_line own
                    JOIN doc_line src ON src.id = own.ref_line_id
                    WHERE own.doc_id = @ExistingId AND NOT own.is_deleted AND src.doc_id = d.id))
            """,
            new { CompanyId = companyId, RefDocId = refDocId, LineIds = ids, ExistingId = existingDocId },
            tx, cancellationToken: ct));
        // The query finds candidate SQ sources; each one is then tested for supersession, and the
        // first superseded one decides the 409.
        foreach (var supersededSource in supersededSources)
        {
            var supersededSourceCheck = await RejectIfSupersededAsync(conn, tx, companyId,
                supersededSource, "converted or pulled into another document", ct);
            if (supersededSourceCheck is not null) return supersededSourceCheck;
        }
        return null;
    }

    /// <summary>The revision's short label: "R2" once revised, "original" otherwise.</summary>
    internal static string RevisionLabel(int? revisionNo) =>
        revisionNo is > 0 ? "R" + revisionNo : "original";

    /// <summary>
    /// The document number a sales quotation prints as: for an SQ whose extra holds a
    /// <c>quoteRef</c>, the display number of that reference and its <c>revisionNo</c>, followed by any
    /// "/A…" suffix of the stored number. Other documents, quotes without a reference and unreadable
    /// extra keep the stored number.
    /// </summary>
    internal static string PrintedNo(string docType, string docNo, string? extraJson)
    {
        // Only sales quotations use chain numbering.
        if (docType != "SQ" || string.IsNullOrWhiteSpace(extraJson)) return docNo;
        try
        {
            using var json = JsonDocument.Parse(extraJson);
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(RefKey, out var quoteRef) ||
                quoteRef.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(quoteRef.GetString()))
                return docNo;
            // A missing or non-integer revisionNo prints as the bare reference, the same as an
            // original.
            var revisionNo = root.TryGetProperty(NoKey, out var revisionNoElement) &&
                             revisionNoElement.TryGetInt32(out var parsedRevisionNo)
                ? parsedRevisionNo
                : 0;
            // Keeps the amendment suffix. For example, docNo "SQ-2/000005/A1" with quoteRef
            // "SQ-2/000004" and revisionNo 2 prints "SQ-2/000004 R2/A1".
            var suffixIndex = docNo.IndexOf("/A", StringComparison.Ordinal);
            // Index 0 is not treated as a suffix, so a number that starts with "/A" is printed
            // whole.
            var suffix = suffixIndex > 0 ? docNo[suffixIndex..] : "";
            return DisplayNo(quoteRef.GetString()!, revisionNo) + suffix;
        }
        catch (JsonException)
        {
            return docNo;
        }
    }

    /// <summary>The document number as customers see it: "SQ-2/000004 R2" for revision 2; the reference
    /// itself for revision 0 (an original).</summary>
    internal static string DisplayNo(string quoteRef, int revisionNo) =>
        revisionNo <= 0 ? quoteRef : quoteRef + " R" + revisionNo;

    /// <summary>
    /// SQL for the quotation's display status (<c>flowStatus</c>). For a sales quotation that is a
    /// revision or is submitted/amended it joins, with " · ", "Superseded by R&lt;n&gt;" when a later live
    /// quote has revised it, "R&lt;n&gt;" when it is a revision, and the stored <c>flowStatus</c>.
    /// Everything else returns the stored <c>flowStatus</c> untouched.
    /// </summary>
    internal static string FlowStatusSql(string alias) =>
        $"""
        CASE WHEN {alias}.doc_type = 'SQ' AND ({alias}.extra->>'revisionNo' IS NOT NULL OR {alias}.status IN ('SUBMITTED', 'AMENDED'))
          THEN COALESCE(NULLIF(concat_ws(' · ',
                 (SELECT 'Superseded by R' || (r.extra->>'revisionNo') FROM doc r
                   WHERE r.company_id = {alias}.company_id AND r.doc_type = 'SQ' AND NOT r.is_deleted
                     AND r.status IN ('SUBMITTED', 'AMENDED') AND r.extra->>'revisionOf' = {alias}.id::text
                   ORDER BY NULLIF(r.extra->>'revisionNo', '')::int DESC NULLS LAST LIMIT 1),
                 CASE WHEN {alias}.extra->>'revisionNo' IS NOT NULL THEN 'R' || ({alias}.extra->>'revisionNo') END,
                 {alias}.extra->>'flowStatus'), ''), {alias}.extra->>'flowStatus')
          ELSE {alias}.extra->>'flowStatus' END
        """;

    // ── GET docs/{id}/revisions ─────────────────────────────────────────────
    private static async Task<IResult> RevisionsAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Sales) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The chain's family key: the root's own id. A root (id == quoteRootId) and the rows
        // that name it both normalise to the root's id — whichever id the UI holds.
        var head = await conn.QuerySingleOrDefaultAsync<FamilyHead>(new CommandDefinition(
            """
            SELECT id AS Id, doc_type AS DocType, branch_id AS BranchId, doc_no AS DocNo,
                   COALESCE(NULLIF(extra->>'quoteRootId', '')::uuid, id) AS RootId
            FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (head.DocType != "SQ") return ApiErrors.Validation("Revisions only exist for sales quotations.");
        if (DocsApi.RequireDocAccess(actor, "SQ", "view", head.BranchId) is { } deny) return deny;

        var rows = (await conn.QueryAsync<RevisionRow>(new CommandDefinition(
            """
            SELECT id AS Id, doc_no AS DocNo, status AS Status, doc_date::text AS Date, grand_total AS GrandTotal,
                   currency AS Currency,
                   COALESCE(NULLIF(extra->>'revisionNo', '')::int, 0) AS RevisionNo,
                   NULLIF(extra->>'revisionOf', '')::uuid AS RevisionOf,
                   NULLIF(extra->>'revisionNote', '') AS Note,
                   NULLIF(extra->>'quoteRef', '') AS QuoteRef,
                   updated_at AS UpdatedAt
            FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'SQ' AND NOT is_deleted
              AND (id = @RootId OR extra->>'quoteRootId' = @RootText)
            ORDER BY COALESCE(NULLIF(extra->>'revisionNo', '')::int, 0), row_version
            """, new { CompanyId = companyId, RootId = head.RootId, RootText = head.RootId.ToString() },
            cancellationToken: ct))).ToList();

        // A live (SUBMITTED/AMENDED) row is superseded when another live row names it as revisionOf.
        var live = rows.Where(r => r.Status is "SUBMITTED" or "AMENDED").ToList();
        // A row counts as superseded only when a live row names it as revisionOf; a DRAFT revision
        // never supersedes it, which matches SupersededByAsync.
        var superseded = live.Where(r => live.Any(o => o.RevisionOf == r.Id)).Select(r => r.Id).ToHashSet();
        // The highest-numbered live row that nobody has revised. It is null when the chain has no
        // submitted or amended quote.
        var latest = live.Where(r => !superseded.Contains(r.Id)).OrderByDescending(r => r.RevisionNo).FirstOrDefault();
        // Falls back to the first row when the root itself is deleted, so the chain still gets a
        // base number.
        var root = rows.FirstOrDefault(r => r.Id == head.RootId) ?? rows.FirstOrDefault();
        // The first stored quoteRef wins. Only an unrevised original has none, and then the root's
        // number without its "/A" suffix is used.
        var chainRef = rows.Select(r => r.QuoteRef).FirstOrDefault(q => !string.IsNullOrWhiteSpace(q))
                       ?? BaseNo(root?.DocNo ?? head.DocNo);
        // At most one draft revision is expected, because ReviseAsync hands an existing draft back
        // instead of creating another.
        var unsubmittedRevision = rows.FirstOrDefault(r => r.Status == "DRAFT" && r.RevisionNo > 0);

        var entries = rows.Select(r => new QuoteRevisionDto(
            r.Id, r.DocNo, r.RevisionNo, DisplayNo(chainRef, r.RevisionNo), r.Date, r.GrandTotal, r.Currency,
            r.Status, r.Note, latest is not null && latest.Id == r.Id, superseded.Contains(r.Id),
            live.FirstOrDefault(o => o.RevisionOf == r.Id)?.Id)).ToList();
        // First() cannot throw here: head was read with the same company, SQ and not-deleted
        // filters, so id is always among the rows.
        var current = entries.First(e => e.Id == id);
        return Results.Ok(new QuoteRevisionsDto(head.RootId, chainRef, entries,
            LatestId: latest?.Id,
            ThisSuperseded: current.Superseded,
            SupersededByDocNo: current.SupersededById is { } sid
                ? rows.First(r => r.Id == sid).DocNo : null,
            SupersededByLabel: current.SupersededById is { } sid2
                ? DisplayNo(chainRef, rows.First(r => r.Id == sid2).RevisionNo) : null,
            OpenDraftId: unsubmittedRevision?.Id));
    }

    // ── POST docs/{id}/revise ───────────────────────────────────────────────
    private static async Task<IResult> ReviseAsync(Guid id, QuoteReviseRequest? req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Sales) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        // A whitespace-only note is stored as no note; jsonb_strip_nulls then leaves revisionNote
        // out of extra entirely.
        var note = string.IsNullOrWhiteSpace(req?.Note) ? null : req!.Note!.Trim();
        if (note is { Length: > 500 }) return ApiErrors.Validation("The revision note can be at most 500 characters.");

        // One transaction + the source row locked: two salespersons clicking Revise together
        // get ONE new quote — the second gets the first's draft back.
        await using var conn = await db.OpenConnectionAsync(ct);
        // FOR UPDATE below holds the source row until commit. A second concurrent revise waits
        // here and then sees the first one's draft in the idempotency check.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var src = await conn.QuerySingleOrDefaultAsync<ReviseSource>(new CommandDefinition(
            """
            SELECT id AS Id, doc_type AS DocType, doc_no AS DocNo, status AS Status, branch_id AS BranchId,
                   COALESCE(NULLIF(extra->>'quoteRootId', '')::uuid, id) AS RootId,
                   NULLIF(extra->>'quoteRef', '') AS QuoteRef
            FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            FOR UPDATE
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (src is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (src.DocType != "SQ")
            return ApiErrors.Validation("Only a sales quotation can be revised.");
        // Only a posted quote has anything to revise — a draft or a lost one is edited or deleted.
        if (src.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"The quotation is {src.Status}; only a submitted quotation can be revised.");
        if (DocsApi.RequireDocAccess(actor, "SQ", "create", src.BranchId) is { } deny) return deny;

        // Revising a superseded quotation would branch a second revision off a quote the customer
        // no longer sees, and fork the chain — open the latest revision instead.
        if (await RejectIfSupersededAsync(conn, tx, companyId, id, "revised again", ct) is { } revisedAlready)
            return revisedAlready;

        // Idempotent: an unsubmitted revision of THIS quote already exists → hand it back.
        var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'SQ' AND NOT is_deleted AND status = 'DRAFT'
              AND extra->>'revisionOf' = @DocText
            ORDER BY row_version DESC LIMIT 1
            """, new { CompanyId = companyId, DocText = id.ToString() }, tx, cancellationToken: ct));
        // A reused draft returns revision 0 and an empty number, because the caller only needs the
        // id to open it.
        if (existing is { } existingId)
            return Results.Ok(new QuoteReviseResult(existingId, 0, "", Existing: true));

        // The first revision of an original takes the original's number, without any "/A" suffix,
        // as the chain reference. Later revisions inherit quoteRef from their source.
        var quoteRef = src.QuoteRef ?? BaseNo(src.DocNo);
        // Takes the max across the whole chain, not just this quote's revisions. Revising R1 when
        // R2 exists as a draft of another branch still yields R3. With only the original present,
        // max is 0, so the result is R1.
        var maxRevision = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            """
            SELECT COALESCE(MAX(NULLIF(extra->>'revisionNo', '')::int), 0)
            FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'SQ' AND NOT is_deleted
              AND (id = @RootId OR extra->>'quoteRootId' = @RootText)
            """, new { CompanyId = companyId, RootId = src.RootId, RootText = src.RootId.ToString() },
            tx, cancellationToken: ct)) ?? 0;
        // A number can be reused if the draft that held it is deleted, since the max only looks at
        // rows that are not deleted.
        var revisionNo = maxRevision + 1;

        // Clone the header: a placeholder number, DRAFT, today's date, no source document. The
        // follow-up keys (quoteStatus, lostReason, followUpDate, flowStatus) and the old chain keys
        // are dropped from extra, and the new chain keys are stamped on.
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id,
               currency, fx_rate, price_list_id, salesman_id, payment_terms_days, subtotal,
               doc_discount, taxable, vat_total, rounding, grand_total, notes, ref_doc_id,
               lpo_no, lpo_date, location, extra, updated_by)
            SELECT company_id, branch_id, 'SQ', @DocNo, CURRENT_DATE, 'DRAFT', party_id, warehouse_id,
                   currency, fx_rate, price_list_id, salesman_id, payment_terms_days, subtotal,
                   doc_discount, taxable, vat_total, rounding, grand_total, notes, NULL,
                   lpo_no, lpo_date, location,
                   (COALESCE(extra, '{}'::jsonb) - 'quoteStatus' - 'lostReason' - 'followUpDate' - 'flowStatus'
                      - 'quoteRootId' - 'quoteRef' - 'revisionNo' - 'revisionOf' - 'revisionNote')
                     || jsonb_strip_nulls(jsonb_build_object(
                          'quoteRootId', @RootId::text, 'quoteRef', @QuoteRef::text, 'revisionNo', @RevisionNo::int,
                          'revisionOf', @SourceId::text, 'revisionNote', @Note::text)),
                   @UserId
            FROM doc WHERE id = @SourceId
            RETURNING id
            """, new
        {
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            SourceId = id,
            RootId = src.RootId,
            QuoteRef = quoteRef,
            RevisionNo = revisionNo,
            Note = note,
            UserId = userId
        }, tx, cancellationToken: ct));

        // Clone the lines. ref_line_id NULL (the revision is wholly its own quote); hide_on_print
        // copies as-is.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO doc_line
              (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt,
               tax_code_id, vat_amt, line_total, warehouse_id, rack_id, batch_no, expiry_date,
               serial_nos, ref_line_id, extra, hide_on_print, updated_by)
            SELECT @NewId, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt,
                   tax_code_id, vat_amt, line_total, warehouse_id, rack_id, batch_no, expiry_date,
                   serial_nos, NULL, extra, hide_on_print, @UserId
            FROM doc_line
            WHERE doc_id = @SourceId AND NOT is_deleted
            ORDER BY line_no
            """, new { NewId = newId, SourceId = id, UserId = userId }, tx, cancellationToken: ct));

        // Clone kit components: the kit lines just cloned carry the same line_no, so the
        // components land on them by joining the new document's lines on (line_no).
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO doc_line_component
              (company_id, doc_id, doc_line_id, line_no, component_item_id, qty, uom_id, factor, print_on_invoice, is_default, updated_by)
            SELECT c.company_id, @NewId, nl.id, c.line_no, c.component_item_id, c.qty, c.uom_id, c.factor, c.print_on_invoice, c.is_default, @UserId
            FROM doc_line ol
            JOIN doc_line_component c ON c.doc_line_id = ol.id AND NOT c.is_deleted
            JOIN doc_line nl ON nl.doc_id = @NewId AND nl.line_no = ol.line_no AND NOT nl.is_deleted
            WHERE ol.doc_id = @SourceId AND NOT ol.is_deleted
            """, new { NewId = newId, SourceId = id, UserId = userId }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        return Results.Created($"/api/v1/docs/{newId}",
            new QuoteReviseResult(newId, revisionNo, DisplayNo(quoteRef, revisionNo), Existing: false));
    }

    /// <summary>The number without its revision suffix: "SQ-2/000003/A7" → "SQ-2/000003".</summary>
    internal static string BaseNo(string docNo)
    {
        // An index greater than 0 means a number starting with "/A" is returned unchanged. Only
        // the first "/A" counts, so "SQ-2/000003/A7" becomes "SQ-2/000003".
        var cut = docNo.IndexOf("/A", StringComparison.Ordinal);
        return cut > 0 ? docNo[..cut] : docNo;
    }
}
