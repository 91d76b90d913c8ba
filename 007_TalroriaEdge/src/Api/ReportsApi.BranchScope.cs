/*
 * Narrows report data to the branches the current user may see, checks date, financial-year and
 * comma-separated filter values from requests, and defines the rows and nodes for account-balance
 * trees. BranchCodesForUserAsync reads the user from the request scope and looks up branch codes
 * in the database, while the other helpers are pure functions over their arguments. The static
 * sets are read-only and are the allowed values passed to TryCsvAllowed. A caller fills each
 * node's Children before calling Rollup, which then replaces every group's totals with the sum of
 * its children. YearCell turns a signed yearly balance into separate debit and credit columns.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    /// <summary>
    /// Null and an empty array mean different things here: null is returned when there is no user
    /// or the user has all-branch access, and an empty array when the user has no allowed branches.
    /// Otherwise the result is the sorted, trimmed codes of the allowed branches that are active
    /// and not deleted within the company.
    /// </summary>
    private static async Task<string[]> BranchCodesForUserAsync(NpgsqlConnection conn, Guid companyId, RequestScope scope, CancellationToken ct)
    {
        var user = await scope.UserAsync(ct);
        if (user is null || user.EffectiveAllBranches)
            return null;

        // Explicit "no branch access".
        if (user.AllowedBranchIds.Count == 0)
            return Array.Empty<string>();

        // The allowed ids are sent as one array parameter and matched with ANY, so a single query
        // covers any number of branches.
        var codes = await conn.QueryAsync<string>(
            """
            SELECT code
            FROM branch
            WHERE company_id = @CompanyId
              AND id = ANY(@BranchIds)
              AND is_active
              AND NOT is_deleted
            ORDER BY code
            """,
            new { CompanyId = companyId, BranchIds = user.AllowedBranchIds.ToArray() },
            cancellationToken: ct);

        // Codes are trimmed and blank ones dropped, but their case is left as stored. If none of
        // the allowed branches is active, the result is an empty array.
        return codes
            .Select(code => code.Trim())
            .Where(code => code.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Trims, uppercases and removes duplicates. For example, [" ab", "AB", null, ""] becomes
    /// ["AB"].
    /// </summary>
    private static string[] CleanBranchCodes(string[] codes)
    {
        var clean = (codes ?? Array.Empty<string>())
            .Select(code => (code ?? "").Trim().ToUpperInvariant())
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // When nothing is left, including for a null input, the method returns null rather than an
        // empty array.
        return clean.Length == 0 ? null : clean;
    }

    private static Dictionary<string, object> CtRow(string section, string line, decimal amount, string note) => new()
    {
        ["section"] = section, ["line"] = line, ["amount"] = amount, ["note"] = note,
    };

    /// <summary>
    /// A blank input succeeds with no values. Otherwise the input is split on commas, trimmed,
    /// uppercased and deduplicated, so "si, JV,si" checked against DocTypes gives ["SI","JV"].
    /// </summary>
    private static bool TryCsvAllowed(string raw, HashSet<string> allowed, out string[] values)
    {
        values = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(raw)) return true;
        var parsed = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // One unknown token rejects the whole list, and values stays empty.
        if (parsed.Any(x => !allowed.Contains(x))) return false;
        values = parsed;
        return true;
    }

    /// <summary>
    /// The allowed document-type codes for comma-separated filters, matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> DocTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "SQ","SO","DN","PFI","SI","SR","PO","GRN","PI","PR","SE",
        "RECON","STN","ADJ","OST","JV","RV","PV","CN","LCV","POS",
        "REPACK","ADR","ADP","IMR","WRJ","EXP","CONTRA","AP","MFG",
        "AOB","DEP","ASD","YEC","ATI","ATP","ACN","ADN","JC","AWV",
    };

    private sealed class AcctTreeRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public Guid? ParentId { get; init; }
        public bool IsGroup { get; init; }
        public string Root { get; init; } = "";
        public string AccountType { get; init; }
    }

    private sealed class YearCell
    {
        public YearCell(int year) => Year = year;
        public int Year { get; }
        public decimal OpeningBalance { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal ClosingBalance { get; set; }

        /// <summary>
        /// Reset and Add let a group's cell be recomputed from zero by adding each child's cell.
        /// </summary>
        public void Reset()
        {
            OpeningBalance = 0;
            Debit = 0;
            Credit = 0;
            ClosingBalance = 0;
        }

        /// <summary>
        /// Closing balances are added while still signed, so children closing at +100 and -30 give
        /// a group closing of 70. ToDto then shows 70 as debit and 0 as credit.
        /// </summary>
        public void Add(YearCell other)
        {
            OpeningBalance += other.OpeningBalance;
            Debit += other.Debit;
            Credit += other.Credit;
            ClosingBalance += other.ClosingBalance;
        }

        // Dr normal-balance accounts carry a positive closing balance; show it in
        // the debit column and leave the credit column zero (and vice versa).
        public FinancialYearStatementCellDto ToDto() => new(
            Year,
            OpeningBalance >= 0 ? OpeningBalance : 0,
            OpeningBalance < 0 ? -OpeningBalance : 0,
            Debit,
            Credit,
            ClosingBalance >= 0 ? ClosingBalance : 0,
            ClosingBalance < 0 ? -ClosingBalance : 0);
    }

    /// <summary>
    /// Cells maps a year to that account's figures for the year, and Children holds the
    /// sub-accounts.
    /// </summary>
    private sealed class YearlyAcctNode
    {
        public Guid Id;
        public Guid? ParentId;
        public bool IsGroup;
        public string Code = "";
        public string Name = "";
        public string Root = "";
        public string AccountType;
        public Dictionary<int, YearCell> Cells = new();
        public readonly List<YearlyAcctNode> Children = new();
    }

    /// <summary>
    /// Root is compared with ordinal, case-sensitive equality, unlike the sets above, and the input
    /// order of the rows is kept.
    /// </summary>
    private static List<BsRowDto> RowsForRoot(string root, IEnumerable<RootedRow> rows) =>
        rows.Where(r => r.Root == root).Select(r => new BsRowDto(r.AccountCode, r.AccountName, r.Amount)).ToList();

    /// <summary>
    /// Children are rolled up first, so nested groups hold their totals before the parent sums
    /// them. For example, child debits of 50 and 20 give the parent a debit of 70.
    /// </summary>
    private static void Rollup(AcctNode n)
    {
        foreach (var c in n.Children)
            Rollup(c);
        // Only nodes that have children are overwritten, so a group with no children keeps its own
        // amounts.
        if (n.Children.Count > 0)
        {
            n.Debit = n.Children.Sum(c => c.Debit);
            n.Credit = n.Children.Sum(c => c.Credit);
            n.OpeningDebit = n.Children.Sum(c => c.OpeningDebit);
            n.OpeningCredit = n.Children.Sum(c => c.OpeningCredit);
            n.ClosingDebit = n.Children.Sum(c => c.ClosingDebit);
            n.ClosingCredit = n.Children.Sum(c => c.ClosingCredit);
        }
    }

    private sealed class RootedRow
    {
        public string AccountCode { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string Root { get; set; } = "";
        public decimal Amount { get; set; }
        public bool Direct { get; set; }
    }

    /// <summary>
    /// A missing key or a null value gives "". Otherwise the status text is trimmed and uppercased.
    /// </summary>
    internal static string BsStatus(Dictionary<string, object> r) =>
        r.TryGetValue("status", out var statusValue) ? statusValue?.ToString()?.Trim().ToUpperInvariant() ?? "" : "";

    /// <summary>
    /// Missing or null values count as 0. Other values go through Convert.ToDecimal with the
    /// invariant culture, so the string "12.5" reads as 12.5.
    /// </summary>
    internal static decimal BsSum(IEnumerable<Dictionary<string, object>> rs, string key) => rs.Sum(r =>
        r.TryGetValue(key, out var v) && v is not null
            ? Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture)
            : 0m);
}
