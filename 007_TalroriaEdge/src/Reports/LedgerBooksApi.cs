/*
 * Serves two kinds of statement over HTTP: a running-balance statement for one posting account or
 * one customer/supplier, and a settlement-based credit statement for receivables or payables. Each
 * public handler checks the ReportsBasic feature, validates its inputs, and resolves the company
 * and the caller's effective branch codes. It then delegates to a Compute method that does the SQL
 * work. The BranchClause and OpeningDoc fragments are spliced into both the opening query and the
 * detail query, so the two read the same row set. Opening-balance docs count once, in the opening
 * figure, and a null branch array means no branch restriction.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

/// <summary>The Books lens: ledger / customer / supplier statements (a running-balance day book over
/// the <c>gl_entry</c> rows), the customer &amp; supplier credit statements (settlement-based), and the
/// cash &amp; bank books head list. Requires the <c>ReportsBasic</c> feature.</summary>
internal static partial class LedgerBooksApi
{
    /// <summary>The branch-scope clause for an INNER-joined doc aliased <c>d</c> — keeps legacy
    /// branchless rows visible under an unrestricted user, hides them under a restricted one.</summary>
    private const string BranchClause = """
        (@BranchCodes::text[] IS NULL
         OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
        """;

    /// <summary>Docs that carry opening balances. They are folded into the statement's opening line
    /// and left out of the detail rows, so the opening figure shows once.</summary>
    internal const string OpeningDoc = """
        (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))
        """;

    /// <summary>The Cash &amp; Bank books head list (<c>books</c>; <c>kind</c> = Cash|Bank): posting
    /// accounts that are Cash/Bank-typed or back a <c>bank_account</c> row, less the card-clearing
    /// accounts — those fed only by CARD payment modes, or named as the clearing account of an enabled
    /// <c>payments.merchantFees</c> profile.</summary>
    internal const string CashBankBooksCte = """
        card_clearing AS (SELECT ca.id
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
                  AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = ca.id))),
        books AS (
            SELECT a.id, a.code, a.name, a.parent_id,
                   CASE WHEN a.account_type = 'Cash' THEN 'Cash' ELSE 'Bank' END AS kind
            FROM account a
            WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND NOT a.is_group
              AND (a.account_type IN ('Cash', 'Bank')
                   OR EXISTS (SELECT 1 FROM bank_account b WHERE b.gl_account_id = a.id AND NOT b.is_deleted))
              AND a.id NOT IN (SELECT id FROM card_clearing)
        )
        """;

    /// <summary>
    /// Checks run in order, feature gate first. A caller without the entitlement therefore gets the
    /// gate failure even when the other inputs are bad. The kind is trimmed and upper-cased, so "
    /// customer " is accepted as CUSTOMER, and a missing kind means LEDGER.
    /// </summary>
    public static async Task<IResult> LedgerStatementAsync(
        string ledger, string? kind, string? from, string? to,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct, bool history = false)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ReportsBasic) is { } fail) return fail;
        if (string.IsNullOrWhiteSpace(ledger)) return ApiErrors.Validation("ledger is required.");
        // Both window bounds are mandatory here, unlike the credit statement, where from may be
        // left blank.
        if (!TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var k = (kind ?? "LEDGER").Trim().ToUpperInvariant();
        if (k is not "LEDGER" and not "CUSTOMER" and not "SUPPLIER")
            return ApiErrors.Validation("kind must be LEDGER, CUSTOMER or SUPPLIER.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The second item of the pair is a ready error result. The first is the branch-code array
        // bound as @BranchCodes, where null leaves every row visible.
        var bc = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (bc.Item2 is { } bad) return bad;
        // Only surrounding whitespace is removed from the code. Case is handled by the UPPER
        // comparisons in the SQL lookups.
        var result = await ComputeStatementAsync(conn, companyId, ledger.Trim(), k, fromDate, toDate, bc.Item1, ct, history);
        // Print-header extras are fetched only for a statement that was found. A null result
        // becomes a 404 naming the requested code.
        if (result is not null) result = await WithPrintDetailsAsync(conn, companyId, result, ct);
        return result is null
            ? ApiErrors.NotFound((k == "LEDGER" ? "Ledger" : k == "CUSTOMER" ? "Customer" : "Supplier") + $" '{ledger.Trim()}' not found.")
            : Results.Ok(result);
    }

    /// <summary>
    /// Returns null when the code matches no live posting account (LEDGER) or no live party of the
    /// given kind. Otherwise it builds the opening figure, the detail rows and the running balance
    /// in one pass.
    /// </summary>
    internal static async Task<StatementResult?> ComputeStatementAsync(
        NpgsqlConnection conn, Guid companyId, string code, string kind,
        DateOnly from, DateOnly to, string[]? branchCodes, CancellationToken ct, bool history = false)
    {
        string name, typeLabel, filter;
        Guid target;
        if (kind == "LEDGER")
        {
            // Group accounts are excluded, so a header account's code yields null. If more than
            // one live account matches the code ignoring case, Dapper's single-row read throws
            // instead of picking one.
            var hit = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Name, string? AccountType, string Root)?>(new CommandDefinition(
                """
                SELECT id, name, account_type, root FROM account
                WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Code) AND NOT is_deleted AND NOT is_group
                """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
            if (hit is null) return null;
            (target, name, typeLabel) = (hit.Value.Id, hit.Value.Name, hit.Value.AccountType ?? hit.Value.Root);
            // This filter is spliced into both queries, so the opening and detail rows are chosen
            // by the same rule.
            filter = "g.account_id = @Target";
        }
        else
        {
            var hit = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Name)?>(new CommandDefinition(
                """
                SELECT id, name FROM party
                WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Code) AND kind = @Kind AND NOT is_deleted
                """, new { CompanyId = companyId, Code = code, Kind = kind }, cancellationToken: ct));
            if (hit is null) return null;
            name = hit.Value.Name;
            typeLabel = kind == "CUSTOMER" ? "Customer" : "Supplier";
            target = hit.Value.Id;
            // Restrict to the party GL accounts.
            filter = "g.party_id = @Target AND a.account_type = ANY(@PartyTypes)";
        }

        // One parameter object serves both queries. Dates travel as ISO strings and are cast with
        // ::date in the SQL, and IsLedger switches the contra lookup on.
        var args = new { CompanyId = companyId, Target = target, PartyTypes, From = Iso(from), To = Iso(to), BranchCodes = branchCodes,
            IsLedger = kind == "LEDGER" };

        // Opening = signed net of the rows before the window, plus the opening-balance docs
        // dated up to its end.
        var openingSql = $"""
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND {filter} AND NOT g.is_deleted AND NOT d.is_deleted
              AND (d.doc_date < @From::date OR ({OpeningDoc} AND d.doc_date <= @To::date))
              AND {BranchClause}
            """;
        // The figure is signed debit minus credit, so positive means a debit balance. For example,
        // earlier rows of debit 500 and credit 200 give an opening of 300.
        var opening = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(openingSql, args, cancellationToken: ct));

        // Opening docs are excluded because they are already in the opening figure, and all-zero
        // rows are dropped. The ordering by date, doc number, entry number and row version fixes
        // the sequence the running balance follows. For a ledger, Contra is the entry's or doc's
        // party name, else the distinct names of the doc's other accounts on the opposite
        // debit/credit side. For a party statement it is blank.
        var detailSql = $"""
            SELECT g.id::text AS GlEntryId, d.id::text AS DocId, d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo,
                   COALESCE(d.lpo_no, '') AS LpoNo, CASE WHEN COALESCE(d.lpo_no, '') <> '' THEN d.lpo_date::text END AS LpoDate,
                   COALESCE(NULLIF({DocTypeNames.NarrationSql("g.narration")}, ''), NULLIF(d.notes, ''), '') AS Narr,
                   COALESCE(d.extra->>'manualRefNo', '') AS ManualRef,
                   COALESCE(d.extra->'cheque'->>'no', '') AS ChequeNo,
                   CASE WHEN @IsLedger THEN COALESCE(pp.name, oth.names, '') ELSE '' END AS Contra,
                   g.debit AS Debit, g.credit AS Credit,
                   g.account_id::text AS AccountId, g.is_reversal AS IsReversal, g.posted_at AS PostedAt, d.amend_seq AS AmendSeq, d.status AS Status
            FROM gl_entry g
            JOIN doc d ON d.id = g.doc_id
            JOIN account a ON a.id = g.account_id
            LEFT JOIN party pp ON pp.id = COALESCE(g.party_id, d.party_id)
            LEFT JOIN LATERAL (
                SELECT string_agg(DISTINCT oa.name, ', ') AS names
                FROM gl_entry o JOIN account oa ON oa.id = o.account_id
                WHERE o.doc_id = g.doc_id AND NOT o.is_deleted AND o.account_id <> g.account_id
                  AND (o.debit > 0) <> (g.debit > 0)
            ) oth ON @IsLedger
            WHERE g.company_id = @CompanyId AND {filter} AND NOT g.is_deleted AND NOT d.is_deleted
              AND d.doc_date BETWEEN @From::date AND @To::date AND NOT {OpeningDoc}
              AND (g.debit <> 0 OR g.credit <> 0)
              AND {BranchClause}
            ORDER BY d.doc_date, d.doc_no, g.entry_no, g.row_version
            """;
        var raw = (await conn.QueryAsync<RawLine>(new CommandDefinition(detailSql, args, cancellationToken: ct))).AsList();
        // Rows are shaped by AmendTrail.ShapeStatement with the history flag before any totals are
        // taken. The running balance and the debit and credit sums therefore reflect the shaped
        // list.
        raw = AmendTrail.ShapeStatement(raw, history);
        // The running balance starts from the opening. With an opening of 300, a 100 debit gives
        // 400, and then a 250 credit gives 150.
        decimal running = opening, dr = 0, cr = 0;
        var lines = new List<StatementLine>(raw.Count);
        foreach (var r in raw)
        {
            running += r.Debit - r.Credit;
            dr += r.Debit; cr += r.Credit;
            // Non-empty parts are joined with " · " and duplicates are removed. For example,
            // Contra "Cash" with no narration, manual ref "A1" and no cheque becomes "Cash · Ref
            // A1".
            var narr = string.Join(" · ", new[] { r.Contra, r.Narr, r.ManualRef.Length > 0 ? "Ref " + r.ManualRef : "", r.ChequeNo.Length > 0 ? "Chq " + r.ChequeNo : "" }.Where(s => s.Length > 0).Distinct());
            lines.Add(new StatementLine(r.Date, r.DocType, r.DocNo, r.DocId, r.GlEntryId, r.LpoNo, r.LpoDate, narr, r.Debit, r.Credit, running, r.Contra, r.Event));
        }
        // The closing equals opening + debits − credits, which matches the last running value when
        // rows exist. The print-header fields start blank and are filled by WithPrintDetailsAsync.
        return new StatementResult(kind, code.ToUpperInvariant(), name, typeLabel, Iso(from), Iso(to),
            opening, dr, cr, opening + dr - cr, lines.Count, lines,
            GroupCode: "", GroupName: "", Address: "", Trn: "", Contact: "", ClosingInWords: "");
    }

    /// <summary>The print-header extras — ledger group, party address / TRN / contact, and the
    /// closing balance in words.</summary>
    private static async Task<StatementResult> WithPrintDetailsAsync(NpgsqlConnection conn, Guid companyId, StatementResult r, CancellationToken ct)
    {
        var groupCode = ""; var groupName = "";
        // The group is the account's parent. With no parent the join returns no row, the tuple
        // stays at its defaults, and both fields end up empty.
        if (r.Kind == "LEDGER")
        {
            var g = await conn.QuerySingleOrDefaultAsync<(string? Code, string? Name)>(new CommandDefinition(
                """
                SELECT p.code, p.name FROM account a JOIN account p ON p.id = a.parent_id
                WHERE a.company_id = @CompanyId AND UPPER(a.code) = UPPER(@Code) AND NOT a.is_deleted
                """, new { CompanyId = companyId, Code = r.Code }, cancellationToken: ct));
            (groupCode, groupName) = (g.Code ?? "", g.Name ?? "");
        }
        var address = ""; var trn = ""; var contact = "";
        if (r.Kind != "LEDGER")
        {
            // Blank address and contact parts are skipped when joining. If every part is blank,
            // NULLIF yields null, which becomes an empty string.
            var p = await conn.QuerySingleOrDefaultAsync<(string? Address, string? Trn, string? Contact)>(new CommandDefinition(
                """
                SELECT NULLIF(concat_ws(', ', NULLIF(address->>'line1',''), NULLIF(address->>'city',''), NULLIF(address->>'emirate',''), NULLIF(address->>'country','')), '') AS Address,
                       trn AS Trn,
                       NULLIF(concat_ws(' · ', NULLIF(phone,''), NULLIF(mobile,''), NULLIF(email,'')), '') AS Contact
                FROM party WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Code) AND kind = @Kind AND NOT is_deleted
                """, new { CompanyId = companyId, Code = r.Code, r.Kind }, cancellationToken: ct));
            (address, trn, contact) = (p.Address ?? "", p.Trn ?? "", p.Contact ?? "");
        }
        var closingWords = "";
        var abs = Math.Abs(r.Closing);
        // Words are produced only for magnitudes up to 999,999,999,999.99, and larger closings
        // leave the field empty. The sign is dropped and the amount is rounded to cents, so
        // −1234.567 is spelled as 1234.57.
        if (abs <= 999_999_999_999.99m)
        {
            var baseCur = await ChequeApi.BaseCurrencyAsync(conn, companyId, ct);
            closingWords = (await ChequeApi.WordsAsync(conn, companyId, baseCur, Math.Round(abs, 2), ct)).Item1;
        }
        // The with-expression returns a copy of the record carrying the print fields, and every
        // other value stays as computed.
        return r with { GroupCode = groupCode, GroupName = groupName, Address = address, Trn = trn, Contact = contact, ClosingInWords = closingWords };
    }

    /// <summary>
    /// This handler always answers 200, with no not-found path, and passes the party filter on
    /// untrimmed. The kind defaults to AR, from is optional, and a blank salesman becomes null.
    /// </summary>
    public static async Task<IResult> CreditStatementAsync(
        string? kind, string? party, string? from, string? asOf, string? salesman,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ReportsBasic) is { } fail) return fail;
        var k = (kind ?? "AR").Trim().ToUpperInvariant();
        if (k is not "AR" and not "AP") return ApiErrors.Validation("kind must be AR or AP.");
        DateOnly? fromDate = null;
        if (!string.IsNullOrWhiteSpace(from))
        {
            if (!TryDate(from, out var f)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
            fromDate = f;
        }
        // With no asOf, the date is the server's local today.
        var asOfDate = DateOnly.FromDateTime(DateTime.Today);
        // A supplied asOf that fails to parse is rejected before any query runs.
        if (!string.IsNullOrWhiteSpace(asOf) && !TryDate(asOf, out asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var bc = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (bc.Item2 is { } bad) return bad;
        var result = await ComputeCreditStatementAsync(conn, companyId, k == "AP", party, fromDate, asOfDate,
            string.IsNullOrWhiteSpace(salesman) ? null : salesman.Trim(), bc.Item1, ct);
        return Results.Ok(result);
    }

    /// <summary>Customer / supplier credit statement (settlement-based). "AR" = debtors, "AP" =
    /// creditors. Open invoices are listed per party with their totals and the overdue balance
    /// (<c>Days</c> &gt; 0); the net balance covers every bill; open and credit balances are
    /// summarised separately. Branch-filtered.</summary>
    internal static async Task<CreditStatementResult> ComputeCreditStatementAsync(
        NpgsqlConnection conn, Guid companyId, bool ap, string? party,
        DateOnly? from, DateOnly asOf, string? salesman, string[]? branchCodes, CancellationToken ct)
    {
        // The bill rows come from BillsAsync, filtered by side, party, as-of date, salesman and
        // branches.
        var bills = await BillsAsync(conn, companyId, ap, party, asOf, salesman, branchCodes, ct);
        // These doc types decide which open bills are listed as invoices for each side.
        var invoiceTypes = ap ? new[] { "PI", "AP" } : new[] { "SI", "POS" };
        // A tolerance of half a cent treats tiny residues as settled. A balance of 0.004 is
        // dropped and 0.01 is kept.
        var open = bills.Where(b => b.Balance > 0.005m).ToList();
        // Opening-balance bills and non-invoice docs stay out of the listing even when they are
        // open.
        var invRows = open.Where(b => !b.Opening).Where(b => invoiceTypes.Contains(b.DocType)).ToList();
        var openInvoices = open.Where(b => !b.Opening && invoiceTypes.Contains(b.DocType)).ToList();
        // Credits have a negative balance. BuildOtherBlock receives the negated value, so the credit summary
        // is built from positive amounts.
        var credits = bills.Where(b => b.Balance < -0.005m).ToList();
        // Parties are grouped by code and name and sorted by name ignoring case. Each group
        // carries its own total, received and balance sums with its rows.
        var groupList = invRows.GroupBy(b => new { b.PartyCode, b.PartyName }).OrderBy(g => g.Key.PartyName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PartyGroup(g.Key.PartyCode, g.Key.PartyName, g.Sum(x => x.Total), g.Sum(x => x.Received), g.Sum(x => x.Balance), g.ToList())).ToList();
        // The overdue figure sums only rows with Days above zero. NetBalance sums every bill,
        // openings and credits included, so it can differ from the open-invoice balance: 1000 open
        // in invoices plus a −200 credit nets to 800.
        return new CreditStatementResult(
            ap ? "AP" : "AR", Iso(asOf), from is null ? null : Iso(from.Value), invRows.Count,
            invRows.Sum(b => b.Total), invRows.Sum(b => b.Received), invRows.Sum(b => b.Balance),
            invRows.Where(b => b.Days > 0).Sum(b => b.Balance),
            groupList.Count, bills.Sum(b => b.Balance), // NetBalance includes opening
            BuildOtherBlock(openInvoices, b => b.Balance),
            BuildOtherBlock(credits, b => -b.Balance),
            groupList);
    }
}
