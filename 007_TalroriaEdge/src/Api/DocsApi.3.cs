/*
 * Serves three document endpoints over PostgreSQL with Dapper: the link chain around one document,
 * the list of a document's attachments, and the upload of a new attachment. Each handler gets the
 * company and user from RequestScope, loads the document, and applies the feature gate and
 * document or branch access before it reads or writes related rows. The chain handler runs the
 * same recursive graph walk twice, once for the documents it reaches and once for their edges,
 * with both limited to the caller's branches. It then clears amounts on service-order documents
 * for users who may not see prices. Upload validates and decodes the payload before it opens a
 * connection, then checks rights, photo content and the line key before the insert.
 */
using System.Linq;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Builds a chain view of one document. The view holds the root's own figures plus its direct
    /// child and parent edges, and the edges come from a walk over every link kind that reaches the
    /// root, directly or indirectly.
    /// </summary>
    public static async Task<IResult> ChainAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        // The root is filtered by id and company only, with no branch filter here, because branch
        // rights are checked afterwards against the root's own branch. The LEFT JOIN with COALESCE
        // gives quantities of 0 for a document that has no live lines. The workflow closed flag
        // defaults to false when the JSON key is absent.
        const string rootSql = """
            SELECT d.id AS Id, d.branch_id AS BranchId,
                   d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date,
                   d.status AS Status, d.amend_seq AS AmendSeq, d.grand_total AS TotalAmount,
                   COALESCE(SUM(l.qty), 0) AS TotalQty,
                   COALESCE(SUM(l.consumed_qty), 0) AS ConsumedQty,
                   COALESCE((d.extra->'wf'->>'closed')::boolean, false) AS WfClosed,
                   d.extra->'wf'->>'mode' AS WfClosedMode, d.extra->'wf'->>'reason' AS WfClosedReason
            FROM doc d
            LEFT JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
            GROUP BY d.id
            """;
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        // When allBranches is true, every "@AllBranches OR ..." predicate passes, so the contents
        // of the branch list only matter for restricted users.
        var allowedBranchIds = AllowedBranchIds(actor);
        var allBranches = !BranchRestricted(actor);

        await using var conn = await db.OpenConnectionAsync(ct);
        var root = await conn.QuerySingleOrDefaultAsync<ChainDocRow>(
            new CommandDefinition(rootSql, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // A document that is missing, soft-deleted or in another company returns 404 before any
        // feature or rights check runs.
        if (root is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (ApiErrors.FeatureGate(ent, FeatureFor(root.Type)) is { } deniedFeature) return deniedFeature;
        if (RequireDocAccess(actor, root.Type, "view", root.BranchId) is { } deniedDocView) return deniedDocView;

        // Four edge sources are combined: line consumption, explicit source links, draft lines
        // that reference source lines (marked DraftReserved), and ledger allocations. Any edge
        // whose source or target sits in a branch the caller cannot see is dropped, so the walk
        // cannot pass through such a document. The walk follows edges in both directions, which
        // means siblings are reached too: from receipt B, the walk goes to order A and then to A's
        // other child C. UNION, unlike UNION ALL, drops ids already found, so the recursion ends
        // on cycles.
        const string sql = """
            WITH RECURSIVE raw_edges AS (
              SELECT c.source_doc_id AS SourceDocId, c.target_doc_id AS TargetDocId,
                     c.relation AS Relation, SUM(c.qty) AS RelationQty,
                     0::numeric AS RelationAmount, false AS DraftReserved
              FROM doc_line_consumption c
              JOIN doc sd ON sd.id = c.source_doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = c.target_doc_id AND td.company_id = @CompanyId AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE NOT c.is_deleted
              GROUP BY c.source_doc_id, c.target_doc_id, c.relation

              UNION ALL

              SELECT l.source_doc_id AS SourceDocId, l.doc_id AS TargetDocId,
                     sd.doc_type || '->' || td.doc_type AS Relation,
                     0::numeric AS RelationQty, 0::numeric AS RelationAmount, false AS DraftReserved
              FROM doc_source_link l
              JOIN doc sd ON sd.id = l.source_doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = l.doc_id AND td.company_id = @CompanyId AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE NOT l.is_deleted

              UNION ALL

              SELECT sd.id AS SourceDocId, td.id AS TargetDocId,
                     sd.doc_type || '->' || td.doc_type AS Relation,
                     SUM(tl.qty) AS RelationQty, 0::numeric AS RelationAmount, true AS DraftReserved
              FROM doc_line tl
              JOIN doc_line sl ON sl.id = tl.ref_line_id AND NOT sl.is_deleted
              JOIN doc sd ON sd.id = sl.doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = tl.doc_id AND td.company_id = @CompanyId AND td.status = 'DRAFT' AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE NOT tl.is_deleted
              GROUP BY sd.id, td.id, sd.doc_type, td.doc_type

              UNION ALL

              SELECT g.against_doc_id AS SourceDocId, g.doc_id AS TargetDocId,
                     'ALLOC' AS Relation, 0::numeric AS RelationQty,
                     ABS(SUM(g.debit - g.credit)) AS RelationAmount, false AS DraftReserved
              FROM gl_entry g
              JOIN account ga ON ga.id = g.account_id AND ga.account_type IS DISTINCT FROM 'GoodsReceivedNotInvoiced'   -- GRNI clearing is a line link, not an allocation
              JOIN doc sd ON sd.id = g.against_doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = g.doc_id AND td.company_id = @CompanyId AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE g.against_doc_id IS NOT NULL
                AND g.doc_id <> g.against_doc_id
                AND NOT g.is_deleted
              GROUP BY g.against_doc_id, g.doc_id
            ),
            edges AS (
              SELECT SourceDocId, TargetDocId, Relation, DraftReserved,
                     SUM(RelationQty) AS RelationQty,
                     SUM(RelationAmount) AS RelationAmount
              FROM raw_edges
              GROUP BY SourceDocId, TargetDocId, Relation, DraftReserved
            ),
            walk(id) AS (
              SELECT @Id::uuid
              UNION
              SELECT CASE WHEN e.SourceDocId = w.id THEN e.TargetDocId ELSE e.SourceDocId END
              FROM walk w
              JOIN edges e ON e.SourceDocId = w.id OR e.TargetDocId = w.id
            )
            SELECT d.id AS Id, d.branch_id AS BranchId,
                   d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date,
                   d.status AS Status, d.amend_seq AS AmendSeq, d.grand_total AS TotalAmount,
                   COALESCE(SUM(l.qty), 0) AS TotalQty,
                   COALESCE(SUM(l.consumed_qty), 0) AS ConsumedQty,
                   COALESCE((d.extra->'wf'->>'closed')::boolean, false) AS WfClosed,
                   d.extra->'wf'->>'mode' AS WfClosedMode, d.extra->'wf'->>'reason' AS WfClosedReason
            FROM doc d
            JOIN walk w ON w.id = d.id
            LEFT JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted
              AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
            GROUP BY d.id
            """;
        // Returns one row per reachable document, the root included, with the same columns as the
        // root query and the branch filter applied again to the final rows.
        var docs = (await conn.QueryAsync<ChainDocRow>(new CommandDefinition(
            sql,
            new
            {
                Id = id,
                CompanyId = companyId,
                AllBranches = allBranches,
                AllowedBranchIds = allowedBranchIds
            },
            cancellationToken: ct))).AsList();

        // The CTE text repeats the one in sql. A change to any edge source must be made in both
        // queries, or the documents and the edges would describe different graphs.
        const string edgeSql = """
            WITH RECURSIVE raw_edges AS (
              SELECT c.source_doc_id AS SourceDocId, c.target_doc_id AS TargetDocId,
                     c.relation AS Relation, SUM(c.qty) AS RelationQty,
                     0::numeric AS RelationAmount, false AS DraftReserved
              FROM doc_line_consumption c
              JOIN doc sd ON sd.id = c.source_doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = c.target_doc_id AND td.company_id = @CompanyId AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE NOT c.is_deleted
              GROUP BY c.source_doc_id, c.target_doc_id, c.relation

              UNION ALL

              SELECT l.source_doc_id AS SourceDocId, l.doc_id AS TargetDocId,
                     sd.doc_type || '->' || td.doc_type AS Relation,
                     0::numeric AS RelationQty, 0::numeric AS RelationAmount, false AS DraftReserved
              FROM doc_source_link l
              JOIN doc sd ON sd.id = l.source_doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = l.doc_id AND td.company_id = @CompanyId AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE NOT l.is_deleted

              UNION ALL

              SELECT sd.id AS SourceDocId, td.id AS TargetDocId,
                     sd.doc_type || '->' || td.doc_type AS Relation,
                     SUM(tl.qty) AS RelationQty, 0::numeric AS RelationAmount, true AS DraftReserved
              FROM doc_line tl
              JOIN doc_line sl ON sl.id = tl.ref_line_id AND NOT sl.is_deleted
              JOIN doc sd ON sd.id = sl.doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = tl.doc_id AND td.company_id = @CompanyId AND td.status = 'DRAFT' AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE NOT tl.is_deleted
              GROUP BY sd.id, td.id, sd.doc_type, td.doc_type

              UNION ALL

              SELECT g.against_doc_id AS SourceDocId, g.doc_id AS TargetDocId,
                     'ALLOC' AS Relation, 0::numeric AS RelationQty,
                     ABS(SUM(g.debit - g.credit)) AS RelationAmount, false AS DraftReserved
              FROM gl_entry g
              JOIN account ga ON ga.id = g.account_id AND ga.account_type IS DISTINCT FROM 'GoodsReceivedNotInvoiced'   -- GRNI clearing is a line link, not an allocation
              JOIN doc sd ON sd.id = g.against_doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
                            AND (@AllBranches OR sd.branch_id = ANY(@AllowedBranchIds))
              JOIN doc td ON td.id = g.doc_id AND td.company_id = @CompanyId AND NOT td.is_deleted
                            AND (@AllBranches OR td.branch_id = ANY(@AllowedBranchIds))
              WHERE g.against_doc_id IS NOT NULL
                AND g.doc_id <> g.against_doc_id
                AND NOT g.is_deleted
              GROUP BY g.against_doc_id, g.doc_id
            ),
            edges AS (
              SELECT SourceDocId, TargetDocId, Relation, DraftReserved,
                     SUM(RelationQty) AS RelationQty,
                     SUM(RelationAmount) AS RelationAmount
              FROM raw_edges
              GROUP BY SourceDocId, TargetDocId, Relation, DraftReserved
            ),
            walk(id) AS (
              SELECT @Id::uuid
              UNION
              SELECT CASE WHEN e.SourceDocId = w.id THEN e.TargetDocId ELSE e.SourceDocId END
              FROM walk w
              JOIN edges e ON e.SourceDocId = w.id OR e.TargetDocId = w.id
            )
            SELECT e.SourceDocId, e.TargetDocId, e.Relation, e.RelationQty,
                   NULLIF(e.RelationAmount, 0) AS RelationAmount, e.DraftReserved
            FROM edges e
            JOIN walk s ON s.id = e.SourceDocId
            JOIN walk t ON t.id = e.TargetDocId
            ORDER BY e.DraftReserved, e.Relation, e.TargetDocId
            """;
        // Only edges with both ends in the walk are kept. NULLIF turns a zero amount into null, so
        // edges without money come back as null. The sort puts non-reserved edges first (false
        // sorts before true), then orders by relation and target, and the child and parent lists
        // keep that order.
        var edges = (await conn.QueryAsync<ChainEdgeRow>(new CommandDefinition(
            edgeSql,
            new
            {
                Id = id,
                CompanyId = companyId,
                AllBranches = allBranches,
                AllowedBranchIds = allowedBranchIds
            },
            cancellationToken: ct))).AsList();

        var byId = docs.ToDictionary(d => d.Id);

        // root and the docs entries are separate objects from two different queries, so the root's
        // copy has to be cleared on its own as well.
        if (!GarageAccess.CanSeePrices(actor))
        {
            // Strip money off service-order docs; their edge amounts are denormalised from the
            // docs (allocation/consumption) and would leak the same way if only the docs were stripped.
            if (ServiceOrderDocTypes.Contains(root.Type)) root.TotalAmount = 0m;
            foreach (var d in docs.Where(d => ServiceOrderDocTypes.Contains(d.Type)))
                d.TotalAmount = 0m;
            // The relation's text before "->" is taken as the source type. For an ALLOC edge,
            // Split returns "ALLOC" itself, so the types of the edge's end documents are checked too.
            foreach (var e in edges.Where(e => ServiceOrderDocTypes.Contains(e.Relation.Split("->")[0])
                         || (byId.TryGetValue(e.SourceDocId, out var sd) && ServiceOrderDocTypes.Contains(sd.Type))
                         || (byId.TryGetValue(e.TargetDocId, out var td) && ServiceOrderDocTypes.Contains(td.Type))))
                e.RelationAmount = null;
        }

        // Only edges that touch the root directly become Children (the root is the source) or
        // Parents (the root is the target). Deeper edges are not in this DTO.
        var rootNode = new DocChainNodeDto(
            root.Id, root.DocNo, root.Type, root.Date, root.Status, root.AmendSeq,
            root.TotalQty, root.ConsumedQty, root.TotalAmount,
            Children: edges.Where(e => e.SourceDocId == id)
                .Select(MapEdge).ToList(),
            Parents: edges.Where(e => e.TargetDocId == id)
                .Select(MapParentEdge).ToList(),
            Closed: root.WfClosed,
            ClosedMode: root.WfClosedMode,
            ClosedReason: root.WfClosedReason);
        return Results.Ok(new DocChainDto(rootNode));
    }

    /// <summary>
    /// Lists the live attachments of one document after the same not-found, feature and view-access
    /// checks that the chain endpoint runs.
    /// </summary>
    public static async Task<IResult> ListAttachmentsAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var doc = await LoadDocForChildSurfaceAsync(conn, companyId, id, ct);
        if (doc is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (ApiErrors.FeatureGate(ent, FeatureFor(doc.Type)) is { } gate) return gate;
        if (RequireDocAccess(actor, doc.Type, "view", doc.BranchId) is { } denied) return denied;

        // The size is computed in the database with octet_length, so file bytes are never sent to
        // the server for a listing. The LEFT JOIN keeps an attachment whose uploader has no user
        // row, with UploadedBy set to null. Rows are ordered newest first, with the filename
        // breaking ties.
        const string sql = """
            SELECT a.id AS Id, a.filename AS Filename, a.mime AS Mime,
                   octet_length(a.bytes)::bigint AS Size,
                   a.uploaded_at::text AS UploadedAt,
                   u.full_name AS UploadedBy,
                   a.garage_kind AS Kind, a.garage_line_key AS LineKey
            FROM doc_attachment a
            LEFT JOIN app_user u ON u.id = a.uploaded_by
            WHERE a.doc_id = @DocId AND NOT a.is_deleted
            ORDER BY a.uploaded_at DESC, a.filename
            """;
        // The query filters only by document id, so it depends on the document lookup and the
        // access checks above having passed.
        var rows = (await conn.QueryAsync<DocAttachmentRow>(
            new CommandDefinition(sql, new { DocId = id }, cancellationToken: ct))).AsList();
        return Results.Ok(new DocAttachmentListDto(
            rows.Count,
            rows.Select(r => new DocAttachmentDto(r.Id, r.Filename, r.Mime, r.Size,
                r.UploadedAt, r.UploadedBy, r.Kind, r.LineKey)).ToList()));
    }

    /// <summary>
    /// Stores one attachment, either a plain file or a garage photo optionally tied to a line. It
    /// returns 201 with the stored row, or a validation or access error, and writes nothing on
    /// failure.
    /// </summary>
    public static async Task<IResult> UploadAttachmentAsync(
        Guid id, DocAttachmentUploadRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // A null result from CleanFilename is treated as a missing filename.
        var filename = CleanFilename(req.Filename);
        if (filename is null) return ApiErrors.Validation("filename is required.");
        // A blank payload is rejected before decoding, so an empty or whitespace string never
        // reaches FromBase64String.
        if (string.IsNullOrWhiteSpace(req.Base64)) return ApiErrors.Validation("base64 is required.");

        // The normalised kind decides the feature gate, the access path and photo sniffing below.
        // The values compared later are "FILE" and "PHOTO".
        var (kind, kindError) = GarageAttachments.NormalizeKind(req.Kind);
        if (kindError is not null) return kindError;

        byte[] bytes;
        try
        {
            // A data URL prefix is removed: "data:image/png;base64,AAAA" becomes "AAAA". Without a
            // comma, or without the "data:" prefix, the whole string is decoded, and any
            // non-base64 text ends in the FormatException branch.
            var payload = req.Base64.Trim();
            var comma = payload.IndexOf(',');
            if (payload.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                payload = payload[(comma + 1)..];
            bytes = Convert.FromBase64String(payload);
        }
        catch (FormatException)
        {
            return ApiErrors.Validation("base64 is not valid.");
        }

        // The limits apply to the decoded size. 10 * 1024 * 1024 is 10,485,760 bytes, so a file of
        // exactly that size is accepted.
        if (bytes.Length == 0) return ApiErrors.Validation("attachment is empty.");
        if (bytes.Length > 10 * 1024 * 1024)
            return ApiErrors.Validation("attachment cannot exceed 10 MB.");
        // A blank mime becomes null, and a non-blank one is trimmed before the 160-character
        // check.
        var mime = NullIfBlank(req.Mime)?.Trim();
        if (mime is not null && mime.Length > 160) return ApiErrors.Validation("mime is too long.");

        // The uploader is written as both uploaded_by and updated_by. UploadedBy is returned as
        // NULL because the insert does not join app_user.
        const string sql = """
            INSERT INTO doc_attachment (doc_id, filename, mime, bytes, uploaded_by, updated_by, garage_kind, garage_line_key)
            VALUES (@DocId, @Filename, @Mime, @Bytes, @UserId, @UserId, @Kind, @LineKey)
            RETURNING id AS Id, filename AS Filename, mime AS Mime,
                      octet_length(bytes)::bigint AS Size,
                      uploaded_at::text AS UploadedAt,
                      NULL::text AS UploadedBy,
                      garage_kind AS Kind, garage_line_key AS LineKey
            """;
        // Every check that needs no database has run by this point, so a malformed request never
        // opens a connection.
        await using var conn = await db.OpenConnectionAsync(ct);
        var actor = await scope.UserAsync(ct);
        var doc = await LoadDocForChildSurfaceAsync(conn, companyId, id, ct);
        if (doc is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (ApiErrors.FeatureGate(ent, FeatureFor(doc.Type)) is { } gate) return gate;
        // Any kind other than FILE, or any line key, also requires the garage workbench feature on
        // top of the document's own feature.
        if ((kind != "FILE" || req.LineKey.HasValue)
            && ApiErrors.FeatureGate(ent, Feature.GarageWorkbench) is { } gbGate) return gbGate;

        // A photo added after the order has left draft goes through the technician path,
        // which only needs branch access; everything else needs create/amend rights on the doc.
        var garagePhoto = kind == "PHOTO" && doc.Status != "DRAFT";
        // Because of the short-circuit, the technician query runs only for a photo on a non-draft
        // document. Every other upload skips it and goes to the document-rights check.
        var techPhotoPath = garagePhoto
            && await GarageAttachments.TechnicianMayAddPhotoAsync(
                conn, companyId, id, doc.Type, doc.Status, actor, ct);
        // The technician path checks only branch access. A draft garage document requires "create"
        // rights, and every other case requires "amend".
        if (techPhotoPath)
        {
            if (RequireBranchAccess(actor, doc.BranchId) is { } deniedBranch) return deniedBranch;
        }
        else if (RequireDocAccess(actor, doc.Type,
                     doc.Status == "DRAFT" && doc.IsGarageDoc ? "create" : "amend",
                     doc.BranchId) is { } denied)
            return denied;

        if (kind == "PHOTO")
        {
            // Sniff the bytes instead of trusting whatever mime the caller declared.
            var sniffed = GarageAttachments.SniffPhoto(bytes);
            if (sniffed is null) return GarageAttachments.NotAnImage();
            mime = sniffed;
            // For a photo, the sniffed type replaces any declared mime before it is stored. The
            // cap check is given the new file's size, so the limit can depend on bytes as well as
            // count.
            if (await GarageAttachments.PhotoCapReachedAsync(conn, id, bytes.Length, ct))
                return GarageAttachments.TooManyPhotos();
        }

        // A line key must belong to this document. An upload without a key skips the check.
        if (req.LineKey is { } lineKey && !await GarageAttachments.LineExistsAsync(conn, id, lineKey, ct))
            return GarageAttachments.LineUnknown();

        // QuerySingleAsync expects exactly one row, and the RETURNING clause of a single-row
        // insert always provides it.
        var row = await conn.QuerySingleAsync<DocAttachmentRow>(new CommandDefinition(sql, new
        {
            DocId = id, Filename = filename, Mime = mime, Bytes = bytes,
            UserId = userId, Kind = kind, req.LineKey
        }, cancellationToken: ct));
        // The Location header points at the new attachment under its document.
        return Results.Created($"/api/v1/docs/{id}/attachments/{row.Id}",
            new DocAttachmentDto(row.Id, row.Filename, row.Mime, row.Size, row.UploadedAt, row.UploadedBy,
                row.Kind, row.LineKey));
    }
}
