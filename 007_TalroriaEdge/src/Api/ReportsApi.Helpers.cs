// SignedAmount, HasAny and LocalTodayAsync moved here from ReportsApi.FinancialYears.cs (unchanged but for the GarageClock
// call, which takes a transaction): the report handlers need them without the yearly-statement code of that file.
using Npgsql;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    /// <summary>
    /// Credit-normal roots are reported as positive when credits exceed debits. Asset and expense
    /// stay debit-positive.
    /// </summary>
    private static decimal SignedAmount(string root, decimal debit, decimal credit) => root is "INCOME" or "LIABILITY" or "EQUITY"
        ? credit - debit
        : debit - credit;

    /// <summary>
    /// The 0.005 limit matches two-decimal rounding: anything smaller would show as 0.00.
    /// </summary>
    private static bool HasAny(YearlyAcctNode node)
        => node.Cells.Values.Any(c => Math.Abs(c.OpeningBalance) >= 0.005m || Math.Abs(c.Debit) >= 0.005m
            || Math.Abs(c.Credit) >= 0.005m || Math.Abs(c.ClosingBalance) >= 0.005m);

    /// <summary>
    /// This opens its own connection, so callers that already hold one are not affected.
    /// </summary>
    internal static async Task<DateOnly> LocalTodayAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var clk = await GarageClock.CreateAsync(conn, tx: null, companyId: companyId, ct: ct);
        return clk.Today;
    }
}
