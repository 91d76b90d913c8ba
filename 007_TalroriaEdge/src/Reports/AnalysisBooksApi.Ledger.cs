/*
 * Builds the general-ledger lens of the books analysis report. After entitlement and input checks,
 * it opens a connection for the requested branch and resolves which accounts count as cash or
 * bank. It then runs several aggregate queries over posted ledger lines, all sharing one
 * FROM/WHERE fragment. Mode "all" summarizes voucher activity across the company. The other modes
 * follow one slice (a ledger code, one party's receivable or payable accounts, or the cash and
 * bank accounts) with opening, running and closing balances and a counterparty breakdown. Every
 * result is folded into figures and chart blocks and returned as one result object.
 */
namespace Talroria.Edge.Reports;

using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

/// <summary>
/// The Books Analysis lens, traced to the general ledger rather than the operational documents.
/// </summary>
internal static partial class AnalysisBooksApi
{
    /// <summary>
    /// Apart from the service arguments, mode picks the slice, ledger and party name it, kind
    /// chooses the customer or supplier side, and from, to and branch bound the data.
    /// </summary>
    public static async Task<IResult> LedgerAsync(string? mode, string? ledger, string? party, string? kind,
        string? from, string? to, string? branch,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature check runs before any input is parsed, so a caller without the feature never
        // gets validation errors.
        if (ApiErrors.FeatureGate(ent, Feature.AdvancedReports) is { } gate) return gate;

        // A null mode means "all", and matching ignores case and surrounding spaces, so " Cash "
        // becomes "cash".
        var m = (mode ?? "all").Trim().ToLowerInvariant();
        if (m is not ("all" or "cash" or "ledger" or "party"))
            return ApiErrors.Validation("mode must be all, cash, ledger or party.");
        // Ledger and party are required only by their own modes; in other modes they are still
        // bound as parameters but no filter uses them.
        if (m == "ledger" && N(ledger) is null) return ApiErrors.Validation("ledger is required for mode=ledger.");
        if (m == "party" && N(party) is null) return ApiErrors.Validation("party is required for mode=party.");

        var (f, t, rangeErr) = Range(from, to);
        if (rangeErr is not null) return ApiErrors.Validation(rangeErr);

        // The connection goes into await using before the error check, so it is disposed on the
        // error path too.
        var op = await OpenAsync(db, scope, branch, ct);
        await using var conn = op.Conn;
        if (op.Error is { } e) return e;
        // Any kind other than SUPPLIER in any case, including null, is treated as the customer
        // side.
        var supplier = string.Equals(kind, "SUPPLIER", StringComparison.OrdinalIgnoreCase);
        var (keys, daily) = An.Periods(f, t);

        // ---- cash and bank ledgers, leaving out accounts that only clear card payments.
        const string CardClearing = """
            WITH card_clearing AS (SELECT ca.id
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
                      AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = ca.id))) SELECT a.id FROM account a WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.account_type IN ('Cash', 'Bank') AND a.id NOT IN (SELECT id FROM card_clearing)
            """;
        // The result is every live Cash or Bank account except card clearing ones. A clearing
        // account is a non-Cash account with no linked bank account that is used only by CARD
        // payment modes, or that a mode listed in an enabled merchant-fee profile with clearing
        // "CLEARING" posts to.
        var cash = (await conn.QueryAsync<Guid>(CardClearing, new { op.CompanyId }, cancellationToken: ct)).ToArray();

        // One parameter object serves every query. Types limits party mode to the control accounts
        // of the chosen side.
        var args = new
        {
            op.CompanyId, From = Iso(f), To = Iso(t), BranchCodes = op.Branches,
            Ledger = N(ledger), Party = N(party), Cash = cash,
            Types = supplier ? new[] { "Payable", "SupplierAdvance" } : new[] { "Receivable", "CustomerAdvance" }
        };

        // Codes are compared in upper case, so "ar01" matches "AR01". Mode "all" adds no filter.
        var filter = m switch
        {
            "ledger" => "AND UPPER(a.code) = UPPER(@Ledger)",
            "party" => "AND UPPER(p.code) = UPPER(@Party) AND a.account_type = ANY(@Types)",
            "cash" => "AND g.account_id = ANY(@Cash)",
            _ => ""
        };

        // All queries below except the user breakdown reuse this fragment, so they see the same
        // lines: not deleted, on live vouchers, on non-group accounts and in the allowed branches.
        var baseFrom = $"""
                        FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id LEFT JOIN party p ON p.id = g.party_id
                        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group AND {DocBranch} {filter}
                        """;
        // For a supplier party, credits raise the balance, matching what is owed. Every other
        // slice is debit-positive.
        var sideSql = m == "party" && supplier ? "g.credit - g.debit" : "g.debit - g.credit";

        // Opening takes lines dated before From plus opening vouchers dated up to To. The window
        // below excludes opening vouchers, so an opening voucher inside the range counts once, in
        // the opening. Mode "all" reports no balance and skips the query.
        var opening = m == "all" ? 0m : await conn.ExecuteScalarAsync<decimal>(
            $"SELECT COALESCE(SUM({sideSql}), 0) {baseFrom} AND (d.doc_date < @From::date OR " +
            $"{LedgerBooksApi.OpeningDoc}) AND d.doc_date <= @To::date", args, cancellationToken: ct);

        const string win = $"AND d.doc_date BETWEEN @From::date AND @To::date AND NOT ({LedgerBooksApi.OpeningDoc})";

        // Periods are keyed by the label PeriodSql produces, which must match the keys from
        // Periods for the lookups below to find them.
        var byPeriod = (await conn.QueryAsync<LRow>($"""
                                                     SELECT {An.PeriodSql("d.doc_date", daily)} AS Period, COALESCE(SUM(g.debit), 0) AS Debit, COALESCE(SUM(g.credit), 0) AS Credit, COUNT(DISTINCT d.id)::int AS Docs, COUNT(*)::int AS Lines
                                                     {baseFrom} {win} GROUP BY 1
                                                     """, args, cancellationToken: ct)).ToDictionary(r => r.Period);

        var byType = (await conn.QueryAsync<LRow>($"""
                                                   SELECT d.doc_type AS DocType, COALESCE(SUM(g.debit), 0) AS Debit, COALESCE(SUM(g.credit), 0) AS Credit, COUNT(DISTINCT d.id)::int AS Docs
                                                   {baseFrom} {win} GROUP BY 1
                                                   """, args, cancellationToken: ct)).AsList();

        // Both aggregates share the same filter and window, so these totals also equal the sums
        // over the periods.
        var debit = byType.Sum(r => r.Debit);
        var credit = byType.Sum(r => r.Credit);
        var docs = byType.Sum(r => r.Docs);

        var blocks = new List<AnBlock>();
        var figs = new List<AnFigure>();
        string[] leg = ["Debit", "Credit"];
        string[] legT = ["money", "money"];

        if (m == "all")
        {
            figs.Add(new AnFigure("docs", "Vouchers", docs, "count", $"{byType.Count} voucher types"));
            figs.Add(new AnFigure("value", "Total value posted", An.R2(debit), "money", "sum of debits = sum of credits"));
            // Zero vouchers gives an average of 0 instead of a division by zero.
            figs.Add(new AnFigure("avg", "Average voucher", docs == 0 ? 0 : An.R2(debit / docs), "money"));
            // With no postings the dictionary is empty, FirstOrDefault yields a default pair with
            // a null Value and Key, and the figure shows 0.
            var busiest = byPeriod.OrderByDescending(x => x.Value.Docs).FirstOrDefault();
            figs.Add(new AnFigure("busiest", daily ? "Busiest day" : "Busiest month", busiest.Value?.Docs ?? 0, "count", busiest.Key));

            // Every period in the range gets a row, with zeros where nothing was posted, so the
            // chart has no gaps.
            blocks.Add(An.Block("trend", daily ? "Vouchers by day" : "Vouchers by month", "column", ["Value posted", "Vouchers"], ["money", "count"],
                keys.Select(k => byPeriod.TryGetValue(k, out var r) ? An.Row(k, k, [r.Debit, r.Docs], drill: "period:" + k) : An.Row(k, k, [0m, 0m], drill: "period:" + k)).ToList()));
        }
        else
        {
            figs.Add(new AnFigure("open", "Opening balance", An.R2(opening), "money"));
            figs.Add(new AnFigure("dr", m == "party" && supplier ? "Debits (paid and returned)" : "Debits", An.R2(debit), "money"));
            figs.Add(new AnFigure("cr", "Credits", An.R2(credit), "money"));
            // The closing balance uses the same sign as the opening. For example, a supplier with
            // opening 1000, credits 500 and debits 300 closes at 1200.
            figs.Add(new AnFigure("close", "Closing balance", An.R2(opening + (m == "party" && supplier ? credit - debit : debit - credit)), "money"));
            // Entries counts ledger lines, while the note counts distinct vouchers.
            figs.Add(new AnFigure("entries", "Entries", byPeriod.Values.Sum(x => x.Lines), "count", $"{docs} vouchers"));

            blocks.Add(An.Block("trend", daily ? "Debit against credit by day" : "Debit against credit by month", "column", leg, legT,
                keys.Select(k => byPeriod.TryGetValue(k, out var r) ? An.Row(k, k, [r.Debit, r.Credit], drill: "period:" + k) : An.Row(k, k, [0m, 0m], drill: "period:" + k)).ToList(), 2));

            // A period with no postings carries the previous balance forward. The final value
            // equals the closing balance figure.
            var run = opening;
            var rows = new List<AnRow>();
            foreach (var k in keys)
            {
                if (byPeriod.TryGetValue(k, out var r)) run += m == "party" && supplier ? r.Credit - r.Debit : r.Debit - r.Credit;
                rows.Add(An.Row(k, k, [run], drill: "period:" + k));
            }
            blocks.Add(new AnBlock("balance", "Running balance", "line", ["Balance"], An.M, 1, rows, [An.R2(run)],
                m == "party" && supplier ? "Credit side positive (what is owed to the supplier)." : "Debit side positive."));
        }

        // An.Top receives the limit 10 and the label "Other vouchers" for the rows beyond it.
        blocks.Add(An.Block("by-type", "By voucher type", "bars",
            m == "all" ? ["Value posted", "Vouchers"] : ["Debit + credit", "Debit", "Credit", "Vouchers"],
            m == "all" ? ["money", "count"] : ["money", "money", "money", "count"],
            An.Top(byType.Select(r => m == "all"
                ? An.Row("dt:" + r.DocType, r.DocType, [r.Debit, r.Docs], drill: "type:" + r.DocType)
                : An.Row("dt:" + r.DocType, r.DocType, [r.Debit + r.Credit, r.Debit, r.Credit, r.Docs], drill: "type:" + r.DocType)), 10, "Other vouchers")));

        if (m == "all")
        {
            // Ledgers are grouped by both name and code, so two accounts that share a name stay
            // apart.
            var ledgers = (await conn.QueryAsync<LRow>($"""
                                                        SELECT a.name AS Ledger, a.code AS LedgerCode, COALESCE(SUM(g.debit), 0) AS Debit, COALESCE(SUM(g.credit), 0) AS Credit
                                                        {baseFrom} {win} GROUP BY 1, 2
                                                        """, args, cancellationToken: ct)).ToList();
            blocks.Add(An.Block("top-ledgers", "Most active ledgers", "bars", ["Debit + credit", "Debit", "Credit"], ["money", "money", "money"],
                An.Top(ledgers.Select(h => An.Row(h.LedgerCode, h.Ledger, [h.Debit + h.Credit, h.Debit, h.Credit], drill: "ledger:" + h.LedgerCode, sub: h.LedgerCode)))));
            // A voucher with no poster, or a poster with a blank name, is grouped under "System".
            // The value shown is the sum of debits.
            var users = (await conn.QueryAsync<LRow>($"""
                                                   SELECT COALESCE(NULLIF(u.full_name, ''), 'System') AS UserName, COUNT(DISTINCT d.id)::int AS Docs, COALESCE(SUM(g.debit), 0) AS Debit
                                                   FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id LEFT JOIN app_user u ON u.id = d.posted_by
                                                   WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group AND {DocBranch} {win}
                                                   GROUP BY 1
                                                   """, args, cancellationToken: ct)).ToList();
            blocks.Add(An.Block("by-user", "Vouchers by user", "bars", ["Vouchers", "Value posted"], ["count", "money"],
                An.Top(users.Select(u => An.Row(u.UserName, u.UserName, [u.Docs, u.Debit])), 8)));
        }
        else
        {
            // contra == the largest line of the opposite side of the same voucher, named
            // after the party where there is one.
            var contra = (await conn.QueryAsync<LRow>($"""
                                                       SELECT COALESCE(c.cname, 'No other side') AS Contra, COALESCE(SUM(g.debit), 0) AS Debit, COALESCE(SUM(g.credit), 0) AS Credit
                                                       {baseFrom} {win.Replace("AND d.doc_date", "AND d.doc_date")}
                                                       GROUP BY 1
                                                       """.Replace("LEFT JOIN party p ON p.id = g.party_id", """
                LEFT JOIN party p ON p.id = g.party_id
                LEFT JOIN LATERAL (SELECT COALESCE(p2.name, a2.name) AS cname FROM gl_entry g2 JOIN account a2 ON a2.id = g2.account_id LEFT JOIN party p2 ON p2.id = g2.party_id
                                   WHERE g2.doc_id = g.doc_id AND g2.id <> g.id AND NOT g2.is_deleted AND (g2.debit > 0) <> (g.debit > 0)
                                   ORDER BY GREATEST(g2.debit, g2.credit) DESC, g2.id LIMIT 1) c ON true
                """), args, cancellationToken: ct)).ToList();
            // Lines are summed per counterparty name, so two accounts or parties with the same
            // name merge into one bar.
            blocks.Add(An.Block("contra", m == "party" ? "Against which account" : "Top counterparties", "bars", ["Debit + credit", "Debit", "Credit"], ["money", "money", "money"],
                An.Top(contra.Select(c => An.Row(c.Contra, c.Contra, [c.Debit + c.Credit, c.Debit, c.Credit])), 10),
                note: "The largest line on the other side of each voucher."));
        }

        // The final flag is true when the window holds no vouchers, which lets the client show an
        // empty report.
        return Results.Ok(new AnResult("LEDGER", Iso(f), Iso(t), figs, blocks, docs == 0));
    }
}
