using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Reports;

// <summary>What happened on a day, or across a span of days — the books of a period. Everything
// here reads the one ledger: gl_entry is the financial truth, and a document is an event that
// writes it. The day summary is what an owner reads with the shutters down — what the
// shop took and where it sits, what came in and went out for what, how the day ran for the purse,
// what stock left the shelf; the day book is every voucher of the date, with what it
// touched; the asset register lists what each invoice brought into the books as a fixed
// asset, and its condition since.</summary>
internal static class DayBooksApi
{
    /// <summary>
    /// A null branch array means every branch of the company. Codes are matched only among this
    /// company's branches, so a code from another company selects nothing.
    /// </summary>
    private const string BranchClause = """
        (@BranchCodes::text[] IS NULL
         OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
        """;

    // Cash and bank books. An account that only card tenders post to, or that a merchant-fee profile routes
    // through clearing, is card money waiting to settle and not a book - unless a bank account names it as
    // its GL account, which makes it a book again.
    private const string BooksCte = """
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
    /// Only these statuses count as having happened for the summary. Drafts and cancelled vouchers
    /// are left out.
    /// </summary>
    private static readonly string[] LiveStatus = ["SUBMITTED", "AMENDED"];

    /// <summary>
    /// A block with no documents in the span has no row from the query, so it reads as all zeros.
    /// Taxable and Credit are derived: Total 105, Vat 5 and Cash 60 give Taxable 100 and Credit 45.
    /// </summary>
    private static SplitBlock BlockOf(Dictionary<string, BlockRaw> blocks, string key) => blocks.TryGetValue(key, out var b)
        ? new(b.Documents, b.Total, b.Vat, b.Total - b.Vat, b.Cash, b.Total - b.Cash, b.CashDocuments, b.CreditDocuments, b.PartDocuments)
        : new(0, 0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>What a block took: the documents, what they came to - net of tax, the tax, the
    /// total - and what changed hands against it, with the documents split by how they settled.</summary>
    public sealed record SplitBlock(int Documents, decimal Total, decimal Vat, decimal Taxable,
        decimal Cash, decimal Credit, int CashDocuments, int CreditDocuments, int PartDocuments);

    /// <summary>What the day bought: expense vouchers, net and tax, and the total.</summary>
    public sealed record ExpenseBlock(int Documents, decimal Net, decimal Vat, decimal Total);

    /// <summary>One voucher kind that moved money through the cash and bank books.</summary>
    public sealed record MoneyRow(string DocType, string Voucher, int Documents, decimal In, decimal Out);

    /// <summary>One money account: the balance it opened the span with, what came in and went out over
    /// it, and the balance it closed with.</summary>
    public sealed record CashAccountRow(string Code, string Name, string Kind, string GroupName,
        decimal Opening, decimal In, decimal Out, decimal Closing);

    /// <summary>A customer, by what of the day's sale was theirs.</summary>
    public sealed record TopCustomer(string Code, string Name, int Invoices, decimal Amount);

    /// <summary>A thing, by what left the shelf for it.</summary>
    public sealed record TopItem(string Code, string Name, decimal Qty, decimal Amount);

    /// <summary>A voucher of the day.</summary>
    public sealed record DayVoucher(string DocId, string DocType, string Voucher, string DocNo,
        string Date, string Party, decimal Amount);

    /// <summary>The day's books. Sale and sale return are two blocks, as are purchase and purchase
    /// return: the take and what went back, the buy and what came back, never one net figure that hides
    /// the gross. Sales revenue, cost of goods sold and tax are read off the ledger lines; cost and gross
    /// profit are left empty for a user who may not see cost. The credit notes and debit notes are totals
    /// over the note documents alone and deliberately NOT in the net. The money figures are the cash and
    /// bank accounts' own movements over the span.</summary>
    public sealed record DaySummaryResult(string From, string To,
        SplitBlock Sales, SplitBlock SalesReturns, SplitBlock Purchases, SplitBlock PurchaseReturns,
        ExpenseBlock Expenses,
        decimal NetSales, decimal SalesRevenue, decimal? Cogs, decimal? GrossProfit,
        decimal VatOutput, decimal VatInput,
        decimal MoneyIn, decimal MoneyOut, decimal CashOpening, decimal CashClosing,
        IReadOnlyList<MoneyRow> Money, IReadOnlyList<CashAccountRow> Accounts,
        IReadOnlyList<TopCustomer> TopCustomers, IReadOnlyList<TopItem> TopItems,
        IReadOnlyList<DayVoucher> Vouchers,
        decimal CreditNotes = 0, decimal DebitNotes = 0);

    /// <summary>GET /reports/day-summary?from=&amp;to=&amp;branch=. The books of a day, or of a span of
    /// days from <paramref name="from"/> to <paramref name="to"/>. With no dates, today. Opening-stock
    /// vouchers count toward the opening balances, not the span's movements.</summary>
    public static async Task<IResult> DaySummaryAsync(string? from, string? to, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct, [FromQuery(Name = "branch")] string? branchCodes = null)
    {
        // The feature gate is checked before any date parsing or database work.
        if (ApiErrors.FeatureGate(ent, Feature.Accounts) is { } gate) return gate;
        // Today is the server's local date. A missing to defaults to from, so a single from gives
        // one day.
        var day = DateOnly.FromDateTime(DateTime.Today);
        DateOnly fromDate = day;
        if (!string.IsNullOrWhiteSpace(from) && !LedgerBooksApi.TryDate(from, out fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        DateOnly toDate = fromDate;
        if (!string.IsNullOrWhiteSpace(to) && !LedgerBooksApi.TryDate(to, out toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // A reversed span is refused rather than returning empty books.
        if (toDate < fromDate)
            return ApiErrors.Validation("to must be on or after from.");
        var companyId = await scope.CompanyIdAsync(ct);
        // Cost and gross profit stand only for a user who may see cost.
        var canSeeCost = await ReportSecurity.CanSeeCostAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The branch scope comes back resolved for this user. An error here is returned as it
        // stands, before any report query runs.
        var (singleBranchIds, authError) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, branchCodes, ct);
        if (authError is not null)
            return authError;
        // The same argument object serves every query below. Live feeds the status filter, and
        // dates go in as ISO text cast to date in SQL.
        var args = new { CompanyId = companyId, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate), BranchCodes = singleBranchIds, Live = LiveStatus };
        // Opening vouchers are those marked as opening in extra, every OST, and an ADJ whose
        // reason is opening stock. The same text sits in DayBookAsync, so changing one without the
        // other makes the two reports disagree on which vouchers count.
        const string open = "(COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))";
        // What changed hands against a document is what it posted to the cash and bank books or to card
        // clearing; the rest of it is on credit.
        var blocks = await conn.QueryAsync<BlockRaw>(new CommandDefinition($"""
            WITH {BooksCte},
            counter AS (SELECT id FROM books UNION SELECT id FROM card_clearing),
            docs AS (
                SELECT CASE d.doc_type WHEN 'SI' THEN 'sales' WHEN 'POS' THEN 'sales' WHEN 'SR' THEN 'salesReturns'
                                       WHEN 'PI' THEN 'purchases' ELSE 'purchaseReturns' END AS block,
                       {MoneyMath.BaseDocTotalSql("d", "grand_total")} AS grand, d.vat_total * d.fx_rate AS vat,
                       COALESCE((SELECT ABS(SUM(g.debit - g.credit)) FROM gl_entry g
                                 WHERE g.doc_id = d.id AND NOT g.is_deleted AND g.account_id IN (SELECT id FROM counter)), 0) AS cash
                FROM doc d
                WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = ANY(@Live)
                  AND d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR') AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            )
            SELECT block AS Block, COUNT(*)::int AS Documents, COALESCE(SUM(grand), 0) AS Total, COALESCE(SUM(vat), 0) AS Vat,
                   COALESCE(SUM(LEAST(cash, grand)), 0) AS Cash,
                   COUNT(*) FILTER (WHERE grand > 0 AND cash >= grand - 0.004)::int AS CashDocuments,
                   COUNT(*) FILTER (WHERE cash <= 0.004)::int AS CreditDocuments,
                   COUNT(*) FILTER (WHERE cash > 0.004 AND cash < grand - 0.004)::int AS PartDocuments
            FROM docs GROUP BY block
            """, args, cancellationToken: ct));
        // Block keys are unique because the query groups by block, so ToDictionary cannot meet a
        // duplicate.
        var by = blocks.ToDictionary(b => b.Block);
        var sales = BlockOf(by, "sales");
        var salesReturns = BlockOf(by, "salesReturns");
        var purchases = BlockOf(by, "purchases");
        var purchaseReturns = BlockOf(by, "purchaseReturns");
        // Expense tax is read from the VatInput ledger lines of each EXP voucher, not from the
        // document's own tax field. Net is then total less that tax.
        var e = await conn.QuerySingleAsync<(int Documents, decimal Total, decimal Vat)>(new CommandDefinition($"""
            SELECT COUNT(*)::int, COALESCE(SUM({MoneyMath.BaseDocTotalSql("d", "grand_total")}), 0),
                   COALESCE(SUM((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                                 WHERE g.doc_id = d.id AND NOT g.is_deleted AND a.account_type = 'VatInput')), 0)
            FROM doc d
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = ANY(@Live) AND d.doc_type = 'EXP'
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            """, args, cancellationToken: ct));
        var expenses = new ExpenseBlock(e.Documents, e.Total - e.Vat, e.Vat, e.Total);
        // A note's size is the sum of the debits on its ledger lines, which equals its credits
        // when it balances, so the side it posted to does not matter.
        var note = await conn.QuerySingleAsync<(decimal CreditNotes, decimal DebitNotes)>(new CommandDefinition($"""
            SELECT COALESCE(SUM(v.total) FILTER (WHERE v.doc_type = 'CN'), 0), COALESCE(SUM(v.total) FILTER (WHERE v.doc_type = 'DBN'), 0)
            FROM (SELECT d.doc_type, (SELECT COALESCE(SUM(g.debit), 0) FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_deleted) AS total
                  FROM doc d
                  WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = ANY(@Live) AND d.doc_type IN ('CN', 'DBN')
                    AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}) v
            """, args, cancellationToken: ct));
        // The credit notes and debit notes are their own answer beside the blocks, not part of the net.
        // Revenue, cost and tax by what they are - the gl_entry lines, leaving out opening vouchers and
        // the year-end close.
        var led = await conn.QuerySingleAsync<(decimal Revenue, decimal Cogs, decimal VatOutput, decimal VatInput)>(new CommandDefinition($"""
            SELECT COALESCE(SUM(CASE WHEN a.account_type IN ('Sales', 'SalesReturns') THEN g.credit - g.debit END), 0),
                   COALESCE(SUM(CASE WHEN a.account_type = 'COGS' THEN g.debit - g.credit END), 0),
                   COALESCE(SUM(CASE WHEN a.account_type = 'VatOutput' THEN g.credit - g.debit END), 0),
                   COALESCE(SUM(CASE WHEN a.account_type = 'VatInput' THEN g.debit - g.credit END), 0)
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT {open} AND d.doc_type <> 'YEC'
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            """, args, cancellationToken: ct));
        // Opening is every book movement dated before the span, plus opening vouchers of any date
        // up to To. In and Out are the span's own debits and credits, excluding opening vouchers.
        // With op 1000, dr 300 and cr 120, Closing is 1180. Books with no lines still appear
        // through the LEFT JOIN, with zeros.
        var accounts = await conn.QueryAsync<CashAccountRow>(new CommandDefinition($"""
            WITH {BooksCte},
            mv AS (
                SELECT g.account_id,
                       SUM(CASE WHEN d.doc_date < @From::date OR {open} THEN g.debit - g.credit ELSE 0 END) AS op,
                       SUM(CASE WHEN d.doc_date >= @From::date AND NOT {open} THEN g.debit ELSE 0 END) AS dr,
                       SUM(CASE WHEN d.doc_date >= @From::date AND NOT {open} THEN g.credit ELSE 0 END) AS cr
                FROM gl_entry g JOIN doc d ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date <= @To::date
                  AND g.account_id IN (SELECT id FROM books) AND {BranchClause}
                GROUP BY g.account_id
            )
            SELECT b.code AS Code, b.name AS Name, b.kind AS Kind, COALESCE(pa.name, '') AS GroupName,
                   COALESCE(mv.op, 0) AS Opening, COALESCE(mv.dr, 0) AS "In", COALESCE(mv.cr, 0) AS "Out",
                   COALESCE(mv.op, 0) + COALESCE(mv.dr, 0) - COALESCE(mv.cr, 0) AS Closing
            FROM books b LEFT JOIN mv ON mv.account_id = b.id LEFT JOIN account pa ON pa.id = b.parent_id
            ORDER BY b.kind DESC, b.code
            """, args, cancellationToken: ct));
        // Opening, In and Out are summed over every book, cash and bank together.
        var accountRows = accounts.AsList();
        var opening = accountRows.Sum(a => a.Opening);
        var dayIn = accountRows.Sum(a => a.In);
        var dayOut = accountRows.Sum(a => a.Out);
        // One row per voucher kind that touched a cash or bank book. A debit to a book is money in
        // and a credit is money out. Documents uses COUNT DISTINCT because a single voucher can
        // post several lines to the books. HAVING drops kinds whose lines come to nothing within
        // rounding, and ORDER BY 2 sorts by the voucher name.
        var money = (await conn.QueryAsync<MoneyRow>(new CommandDefinition($"""
            WITH {BooksCte}
            SELECT d.doc_type AS DocType, {DocTypeNames.Sql("d")} AS Voucher, COUNT(DISTINCT d.id)::int AS Documents,
                   COALESCE(SUM(g.debit), 0) AS "In", COALESCE(SUM(g.credit), 0) AS "Out"
            FROM gl_entry g JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT {open}
              AND g.account_id IN (SELECT id FROM books) AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            GROUP BY d.doc_type, {DocTypeNames.Sql("d")}
            HAVING COALESCE(SUM(g.debit), 0) + COALESCE(SUM(g.credit), 0) > 0.004
            ORDER BY 2
            """, args, cancellationToken: ct))).ToList();
        // Top eight customers by base-currency invoice total. Ties are ordered by name, so the cut
        // at eight is stable.
        var topCustomers = (await conn.QueryAsync<TopCustomer>(new CommandDefinition($"""
            SELECT p.code AS Code, p.name AS Name, COUNT(*)::int AS Invoices,
                   COALESCE(SUM({MoneyMath.BaseDocTotalSql("d", "grand_total")}), 0) AS Amount
            FROM doc d JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = ANY(@Live) AND d.doc_type IN ('SI', 'POS')
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            GROUP BY p.id, p.code, p.name ORDER BY SUM({MoneyMath.BaseDocTotalSql("d", "grand_total")}) DESC, p.name LIMIT 8
            """, args, cancellationToken: ct))).AsList();
        // Quantity is taken in base units through the line factor. Amount is line value net of
        // tax, converted at the document's rate.
        var topItems = (await conn.QueryAsync<TopItem>(new CommandDefinition($"""
            SELECT i.code AS Code, i.name AS Name, COALESCE(SUM(l.qty * l.factor), 0) AS Qty,
                   COALESCE(SUM((l.line_total - l.vat_amt) * d.fx_rate), 0) AS Amount
            FROM doc_line l JOIN doc d ON d.id = l.doc_id JOIN item i ON i.id = l.item_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND NOT l.is_deleted AND d.status = ANY(@Live) AND d.doc_type IN ('SI', 'POS')
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            GROUP BY i.id, i.code, i.name ORDER BY SUM((l.line_total - l.vat_amt) * d.fx_rate) DESC, i.name LIMIT 8
            """, args, cancellationToken: ct))).AsList();
        // Every live voucher of the span, except opening vouchers, ordered by date, then voucher
        // name, then number.
        var vouchers = (await conn.QueryAsync<DayVoucher>(new CommandDefinition($"""
            SELECT d.id::text AS DocId, d.doc_type AS DocType, {DocTypeNames.Sql("d")} AS Voucher, d.doc_no AS DocNo, d.doc_date::text AS Date,
                   COALESCE(p.name, '') AS Party, {MoneyMath.BaseDocTotalSql("d", "grand_total")} AS Amount
            FROM doc d LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = ANY(@Live) AND NOT {open}
              AND d.doc_date BETWEEN @From::date AND @To::date AND {BranchClause}
            ORDER BY d.doc_date, 3, d.doc_no
            """, args, cancellationToken: ct))).AsList();
        // For a user who may not see cost, cost and gross profit go out as null rather than zero,
        // so nothing can be derived from them.
        decimal? cogs = canSeeCost ? led.Cogs : null;
        decimal? grossProfit = canSeeCost ? led.Revenue - led.Cogs : null;
        // NetSales nets the gross sale and sale-return totals only. Credit and debit notes are
        // passed separately and stay out of it. CashClosing repeats the per-account sum over all
        // books.
        return Results.Ok(new DaySummaryResult(LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate),
            sales, salesReturns, purchases, purchaseReturns, expenses,
            sales.Total - salesReturns.Total, led.Revenue, cogs, grossProfit, led.VatOutput, led.VatInput,
            dayIn, dayOut, opening, opening + dayIn - dayOut,
            money, accountRows, topCustomers, topItems, vouchers,
            note.CreditNotes, note.DebitNotes));
    }

    /// <summary>GET /reports/day-book?from=&amp;to=&amp;type=&amp;branch=. Every voucher of the span that
    /// actually happened: live ones, and the cancelled ones - which is where "what was cancelled"
    /// lives. Drafts are intentions, not what the day did.</summary>
    public static async Task<IResult> DayBookAsync(string? from, string? to, string? type, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        [FromQuery(Name = "branch")] string? branchCodes = null)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounts) is { } gate) return gate;
        // Unlike the summary, the day book has no default dates. Both must be given.
        if (!LedgerBooksApi.TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!LedgerBooksApi.TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // The type filter is trimmed and upper-cased, then checked against the known voucher
        // types. In SQL it is compared with the display type label, not the raw doc_type.
        string? kind = string.IsNullOrWhiteSpace(type) ? null : type.Trim().ToUpperInvariant();
        if (kind is not null && !DocTypeNames.Names.ContainsKey(kind)) return ApiErrors.Validation("type is not a known voucher type.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (singleBranchIds, authError) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, branchCodes, ct);
        if (authError is not null)
            return authError;
        const string open = "(COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock'))";
        // The display label lets opening-stock vouchers show under their own type. The same
        // expression is used for both the column and the filter.
        var typeLabel = OpeningStock.DisplayTypeSql("d");
        // The inner lateral join keeps only vouchers that have at least one non-deleted ledger
        // line. Live trade, receipt and payment vouchers show their document total. Everything
        // else, including cancelled vouchers, shows the sum of its debits. The narration lists
        // debits first, largest first, then credits in the order they were first posted. Accounts
        // under half a cent are omitted.
        var rows = (await conn.QueryAsync<DayBookRow>(new CommandDefinition($"""
            SELECT d.id::text AS DocId, {typeLabel} AS DocType, {DocTypeNames.Sql("d")} AS Voucher, d.doc_no AS DocNo, d.doc_date::text AS Date,
                   COALESCE(p.name, '') AS Party,
                   CASE WHEN COALESCE(d.lpo_no, '') <> '' THEN d.lpo_no || COALESCE(' · ' || d.lpo_date::text, '') ELSE '' END AS Lpo,
                   COALESCE(gln.narration, '') AS Lines, COALESCE(d.notes, '') AS Narration,
                   CASE WHEN d.status <> 'CANCELLED' AND d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR', 'RV', 'PV', 'ADR', 'ADP') THEN {MoneyMath.BaseDocTotalSql("d", "grand_total")}
                        ELSE COALESCE(tot.debit, 0) END AS Amount, d.status AS Status, COALESCE(u.username::text, '') AS "User"
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN app_user u ON u.id = d.posted_by
            JOIN LATERAL (SELECT SUM(g.debit) AS debit FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_deleted) tot ON tot.debit IS NOT NULL
            LEFT JOIN LATERAL (
                SELECT string_agg(n.side || ' ' || n.name || ' ' || TRIM(TO_CHAR(n.amt, 'FM999,999,999,990.00')), '; '
                                  ORDER BY (n.side = 'Dr') DESC, CASE WHEN n.side = 'Dr' THEN -n.amt END, n.first_entry) AS narration
                FROM (
                    SELECT 'Dr' AS side, ga.name AS name, SUM(g.debit) AS amt, MIN(g.entry_no) AS first_entry
                    FROM gl_entry g JOIN account ga ON ga.id = g.account_id
                    WHERE g.doc_id = d.id AND NOT g.is_deleted GROUP BY g.account_id, ga.name HAVING ABS(SUM(g.debit)) >= 0.005
                    UNION ALL
                    SELECT 'Cr', ga.name, SUM(g.credit), MIN(g.entry_no)
                    FROM gl_entry g JOIN account ga ON ga.id = g.account_id
                    WHERE g.doc_id = d.id AND NOT g.is_deleted GROUP BY g.account_id, ga.name HAVING ABS(SUM(g.credit)) >= 0.005
                ) n
            ) gln ON TRUE
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED') AND NOT {open}
              AND d.doc_date BETWEEN @From::date AND @To::date AND (@Type::text IS NULL OR {typeLabel} = @Type::text) AND {BranchClause}
            ORDER BY d.doc_date, d.doc_type, d.doc_no
            """, new { CompanyId = companyId, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate), Type = kind, BranchCodes = singleBranchIds }, cancellationToken: ct))).AsList();
        // A cancelled voucher whose postings name nothing reads as such, so it is not taken for one
        // that never posted.
        rows = rows.Select(r => r.Status == "CANCELLED" && r.Lines.Length == 0 ? r with { Lines = "Cancelled - posting reversed" } : r).ToList();
        // Kinds are grouped on both type and name and sorted by name ignoring case, for the filter
        // list.
        var kinds = rows.GroupBy(r => (r.DocType, r.Voucher))
            .OrderBy(g => g.Key.Voucher, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DayBookKind(g.Key.DocType, g.Key.Voucher, g.Count())).ToList();
        // The amount total includes the cancelled rows along with the live ones.
        return Results.Ok(new DayBookResult(LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate), kind,
            rows.Count, rows.Count(r => r.Status == "CANCELLED"), rows.Sum(r => r.Amount), kinds, rows));
    }

    /// <summary>One voucher kind in the day book, with how many of it the span holds.</summary>
    public sealed record DayBookKind(string DocType, string Voucher, int Documents);

    public sealed record DayBookRow(string DocId, string DocType, string Voucher, string DocNo, string Date,
        string Party, string Lpo, string Lines, string Narration, decimal Amount, string Status, string User);

    public sealed record DayBookResult(string From, string To, string? Type, int Documents, int Cancelled,
        decimal Amount, IReadOnlyList<DayBookKind> Kinds, IReadOnlyList<DayBookRow> Rows);

    /// <summary>One invoice's entry into the books as a fixed asset: what it put on, what the running
    /// condition read since, and the books value of the register there and then. An invoice that was
    /// never registered as an asset shows so.</summary>
    public sealed record AssetPurchaseRow(string DocId, string DocNo, string Date, string SupplierInvoiceNo,
        string SupplierInvoiceDate, string SupplierCode, string Supplier, string AssetAccount, string? AssetId,
        string AssetCode, string AssetName, string CategoryCode, string Category, decimal Taxable, decimal Vat,
        decimal Total, decimal Cost, decimal Depreciation, decimal Wdv, string Status, string User,
        string Narration);

    public sealed record AssetPurchaseResult(string From, string To, int Invoices, int Registered,
        int NotRegistered, decimal Taxable, decimal Vat, decimal Total, decimal Cost, decimal Depreciation,
        decimal Wdv, IReadOnlyList<AssetPurchaseRow> Rows);

    /// <summary>GET /reports/asset-purchase?from=&amp;to=&amp;supplier=&amp;category=. Every asset purchase invoice
    /// of the span with what it became as a fixed asset and how that asset stands now. Defaults to the year
    /// so far; the span is on the invoice date.</summary>
    public static async Task<IResult> AssetPurchaseAsync(string? from, string? to, string? supplier, string? category,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounts) is { } gate) return gate;
        // To defaults to today. From defaults to 1 January of to's year, so a given to of
        // 2023-06-30 alone spans that year up to that date.
        var toDate = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(to) && !LedgerBooksApi.TryDate(to, out toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        var fromDate = new DateOnly(toDate.Year, 1, 1);
        if (!string.IsNullOrWhiteSpace(from) && !LedgerBooksApi.TryDate(from, out fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This report takes no branch parameter, so only the user's own branch scope narrows it.
        var (singleBranchIds, authError) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (authError is not null)
            return authError;
        // Cost is the register's acquisition; depreciation and written-down value stand as of the span's end.
        var rows = (await conn.QueryAsync<AssetPurchaseRow>(new CommandDefinition($"""
            SELECT d.id::text AS DocId, d.doc_no AS DocNo, d.doc_date::text AS Date,
                   COALESCE(d.extra->>'supplierInvoiceNo', '') AS SupplierInvoiceNo, COALESCE(d.extra->>'supplierInvoiceDate', '') AS SupplierInvoiceDate,
                   COALESCE(p.code, '') AS SupplierCode, COALESCE(p.name, '') AS Supplier,
                   COALESCE(aa.name, '') AS AssetAccount, fa.id::text AS AssetId, COALESCE(fa.code, '') AS AssetCode, COALESCE(fa.name, '') AS AssetName,
                   COALESCE(k.code, '') AS CategoryCode, COALESCE(k.name, '') AS Category,
                   {MoneyMath.BaseDocTotalSql("d", "grand_total")} - COALESCE(v.vat, 0) AS Taxable, COALESCE(v.vat, 0) AS Vat, {MoneyMath.BaseDocTotalSql("d", "grand_total")} AS Total,
                   COALESCE(al.acq, 0) AS Cost, COALESCE(al.accum, 0) AS Depreciation, COALESCE(al.cost, 0) - COALESCE(al.accum, 0) AS Wdv,
                   CASE WHEN fa.id IS NULL THEN 'Not registered' WHEN COALESCE(al.cost, 0) = 0 THEN 'Disposed' ELSE 'Active' END AS Status,
                   COALESCE(u.username::text, '') AS "User", COALESCE(d.notes, '') AS Narration
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN app_user u ON u.id = d.posted_by
            LEFT JOIN fixed_asset fa ON fa.source_doc_id = d.id AND fa.source_kind = 'PURCHASE' AND NOT fa.is_deleted
            LEFT JOIN asset_category k ON k.id = fa.category_id
            LEFT JOIN account aa ON aa.id = COALESCE(fa.asset_account_id,
                 (SELECT x.id FROM account x WHERE x.company_id = d.company_id AND x.code = d.extra->>'fixedAssetAccountCode' AND NOT x.is_deleted LIMIT 1))
            LEFT JOIN LATERAL (
                SELECT SUM(g.debit - g.credit) AS vat FROM gl_entry g JOIN account a ON a.id = g.account_id
                WHERE g.doc_id = d.id AND NOT g.is_deleted AND a.account_type = 'VatInput') v ON true
            LEFT JOIN LATERAL (
                SELECT SUM(l.cost_delta) FILTER (WHERE l.event_date <= @To::date) AS cost, SUM(l.accum_delta) FILTER (WHERE l.event_date <= @To::date) AS accum,
                       SUM(l.cost_delta) FILTER (WHERE l.event = 'ACQ') AS acq
                FROM asset_ledger l WHERE l.asset_id = fa.id AND NOT l.is_deleted) al ON true
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = 'AP' AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@Supplier::text IS NULL OR UPPER(p.code) = UPPER(@Supplier::text))
              AND (@Category::text IS NULL OR UPPER(k.code) = UPPER(@Category::text))
              AND {BranchClause}
            ORDER BY d.doc_date DESC, d.doc_no DESC
            """, new { CompanyId = companyId, From = LedgerBooksApi.Iso(fromDate), To = LedgerBooksApi.Iso(toDate),
                BranchCodes = singleBranchIds, Supplier = string.IsNullOrWhiteSpace(supplier) ? null : supplier.Trim(),
                Category = string.IsNullOrWhiteSpace(category) ? null : category.Trim() }, cancellationToken: ct))).AsList();
        // Registered and NotRegistered are split on whether an asset was linked, so together they
        // always equal Invoices.
        return Results.Ok(new AssetPurchaseResult(LedgerBooksApi.Iso(fromDate), LedgerBooksApi.Iso(toDate), rows.Count,
            rows.Count(r => r.AssetId is not null), rows.Count(r => r.AssetId is null), rows.Sum(r => r.Taxable), rows.Sum(r => r.Vat), rows.Sum(r => r.Total),
            rows.Sum(r => r.Cost), rows.Sum(r => r.Depreciation), rows.Sum(r => r.Wdv), rows));
    }

    /// <summary>
    /// This is the row shape Dapper fills from the block query. Block holds one of sales,
    /// salesReturns, purchases or purchaseReturns.
    /// </summary>
    private sealed class BlockRaw
    {
        public int Documents { get; set; }
        public decimal Total { get; set; }
        public decimal Vat { get; set; }
        public decimal Cash { get; set; }
        public int CashDocuments { get; set; }
        public int CreditDocuments { get; set; }
        public int PartDocuments { get; set; }
        public string Block { get; set; } = "";
    }
}
