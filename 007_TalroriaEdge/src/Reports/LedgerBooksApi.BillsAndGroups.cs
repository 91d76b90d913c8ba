/*
 * Builds three ledger reports from PostgreSQL through Dapper: a per-bill receivable or payable
 * balance list, a one-level group summary, and a full account tree. Filtering and summing happen
 * in SQL, and C# only shapes rows and adds totals. Both group reports split postings the same way:
 * anything dated before the start, or any opening document, counts as opening; the rest counts as
 * in-period debit or credit. This keeps their per-account figures equal. GroupWiseAsync rolls
 * sub-accounts up with a recursive query, while GroupTreeAsync fetches flat per-account sums and
 * leaves nesting to BuildGroupTree. Each endpoint checks the feature gate first, then validates
 * dates, then resolves company and branch before querying.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class LedgerBooksApi
{
    /// <summary>
    /// The Bills Receivable / Bills Payable report — one row per bill with its legs
    /// netted to a running balance; a receipt or payment against a bill comes back as
    /// a negative amount on the same bill.
    ///
    ///    amt      = debit - credit (receivable) / credit - debit (payable).
    ///    raised   = the bill's own amount: its leg is tagged against itself, or sits
    ///               unallocated.
    ///    Total    = sum of raised; Balance = sum of amt.
    /// </summary>
    internal static async Task<List<BillRow>> BillsAsync(
        NpgsqlConnection conn, Guid companyId, bool ap, string? party,
        DateOnly asOf, string? salesman, string[]? branchCodes, CancellationToken ct)
    {
        // Signs amt so a bill's natural side is positive. A receivable invoice leg with debit 500
        // gives 500, and a receipt tagged against it with credit 200 gives -200, leaving a balance
        // of 300.
        var b = ap ? "g.credit - g.debit" : "g.debit - g.credit";
        // Only the natural-side amount of a bill's own legs feeds raised. An unallocated customer
        // advance (a credit) therefore shows a total of 0 and a negative balance.
        var c = ap ? "g.credit" : "g.debit";

        // Each leg is keyed by against_doc_id when set, so receipts and payments fold into the
        // bill they name; otherwise the leg forms its own bill. The asOf cutoff applies to the
        // posting document's date, so a settlement dated after asOf leaves the bill open. Only
        // extra.billDate text shaped like digits-dash-digits-dash-digits is cast; otherwise
        // doc_date is used. Due falls back to bill date plus the party's credit days. Days is asOf
        // minus due, so a bill dated 10 days before asOf with 30 credit days gives -20, and
        // overdue bills are positive.
        var sql = $@"WITH legs AS (
    SELECT g.id, g.party_id, COALESCE(g.against_doc_id, g.doc_id) AS bill_id,
           {b} AS amt,
           CASE WHEN g.against_doc_id IS NULL OR g.against_doc_id = g.doc_id THEN {c} ELSE 0 END AS raised
    FROM gl_entry g
    JOIN doc d ON d.id = g.doc_id
    JOIN account a ON a.id = g.account_id
    JOIN party p ON p.id = g.party_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
      AND a.account_type = ANY(@Types) AND p.kind = @PartyKind
      AND d.doc_date <= @AsOf::date
      AND (@Party::text IS NULL OR UPPER(p.code) = UPPER(@Party::text))
      AND {BranchClause}
),
bills AS (
    SELECT party_id, bill_id, SUM(amt) AS balance, SUM(raised) AS total, array_agg(id::text) AS gl_ids
    FROM legs GROUP BY party_id, bill_id
)
SELECT p.code AS PartyCode, p.name AS PartyName, b.bill_id::text AS DocId, d.doc_type AS DocType,
       {OpeningDoc} AS Opening,
       CASE WHEN {OpeningDoc} THEN COALESCE(NULLIF(d.extra->>'billRef', ''), d.doc_no) ELSE d.doc_no END AS DocNo,
       COALESCE(d.extra->>'manualRefNo', '') AS ManualNo,
       COALESCE(d.lpo_no, '') AS LpoNo, CASE WHEN COALESCE(d.lpo_no, '') <> '' THEN d.lpo_date::text END AS LpoDate,
       COALESCE(d.extra->>'supplierInvoiceNo', '') AS SupplierBillNo, NULLIF(d.extra->>'supplierInvoiceDate', '') AS BillDate,
       d.posted_at::date::text AS Entered, bd.bill_date::text AS Date,
       COALESCE(d.due_date, bd.bill_date + COALESCE(p.credit_days, 0))::text AS Due,
       (@AsOf::date - COALESCE(d.due_date, bd.bill_date + COALESCE(p.credit_days, 0))) AS Days,
       b.total AS Total, b.balance AS Balance, COALESCE(sm.name, '') AS Salesman, b.gl_ids AS GlEntryIds
FROM bills b
JOIN party p ON p.id = b.party_id
JOIN doc d ON d.id = b.bill_id
-- an opening bill carries the old invoice's own date (Opening Balances stores it as extra.billDate)
CROSS JOIN LATERAL (SELECT CASE WHEN COALESCE(d.extra->>'billDate', '') ~ '^[0-9]+-[0-9]+-[0-9]+$'
                                THEN (d.extra->>'billDate')::date ELSE d.doc_date END AS bill_date) bd
LEFT JOIN employee sm ON sm.id = COALESCE(d.salesman_id, p.salesman_id)
WHERE (@Salesman::text IS NULL OR UPPER(sm.code) = UPPER(@Salesman::text) OR sm.id::text = @Salesman::text)
ORDER BY p.name, bd.bill_date, d.doc_no";

        // The account types are the control accounts plus the advance accounts for the chosen
        // side. A blank party becomes null, which the query reads as no party filter, and a given
        // party matches its code case-insensitively. Salesman is passed untrimmed and matches an
        // employee code case-insensitively or the employee id as text.
        var raw = await conn.QueryAsync<BillRaw>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Types = ap
                ? new[] { "Payable", "SupplierAdvance" }
                : new[] { "Receivable", "CustomerAdvance" },
            PartyKind = ap ? "SUPPLIER" : "CUSTOMER",
            AsOf = Iso(asOf),
            Party = string.IsNullOrWhiteSpace(party) ? null : party.Trim(),
            Salesman = salesman,
            BranchCodes = branchCodes,
        }, cancellationToken: ct));

        // The value between Total and Balance is the settled part, Total - Balance: a total of 500
        // with a balance of 300 gives 200.
        return raw.Select(r => new BillRow(
            r.PartyCode, r.PartyName, r.DocId, r.DocType, r.Opening, r.DocNo, r.ManualNo,
            r.LpoNo, r.LpoDate, r.SupplierBillNo, r.BillDate, r.Entered, r.Date, r.Due, r.Days,
            r.Total, r.Total - r.Balance, r.Balance, r.Salesman, r.GlEntryIds)).ToList();
    }

    /// <summary>
    /// Groups Report — every account directly under a group (or every root account
    /// when no group is given), with its opening / in-period debits / in-period
    /// credits / closing rolled up over all of its sub-accounts.
    ///
    ///  - Opening: postings dated before the range, plus opening documents.
    ///  - Debit / Credit: in-period postings that are not opening documents.
    ///  - Closing: Opening + Debit - Credit.
    /// </summary>
    public static async Task<IResult> GroupWiseAsync(
        string? from, string? to, string? group,
        IEntitlements ent, NpgsqlDataSource db, RequestScope? scope, CancellationToken ct)
    {
        // The gate runs before date validation, so a caller without the feature gets the gate
        // result even when the dates are bad.
        if (ApiErrors.FeatureGate(ent, Feature.FinancialReports) is { } gate)
            return gate;
        if (!TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope!.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Passing null as the requested branch means the branch list comes only from the request
        // scope. Any non-null error result is returned unchanged.
        var (branch, bad) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (bad is not null) return bad;

        // Empty group ⇒ show the root; otherwise resolve by code.
        Guid? parentId = null;
        string? groupName = null;
        var path = new List<Crumb>();
        // The group code is trimmed and matched case-insensitively. An unknown code returns
        // not-found before any report query runs.
        if (!string.IsNullOrWhiteSpace(group))
        {
            var g = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Name)?>(
                "SELECT id, name FROM account WHERE company_id = @CompanyId AND UPPER(code) = UPPER(@Code) AND NOT is_deleted",
                new { CompanyId = companyId, Code = group.Trim() }, cancellationToken: ct);
            if (g is null) return ApiErrors.NotFound($"Group '{group.Trim()}' not found.");
            parentId = g.Value.Id;
            groupName = g.Value.Name;

            // Group path from the root down to the selected one (inclusive).
            var chain = await conn.QueryAsync<(string Code, string Name)>(
                @"WITH RECURSIVE up AS (
    SELECT id, parent_id, code, name, 0 AS depth FROM account WHERE id = @Id
    UNION ALL
    SELECT a.id, a.parent_id, a.code, a.name, up.depth + 1 FROM account a JOIN up ON a.id = up.parent_id WHERE up.depth < 20
)
SELECT code, name FROM up ORDER BY depth DESC",
                new { Id = g.Value.Id }, cancellationToken: ct);
            // The chain walks parent_id upward at most 20 steps and is ordered by depth
            // descending, so the root comes first and the selected group last.
            path = chain.Select(x => new Crumb(x.Code, x.Name)).ToList();
        }

        // kids holds the accounts directly under the parent, or the root accounts when the parent
        // is null. sub maps each kid to itself and its descendants up to 20 levels down. leaf sums
        // each account once, and every figure is capped at To. An account with opening 100, debit
        // 40 and credit 25 closes at 115. HAVING keeps every group row but drops non-group
        // accounts whose three figures are all zero. Children counts direct non-deleted children,
        // including those under other rows.
        var rowsTop = await conn.QueryAsync<GroupRow>(
            @"WITH RECURSIVE kids AS (
    SELECT id, code, name, is_group, root FROM account
    WHERE company_id = @CompanyId AND NOT is_deleted
      AND ((@Parent::uuid IS NULL AND parent_id IS NULL) OR parent_id = @Parent::uuid)
),
sub AS (
    SELECT id AS top_id, id AS node_id, 0 AS depth FROM kids
    UNION ALL
    SELECT s.top_id, a.id, s.depth + 1 FROM sub s
    JOIN account a ON a.parent_id = s.node_id AND a.company_id = @CompanyId AND NOT a.is_deleted
    WHERE s.depth < 20
),
leaf AS (
    SELECT g.account_id,
           SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END) AS op,
           SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit ELSE 0 END) AS dr,
           SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.credit ELSE 0 END) AS cr
    FROM gl_entry g JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date
      AND (@BranchCodes::text[] IS NULL
 OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    GROUP BY g.account_id
)
SELECT k.code AS Code, k.name AS Name, k.is_group AS IsGroup,
       (SELECT COUNT(*)::int FROM account c WHERE c.parent_id = k.id AND NOT c.is_deleted) AS Children,
       k.root AS Nature,
       COALESCE(SUM(l.op), 0) AS Opening, COALESCE(SUM(l.dr), 0) AS Debit, COALESCE(SUM(l.cr), 0) AS Credit,
       COALESCE(SUM(l.op), 0) + COALESCE(SUM(l.dr), 0) - COALESCE(SUM(l.cr), 0) AS Closing
FROM kids k
LEFT JOIN sub s ON s.top_id = k.id
LEFT JOIN leaf l ON l.account_id = s.node_id
GROUP BY k.id, k.code, k.name, k.is_group, k.root
HAVING k.is_group OR COALESCE(SUM(l.op), 0) <> 0 OR COALESCE(SUM(l.dr), 0) <> 0 OR COALESCE(SUM(l.cr), 0) <> 0
ORDER BY k.code",
            new { CompanyId = companyId, Parent = parentId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branch }, cancellationToken: ct);
        // Materialised once so the four totals below do not re-enumerate the result.
        var rows = rowsTop.AsList();

        // Totals are summed over the returned rows only. Dropped rows had zero figures, so they
        // change nothing. The group code is echoed trimmed and upper-cased.
        return Results.Ok(new GroupWiseResult(
            Iso(fromDate), Iso(toDate), group?.Trim().ToUpperInvariant(), groupName, path, rows,
            rows.Sum(r => r.Opening), rows.Sum(r => r.Debit), rows.Sum(r => r.Credit), rows.Sum(r => r.Closing)));
    }

    /// <summary>
    /// The Groups Report as a tree — every account nested under its group, with its
    /// opening / in-period debits / in-period credits / closing at each level and the
    /// totals of the top level. Same per-account arithmetic as GroupWiseAsync.
    /// includeZero keeps nodes whose figures are all zero; by default they are dropped.
    /// </summary>
    public static async Task<IResult> GroupTreeAsync(
        string? from, string? to, string? branch, bool? includeZero,
        IEntitlements ent, NpgsqlDataSource db, RequestScope? scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.FinancialReports) is { } gate)
            return gate;
        if (!TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        var companyId = await scope!.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Unlike GroupWiseAsync, the caller's branch request is passed through, so scope
        // resolution can narrow it or reject it.
        var (branchCodes, bad) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (bad is not null) return bad;

        // All non-deleted accounts of the company are loaded as a flat list, with parent links,
        // for the nesting done in C#.
        var accts = (await conn.QueryAsync<TreeAcct>(
            @"SELECT id AS Id, parent_id AS ParentId, code AS Code, name AS Name, is_group AS IsGroup, root AS Root
FROM account WHERE company_id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct)).AsList();

        // Same posting window and branch filter as GroupWiseAsync, just not grouped
        // by the account's parent chain — BuildGroupTree does that in C#.
        var leaves = await conn.QueryAsync<TreeLeaf>(
            @"SELECT g.account_id AS AccountId,
       SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END) AS Op,
       SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit ELSE 0 END) AS Dr,
       SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.credit ELSE 0 END) AS Cr
FROM gl_entry g
JOIN doc d ON d.id = g.doc_id
JOIN account a ON a.id = g.account_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
  AND d.doc_date <= @To::date AND (@BranchCodes::text[] IS NULL
 OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
GROUP BY g.account_id",
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branchCodes }, cancellationToken: ct);
        // GROUP BY makes AccountId unique, so ToDictionary cannot hit a duplicate key. Accounts
        // with no postings in range have no entry here.
        var byId = leaves.ToDictionary(x => x.AccountId);

        // A missing includeZero is treated as false, which drops nodes whose figures are all zero.
        var tree = BuildGroupTree(accts, byId, includeZero ?? false);
        // Grand totals use only Level 0 rows, so nested rows are not added again on top of their
        // parents.
        var top = tree.Where(r => r.Level == 0).ToList();

        // The empty-tree check is needed because Max throws on an empty sequence. The depth
        // reported for no rows is 0.
        return Results.Ok(new GroupTreeResult(
            Iso(fromDate), Iso(toDate), string.IsNullOrWhiteSpace(branch) ? null : branch.Trim().ToUpperInvariant(),
            includeZero ?? false,
            tree.Count == 0 ? 0 : tree.Max(r => r.Level),
            tree.Count(r => r.IsGroup), tree.Count(r => !r.IsGroup),
            tree,
            top.Sum(r => r.Opening), top.Sum(r => r.Debit), top.Sum(r => r.Credit), top.Sum(r => r.Closing)));
    }
}
