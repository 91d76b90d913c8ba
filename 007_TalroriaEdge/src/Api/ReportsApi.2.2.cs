/*
 * Builds a hierarchical profit-and-loss, balance sheet or trial balance for the caller's company
 * from general-ledger entries, filtered by date and by the branches the scope allows. The kind
 * chosen decides which account root families are loaded, which date clause goes into the SQL and
 * how totals and net figures are taken. Leaf balances come from one grouped query and are attached
 * to an in-memory account tree. That tree is rolled up from each root and then emitted in a fixed
 * section order. Balance sheets add a synthetic Retained Earnings root, and trial balances add
 * opening and closing columns and a separate carried-forward figure.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ReportsApi
{
    public static async Task<IResult> StatementTreeAsync(string kind, string? from, string? to, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature check runs before any parsing or database work, so a company without the
        // reports feature gets the gate result and nothing else.
        if (ApiErrors.FeatureGate(ent, Feature.AccountingReports) is { } gate) return gate;

        // Trimming and upper-casing mean an input such as " pl" is accepted as PL.
        var k = (kind ?? "PL").Trim().ToUpperInvariant();
        if (k is not ("PL" or "BS" or "TB"))
            return ApiErrors.Validation("kind must be PL, BS or TB.");

        // Root families per statement: P&L = INCOME+EXPENSE; BS = ASSET+LIABILITY+EQUITY; TB = all five.
        var roots = k switch
        {
            "PL" => new[] { "INCOME", "EXPENSE" },
            "BS" => new[] { "ASSET", "LIABILITY", "EQUITY" },
            _ => new[] { "ASSET", "LIABILITY", "EQUITY", "INCOME", "EXPENSE" },
        };

        string? fromIso = null, toIso = null, asOfIso = null;
        string dateClause;
        string periodLabel;
        if (k == "PL")
        {
            // P&L needs both ends of the period; neither date gets a default.
            if (!TryRequiredDate(from, out var df))
                return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
            if (!TryRequiredDate(to, out var dt))
                return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
            fromIso = Iso(df);
            toIso = Iso(dt);
            dateClause = "d.doc_date BETWEEN @From::date AND @To::date";
            periodLabel = fromIso + " to " + toIso;
        }
        else
        {
            // The company's local date is passed as the fallback for asOf, so BS and TB can run
            // without an explicit date.
            var localToday = await LocalTodayAsync(db, scope, ct);
            if (!TryDate(asOf, localToday, out var dA))
                return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
            asOfIso = Iso(dA);
            dateClause = "d.doc_date <= @AsOf::date";
            periodLabel = "As of " + asOfIso;
            // TB carries an optional period start; activity before it feeds the opening column.
            if (k == "TB")
            {
                // DateOnly.MinValue is the fallback for a TB start, and the label changes only
                // when a real start is given. With MinValue as the start, nothing is dated
                // earlier, so every movement lands in the period columns.
                if (!TryDate(from, DateOnly.MinValue, out var dF))
                    return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
                fromIso = Iso(dF);
                if (fromIso != Iso(DateOnly.MinValue))
                    periodLabel = fromIso + " to " + asOfIso;
            }
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A null code list disables the branch filter, because the SQL tests @BranchCodes IS NULL.
        // A returned error result ends the request.
        var (codes, branchErr) = await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchErr != null) return branchErr;

        var pars = new
        {
            CompanyId = companyId,
            From = (string?)fromIso,
            To = (string?)toIso,
            AsOf = (string?)asOfIso,
            BranchCodes = codes,
            Roots = roots,
        };

        // Per-account balances. P&L is period activity; BS is inception-to-date; TB is inception-to-date
        // split into activity before the period start (opening) and activity from then on.
        var openingDef = k == "TB" ? "SUM(CASE WHEN d.doc_date < @From::date THEN g.debit - g.credit ELSE 0 END)" : "0";
        // For TB the debit and credit columns count only entries on or after the start. Earlier
        // entries feed OpeningNet instead.
        var dm = k == "TB" ? "CASE WHEN d.doc_date >= @From::date THEN g.debit ELSE 0 END" : "g.debit";
        var cm = k == "TB" ? "CASE WHEN d.doc_date >= @From::date THEN g.credit ELSE 0 END" : "g.credit";
        var balSql =
            $"SELECT g.account_id AS AccountId,\r\n" +
            $"       {openingDef} AS OpeningNet,\r\n" +
            $"       SUM({dm}) AS Debit,\r\n" +
            $"       SUM({cm}) AS Credit\r\n" +
            $"FROM gl_entry g\r\n" +
            $"JOIN account a ON a.id = g.account_id\r\n" +
            $"JOIN doc d     ON d.id = g.doc_id\r\n" +
            $"WHERE g.company_id = @CompanyId\r\n" +
            $"  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group\r\n" +
            $"  AND {dateClause}\r\n" +
            $"  AND (@BranchCodes::text[] IS NULL\r\n" +
            $"       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))\r\n" +
            $"GROUP BY g.account_id";
        // GROUP BY account_id yields one row per account, so keying the dictionary by AccountId
        // cannot hit a duplicate.
        var balances = (await conn.QueryAsync<BalRow>(
            new CommandDefinition(balSql, pars, flags: CommandFlags.NoCache, cancellationToken: ct)))
            .ToDictionary(r => r.AccountId);

        var treeSql =
            "SELECT id AS Id, code AS Code, name AS Name, parent_id AS ParentId, is_group AS IsGroup, root AS Root\r\n" +
            "FROM account\r\n" +
            "WHERE company_id = @CompanyId AND NOT is_deleted AND root = ANY(@Roots)";
        // Only the statement's root families are loaded here. Balances for accounts outside them,
        // which the unfiltered balance query also returns, find no node and are ignored.
        var accounts = (await conn.QueryAsync<AcctTreeRow>(
            new CommandDefinition(treeSql, pars, flags: CommandFlags.NoCache, cancellationToken: ct))).AsList();

        // Build tree nodes with balances.
        var nodes = accounts.ToDictionary(a => a.Id, a => new AcctNode
        {
            Id = a.Id, Code = a.Code, Name = a.Name, ParentId = a.ParentId, IsGroup = a.IsGroup, Root = a.Root
        });
        // Only leaf accounts take balances directly. Group nodes start at zero and get their
        // figures only through the RollUp calls below.
        foreach (var n in nodes.Values)
        {
            if (!n.IsGroup && balances.TryGetValue(n.Id, out var b))
            {
                if (k == "TB")
                {
                    n.Debit = b.Debit; n.Credit = b.Credit;
                    // The signed opening is split into one side. For example, OpeningNet -150
                    // gives OpeningDebit 0 and OpeningCredit 150. With Debit 400 and Credit 100,
                    // the closing is -150+400-100 = 150, so ClosingDebit is 150.
                    n.OpeningDebit = b.OpeningNet >= 0 ? b.OpeningNet : 0;
                    n.OpeningCredit = b.OpeningNet < 0 ? -b.OpeningNet : 0;
                    var cb = b.OpeningNet + b.Debit - b.Credit;   // closing balance
                    n.ClosingDebit = cb >= 0 ? cb : 0;
                    n.ClosingCredit = cb < 0 ? -cb : 0;
                }
                else
                {
                    n.Debit = b.Debit; n.Credit = b.Credit;
                }
            }
            // A node is linked only when its parent was loaded, which means it is in the same root
            // families and not deleted.
            if (n.ParentId is { } pid && nodes.TryGetValue(pid, out var parent)) parent.Children.Add(n);
        }
        // Nodes whose parent is missing from the loaded set are treated as roots, so they still
        // appear in the output.
        var rootNodes = nodes.Values.Where(n => n.ParentId is null || !nodes.ContainsKey(n.ParentId!.Value)).ToList();
        foreach (var r in rootNodes)
            RollUp(r);

        // BS: post the net P&L to date into Retained Earnings so the equation balances.
        if (k == "BS")
        {
            var plSql =
                "SELECT COALESCE(SUM(g.credit - g.debit), 0)\r\n" +
                "FROM gl_entry g\r\n" +
                "JOIN account a ON a.id = g.account_id\r\n" +
                "JOIN doc d     ON d.id = g.doc_id\r\n" +
                "WHERE g.company_id = @CompanyId\r\n" +
                "  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted\r\n" +
                "  AND a.root IN ('INCOME','EXPENSE')\r\n" +
                "  AND " + dateClause + "\r\n" +
                "  AND (@BranchCodes::text[] IS NULL\r\n" +
                "       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))";
            var plNet = await conn.ExecuteScalarAsync<decimal>(
                new CommandDefinition(plSql, pars, flags: CommandFlags.NoCache, cancellationToken: ct));
            // plNet is credit minus debit, so a profit of 500 becomes Credit 500 on the synthetic
            // root. The node has no parent and is added after RollUp, so it stays a standalone
            // EQUITY section.
            if (plNet != 0)
            {
                rootNodes.Add(new AcctNode {
                    Code = "RETAINED", Name = "Retained Earnings (net P&L)", Root = "EQUITY",
                    Debit = plNet < 0 ? -plNet : 0, Credit = plNet > 0 ? plNet : 0,
                });
            }
        }

        // Report root sections in a fixed order, then render each tree with a computed level depth.
        var outRows = new List<Talroria.Contracts.StatementTreeRowDto>();
        // Sections print as INCOME, EXPENSE, ASSET, LIABILITY, EQUITY. Any other root value sorts
        // last, and ties are ordered by ordinal code.
        static int RootOrder(string root) => root switch
        {
            "INCOME" => 0, "EXPENSE" => 1, "ASSET" => 2, "LIABILITY" => 3, "EQUITY" => 4, _ => 9,
        };
        foreach (var r in rootNodes.OrderBy(r => RootOrder(r.Root)).ThenBy(r => r.Code, StringComparer.Ordinal))
            Emit(r, 0);

        decimal totalDebit, totalCredit;
        // TB totals use the closing columns. The other kinds sum Debit and Credit of the root
        // nodes as left after RollUp, including the Retained Earnings node on a BS.
        if (k == "TB") { totalDebit = rootNodes.Sum(r => r.ClosingDebit); totalCredit = rootNodes.Sum(r => r.ClosingCredit); }
        else { totalDebit = rootNodes.Sum(r => r.Debit); totalCredit = rootNodes.Sum(r => r.Credit); }
        decimal net;
        string netLabel;
        if (k == "PL")
        {
            // Income is credit-normal and expense debit-normal. For example, income credits 1,000
            // and expense debits 600 give a Net Profit of 400.
            var income = rootNodes.Where(r => r.Root == "INCOME").Sum(r => r.Credit - r.Debit);
            var expense = rootNodes.Where(r => r.Root == "EXPENSE").Sum(r => r.Debit - r.Credit);
            net = income - expense; netLabel = "Net Profit";
        }
        else if (k == "BS")
        {
            // The Retained Earnings node counts as EQUITY here, which is what lets this difference
            // come out at zero when the ledger balances.
            var assets = rootNodes.Where(r => r.Root == "ASSET").Sum(r => r.Debit - r.Credit);
            var capital = rootNodes.Where(r => r.Root is "LIABILITY" or "EQUITY").Sum(r => r.Credit - r.Debit);
            net = assets - capital; netLabel = "Assets − (Liabilities + Equity)";
        }
        else { net = totalDebit - totalCredit; netLabel = "Debit − Credit"; }

        // Carried-forward opening before the period start (TB).
        decimal openingNet = 0;
        if (k == "TB")
        {
            var openSql =
                "SELECT COALESCE(SUM(g.debit - g.credit), 0)\r\n" +
                "FROM gl_entry g\r\n" +
                "JOIN account a ON a.id = g.account_id\r\n" +
                "JOIN doc d     ON d.id = g.doc_id\r\n" +
                "WHERE g.company_id = @CompanyId\r\n" +
                "  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group\r\n" +
                "  AND d.doc_date < @From::date\r\n" +
                "  AND (@BranchCodes::text[] IS NULL\r\n" +
                "       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))";
            // This figure covers all non-group accounts before the start, without a root filter.
            // It is taken from the database rather than from the tree.
            openingNet = await conn.ExecuteScalarAsync<decimal>(
                new CommandDefinition(openSql, pars, flags: CommandFlags.NoCache, cancellationToken: ct));
        }
        // These sums stay zero for PL and BS, because only the TB branch sets the opening and
        // closing fields.
        var openingDebit = rootNodes.Sum(r => r.OpeningDebit);
        var openingCredit = rootNodes.Sum(r => r.OpeningCredit);
        var closingDebit = rootNodes.Sum(r => r.ClosingDebit);
        var closingCredit = rootNodes.Sum(r => r.ClosingCredit);

        // For a BS no start date is ever set, so the DTO gets an empty string for it.
        return Results.Ok(new Talroria.Contracts.StatementTreeDto(
            k, periodLabel, outRows, totalDebit, totalCredit, net, netLabel, fromIso ?? "",
            openingNet, openingDebit, openingCredit, closingDebit, closingCredit));
    }
}
