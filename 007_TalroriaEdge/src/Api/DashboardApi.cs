/*
 * Builds the dashboard figures in one query. It first resolves which branch codes the user may
 * see. It then sums today's sales and the balances of receivable, payable, cash and card-clearing
 * accounts. CardClearingAccountsSql is embedded as a CTE, so the accounts it picks count as card
 * money awaiting settlement and not as cash.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

// Accounts that hold card payments awaiting settlement: not cash, not the GL
// account of a bank account, and either used only by CARD payment modes or
// used by a payment mode listed in an enabled merchant-fee profile that
// clears through a clearing account.
internal static class DashboardApi
{
    /// <summary>
    /// IS DISTINCT FROM keeps accounts with no account_type, and an account that is the GL account
    /// of any live bank account is never included. The second test reads the payments.merchantFees
    /// setting's profiles array. Each profile lists modeCodes, which are matched to payment mode
    /// codes without regard to case, and a missing clearing value counts as CLEARING.
    /// </summary>
    internal const string CardClearingAccountsSql = """
SELECT ca.id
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
          AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = ca.id))
""";

    public static async Task<IResult> GetAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A non-null deny is returned as the response. Null codes mean no branch limit; otherwise
        // every figure is limited to those branches.
        var (effectiveCodes, deny) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (deny is not null) return deny;

        // Today's sales: submitted or amended invoices and POS sales dated
        // today in the company's local time.
        var dto = await conn.QuerySingleAsync<DashboardDto>(new CommandDefinition(@"
WITH card_clearing AS (" + CardClearingAccountsSql + @")
SELECT
  (SELECT COALESCE(SUM(d.grand_total), 0)
   FROM doc d
   WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI', 'POS') AND d.status IN ('SUBMITTED', 'AMENDED')
     AND d.doc_date = talroria_local_today(@CompanyId) AND NOT d.is_deleted
     AND (@BranchCodes::text[] IS NULL
          OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))) AS TodaySales,
  COALESCE(SUM(CASE WHEN a.account_type = 'Receivable'
                    THEN g.debit - g.credit END), 0)                              AS Receivables,
  COALESCE(SUM(CASE WHEN a.account_type = 'Payable'
                    THEN g.credit - g.debit END), 0)                              AS Payables,
  COALESCE(SUM(CASE WHEN a.account_type IN ('Cash', 'Bank') AND cc.id IS NULL
                    THEN g.debit - g.credit END), 0)                              AS Cash,
  COALESCE(SUM(CASE WHEN cc.id IS NOT NULL
                    THEN g.debit - g.credit END), 0)                              AS CardPendingSettlement
FROM gl_entry g
JOIN account a ON a.id = g.account_id
LEFT JOIN card_clearing cc ON cc.id = g.account_id
LEFT JOIN doc gd ON gd.id = g.doc_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted
  AND (@BranchCodes::text[] IS NULL
       OR gd.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))",
            new { CompanyId = companyId, BranchCodes = effectiveCodes }, cancellationToken: ct));

        // Receivables are debit minus credit and payables credit minus debit, so both are positive
        // in their usual state, and these balances have no date bound. With a branch limit, ledger
        // entries with no document, or whose document has no branch, drop out. TodaySales is a
        // separate subquery, so it is not multiplied by the ledger rows.
        return Results.Ok(dto);
    }
}
