/*
 * Provides shared helpers for the report endpoints: case-insensitive sets of allowed codes, strict
 * parsing of dates and years from query text, and row classes for query results. Account rows are
 * linked into AcctNode or YearlyAcctNode trees. RollUp must run before Emit so that group amounts
 * hold their children's totals. Emit then walks each root depth-first, orders children by code,
 * and appends rows to the builder's output list. YearlyStatementBuilder keeps one cell per
 * requested year on every node and can total the root nodes for a single year.
 */
using System.Security.Claims;
using Npgsql;
using Dapper;
using global::Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{

    /// <summary>
    /// Case-insensitive comparison lets a value such as "draft" match "DRAFT" when a caller checks
    /// membership with Contains.
    /// </summary>
    private static readonly HashSet<string> DocStatuses = new(StringComparer.OrdinalIgnoreCase)
        { "DRAFT","SUBMITTED","AMENDED","CANCELLED" };

    private static readonly HashSet<string> AccountRoots = new(StringComparer.OrdinalIgnoreCase)
        { "ASSET","LIABILITY","EQUITY","INCOME","EXPENSE" };

    private static readonly HashSet<string> PdcDirections = new(StringComparer.OrdinalIgnoreCase)
        { "RECEIVED","ISSUED" };

    private static readonly HashSet<string> PdcStatuses = new(StringComparer.OrdinalIgnoreCase)
        { "REGISTERED","DEPOSITED","CLEARED","BOUNCED","CANCELLED" };

    private static readonly HashSet<string> PartyScopedControlAccountTypes = new(StringComparer.OrdinalIgnoreCase)
        { "Receivable","Payable","CustomerAdvance","SupplierAdvance" };

    /// <summary>
    /// The invariant culture keeps the output fixed regardless of server culture, so 5 March 2024
    /// becomes "2024-03-05".
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank or missing input succeeds with the fallback. Otherwise the trimmed text must be
    /// exactly yyyy-MM-dd, so "2024-3-5" fails and value is set to default.
    /// </summary>
    private static bool TryDate(string? raw, DateOnly fallback, out DateOnly value)
    {
        if (string.IsNullOrWhiteSpace(raw)) { value = fallback; return true; }
        return DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Unlike TryDate, blank input returns false and leaves value at default.
    /// </summary>
    private static bool TryRequiredDate(string? raw, out DateOnly value)
    {
        value = default;
        return !string.IsNullOrWhiteSpace(raw) && DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value);
    }

    private static bool TryFinancialYear(string? raw, out int year)
    {
        // The current local year is the result when raw is blank.
        year = DateTime.Today.Year;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        // NumberStyles.None rejects signs and separators. A parsed value outside 1900–2099, such
        // as 1899, returns false but is still left in year.
        return int.TryParse(raw.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out year)
            && year is >= 1900 and <= 2099;
    }

    /// <summary>
    /// Behaves like TryFinancialYear, except that blank input yields the caller's fallback instead
    /// of today's year.
    /// </summary>
    private static bool TryYearParam(string? raw, int fallback, out int year)
    {
        year = fallback;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        return int.TryParse(raw.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out year)
            && year is >= 1900 and <= 2099;
    }

    private sealed class BalRow
    {
        public Guid AccountId { get; init; }
        public decimal Debit { get; init; }
        public decimal Credit { get; init; }
        public decimal OpeningNet { get; init; }
    }

    private sealed class AcctNode
    {
        public Guid Id;
        public Guid? ParentId;
        public string Code = "";
        public string Name = "";
        public string Root = "";
        public bool IsGroup;
        public decimal Debit, Credit, OpeningDebit, OpeningCredit, ClosingDebit, ClosingCredit;
        public readonly List<AcctNode> Children = new();
    }

    private sealed class YearBalanceRow
    {
        public Guid AccountId { get; init; }
        public int Year { get; init; }
        public decimal OpeningBalance { get; init; }
        public decimal Debit { get; init; }
        public decimal Credit { get; init; }
    }

    private sealed class RetainedYearRow
    {
        public int Year { get; init; }
        public decimal OpeningProfit { get; init; }
        public decimal PeriodProfit { get; init; }
    }

    private sealed class ControlAccountRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? AccountType { get; set; }
    }

    /// <summary>
    /// Recursion is post-order, so children are totalled before their parent. Leaves keep their own
    /// amounts. A parent's amounts are replaced, not added to: children with debits 100 and 50 give
    /// the parent 150, whatever it held before.
    /// </summary>
    private static void RollUp(ReportsApi.AcctNode n)
    {
        foreach (var c in n.Children) RollUp(c);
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

    private sealed class StatementTreeBuilder
    {
        /// <summary>
        /// These fields start unset and must be assigned before IsRoot or Emit is called.
        /// </summary>
        public Dictionary<Guid, ReportsApi.AcctNode> nodes;
        public List<StatementTreeRowDto> outRows;

        internal bool IsRoot(ReportsApi.AcctNode n)
        {
            // A node whose parent id is not in nodes also counts as a root, so a subtree whose
            // parent is absent still appears at the top level.
            return n.ParentId == null || !nodes.ContainsKey(n.ParentId.Value);
        }

        internal void Emit(ReportsApi.AcctNode n, int level)
        {
            bool hasAmounts = n.Debit != 0m || n.Credit != 0m || n.OpeningDebit != 0m
                || n.OpeningCredit != 0m || n.ClosingDebit != 0m || n.ClosingCredit != 0m;
            // A node whose six amounts are all zero is skipped together with its whole subtree.
            if (!hasAmounts) return;
            outRows.Add(new StatementTreeRowDto(
                n.Code, n.Name, level, n.IsGroup, n.Children.Count > 0, n.Root,
                n.Debit, n.Credit, SignedAmount(n.Root, n.Debit, n.Credit),
                n.OpeningDebit, n.OpeningCredit, n.ClosingDebit, n.ClosingCredit));
            // Ordinal order compares characters one at a time, so code "10" sorts before "9".
            foreach (var c in n.Children.OrderBy(c => c.Code, StringComparer.Ordinal))
                Emit(c, level + 1);
        }
    }

    private sealed class YearlyStatementBuilder
    {
        public int[] years;
        public Dictionary<Guid, ReportsApi.YearlyAcctNode> nodes;
        public List<FinancialYearStatementRowDto> outRows;
        public List<ReportsApi.YearlyAcctNode> rootNodes;

        /// <summary>
        /// Each node gets a fresh YearCell for every entry in years, so years must be set first. A
        /// repeated year makes ToDictionary throw.
        /// </summary>
        internal ReportsApi.YearlyAcctNode CreateNode(ReportsApi.AcctTreeRow row)
        {
            return new ReportsApi.YearlyAcctNode
            {
                Id = row.Id,
                Code = row.Code,
                Name = row.Name,
                ParentId = row.ParentId,
                IsGroup = row.IsGroup,
                Root = row.Root,
                Cells = years.ToDictionary(y => y, y => new ReportsApi.YearCell(y))
            };
        }

        internal bool IsRoot(ReportsApi.YearlyAcctNode n)
        {
            return n.ParentId == null || !nodes.ContainsKey(n.ParentId.Value);
        }

        internal void RollUp(ReportsApi.YearlyAcctNode n)
        {
            foreach (var c in n.Children) RollUp(c);
            // Leaves keep their own cells. Each group cell is reset and then refilled by adding
            // the same-year cell of every child.
            if (n.Children.Count == 0) return;
            foreach (var y in years)
            {
                var cell = n.Cells[y];
                cell.Reset();
                foreach (var c in n.Children) cell.Add(c.Cells[y]);
            }
        }

        internal void Emit(ReportsApi.YearlyAcctNode n, int level)
        {
            // A node for which HasAny is false is skipped along with its subtree.
            if (!ReportsApi.HasAny(n)) return;
            outRows.Add(new FinancialYearStatementRowDto(
                n.Code, n.Name, level, n.IsGroup, n.Children.Count > 0, n.Root,
                years.Select(y => n.Cells[y].ToDto()).ToList()));
            foreach (var c in n.Children.OrderBy(c => c.Code, StringComparer.Ordinal))
                Emit(c, level + 1);
        }

        /// <summary>
        /// Sums the amounts of emitted root nodes for one year. That year must be a key in every
        /// counted node's cells. After RollUp, root cells already include their descendants, so
        /// rootNodes must hold only roots or amounts would be counted twice.
        /// </summary>
        internal FinancialYearStatementCellDto RootTotal(int year)
        {
            decimal ob = 0, obc = 0, db = 0, cr = 0, cb = 0, cbc = 0;
            foreach (var n in rootNodes)
            {
                if (!ReportsApi.HasAny(n)) continue;
                var c = n.Cells[year].ToDto();
                ob += c.OpeningDebit;  obc += c.OpeningCredit;
                db += c.Debit;         cr += c.Credit;
                cb += c.ClosingDebit;  cbc += c.ClosingCredit;
            }
            return new FinancialYearStatementCellDto(year, ob, obc, db, cr, cb, cbc);
        }
    }
}
