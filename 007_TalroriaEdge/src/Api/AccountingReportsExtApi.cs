/*
 * Serves three ledger reports for the caller's company: a fund-flow statement for a date range, a
 * list of over-settled bills and of receipts, payments or credits not set against a bill, and a
 * check of the party open-item list against the receivable or payable control account. Each
 * handler runs in the same order: the reports feature gate, then parameter checks, then the
 * company lookup, one pooled connection, and the effective branch filter, which may return an
 * error itself. Side-dependent SQL fragments are swapped in by string Replace, while the company,
 * dates and branch codes go in as bound Dapper parameters. Dates reach PostgreSQL as yyyy-MM-dd
 * text cast with ::date.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Holds no state; every handler opens its own connection with await using, so it is returned to
/// the pool when the handler ends.
/// </summary>
internal static class AccountingReportsExtApi
{
    /// <summary>
    /// Uses the invariant culture so the text cast with ::date in SQL and the dates echoed in the
    /// JSON are the same on any server culture; year 1, month 2, day 3 gives "0001-02-03".
    /// </summary>
    static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank or whitespace input succeeds and yields the fallback. Other input is trimmed and must
    /// match yyyy-MM-dd exactly, so a one-digit month or a trailing time part fails and the caller
    /// returns a validation error.
    /// </summary>
    static bool TryDate(string? raw, DateOnly fallback, out DateOnly value)
    {
        if (string.IsNullOrWhiteSpace(raw)) { value = fallback; return true; }
        return DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Blank input fails here instead of taking a fallback, because the blank test short-circuits
    /// before TryDate runs.
    /// </summary>
    static bool TryRequiredDate(string? raw, out DateOnly value)
    {
        // The out value must be set before the && can return false without calling TryDate.
        value = default;
        return !string.IsNullOrWhiteSpace(raw) && TryDate(raw, default, out value);
    }

    /// <summary>
    /// Both dates are required. The query splits each account group's balance at the close of to
    /// into an opening part and a period movement, and FundFlowBuilder turns those groups into the
    /// statement.
    /// </summary>
    public static async Task<IResult> FundFlowAsync(string? from, string? to, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // FeatureGate returns a ready response when the feature is denied and null otherwise, so
        // the property pattern both tests and captures it.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gate) return gate;
        if (!TryRequiredDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryRequiredDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Equal dates are accepted and give a one-day period.
        if (toDate < fromDate) return ApiErrors.Validation("to must not be before from.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null branchCodes is bound as-is, and the @BranchCodes IS NULL test in the SQL then
        // admits documents of every branch.
        var (branchCodes, branchError) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (branchError is not null) return branchError;

        // card_clearing marks accounts that are not Cash, not a live bank account's GL account,
        // and either used only by CARD payment modes or linked through a CLEARING profile of the
        // enabled payments.merchantFees setting. Those rows are grouped under one card label. A
        // line counts as opening when it is dated before From or is an opening entry (source
        // OPENING, type OST, or ADJ with reason Opening stock) at any date up to To. All other
        // lines count as period. A debit of 100 before From and a credit of 30 inside the range
        // give Opening 100 and Period -30.
        const string sql = @"WITH card_clearing AS (SELECT ca.id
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
SELECT CASE WHEN cc.id IS NOT NULL THEN 'Card payments awaiting settlement' ELSE COALESCE(a.account_type, 'Other') END AS AccountType, a.root AS Root,
       COALESCE(SUM(CASE WHEN d.doc_date <  @From::date OR (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END), 0) AS Opening,
       COALESCE(SUM(CASE WHEN d.doc_date >= @From::date AND NOT (COALESCE(d.extra->>'source', '') = 'OPENING' OR d.doc_type = 'OST' OR (d.doc_type = 'ADJ' AND COALESCE(d.extra->>'reason', '') = 'Opening stock')) THEN g.debit - g.credit ELSE 0 END), 0) AS Period
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d     ON d.id = g.doc_id
LEFT JOIN card_clearing cc ON cc.id = a.id
WHERE g.company_id = @CompanyId
  AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted AND NOT a.is_group
  AND d.doc_date <= @To::date
  AND d.doc_type <> 'YEC'   -- the year-end closing voucher only moves the result into retained earnings
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
GROUP BY cc.id IS NOT NULL, a.account_type, a.root";

        // Tuple elements are filled by column position, so the SELECT order must stay AccountType,
        // Root, Opening, Period. Root is nullable.
        var rows = (await conn.QueryAsync<(string AccountType, string? Root, decimal Opening, decimal Period)>(
            new CommandDefinition(sql, new
            {
                CompanyId = companyId,
                From = Iso(fromDate),
                To = Iso(toDate),
                BranchCodes = branchCodes
            }, cancellationToken: ct))).AsList();

        // The sign convention, the group normalisation and the bridge identity all live in
        // FundFlowBuilder; this endpoint only shapes the JSON.
        var result = FundFlowBuilder.Build(rows.Select(r =>
            new FundFlowBuilder.Movement(r.AccountType, r.Root, r.Opening, r.Period)).ToList());
        // status is OK only when Difference is exactly zero, with no rounding tolerance.
        // Current-asset and current-liability labels go through SpellOut before output.
        return Results.Ok(new
        {
            from = Iso(fromDate),
            to = Iso(toDate),
            netProfit = result.NetProfit,
            sources = result.Sources.Select(s => new { label = s.Label, amount = s.Amount }),
            applications = result.Applications.Select(s => new { label = s.Label, amount = s.Amount }),
            totalSources = result.TotalSources,
            totalApplications = result.TotalApplications,
            currentAssets = result.CurrentAssets.Select(l => (object)new { label = ReportsApi.SpellOut(l.Label), l.Opening, l.Closing, l.Change }),
            currentLiabilities = result.CurrentLiabilities.Select(l => (object)new { label = ReportsApi.SpellOut(l.Label), l.Opening, l.Closing, l.Change }),
            workingCapital = new
            {
                currentAssetsOpening = result.CurrentAssetsOpening,
                currentAssetsClosing = result.CurrentAssetsClosing,
                currentAssetsChange = result.CurrentAssetsChange,
                currentLiabilitiesOpening = result.CurrentLiabilitiesOpening,
                currentLiabilitiesClosing = result.CurrentLiabilitiesClosing,
                currentLiabilitiesChange = result.CurrentLiabilitiesChange,
                opening = result.WorkingCapitalOpening,
                closing = result.WorkingCapitalClosing,
                change = result.WorkingCapitalChange
            },
            difference = result.Difference,
            status = result.Difference == 0m ? "OK" : "MISMATCH"
        });
    }

    // Each bill with its own amount on the party account (AR / AP) and what has been knocked off
    // against it up to the as-of date.
    static string InvoiceCte(bool ar) => @"inv AS (
    SELECT d.id, d.doc_no, d.doc_type, d.doc_date, d.party_id,
           COALESCE((SELECT SUM(@OWN) FROM gl_entry og JOIN account oa ON oa.id = og.account_id
                     WHERE og.doc_id = d.id AND oa.account_type = @ACCT AND NOT og.is_deleted), 0) AS own,
           COALESCE((SELECT SUM(@KNOCK) FROM gl_entry g JOIN account a ON a.id = g.account_id
                     JOIN doc kd ON kd.id = g.doc_id
                     WHERE g.against_doc_id = d.id AND a.account_type = @ACCT AND NOT g.is_deleted
                       AND kd.doc_date <= @AsOf::date), 0) AS settled
    FROM doc d
    WHERE d.company_id = @CompanyId AND @DOCMATCH AND d.party_id IS NOT NULL
      AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
      AND d.doc_date <= @AsOf::date
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
)"
        .Replace("@OWN", ar ? "og.debit - og.credit" : "og.credit - og.debit")
        .Replace("@KNOCK", ar ? "g.credit - g.debit" : "g.debit - g.credit")
        .Replace("@ACCT", ar ? "'Receivable'" : "'Payable'")
        .Replace("@DOCMATCH", OpeningBill.Match("d", ar ? "'SI'" : "'PI'"));

    /// <summary>
    /// kind is matched without regard to case or surrounding spaces. A missing asOf means the
    /// server's local today.
    /// </summary>
    public static async Task<IResult> OverpaidDocsAsync(string? kind, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gate) return gate;
        // A null kind stays null and fails the AR/AP pattern below.
        var k = kind?.Trim().ToUpperInvariant();
        if (k is not ("AR" or "AP")) return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
        if (!TryDate(asOf, DateOnly.FromDateTime(DateTime.Today), out var asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");

        // ar chooses the side: for AR a bill's own amount is debit minus credit on Receivable and
        // knock-offs are credits. For AP both are mirrored on Payable, and the advance accounts
        // switch from CustomerAdvance to SupplierAdvance.
        var ar = k == "AR";
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, branchError) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        // The inv CTE takes each submitted or amended SI or PI bill, or opening bill, dated up to
        // asOf. It sums the bill's own amount on the party account and what lines pointing at it
        // through against_doc_id have settled by asOf. A bill becomes a "Bill settled twice" row
        // when settled exceeds own by more than 0.005, and the excess is reported as the amount.
        if (branchError is not null) return branchError;

        // Three kinds of row:
        //   "Bill settled twice"   — the knock-offs against a bill total more than the bill itself.
        //                            Move the extra to another open bill, or refund it.
        //   "Receipt/Payment not set against a bill" — money kept on account that was never
        //                            allocated. Whole rows are shown, newest first, until the
        //                            party's net on-account amount is accounted for.
        //   "Credit not set against a bill" — credit left open on the party account by a document
        //                            that is not a bill.
        var sql = (@"WITH " + InvoiceCte(ar) + @",
" + PartyLedgerSql.OpenItemsCte(ar, "oi") + @",
rcpt AS (
    SELECT d.id, d.doc_no, d.doc_type, d.doc_date, g.party_id, SUM(@ADVSIGN) AS onacct
    FROM gl_entry g
    JOIN account a ON a.id = g.account_id AND a.account_type = @ADVTYPE
    JOIN doc d ON d.id = g.doc_id
    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
      AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date <= @AsOf::date AND g.party_id IS NOT NULL
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
    GROUP BY d.id, d.doc_no, d.doc_type, d.doc_date, g.party_id
),
pn AS (SELECT party_id, SUM(onacct) AS net FROM rcpt GROUP BY party_id),
ranked AS (
    SELECT r.*, pn.net,
           COALESCE(SUM(CASE WHEN r.onacct > 0 THEN r.onacct ELSE 0 END) OVER (
               PARTITION BY r.party_id ORDER BY r.doc_date DESC, r.doc_no DESC
               ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING), 0) AS newer
    FROM rcpt r JOIN pn ON pn.party_id = r.party_id
    WHERE pn.net > 0.005 AND r.onacct > 0.005
)
SELECT 'Bill settled twice' AS ""kind"", p.code AS ""partyCode"", p.name AS ""partyName"",
       i.id AS ""docId"", i.doc_no AS ""docNo"", i.doc_type AS ""docType"", i.doc_date::text AS ""date"",
       i.own AS ""billAmount"", (i.settled - i.own) AS ""amount"",
       'Bill ' || i.doc_no || ' is worth ' || TO_CHAR(i.own, 'FM999,999,999,990.00')
         || ' but ' || TO_CHAR(i.settled, 'FM999,999,999,990.00') || ' has been set against it - '
         || TO_CHAR(i.settled - i.own, 'FM999,999,999,990.00')
         || ' too much. Move the extra to another open bill, or refund it.' AS ""why""
FROM inv i JOIN party p ON p.id = i.party_id
WHERE i.own - i.settled < -0.005
UNION ALL
SELECT @WHO || ' not set against a bill', p.code, p.name,
       r.id, r.doc_no, r.doc_type, r.doc_date::text,
       r.onacct, LEAST(r.onacct, GREATEST(r.net - r.newer, 0)),
       @WHO || ' ' || r.doc_no || ' of ' || TO_CHAR(r.onacct, 'FM999,999,999,990.00') || ' was kept on account and '
         || TO_CHAR(LEAST(r.onacct, GREATEST(r.net - r.newer, 0)), 'FM999,999,999,990.00')
         || ' of it is still not set against any bill. Allocate it to an open bill.'
FROM ranked r JOIN party p ON p.id = r.party_id
WHERE LEAST(r.onacct, GREATEST(r.net - r.newer, 0)) > 0.005
UNION ALL
SELECT 'Credit not set against a bill', p.code, p.name,
       cd.id, cd.doc_no, cd.doc_type, cd.doc_date::text,
       -oi.own, -oi.balance,
       cd.doc_no || ' left ' || TO_CHAR(-oi.balance, 'FM999,999,999,990.00')
         || ' of credit on the account that is not set against any bill. Set it against an open bill, or refund it.'
FROM oi JOIN doc cd ON cd.id = oi.item_id JOIN party p ON p.id = oi.party_id
WHERE oi.balance < -0.005 AND NOT " + PartyLedgerSql.IsBill(ar, "cd") + @"
  AND (@BranchCodes::text[] IS NULL
       OR cd.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
ORDER BY 3, 7, 5
LIMIT 2000")
        .Replace("@ADVSIGN", ar ? "g.credit - g.debit" : "g.debit - g.credit")
        .Replace("@ADVTYPE", ar ? "'CustomerAdvance'" : "'SupplierAdvance'")
        .Replace("@WHO", ar ? "'Receipt'" : "'Payment'");

        // For receipts, ranked sums the positive on-account amounts of newer documents of the same
        // party. Each row shows LEAST(onacct, GREATEST(net - newer, 0)). With a party net of 150
        // and receipts of 100 (newest) and 80, the rows show 100 and then 50, which adds up to the
        // net. Results are ordered by party name, date and document number, capped at 2000, and
        // turned into dictionaries keyed by the quoted column aliases.
        var rows = (await conn.QueryAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            AsOf = Iso(asOfDate),
            BranchCodes = branchCodes
        }, cancellationToken: ct)))
            .Select(row => ((IDictionary<string, object>)row).ToDictionary(kv => kv.Key, kv => kv.Value))
            .ToList();

        // Echoes the normalised kind and the asOf date actually used, including a defaulted one.
        return Results.Ok(new { rows, kind = k, asOf = Iso(asOfDate) });
    }

    /// <summary>
    /// Compares the total of the party open items with the balance of the Receivable or Payable
    /// control account up to asOf, under the same branch filter.
    /// </summary>
    public static async Task<IResult> ArApReconciliationAsync(string? kind, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gate) return gate;
        var k = kind?.Trim().ToUpperInvariant();
        if (k is not ("AR" or "AP")) return ApiErrors.Validation("kind must be 'AR' or 'AP'.");
        // Same defaulting as OverpaidDocsAsync: a blank asOf means the server's local today.
        if (!TryDate(asOf, DateOnly.FromDateTime(DateTime.Today), out var asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");

        var ar = k == "AR";
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branchCodes, branchError) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        // Open items with an absolute balance of 0.005 or less are dropped before summing. The
        // branch test on items uses the item's own document, while the control sum tests the
        // branch of each ledger line's document.
        if (branchError is not null) return branchError;

        // The open items of the party list are compared with the control account. A bill left
        // over-settled is a negative open line; items that are not bills are totalled apart.
        var sql = @"WITH " + PartyLedgerSql.OpenItemsCte(ar, "oi") + @",
items AS (
    SELECT oi.party_id, oi.balance, " + PartyLedgerSql.IsBill(ar, "d") + @" AS is_bill
    FROM oi JOIN doc d ON d.id = oi.item_id
    WHERE ABS(oi.balance) > 0.005
      AND (@BranchCodes::text[] IS NULL
           OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
)
SELECT COALESCE((SELECT SUM(balance) FROM items), 0)                                AS ""partyList"",
       COALESCE((SELECT COUNT(DISTINCT party_id) FROM items), 0)                    AS ""parties"",
       COALESCE((SELECT SUM(balance) FROM items WHERE is_bill AND balance < 0), 0)  AS ""overSettled"",
       COALESCE((SELECT SUM(balance) FROM items WHERE NOT is_bill), 0)              AS ""notAgainstBill"",
       COALESCE((SELECT SUM(@CTL)
                 FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                 WHERE g.company_id = @CompanyId AND a.account_type = @ACCT AND NOT g.is_deleted AND NOT d.is_deleted
                   AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date <= @AsOf::date
                   AND (@BranchCodes::text[] IS NULL
                        OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))), 0) AS ""control""";

        // partyList includes negative over-settled bills and non-bill items. overSettled and
        // notAgainstBill break those parts out but are not subtracted from it. For AR, control is
        // debit minus credit on Receivable accounts. The placeholders are replaced here because
        // they occur only in this query text.
        var r = await conn.QuerySingleAsync<(decimal PartyList, long Parties, decimal OverSettled, decimal NotAgainstBill, decimal Control)>(
            new CommandDefinition(sql.Replace("@CTL", ar ? "g.debit - g.credit" : "g.credit - g.debit")
                                     .Replace("@ACCT", ar ? "'Receivable'" : "'Payable'"),
                new { CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branchCodes }, cancellationToken: ct));

        // A positive difference means the control account exceeds the party list. With control
        // 1000.00 and partyList 990.00 the difference is 10.00 and the status is DIFFERENCE, while
        // a gap of 0.004 still counts as MATCHED.
        var difference = r.Control - r.PartyList;
        return Results.Ok(new
        {
            kind = k,
            asOf = Iso(asOfDate),
            partyList = r.PartyList,
            parties = r.Parties,
            control = r.Control,
            difference,
            overSettled = r.OverSettled,
            notAgainstBill = r.NotAgainstBill,
            status = Math.Abs(difference) < 0.005m ? "MATCHED" : "DIFFERENCE"
        });
    }
}
