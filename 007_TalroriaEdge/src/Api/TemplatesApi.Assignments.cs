/*
 * Manages which printable document template each document uses, and lists the routes for template
 * work. PutAssignmentAsync checks the feature gate, the scope, the doc type, the template and the
 * target before it updates or inserts a pin row. DeleteAssignmentAsync soft-deletes a pin. The
 * paper endpoints keep one live paper row per user and company. ResolveForDocAsync reads the
 * document's party and branch pins, then the user's paper through UserPaperAsync, and finally
 * calls ResolveTemplateIdAsync. Every query filters by the caller's company and skips rows flagged
 * is_deleted, so a removed row stays stored but is never used.
 */
using System.Security.Cryptography;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class TemplatesApi
{
    // Template rows visible to a company: its own and the standard ones.
    // With hideShadowed, a standard template is left out when the company
    // has its own template of the same (kind, doc_type, name).
    private static string SelectRow(bool hideShadowed) => $"""
        SELECT t.id AS Id, t.kind AS Kind, t.doc_type AS DocType, t.name AS Name,
               CASE WHEN EXISTS (
                        SELECT 1 FROM print_template d
                        WHERE d.company_id = @CompanyId AND d.kind = t.kind
                          AND d.doc_type IS NOT DISTINCT FROM t.doc_type
                          AND d.is_default AND NOT d.is_deleted)
                    THEN (t.company_id IS NOT NULL AND t.is_default)
                    ELSE t.is_default END AS IsDefault,
               t.version AS Version, t.layout::text AS LayoutJson,
               (t.company_id IS NULL) AS IsSystem,
               (t.company_id IS NOT NULL AND EXISTS (
                        SELECT 1 FROM print_template s
                        WHERE s.company_id IS NULL AND s.kind = t.kind
                          AND s.doc_type IS NOT DISTINCT FROM t.doc_type
                          AND s.name = t.name AND NOT s.is_deleted)) AS OverridesStandard,
               t.updated_at AS UpdatedAt
        FROM print_template t
        WHERE NOT t.is_deleted AND (t.company_id IS NULL OR t.company_id = @CompanyId){(hideShadowed ? """

          AND NOT (t.company_id IS NULL AND EXISTS (
                        SELECT 1 FROM print_template o
                        WHERE o.company_id = @CompanyId AND o.kind = t.kind
                          AND o.doc_type IS NOT DISTINCT FROM t.doc_type
                          AND o.name = t.name AND NOT o.is_deleted))
        """ : "")}
        """;

    // Pin a template to a document type for one branch or one party — the
    // print resolve applies party > branch > company default.
    public static async Task<IResult> PutAssignmentAsync(PutAssignmentRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null result means the company lacks the feature, so the request stops before any
        // database work.
        var denied = ApiErrors.FeatureGate(ent, Feature.DocPrint);
        if (denied != null) return denied;

        // A null doc type becomes the empty string rather than throwing, so the doc-type check
        // below still sees it; uppercasing makes "invoice" and "INVOICE" the same pin.
        var docType = req.DocType?.Trim().ToUpperInvariant() ?? "";
        // Trimming and uppercasing let " party " pass and store exactly the "PARTY" / "BRANCH"
        // literals that ResolveForDocAsync queries by.
        var sc = req.Scope?.Trim().ToUpperInvariant() ?? "";
        // An assignment is scoped to a party or a branch.
        if (sc is not ("PARTY" or "BRANCH"))
            return ApiErrors.Validation("Scope must be PARTY (a customer or supplier) or BRANCH.");
        // The check hands back a message when the doc type is not acceptable, and null when it is;
        // only a message ends the request.
        if (ValidateTemplateDocType("DOCUMENT", docType) is { } dtErr)
            return ApiErrors.Validation(dtErr);

        // Both ids come from the request scope, never from the body, so a caller cannot pin for
        // another company.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The template must be one this company can use, and its kind must
        // match the assignment's document type.
        var tpl = await conn.QuerySingleOrDefaultAsync<(string kind, string? doc_type)?>(
            new CommandDefinition("SELECT kind, doc_type FROM print_template WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)",
                new { Id = req.TemplateId, CompanyId = companyId }, cancellationToken: ct));
        // Null covers a missing id, a soft-deleted template and another company's template alike,
        // and all three get the same answer.
        if (tpl == null) return Gone(req.TemplateId);
        // The comparison ignores case because docType is uppercased while the stored doc_type may
        // not be; a stored "invoice" still matches "INVOICE".
        if (tpl.Value.kind != "DOCUMENT" || !string.Equals(tpl.Value.doc_type, docType, StringComparison.OrdinalIgnoreCase))
            return ApiErrors.Validation($"That template is not a {docType} template; pick one made for this document type.");

        // The target must belong to the same company.
        var scopeExists = sc == "PARTY"
            ? await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT EXISTS (SELECT 1 FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)", new { Id = req.ScopeId, CompanyId = companyId }, cancellationToken: ct))
            : await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT EXISTS (SELECT 1 FROM branch WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)", new { Id = req.ScopeId, CompanyId = companyId }, cancellationToken: ct));
        // False also covers a soft-deleted party or branch and one owned by another company.
        if (!scopeExists)
            return ApiErrors.Validation(sc == "PARTY" ? "That customer / supplier does not exist." : "That branch does not exist.");

        // One live row per (company, docType, scope, scopeId), whatever the
        // template — re-picking updates which template it points at, else a
        // new row is inserted.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            WITH upd AS (
              UPDATE print_template_assignment SET template_id = @TemplateId, updated_by = @UserId, updated_at = now()
              WHERE company_id = @CompanyId AND doc_type = @DocType AND scope = @Scope AND scope_id = @ScopeId AND NOT is_deleted
              RETURNING id)
            , ins AS (
              INSERT INTO print_template_assignment (company_id, doc_type, scope, scope_id, template_id, updated_by)
              SELECT @CompanyId, @DocType, @Scope, @ScopeId, @TemplateId, @UserId WHERE NOT EXISTS (SELECT 1 FROM upd)
              RETURNING id)
            SELECT id FROM upd UNION ALL SELECT id FROM ins
            """, new { CompanyId = companyId, DocType = docType, Scope = sc, ScopeId = req.ScopeId, req.TemplateId, UserId = userId }, cancellationToken: ct));
        // The ins step runs only when upd touched no row. The returned id is therefore the
        // existing pin's id when re-picking, and the new row's id otherwise.
        return Results.Ok(new { id });
    }

    // Soft-delete — the document type then falls back to the next pin or the
    // company default.
    public static async Task<IResult> DeleteAssignmentAsync(Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // No feature gate is checked here; only the company filter limits which pins can be
        // removed.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Filtering on NOT is_deleted makes a second delete of the same id touch no rows.
        var affected = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE print_template_assignment SET is_deleted = true, updated_by = @UserId, updated_at = now()
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        // A pin from another company also affects zero rows, so it looks exactly like a missing
        // one.
        return affected == 0 ? ApiErrors.NotFound("That assignment does not exist.") : Results.Ok(new { id });
    }

    /// <summary>
    /// Returns the caller's live paper, or a null paper when none is stored.
    /// </summary>
    public static async Task<IResult> GetMyPaperAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(new MyPaperDto(await UserPaperAsync(conn, companyId, userId, ct)));
    }

    // Set this user's preferred paper size; null clears it (back to the
    // resolve ladder's own default).
    public static async Task<IResult> PutMyPaperAsync(MyPaperDto req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // A blank string trims to "", not null, so it fails the list check below; only an explicit
        // null clears the paper.
        var paper = req.Paper?.Trim().ToLowerInvariant();
        if (paper != null && !Papers.Contains(paper))
            return ApiErrors.Validation("Paper must be a4, a5, roll80 or roll58.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // Clearing soft-deletes the live row. When there is none, nothing changes and the reply is
        // still OK.
        if (paper == null)
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE print_user_paper SET is_deleted = true, updated_at = now()
                WHERE company_id = @CompanyId AND user_id = @UserId AND NOT is_deleted
                """, new { CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        else
            await conn.ExecuteAsync(new CommandDefinition("""
                WITH upd AS (UPDATE print_user_paper SET paper = @Paper, updated_at = now(), updated_by = @UserId
                             WHERE company_id = @CompanyId AND user_id = @UserId AND NOT is_deleted RETURNING id)
                INSERT INTO print_user_paper (company_id, user_id, paper, updated_by)
                SELECT @CompanyId, @UserId, @Paper, @UserId WHERE NOT EXISTS (SELECT 1 FROM upd)
                """, new { CompanyId = companyId, UserId = userId, Paper = paper }, cancellationToken: ct));
        // Echoes the normalized value, so " A4 " comes back as "a4".
        return Results.Ok(new MyPaperDto(paper));
    }

    /// <summary>
    /// ExecuteScalar yields the first column of the first row, and null when the user has no live
    /// paper row.
    /// </summary>
    internal static Task<string?> UserPaperAsync(NpgsqlConnection conn, Guid companyId, Guid userId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT paper FROM print_user_paper WHERE company_id = @CompanyId AND user_id = @UserId AND NOT is_deleted",
            new { CompanyId = companyId, UserId = userId }, cancellationToken: ct));

    // Resolve the document template for a doc type: a roll paper picks a
    // roll template (the company's first), an a4 / a5 paper picks a page
    // template of that width, else the first non-roll template in
    // default, company, name order.
    public static async Task<Guid?> ResolveTemplateIdAsync(NpgsqlConnection conn, Guid companyId, string docType, string? format, bool arabic, CancellationToken ct, string? paper = null)
    {
        // The page width an a4 / a5 paper wants to land on.
        var wanted = paper?.Trim().ToLowerInvariant() switch { "a4" => 210.0, "a5" => 148.0, _ => (double?)null };

        // Rows come back with defaults first, then company rows before standard ones (NULLS LAST
        // on company_id), then by name. w is the layout's pageSize w read as a number, and null
        // when the layout has none.
        var rows = (await conn.QueryAsync<(Guid id, string name, bool is_default, bool is_system, double? w)>(new CommandDefinition("""
            SELECT id, name, is_default, (company_id IS NULL), (layout->'pageSize'->>'w')::double precision
            FROM print_template
            WHERE kind = 'DOCUMENT' AND doc_type = @DocType AND NOT is_deleted AND (company_id = @CompanyId OR company_id IS NULL)
            ORDER BY is_default DESC, company_id NULLS LAST, name
            """, new { CompanyId = companyId, DocType = docType }, cancellationToken: ct))).AsList();
        // No DOCUMENT template for this doc type at all, so the caller gets no id.
        if (rows.Count == 0) return null;

        // roll80 / roll58 lands on a company roll first, a standard roll
        // next, then any page.
        var isRoll = paper?.Trim().ToLowerInvariant() is "roll80" or "roll58";
        // A roll paper with no roll template falls through to the page rules below.
        if (isRoll)
        {
            // A missing match yields a default tuple whose id is Guid.Empty, and that empty id is
            // the "not found" marker for both searches.
            var rollCompany = rows.FirstOrDefault(x => IsRollTemplate(x.name) && !x.is_system);
            if (rollCompany.id == Guid.Empty) rollCompany = rows.FirstOrDefault(x => IsRollTemplate(x.name));
            if (rollCompany.id != Guid.Empty) return rollCompany.id;
        }

        // Roll templates are recognised by their name only.
        var nonRoll = rows.Where(x => !IsRollTemplate(x.name)).ToList();
        // An a4 / a5 paper picks the page template of that width (within
        // 2mm); otherwise the first non-roll row, or the first row at all.
        if (wanted != null)
        {
            // Null widths are skipped. For a5 the wanted width is 148, so w = 148.5 (difference
            // 0.5) matches while w = 210 (difference 62) does not.
            var exact = nonRoll.FirstOrDefault(x => x.w is { } w && Math.Abs(w - wanted.Value) < 2);
            if (exact.id != Guid.Empty) return exact.id;
        }
        // If every template is a roll, the first row overall is used. Indexing [0] is always valid
        // because an empty list already returned.
        return (nonRoll.Count > 0 ? nonRoll : rows)[0].id;
    }

    // The full template resolve for a stored document: a party pin, then a
    // branch pin, then the user's paper, then the company ladder. Returns
    // the source too, so the caller can tell why a template was chosen.
    public static async Task<ResolvedTemplate> ResolveForDocAsync(NpgsqlConnection conn, Guid companyId, Guid docId, string templateType, string? format, bool arabic, string? paper, Guid? userId, CancellationToken ct)
    {
        // An explicit format, paper or language skips the pins and the
        // user's paper.
        var pinned = !string.IsNullOrWhiteSpace(format) || !string.IsNullOrWhiteSpace(paper) || arabic;
        // Only a call with no format, no paper and no arabic flag consults the pins and the stored
        // paper.
        if (!pinned)
        {
            // Null when the document is missing or belongs to another company; the user's paper
            // and the ladder still apply then.
            var d = await conn.QuerySingleOrDefaultAsync<(Guid? PartyId, Guid? BranchId)?>(new CommandDefinition(
                "SELECT party_id AS PartyId, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
            if (d != null)
                foreach (var (scopeType, scopeId, src) in new (string, Guid?, string)[] { ("PARTY", d.Value.PartyId, "party"), ("BRANCH", d.Value.BranchId, "branch") })
                {
                    // A document without a party or branch skips that rung.
                    if (scopeId == null) continue;
                    // The join drops pins whose template was deleted or is not visible to this
                    // company, so such a pin falls to the next rung instead of returning a dead
                    // id.
                    var pinnedTpl = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                        SELECT a.template_id FROM print_template_assignment a
                        JOIN print_template t ON t.id = a.template_id AND NOT t.is_deleted AND (t.company_id IS NULL OR t.company_id = @CompanyId)
                        WHERE a.company_id = @CompanyId AND a.doc_type = @DocType AND a.scope = @Scope AND a.scope_id = @ScopeId AND NOT a.is_deleted
                        """, new { CompanyId = companyId, DocType = templateType, Scope = scopeType, ScopeId = scopeId }, cancellationToken: ct));
                    // The party is tried before the branch, so a party pin wins even when the
                    // branch has a pin too.
                    if (pinnedTpl != null) return new(pinnedTpl, src);
                }

            // Reached only when no pin matched. Paper was blank here, so a stored paper fills it
            // and a missing one leaves the ladder's own order.
            if (userId is { } u)
            {
                var myPaper = await UserPaperAsync(conn, companyId, u, ct);
                if (myPaper != null) paper = myPaper;
            }
        }

        // The source is "default" even when the user's stored paper picked the template; only the
        // pins report "party" or "branch".
        return new(await ResolveTemplateIdAsync(conn, companyId, templateType, format, arabic, ct, paper), "default");
    }

    /// <summary>
    /// The {id:guid} constraint keeps literal segments such as "dictionary" or "sample" from being
    /// routed to the id handlers.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaTemplates(this IEndpointRouteBuilder api)
    {
        api.MapGet("/templates", ListAsync);
        api.MapGet("/templates/dictionary", DictionaryAsync);
        api.MapGet("/templates/sample-documents", SampleDocumentsAsync);
        api.MapGet("/templates/sample", SampleAsync);
        api.MapPost("/templates/validate", ValidateAsync);
        api.MapPost("/templates/preview-pdf", PreviewPdfAsync);
        api.MapPost("/templates/inspect-pdf", InspectPdfAsync);
        api.MapGet("/templates/{id:guid}", GetAsync);
        api.MapPost("/templates", CreateAsync);
        api.MapPut("/templates/{id:guid}", UpdateAsync);
        api.MapDelete("/templates/{id:guid}", DeleteAsync);
        api.MapPost("/templates/{id:guid}/set-default", SetDefaultAsync);
        MapManagement(api);
        TemplateVersionsApi.MapTalroriaTemplateVersions(api);
        WarmStockTemplates(api);
        return api;
    }
}
