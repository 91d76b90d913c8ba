using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    // Overpaid parties — one row per customer (AR) or supplier (AP) that either has invoices settled beyond
    // their value or holds an unallocated advance. Each row carries both amounts and their total, largest first.
    public static async Task<IResult> OverpaidAsync(string kind, IEntitlements? ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every report endpoint checks the Reports entitlement before reading input or opening a
        // connection. That way an unlicensed caller gets the gate result even when the other
        // arguments are invalid.
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // Trimming and upper-casing lets " ar " or "ap" match. Any other value, including null,
        // falls through to the validation error at the end of the method.
        var k = kind?.Trim().ToUpperInvariant();
        if (k is "AR" or "AP")
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The null branch argument means this endpoint never narrows scope itself. It relies
            // only on the caller's effective branches. A null list makes every @BranchCodes IS
            // NULL test pass, so all branches of the company are included.
            var (branchCodes, branchProblem) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
            if (branchProblem is not null) return branchProblem;

            // Per-invoice over-settled: the invoice balance (its own postings on the party control account minus
            // what was settled against it) has gone negative — more settled against it than it invoiced.
            // -outstanding is the overpayment, summed per party.
            //
            // "Unallocated receipts/payments" is NOT invoice over-settlement, and must not be computed as
            // invoice-balance < 0 either. It is read from its own accounts: account_type 'CustomerAdvance' /
            // 'SupplierAdvance'. A positive balance there on a submitted/amended doc is value received or paid
            // with no document backing it: customer advance (CR−DR > 0) / supplier advance (DR−CR > 0).
            // Keyed by account_type, never the account name.
            string sql = k == "AR"
                ? """
                WITH over_settled AS (
                    SELECT t.party_id, SUM(-t.outstanding) AS amount
                    FROM (
                        SELECT d.id, d.party_id,
                               COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
                                   SELECT SUM(g.credit - g.debit)
                                   FROM gl_entry g JOIN account a ON a.id = g.account_id
                                   WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable'
                                     AND NOT g.is_deleted), 0) AS outstanding
                        FROM doc d
                        WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.party_id IS NOT NULL
                          AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                          AND (@BranchCodes::text[] IS NULL
                               OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                    ) t
                    WHERE t.outstanding < -0.005
                    GROUP BY t.party_id
                ),
                unallocated AS (
                    SELECT g.party_id, SUM(g.credit - g.debit) AS amount
                    FROM gl_entry g
                    JOIN account a ON a.id = g.account_id
                    JOIN doc d ON d.id = g.doc_id
                    WHERE g.company_id = @CompanyId AND a.account_type = 'CustomerAdvance'
                      AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT g.is_deleted AND NOT d.is_deleted
                      AND (@BranchCodes::text[] IS NULL
                           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                    GROUP BY g.party_id
                    HAVING SUM(g.credit - g.debit) > 0.005
                )
                SELECT p.id AS "partyId", p.code AS "partyCode", p.name AS "partyName",
                       COALESCE(o.amount, 0) AS "invoiceOverSettled",
                       COALESCE(u.amount, 0) AS "unallocatedReceipt",
                       COALESCE(o.amount, 0) + COALESCE(u.amount, 0) AS "total"
                FROM party p
                LEFT JOIN over_settled o ON o.party_id = p.id
                LEFT JOIN unallocated u ON u.party_id = p.id
                WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind = 'CUSTOMER'
                  AND (o.party_id IS NOT NULL OR u.party_id IS NOT NULL)
                ORDER BY "total" DESC
                """
                : """
                WITH over_settled AS (
                    SELECT t.party_id, SUM(-t.outstanding) AS amount
                    FROM (
                        SELECT d.id, d.party_id,
                               COALESCE((SELECT SUM(g0.credit - g0.debit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Payable' AND NOT g0.is_deleted), 0) - COALESCE((
                                   SELECT SUM(g.debit - g.credit)
                                   FROM gl_entry g JOIN account a ON a.id = g.account_id
                                   WHERE g.against_doc_id = d.id AND a.account_type = 'Payable'
                                     AND NOT g.is_deleted), 0) AS outstanding
                        FROM doc d
                        WHERE d.company_id = @CompanyId AND d.doc_type = 'PI' AND d.party_id IS NOT NULL
                          AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                          AND (@BranchCodes::text[] IS NULL
                               OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                    ) t
                    WHERE t.outstanding < -0.005
                    GROUP BY t.party_id
                ),
                unallocated AS (
                    SELECT g.party_id, SUM(g.debit - g.credit) AS amount
                    FROM gl_entry g
                    JOIN account a ON a.id = g.account_id
                    JOIN doc d ON d.id = g.doc_id
                    WHERE g.company_id = @CompanyId AND a.account_type = 'SupplierAdvance'
                      AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT g.is_deleted AND NOT d.is_deleted
                      AND (@BranchCodes::text[] IS NULL
                           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                    GROUP BY g.party_id
                    HAVING SUM(g.debit - g.credit) > 0.005
                )
                SELECT p.id AS "partyId", p.code AS "partyCode", p.name AS "partyName",
                       COALESCE(o.amount, 0) AS "invoiceOverSettled",
                       COALESCE(u.amount, 0) AS "unallocatedReceipt",
                       COALESCE(o.amount, 0) + COALESCE(u.amount, 0) AS "total"
                FROM party p
                LEFT JOIN over_settled o ON o.party_id = p.id
                LEFT JOIN unallocated u ON u.party_id = p.id
                WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind = 'SUPPLIER'
                  AND (o.party_id IS NOT NULL OR u.party_id IS NOT NULL)
                ORDER BY "total" DESC
                """;
            // Both branches return the same column names, so one result shape serves AR and AP.
            // For AP, "unallocatedReceipt" holds the supplier advance paid out. A party appears
            // when either amount is present, and the missing side reads as 0.
            var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, BranchCodes = branchCodes }, cancellationToken: ct));
            // The rows are wrapped in a data envelope through ReportRows, matching the other list
            // endpoints.
            return Results.Ok(new { data = ReportRows(rows) });
        }

        return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
    }

    // Party balance summary — one row per non-deleted party of the given kind with a non-zero balance
    // (signed debit minus credit on the Receivable/Payable account), credit_limit, last invoice date and
    // last payment/receipt date, plus the party's salesman. salesman narrows to one salesman by code.
    // A party with no salesman surfaces with salesmanCode/salesmanName empty when no salesman filter is
    // given. Sorted by |balance| descending.
    public static async Task<IResult> PartyBalanceSummaryAsync(string kind, string? salesman, IEntitlements? ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // The value is normalised the same way as in the other report endpoints, so a null or
        // unknown kind is rejected before any database work.
        var k = kind?.Trim().ToUpperInvariant();
        string partyKind;
        string accountType;
        string invoiceType;
        string paymentType;
        if (k is "AR" or "AP")
        {
            // All four derived values come from the two fixed literals chosen here. That is why
            // they can be spliced directly into the SQL text below, while the caller-supplied
            // salesman stays a bound parameter.
            partyKind = k == "AR" ? "CUSTOMER" : "SUPPLIER";
            accountType = k == "AR" ? "Receivable" : "Payable";
            invoiceType = k == "AR" ? "SI" : "PI";
            paymentType = k == "AR" ? "RV" : "PV";
        }
        else
        {
            return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
        }

        // Salesman filter: a code only — matched against the employee code, never the name.
        // Uppercased and compared with the uppercased code. null/empty ⇒ every salesman.
        var salesmanFilter = string.IsNullOrWhiteSpace(salesman) ? null : salesman.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null branch argument means only the caller's own scope applies. The branch filter in
        // the SQL below restricts the balance postings only. The last invoice and last payment
        // dates are read across all branches.
        var (branchCodes, branchProblem) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchProblem is not null) return branchProblem;

        // Balance = SUM over every non-deleted GL entry on the party's account type of (debit − credit),
        // counting only SUBMITTED/AMENDED documents — drafts/cancelled are excluded.
        // When the caller is scoped to specific branches, a balance counts only postings inside those branches.
        // Last invoice/payment dates are per-party; payment is the cash-register doc type.
        var sql = $"""
            SELECT p.id AS "partyId", p.code AS "partyCode", p.name AS "partyName",
                   COALESCE(bal.balance, 0) AS "balance",
                   COALESCE(p.credit_limit, 0) AS "creditLimit",
                   li.lastInvoiceDate AS "lastInvoiceDate", lp.lastPaymentDate AS "lastPaymentDate",
                   COALESCE(sm.code, '') AS "salesmanCode", COALESCE(sm.name, '') AS "salesmanName"
            FROM party p
            LEFT JOIN employee sm ON sm.id = p.salesman_id AND NOT sm.is_deleted
            LEFT JOIN LATERAL (
                SELECT SUM(g.debit - g.credit) AS balance
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id
                JOIN doc d ON d.id = g.doc_id
                WHERE g.party_id = p.id AND a.account_type = '{accountType}'
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT g.is_deleted AND NOT d.is_deleted
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            ) bal ON TRUE
            LEFT JOIN LATERAL (
                SELECT MAX(d.doc_date)::text AS lastInvoiceDate FROM doc d
                WHERE d.party_id = p.id AND d.doc_type = '{invoiceType}'
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ) li ON TRUE
            LEFT JOIN LATERAL (
                SELECT MAX(d.doc_date)::text AS lastPaymentDate FROM doc d
                WHERE d.party_id = p.id AND d.doc_type = '{paymentType}'
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ) lp ON TRUE
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind = @PartyKind
              AND (@Salesman IS NULL OR UPPER(sm.code) = @Salesman)
              AND ABS(COALESCE(bal.balance, 0)) > 0.005
            ORDER BY ABS(COALESCE(bal.balance, 0)) DESC
            """;
        // Because the salesman test sits in the WHERE clause after a LEFT JOIN, a party with no
        // salesman, or one whose salesman is deleted, has a NULL sm.code. Such a party is dropped
        // whenever a salesman filter is given, and kept with empty code and name when none is.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId, PartyKind = partyKind, Salesman = salesmanFilter, BranchCodes = branchCodes }, cancellationToken: ct));
        return Results.Ok(new { data = ReportRows(rows) });
    }

    // Control account by party. Takes a control account code (e.g. 1410) and as-of date;
    // returns the balance per party on that account (submitted/amended docs up to as-of, by document date).
    // The TOTAL (account-level sum) is computed separately, so GL entries with no party show up as a
    // difference between the total and the party rows. Non-party-scoped control accounts (e.g. inventory,
    // output tax) have no per-party breakdown, so they're returned with no rows and a zero total —
    // `partyScopedChecked=false` distinguishes that from a genuine divergence.
    public static async Task<IResult> ControlAccountPartiesAsync(
        string accountCode, string? asOf, string? branch, IEntitlements? ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // A null or whitespace-only code gets a validation error, not a not-found error.
        var code = accountCode?.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            return ApiErrors.Validation("accountCode is required.");
        }

        // The company's local date is fetched before parsing, because TryDate takes it as the
        // value to use when asOf is omitted.
        var today = await LocalTodayAsync(db, scope, ct);
        if (!TryDate(asOf, today, out var asOfDate))
        {
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Here the request's branch is passed through. If the resolver reports a problem, the
        // method returns before any query runs.
        var (branchCodes, branchProblem) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (branchProblem is not null) return branchProblem;

        var account = await conn.QuerySingleOrDefaultAsync<ControlAccountRow>(new CommandDefinition(
            "SELECT id AS Id, code AS Code, name AS Name, account_type AS AccountType\r\n" +
            "FROM account\r\n" +
            "WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted AND NOT is_group",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        // The lookup excludes group accounts and deleted accounts, so a code that names a group
        // header is reported as not found. QuerySingleOrDefault would throw if more than one live
        // account shared the code.
        if (account is null) return ApiErrors.NotFound($"Account '{code}' not found.");

        // A NULL account_type becomes an empty string, which is never in the party-scoped set, so
        // the account takes the not-applicable path.
        var accountType = account.AccountType ?? "";
        if (!PartyScopedControlAccountTypes.Contains(accountType))
        {
            // Non-party-scoped control account: no per-party register by design. Flag that the per-party
            // check doesn't apply here, so such an account is NOT surfaced as a divergence.
            return Results.Ok(new ControlAccountPartiesDto(account.Code, account.Name, accountType,
                Iso(asOfDate), Applicable: false,
                Rows: new List<ControlAccountPartyRowDto>(), Total: 0m));
        }

        // Both the party query and the total query share these parameters, so the two figures
        // always cover the same account, as-of date and branch set. A gap between AccountTotal and
        // the sum of the rows can then only come from postings with no party, or from parties
        // dropped by the deleted or other-company join. For example, rows of 700 and 300 against a
        // total of 1,150 leaves 150 posted with no party.
        var pars = new { CompanyId = companyId, AccountId = account.Id, AsOf = Iso(asOfDate), BranchCodes = branchCodes };
        // Parties whose balance nets to within 0.005 of zero are left out by the HAVING clause.
        // Their residue still counts in AccountTotal, so a reconciling reader should allow for
        // sub-cent differences.
        var rows = (await conn.QueryAsync<ControlAccountPartyRowDto>(new CommandDefinition("""
            SELECT p.id AS "PartyId", p.code AS "PartyCode", p.name AS "PartyName", agg.balance AS "Balance"
            FROM (
                SELECT g.party_id, SUM(g.debit - g.credit) AS balance
                FROM gl_entry g
                JOIN doc d ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId AND g.account_id = @AccountId AND g.party_id IS NOT NULL
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT g.is_deleted AND NOT d.is_deleted
                  AND d.doc_date <= @AsOf::date
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                GROUP BY g.party_id
                HAVING ABS(SUM(g.debit - g.credit)) > 0.005
            ) agg
            JOIN party p ON p.id = agg.party_id AND p.company_id = @CompanyId AND NOT p.is_deleted
            ORDER BY ABS(agg.balance) DESC
            """,
            pars, cancellationToken: ct))).AsList();

        // The TOTAL as a single account-level sum (NOT folded from the party rows above) — a GL entry with no
        // party contributes nothing to any party row but shows up here.
        var accountTotal = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g
            JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND g.account_id = @AccountId
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT g.is_deleted AND NOT d.is_deleted
              AND d.doc_date <= @AsOf::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """, pars, cancellationToken: ct));

        // The rows are already ordered by absolute balance, so the largest debit or credit
        // exposures come first whatever their sign.
        return Results.Ok(new ControlAccountPartiesDto(account.Code, account.Name, accountType,
            Iso(asOfDate), Applicable: true, Rows: rows, Total: accountTotal));
    }

    // Most overdue invoices — one row per unpaid invoice (not an aggregate), each carrying its doc number, LPO
    // number/date and remarks so the list can be chased. daysOverdue = asOf − the invoice's DUE date. When an
    // invoice has no due date set, the invoice DATE stands in, so such a row is never silently dropped.
    public static async Task<IResult> MostOverdueInvoicesAsync(
        string kind, string? asOf, string? top, string? branch, IEntitlements? ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        var k = kind?.Trim().ToUpperInvariant();
        if (k is "AR" or "AP")
        {
            // Today is resolved per request, so a missing asOf means the company's local day
            // rather than the server's.
            var today = await LocalTodayAsync(db, scope, ct);
            if (!TryDate(asOf, today, out var asOfDate))
            {
                return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
            }

            // NumberStyles.None rejects signs, whitespace and separators. Anything unparsable, as
            // well as zero or a negative count, falls back to 50. For example, "abc", "-5" and "0"
            // all give 50.
            if (!int.TryParse(top, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var topN) || topN <= 0)
            {
                topN = 50;
            }
            // The cap bounds LIMIT @Top. For example, "2000" becomes 500 and "7" stays 7.
            topN = Math.Clamp(topN, 1, 500);

            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var (branchCodes, branchProblem) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
            if (branchProblem is not null) return branchProblem;

            // days = asOf - COALESCE(due_date, doc_date). Outstanding is measured on the invoice's OWN party
            // control account (Receivable for SI, Payable for PI): its own postings minus what was settled
            // against it (against_doc_id) by documents dated on or before asOf. Totals are in base currency,
            // as the ledger is.
            // Only invoices genuinely past due are listed (daysOverdue > 0, i.e. asOf > due date). Empty list +
            // valid shape when nothing is overdue.
            var sql = k == "AR"
                ? $$"""
                SELECT 'SI' AS "docType", d.doc_no AS "docNo", d.doc_date::text AS "date", d.due_date::text AS "dueDate",
                       p.name AS "partyName", COALESCE(p.code,'') AS "partyCode",
                       COALESCE(br.code,'') AS "branchCode",
                       {{Talroria.Edge.Domain.MoneyMath.BaseDocTotalSql("d", "grand_total")}} AS "grandTotal", ({{Talroria.Edge.Domain.MoneyMath.BaseDocTotalSql("d", "grand_total")}} - t.outstanding) AS "received",
                       t.outstanding AS "balance",
                       (@AsOf::date - COALESCE(d.due_date, d.doc_date)) AS "daysOverdue",
                       d.lpo_no AS "lpoNo", d.lpo_date::text AS "lpoDate", d.notes AS "remarks"
                FROM doc d
                JOIN party p ON p.id = d.party_id
                LEFT JOIN branch br ON br.id = d.branch_id
                CROSS JOIN LATERAL (
                    SELECT COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
                        SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable' AND NOT g.is_deleted
                          AND NOT EXISTS (SELECT 1 FROM doc pd WHERE pd.id = g.doc_id AND pd.doc_date > @AsOf::date)), 0) AS outstanding
                ) t
                WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND d.party_id IS NOT NULL
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                  AND d.doc_date <= @AsOf::date
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                  AND t.outstanding > 0.005
                  AND (@AsOf::date - COALESCE(d.due_date, d.doc_date)) > 0
                ORDER BY (@AsOf::date - COALESCE(d.due_date, d.doc_date)) DESC, t.outstanding DESC
                LIMIT @Top
                """
                : $$"""
                SELECT 'PI' AS "docType", d.doc_no AS "docNo", d.doc_date::text AS "date", d.due_date::text AS "dueDate",
                       p.name AS "partyName", COALESCE(p.code,'') AS "partyCode",
                       COALESCE(br.code,'') AS "branchCode",
                       {{Talroria.Edge.Domain.MoneyMath.BaseDocTotalSql("d", "grand_total")}} AS "grandTotal", ({{Talroria.Edge.Domain.MoneyMath.BaseDocTotalSql("d", "grand_total")}} - t.outstanding) AS "paid",
                       t.outstanding AS "balance",
                       (@AsOf::date - COALESCE(d.due_date, d.doc_date)) AS "daysOverdue",
                       d.lpo_no AS "lpoNo", d.lpo_date::text AS "lpoDate", d.notes AS "remarks"
                FROM doc d
                JOIN party p ON p.id = d.party_id
                LEFT JOIN branch br ON br.id = d.branch_id
                CROSS JOIN LATERAL (
                    SELECT COALESCE((SELECT SUM(g0.credit - g0.debit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Payable' AND NOT g0.is_deleted), 0) - COALESCE((
                        SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.against_doc_id = d.id AND a.account_type = 'Payable' AND NOT g.is_deleted
                          AND NOT EXISTS (SELECT 1 FROM doc pd WHERE pd.id = g.doc_id AND pd.doc_date > @AsOf::date)), 0) AS outstanding
                ) t
                WHERE d.company_id = @CompanyId AND d.doc_type = 'PI' AND d.party_id IS NOT NULL
                  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
                  AND d.doc_date <= @AsOf::date
                  AND (@BranchCodes::text[] IS NULL
                       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
                  AND t.outstanding > 0.005
                  AND (@AsOf::date - COALESCE(d.due_date, d.doc_date)) > 0
                ORDER BY (@AsOf::date - COALESCE(d.due_date, d.doc_date)) DESC, t.outstanding DESC
                LIMIT @Top
                """;
            // Rows are ordered by days overdue and then by larger outstanding, so ties on age list
            // the biggest debts first. An invoice with no due date is aged from its doc date. For
            // example, a doc date of 1 March with an asOf of 31 March gives daysOverdue 30.
            var rows = await conn.QueryAsync(new CommandDefinition(sql,
                new { CompanyId = companyId, AsOf = Iso(asOfDate), Top = topN, BranchCodes = branchCodes }, cancellationToken: ct));
            return Results.Ok(new { data = ReportRows(rows) });
        }

        return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
    }
}
