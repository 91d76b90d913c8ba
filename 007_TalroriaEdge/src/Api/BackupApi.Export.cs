/*
 * Produces a company-scoped JSON backup as one hand-assembled string, and only when the licence
 * grants the backup feature. A header carries format, creation time, company id and code, then a
 * tables object gets one array per base table of the current schema, in table-name order, skipping
 * the names in ExcludedTables. Each table's rows are filtered by company_id when that column
 * exists, the company table by its own id, and tables with neither are exported whole. The result
 * carries a suggested file name, the timestamp, the number of tables written and the JSON text.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Backup gehört zum lizenzierten Funktionsumfang.
/// </summary>
internal static class BackupApi
{
    /// <summary>
    /// Names are matched exactly and case-sensitively against information_schema table names;
    /// listed tables are left out of the export.
    /// </summary>
    private static readonly HashSet<string> ExcludedTables = new(StringComparer.Ordinal)
    {
        "device",
        "license_cache",
        "seat_lease",
        "sync_conflict",
        "change_log",
        "schema_migrations"
    };

    public static async Task<IResult> ExportAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Returns the gate's error result before any database work when the feature is not
        // entitled.
        var gate = ApiErrors.FeatureGate(ent, Feature.DataBackupImport);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var createdAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        await using var conn = await db.OpenConnectionAsync(ct);
        var companyCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT code FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId },
            cancellationToken: ct));

        var sb = new StringBuilder();
        sb.Append("{\"format\":\"talroria-json-backup-v1\",");
        sb.Append("\"createdAt\":").Append(JsonString(createdAt)).Append(',');
        sb.Append("\"companyId\":").Append(JsonString(companyId.ToString())).Append(',');
        sb.Append("\"companyCode\":").Append(JsonString(companyCode)).Append(',');
        sb.Append("\"tables\":{");

        var tables = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT table_name FROM information_schema.tables
            WHERE table_schema = current_schema() AND table_type = 'BASE TABLE'
            ORDER BY table_name
            """,
            cancellationToken: ct));

        var written = 0;
        foreach (var table in tables)
        {
            if (ExcludedTables.Contains(table)) continue;

            var hasCompanyId = await HasColumnAsync(conn, table, "company_id", ct);
            var where = hasCompanyId ? "WHERE company_id = @CompanyId" : "";
            // The company table is filtered by its own id instead, which replaces any company_id
            // filter for it.
            if (table == "company") where = "WHERE id = @CompanyId";
            var hasRowVersion = await HasColumnAsync(conn, table, "row_version", ct);
            var order = hasRowVersion ? "ORDER BY row_version" : "";
            // Doubling embedded quotes makes a valid quoted identifier, e.g. my"t becomes "my""t",
            // because table names cannot be passed as query parameters.
            var quotedTable = "\"" + table.Replace("\"", "\"\"") + "\"";
            // jsonb_agg yields NULL over zero rows, so COALESCE turns an empty table into [];
            // to_jsonb serialises each whole row, so all columns are exported.
            var sql = $"""
                SELECT COALESCE(jsonb_agg(to_jsonb(t) {order}), '[]'::jsonb)::text
                FROM {quotedTable} t
                {where}
                """;

            var rowsJson = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                sql,
                new { CompanyId = companyId },
                cancellationToken: ct));

            // Puts a comma before every table entry but the first; written ends as the count of
            // tables included.
            if (written++ > 0) sb.Append(',');
            sb.Append(JsonString(table)).Append(':').Append(rowsJson ?? "[]");
        }

        sb.Append("}}");
        // Falls back to the word company in the name when no company code was found.
        var fileName = $"Talroria-Backup-{companyCode ?? "company"}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
        return Results.Ok(new BackupExportDto(fileName, createdAt, written, sb.ToString()));
    }

    private static Task<bool> HasColumnAsync(NpgsqlConnection conn, string table, string column, CancellationToken ct)
    {
        return conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (
              SELECT 1 FROM information_schema.columns
              WHERE table_schema = current_schema() AND table_name = @Table AND column_name = @Column)
            """,
            new { Table = table, Column = column },
            cancellationToken: ct));
    }

    /// <summary>
    /// Escapes only backslashes and double quotes; null becomes the JSON literal null, e.g. when no
    /// company row matched and companyCode is null.
    /// </summary>
    private static string JsonString(string? value)
    {
        if (value is null) return "null";
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
