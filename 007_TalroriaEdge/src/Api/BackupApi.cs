/*
 * Builds a single JSON document holding one company's data by walking every base table in the
 * current schema, except a fixed exclusion list. The database turns each table into a JSON array.
 * Those arrays are spliced into a header written by hand with a StringBuilder. The finished text
 * is returned inside a DTO along with a file name and the number of tables written.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static class BackupApi
{
    /// <summary>
    /// Tables named here are never exported; the names are compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> ExcludedTables = new(StringComparer.Ordinal)
    {
        "device", "license_cache", "seat_lease", "sync_conflict", "change_log", "schema_migrations"
    };

    public static async Task<IResult> ExportAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result is returned unchanged, before any database work happens.
        var gate = ApiErrors.FeatureGate(ent, Feature.Backup);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // Round-trip format; this same string goes into both the document header and the DTO.
        var createdAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Null when no company row matches; the header then holds JSON null and the file name uses
        // "company".
        var companyCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT code FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));

        var sb = new StringBuilder();
        sb.Append("{\"format\":\"talroria-json-backup-v1\",");
        sb.Append("\"createdAt\":").Append(JsonString(createdAt)).Append(',');
        sb.Append("\"companyId\":").Append(JsonString(companyId.ToString())).Append(',');
        sb.Append("\"companyCode\":").Append(JsonString(companyCode)).Append(',');
        sb.Append("\"tables\":{");

        var tables = await conn.QueryAsync<string>(new CommandDefinition(
            @"SELECT table_name FROM information_schema.tables
WHERE table_schema = current_schema() AND table_type = 'BASE TABLE'
ORDER BY table_name", cancellationToken: ct));

        var written = 0;
        foreach (var table in tables)
        {
            if (ExcludedTables.Contains(table)) continue;

            // Tables with a company_id column are filtered to the caller's company, and tables
            // without one are exported whole. The company table itself is matched on its own id
            // instead.
            var hasCompanyId = await HasColumnAsync(conn, table, "company_id", ct);
            var where = hasCompanyId ? "WHERE company_id = @CompanyId" : "";
            if (table == "company") where = "WHERE id = @CompanyId";

            var order = await HasColumnAsync(conn, table, "row_version", ct) ? "ORDER BY row_version" : "";
            // COALESCE turns the null that jsonb_agg gives for zero rows into an empty array, so
            // every table key gets a valid JSON value.
            var sql = $@"SELECT COALESCE(jsonb_agg(to_jsonb(t) {order}), '[]'::jsonb)::text
FROM ""{table.Replace("\"", "\"\"")}"" t
{where}";

            string json;
            json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct)) ?? "[]";

            // A comma goes before every entry except the first; the final count also becomes
            // TableCount.
            if (written++ > 0) sb.Append(',');
            sb.Append(JsonString(table)).Append(':').Append(json);
        }

        sb.Append("}}");

        return Results.Ok(new BackupExportDto(
            FileName: $"Talroria-Backup-{companyCode ?? "company"}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json",
            CreatedAt: createdAt,
            TableCount: written,
            Json: sb.ToString()));
    }

    private static Task<bool> HasColumnAsync(NpgsqlConnection conn, string table, string column, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            @"SELECT EXISTS (
  SELECT 1 FROM information_schema.columns
  WHERE table_schema = current_schema() AND table_name = @Table AND column_name = @Column)",
            new { Table = table, Column = column }, cancellationToken: ct));

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added before quotes are not doubled;
    /// null becomes the JSON literal null.
    /// </summary>
    private static string JsonString(string? value) =>
        value is null ? "null" : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
