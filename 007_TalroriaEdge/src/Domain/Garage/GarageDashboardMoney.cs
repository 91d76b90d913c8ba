/*
 * Builds the money page of the garage dashboard for one period: headline cards that set the period
 * against the previous one, an optional margin trend, and seven short lists. LoadAsync does all
 * the reading on the context's connection and transaction, awaiting each query in turn. Ledger
 * balances and period facts come through GarageDashboardKit, payments through GarageSalesReports,
 * open invoices through JobMoneyQueries, and the rest from direct SQL over gl_entry, doc and
 * party. Insurer figures appear only when insurance is on and installed; margin, expenses and the
 * trend appear only when c.Cost is set.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

// Money page — cash position, sales, debtors, the day close, expenses.
public static class GarageDashboardMoney
{
    /// <summary>
    /// Page identifier, passed into the cards and most rows built here.
    /// </summary>
    public const string Id = "money";

    /// <summary>
    /// Tags that LimitTag puts on credit-limit rows.
    /// </summary>
    public const string Over = "Over the limit";
    public const string Near = "Near the limit";
    /// <summary>
    /// Label for the receivables row holding ledger balance that the aged open invoices do not
    /// account for.
    /// </summary>
    public const string OtherBalances = "Other balances (not on an invoice)";

    // A limit of zero means "no limit set", and no use figure is shown rather than a nonsense one.
    public const decimal NearLimitPct = 80m;

    /// <summary>
    /// Display words for payment mode kinds; the lookup in LoadAsync throws if
    /// GarageSalesReports.ModeKinds yields a kind not keyed here.
    /// </summary>
    private static readonly Dictionary<string, string> ModeWord = new()
    {
        ["CASH"] = "Cash", ["CARD"] = "Card", ["BANK"] = "Bank transfer", ["CHEQUE"] = "Cheque", ["OTHER"] = "Other",
    };

    /// <summary>
    /// Gives null unless the limit is positive; otherwise the balance is measured against the limit
    /// by GaragePct.One, and LimitTag reads the result as a percentage.
    /// </summary>
    public static decimal? LimitUse(decimal balance, decimal limit) =>
        limit > 0m ? GaragePct.One(balance, limit) : null;

    // Over a limit outranks near one.
    public static string? LimitTag(decimal? use) => use switch
    {
        > 100m => Over,
        >= NearLimitPct => Near,
        _ => null,
    };

    /// <summary>
    /// Gathers every figure for the page and returns a DashView of cards, trends, lists and the
    /// scope's notes.
    /// </summary>
    public static async Task<DashView> LoadAsync(DashContext c, CancellationToken ct)
    {
        var p = c.Period;
        var notes = c.Scope.NewNotes();
        var cur = await GarageDashboardKit.FactsAsync(c, p.From, p.To, ct);
        // Facts for the previous window supply the comparison value on each period card.
        var prev = await GarageDashboardKit.FactsAsync(c, p.PrevFrom, p.PrevTo, ct);

        var K = GarageDashboardKit.Kpi;
        // Both balances are taken as of a period end, so the card compares closing positions
        // rather than movement.
        var cash = await GarageDashboardKit.BalanceAsOfAsync(c, new[] { "Cash", "Bank" }, p.To, ct);
        var cashBefore = await GarageDashboardKit.BalanceAsOfAsync(c, new[] { "Cash", "Bank" }, p.PrevTo, ct);
        var cheques = await GarageDashboardKit.BalanceAsOfAsync(c, new[] { "PdcReceivable" }, p.To, ct);
        var chequesBefore = await GarageDashboardKit.BalanceAsOfAsync(
            c, new[] { "PdcReceivable" }, p.PrevTo, ct);

        // Receivables at each period end feed the Outstanding card and, below, the check against
        // the aged invoices.
        var owed = await GarageDashboardKit.ReceivablesAsOfAsync(c, p.To, ct);
        var owedBefore = await GarageDashboardKit.ReceivablesAsOfAsync(c, p.PrevTo, ct);

        // Filled only when insurance is on and its register is installed.
        decimal? insurerOwed = null;
        var insurerRows = new List<DashRowDto>();
        // Both switches must be on; otherwise insurerOwed stays null and the insurer card and list
        // stay empty.
        if (c.Insurance && c.Scope.InsuranceInstalled)
        {
            var claims = await GarageInsuranceAgeing.LoadClaimsAsync(
                c.Conn, c.Tx, c.CompanyId, null, null, null, null,
                c.AllBranches, c.Allowed, ct);
            var money = await JobMoneyQueries.JobMoneyFactsManyAsync(
                c.Conn, c.Tx, c.CompanyId, claims.Select(x => x.JobId).Distinct().ToArray(), ct,
                c.AllBranches, c.Allowed);
            var items = GarageInsuranceAgeing.Items(
                claims.Select(x => GarageInsuranceAgeing.Status(x, money[x.JobId])), c.Scope.Today);
            var ic = GarageInsuranceAgeing.Summarise(items);
            // The last summary entry is taken as the overall total and the entries before it as
            // per-insurer lines; of those, the five largest positive totals are kept, with names
            // breaking ties regardless of case.
            insurerOwed = ic[ic.Count - 1].Total;
            insurerRows = ic.Take(ic.Count - 1).Where(i => i.Total > 0)
                .OrderByDescending(i => i.Total).ThenBy(i => i.InsurerName, StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .Select(i => GarageDashboardKit.Row("insurer", i.InsurerId?.ToString(), i.InsurerName ?? "", null, i.Total, Id))
                .ToList();
        }

        var kpis = new List<DashKpiDto>
        {
            K("Cash & bank", Id, cash, cashBefore, "UP", null, null),
        };
        // The cheques on hand are part of what the shop is worth, and anyone who has taken one cheque
        // has them — the card appears the moment the figure is not nothing, and not before.
        if (cheques != 0m || chequesBefore != 0m)
        {
            kpis.Add(K("Cheques in hand", Id, cheques, chequesBefore, "UP", null, null));
        }
        // Invoiced and Collected come from the period facts, not from balances.
        kpis.Add(K("Invoiced", Id, cur.Invoiced, prev.Invoiced, "UP", null,
            "garage-business"));
        kpis.Add(K("Collected", Id, cur.Collected, prev.Collected, "UP", null,
            "garage-business"));
        // The share of what went out that came back in — roughly, because an invoice and its payment
        // need not be in the same month.
        kpis.Add(K("Collected vs invoiced", "pct", GarageDashboardKit.PaidShare(cur),
            GarageDashboardKit.PaidShare(prev), "UP", null, "garage-business"));
        // Outstanding passes DOWN where the other money cards pass UP.
        kpis.Add(K("Outstanding", Id, owed, owedBefore, "DOWN", null,
            "garage-pending-invoices"));
        if (insurerOwed is > 0m)
        {
            // No previous value is given, because the claims are loaded once rather than per
            // period.
            kpis.Add(K("Insurer outstanding", Id, insurerOwed, null, "DOWN", null,
                "garage-insurer-ageing"));
        }
        // Labour is checked across both periods, so both margins are worked on the same basis and
        // labelled AFTER_LABOUR or BEFORE_LABOUR together.
        var hasLabour = cur.Labour > 0m || prev.Labour > 0m;
        if (c.Cost)
        {
            kpis.Add(K("Gross margin", "pct", GarageDashboardKit.GrossMarginPct(cur, hasLabour),
                GarageDashboardKit.GrossMarginPct(prev, hasLabour), "UP",
                hasLabour ? "AFTER_LABOUR" : "BEFORE_LABOUR",
                "garage-job-pnl"));
        }

        // Sales for the period are loaded for all kinds ("ALL"), with the insurance job ids passed
        // along; only their payments are used here, summed per mode kind.
        var insuranceIds = await GarageSalesReports.InsuranceJobIdsAsync(
            c.Conn, c.Tx, c.CompanyId, c.Scope.InsuranceInstalled, ct);
        var sales = await GarageSalesReports.LoadAsync(c.Conn, c.Tx, c.CompanyId,
            p.From, p.To, c.Scope.Currency, c.AllBranches, c.Allowed, "ALL", insuranceIds, ct);

        // Payments by mode.
        var byMode = GarageSalesReports.ModeKinds.Select(k =>
            (k, v: sales.Payments.Where(x => GarageSalesReports.ModeKind(x.Mode) == k).Sum(x => x.Amount)))
            .Where(m => m.v > 0m)
            .Select(m => GarageDashboardKit.Row("text", null, ModeWord[m.k], null, m.v, Id))
            .ToList();

        // Open invoices by age, and the debtors behind them.
        var open = await JobMoneyQueries.OpenGarageInvoicesAsync(c.Conn, c.Tx, c.CompanyId, c.AllBranches, c.Allowed, ct);
        var ageRows = new List<DashRowDto>();
        var agedTotal = 0m;
        var debtorRows = new List<DashRowDto>();
        var debtorCount = 0;
        if (open.Count > 0)
        {
            // The due date falls back to the document date, so an invoice with no due date ages
            // from the day it was issued.
            var info = (await c.Conn.QueryAsync<(Guid Id, DateTime DocDate, Guid? PartyId, string Name, DateTime Due)>(
                new CommandDefinition(
                    "SELECT d.id, d.doc_date, d.party_id, p.name, COALESCE(d.due_date, d.doc_date) " +
                    "FROM doc d LEFT JOIN party p ON p.id = d.party_id WHERE d.id = ANY(@Ids)",
                new { Ids = open.Select(o => o.DocId).ToArray() }, transaction: c.Tx, cancellationToken: ct)))
                .ToDictionary(r => r.Id);
            // Re-checked against the period end: an invoice dated after it is left out.
            var aged = open
                .Where(o => info.TryGetValue(o.DocId, out var a) && DateOnly.FromDateTime(a.DocDate) <= p.To)
                .Select(o => (o.Outstanding, bucket: GarageReportMath.DebtBucket(
                        DateOnly.FromDateTime(info[o.DocId].Due), c.Scope.Today),
                    party: info[o.DocId].PartyId, name: info[o.DocId].Name))
                .ToList();
            // Invoices are bucketed by due date against today, not the period end. Rows follow the
            // DebtBuckets order, a bucket with no value is dropped, and each row carries its
            // invoice count as invariant text beside the amount.
            agedTotal = aged.Sum(a => a.Outstanding);
            ageRows = GarageReportMath.DebtBuckets
                .Select(b => (bucket: b, n: aged.Count(a => a.bucket == b), v: aged.Where(a => a.bucket == b).Sum(a => a.Outstanding)))
                .Where(b => b.v > 0m)
                .Select(b => GarageDashboardKit.Row("text", null, b.bucket, b.n.ToString(CultureInfo.InvariantCulture), b.v, Id))
                .ToList();
        }

        // Receivable balance per party as of the period end, read from the ledger rather than the
        // open invoices; the 0.005 floor drops parties owing only a rounding remainder.
        var debtors = (await c.Conn.QueryAsync<(Guid Id, string Name, decimal Total)>(new CommandDefinition(
            "SELECT p.id, p.name, SUM(g.debit - g.credit) AS total\r\n" +
            "FROM gl_entry g\r\n" +
            "JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'\r\n" +
            "JOIN doc d ON d.id = g.doc_id\r\n" +
            "JOIN party p ON p.id = g.party_id\r\n" +
            "WHERE g.company_id = @C AND NOT g.is_deleted AND d.doc_date <= @AsOf::date\r\n" +
            "GROUP BY p.id, p.name\r\n" +
            "HAVING SUM(g.debit - g.credit) > 0.005",
            new { C = c.CompanyId, AsOf = p.To.ToDateTime(TimeOnly.MinValue) }, transaction: c.Tx,
            cancellationToken: ct))).ToList();
        // The full debtor count goes to the list header, though only the top five rows are built,
        // largest first and then by name.
        debtorCount = debtors.Count;
        debtorRows = debtors.OrderByDescending(d => d.Total)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Take(5)
            .Select(d => GarageDashboardKit.Row("customer", d.Id.ToString(), d.Name, null, d.Total, Id))
            .ToList();

        // The open invoices are not all of the money outstanding — a receivable posted with no document
        // at all only shows in the balance sheet, so the balance above is the truth and anything the
        // buckets leave over is named rather than dropped.
        var totalOwed = agedTotal;
        // The open invoices are what is open now, so they are set against the balance only when
        // the period reaches today. Example: owed 12,400 and aged 12,000 adds a 400 row; the
        // difference can also be negative.
        if (p.To >= c.Scope.Today && Math.Abs(owed - totalOwed) > 0.005m)
        {
            ageRows.Add(GarageDashboardKit.Row("text", null, OtherBalances, null, owed - totalOwed, Id));
        }
        var expenseRows = new List<DashRowDto>();
        var expenseCount = 0;
        if (c.Cost)
        {
            // Net debits on expense accounts other than COGS within the period, dates inclusive;
            // an account with no type still counts, and only accounts with a positive net are
            // kept, largest first.
            var exp = (await c.Conn.QueryAsync<ExpenseRow>(new CommandDefinition(
                "SELECT a.name AS Name, SUM(g.debit - g.credit) AS Amount\r\n" +
                "FROM gl_entry g\r\n" +
                "JOIN account a ON a.id = g.account_id AND a.root = 'EXPENSE' AND a.account_type IS DISTINCT FROM 'COGS'\r\n" +
                "JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted\r\n" +
                "WHERE g.company_id = @C AND NOT g.is_deleted AND d.doc_date BETWEEN @From::date AND @To::date\r\n" +
                "GROUP BY a.id, a.name\r\n" +
                "HAVING SUM(g.debit - g.credit) > 0\r\n" +
                "ORDER BY 2 DESC, 1",
                new { C = c.CompanyId, From = p.From.ToDateTime(TimeOnly.MinValue), To = p.To.ToDateTime(TimeOnly.MinValue) },
                transaction: c.Tx, cancellationToken: ct))).ToList();
            // The full count of expense accounts goes to the header; only the first five rows are
            // shown.
            expenseCount = exp.Count;
            expenseRows = exp.Take(5)
                .Select(e => GarageDashboardKit.Row("text", null, e.Name, null, e.Amount, Id)).ToList();
        }

        // The day close — a day never counted is a hole in this list, and the variances show what the
        // count said against what the till said.
        var closeRows = new List<DashRowDto>();
        // A not-closed marker, when present, takes the first of the five slots.
        if (await GarageDashboardKit.DayNotClosedAsync(c, ct))
        {
            closeRows.Add(GarageDashboardKit.Row("day-close", null, "day not closed yet", null,
                null, "text"));
        }
        var recent = await GarageDashboardKit.DayClosesAsync(c, p.From, p.To, ct);
        var variances = recent.Where(r => r.Variance != 0m).ToList();
        // Variances fill what is left of five slots, newest first, shown as an absolute amount
        // tagged Short when the count fell below the till and Over otherwise. Example: with the
        // day not closed, at most four variances show.
        closeRows.AddRange(variances.OrderByDescending(r => r.Day).Take(5 - closeRows.Count)
            .Select(r => GarageDashboardKit.Row("variance", null, GarageReportScope.Day(r.Day), null,
                Math.Abs(r.Variance), Id, r.Variance < 0m ? "Short" : "Over")));

        // Customers near or over their credit limit.
        var limitRows = (await c.Conn.QueryAsync<PartyRow>(new CommandDefinition(
            "SELECT p.id AS PartyId, p.name AS Name, p.credit_limit AS Limit, COALESCE(b.balance, 0) AS Balance\r\n" +
            "FROM party p\r\n" +
            "JOIN LATERAL (SELECT SUM(g.debit - g.credit) AS balance FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'\r\n" +
            "              WHERE g.party_id = p.id AND NOT g.is_deleted) b ON TRUE\r\n" +
            "WHERE p.company_id = @C AND NOT p.is_deleted AND p.credit_limit > 0 AND COALESCE(b.balance, 0) >= p.credit_limit * @Near / 100",
            new { C = c.CompanyId, Near = NearLimitPct }, transaction: c.Tx, cancellationToken: ct))).ToList();
        // The query keeps only parties whose all-time receivable balance is at least 80% of a
        // positive limit. Here they are ranked by use, highest first, then by name. Example: 1,100
        // against a limit of 1,000 ranks above 900 against 1,000; if GaragePct.One gives 110 and
        // 90, the first is tagged Over and the second Near.
        var limitList = limitRows
            .Select(l => (l, use: LimitUse(l.Balance, l.Limit)))
            .OrderByDescending(x => x.use).ThenBy(x => x.l.Name, StringComparer.OrdinalIgnoreCase).Take(5)
            .Select(x => GarageDashboardKit.Row("customer", x.l.PartyId.ToString(), x.l.Name, null, x.l.Balance, Id,
                LimitTag(x.use)))
            .ToList();

        var trends = new List<DashTrendDto>();
        if (c.Cost)
        {
            var m = await GarageDashboardKit.MarginTrendAsync(c, ct);
            // A trend is shown only when at least two of its points carry a value.
            if (m.Points.Count(pt => pt.A.HasValue) >= 2)
            {
                trends.Add(m);
            }
        }

        // Lists are passed in this order; debtors and expenses report their full counts, the
        // others the number of rows they hold.
        return new DashView(kpis, trends, GarageDashboardKit.Lists(
        [
            GarageDashboardKit.List("Collected by way of payment", byMode.Count,
                "garage-business", byMode),
            GarageDashboardKit.List("Receivables by age", ageRows.Count,
                "garage-pending-invoices", ageRows),
            GarageDashboardKit.List("Top debtors", debtorCount,
                "garage-pending-invoices", debtorRows),
            GarageDashboardKit.List("Expenses by category", expenseCount, null, expenseRows),
            GarageDashboardKit.List("Day close", closeRows.Count, null, closeRows),
            GarageDashboardKit.List("Credit limits", limitList.Count, null, limitList),
            GarageDashboardKit.List("Insurers owe", insurerRows.Count,
                "garage-insurer-ageing", insurerRows),
        ]), null, notes);
    }

    /// <summary>
    /// Filled by Dapper from the column aliases of the credit-limit query.
    /// </summary>
    private sealed class PartyRow
    {
        public Guid PartyId { get; set; }
        public string Name { get; set; } = "";
        public decimal Balance { get; set; }
        public decimal Limit { get; set; }
    }

    /// <summary>
    /// Filled by Dapper from the Name and Amount aliases of the expense query.
    /// </summary>
    private sealed class ExpenseRow
    {
        public string Name { get; set; } = "";
        public decimal Amount { get; set; }
    }
}
