/*
 * Serves three document endpoints: the chain of documents linked to one document, the list of its
 * attachments, and the upload of a new attachment. Each handler resolves the company and user from
 * the request scope, loads the document within that company, then checks the feature entitlement
 * and the user's access before doing any work, returning an error result at the first failed
 * check. The chain handler runs two recursive queries with identical edge definitions, one for the
 * reachable documents and one for the edges between them. It then hides service-order amounts from
 * users who may not see prices and builds a root node holding its direct neighbours. The upload
 * handler validates the request body before opening a connection, and checks garage-specific rules
 * only when the attachment kind or line key calls for them.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Returns the document with its immediate upstream and downstream documents, each carrying the
    /// relation, quantity, amount and draft flag of the edge that links it to the root.
    /// </summary>
    public static async Task<IResult> ChainAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        // The branch list and the all-branches flag are bound into both recursive queries so that
        // every document joined on either side of an edge is limited to branches the actor may
        // see.
        var allowedBranchIds = AllowedBranchIds(actor);
        var allBranches = !BranchRestricted(actor);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The LEFT JOIN with COALESCE lets a document without live lines still return one row,
        // with quantities of zero. This query filters by company only; the branch is checked
        // afterwards by RequireDocAccess on the loaded BranchId.
        const string rootSql = @"SELECT d.id AS Id, d.branch_id AS BranchId,
       d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date,
       d.status AS Status, d.amend_seq AS AmendSeq, d.grand_total AS TotalAmount,
       COALESCE(SUM(l.qty), 0) AS TotalQty,
       COALESCE(SUM(l.consumed_qty), 0) AS ConsumedQty
FROM doc d
LEFT JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
GROUP BY d.id";
        var root = await conn.QuerySingleOrDefaultAsync<ChainDocRow>(new CommandDefinition(rootSql,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // A missing id, a document of another company and a soft-deleted document all end here as
        // the same not-found result.
        if (root is null) return ApiErrors.NotFound($"Document {id} not found.");

        // The entitlement for the document's type is checked before the user's permissions, so an
        // unlicensed feature answers with the feature error even for a permitted user.
        var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(root.Type));
        if (featureGate is not null) return featureGate;
        var authz = RequireDocAccess(actor, root.Type, "view", root.BranchId);
        if (authz is not null) return authz;

        // Edges come from four sources: summed consumption quantities, plain source links with
        // zero quantity and a "SOURCE->TARGET" relation, quantities on DRAFT lines that reference
        // source lines (flagged DraftReserved), and ledger allocations whose amount is the
        // absolute sum of debit minus credit. The edges CTE merges rows that share source, target,
        // relation and flag. The walk follows edges in both directions, and UNION drops ids
        // already seen, so a cycle such as A->B->A ends instead of recursing forever.
        const string docsSql = @"WITH RECURSIVE raw_edges AS (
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
       COALESCE(SUM(l.consumed_qty), 0) AS ConsumedQty
FROM doc d
JOIN walk w ON w.id = d.id
LEFT JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
WHERE d.company_id = @CompanyId AND NOT d.is_deleted
  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
GROUP BY d.id";
        // Both queries take the same four parameters; the walk is seeded with @Id cast to uuid.
        var docRows = await conn.QueryAsync<ChainDocRow>(new CommandDefinition(docsSql,
            new { Id = id, CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds },
            cancellationToken: ct));
        var docs = docRows.AsList();

        // Repeats the edge and walk CTEs, then keeps only edges whose two ends were reached.
        // NULLIF turns a summed amount of zero into null, so only edges with a non-zero amount
        // carry one. Rows are ordered with non-draft edges first, then by relation and target.
        const string edgesSql = @"WITH RECURSIVE raw_edges AS (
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
ORDER BY e.DraftReserved, e.Relation, e.TargetDocId";
        var edgeRows = await conn.QueryAsync<ChainEdgeRow>(new CommandDefinition(edgesSql,
            new { Id = id, CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds },
            cancellationToken: ct));
        var edges = edgeRows.AsList();

        // Every edge end passed the same company, deletion and branch filters as the documents
        // query and lies in the walk, so each byId lookup below finds its document; GROUP BY d.id
        // keeps the ids unique for ToDictionary.
        var byId = docs.ToDictionary(d => d.Id);
        // Without price rights, service-order totals become zero and any edge touching a
        // service-order document loses its amount.
        if (!GarageAccess.CanSeePrices(actor))
        {
            // root comes from its own query and is a separate object from its entry in docs, so
            // both must be zeroed.
            if (ServiceOrderDocTypes.Contains(root.Type)) root.TotalAmount = 0m;
            foreach (var doc in docs.Where(d => ServiceOrderDocTypes.Contains(d.Type))) doc.TotalAmount = 0m;
            foreach (var edge in edges)
                if (ServiceOrderDocTypes.Contains(byId[edge.SourceDocId].Type) ||
                    ServiceOrderDocTypes.Contains(byId[edge.TargetDocId].Type))
                    edge.RelationAmount = null;
        }

        // Only direct neighbours become child nodes: the first list holds edges ending at the
        // root, the second edges starting at it. Each child has empty child lists. The root's own
        // relation fields are null and its draft flag is false.
        var rootNode = new DocChainNodeDto(
            root.Id,
            root.DocNo,
            root.Type,
            root.Date,
            root.Status,
            root.AmendSeq,
            root.TotalQty,
            root.ConsumedQty,
            root.TotalAmount,
            null,
            null,
            null,
            false,
            edges
                .Where(e => e.TargetDocId == id)
                .Select(e => new DocChainNodeDto(
                    e.SourceDocId,
                    byId[e.SourceDocId].DocNo,
                    byId[e.SourceDocId].Type,
                    byId[e.SourceDocId].Date,
                    byId[e.SourceDocId].Status,
                    byId[e.SourceDocId].AmendSeq,
                    byId[e.SourceDocId].TotalQty,
                    byId[e.SourceDocId].ConsumedQty,
                    byId[e.SourceDocId].TotalAmount,
                    e.Relation,
                    e.RelationQty,
                    e.RelationAmount,
                    e.DraftReserved,
                    [],
                    []))
                .ToList(),
            edges
                .Where(e => e.SourceDocId == id)
                .Select(e => new DocChainNodeDto(
                    e.TargetDocId,
                    byId[e.TargetDocId].DocNo,
                    byId[e.TargetDocId].Type,
                    byId[e.TargetDocId].Date,
                    byId[e.TargetDocId].Status,
                    byId[e.TargetDocId].AmendSeq,
                    byId[e.TargetDocId].TotalQty,
                    byId[e.TargetDocId].ConsumedQty,
                    byId[e.TargetDocId].TotalAmount,
                    e.Relation,
                    e.RelationQty,
                    e.RelationAmount,
                    e.DraftReserved,
                    [],
                    []))
                .ToList());
        return Results.Ok(new DocChainDto(rootNode));
    }

    /// <summary>
    /// Lists attachment metadata for a document the actor may view. The stored bytes are never
    /// returned; Size is computed in SQL from their length.
    /// </summary>
    public static async Task<IResult> ListAttachmentsAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var doc = await LoadDocForChildSurfaceAsync(conn, companyId, id, ct);
        if (doc is null) return ApiErrors.NotFound($"Document {id} not found.");
        var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(doc.Type));
        if (featureGate is not null) return featureGate;
        var authz = RequireDocAccess(actor, doc.Type, "view", doc.BranchId);
        if (authz is not null) return authz;

        // The LEFT JOIN keeps attachments whose uploader has no user row, with UploadedBy null.
        // Newest uploads come first, with ties broken by filename.
        const string sql = @"SELECT a.id AS Id, a.filename AS Filename, a.mime AS Mime,
       octet_length(a.bytes)::bigint AS Size,
       a.uploaded_at::text AS UploadedAt,
       u.full_name AS UploadedBy,
       a.garage_kind AS Kind, a.garage_line_key AS LineKey
FROM doc_attachment a
LEFT JOIN app_user u ON u.id = a.uploaded_by
WHERE a.doc_id = @DocId AND NOT a.is_deleted
ORDER BY a.uploaded_at DESC, a.filename";
        var rows = (await conn.QueryAsync<DocAttachmentRow>(new CommandDefinition(sql, new { DocId = id }, cancellationToken: ct))).AsList();
        return Results.Ok(new DocAttachmentListDto(rows.Count,
            rows.Select(r => new DocAttachmentDto(r.Id, r.Filename, r.Mime, r.Size, r.UploadedAt, r.UploadedBy,
                r.Kind, r.LineKey)).ToList()));
    }

    /// <summary>
    /// Stores an attachment sent as base64 in the request body and returns 201 with its metadata.
    /// Checks that need no database run first, so a malformed request never opens a connection.
    /// </summary>
    public static async Task<IResult> UploadAttachmentAsync(
        Guid id, DocAttachmentUploadRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var filename = CleanFilename(req.Filename);
        if (filename is null) return ApiErrors.Validation("filename is required.");
        if (string.IsNullOrWhiteSpace(req.Base64)) return ApiErrors.Validation("base64 is required.");
        var (kind, kindError) = GarageAttachments.NormalizeKind(req.Kind);
        if (kindError is not null) return kindError;

        byte[] bytes;
        try
        {
            // A data URL prefix is dropped only when the string starts with "data:" and contains a
            // comma, so "data:image/png;base64,AAAA" becomes "AAAA". A comma without that prefix
            // stays in place and makes decoding fail with the validation error below.
            var encoded = req.Base64.Trim();
            var comma = encoded.IndexOf(',');
            if (encoded.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                encoded = encoded[(comma + 1)..];
            bytes = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            return ApiErrors.Validation("base64 is not valid.");
        }
        // The limits apply to the decoded bytes: the cap is 10 * 1024 * 1024 = 10,485,760 bytes.
        if (bytes.Length == 0) return ApiErrors.Validation("attachment is empty.");
        if (bytes.Length > 10 * 1024 * 1024)
            return ApiErrors.Validation("attachment cannot exceed 10 MB.");

        // A blank mime is stored as null; a given one is trimmed and limited to 160 characters.
        var mime = NullIfBlank(req.Mime)?.Trim();
        if (mime is not null && mime.Length > 160) return ApiErrors.Validation("mime is too long.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var actor = await scope.UserAsync(ct);
        var doc = await LoadDocForChildSurfaceAsync(conn, companyId, id, ct);
        if (doc is null) return ApiErrors.NotFound($"Document {id} not found.");
        var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(doc.Type));
        if (featureGate is not null) return featureGate;

        // Any kind other than FILE, or an attachment tied to a line key, also requires the Garage
        // feature.
        if (kind != "FILE" || req.LineKey is not null)
        {
            featureGate = ApiErrors.FeatureGate(ent, Feature.Garage);
            if (featureGate is not null) return featureGate;
        }
        // The && short-circuits, so the technician check queries the database only for a PHOTO on
        // a document whose status is not DRAFT. When it passes, only branch access is required and
        // the document-type permission is skipped.
        var technicianPhoto = kind == "PHOTO" && doc.Status != "DRAFT" &&
            await GarageAttachments.TechnicianMayAddPhotoAsync(conn, companyId, id, doc.Type, doc.Status, actor, ct);
        if (technicianPhoto)
        {
            var photoBranch = RequireBranchAccess(actor, doc.BranchId);
            if (photoBranch is not null) return photoBranch;
        }
        else
        {
            // Otherwise a DRAFT garage document needs "create" permission, and every other
            // document needs "amend".
            var authz = RequireDocAccess(actor, doc.Type,
                doc.Status == "DRAFT" && doc.IsGarageDoc ? "create" : "amend", doc.BranchId);
            if (authz is not null) return authz;
        }

        // For photos the type detected from the bytes replaces any client-supplied mime. Content
        // that is not detected as an image is refused before the photo cap is checked with the new
        // byte count.
        if (kind == "PHOTO")
        {
            var sniffedMime = GarageAttachments.SniffPhoto(bytes);
            if (sniffedMime is null) return GarageAttachments.NotAnImage();
            mime = sniffedMime;
            if (await GarageAttachments.PhotoCapReachedAsync(conn, id, bytes.Length, ct))
                return GarageAttachments.TooManyPhotos();
        }

        // A line key must name an existing line of this document; a null key skips the check.
        if (req.LineKey is { } lineKey)
        {
            if (!await GarageAttachments.LineExistsAsync(conn, id, lineKey, ct))
                return GarageAttachments.LineUnknown();
        }

        // The uploader is written as both uploaded_by and updated_by. RETURNING yields the same
        // shape as a list row, but UploadedBy is null here because there is no join to the user
        // table.
        const string sql = @"INSERT INTO doc_attachment (doc_id, filename, mime, bytes, uploaded_by, updated_by, garage_kind, garage_line_key)
VALUES (@DocId, @Filename, @Mime, @Bytes, @UserId, @UserId, @Kind, @LineKey)
RETURNING id AS Id, filename AS Filename, mime AS Mime,
          octet_length(bytes)::bigint AS Size,
          uploaded_at::text AS UploadedAt,
          NULL::text AS UploadedBy,
          garage_kind AS Kind, garage_line_key AS LineKey";
        var row = await conn.QuerySingleAsync<DocAttachmentRow>(new CommandDefinition(sql,
            new { DocId = id, Filename = filename, Mime = mime, Bytes = bytes, UserId = userId,
                Kind = kind, LineKey = req.LineKey }, cancellationToken: ct));
        // The Location header points at the new attachment under the document's attachments path.
        return Results.Created($"/api/v1/docs/{id}/attachments/{row.Id}",
            new DocAttachmentDto(row.Id, row.Filename, row.Mime, row.Size, row.UploadedAt, row.UploadedBy,
                row.Kind, row.LineKey));
    }
}
