/*
 * Exposes two GET endpoints per document: its normalized print payload and its effective print
 * template. Both handlers share the same gate. They load the document head by id within the
 * caller's company, skipping deleted rows, return 404 if nothing is found, and then return any
 * view-access denial before touching anything else. The template handler builds a print key from
 * the document type and the source and reason values stored in its extra JSON, then resolves the
 * template with the acting user's id. The payload handler builds the payload stamped with the
 * printing user's name and returns it in serialized form.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>The normalized print contract: the document's print payload and
/// its effective print template.</summary>
internal static class PrintPayloadApi
{
    internal static void MapTalroriaPrintPayload(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder api)
    {
        api.MapGet("/docs/{id:guid}/print-payload", GetAsync);
        api.MapGet("/docs/{id:guid}/print-template", TemplateAsync);
    }

    /// <summary>The doc's effective print template, resolved for the print key
    /// derived from its type, source and reason.</summary>
    internal static async Task<Microsoft.AspNetCore.Http.IResult> TemplateAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId, string? Source, string? Reason)?>(
            new Dapper.CommandDefinition(
                @"SELECT doc_type AS DocType, branch_id AS BranchId, extra->>'source' AS Source, extra->>'reason' AS Reason FROM doc
                  WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view",
                head.Value.BranchId) is { } deny) return deny;
        // Source and Reason may both be null here; the print key is derived from the document type
        // plus whatever they hold.
        var printKey = Printing.DocProfiles.PrintKeyFor(head.Value.DocType,
            head.Value.Source, head.Value.Reason);
        // When there is no resolved user, actor is null and a null user id is passed on.
        return Microsoft.AspNetCore.Http.Results.Ok(await TemplatesApi.ResolveForDocAsync(
            conn, companyId, id, printKey, null, false, null, actor?.UserId, ct));
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> GetAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The access gate, before returning any doc aggregate.
        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(
            new Dapper.CommandDefinition(
                @"SELECT doc_type AS DocType, branch_id AS BranchId FROM doc
                  WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view",
                head.Value.BranchId) is { } deny) return deny;
        // When there is no resolved user, printedBy is null.
        var data = await TemplatePayload.BuildAsync(conn, companyId, id, ct, true, printedBy: actor?.Username);
        // The payload builder can return null even after the head check passed, which gives the
        // same 404 as a missing document.
        if (data is null) return ApiErrors.NotFound($"Document {id} not found.");
        return Microsoft.AspNetCore.Http.Results.Ok(data.ToPayload(true));
    }
}
