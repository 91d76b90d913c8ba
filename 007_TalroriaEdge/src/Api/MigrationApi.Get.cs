using System.Text.Json.Nodes;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>The office-facing migration exception queue. Items the migrator finds broken land here; a clerk reads <c>reasonCode</c>/<c>reasonText</c>/<c>proposedFix</c>, edits the payload
/// and re-submits. Listing/summary are <see cref="Modules.Migration.MigrationModule"/>; these are the per-item endpoints.</summary>
internal static partial class MigrationApi
{
    /// <summary>One exception, in full — its original failing payload, the migrator's proposed fix and the last correction saved against it (each shown side-by-side in the detail view) — with its audit
    /// trail, oldest first.</summary>
    public static async Task<IResult> GetAsync(Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Payload columns are cast to text so they reach ParseJson as strings and go out as nested
        // JSON, not escaped strings. hasProposedFix and hasCorrection are selected but left out of
        // the response.
        const string sql = """
            SELECT id, batch_ref AS "batch", source_system AS "sourceSystem", source_table AS "sourceTable", source_id AS "sourceId", doc_type AS "docType",
                   source_date::text AS "sourceDate", source_number AS "sourceNumber", party_name AS "partyName", amount, reason_code AS "reasonCode",
                   reason_text AS "reasonText", status, posted_doc_id AS "postedDocId", last_error AS "lastError", attempt_count AS "attempts",
                   resolved_at AS "resolvedAt", note, (proposed_fix IS NOT NULL) AS "hasProposedFix", (corrected_payload IS NOT NULL) AS "hasCorrection",
                   original_payload::text AS "original", proposed_fix::text AS "proposed", corrected_payload::text AS "corrected", resolved_by AS "resolvedBy"
            FROM migration_exception WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """;
        // Company and soft-delete filters make an item from another company look the same as a
        // missing one.
        var row = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(sql, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (row is null) return ApiErrors.NotFound($"Migration item {id} not found.");

        const string auditSql = """
            SELECT a.at, a.event, u.username AS "user", a.data::text AS "data"
            FROM audit_log a LEFT JOIN app_user u ON u.id = a.user_id
            WHERE a.entity = 'migration_exception' AND a.entity_id = @Id ORDER BY a.at
            """;
        // The audit query filters only by entity and id, not by company; it runs only after the
        // item query above has matched this company, so a foreign or deleted id returns 404 before
        // any audit rows are read.
        var audit = await conn.QueryAsync(new CommandDefinition(auditSql, new { Id = id }, cancellationToken: ct));

        return Results.Ok(new
        {
            item = new
            {
                row.id, row.batch, row.sourceSystem, row.sourceTable, row.sourceId, row.docType, row.sourceDate, row.sourceNumber, row.partyName, row.amount,
                row.reasonCode, row.reasonText, row.status, row.postedDocId, row.lastError, row.attempts, row.resolvedAt, row.note, row.resolvedBy,
                original = ParseJson(row.original), proposed = ParseJson(row.proposed), corrected = ParseJson(row.corrected),
            },
            audit = audit.ToList(),
        });
    }

    private static JsonNode? ParseJson(string? text)
    {
        // A null, blank or unparseable payload comes back as JSON null instead of failing the
        // whole request, so one bad payload column never hides the rest of the item.
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
