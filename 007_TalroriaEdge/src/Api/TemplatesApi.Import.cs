/*
 * Each handler resolves the company from the request scope before it opens a database connection.
 * Import first checks the uploaded JSON file's envelope, kind, doc type and name. It then picks a
 * name not yet taken and passes a cloned layout to CreateAsync. Preview validates the kind, doc
 * type and layout, builds sample values from the database and renders them with TemplatePdf. Row
 * choices runs one SQL query filtered by search words and the user's branches.
 */
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

using Talroria.Contracts;
namespace Talroria.Edge.Api;

public static partial class TemplatesApi
{
    // ----- Import: a .zeytotpl file, saved through the create path -----

    public static async Task<IResult> ImportAsync(
        ImportTemplateRequest req, NpgsqlDataSource db, IEntitlements ent, RequestScope scope, CancellationToken ct)
    {
        // This runs before any property is read from the file, because GetProperty below throws
        // when "layout" is absent.
        var problem = CheckEnvelope(req.File);
        if (problem is not null) return ApiErrors.Validation(problem);

        // A missing or non-string kind becomes the empty string and fails the check below, while "
        // label " becomes "LABEL".
        var fileKind = req.File.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
            ? k.GetString()!.Trim().ToUpperInvariant() : "";
        if (fileKind != "DOCUMENT" && fileKind != "LABEL")
            return ApiErrors.Validation("The template file's kind must be DOCUMENT or LABEL.");
        // A missing docType stays null and is passed to the create path as-is.
        var fileDoc = req.File.TryGetProperty("docType", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString()!.Trim().ToUpperInvariant() : null;

        // The form's name when the body carries one, the file's own otherwise; a free name is then picked against the db (FreeNameAsync).
        var fileName = req.File.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        // A blank or whitespace-only form name falls back to the file's own name.
        var name = string.IsNullOrWhiteSpace(req.Name) ? fileName : req.Name;
        name = name?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return ApiErrors.Validation("The template file has no name; type one.");

        // Clone gives an element that stays usable after the request's JSON document is disposed.
        var layout = req.File.GetProperty("layout").Clone();

        var companyId = await scope.CompanyIdAsync(ct);
        // This connection only covers the name lookup and is disposed before CreateAsync runs.
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            name = await FreeNameAsync(conn, companyId, fileKind, fileDoc, name, ct, "imported");
        }
        return await CreateAsync(new CreateTemplateRequest(fileKind, fileDoc, name, layout, false), ent, db, scope, ct);
    }

    // ----- Preview: a server-rendered PDF of an unsaved layout -----

    public static async Task<IResult> PreviewAsync(
        TemplatePreviewRequest req, NpgsqlDataSource db, IUserContextAccessor users, RequestScope scope, CancellationToken ct)
    {
        // Defaults are DOCUMENT for the kind, and ITEM for labels or SI otherwise; labels are
        // validated with a null doc type.
        var kind = string.IsNullOrWhiteSpace(req.Kind) ? "DOCUMENT" : req.Kind.Trim().ToUpperInvariant();
        var docType = string.IsNullOrWhiteSpace(req.DocType) ? kind == "LABEL" ? "ITEM" : "SI" : req.DocType.Trim().ToUpperInvariant();
        var grammar = ValidateTemplateDocType(kind, kind == "LABEL" ? null : docType);
        if (grammar is not null) return ApiErrors.Validation(grammar);

        // The layout is checked before anything is rendered.
        var validationRejection = Reject(kind, kind == "LABEL" ? null : docType, req.Layout);
        if (validationRejection is not null) return validationRejection;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);   // disposed at the end of the action, after the PDF is produced
        // The flag is true when no user is resolved or the user holds designers.view.
        var (values, source, _, note) = await BuildSampleAsync(conn, user, companyId, kind, docType, req.DocId,
            user is null || user.Has("designers.view"), ct, true);
        // TemplateData is built from JSON, so the sample values are serialized with the WebJson
        // options first.
        var data = TemplateData.FromJson(JsonSerializer.SerializeToElement(values, WebJson));
        byte[] pdf;
        try
        {
            pdf = await TemplatePdf.RenderAsync(req.Layout, data, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ApiErrors.Validation(
                $"The preview PDF couldn't be produced from this layout. Undo your last change, or save a copy and try again. ({ex.GetType().Name})");
        }
        return Results.File(pdf, "application/pdf", "template-preview.pdf");
    }

    // ----- What rows can the editor use as a preview? -----

    public static async Task<IResult> RowChoicesAsync(string docType, string? q, NpgsqlDataSource db, IUserContextAccessor users, RequestScope scope, CancellationToken ct)
    {
        // A null docType gives a null t, which fails the check below.
        var t = docType?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(t) || !TemplateDictionary.IsPrintable(t))
            return ApiErrors.Validation("docType must be a printable document type.");

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null @Q turns off the word filter; otherwise every word must appear in the lowercased
        // doc number plus party name, so "acme 12" keeps only rows that contain both. The newest
        // 15 rows come first.
        const string sql = @"SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_date::text AS Date, p.name AS PartyName,
       d.grand_total AS GrandTotal, d.status AS Status
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId AND d.doc_type = @DocType AND NOT d.is_deleted
  AND d.status IN ('SUBMITTED', 'AMENDED')
  AND (@Q::text[] IS NULL OR NOT EXISTS (SELECT 1 FROM unnest(@Q::text[]) AS ws(w)
       WHERE strpos(lower(concat_ws(' ', d.doc_no, p.name)), ws.w) = 0))
  AND (@AllBranches OR d.branch_id IS NULL OR d.branch_id = ANY(@Branches))
ORDER BY d.doc_date DESC, d.doc_no DESC
LIMIT 15";
        // A null user, or one whose EffectiveAllBranches is not false, sees every branch; for a
        // null user Branches is an empty array.
        var rows = await conn.QueryAsync<TemplateSampleDocDto>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            DocType = t,
            Q = WordQuery.WordsParam(q),
            AllBranches = user?.EffectiveAllBranches != false,
            Branches = user?.AllowedBranchIds.ToArray() ?? Array.Empty<Guid>(),
        }, cancellationToken: ct));
        // The rows are read into a list before the connection is disposed at the end of the
        // method.
        return Results.Ok(rows.ToList());
    }
}
