using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

/// <summary>
/// Cash &amp; bank book and the ledger books: account statement, trial balance, and balance sheet.
/// </summary>
internal static partial class LedgerBooksApi
{
    /// <summary>One flat statement line; the client shapes it per the chosen mode. <c>Event</c>
    /// tags the trailing double-entry mirror (the fee + its tax). It is empty for every ordinary
    /// line.</summary>
    public sealed partial record StatementLine(
        string Date, string DocType, string DocNo, string DocId, string GlEntryId,
        string LpoNo, string LpoDate, string Narration, decimal Debit, decimal Credit,
        decimal Balance, string Contra = "", string Event = "");

    /// <summary>Builds the rows of a hierarchical Trial Balance / Balance Sheet render in
    /// pre-order. Each account carries its own leaf totals plus the roll-up of its children
    /// through the parent spine.</summary>
    internal static List<GroupTreeRow> BuildGroupTree(
        IReadOnlyList<TreeAcct> accts, IReadOnlyDictionary<Guid, TreeLeaf> leaves, bool includeZero)
    {
        var byId = accts.ToDictionary(a => a.Id);
        var kids = new Dictionary<Guid, List<TreeAcct>>();
        var roots = new List<TreeAcct>();
        foreach (var a in accts)
        {
            // Accounts that have no parent, point at themselves, or point at a parent outside the
            // list become roots, so every account is reachable from some walk.
            if (a.ParentId is Guid p && p != a.Id && byId.ContainsKey(p))
            {
                if (!kids.TryGetValue(p, out var bucket)) { kids[p] = bucket = new(); }
                bucket.Add(a);
            }
            else roots.Add(a);
        }
        int Cmp(TreeAcct x, TreeAcct y) => NumericCompare(x.Code, y.Code);
        var arrayComparer = Comparer<TreeAcct>.Create(Cmp);
        roots.Sort(arrayComparer);
        foreach (var list in kids.Values) { list.Sort(arrayComparer); }
        var output = new List<GroupTreeRow>();
        var seen = new HashSet<Guid>();
        // Depth-first: each call returns (op, dr, cr, ledgers, kept). A row is kept when
        // includeZero is set or its rolled-up totals reach the 0.0005 dust threshold; a dropped
        // row takes the rows of its children with it.
        (decimal op, decimal dr, decimal cr, int ledgers, bool scope) Walk(TreeAcct a, int level, string? parentCode)
        {
            seen.Add(a.Id);
            var slot = output.Count;                       // pre-order: children append after
            // This is a placeholder, filled in after the children are walked, so a parent row
            // comes before its children even though its totals depend on them.
            output.Add(null!);
            decimal op = 0, dr = 0, cr = 0;
            int ledgers = 0, kidsShown = 0;
            if (kids.TryGetValue(a.Id, out var children))
            {
                foreach (var child in children)
                {
                    // A child already visited (a cycle or a repeated parent link) is skipped, so
                    // its totals are never counted twice and the recursion ends.
                    if (seen.Contains(child.Id)) { continue; }
                    var sub = Walk(child, level + 1, a.Code);   // a cycle just stops its spine
                    op += sub.op; dr += sub.dr; cr += sub.cr;
                    if (sub.scope) { ledgers += sub.ledgers; kidsShown++; }
                }
            }
            // Group accounts never add their own leaf totals; only ledger accounts do. Leaf
            // amounts below the 0.0005 dust threshold in all three columns are ignored.
            if (!a.IsGroup && leaves.TryGetValue(a.Id, out var l) &&
                (Math.Abs(l.Op) >= 0.0005m || Math.Abs(l.Dr) >= 0.0005m || Math.Abs(l.Cr) >= 0.0005m))
            {
                op += l.Op; dr += l.Dr; cr += l.Cr;
            }
            // The dust test runs on the rolled-up totals. A group whose children net to zero in
            // every column is therefore dropped unless includeZero is set.
            var selfHas = Math.Abs(op) >= 0.0005m || Math.Abs(dr) >= 0.0005m || Math.Abs(cr) >= 0.0005m;
            var keep = includeZero || selfHas;
            // A ledger always counts as 1, even when it is dropped. A group counts only the
            // ledgers of its kept children.
            if (!a.IsGroup) { ledgers = 1; }
            if (!keep)
            {
                // Dropping the slot range removes this row and every row its children appended
                // after it, so a pruned branch leaves no orphan rows. The caller only sees scope =
                // false and leaves this subtree's ledger count out of its own count.
                output.RemoveRange(slot, output.Count - slot);
                return (op, dr, cr, ledgers, false);       // no row kept below — own or a child
            }
            output[slot] = new GroupTreeRow(
                a.Code, a.Name, a.IsGroup, level, parentCode, a.Root,
                a.IsGroup ? kidsShown : 0, a.IsGroup ? ledgers : 1,
                op, dr, cr, op + dr - cr);
            return (op, dr, cr, ledgers, true);            // kept
        }
        foreach (var root in roots)
        {
            if (!seen.Contains(root.Id)) { Walk(root, 0, null); }
        }
        // Accounts reachable only through a cycle never hang from a root. Each one starts a fresh
        // walk at level 0, so no account is left out of the output.
        foreach (var a in accts)                           // degenerate cycle stragglers
        {
            if (!seen.Contains(a.Id)) { Walk(a, 0, null); }
        }
        return output;
    }

    /// <summary>Numeric-aware code comparison: digits compare as
    /// numbers, so "1.1" &lt; "1.2" &lt; "1.10" &lt; "2" &lt; "11" (plain Ordinal file-sorts "11"
    /// before "2"); letters compare case-insensitively.</summary>
    internal static int NumericCompare(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int i0 = i, j0 = j;
                while (i < a.Length && char.IsDigit(a[i])) { i++; }
                while (j < b.Length && char.IsDigit(b[j])) { j++; }
                // Leading zeros are removed so that digit runs compare by magnitude. A longer run
                // is then the larger number, and runs of equal length compare as digit strings.
                var na = a.Substring(i0, i - i0).TrimStart('0');
                var nb = b.Substring(j0, j - j0).TrimStart('0');
                // "9" against "10": the lengths are 1 and 2, so "9" sorts first without any
                // parsing. This also avoids overflow on very long digit runs.
                if (na.Length != nb.Length) { return na.Length < nb.Length ? -1 : 1; }
                var c = string.CompareOrdinal(na, nb);
                if (c != 0) { return c; }
                continue;   // equal digit runs (e.g. "01" vs "1") → next token pair
            }
            var cc = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
            if (cc != 0) { return cc; }
            i++; j++;
        }
        // When one string is a prefix of the other, the one with fewer characters left sorts
        // first. For example, "1.1" comes before "1.1a".
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>Cash &amp; Bank book: every cash / bank GL account (explicit Cash or Bank
    /// accounts, or accounts a bank account row backs) with opening / receipts / payments /
    /// closing within the window. Opening documents (source OPENING, opening stock) count toward
    /// the opening. Card-clearing accounts are left out of the book; the result's last figure is
    /// their net as of <c>to</c>.</summary>
    public static async Task<IResult> CashBankBookAsync(
        string? from, string? to, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingBook) is { } deny) { return deny; }
        // Both dates must be exactly yyyy-MM-dd, and surrounding whitespace is trimmed first. A
        // date such as 2024-3-1 is rejected.
        if (!TryDate(from, out var fromDate)) { return ApiErrors.Validation("from must be a YYYY-MM-DD date."); }
        if (!TryDate(to, out var toDate)) { return ApiErrors.Validation("to must be a YYYY-MM-DD date."); }
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var branch = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        // A denial from the branch scope is returned before any query runs.
        if (branch.Error is not null) { return branch.Error; }
        // Every opening-document test in mv must stay identical across op, dr, cr and n. An
        // opening document then counts toward the opening and never toward receipts, payments or
        // the entry count, even when it falls inside the window.
        const string Sql = @"WITH card_clearing AS (SELECT ca.id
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
),
mv AS (
    SELECT g.account_id,
           SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END) AS op,
           SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit ELSE 0 END) AS dr,
           SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.credit ELSE 0 END) AS cr,
           COUNT(*) FILTER (WHERE d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND (g.debit <> 0 OR g.credit <> 0))::int AS n
    FROM gl_entry g JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date
      AND g.account_id IN (SELECT id FROM books) AND (@BranchCodes::text[] IS NULL
 OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    GROUP BY g.account_id
)
SELECT b.code AS Code, b.name AS Name,
       COALESCE((SELECT string_agg(NULLIF(ba.account_no, ''), ', ') FROM bank_account ba WHERE ba.gl_account_id = b.id AND NOT ba.is_deleted), '') AS AccountNo,
       b.kind AS Kind, COALESCE(pa.name, '') AS GroupName,
       COALESCE(mv.op, 0) AS Opening, COALESCE(mv.dr, 0) AS Receipts, COALESCE(mv.cr, 0) AS Payments,
       COALESCE(mv.n, 0) AS Entries, COALESCE(mv.op, 0) + COALESCE(mv.dr, 0) - COALESCE(mv.cr, 0) AS Closing
FROM books b
LEFT JOIN mv ON mv.account_id = b.id
LEFT JOIN account pa ON pa.id = b.parent_id
ORDER BY b.kind DESC, b.code";
        // Card-clearing closing: the debit-credit net of the card-clearing accounts as of <= to,
        // with no opening-document exclusion. Each statement carries its own copy of the
        // card_clearing basis SQL.
        const string Closing = @"WITH card_clearing AS (SELECT ca.id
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
SELECT COALESCE(SUM(g.debit - g.credit), 0)
FROM gl_entry g JOIN doc d ON d.id = g.doc_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date
  AND g.account_id IN (SELECT id FROM card_clearing) AND (@BranchCodes::text[] IS NULL
 OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))";
        // Both queries are given the same branch codes and To date. This keeps the card-clearing
        // net consistent with the book rows for the same cutoff.
        var rows = (await conn.QueryAsync<CashBookRow>(new CommandDefinition(Sql,
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branch.Codes },
            cancellationToken: ct))).AsList();
        var closingBalance = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(Closing,
            new { CompanyId = companyId, To = Iso(toDate), BranchCodes = branch.Codes }, cancellationToken: ct));
        // Kind is compared against the literals "Cash" and "Bank" exactly as the SQL CASE produces
        // them. Any other label would fall out of both subtotals.
        decimal Kind(string k, Func<CashBookRow, decimal> sel) => rows.Where(r => r.Kind == k).Sum(sel);
        return Results.Ok(new CashBookResult(
            Iso(fromDate), Iso(toDate),
            Kind("Cash", r => r.Closing), Kind("Bank", r => r.Closing),
            rows.Sum(r => r.Closing), rows,
            rows.Sum(r => r.Opening), rows.Sum(r => r.Receipts), rows.Sum(r => r.Payments),
            rows.Sum(r => r.Entries), rows.Sum(r => r.Closing), closingBalance));
    }

    // ── ledger books: statement · trial balance · balance sheet ────────────────

    internal static bool TryDate(string? raw, out DateOnly value)
        => DateOnly.TryParseExact(
            (raw ?? "").Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out value);

    internal static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Party account types whose rows key a statement bill code.</summary>
    internal static readonly string[] PartyTypes =
        { "Receivable", "Payable", "CustomerAdvance", "SupplierAdvance" };

    internal static OtherBlock BuildOtherBlock(List<BillRow> rows, Func<BillRow, decimal> amount) => new(
        rows.Count,
        rows.Sum(amount),
        rows.GroupBy(r => r.Opening ? "OPENING" : r.DocType)
            .Select(g => new KindAmount(g.Key, g.Count(), g.Sum(amount)))
            .OrderByDescending(x => x.Amount).ToList(),
        rows);
}
