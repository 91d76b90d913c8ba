using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Line + issue reports: serial register, account and bank statements, cash-flow statement
/// and VAT by counterparty. Missing inputs return a Validation error rather than an empty result.
/// </summary>
internal static partial class ReportsApi
{

    /// <summary>Account statement — debit/credit lines with a running balance from a
    /// computed opening balance.</summary>
    public static async Task<IResult> AccountStatementAsync(
        string? account, string? from, string? to,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.FancyReports) is { } gated) return gated;
        // The account code is required here, unlike the optional filters of the serial register.
        // It is compared against UPPER(a.code), so matching ignores case.
        if (string.IsNullOrWhiteSpace(account)) return ApiErrors.Validation("account is required.");
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Uppercased to match the UPPER(a.code) comparison in both queries.
        var accountCode = account.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchScope.Error is not null) return branchScope.Error;
        const string openingSql = """
            SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date < @From::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """;
        // The opening balance is every entry dated before from, with no lower bound. For example,
        // 500 debit and 200 credit before from give an opening of 300.
        var opening = await conn.ExecuteScalarAsync<decimal>(openingSql,
            new { CompanyId = companyId, Account = accountCode, From = Iso(fromDate), BranchCodes = branchScope.Codes }, cancellationToken: ct);
        // The running balance starts at the opening amount. An opening of 300 followed by a 50
        // debit line shows 350. The window order must stay in step with the outer ORDER BY, or
        // balances would appear out of sequence.
        const string sql = """
            SELECT d.doc_date::text AS "date", d.doc_no AS "docNo", d.doc_type AS "docType",
                   COALESCE(p.name, '') AS "partyName", COALESCE(g.narration, '') AS "narration",
                   g.debit AS "debit", g.credit AS "credit",
                   @Opening + SUM(g.debit - g.credit) OVER (
                       ORDER BY d.doc_date, d.doc_no, g.entry_no, g.row_version
                   ) AS "balance"
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            LEFT JOIN party p ON p.id = g.party_id
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ORDER BY d.doc_date, d.doc_no, g.entry_no
            """;
        var rows = await conn.QueryAsync(sql, new
        {
            CompanyId = companyId, Account = accountCode, From = Iso(fromDate), To = Iso(toDate),
            Opening = opening, BranchCodes = branchScope.Codes,
        }, cancellationToken: ct);
        var data = rows.Cast<IDictionary<string, object?>>().ToList();
        // The synthetic opening row always comes first, even when the range has no entries. A
        // positive opening shows as a debit and a negative one as a credit. An opening of -120
        // gives debit 0 and credit 120.
        var result = new List<Dictionary<string, object?>>
        {
            new()
            {
                ["date"] = Iso(fromDate), ["docNo"] = "OB", ["docType"] = "", ["partyName"] = "",
                ["narration"] = "Opening balance",
                ["debit"] = opening > 0 ? opening : 0m, ["credit"] = opening < 0 ? -opening : 0m,
                ["balance"] = opening,
            },
        };
        // Dapper rows are copied into plain dictionaries so they serialise alongside the opening
        // row with the same keys.
        result.AddRange(data.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value)));
        return Results.Ok(new { data = result });
    }
}
