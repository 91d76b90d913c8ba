/*
 * Serves three report endpoints that share one flow: check the feature entitlement, validate the
 * query strings, resolve the company from the request scope, open a pooled Npgsql connection, and
 * get the caller's effective branch codes before querying with Dapper. A non-null denial from the
 * branch lookup ends the request before any query runs. A null branch array reaches SQL as "no
 * branch filter". The bank statement seeds a running-balance window with an opening sum. The cash
 * flow report groups ledger movements for CashFlowBuilder and checks them against Cash and Bank
 * balances. The VAT report totals VAT entries by party and return box.
 */
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    /// <summary>
    /// Gets the statement in two queries: first the opening balance, then the dated rows. The
    /// opening value is bound into the second query so every running balance starts from it.
    /// </summary>
    public static async Task<IResult> BankStatementAsync(
        string? account, string? from, string? to, string? reconciled,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ErpCore) is { } reportDenied) return reportDenied;
        if (string.IsNullOrWhiteSpace(account)) return ApiErrors.Validation("account is required.");
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Trimmed and upper-cased to match UPPER(a.code) in SQL, so " acc1 " and "ACC1" select the
        // same account.
        var accountCode = account.Trim().ToUpperInvariant();
        // A blank value means no reconciliation filter. Any other value is normalized, so "yes"
        // becomes YES and anything other than YES or NO is rejected on the next line.
        var reconciledFilter = string.IsNullOrWhiteSpace(reconciled) ? null : reconciled.Trim().ToUpperInvariant();
        if (reconciledFilter is not (null or "YES" or "NO")) return ApiErrors.Validation("reconciled must be YES or NO.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // branchCodes flows into every query as a text array; when it is null, all of the
        // company's branches are included.
        var (branchCodes, denied) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null) return denied;

        // Sums debit minus credit for entries dated strictly before From, so a debit balance is
        // positive and an account with no earlier entries gives 0 through COALESCE. The reconciled
        // filter is not applied here, so the opening covers all earlier entries.
        const string openingSql = """
            SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g
            JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND UPPER(a.code) = @Account
              AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date < @From::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """;
        var opening = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(openingSql,
            new { CompanyId = companyId, Account = accountCode, From = Iso(fromDate), BranchCodes = branchCodes }, cancellationToken: ct));

        // The window adds each row's debit minus credit to @Opening in date, doc number, entry
        // number and row_version order. For example, an opening of 500 followed by a debit of 200
        // and a credit of 50 gives balances of 700 and then 650. The window runs over every line
        // before the reconciled filter is applied outside it, so a filtered list still shows the
        // account's balance. The lateral join takes one non-null payment reference per document,
        // the one with the lowest row_version, so a document with several payments is not repeated.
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

        // The non-generic QueryAsync yields Dapper rows that implement IDictionary, which allows
        // the cast. The column aliases in the SQL become the JSON keys.
        var rows = (await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Account = accountCode,
            From = Iso(fromDate),
            To = Iso(toDate),
            Opening = opening,
            Reconciled = reconciledFilter,
            BranchCodes = branchCodes,
        }, cancellationToken: ct))).Cast<IDictionary<string, object?>>().ToList();

        // A synthetic opening row always comes first, dated at From. A positive opening is shown
        // as a debit and a negative one as a credit of its absolute value, so -300 gives debit 0,
        // credit 300 and balance -300.
        var response = new List<Dictionary<string, object?>>
        {
            new()
            {
                ["date"] = Iso(fromDate),
                ["docNo"] = "OB",
                ["reference"] = "",
                ["narration"] = "Opening balance",
                ["debit"] = opening > 0 ? opening : 0m,
                ["credit"] = opening < 0 ? -opening : 0m,
                ["balance"] = opening,
                ["reconciled"] = "",
            },
        };
        // Each Dapper row is copied into a plain Dictionary so that the list holds one element
        // type alongside the opening row.
        response.AddRange(rows.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value)));
        return Results.Ok(new { rows = response });
    }

    /// <summary>
    /// Names that are empty or already contain a space are returned unchanged. Otherwise a space is
    /// inserted before each capital that follows a lowercase letter or digit, the first character
    /// is upper-cased and the rest lower-cased, so "FixedAsset" becomes "Fixed asset" and
    /// "AccumDep" becomes "Accum dep".
    /// </summary>
    internal static string SpellOut(string name) =>
        name.Length == 0 || name.Contains(' ') ? name
        : char.ToUpperInvariant(Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ")[0])
          + Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ")[1..].ToLowerInvariant();

    /// <summary>Spells out the camel-cased account type in a "Change in …" label.</summary>
    private static string HumanCashFlowLabel(string label) =>
        label.StartsWith("Change in ", StringComparison.Ordinal) ? "Change in " + SpellOut(label["Change in ".Length..]) : label;

    /// <summary>
    /// Builds the indirect-method statement from per-account-type movements in the period. It then
    /// compares the predicted closing cash with the actual Cash and Bank balances.
    /// </summary>
    public static async Task<IResult> CashFlowReportAsync(
        string? from, string? to, string? method,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ErpCore) is { } reportDenied) return reportDenied;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, denied) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null) return denied;

        // card_clearing picks non-Cash accounts that are not linked to a bank account and that
        // either are used only by CARD payment modes, or are mapped by an enabled merchant-fees
        // profile whose clearing mode is CLEARING (the default when missing). Their movements are
        // shown under one card-settlement label. Only SUBMITTED or AMENDED documents in the range
        // count, and opening documents are left out.
        const string movementSql = """
            WITH card_clearing AS (SELECT ca.id
            FROM account ca
            WHERE ca.company_id = @CompanyId AND NOT ca.is_deleted
              AND ca.account_type IS DISTINCT FROM 'Cash'
              AND NOT EXISTS (SELECT 1 FROM bank_account ba WHERE ba.company_id = ca.company_id AND ba.gl_account_id = ca.id AND NOT ba.is_deleted)
              AND (
                    (EXISTS (SELECT 1 FROM payment_mode pm WHERE pm.company_id = ca.company_id AND pm.account_id = ca.id AND pm.kind = 'CARD' AND NOT pm.is_deleted)
                     AND NOT EXISTS (SELECT 1 FROM payment_mode om WHERE om.company_id = ca.company_id AND om.account_id = ca.id AND om.kind <> 'CARD' AND NOT om.is_deleted))
                 OR EXISTS (
                    SELECT 1 FROM app_setting cfs
                    CROSS JOIN LATERAL jsonb_array_elements(COALESCE(cfs.value->'profiles', '[]'::jsonb)) cpr
                    CROSS JOIN LATERAL jsonb_array_elements_text(COALESCE(cpr->'modeCodes', '[]'::jsonb)) cmc
                    JOIN payment_mode cpm ON cpm.company_id = cfs.company_id AND upper(cpm.code) = upper(cmc) AND NOT cpm.is_deleted
                    WHERE cfs.company_id = ca.company_id AND cfs.key = 'payments.merchantFees' AND NOT cfs.is_deleted AND (cfs.value->>'enabled') = 'true'
                      AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = ca.id)))
            SELECT CASE WHEN cc.id IS NOT NULL THEN 'Card payments awaiting settlement'
                        -- fixed-asset disposals are tagged so the statement can show cost, accumulated depreciation, gain and proceeds apart (D3)
                        WHEN d.doc_type = 'ASD' AND a.account_type IN ('FixedAsset', 'AccumDep', 'AssetDisposalGainLoss') THEN 'Disposal:' || a.account_type
                        ELSE COALESCE(a.account_type, 'Other') END AS AccountType, a.root AS Root,
                   SUM(g.debit - g.credit) AS Delta
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            LEFT JOIN card_clearing cc ON cc.id = a.id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date BETWEEN @From::date AND @To::date
              -- the year-end closing voucher and brought-forward fixed assets move no cash and are not activity of the period
              AND d.doc_type NOT IN ('YEC', 'AOB')
              AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))   -- an Opening Balances journal / opening stock is OPENING, as on every other statement
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            GROUP BY 1, 2
            """;
        // Closing sums all Cash and Bank entries up to To. Opening is the part dated before From
        // plus opening-type documents of any date, which matches their exclusion from movements.
        // For example, 1000 before the range, a 200 opening journal inside it and 300 of other
        // in-range entries give Opening 1200 and Closing 1500. Card-clearing accounts are left out
        // of both sums.
        const string cashSql = """
            WITH card_clearing AS (SELECT ca.id
            FROM account ca
            WHERE ca.company_id = @CompanyId AND NOT ca.is_deleted
              AND ca.account_type IS DISTINCT FROM 'Cash'
              AND NOT EXISTS (SELECT 1 FROM bank_account ba WHERE ba.company_id = ca.company_id AND ba.gl_account_id = ca.id AND NOT ba.is_deleted)
              AND (
                    (EXISTS (SELECT 1 FROM payment_mode pm WHERE pm.company_id = ca.company_id AND pm.account_id = ca.id AND pm.kind = 'CARD' AND NOT pm.is_deleted)
                     AND NOT EXISTS (SELECT 1 FROM payment_mode om WHERE om.company_id = ca.company_id AND om.account_id = ca.id AND om.kind <> 'CARD' AND NOT om.is_deleted))
                 OR EXISTS (
                    SELECT 1 FROM app_setting cfs
                    CROSS JOIN LATERAL jsonb_array_elements(COALESCE(cfs.value->'profiles', '[]'::jsonb)) cpr
                    CROSS JOIN LATERAL jsonb_array_elements_text(COALESCE(cpr->'modeCodes', '[]'::jsonb)) cmc
                    JOIN payment_mode cpm ON cpm.company_id = cfs.company_id AND upper(cpm.code) = upper(cmc) AND NOT cpm.is_deleted
                    WHERE cfs.company_id = ca.company_id AND cfs.key = 'payments.merchantFees' AND NOT cfs.is_deleted AND (cfs.value->>'enabled') = 'true'
                      AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = ca.id)))
            SELECT COALESCE(SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END), 0) AS Opening,
                   COALESCE(SUM(g.debit - g.credit), 0) AS Closing
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
              AND a.account_type IN ('Cash', 'Bank') AND a.id NOT IN (SELECT id FROM card_clearing)
              AND d.doc_date <= @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """;

        // Dapper fills the value tuple by column position, so the SELECT order must stay
        // AccountType, Root, Delta.
        var movementRows = await conn.QueryAsync<(string AccountType, string Root, decimal Delta)>(
            new CommandDefinition(movementSql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branchCodes }, cancellationToken: ct));
        var cash = await conn.QuerySingleAsync<(decimal Opening, decimal Closing)>(
            new CommandDefinition(cashSql, new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branchCodes }, cancellationToken: ct));
        var movements = movementRows.Select(r => new CashFlowBuilder.Movement(r.AccountType, r.Root, r.Delta)).ToList();
        // Only rows labelled exactly Cash or Bank count as actual cash. Card-clearing and
        // disposal-tagged rows carry other labels and fall outside this sum.
        var actualCashDelta = movements.Where(m => m.AccountType is "Cash" or "Bank").Sum(m => m.Delta);
        var built = CashFlowBuilder.Build(movements, actualCashDelta);

        var lines = new List<Dictionary<string, object?>>();
        // Builder labels of the form "Change in X" get X spelled out. Other labels pass through
        // unchanged.
        foreach (var l in built.Lines)
            lines.Add(new() { ["section"] = l.Section, ["line"] = HumanCashFlowLabel(l.Label), ["amount"] = l.Amount });
        // Section totals and summary lines follow the detail lines in this fixed order.
        lines.Add(new() { ["section"] = "Operating", ["line"] = "Net cash from operating activities", ["amount"] = built.CashFromOperations });
        lines.Add(new() { ["section"] = "Investing", ["line"] = "Net cash from investing activities", ["amount"] = built.CashFromInvesting });
        lines.Add(new() { ["section"] = "Financing", ["line"] = "Net cash from financing activities", ["amount"] = built.CashFromFinancing });
        lines.Add(new() { ["section"] = "Summary", ["line"] = "Net change in cash", ["amount"] = built.NetChangeInCash });
        lines.Add(new() { ["section"] = "Summary", ["line"] = "Actual cash movement (Cash + Bank)", ["amount"] = built.ActualCashDelta });
        lines.Add(new() { ["section"] = "Summary", ["line"] = "Opening cash (Cash + Bank)", ["amount"] = cash.Opening });
        lines.Add(new() { ["section"] = "Summary", ["line"] = "Closing cash (Cash + Bank)", ["amount"] = cash.Closing });

        // Any method other than "direct" is ignored. For "direct", a note with a null amount is
        // placed first and the figures stay indirect.
        if (string.Equals(method, "direct", StringComparison.OrdinalIgnoreCase))
            lines.Insert(0, new() { ["section"] = "Note", ["line"] = "Direct-method cash flow needs receipts/payments tagged separately from accrual postings — not tracked yet. Showing indirect method.", ["amount"] = null });

        // tie-out: closing cash = opening cash + net change in cash
        var predicted = cash.Opening + built.NetChangeInCash;
        // With Opening 1200, net change 300 and Closing 1500, predicted is 1500 and mismatch is 0.
        var mismatch = cash.Closing - predicted;
        // A non-zero residual from the builder takes precedence. Only when that residual is zero
        // does the cash mismatch decide, and tieOut is OK only when the chosen value is exactly
        // zero.
        var residual = built.Residual != 0 ? built.Residual : mismatch;
        return Results.Ok(new { rows = lines, tieOut = residual == 0 ? "OK" : "MISMATCH", residual });
    }

    /// <summary>
    /// Totals VAT entries of one direction by party and return box for documents in the date range.
    /// </summary>
    public static async Task<IResult> VatByPartyAsync(
        string? from, string? to, string? direction,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingVat) is { } reportDenied) return reportDenied;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // A blank direction defaults to OUTPUT. Other values are upper-cased, so "input" is
        // accepted.
        var dir = string.IsNullOrWhiteSpace(direction) ? "OUTPUT" : direction.Trim().ToUpperInvariant();
        if (dir is not ("OUTPUT" or "INPUT")) return ApiErrors.Validation("direction must be OUTPUT or INPUT.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, denied) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null) return denied;
        // The LEFT JOIN keeps documents without a party, grouping them under an empty name and
        // TRN. COUNT DISTINCT counts a document with several entries in one box once, but a
        // document spanning two boxes is counted in each. Parties that share a name and TRN fall
        // into one group.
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
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = Iso(fromDate),
            To = Iso(toDate),
            Direction = dir,
            BranchCodes = branchCodes,
        }, cancellationToken: ct));
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
