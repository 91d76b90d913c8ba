/*
 * Builds one of three ledger statements (P&L, balance sheet or trial balance) as an account tree
 * and returns it as a single DTO. It validates the kind and dates, resolves the company and branch
 * filter, and sums posted ledger lines per leaf account in one grouped query. It then loads the
 * account hierarchy for the chosen roots, puts the balances on the leaves and rolls them up. For
 * the balance sheet it adds a retained-earnings line. Finally it flattens the tree in a fixed root
 * order and computes totals, a kind-specific net figure and, for the trial balance, opening and
 * closing figures.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    // P&L / Balance Sheet / Trial Balance: the flattened indented account tree,
    // fed straight to the shared StatementTree renderer.
    // Roll-up: leaf balances are carried up to every ancestor, so parent accounts
    // surface even when only their children carry activity.
    public static async Task<IResult> StatementTreeAsync(string? kind,
        string? from, string? to, string? asOf, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? branch = null)
    {
        // The feature gate runs before any input is parsed, so a caller without basic accounting
        // gets the gate result even when the kind is invalid.
        if (ApiErrors.FeatureGate(ent, Feature.BasicAccounting) is { } gate) return gate;

        // A null kind falls back to PL, and case and surrounding spaces are ignored, so " tb" is
        // accepted as TB.
        var k = (kind ?? "PL").Trim().ToUpperInvariant();
        if (k is not ("PL" or "BS" or "TB"))
            return ApiErrors.Validation("kind must be PL, BS or TB.");

        // The trial balance takes all five roots. The other kinds take only the roots their
        // statement shows, and the tree query filters by these.
        var roots = k switch
        {
            "PL" => new[] { "INCOME", "EXPENSE" },
            "BS" => new[] { "ASSET", "LIABILITY", "EQUITY" },
            _ => new[] { "ASSET", "LIABILITY", "EQUITY", "INCOME", "EXPENSE" }
        };

        // These are left null for kinds that do not use them; the shared parameter object below
        // passes them through as nulls.
        string? fromIso = null, toIso = null, asOfIso = null;
        string dateClause;
        string periodLabel;

        if (k == "PL")
        {
            if (!TryRequiredDate(from, out var f))
                return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
            if (!TryRequiredDate(to, out var t))
                return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
            fromIso = Iso(f); toIso = Iso(t);
            // The P&L has both a lower and an upper bound and leaves out documents of type 'YEC'.
            dateClause = "d.doc_date BETWEEN @From::date AND @To::date AND d.doc_type <> 'YEC'";
            periodLabel = $"{fromIso} to {toIso}";
        }
        else
        {
            // The company's local date is used as the as-of date only when asOf is omitted.
            var today = await LocalTodayAsync(db, scope, ct);
            if (!TryDate(asOf, today, out var ao))
                return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
            asOfIso = Iso(ao);
            // Balance sheet and trial balance are cumulative: every document up to the as-of date
            // counts, with no lower bound.
            dateClause = "d.doc_date <= @AsOf::date";
            periodLabel = $"As of {asOfIso}";
            if (k == "TB")
            {
                // Optional period start, defaulting to 1 January of the as-of year.
                // Activity before it feeds the opening columns.
                if (!TryDate(from, new DateOnly(ao.Year, 1, 1), out var f))
                    return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
                // For example, an as-of date in June with no from gives 1 January of that year,
                // and the label becomes a range.
                fromIso = Iso(f);

                // A from date of DateOnly.MinValue means no period start, so the
                // as-of label stays.
                if (fromIso != Iso(DateOnly.MinValue))
                    periodLabel = $"{fromIso} to {asOfIso}";
            }
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Branch filter: narrows every query below to the selected branches.
        var (branchCodes, bad) = await EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        // An invalid branch selection returns its error before any balance is read.
        if (bad is not null) return bad;

        var pars = new { CompanyId = companyId, From = fromIso, To = toIso, AsOf = asOfIso, BranchCodes = branchCodes, Roots = roots };
        // For TB, OpeningNet takes lines dated before From plus opening-type documents (source
        // OPENING, type OST, or ADJ with reason 'Opening stock') at any date up to AsOf. Debit and
        // Credit take only non-opening lines inside the period, so an opening document dated in
        // the period lands in the opening columns. For PL and BS, OpeningNet is 0 and Debit and
        // Credit are plain sums. GROUP BY gives one row per account, so ToDictionary sees no
        // duplicate keys.
        var balances = (await conn.QueryAsync<BalRow>(
            new CommandDefinition($"""
SELECT g.account_id AS AccountId,
       {(k == "TB" ? "SUM(CASE WHEN d.doc_date < @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END)" : "0")} AS OpeningNet,
       SUM({(k == "TB" ? "CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit ELSE 0 END" : "g.debit")}) AS Debit,
       SUM({(k == "TB" ? "CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.credit ELSE 0 END" : "g.credit")}) AS Credit
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d     ON d.id = g.doc_id
WHERE g.company_id = @CompanyId
  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
  AND {dateClause}
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
GROUP BY g.account_id
""", pars, cancellationToken: ct))).ToDictionary(r => r.AccountId);

        // Every non-deleted account under the chosen roots is loaded, including group accounts and
        // accounts without activity, so the full hierarchy can be built.
        var tree = (await conn.QueryAsync<AcctTreeRow>(
            new CommandDefinition("""
SELECT id AS Id, code AS Code, name AS Name, parent_id AS ParentId, is_group AS IsGroup, root AS Root
FROM account
WHERE company_id = @CompanyId AND NOT is_deleted AND root = ANY(@Roots)
""", pars, cancellationToken: ct))).AsList();

        var nodes = tree.ToDictionary(a => a.Id, a => new AcctNode
        {
            Id = a.Id, Code = a.Code, Name = a.Name, ParentId = a.ParentId, IsGroup = a.IsGroup, Root = a.Root
        });
        foreach (var n in nodes.Values)
        {
            // Leaf balances; for the Trial Balance the opening net is split into
            // its debit or credit side. Each node is then hung under its parent.
            if (!n.IsGroup && balances.TryGetValue(n.Id, out var bal))
            {
                if (k == "TB")
                {
                    n.Debit = bal.Debit;
                    n.Credit = bal.Credit;
                    // Example: an OpeningNet of -250 gives OpeningDebit 0 and OpeningCredit 250.
                    n.OpeningDebit = bal.OpeningNet >= 0 ? bal.OpeningNet : 0;
                    n.OpeningCredit = bal.OpeningNet < 0 ? -bal.OpeningNet : 0;
                    // Closing is the pure algebra (opening + period drs − crs) —
                    // asOf is a hard cutoff, so this equals the full running
                    // balance up to asOf.
                    var clo = bal.OpeningNet + bal.Debit - bal.Credit;
                    // Example: opening -250 plus debits of 400 minus credits of 100 gives a
                    // closing of 50, so ClosingDebit is 50 and ClosingCredit is 0.
                    n.ClosingDebit = clo >= 0 ? clo : 0;
                    n.ClosingCredit = clo < 0 ? -clo : 0;
                }
                else { n.Debit = bal.Debit; n.Credit = bal.Credit; }
            }
            // A node whose parent is not in the loaded set is never attached. Because its ParentId
            // is not null, it is not a root either, so it does not appear in the output.
            if (n.ParentId is { } pid && nodes.TryGetValue(pid, out var parent)) parent.Children.Add(n);
        }

        var rootNodes = nodes.Values.Where(n => n.ParentId is null).ToList();
        // The roll-up starts only from roots, so it reaches exactly the nodes attached to a root.
        foreach (var r in rootNodes) Rollup(r);

        if (k == "BS")
        {
            // Retained earnings = cumulative net P&L up to the as-of date, shown
            // as a synthetic equity line.
            var pl = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition($"""
SELECT COALESCE(SUM(g.credit - g.debit), 0)
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d     ON d.id = g.doc_id
WHERE g.company_id = @CompanyId
  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
  AND a.root IN ('INCOME','EXPENSE')
  AND {dateClause}
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
""", pars, cancellationToken: ct));
            // Example: income credits of 1000 and expense debits of 700 give pl = 300, which
            // becomes a 300 credit on equity. This line is added after the roll-up and has no
            // children. The query uses the balance-sheet date clause, so 'YEC' documents are
            // included here.
            if (pl != 0)
                rootNodes.Add(new AcctNode
                {
                    Code = "RETAINED", Name = "Retained Earnings (net P&L)", Root = "EQUITY",
                    Debit = pl < 0 ? -pl : 0, Credit = pl > 0 ? pl : 0
                });
        }

        var outRows = new List<StatementTreeRowDto>();
        var emitter = new StatementTreeBuilder { nodes = nodes, outRows = outRows };
        // Root types not listed here sort last.
        static int RootOrder(string? r) => r switch { "INCOME" => 0, "EXPENSE" => 1, "ASSET" => 2, "LIABILITY" => 3, "EQUITY" => 4, _ => 5 };
        // Within a root type, nodes sort by code in ordinal order. The retained-earnings line
        // therefore sorts among the equity roots by its code.
        foreach (var r in rootNodes.OrderBy(n => RootOrder(n.Root)).ThenBy(n => n.Code, StringComparer.Ordinal))
            emitter.Emit(r, 0);

        // Trial balance totals use the closing columns; the other kinds use the period debit and
        // credit of the root nodes.
        var totalDebit = k == "TB" ? rootNodes.Sum(r => r.ClosingDebit) : rootNodes.Sum(r => r.Debit);
        var totalCredit = k == "TB" ? rootNodes.Sum(r => r.ClosingCredit) : rootNodes.Sum(r => r.Credit);
        decimal net;
        string netLabel;
        if (k == "PL")
        {
            // Income is credit-positive and expense is debit-positive. For example, 1000 of income
            // and 700 of expense give a net profit of 300.
            var income = rootNodes.Where(r => r.Root == "INCOME").Sum(r => r.Credit - r.Debit);
            var expense = rootNodes.Where(r => r.Root == "EXPENSE").Sum(r => r.Debit - r.Credit);
            net = income - expense;
            netLabel = "Net Profit";
        }
        else if (k == "BS")
        {
            var assets = rootNodes.Where(r => r.Root == "ASSET").Sum(r => r.Debit - r.Credit);
            var liabEq = rootNodes.Where(r => r.Root is "LIABILITY" or "EQUITY").Sum(r => r.Credit - r.Debit);
            // With the retained-earnings line included, this is zero when assets equal liabilities
            // plus equity.
            net = assets - liabEq;
            netLabel = "Assets − (Liabilities + Equity)";
        }
        else
        {
            // When the closing columns balance, this is zero.
            net = totalDebit - totalCredit;
            netLabel = "Debit − Credit";
        }

        decimal openingBalanceTotal = 0;
        if (k == "TB")
        {
            // This is a single net figure across all leaf accounts, using the same opening rule as
            // OpeningNet: lines before From, plus opening-type documents up to AsOf.
            openingBalanceTotal = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition($"""
SELECT COALESCE(SUM(g.debit - g.credit), 0)
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d     ON d.id = g.doc_id
WHERE g.company_id = @CompanyId
  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
  AND (d.doc_date < @From::date OR ((COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) AND d.doc_date <= @AsOf::date))
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
""", pars, cancellationToken: ct));
        }
        // These sum the root nodes, so they depend on the roll-up having carried leaf values to
        // the roots. For PL and BS, this method never sets the opening or closing columns on
        // leaves.
        var totalOpeningDebit = rootNodes.Sum(r => r.OpeningDebit);
        var totalOpeningCredit = rootNodes.Sum(r => r.OpeningCredit);
        var totalClosingDebit = rootNodes.Sum(r => r.ClosingDebit);
        var totalClosingCredit = rootNodes.Sum(r => r.ClosingCredit);

        return Results.Ok(new StatementTreeDto(k, periodLabel, outRows,
            totalDebit, totalCredit, net, netLabel, fromIso ?? "",
            openingBalanceTotal, totalOpeningDebit, totalOpeningCredit,
            totalClosingDebit, totalClosingCredit));
    }
}
