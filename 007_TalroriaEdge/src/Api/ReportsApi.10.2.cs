/*
 * Serves five report endpoints: a serial-number register, account and bank statements, a cash-flow
 * statement and VAT by counterparty. Each endpoint follows the same order. It checks the feature
 * gate, validates and normalises the query strings, resolves the company, opens one pooled
 * connection, and narrows the data to the branch codes from EffectiveBranchCodesAsync. Only then
 * does it run its SQL. The two statements run one query for the opening balance and a second for
 * the detail lines. They then put a synthetic "OB" row in front of the lines, so the running
 * balance reads on from the opening figure.
 */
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
    /// <summary>Serial register — each serial with its first inbound and last outbound document.</summary>
    public static async Task<IResult> SerialRegisterAsync(
        string? status, string? from, string? to, string? warehouse, string? search,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // This report is gated on Feature.Reports, while the statements and cash flow use
        // FancyReports and VAT uses PartyCustomerStatement.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gated) return gated;
        var statusFilter = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        // TryDate is given DateOnly.MinValue here and DateOnly.MaxValue for `to`, where the other
        // reports call TryRequiredDate.
        if (!TryDate(from, DateOnly.MinValue, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, DateOnly.MaxValue, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // The warehouse code is upper-cased to match w.code exactly. Once a warehouse is set,
        // serials with no warehouse drop out, because the LEFT JOIN gives them a null w.code.
        var warehouseFilter = string.IsNullOrWhiteSpace(warehouse) ? null : warehouse.Trim().ToUpperInvariant();
        // The search text is wrapped in % for a substring ILIKE over serial number, item code and
        // item name. Any % or _ typed by the caller also act as wildcards.
        string? searchFilter = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%";
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // When codes is null the SQL skips the branch test. When it is set, a serial passes only
        // if its warehouse belongs to one of those branches, so serials with no warehouse are
        // excluded.
        var (codes, scopeError) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (scopeError is not null) return scopeError;
        // The inbound lateral takes the earliest submitted or amended GRN/ADJ/IMR document listing
        // the serial, and the outbound lateral takes the latest SI/DN/POS one. ageDays and the
        // from/to filter both use the outbound date, then the inbound date, then updated_at. For
        // example, a serial last sold 10 days before today gives ageDays 10. Serials with no
        // documents sort last.
        const string sql = """
            SELECT su.serial_no AS "serialNo", i.code AS "itemCode", i.name AS "itemName",
                   su.status AS "status", COALESCE(w.code, '') AS "warehouseCode",
                   COALESCE(inb.doc_no, '') AS "inDocNo", COALESCE(outb.doc_no, '') AS "outDocNo",
                   (@Today::date - COALESCE(outb.doc_date, inb.doc_date, su.updated_at::date)) AS "ageDays",
                   su.warranty_end::text AS "warrantyEnd"
            FROM serial_unit su
            JOIN item i ON i.id = su.item_id
            LEFT JOIN warehouse w ON w.id = su.warehouse_id
            LEFT JOIN LATERAL (
                SELECT d.doc_no, d.doc_date FROM doc_line l JOIN doc d ON d.id = l.doc_id
                WHERE su.serial_no = ANY(l.serial_nos) AND d.company_id = @CompanyId AND d.doc_type IN ('GRN', 'ADJ', 'IMR')
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                ORDER BY d.doc_date ASC, d.doc_no ASC LIMIT 1
            ) inb ON true
            LEFT JOIN LATERAL (
                SELECT d.doc_no, d.doc_date FROM doc_line l JOIN doc d ON d.id = l.doc_id
                WHERE su.serial_no = ANY(l.serial_nos) AND d.company_id = @CompanyId AND d.doc_type IN ('SI', 'DN', 'POS')
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                ORDER BY d.doc_date DESC, d.doc_no DESC LIMIT 1
            ) outb ON true
            WHERE su.company_id = @CompanyId AND NOT su.is_deleted
              AND (@Status IS NULL OR su.status = @Status)
              AND (@Warehouse IS NULL OR w.code = @Warehouse)
              AND (@BranchCodes::text[] IS NULL
                   OR w.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@Search IS NULL OR su.serial_no ILIKE @Search OR i.code ILIKE @Search OR i.name ILIKE @Search)
              AND COALESCE(outb.doc_date, inb.doc_date, su.updated_at::date) BETWEEN @From::date AND @To::date
            ORDER BY COALESCE(outb.doc_date, inb.doc_date) DESC NULLS LAST, su.serial_no
            """;
        // From and To are sent as ISO strings and cast with ::date in SQL.
        var rows = await conn.QueryAsync(sql, new
        {
            CompanyId = companyId, Status = statusFilter, Warehouse = warehouseFilter, Search = searchFilter,
            From = Iso(fromDate), To = Iso(toDate), BranchCodes = codes,
            Today = (await LocalTodayAsync(db, scope, ct)).ToDateTime(TimeOnly.MinValue),
        }, cancellationToken: ct);
        return Results.Ok(new { data = ReportRows(rows) });
    }

    /// <summary>Account statement — debit/credit lines with a running balance from a
    /// computed opening balance.</summary>
    public static async Task<IResult> AccountStatementAsync(
        string? account, string? from, string? to,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Account and both dates are required here; a blank value gives a Validation error rather
        // than an empty list.
        if (ApiErrors.FeatureGate(ent, Feature.FancyReports) is { } gated) return gated;
        if (string.IsNullOrWhiteSpace(account)) return ApiErrors.Validation("account is required.");
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // The code is upper-cased and the SQL compares it with UPPER(a.code), so the account match
        // ignores case.
        var accountCode = account.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchScope.Error is not null) return branchScope.Error;
        // The opening balance is the net debit minus credit of every entry dated before `from`,
        // under the same account and branch filters as the detail query. With no such entries,
        // COALESCE makes it 0.
        const string openingSql = """
            SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date < @From::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """;
        var opening = await conn.ExecuteScalarAsync<decimal>(openingSql,
            new { CompanyId = companyId, Account = accountCode, From = Iso(fromDate), BranchCodes = branchScope.Codes }, cancellationToken: ct);
        // The running balance is the opening plus a cumulative window sum. The window keeps the
        // default frame, so rows tied on every ORDER BY key would share one balance; row_version
        // narrows those ties. For example, opening 100 followed by a debit of 50 and then a credit
        // of 30 gives balances of 150 and 120.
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
        // Dapper's dynamic rows are cast to dictionaries and copied. That puts them in the same
        // list type as the synthetic opening row.
        var data = rows.Cast<IDictionary<string, object?>>().ToList();
        var result = new List<Dictionary<string, object?>>
        {
            new()
            {
                // A positive opening is shown as a debit and a negative one as a credit of its
                // size. For example, an opening of -40 gives debit 0, credit 40 and balance -40.
                ["date"] = Iso(fromDate), ["docNo"] = "OB", ["docType"] = "", ["partyName"] = "",
                ["narration"] = "Opening balance",
                ["debit"] = opening > 0 ? opening : 0m, ["credit"] = opening < 0 ? -opening : 0m,
                ["balance"] = opening,
            },
        };
        result.AddRange(data.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value)));
        return Results.Ok(new { data = result });
    }

    /// <summary>Bank statement — the bank-account lines for a date range, running balance
    /// from a computed opening balance. Each line carries its cheque/payment reference and
    /// whether it is reconciled, so the cashier can see at a glance what is left to tick off.</summary>
    public static async Task<IResult> BankStatementAsync(
        string? account, string? from, string? to, string? reconciled,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.FancyReports) is { } gated) return gated;
        if (string.IsNullOrWhiteSpace(account)) return ApiErrors.Validation("account is required.");
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var accountCode = account.Trim().ToUpperInvariant();
        // reconciled is optional; when given, it must be YES or NO after trimming and
        // upper-casing.
        var reconciledFilter = string.IsNullOrWhiteSpace(reconciled) ? null : reconciled.Trim().ToUpperInvariant();
        if (reconciledFilter is not null && reconciledFilter is not ("YES" or "NO"))
            return ApiErrors.Validation("reconciled must be YES or NO.");
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchScope.Error is not null) return branchScope.Error;
        // This is the same opening-balance query as the account statement: net movement on the
        // account before `from`, within the branch scope.
        const string openingSql = """
            SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date < @From::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """;
        var opening = await conn.ExecuteScalarAsync<decimal>(openingSql,
            new { CompanyId = companyId, Account = accountCode, From = Iso(fromDate), BranchCodes = branchScope.Codes }, cancellationToken: ct);
        // The reconciled filter sits in the outer query, after the window sum has run over every
        // line in the range. So with reconciled=NO, each unreconciled line's balance still counts
        // the reconciled lines before it. A line is YES when a non-deleted bank_recon_entry points
        // at it. The reference is the document's first non-null payment ref by row_version.
        // sort_date and sort_entry exist only to order the outer result.
        const string sql = """
            SELECT s."date", s."docNo", s."reference", s."narration", s."debit", s."credit", s."balance", s."reconciled"
            FROM (
            SELECT d.doc_date AS sort_date, g.entry_no AS sort_entry, d.doc_date::text AS "date", d.doc_no AS "docNo",
                   COALESCE(ref.ref_no, '') AS "reference", COALESCE(g.narration, '') AS "narration",
                   g.debit AS "debit", g.credit AS "credit",
                   @Opening + SUM(g.debit - g.credit) OVER (
                       ORDER BY d.doc_date, d.doc_no, g.entry_no, g.row_version
                   ) AS "balance",
                   CASE WHEN br.gl_entry_id IS NOT NULL THEN 'YES' ELSE 'NO' END AS "reconciled"
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            LEFT JOIN bank_recon_entry br ON br.gl_entry_id = g.id AND NOT br.is_deleted
            LEFT JOIN LATERAL (
                SELECT pay.ref_no FROM doc_payment pay
                WHERE pay.doc_id = d.id AND NOT pay.is_deleted AND pay.ref_no IS NOT NULL
                ORDER BY pay.row_version LIMIT 1
            ) ref ON true
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ) s
            WHERE (@Reconciled IS NULL
                   OR (@Reconciled = 'YES' AND s."reconciled" = 'YES')
                   OR (@Reconciled = 'NO' AND s."reconciled" = 'NO'))
            ORDER BY s.sort_date, s."docNo", s.sort_entry
            """;
        var rows = await conn.QueryAsync(sql, new
        {
            CompanyId = companyId, Account = accountCode, From = Iso(fromDate), To = Iso(toDate),
            Opening = opening, Reconciled = reconciledFilter, BranchCodes = branchScope.Codes,
        }, cancellationToken: ct);
        var data = rows.Cast<IDictionary<string, object?>>().ToList();
        var result = new List<Dictionary<string, object?>>
        {
            new()
            {
                // The opening row is always present, even when the reconciled filter is set, and
                // its reconciled value is left blank.
                ["date"] = Iso(fromDate), ["docNo"] = "OB", ["reference"] = "", ["narration"] = "Opening balance",
                ["debit"] = opening > 0 ? opening : 0m, ["credit"] = opening < 0 ? -opening : 0m,
                ["balance"] = opening, ["reconciled"] = "",
            },
        };
        result.AddRange(data.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value)));
        return Results.Ok(new { data = result });
    }

    /// <summary>Cash-flow statement (indirect method): signed deltas per account type and
    /// root, with the cash/bank delta as the proof residual.</summary>
    public static async Task<IResult> CashFlowReportAsync(
        string? from, string? to, string? method,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.FancyReports) is { } gated) return gated;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchScope.Error is not null) return branchScope.Error;
        // This sums debit minus credit per account type and root, for submitted or amended
        // documents in the range only. A null account_type is reported as 'Other'.
        const string sql = """
            SELECT COALESCE(a.account_type, 'Other') AS AccountType, a.root AS Root,
                   SUM(g.debit - g.credit) AS Delta
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY a.account_type, a.root
            """;
        // Dapper fills the value tuple by column position, so the SELECT must keep the order
        // AccountType, Root, Delta.
        var rows = await conn.QueryAsync<(string AccountType, string? Root, decimal Delta)>(sql,
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branchScope.Codes }, cancellationToken: ct);
        var movements = rows.Select(r => new CashFlowBuilder.Movement(r.AccountType, r.Root, r.Delta)).ToList();
        // The actual cash movement is the combined delta of the Cash and Bank rows. It is handed
        // to the builder so the indirect result can be checked against it.
        var actualCashDelta = movements.Where(m => m.AccountType is "Cash" or "Bank").Sum(m => m.Delta);
        var result = CashFlowBuilder.Build(movements, actualCashDelta);
        var lines = new List<Dictionary<string, object?>>();
        // The builder's detail lines come first, followed by the three section totals and the two
        // summary figures.
        foreach (var l in result.Lines)
            lines.Add(new() { ["section"] = l.Section, ["line"] = l.Label, ["amount"] = l.Amount });
        lines.Add(new() { ["section"] = "Operating", ["line"] = "Net cash from operating activities", ["amount"] = result.CashFromOperations });
        lines.Add(new() { ["section"] = "Investing", ["line"] = "Net cash from investing activities", ["amount"] = result.CashFromInvesting });
        lines.Add(new() { ["section"] = "Financing", ["line"] = "Net cash from financing activities", ["amount"] = result.CashFromFinancing });
        lines.Add(new() { ["section"] = "Summary", ["line"] = "Net change in cash", ["amount"] = result.NetChangeInCash });
        lines.Add(new() { ["section"] = "Summary", ["line"] = "Actual cash movement (Cash + Bank)", ["amount"] = result.ActualCashDelta });
        // Asking for the direct method only adds a note row at the top, with a null amount; the
        // figures are still the indirect ones.
        if (string.Equals(method, "direct", StringComparison.OrdinalIgnoreCase))
            lines.Insert(0, new() { ["section"] = "Note", ["line"] = "Direct-method cash flow needs receipts/payments tagged separately from accrual postings — not tracked yet. Showing indirect method.", ["amount"] = null });
        // proof is "OK" only when the builder's residual is exactly zero; any other value reports
        // MISMATCH together with the residual.
        return Results.Ok(new { data = lines, proof = result.Residual == 0 ? "OK" : "MISMATCH", residual = result.Residual });
    }

    /// <summary>VAT return by counterparty for one direction (OUTPUT or INPUT), grouped by
    /// party and VAT box.</summary>
    public static async Task<IResult> VatByPartyAsync(
        string? from, string? to, string? direction,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PartyCustomerStatement) is { } gated) return gated;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // direction defaults to OUTPUT when blank; otherwise it is trimmed, upper-cased and must
        // then be OUTPUT or INPUT.
        var dir = string.IsNullOrWhiteSpace(direction) ? "OUTPUT" : direction.Trim().ToUpperInvariant();
        if (dir is not ("OUTPUT" or "INPUT")) return ApiErrors.Validation("direction must be OUTPUT or INPUT.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branchScope = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchScope.Error is not null) return branchScope.Error;
        // Entries are grouped by party name, TRN and VAT201 box. COUNT(DISTINCT doc_id) counts a
        // document once, even when it has several VAT entries in the same box. Documents without a
        // party fall into one group with an empty name and TRN.
        const string sql = """
            SELECT COALESCE(p.name, '') AS "partyName", COALESCE(p.trn, '') AS "partyTrn",
                   v.vat201_box AS "box", COUNT(DISTINCT v.doc_id) AS "docCount",
                   SUM(v.taxable) AS "taxable", SUM(v.vat) AS "vat"
            FROM vat_entry v JOIN doc d ON d.id = v.doc_id LEFT JOIN party p ON p.id = d.party_id
            WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND v.direction = @Direction
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY p.name, p.trn, v.vat201_box
            ORDER BY v.vat201_box, p.name
            """;
        var rows = await conn.QueryAsync(sql,
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), Direction = dir, BranchCodes = branchScope.Codes }, cancellationToken: ct);
        return Results.Ok(new { data = ReportRows(rows) });
    }
}
