/*
 * Produces SQL text fragments for receivable or payable ledgers, chosen by the ar flag:
 * account-type names, a signed-balance expression, an open-items CTE grouped by party and settled
 * document, and a bill test. The CTE embeds Sign and ControlType, and the caller must bind
 * @CompanyId and @AsOf, where a null @AsOf includes every date.
 */
namespace Talroria.Edge.Api;

// Shared SQL building blocks for payable/receivable party ledgers (GET /suppliers/{id}/ledger,
// /orders/{id}/payment-ledger, /payments/pending): ONE definition of the control-account discipline and
// open-item computation, so the endpoints can't diverge. AR flips the AP extraction signs.
internal static class PartyLedgerSql
{
    /// <summary>
    /// The returned name is spliced straight into the CTE's account_type filter, so it must match
    /// the stored account types exactly.
    /// </summary>
    public static string ControlType(bool ar) => ar ? "Receivable" : "Payable";
    /// <summary>
    /// Within this class, only BalanceTypes uses this name.
    /// </summary>
    public static string AdvanceType(bool ar) => ar ? "CustomerAdvance" : "SupplierAdvance";
    /// <summary>
    /// Returns the control type first, then the advance type, e.g. true gives Receivable then
    /// CustomerAdvance; builds a new array on each call.
    /// </summary>
    public static string[] BalanceTypes(bool ar) => new[] { ControlType(ar), AdvanceType(ar) };

    // Party's positive signed balance at the control account.
    public static string Sign(bool ar, string alias = "g")
        => ar ? $"{alias}.debit - {alias}.credit" : $"{alias}.credit - {alias}.debit";

    // Open-items CTE (default name `oi`; the ledger endpoint uses names like oi1/oi2/openItems):
    // per party+document, net open amount at the control account. The company + not-deleted +
    // draft-excluding discipline lives here.
    public static string OpenItemsCte(bool ar, string name = "oi")
        => $@"{name} AS (
    SELECT g.party_id, COALESCE(g.against_doc_id, g.doc_id) AS item_id,
           SUM({Sign(ar)}) AS balance,
           SUM(CASE WHEN g.doc_id = COALESCE(g.against_doc_id, g.doc_id) THEN {Sign(ar)} ELSE 0 END) AS own
    FROM gl_entry g
    JOIN account a ON a.id = g.account_id
    JOIN doc rd ON rd.id = g.doc_id
    WHERE g.company_id = @CompanyId AND a.account_type = '{ControlType(ar)}' AND g.party_id IS NOT NULL
      AND NOT g.is_deleted AND NOT rd.is_deleted AND rd.status IN ('SUBMITTED', 'AMENDED')
      AND (@AsOf::date IS NULL OR rd.doc_date <= @AsOf::date)
    GROUP BY g.party_id, COALESCE(g.against_doc_id, g.doc_id)
)";

    // Is the document a bill (as-entered accrual)? Purchase-shaped bill (PI / opening PI) for payable;
    // sales-shaped bill (SI or the opening bill STI) for receivable. Aliased off `doc d`.
    public static string IsBill(bool ar, string alias = "d")
        => ar
            ? $"COALESCE(({Domain.OpeningBill.Match(alias, "'SI'")} OR {alias}.doc_type = 'STI'), false)"
            : $"COALESCE({Domain.OpeningBill.Match(alias, "'PI'")}, false)";
}
