using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Home screen numbers, read in one query, no N+1.
/// <list type="bullet">
///   <item><c>TodaySales</c> — sum of grand_total on submitted SI whose doc_date = today.</item>
///   <item><c>Receivables</c> — sum over Receivable accounts of debit − credit (balance still owed).</item>
///   <item><c>Payables</c> — sum over Payable accounts of credit − debit.</item>
///   <item><c>Cash</c> — sum over Cash/Bank accounts of debit − credit.</item>
/// </list>
/// Each sum is wrapped in <c>COALESCE</c> so an empty company returns 0.
/// </summary>
internal static class DashboardApi
{
    public static async Task<IResult> GetAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // "Today" is a merchant-local date, stored as the string doc_date — so compare it to the
        // company clock's date, never to the Postgres server clock (CURRENT_DATE breaks on a UTC box).
        var dto = await conn.QuerySingleAsync<DashboardDto>(new CommandDefinition(
            """
            SELECT
              (SELECT COALESCE(SUM(d.grand_total), 0)
               FROM doc d
               WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.status = 'SUBMITTED'
                 AND d.doc_date = talroria_local_today() AND NOT d.is_deleted)                          AS TodaySales,
              COALESCE(SUM(CASE WHEN a.account_type = 'Receivable'
                                THEN g.debit - g.credit END), 0)                              AS Receivables,
              COALESCE(SUM(CASE WHEN a.account_type = 'Payable'
                                THEN g.credit - g.debit END), 0)                              AS Payables,
              COALESCE(SUM(CASE WHEN a.account_type IN ('Cash', 'Bank')
                                THEN g.debit - g.credit END), 0)                              AS Cash
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted
            """, new { CompanyId = companyId }, cancellationToken: ct));

        return Results.Ok(dto);
    }
}
