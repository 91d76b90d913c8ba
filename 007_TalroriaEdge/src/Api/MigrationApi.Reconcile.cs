/*
 * Reports how documents imported from a legacy system, linked through legacy_map crosswalk rows,
 * ended up in the ledger, without writing anything. One endpoint lists per-document, per-account
 * nets that are not zero, page by page. The other returns totals by month, account and party, plus
 * a grand total. Both resolve the company from the request scope and restrict themselves to
 * submitted, non-deleted documents with a live crosswalk row for one source system. The trailing
 * records and status set describe the crosswalk payloads the upsert and lookup endpoints exchange.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Data;

namespace Talroria.Edge.Api;

/// <summary>
/// Migration tooling around the legacy-id crosswalk (legacy_map): read-only reconciliation of imported
/// documents and the records the crosswalk endpoints exchange.
/// </summary>
internal static partial class MigrationApi
{
    /// <summary>
    /// Per imported document and account, the non-zero net (debit - credit) of its GL entries, paged.
    /// "*" in the account list selects every account.
    /// </summary>
    public static async Task<IResult> ReconcileTalroriaDocsAsync(string? sourceSystem, string? accounts, int? page, int? size, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        // Splitting drops blank entries and trims and upper-cases the rest, so " 4000, ,1100 "
        // becomes ["4000","1100"]; a null or all-blank value leaves nothing and is rejected below.
        var codes = (accounts ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.ToUpperInvariant()).ToArray();
        if (codes.Length == 0)
            return ApiErrors.Validation("name at least one account code.");
        var pg = Math.Max(1, page ?? 1);
        // Paging is clamped: page 0 becomes 1, and size=10 becomes 1000, so page=3 with size=10
        // reads from offset 2000.
        var sz = Math.Clamp(size ?? 50000, 1000, 500000);
        // When CleanSystem yields null, "SELMETIX" is used as the source system.
        var system = CleanSystem(sourceSystem) ?? "SELMETIX";
        await using var conn = await db.OpenConnectionAsync(ct);
        // When "*" appears, @All is true and the account filter is bypassed. HAVING drops
        // documents whose entries on an account net to zero, and the full ORDER BY keeps OFFSET
        // paging stable between calls.
        var rows = await conn.QueryAsync(new CommandDefinition("""
            SELECT m.source_table AS "table", m.source_id AS "id", a.code AS "account", SUM(g.debit - g.credit) AS "net"
            FROM legacy_map m
            JOIN doc d ON d.id = m.entity_id AND d.company_id = m.company_id AND NOT d.is_deleted AND d.status = 'SUBMITTED'
            JOIN gl_entry g ON g.doc_id = d.id
            JOIN account a ON a.id = g.account_id AND (@All OR a.code = ANY(@Codes))
            WHERE m.company_id = @CompanyId AND m.source_system = @System AND m.entity_type = 'doc' AND NOT m.is_deleted
            GROUP BY m.source_table, m.source_id, a.code
            HAVING SUM(g.debit - g.credit) <> 0
            ORDER BY m.source_table, m.source_id, a.code
            OFFSET @Offset LIMIT @Size
            """, new { CompanyId = companyId, System = system, Codes = codes, All = codes.Contains("*"), Offset = (pg - 1) * sz, Size = sz }, cancellationToken: ct));
        // The dynamic Dapper rows are cast to typed fields so the response shape does not depend
        // on driver column types.
        return Results.Ok(new
        {
            page = pg,
            size = sz,
            rows = rows.Select(r => new { table = (string)r.table, id = (string)r.id, account = (string)r.account, net = (decimal)r.net }).ToList()
        });
    }

    /// <summary>
    /// Runs four aggregate queries over one shared parameter object; each repeats the same document
    /// filter, so a change to that filter must be made in all four to keep the totals consistent.
    /// </summary>
    public static async Task<IResult> ReconcileTalroriaAsync(string? sourceSystem, string? types, string? from, string? to, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        // A missing types value defaults to "SI", but an empty string gives an empty list, which
        // matches no document type.
        var typeList = (types ?? "SI").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.ToUpperInvariant()).ToArray();
        var system = CleanSystem(sourceSystem) ?? "SELMETIX";
        // A null From or To makes its "IS NULL" test true, so that side of the date range is left
        // open.
        var args = new { CompanyId = companyId, System = system, Types = typeList, From = ParseDate(from), To = ParseDate(to) };
        await using var conn = await db.OpenConnectionAsync(ct);
        // Counts and document totals are grouped by "YYYY-MM" month, document type and source
        // table; COALESCE turns null sums into 0.
        var byMonth = await conn.QueryAsync(new CommandDefinition("""
            SELECT to_char(d.doc_date, 'YYYY-MM') AS "month", d.doc_type AS "docType", m.source_table AS "sourceTable", COUNT(*)::int AS "count",
                   COALESCE(SUM(d.taxable), 0) AS "taxable", COALESCE(SUM(d.vat_total), 0) AS "vat", COALESCE(SUM(d.grand_total), 0) AS "total"
            FROM doc d JOIN legacy_map m ON m.entity_id = d.id AND m.entity_type = 'doc' AND m.source_system = @System AND m.company_id = d.company_id AND NOT m.is_deleted
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = 'SUBMITTED' AND d.doc_type = ANY(@Types)
              AND (@From::date IS NULL OR d.doc_date >= @From) AND (@To::date IS NULL OR d.doc_date <= @To) GROUP BY 1, 2, 3 ORDER BY 1, 2, 3
            """, args, cancellationToken: ct));
        // Using IN instead of a join means each GL entry is summed once, even if a document
        // matches several crosswalk rows.
        var byAccount = await conn.QueryAsync(new CommandDefinition("""
            SELECT a.code, a.name, a.account_type AS "accountType", COALESCE(SUM(g.debit), 0) AS "debit", COALESCE(SUM(g.credit), 0) AS "credit"
            FROM gl_entry g JOIN account a ON a.id = g.account_id
            WHERE g.doc_id IN (SELECT d.id FROM doc d JOIN legacy_map m ON m.entity_id = d.id AND m.entity_type = 'doc' AND m.source_system = @System AND m.company_id = d.company_id AND NOT m.is_deleted
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = 'SUBMITTED' AND d.doc_type = ANY(@Types)
              AND (@From::date IS NULL OR d.doc_date >= @From) AND (@To::date IS NULL OR d.doc_date <= @To)) GROUP BY a.code, a.name, a.account_type ORDER BY a.code
            """, args, cancellationToken: ct));
        // The inner join on party keeps only entries that carry a party; docs counts distinct
        // documents per party.
        var byParty = await conn.QueryAsync(new CommandDefinition("""
            SELECT p.code, p.name, p.kind, COALESCE(SUM(g.debit - g.credit), 0) AS "balance", COUNT(DISTINCT g.doc_id)::int AS "docs"
            FROM gl_entry g JOIN party p ON p.id = g.party_id
            WHERE g.doc_id IN (SELECT d.id FROM doc d JOIN legacy_map m ON m.entity_id = d.id AND m.entity_type = 'doc' AND m.source_system = @System AND m.company_id = d.company_id AND NOT m.is_deleted
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = 'SUBMITTED' AND d.doc_type = ANY(@Types)
              AND (@From::date IS NULL OR d.doc_date >= @From) AND (@To::date IS NULL OR d.doc_date <= @To)) GROUP BY p.code, p.name, p.kind ORDER BY p.code
            """, args, cancellationToken: ct));
        // An aggregate without GROUP BY always returns one row, so QuerySingleAsync holds even
        // when no entries match, and COALESCE reports 0 for both sides.
        var totals = await conn.QuerySingleAsync(new CommandDefinition("""
            SELECT COALESCE(SUM(debit), 0) AS "debit", COALESCE(SUM(credit), 0) AS "credit"
            FROM gl_entry g WHERE g.doc_id IN (SELECT d.id FROM doc d JOIN legacy_map m ON m.entity_id = d.id AND m.entity_type = 'doc' AND m.source_system = @System AND m.company_id = d.company_id AND NOT m.is_deleted
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = 'SUBMITTED' AND d.doc_type = ANY(@Types)
              AND (@From::date IS NULL OR d.doc_date >= @From) AND (@To::date IS NULL OR d.doc_date <= @To))
            """, args, cancellationToken: ct));
        return Results.Ok(new { sourceSystem = system, types = typeList, byMonth = byMonth.ToList(), byAccount = byAccount.ToList(), byParty = byParty.ToList(), totals });
    }

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Ordinal comparison makes status checks case-sensitive, so "created" is not in the set.
    /// </summary>
    private static readonly HashSet<string> MapStatuses = new(StringComparer.Ordinal) { "CREATED", "UNCHANGED", "REJECTED", "SKIPPED" };

    public sealed partial record MapUpsertRequest(List<MapItem> Items);

    /// <summary>
    /// One legacy-to-Talroria crosswalk row.
    /// </summary>
    public sealed record MapItem(string SourceSystem, string SourceTable, string SourceId, string EntityType, Guid? EntityId, string Status, string? ContentHash = null, string? BatchRef = null, string? Message = null);

    /// <summary>
    /// Identifies a batch of legacy ids within one source system and table.
    /// </summary>
    public sealed record MapKeys(string SourceSystem, string SourceTable, List<string> Ids);

}
