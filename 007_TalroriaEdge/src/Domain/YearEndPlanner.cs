/*
 * Prepares a company's year-end close for one fiscal year, and checks whether a closed year may be
 * reopened. It loads the year, runs the close checks, finds the retained-earnings account to close
 * into, and builds per-branch plans from the year's income and expense balances. Every query runs
 * on the caller's connection and transaction. Any rule that fails throws a
 * TalroriaPostingException with a short code and a message the user can act on.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Edge.Api;

namespace Talroria.Edge.Domain;

// Year-end close. Balance sheet accounts roll over by themselves (balances accumulate over time),
// so only the income statement accounts must be reset: their results are parked in retained earnings.
internal sealed record YecBranchPlan(
    Guid? BranchId,
    string BranchCode,
    string BranchName,
    IReadOnlyList<YecLine> Lines)
{
    // Balance the income statement leaves on accounts. Negative net = an income account with a credit balance.
    public decimal Income => -Lines.Where(l => l.Root == "INCOME").Sum(l => l.Net);
    /// <summary>
    /// Net is debit minus credit, so expense accounts with a debit balance add up as positive here.
    /// </summary>
    public decimal Expense => Lines.Where(l => l.Root == "EXPENSE").Sum(l => l.Net);
    /// <summary>
    /// Positive means profit. Example: an income line with net -1000 and an expense line with net
    /// 600 give Income 1000, Expense 600 and NetResult 400.
    /// </summary>
    public decimal NetResult => -Lines.Sum(l => l.Net);
}

/// <summary>
/// Filled by Dapper through the column aliases in LoadFiscalYearAsync.
/// </summary>
internal sealed record FiscalYearRow(Guid Id, string Name, DateTime Starts, DateTime Ends, bool IsClosed);

internal static class YearEndPlanner
{
    // Rounding applied to each planned line.
    public const int LedgerDecimals = 4;

    /// <summary>
    /// The company filter means a year id from another company is reported as not found, the same
    /// as a missing or deleted year.
    /// </summary>
    public static async Task<FiscalYearRow> LoadFiscalYearAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid fiscalYearId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<FiscalYearRow>(new CommandDefinition("""
SELECT id AS Id, name AS Name, starts AS Starts, ends AS Ends, is_closed AS IsClosed
FROM fiscal_year WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""", new { Id = fiscalYearId, CompanyId = companyId }, transaction: tx, cancellationToken: ct))
            ?? throw new TalroriaPostingException("YEC_YEAR", "That financial year was not found in this company.");

    // The account that receives the rolled-up result: explicit account, else an active non-group equity
    // account with account_type = RetainedEarnings.
    public static async Task<(Guid Id, string Code, string Name)> RetainedEarningsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? requestedCode, CancellationToken ct)
    {
        // A blank or whitespace-only code counts as no request; a real code is trimmed before use.
        var code = string.IsNullOrWhiteSpace(requestedCode) ? null : requestedCode.Trim();
        // Only when the caller gave no code does this read the code from the year-end settings
        // JSON. It may still be null if the setting or key is absent.
        code ??= await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT value->>'retainedEarningsAccountCode' FROM app_setting
WHERE company_id = @CompanyId AND key = 'year_end.settings' AND NOT is_deleted
""", new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));

        // With a code, only that code is accepted; without one, the RetainedEarnings type is used.
        // The ::text cast gives the parameter a type so the IS NULL test works. When several
        // accounts match, LIMIT 1 takes the lowest code.
        var rows = (await conn.QueryAsync<(Guid id, string code, string name)>(new CommandDefinition("""
SELECT id, code, name FROM account
WHERE company_id = @CompanyId AND NOT is_deleted AND is_active AND NOT is_group AND root = 'EQUITY'
  AND ((@Code::text IS NOT NULL AND code = @Code) OR (@Code::text IS NULL AND account_type = 'RetainedEarnings'))
ORDER BY code LIMIT 1
""", new { CompanyId = companyId, Code = code }, transaction: tx, cancellationToken: ct))).AsList();

        // A named code that is missing, inactive, a group or not equity falls back to the typed
        // lookup instead of failing.
        if (rows.Count == 0 && code is not null)
            rows = (await conn.QueryAsync<(Guid id, string code, string name)>(new CommandDefinition("""
SELECT id, code, name FROM account
WHERE company_id = @CompanyId AND NOT is_deleted AND is_active AND NOT is_group AND root = 'EQUITY' AND account_type = 'RetainedEarnings'
ORDER BY code LIMIT 1
""", new { CompanyId = companyId }, transaction: tx, cancellationToken: ct))).AsList();

        if (rows.Count == 0)
            throw new TalroriaPostingException("YEC_RE_ACCOUNT",
                "There is no retained-earnings account to close into. Pick an active equity account in Year-end close settings.");
        return rows[0];
    }

    // Per branch × account × dimension balance movement of P&L accounts in the year. Excludes year-end
    // close documents, so re-planning after an undo never includes the previous attempt.
    public static async Task<List<YecBranchPlan>> PlanAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly from, DateOnly to, int decimals, CancellationToken ct)
    {
        // Net is summed debit minus credit per account, branch and dimension set. BETWEEN includes
        // both end dates. HAVING drops groups that cancel out exactly.
        const string Sql = """
SELECT a.id AS AccountId, a.code AS AccountCode, a.name AS AccountName, a.root AS Root,
       d.branch_id AS BranchId, b.code AS BranchCode, b.name AS BranchName,
       g.cost_center_id AS CostCenterId, cc.code AS CostCenterCode,
       g.job_center_id AS JobCenterId, jc.code AS JobCenterCode,
       g.project_center_id AS ProjectCenterId, pc.code AS ProjectCenterCode,
       SUM(g.debit - g.credit) AS Net
FROM gl_entry g
JOIN doc d     ON d.id = g.doc_id
JOIN account a ON a.id = g.account_id
LEFT JOIN branch b          ON b.id = d.branch_id
LEFT JOIN cost_center cc    ON cc.id = g.cost_center_id
LEFT JOIN job_center jc     ON jc.id = g.job_center_id
LEFT JOIN project_center pc ON pc.id = g.project_center_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
  AND a.root IN ('INCOME', 'EXPENSE')
  AND d.doc_type <> 'YEC'
  AND d.doc_date BETWEEN @From AND @To
GROUP BY a.id, a.code, a.name, a.root, d.branch_id, b.code, b.name,
         g.cost_center_id, cc.code, g.job_center_id, jc.code, g.project_center_id, pc.code
HAVING SUM(g.debit - g.credit) <> 0
ORDER BY b.code NULLS FIRST, a.code, cc.code, jc.code, pc.code
""";
        // DateOnly values are passed as midnight DateTime values for the date comparison.
        var rows = (await conn.QueryAsync<PlanRow>(new CommandDefinition(Sql,
            new { CompanyId = companyId, From = from.ToDateTime(TimeOnly.MinValue), To = to.ToDateTime(TimeOnly.MinValue) },
            transaction: tx, cancellationToken: ct))).AsList();

        // Rows with no branch form one group labelled "No branch" with a null code. Ordinal
        // ordering puts that null code first. Lines whose net rounds to zero at LedgerDecimals are
        // dropped, and then so is any branch left with no lines.
        return rows
            .GroupBy(r => r.BranchId)
            .Select(g => new YecBranchPlan(
                g.Key,
                g.First().BranchCode,
                g.First().BranchName ?? "No branch",
                g.Select(r => new YecLine(r.AccountId, r.AccountCode, r.AccountName, r.Root, MoneyMath.Round(r.Net, LedgerDecimals),
                    r.CostCenterId, r.CostCenterCode, r.JobCenterId, r.JobCenterCode, r.ProjectCenterId, r.ProjectCenterCode))
                    .Where(l => l.Net != 0).ToList()))
            .Where(p => p.Lines.Count > 0)
            .OrderBy(p => p.BranchCode, StringComparer.Ordinal)
            .ToList();
    }

    // A year already closed, or draft vouchers left behind (they would never be counted in this close),
    // cannot be closed. The rule names each one so the user can chase it.
    public static async Task EnsureCanCloseAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, FiscalYearRow fy, CancellationToken ct)
    {
        // Only a posted, non-deleted year_end_close counts; a draft or deleted close does not
        // block a new one.
        var closed = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
SELECT EXISTS (SELECT 1 FROM year_end_close WHERE fiscal_year_id = @Id AND status = 'POSTED' AND NOT is_deleted)
""", new { Id = fy.Id }, transaction: tx, cancellationToken: ct));
        if (closed)
            throw new TalroriaPostingException("YEC_ALREADY_CLOSED", $"{fy.Name} is already closed by a year-end close. Reverse that close first if it must be redone.");

        // The year before this one must already be closed: otherwise this year's opening would miss the
        // retained-earnings amount, because that year's income and expense were never moved.
        var previous = (await conn.QueryAsync<(Guid id, string name, bool closed)>(new CommandDefinition("""
SELECT f.id, f.name,
       EXISTS (SELECT 1 FROM year_end_close y WHERE y.fiscal_year_id = f.id AND y.status = 'POSTED' AND NOT y.is_deleted) AS closed
FROM fiscal_year f
WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND f.ends < @Starts
ORDER BY f.ends DESC LIMIT 1
""", new { CompanyId = companyId, Starts = fy.Starts }, transaction: tx, cancellationToken: ct))).AsList();
        // The previous year is the latest one ending before this year starts. Its is_closed flag
        // alone does not satisfy this check; it needs a posted close. A company with no earlier
        // year passes.
        if (previous.Count > 0 && !previous[0].closed)
            throw new TalroriaPostingException("YEC_PREVIOUS_OPEN",
                $"Close {previous[0].name} first: its income and expense have not been moved to retained earnings yet, so {fy.Name} would not open from zero. "
                + $"If {previous[0].name} was only locked in Settings, reopen it there and run its year-end close.");

        // Drafts of any document type dated inside the year block the close, whatever their branch
        // or accounts.
        var drafts = (await conn.QueryAsync<(string doc_type, string doc_no, DateTime doc_date, string? party_name, decimal grand_total)>(new CommandDefinition($"""
SELECT {DocTypeNames.Sql("d")}, d.doc_no, d.doc_date, p.name, d.grand_total
FROM doc d LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId AND d.status = 'DRAFT' AND NOT d.is_deleted AND d.doc_date BETWEEN @Starts AND @Ends
ORDER BY d.doc_date, d.doc_no NULLS LAST, d.updated_at
""", new { CompanyId = companyId, fy.Starts, fy.Ends }, transaction: tx, cancellationToken: ct))).AsList();
        if (drafts.Count > 0)
        {
            // Only the first 10 drafts are named. A blank doc number or one starting with "DRAFT-"
            // is left out, the date uses dd/MM/yyyy, and the total is formatted with two decimals.
            var listed = string.Join("; ", drafts.Take(10).Select(d =>
                $"{d.doc_type}{(string.IsNullOrWhiteSpace(d.doc_no) || d.doc_no.StartsWith("DRAFT-", StringComparison.Ordinal) ? "" : " " + d.doc_no)} dated {d.doc_date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}{(string.IsNullOrWhiteSpace(d.party_name) ? "" : " for " + d.party_name)}, {d.grand_total:N2}"));
            // Wording follows the count. Example: 13 drafts give "13 draft documents that are not
            // posted", ten listed entries, "; and 3 more" and "Post or delete them".
            throw new TalroriaPostingException("YEC_OPEN_DRAFTS",
                $"{fy.Name} still has {drafts.Count} draft document{(drafts.Count == 1 ? "" : "s")} that {(drafts.Count == 1 ? "is" : "are")} not posted: {listed}{(drafts.Count > 10 ? $"; and {drafts.Count - 10} more" : "")}. Post or delete {(drafts.Count == 1 ? "it" : "them")}, then close the year.");
        }
    }

    // Reopening is allowed only while no later year is closed, otherwise this year's new openings would
    // no longer agree with retained earnings.
    public static async Task EnsureNoLaterCloseAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid fiscalYearId, CancellationToken ct)
    {
        // A later year counts as closed if it has the is_closed flag or a posted close. This is
        // broader than the previous-year check in EnsureCanCloseAsync. An unknown fiscalYearId
        // matches nothing and passes.
        var later = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT f.name FROM fiscal_year f
JOIN fiscal_year me ON me.id = @Id
WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND f.starts > me.ends
  AND (f.is_closed OR EXISTS (SELECT 1 FROM year_end_close y WHERE y.fiscal_year_id = f.id AND y.status = 'POSTED' AND NOT y.is_deleted))
ORDER BY f.starts LIMIT 1
""", new { Id = fiscalYearId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (later is not null)
            throw new TalroriaPostingException("YEC_LATER_CLOSED",
                $"{later} is already closed. Reverse the later year's close (and reopen it) first: a year can be reopened only while no later year is closed.");
    }

    /// <summary>
    /// Dapper fills this from the PlanAsync column aliases; the nullable branch and dimension
    /// fields stay null when the entry or document has none.
    /// </summary>
    private sealed class PlanRow
    {
        public Guid AccountId { get; set; }
        public string AccountCode { get; set; } = ""; public string AccountName { get; set; } = ""; public string Root { get; set; } = "";
        public Guid? BranchId { get; set; } public string? BranchCode { get; set; } public string? BranchName { get; set; }
        public Guid? CostCenterId { get; set; } public string? CostCenterCode { get; set; }
        public Guid? JobCenterId { get; set; } public string? JobCenterCode { get; set; }
        public Guid? ProjectCenterId { get; set; } public string? ProjectCenterCode { get; set; }
        /// <summary>
        /// Debit minus credit for the group, before rounding to LedgerDecimals in PlanAsync.
        /// </summary>
        public decimal Net { get; set; }
    }
}
