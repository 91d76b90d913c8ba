using System.Data;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

/// <summary>
/// The four financial statements (trial balance, trading / profit &amp; loss, balance sheet,
/// cash and fund flow) are built on general-ledger aggregation, grouped by account group and
/// classified by account_type. This is their foundation: one shared account / period /
/// group-resolution layer that every statement sits on top of, so the statements cannot
/// come to different net-asset figures.
/// <para>Conventions: accounts live in a tree (account.parent_id) rooted by nature
/// (account.root: ASSET/LIABILITY/EQUITY/INCOME/EXPENSE); account_type is the semantic tag.
/// Amounts carry natural sign — debit-positive inside, flipped at the output boundary.
/// Opening stock entries (source 'OPENING', doc_type OST, or an ADJ with reason
/// 'Opening stock') always count as opening, never as period movement: they record stock,
/// they are not revenue. Centre filters are a SLICE of the entries; the stock-ledger value
/// is only read when no centre filter is set.</para>
/// </summary>
internal static class StatementBooksApi
{
    public static void MapTalroriaStatementBooks(this IEndpointRouteBuilder api)
    {
        // ------------------------------------------------------------------ trial balance

        api.MapGet("/reports/fin-trial-balance", TrialBalanceAsync);

        api.MapGet("/reports/fin-trading-pl", TradingPlAsync);
        api.MapGet("/reports/fin-balance-sheet", BalanceSheetAsync);
        api.MapGet("/reports/fin-cash-flow", CashFlowAsync);
        api.MapGet("/reports/fin-fund-flow", FundFlowAsync);
    }

    /// <summary>
    /// Matched against the joined doc row d, so every query using it must alias doc as d. An entry
    /// matching any of the three tests counts as opening whatever its date, so an opening-stock
    /// entry dated inside the period never reaches Debit, Credit, Excl or Purch.
    /// </summary>
    private static readonly string OpeningDocSql =
        "(COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))";

    // --- dates & context -----------------------------------------------------

    /// <summary>`to` defaults to today; `from` to 01-01 of that year — the calendar year.</summary>
    private static (DateOnly From, DateOnly To, string? Error) Dates(string? from, string? to)
    {
        var t = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(to) && !LedgerBooksApi.TryDate(to, out t))
            return (default, default, "to must be a YYYY-MM-DD date.");
        // Set only after `to` has parsed. Before that, t may have been overwritten by a failed
        // TryDate.
        var f = new DateOnly(t.Year, 1, 1);
        if (!string.IsNullOrWhiteSpace(from) && !LedgerBooksApi.TryDate(from, out f))
            return (default, default, "from must be a YYYY-MM-DD date.");
        // The empty `from` default is taken from the parsed `to`, so an explicit `to` in another
        // year moves the default start with it.
        return f > t ? (default, default, "from must not be after to.") : (f, t, null);
    }

    /// <summary>Centre codes are compared upper-cased, so the match normalises whatever
    /// the client sent.</summary>
    private static string? Centre(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();

    /// <summary>One read of the whole model: every account (root known) and the per-account
    /// period sums over [.., to], split relative to `from`:
    /// <c>Opening</c> = movement before `from` OR a stock-opening entry (inside or outside
    /// the period); <c>Debit/Credit</c> = the rest, in period;
    /// <c>Excl</c> = the in-period YEC/AOB flow and <c>Purch</c> = the in-period GRN/PI/PR
    /// flow. The trial balance takes the whole range (<c>Opening + Debit − Credit</c>).
    /// Centre filters keep matching entries only → <see cref="Ctx.CentreFiltered"/>; the
    /// branch filter always applies to the document header's <c>branch_id</c>.</summary>
    internal static async Task<Ctx> LoadAsync(NpgsqlConnection conn, Guid companyId, DateOnly from,
        DateOnly to, string[]? branchCodes, string? costCenter, string? jobCenter,
        string? projectCenter, CancellationToken ct)
    {
        var ctx = new Ctx { From = from, To = to };
        var accounts = await conn.QueryAsync<Acct>(new CommandDefinition(
            @"SELECT id AS Id, code AS Code, name AS Name, parent_id AS ParentId, root AS Root, is_group AS IsGroup, account_type AS AccountType
FROM account WHERE company_id = @CompanyId AND NOT is_deleted", new { CompanyId = companyId }, cancellationToken: ct));
        foreach (var a in accounts) ctx.Accounts[a.Id] = a;

        var args = new { CompanyId = companyId, From = Iso(from), To = Iso(to),
            BranchCodes = branchCodes, CostCenter = Centre(costCenter),
            JobCenter = Centre(jobCenter), ProjectCenter = Centre(projectCenter) };
        // A set centre marks the load as a slice. This flag alone decides whether the stock-ledger
        // value is read.
        ctx.CentreFiltered = args.CostCenter != null || args.JobCenter != null || args.ProjectCenter != null;

        // Branch = the document's location (doc.branch_id), never the entry ledger's
        // g.branch_id.
        var rows = await conn.QueryAsync<RawSum>(new CommandDefinition($@"SELECT g.account_id AS AccountId,
       COALESCE(SUM(CASE WHEN d.doc_date < @From::date OR ({OpeningDocSql}) THEN g.debit - g.credit ELSE 0 END), 0) AS Opening,
       COALESCE(SUM(CASE WHEN d.doc_date >= @From::date AND NOT ({OpeningDocSql}) THEN g.debit ELSE 0 END), 0) AS Debit,
       COALESCE(SUM(CASE WHEN d.doc_date >= @From::date AND NOT ({OpeningDocSql}) THEN g.credit ELSE 0 END), 0) AS Credit,
       COALESCE(SUM(CASE WHEN d.doc_date >= @From::date AND NOT ({OpeningDocSql}) AND d.doc_type IN ('YEC', 'AOB') THEN g.debit - g.credit ELSE 0 END), 0) AS Excl,
       COALESCE(SUM(CASE WHEN d.doc_date >= @From::date AND NOT ({OpeningDocSql}) AND d.doc_type IN ('GRN', 'PI', 'PR') THEN g.debit - g.credit ELSE 0 END), 0) AS Purch
FROM gl_entry g
JOIN doc d ON d.id = g.doc_id
JOIN account a ON a.id = g.account_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
  AND d.doc_date <= @To::date
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
  AND (@CostCenter::text IS NULL OR g.cost_center_id IN (SELECT id FROM cost_center WHERE company_id = @CompanyId AND upper(code) = @CostCenter))
  AND (@JobCenter::text IS NULL OR g.job_center_id IN (SELECT id FROM job_center WHERE company_id = @CompanyId AND upper(code) = @JobCenter))
  AND (@ProjectCenter::text IS NULL OR g.project_center_id IN (SELECT id FROM project_center WHERE company_id = @CompanyId AND upper(code) = @ProjectCenter))
GROUP BY g.account_id", args, cancellationToken: ct));
        // Sums for accounts missing from the account map are dropped instead of failing the load.
        foreach (var r in rows)
            if (ctx.Accounts.TryGetValue(r.AccountId, out var a))
                ctx.Ledgers.Add(new Led { A = a, Opening = r.Opening, Debit = r.Debit, Credit = r.Credit, Excl = r.Excl, Purch = r.Purch });

        // Card-payment clearing ledgers: not real cash until settled.
        ctx.CardClearing = (await conn.QueryAsync<Guid>(new CommandDefinition(@"WITH card_clearing AS (SELECT ca.id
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
          AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = ca.id))) SELECT id FROM card_clearing", new { CompanyId = companyId }, cancellationToken: ct))).ToHashSet();

        // Stock VALUE up to `to` (Σ stock_ledger.value_delta, active docs). It is only
        // comparable when no centre dimension is set — stock value is not
        // centre-attributable in this model — so it stays unset otherwise.
        if (!ctx.CentreFiltered)
            ctx.StockLedgerValue = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(@"SELECT COALESCE(SUM(s.value_delta), 0)
FROM stock_ledger s JOIN doc d ON d.id = s.doc_id
WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))", args, cancellationToken: ct));

        return ctx;
    }

    private static async Task<(Ctx? Ctx, IResult? Bad)> OpenAsync(string? from, string? to,
        string? costCenter, string? jobCenter, string? projectCenter, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate and date validation run before any database work, so rejected requests
        // never open a connection.
        if (ApiErrors.FeatureGate(ent, Feature.Books) is { } feature) return (null, feature);
        var (dateFrom, dateTo, error) = Dates(from, to);
        if (error != null) return (null, ApiErrors.Validation(error));
        var companyId = await scope.CompanyIdAsync(ct);
        // The connection is disposed when this method returns. The returned Ctx must therefore
        // already hold everything, which it does because the Dapper queries are buffered and
        // awaited in LoadAsync.
        await using var conn = await db.OpenConnectionAsync(ct);
        var (codes, bad) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, branch, ct);
        if (bad != null) return (null, bad);
        return (await LoadAsync(conn, companyId, dateFrom, dateTo, codes, costCenter, jobCenter, projectCenter, ct), null);
    }

    private static string Iso(DateOnly d) => LedgerBooksApi.Iso(d);

    private static StmtDrill LedgerDrill(Acct a) => new("ledger", a.Code);

    private static StmtLine LedgerLine(Acct a, decimal amount) => new(a.Name, a.Code, amount, LedgerDrill(a));

    /// <summary>Drill target for a bucket of ledgers: the shared parent group when there is
    /// one (bank branches → the Bank group), else the single ledger.</summary>
    private static StmtDrill? DrillOf(Ctx ctx, IReadOnlyList<Led> set)
    {
        if (set.Count == 0) return null;
        // A single ledger drills to itself even when it has a parent.
        if (set.Count == 1) return LedgerDrill(set[0].A);
        // Only the first ledger's parent is used as the shared group; the other members' parents
        // are not compared.
        var parent = ctx.Parent(set[0].A);
        // Several ledgers with no parent fall back to the first ledger.
        return parent != null ? new StmtDrill("group", parent.Code) : LedgerDrill(set[0].A);
    }

    // --- trial balance -------------------------------------------------------

    /// <summary>
    /// GET /reports/fin-trial-balance — the foundation statement: every ledger with
    /// Opening = movement before <c>from</c> plus any stock-opening entry (inside or outside
    /// the period), Dr = in-period debits, Cr = in-period credits, Closing; totals row;
    /// ordered by account group, then parent group, then ledger name. Ledgers with no
    /// opening and no activity are omitted — <c>includeZero=true</c> restores every active
    /// ledger.
    /// </summary>
    public static async Task<IResult> TrialBalanceAsync(string? from, string? to,
        string? costCenter, string? jobCenter, string? projectCenter, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        bool? includeZero = null)
    {
        var (ctx, bad) = await OpenAsync(from, to, costCenter, jobCenter, projectCenter,
            branch, ent, db, scope, ct);
        if (bad != null) return bad;
        var ledgers = ctx!.Ledgers.ToList();
        // Zero rows come from Accounts, which already excludes deleted accounts. Group accounts
        // are skipped so the rows stay ledgers only.
        if (includeZero == true)
        {
            // Every non-group ledger without entries joins the list with zero sums.
            var withEntries = ledgers.Select(l => l.A.Id).ToHashSet();
            ledgers.AddRange(ctx.Accounts.Values
                .Where(x => !x.IsGroup && !withEntries.Contains(x.Id))
                .Select(x => new Led { A = x }));
        }
        var rows = ledgers
            .Where(l => includeZero == true || l.Opening != 0 || l.Debit != 0 || l.Credit != 0)
            .Select(l =>
            {
                var (gId, gName, gCode, gKey) = ctx.RootGroupOf(l.A);
                var parent = ctx.Parent(l.A);
                // A ledger without a parent uses its root group as the parent, so the second sort
                // key is never null.
                return (l, gId, gName, gCode, gKey, pName: parent?.Name ?? gName, pCode: parent?.Code ?? gCode);
            })
            .OrderBy(x => x.gKey, StringComparer.Ordinal)
            .ThenBy(x => x.pName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.l.A.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => new FinTbRowDto(x.gName, x.pName, x.pCode, x.l.A.Code, x.l.A.Name,
                x.l.Opening > 0 ? x.l.Opening : 0, x.l.Opening < 0 ? -x.l.Opening : 0,
                x.l.Debit, x.l.Credit, x.l.Closing > 0 ? x.l.Closing : 0, x.l.Closing < 0 ? -x.l.Closing : 0))
            .ToList();
        var totals = new FinTbTotalsDto(rows.Sum(r => r.OpeningDr), rows.Sum(r => r.OpeningCr),
            rows.Sum(r => r.Debit), rows.Sum(r => r.Credit), rows.Sum(r => r.ClosingDr), rows.Sum(r => r.ClosingCr));
        // The first difference is closing Dr − Cr over the shown rows. The second sums Opening
        // over the loaded ledgers only, so includeZero cannot change it.
        return Results.Ok(new FinTrialBalanceDto(Iso(ctx.From), Iso(ctx.To), rows, totals,
            totals.ClosingDr - totals.ClosingCr, ctx.Ledgers.Sum(l => l.Opening)));
    }

    // --- statement building blocks + P&L --------------------------------------

    /// <summary>A statement block from ledgers: one line per ledger (signed flow by default,
    /// or an explicit per-ledger amount, e.g. purchases for the stock block), ordered by
    /// ledger code into a total with a drillable header (one line → its ledger; several
    /// → the shared parent group when there is one).</summary>
    private static StmtBlock Block(Ctx ctx, string label, IEnumerable<Led> set, bool income,
        Func<Led, decimal>? amountOf = null)
    {
        var lines = set.Select(l => (l, amt: amountOf != null ? amountOf(l)
                : income ? -l.Flow : l.Flow))
            .Where(x => x.amt != 0)
            .OrderBy(x => x.l.A.Code, StringComparer.Ordinal)
            .Select(x => LedgerLine(x.l.A, x.amt))
            .ToList();
        // Block members are the ledgers whose code produced a non-zero line. Zero-amount ledgers
        // therefore do not affect which group the header drills to.
        var members = set.Where(l => lines.Any(x => x.Code == l.A.Code)).ToList();
        return new StmtBlock(label, lines.Sum(x => x.Amount), lines, DrillOf(ctx, members));
    }

    /// <summary>GET /reports/fin-trading-pl — Trading A/c then Profit &amp; Loss A/c,
    /// top-down to net profit. <c>reconciled</c> is true when the cost-of-sales adjustment
    /// and the stock-ledger difference are zero and net profit equals
    /// −Σ(INCOME + EXPENSE) flow.</summary>
    public static async Task<IResult> TradingPlAsync(string? from, string? to,
        string? costCenter, string? jobCenter, string? projectCenter, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var (ctx, bad) = await OpenAsync(from, to, costCenter, jobCenter, projectCenter,
            branch, ent, db, scope, ct);
        if (bad != null) return bad;
        return Results.Ok(BuildTradingPl(ctx!));
    }

    internal static FinTradingPlDto BuildTradingPl(Ctx ctx)
    {
        var incomes = ctx.Ledgers.Where(l => l.A.Root == "INCOME").ToList();
        var salesS = incomes.Where(l => l.A.AccountType is "Sales" or "SalesReturns").ToList();
        var directInc = incomes.Where(l => l.A.AccountType is not ("Sales" or "SalesReturns")).ToList();
        var netSales = Block(ctx, "Sales", salesS, income: true);
        // trueDirect holds the same Led instances as directInc, so the Contains on the next line
        // matches by reference.
        var trueDirect = directInc.Where(ctx.IsDirect).ToList();
        var indirectIncome = directInc.Where(l => !trueDirect.Contains(l)).ToList();
        var directIn = Block(ctx, "Direct income", trueDirect, income: true);
        var indirectIn = Block(ctx, "Indirect income", indirectIncome, income: true);

        var expenses = ctx.Ledgers.Where(l => l.A.Root == "EXPENSE").ToList();
        var stock = ctx.Ledgers.Where(ctx.IsInventory).ToList();
        // COGS ledgers are left out of both expense blocks; they feed only cosLedger.
        var cos = expenses.Where(l => l.A.AccountType == "COGS").ToList();
        var trueDirectExp = expenses.Where(l => l.A.AccountType != "COGS" && ctx.IsDirect(l)).ToList();
        var directExp = Block(ctx, "Direct expenses", trueDirectExp, income: false);
        var indirectExp = Block(ctx, "Indirect expenses", expenses.Where(l => l.A.AccountType != "COGS" && !ctx.IsDirect(l)), income: false);

        var openStock = stock.Sum(l => l.Opening);
        var closingStock = stock.Sum(l => l.Closing);
        // Purchases are the in-period GRN/PI/PR flow on inventory ledgers, not on expense ledgers.
        var purchases = Block(ctx, "Purchases", stock, income: false, l => l.Purch);
        var openingStock = new StmtLine("Opening stock", "", openStock, DrillOf(ctx, stock.Where(l => l.Opening != 0 || l.Closing != 0 || l.Purch != 0).ToList()));
        var closingStockLine = new StmtLine("Closing stock", "", closingStock, DrillOf(ctx, stock.Where(l => l.Opening != 0 || l.Closing != 0 || l.Purch != 0).ToList()));

        // Trading result from the stock side: sales + closing stock − opening stock − purchases −
        // direct expenses. With sales 1000, closing 300, opening 200, purchases 600 and direct
        // expenses 50, this gives 450.
        var cosAmount = netSales.Total + closingStock - openStock - purchases.Total - directExp.Total;
        // Trading result from the ledger side: sales less posted COGS flow less direct expenses.
        // With COGS flow 500 and the same figures as above, this also gives 450.
        var cosLedger = netSales.Total - cos.Sum(l => l.Flow) - directExp.Total;
        // Any mismatch between the two views shows as a separate adjustment line, not hidden
        // inside gross profit. Zero here is one of the conditions for the reconciled flag.
        var cosAdj = cosLedger - cosAmount;
        // Algebraically this equals cosLedger, so gross profit always follows the posted ledgers;
        // the stock-side view only drives the adjustment.
        var grossProfit = cosAmount + cosAdj;

        var netProfit = grossProfit + directIn.Total + indirectIn.Total - indirectExp.Total;
        // Independent check: every INCOME and EXPENSE flow, negated so profit is positive. Net
        // profit should equal this whenever every P&L ledger landed in one of the blocks.
        var matching = -ctx.Ledgers.Where(l => l.A.Root is "INCOME" or "EXPENSE").Sum(l => l.Flow);
        return new FinTradingPlDto(Iso(ctx.From), Iso(ctx.To),
            openingStock, purchases, directExp, cosAdj, netSales, closingStockLine,
            grossProfit, directIn, indirectIn, indirectExp, netProfit, matching,
            ctx.StockLedgerValue, ctx.StockLedgerValue is { } sl ? closingStock - sl : null,
            cosAdj == 0 && (ctx.StockLedgerValue is not { } sl2 || closingStock - sl2 == 0)
                        && netProfit == matching);
    }

    /// <summary>GET /reports/fin-balance-sheet — point-in-time at <c>to</c>. Closing
    /// stock is the Trading A/c closing-stock line (the two must agree). Assets are the
    /// non-inventory ASSET groups plus closing stock; the other side is the
    /// LIABILITY/EQUITY groups plus the derived surplus lines (prior, period, excluded
    /// year-end flow) and the opening difference.</summary>
    public static async Task<IResult> BalanceSheetAsync(string? from, string? to,
        string? costCenter, string? jobCenter, string? projectCenter, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var (ctx, bad) = await OpenAsync(from, to, costCenter, jobCenter, projectCenter,
            branch, ent, db, scope, ct);
        if (bad != null) return bad;
        return Results.Ok(BuildBalanceSheet(ctx!));
    }

    internal static FinBalanceSheetDto BuildBalanceSheet(Ctx ctx)
    {
        var stock = ctx.Ledgers.Where(ctx.IsInventory).ToList();
        var closingStock = stock.Sum(l => l.Closing);
        var closingStockLine = new StmtLine("Closing stock", "", closingStock,
            DrillOf(ctx, stock.Where(l => l.Closing != 0).ToList()));
        var assets = GroupBlocks(ctx, l => l.A.Root == "ASSET" && !ctx.IsInventory(l), 1);
        var liabilities = GroupBlocks(ctx, l => l.A.Root is "LIABILITY" or "EQUITY", -1);

        var pl = ctx.Ledgers.Where(l => l.A.Root is "INCOME" or "EXPENSE").ToList();
        // Income and expense balances from before the period (or from opening entries) are folded
        // into the funding side as prior surplus. This is why the P&L ledgers themselves never
        // appear as balance-sheet lines.
        var priorSurplus = -pl.Sum(l => l.Opening);
        var periodSurplus = -pl.Sum(l => l.Flow);
        // The YEC/AOB flow is kept out of Flow, so it is added back here. Without it, a period
        // containing a year-end closing would leave the sheet out by that amount.
        var excluded = -pl.Sum(l => l.Excl);
        // This is the same Σ Opening as the trial balance's opening difference. It is non-zero
        // only when opening entries do not balance across ledgers, and it sits on the funding side
        // so the sheet still totals.
        var openingDiff = ctx.Ledgers.Sum(l => l.Opening);

        var assetTotal = assets.Sum(g => g.Amount) + closingStock;
        var liabTotal = liabilities.Sum(g => g.Amount) + priorSurplus + periodSurplus + excluded + openingDiff;
        return new FinBalanceSheetDto(Iso(ctx.From), Iso(ctx.To), liabilities, assets, closingStockLine,
            priorSurplus, periodSurplus, excluded, openingDiff, liabTotal, assetTotal, assetTotal - liabTotal);
    }

    /// <summary>Balance-sheet group blocks: picked ledgers with a closing balance, grouped by
    /// their root group (ordered by nature, then group code), then by parent group. A
    /// sub-group shows its header only when its parent is neither the root group nor named
    /// like it; header-less sub-groups come first.</summary>
    private static List<BsGroupDto> GroupBlocks(Ctx ctx, Func<Led, bool> pick, int sign)
    {
        var pickedLines = ctx.Ledgers.Where(l => pick(l) && l.Closing != 0).ToList();
        return pickedLines
            .GroupBy(l => ctx.RootGroupOf(l.A).Item1)
            .OrderBy(g => ctx.RootGroupOf(g.First().A).Item4, StringComparer.Ordinal)
            .Select(pg =>
            {
                var primary = ctx.RootGroupOf(pg.First().A);
                // Keyed by string so ledgers without a parent share the root group's key with
                // ledgers directly under the root group.
                var subs = pg.GroupBy(l => ctx.Parent(l.A)?.Id.ToString() ?? primary.Item1)
                    .Select(sg =>
                    {
                        var p = ctx.Parent(sg.First().A);
                        var name = p?.Name ?? primary.Item2;
                        var lines = sg.OrderBy(l => l.A.Code, StringComparer.Ordinal)
                            .Select(l => LedgerLine(l.A, sign * l.Closing)).ToList();
                        return new BsSubGroupDto(name, p?.Code ?? primary.Item3,
                            ShowHeader: p != null && p.Id.ToString() != primary.Item1
                                && !string.Equals(name, primary.Item2, StringComparison.OrdinalIgnoreCase),
                            lines.Sum(x => x.Amount), lines);
                    })
                    .OrderBy(s => s.ShowHeader) // direct lines first, then subgroups
                    .ThenBy(s => s.Code, StringComparer.Ordinal)
                    .ToList();
                return new BsGroupDto(primary.Item2, primary.Item3, subs.Sum(s => s.Amount), subs);
            })
            .ToList();
    }

    private static readonly Dictionary<string, string> TypeLabels = new(StringComparer.Ordinal)
    {
        ["Receivable"] = "Trade receivables", ["Inventory"] = "Inventory",
        ["SupplierAdvance"] = "Advances to suppliers", ["EmployeeAdvance"] = "Employee advances",
        ["VatInput"] = "VAT input recoverable", ["PdcReceivable"] = "Post-dated cheques receivable",
        ["Cash"] = "Cash in hand", ["Bank"] = "Bank balances", ["Payable"] = "Trade payables",
        ["CustomerAdvance"] = "Advances from customers", ["Payroll"] = "Payroll payable",
        ["VatOutput"] = "VAT output payable", ["PdcPayable"] = "Post-dated cheques payable",
        ["GoodsReceivedNotInvoiced"] = "Goods received not invoiced", ["Equity"] = "Capital account",
        ["RetainedEarnings"] = "Retained earnings", ["OpeningBalance"] = "Opening balance adjustments",
    };

    /// <summary>Working-capital / fund-flow bucket key + display label, in priority order.
    /// Keys are stable identifiers for the client.</summary>
    private static (string Key, string Label) BucketOf(Led l, Ctx ctx)
    {
        // Card clearing is checked first, so such a ledger never lands in its parent or type
        // bucket even when it has one.
        if (ctx.CardClearing.Contains(l.A.Id)) return ("card", "Card payments awaiting settlement");
        var parent = ctx.Parent(l.A);
        // Only a parent that itself has a parent forms a bucket. Ledgers directly under a
        // top-level group fall through to their account_type.
        if (parent != null && parent.ParentId != null) return ("g:" + parent.Id, parent.Name);
        if (l.A.AccountType is { Length: > 0 } t)
            return ("t:" + t, TypeLabels.TryGetValue(t, out var label) ? label : ReportsApi.SpellOut(t));
        // Ledgers with no type get a bucket per account, so unrelated untyped ledgers are never
        // merged.
        return ("a:" + l.A.Id, l.A.Name);
    }

    /// <summary>Per-bucket lines by period movement (positive = source of cash), the
    /// drill = the bucket's lone ledger / shared parent group.</summary>
    private static List<StmtLine> BucketLines(Ctx ctx, IEnumerable<Led> set, bool withChangePrefix)
        => Buckets(ctx, set)
            .Select(b => (b, amt: -b.Set.Sum(l => l.Flow)))
            .Where(x => x.amt != 0)
            .Select(x => new StmtLine(withChangePrefix ? "Change in " + x.b.Label : x.b.Label,
                x.b.Key, x.amt, DrillOf(ctx, x.b.Set)))
            .ToList();

    private static List<Bucket> Buckets(Ctx ctx, IEnumerable<Led> set)
    {
        var buckets = new Dictionary<string, Bucket>();
        foreach (var l in set)
        {
            var (k, label) = BucketOf(l, ctx);
            // Keys are prefixed "g:", "t:" or "a:" so a group id, type name and account id cannot
            // share a bucket. The label comes from the first ledger seen.
            if (!buckets.TryGetValue(k, out var b)) buckets[k] = b = new Bucket(k, label, new List<Led>());
            b.Set.Add(l);
        }
        // Ordered by label, case-insensitive, so the output order does not depend on ledger order.
        return buckets.Values.OrderBy(b => b.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool NonCurrentAsset(Led l) => l.A.AccountType is "FixedAsset" or "AccumDep";

    private static bool NonCurrentLiability(Led l)
        => l.A.AccountType is "Loan" or "LongTermLoan" or "BankLoan" or "TermLoan";

    /// <summary>GET /reports/fin-cash-flow — indirect method: surplus plus operating,
    /// investing and financing changes, against the movement of real cash. The difference
    /// is reported for the client to show, not an error.</summary>
    public static async Task<IResult> CashFlowAsync(string? from, string? to,
        string? costCenter, string? jobCenter, string? projectCenter, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var (ctx, bad) = await OpenAsync(from, to, costCenter, jobCenter, projectCenter,
            branch, ent, db, scope, ct);
        if (bad != null) return bad;
        return Results.Ok(BuildCashFlow(ctx!));
    }

    internal static FinCashFlowDto BuildCashFlow(Ctx ctx)
    {
        var cashLines = ctx.Ledgers.Where(ctx.IsCash).ToList();
        var openingCash = cashLines.Sum(l => l.Opening);
        var closingCash = cashLines.Sum(l => l.Closing);
        var surplus = -ctx.Ledgers.Where(l => l.A.Root is "INCOME" or "EXPENSE").Sum(l => l.Flow);
        var nonCash = ctx.Ledgers.Where(l => !ctx.IsCash(l)).ToList();
        var opLines = nonCash.Where(l => (l.A.Root == "ASSET" && !NonCurrentAsset(l))
                                      || (l.A.Root == "LIABILITY" && !NonCurrentLiability(l))).ToList();
        var invLines = nonCash.Where(l => l.A.Root == "ASSET" && NonCurrentAsset(l)).ToList();
        var finLines = nonCash.Where(l => l.A.Root == "EQUITY"
                                       || (l.A.Root == "LIABILITY" && NonCurrentLiability(l))).ToList();
        var operations = BucketLines(ctx, opLines, true);
        var investing = BucketLines(ctx, invLines, true);
        var financing = BucketLines(ctx, finLines, false);

        // Surplus plus working-capital changes. Cash and bank ledgers are excluded from every
        // section, so they appear only in the movement.
        var opCash = surplus + operations.Sum(x => x.Amount);
        var invCash = investing.Sum(x => x.Amount);
        var finCash = financing.Sum(x => x.Amount);
        var netChange = opCash + invCash + finCash;
        var movement = closingCash - openingCash;
        // The reported difference is movement − netChange. It is zero when every non-cash ledger
        // falls into one of the three sections.
        return new FinCashFlowDto(Iso(ctx.From), Iso(ctx.To),
            openingCash, closingCash, movement, movement - netChange, surplus,
            operations, opCash, investing, invCash, financing, finCash, netChange);
    }

    /// <summary>GET /reports/fin-fund-flow — sources and uses of funds (funds from
    /// operations plus long-term movements) against the change in working capital
    /// (current assets less current liabilities). Opening-stock entries are not part of
    /// funds from operations.</summary>
    public static async Task<IResult> FundFlowAsync(string? from, string? to,
        string? costCenter, string? jobCenter, string? projectCenter, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var (ctx, bad) = await OpenAsync(from, to, costCenter, jobCenter, projectCenter,
            branch, ent, db, scope, ct);
        if (bad != null) return bad;
        return Results.Ok(BuildFundFlow(ctx!));
    }

    internal static FinFundFlowDto BuildFundFlow(Ctx ctx)
    {
        var fundsOps = -ctx.Ledgers.Where(l => l.A.Root is "INCOME" or "EXPENSE").Sum(l => l.Flow);
        var assetBuckets = Buckets(ctx, ctx.Ledgers.Where(l => l.A.Root == "ASSET" && !NonCurrentAsset(l)));
        var liabBuckets = Buckets(ctx, ctx.Ledgers.Where(l => l.A.Root == "LIABILITY" && !NonCurrentLiability(l)));
        var currentAssets = assetBuckets.Select(b => new WcLineDto(b.Label, b.Key,
                b.Set.Sum(l => l.Opening), b.Set.Sum(l => l.Closing), DrillOf(ctx, b.Set)))
            .Where(x => x.Opening != 0 || x.Closing != 0).ToList();
        // Liabilities are negated to show credit balances as positive amounts before they are
        // subtracted from working capital.
        var currentLiabilities = liabBuckets.Select(b => new WcLineDto(b.Label, b.Key,
                -b.Set.Sum(l => l.Opening), -b.Set.Sum(l => l.Closing), DrillOf(ctx, b.Set)))
            .Where(x => x.Opening != 0 || x.Closing != 0).ToList();
        var caO = currentAssets.Sum(x => x.Opening);
        var caC = currentAssets.Sum(x => x.Closing);
        var clO = currentLiabilities.Sum(x => x.Opening);
        var clC = currentLiabilities.Sum(x => x.Closing);
        var wcOpening = caO - clO;
        var wcClosing = caC - clC;

        var longReserve = ctx.Ledgers.Where(l => l.A.Root is "EQUITY"
                                              || (l.A.Root == "LIABILITY" && NonCurrentLiability(l))
                                              || (l.A.Root == "ASSET" && NonCurrentAsset(l))).ToList();
        var fundLines = new List<StmtLine> { new("Funds from operations", "", fundsOps, null) };
        foreach (var b in Buckets(ctx, longReserve))
        {
            // Negated as for cash flow: a positive change is a source, a negative one a use.
            var change = -b.Set.Sum(l => l.Flow);
            if (change != 0) fundLines.Add(new StmtLine(b.Label, b.Key, change, DrillOf(ctx, b.Set)));
        }

        var sourcesAll = fundLines.Where(i => i.Amount > 0).OrderByDescending(i => i.Amount).ToList();
        // Uses are shown as positive amounts so both lists read upward. A zero-amount line lands
        // in neither list.
        var sourcesNeg = fundLines.Where(i => i.Amount < 0).Select(i => i with { Amount = -i.Amount }).OrderByDescending(i => i.Amount).ToList();
        var sourcesTotal = sourcesAll.Sum(x => x.Amount);
        var usesTotal = sourcesNeg.Sum(x => x.Amount);
        var wcDelta = wcClosing - wcOpening;
        return new FinFundFlowDto(Iso(ctx.From), Iso(ctx.To), sourcesAll, sourcesTotal,
            sourcesNeg, usesTotal, wcDelta, currentAssets, caO, caC, currentLiabilities, clO, clC,
            wcOpening, wcClosing, sourcesTotal - usesTotal - wcDelta);
    }

    internal sealed class Acct
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public Guid? ParentId { get; set; }
        public string Root { get; set; } = "";
        public bool IsGroup { get; set; }
        /// <summary>account_type — the semantic tag the statements classify by.</summary>
        public string? AccountType { get; set; }
    }

    private sealed class RawSum
    {
        public Guid AccountId { get; set; }
        public decimal Opening { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Excl { get; set; }
        public decimal Purch { get; set; }
    }

    /// <summary>One ledger's period sums (filled by LoadAsync).</summary>
    internal sealed class Led
    {
        public Acct A = null!;
        public decimal Opening, Debit, Credit, Excl, Purch;
        /// <summary>
        /// Closing keeps the YEC/AOB amount, since it is part of Debit and Credit. Only Flow leaves
        /// it out.
        /// </summary>
        public decimal Closing => Opening + Debit - Credit;

        /// <summary>In-period debit − credit, less the year-end closing / opening-balance
        /// (YEC/AOB) flow in <see cref="Excl"/>.</summary>
        public decimal Flow => Debit - Credit - Excl;
    }

    /// <summary>The shared load: accounts + period sums + centre slice + the stock-ledger
    /// value (only when no centre filter makes it incommensurable with the ledgers).</summary>
    internal sealed class Ctx
    {
        public DateOnly From, To;
        public Dictionary<Guid, Acct> Accounts = new();
        public List<Led> Ledgers = new();
        public HashSet<Guid> CardClearing = new();
        public decimal? StockLedgerValue;
        public bool CentreFiltered;

        public Acct? Parent(Acct a) => a.ParentId is { } p && Accounts.TryGetValue(p, out var g) ? g : null;

        public Acct RootOf(Acct a)
        {
            var cur = a;
            // The walk is capped at 25 steps so that a parent_id cycle cannot loop forever. A tree
            // deeper than that resolves to the 25th ancestor instead of the true root.
            for (var i = 0; i < 25; i++) { var p = Parent(cur); if (p == null) break; cur = p; }
            return cur;
        }

        /// <summary>Nature order and a plain group name per nature, used when a ledger has
        /// no group ancestor.</summary>
        private static readonly string[] NatureOrder = ["ASSET", "LIABILITY", "EQUITY", "INCOME", "EXPENSE"];
        private static string NatureName(string root) => root switch
        {
            "ASSET" => "Assets", "LIABILITY" => "Liabilities", "EQUITY" => "Equity",
            "INCOME" => "Income", _ => "Expenses",
        };

        /// <summary>(groupId, groupName, groupCode, order key) for a ledger: the topmost
        /// ancestor when it is a group, else the synthetic nature group. The order key sorts
        /// by nature first, then group code.</summary>
        public (string Id, string Name, string Code, string Key) RootGroupOf(Acct a)
        {
            var root = RootOf(a);
            // A root outside NatureOrder gives −1. Its key "-1/…" sorts before every known nature
            // under ordinal comparison.
            var ord = Array.IndexOf(NatureOrder, a.Root);
            return root.IsGroup
                ? (root.Id.ToString(), root.Name, root.Code, ord + "/" + root.Code)
                : ("N:" + a.Root, NatureName(a.Root), "", ord + "/");
        }

        public IEnumerable<Acct> Ancestors(Acct a)
        {
            var cur = Parent(a);
            // The same 25-step cap as RootOf, so IsDirect ends even on a cyclic tree.
            for (var i = 0; cur != null && i < 25; i++) { yield return cur; cur = Parent(cur); }
        }

        /// <summary>The cash set: account_type = Cash|Bank and not a card-payment clearing
        /// ledger.</summary>
        public bool IsCash(Led l) => l.A.AccountType is "Cash" or "Bank" && !CardClearing.Contains(l.A.Id);

        /// <summary>Stock ledgers: account_type = Inventory.</summary>
        public bool IsInventory(Led l) => l.A.AccountType == "Inventory";

        /// <summary>Direct expense/income = an ancestor named "Cost of …" or "Direct …",
        /// case-insensitive.</summary>
        public bool IsDirect(Led l)
            => Ancestors(l.A).Any(g => g.Name.StartsWith("Cost of ", StringComparison.OrdinalIgnoreCase)
                                    || g.Name.StartsWith("Direct ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Working-capital / fund-flow bucket: key, label and its ledgers.</summary>
    private sealed record Bucket(string Key, string Label, List<Led> Set);
}
