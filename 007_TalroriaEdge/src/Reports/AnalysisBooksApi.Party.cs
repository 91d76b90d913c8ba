/*
 * Builds an aged receivables or payables analysis for one as-of date and returns it as headline
 * figures plus chart blocks. The method checks the Reports feature, picks the side and the bucket
 * width, opens a connection, and loads the open bills from LedgerBooksApi.BillsAsync. The figures
 * and the aging, ranking, concentration, bill-month and salesman blocks all come from that one
 * in-memory bill list and its per-party totals. Two more query sets then run on the same
 * connection: one reads credit limits and the other reads control-account ledger movement for a
 * twelve-month trend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class AnalysisBooksApi
{
    // Receivables and payables off the open bills the ledgers already carry (LedgerBooksApi): the aged buckets and
    // the totals come from the same bills, and "most overdue" is the same overdue figure ranked rather than re
    // listed. Salesman is receivable-only, and a credit balance stays in the first bucket.
    public static async Task<IResult> PartyAsync(string? kind, string? asOf, int? bucket,
        string? party, string? salesman, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } no) return no;
        // Any kind other than "AP" or "supplier" in any letter case, null included, gives the
        // receivable side.
        var ap = string.Equals(kind, "AP", StringComparison.OrdinalIgnoreCase) || string.Equals(kind, "supplier", StringComparison.OrdinalIgnoreCase);
        // Only the end of the range is used, and a bad as-of value returns a validation error
        // before any database work.
        var (_, to, errRange) = Range(null, asOf);
        if (errRange != null) return ApiErrors.Validation(errRange);
        // A missing width, or one outside 1 to 120 days, falls back to 30.
        var size = bucket is > 0 and <= 120 ? bucket.Value : 30;

        var open = await OpenAsync(db, scope, null, ct);
        await using var conn = open.Conn;
        // The connection is registered for disposal before the error check, so it is also released
        // on this early return.
        if (open.Error != null) return open.Error;
        // Balances within half a cent of zero count as settled and are dropped, so they add
        // neither bills nor parties.
        var bills = (await LedgerBooksApi.BillsAsync(conn, open.CompanyId, ap, N(party), to, N(salesman), open.Branches, ct))
            .Where(b => Math.Abs(b.Balance) > 0.005m).ToList();
        // At the default width of 30 the titles read Not due, 1 to 30, 31 to 60, 61 to 90 and Over
        // 90 days, and they index buckets 0 to 4.
        var titles = new[] { "Not due", $"1 to {size} days", $"{size + 1} to {size * 2} days", $"{size * 2 + 1} to {size * 3} days", $"Over {size * 3} days" };
        var what = ap ? "suppliers" : "customers";

        bool OverdueBill(LedgerBooksApi.BillRow b) => b.Days > 0;
        // At size 30, day 1 gives 0/30+1 = 1 and day 30 gives 29/30+1 = 1. Day 31 gives 2, and day
        // 200 would give 7 but is capped at 4. A credit, or a bill not yet due, gives 0.
        int BucketOf(LedgerBooksApi.BillRow b) => b.Balance < 0 || b.Days <= 0 ? 0 : Math.Min(4, (b.Days - 1) / size + 1);

        // The totals are summed over every bill, credits and unallocated receipts included; only the grouping below
        // cares about a sign.
        var grand = bills.Sum(b => b.Balance);
        // Overdue is decided by days alone, so a credit row with positive days lowers this sum.
        var overdue = bills.Where(OverdueBill).Sum(b => b.Balance);
        var debits = bills.Where(b => b.Balance > 0).ToList();
        // This is a balance-weighted average over debit bills, with days before due counted as 0.
        // For example, 100 at 10 days and 300 at 50 days give (1,000 + 15,000) / 400 = 40. With no
        // debits the result is 0.
        var avgDays = debits.Sum(b => b.Balance) == 0 ? 0 : debits.Sum(b => b.Balance * Math.Max(0, b.Days)) / debits.Sum(b => b.Balance);
        // A party is keyed by code and name together. Its salesman is the first non-blank one
        // among its bills, and that salesman stands for the whole party balance.
        var byParty = bills.GroupBy(b => (b.PartyCode, b.PartyName))
            .Select(g => (code: g.Key.PartyCode, name: g.Key.PartyName, balance: g.Sum(b => b.Balance),
                overdue: g.Where(OverdueBill).Sum(b => b.Balance), count: g.Count(),
                staff: g.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.Salesman))?.Salesman ?? "")).ToList();
        // Shares rank parties by net balance, the same order that the top1 figure's name and the
        // concentration block use.
        var top5 = byParty.OrderByDescending(p => p.balance).Take(5).Sum(p => p.balance);
        var top1 = byParty.OrderByDescending(p => p.balance).Take(1).Sum(p => p.balance);

        // Tones flag any positive overdue, an average over 60 days, and a top-5 share above 70
        // percent.
        var figures = new List<AnFigure>
        {
            new("total", ap ? "Total payable" : "Total outstanding", An.R2(grand), "money", $"{byParty.Count} {what}, {bills.Count} open bills"),
            new("overdue", "Overdue", An.R2(overdue), "money", $"{An.PctOf(overdue, grand)}% of the total", Tone: overdue > 0 ? "bad" : null),
            new("age", "Average days late", Math.Round(avgDays, 1), "days", "weighted by balance", Tone: avgDays > 60 ? "bad" : null),
            new("top1", "Largest balance share", An.PctOf(top1, grand), "pct", byParty.Count == 0 ? null : byParty.OrderByDescending(p => p.balance).First().name),
            new("top5", "Top 5 share", An.PctOf(top5, grand), "pct", Tone: An.PctOf(top5, grand) > 70 ? "bad" : null),
        };

        var blocks = new List<AnBlock>();
        // Row keys are the bucket indexes "0" to "4" that BucketOf returns.
        blocks.Add(An.Block("buckets", ap ? "Payables by age" : "Receivables by age", "column", new[] { "Balance", "Bills" }, new[] { "money", "count" },
            titles.Select((t, i) => An.Row(i.ToString(), t,
                new[] { bills.Where(b => BucketOf(b) == i).Sum(b => b.Balance), bills.Count(b => BucketOf(b) == i) }))
            .ToList(), 1, "Money not yet due, and every credit, sits in the first bucket, as in the Aging grid."));

        var measures = new[] { "Balance", "Overdue", "Bills" };
        var measureKinds = new[] { "money", "money", "count" };
        blocks.Add(An.Block("top-parties", ap ? "Largest supplier balances" : "Largest customer balances", "bars", measures, measureKinds,
            An.Top(byParty.Select(p => An.Row(p.code, p.name, new[] { p.balance, p.overdue, p.count })), 10, "Others")));
        // Only parties with a positive net overdue are listed, and overdue moves to the first
        // measure here.
        var worst = byParty.Where(p => p.overdue > 0).Select(p => An.Row(p.code, p.name, new[] { p.overdue, p.balance, p.count })).ToList();
        if (worst.Count > 0)
            blocks.Add(An.Block("most-overdue", ap ? "Suppliers most overdue" : "Customers most overdue", "bars",
                new[] { "Overdue", "Balance", "Bills" }, measureKinds, An.Top(worst, 10, "Others")));

        // Concentration: how much of the total the biggest one, three, five and ten parties hold, a fact no row
        // list carries.
        if (byParty.Count > 0)
        {
            var ordered = byParty.OrderByDescending(p => p.balance).Select(p => p.balance).ToList();
            decimal ShareOf(int count) => An.PctOf(ordered.Take(count).Sum(), grand);
            // With four parties only the rows for 1 and 3 appear. The row for 1 is always kept,
            // and the target line sits at 100.
            blocks.Add(new AnBlock("concentration", "How concentrated the balance is", "bars", new[] { "Share of the total" }, new[] { "pct" }, 1,
                new[] { 1, 3, 5, 10 }.Where(c => c <= byParty.Count || c == 1).Select(c => An.Row(c.ToString(), $"Biggest {c}", new[] { ShareOf(c) })).ToList(),
                new decimal[] { 100 }, $"Share of the {An.R2(grand):N2} total held by the biggest balances."));
        }

        // By month the bill was raised, the older bills in one figure: how stale the exposure is, which the buckets
        // (age today) do not show; debit balances only.
        var byMonth = bills.Where(b => b.Balance > 0).GroupBy(b => b.Date.Length >= 7 ? b.Date[..7] : b.Date).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        // Months are ordered as text, which is date order when the keys start with year and month.
        // The last twelve keys stand alone, and any earlier ones fold into one "Earlier" row
        // placed first.
        var recentMonths = byMonth.TakeLast(12).ToList();
        var olderMonths = byMonth.SkipLast(12).ToList();
        var monthRows = new List<AnRow>();
        if (olderMonths.Count > 0) monthRows.Add(An.Row("older", "Earlier", new[] { olderMonths.Sum(g => g.Sum(b => b.Balance)), olderMonths.Sum(g => g.Count()) }));
        monthRows.AddRange(recentMonths.Select(g => An.Row(g.Key, g.Key, new[] { g.Sum(b => b.Balance), g.Count() })));
        if (monthRows.Count > 0)
            blocks.Add(An.Block("by-bill-month", "Open balance by month the bill was raised", "column", new[] { "Open balance", "Bills" }, new[] { "money", "count" },
                monthRows, 1, "Open bills only; credits and unallocated receipts are left out here and shown in the Over-received report."));

        // By salesman is receivable-only.
        if (!ap)
        {
            // Grouping reuses the per-party totals, so each party lands wholly under its first
            // salesman. Parties without one go to "No salesman".
            var by = byParty.GroupBy(p => string.IsNullOrWhiteSpace(p.staff) ? "No salesman" : p.staff)
                .Select(g => An.Row(g.Key, g.Key, new[] { g.Sum(x => x.balance), g.Sum(x => x.overdue), g.Sum(x => x.count) })).ToList();
            // A single group would only repeat the total, so the block needs at least two.
            if (by.Count > 1)
                blocks.Add(An.Block("by-salesman", "Receivables by salesman", "bars", measures, measureKinds, An.Top(by, 8, "Others")));
        }

        // Credit-limit use: only the parties with a limit set are asked.
        var limits = await conn.QueryAsync<(string code, decimal limit)>(new CommandDefinition(
            "SELECT p.code, COALESCE(p.credit_limit, 0) FROM party p WHERE p.company_id = @C AND p.kind = @K AND NOT p.is_deleted AND COALESCE(p.credit_limit, 0) > 0",
            new { C = open.CompanyId, K = ap ? "SUPPLIER" : "CUSTOMER" }, cancellationToken: ct));
        // Limits match parties by exact code, unlike the trend queries, which compare party codes
        // case-insensitively.
        var limitOf = limits.ToDictionary(x => x.code, x => x.limit);
        // Use is balance as a percent of the limit: 15,000 owed on a 10,000 limit gives 150. Only
        // the eight highest are kept.
        var worstLimits = byParty.Where(p => limitOf.TryGetValue(p.code, out var lim) && lim > 0)
            .Select(p => (p, used: p.balance * 100 / limitOf[p.code]))
            .OrderByDescending(x => x.used).Take(8)
            .Select(x => An.Row(x.p.code, x.p.name, new[] { x.used, x.p.balance, limitOf[x.p.code] })).ToList();
        if (worstLimits.Count > 0)
            blocks.Add(new AnBlock("credit-limit", "Credit limit used", "bars", new[] { "Used", "Balance", "Credit limit" }, new[] { "pct", "money", "money" }, 1,
                worstLimits, new decimal[3], "Parties with a credit limit set, highest use first; over 100% is over the limit."));

        // Trend: the control account balance at each month end of the twelve months up to the chosen date, the
        // ledgers' movement summed by month on the control-account filters, added onto the balance carried in from
        // before.
        var first = new DateOnly(to.Year, to.Month, 1).AddMonths(-11);
        var types = ap ? new[] { "Payable", "SupplierAdvance" } : new[] { "Receivable", "CustomerAdvance" };
        // The sign puts each side's normal balance positive: debits less credits for receivables,
        // credits less debits for payables. This matches the bill balances.
        var sign = ap ? "g.credit - g.debit" : "g.debit - g.credit";
        // Movement is summed per year-month of the document date, from first through the as-of
        // date. The advance account types are counted with the control type. DocBranch's
        // @CompanyId is rewritten to @C so both filters bind one parameter.
        var deltas = (await conn.QueryAsync<(string month, decimal delta)>(new CommandDefinition(
                $"SELECT to_char(d.doc_date, 'YYYY-MM'), SUM({sign})\r\nFROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id JOIN party p ON p.id = g.party_id\r\nWHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND a.account_type = ANY(@Types) AND p.kind = @K\r\n  AND d.doc_date >= @First::date AND d.doc_date <= @AsOf::date\r\n  AND (@Party::text IS NULL OR UPPER(p.code) = UPPER(@Party::text)) AND {DocBranch.Replace("@CompanyId", "@C")}\r\nGROUP BY 1",
                new { C = open.CompanyId, Types = types, K = ap ? "SUPPLIER" : "CUSTOMER", First = Iso(first), AsOf = Iso(to), Party = N(party), open.CompanyId, BranchCodes = open.Branches }, cancellationToken: ct)))
            .ToDictionary(x => x.month, x => x.delta);
        // Everything dated before first forms the opening balance that the running total starts
        // from.
        var open0 = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition($"SELECT COALESCE(SUM({sign}), 0)\r\nFROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id JOIN party p ON p.id = g.party_id\r\nWHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND a.account_type = ANY(@Types) AND p.kind = @K AND d.doc_date < @First::date\r\n  AND (@Party::text IS NULL OR UPPER(p.code) = UPPER(@Party::text)) AND {DocBranch.Replace("@CompanyId", "@C")}",
            new { C = open.CompanyId, Types = types, K = ap ? "SUPPLIER" : "CUSTOMER", First = Iso(first), Party = N(party), open.CompanyId, BranchCodes = open.Branches }, cancellationToken: ct));
        decimal balance = open0;
        var trend = new List<AnRow>();
        for (var m = first; m <= to; m = m.AddMonths(1))
        {
            var key = m.ToString("yyyy-MM");
            // A month with no ledger movement misses the lookup, gets a delta of 0, and repeats
            // the previous balance.
            _ = deltas.TryGetValue(key, out var delta);
            balance += delta;
            trend.Add(An.Row(key, key, new[] { balance, delta }));
        }
        // First never passes the as-of date, so the trend has at least one row and trend[^1]
        // exists. The totals are the final balance and the sum of the monthly movements.
        blocks.Add(new AnBlock("trend", ap ? "Payable balance at month end" : "Receivable balance at month end", "line", new[] { "Balance", "Movement in the month" }, new[] { "money", "money" }, 1, trend,
            new decimal[] { trend[^1].Values[0], trend.Sum(r => r.Values[1]) }, "From the control-account ledger rows; the last point is the Aging grand total."));
        // The result is marked empty when no open bills remain, even though the trend still
        // carries ledger history.
        return Results.Ok(new AnResult(ap ? "AP" : "AR", "", Iso(to), figures, blocks, bills.Count == 0));
    }
}
