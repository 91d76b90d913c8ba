using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// Print-template published-version history. Every publish appends a snapshot to
/// <c>print_template_version</c>; these endpoints list the versions of a template and return the full
/// layout of one of them.
/// </summary>
internal static class TemplateVersionsApi
{
    /// <summary>
    /// Registers both routes on the given builder and returns it so further mappings can chain; the
    /// guid and int constraints make malformed ids fall through to a routing 404 instead of
    /// reaching the handlers.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaTemplateVersions(this IEndpointRouteBuilder api)
    {
        api.MapGet("/templates/{id:guid}/versions", ListAsync);
        api.MapGet("/templates/{id:guid}/versions/{version:int}", GetAsync);
        return api;
    }

    /// <summary>
    /// A DateTime with Kind=Unspecified serialises without the trailing Z and the client then parses it
    /// as local time, so an unspecified value is taken as UTC and any other is converted to UTC.
    /// </summary>
    private static DateTimeOffset Utc(DateTime t) => new(t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t.ToUniversalTime());

    /// <summary>
    /// Lists up to 100 published versions, newest first, flagging the one whose number equals the
    /// template's current version.
    /// </summary>
    public static async Task<IResult> ListAsync(Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Company is resolved before opening a connection, so no connection is held if resolving
        // the company fails.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A missing, deleted or other-company template is a plain 404.
        var current = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT version FROM print_template WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // Checked first so an unknown template gives 404 rather than an empty list.
        if (current is null) return ApiErrors.NotFound($"Template {id} not found.");

        // DISTINCT ON keeps one row per version, the earliest saved one.
        var rows = await conn.QueryAsync<(int Version, string Name, DateTime SavedAt, string? SavedBy)>(
            new CommandDefinition("""
                SELECT DISTINCT ON (v.version) v.version, v.name, v.saved_at, u.username::text
                FROM print_template_version v LEFT JOIN app_user u ON u.id = v.saved_by
                WHERE v.template_id = @Id AND (v.company_id IS NULL OR v.company_id = @CompanyId) AND NOT v.is_deleted
                ORDER BY v.version DESC, v.saved_at ASC
                LIMIT 100
                """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

        // A version number can repeat in the history table; only the earliest snapshot per number
        // is returned, matching GetAsync.
        return TypedResults.Ok(rows.Select(r => new VersionDto(r.Version, r.Name, Utc(r.SavedAt), r.SavedBy, r.Version == current.Value)).ToList());
    }

    /// <summary>
    /// Returns the layout of one version; when several rows share that number, ordering by saved_at
    /// picks the earliest.
    /// </summary>
    public static async Task<IResult> GetAsync(Guid id, int version, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QueryFirstOrDefaultAsync<(string Name, DateTime SavedAt, string? SavedBy, string Layout)?>(
            new CommandDefinition("""
                SELECT v.name, v.saved_at, u.username::text, v.layout::text
                FROM print_template_version v LEFT JOIN app_user u ON u.id = v.saved_by
                WHERE v.template_id = @Id AND v.version = @Version AND (v.company_id IS NULL OR v.company_id = @CompanyId) AND NOT v.is_deleted
                ORDER BY v.saved_at
                LIMIT 1
                """, new { Id = id, Version = version, CompanyId = companyId }, cancellationToken: ct));
        // The nullable tuple lets a missing row come back as null instead of a default tuple with
        // null fields.
        if (row is not { } v) return ApiErrors.NotFound($"Version {version} of template {id} was not found.");
        // The layout comes back as text and is parsed into a node tree.
        return TypedResults.Ok(new VersionLayoutDto(version, v.Name, Utc(v.SavedAt), v.SavedBy, JsonNode.Parse(v.Layout)!));
    }

    /// <summary>
    /// Current is true for exactly the listed version equal to the template's own version column,
    /// if it is among the 100 rows.
    /// </summary>
    internal sealed record VersionDto(int Version, string Name, DateTimeOffset SavedAt, string? SavedBy, bool Current);

    /// <summary>Full element tree of one version.</summary>
    internal sealed record VersionLayoutDto(int Version, string Name, DateTimeOffset SavedAt, string? SavedBy, JsonNode? Layout);
}
