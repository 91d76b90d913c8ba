using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Shared SQL fragments for the party master + ledger endpoints. The receivable
/// (Customer) and payable (Supplier) variants share every shape; only the
/// control account type, the advance account type and the balance sign differ.
/// Computed on the fly from gl_entry joined to submitted and amended docs.
/// </summary>
internal static class PartyLedgerSql
{
    /// <summary>
    /// ar true selects the receivable (Customer) side and false the payable (Supplier) side, in
    /// every helper here.
    /// </summary>
    public static string ControlType(bool ar) => ar ? "Receivable" : "Payable";
    public static string AdvanceType(bool ar) => ar ? "CustomerAdvance" : "SupplierAdvance";
    /// <summary>
    /// A party's balance covers both the control account and the advance account, so an advance
    /// offsets what is owed.
    /// </summary>
    public static string[] BalanceTypes(bool ar) => new[] { ControlType(ar), AdvanceType(ar) };

    /// <summary>Balance sign: debit − credit for receivables, credit − debit for payables.</summary>
    public static string Sign(bool ar, string alias = "g") =>
        ar ? $"{alias}.debit - {alias}.credit" : $"{alias}.credit - {alias}.debit";

    /// <summary>
    /// Per-item balance over the control account for each party: entries are grouped by the document
    /// they settle (or their own document), giving the item's balance and its own posted amount,
    /// optionally up to an as-of date.
    /// </summary>
    public static string OpenItemsCte(bool ar, string name = "oi") => $@"{name} AS (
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

    /// <summary>
    /// COALESCE makes a null match count as not a bill; SI or PI is picked by side.
    /// </summary>
    public static string IsBill(bool ar, string alias = "d") => $"COALESCE({OpeningBill.Match(alias, ar ? "'SI'" : "'PI'")}, false)";
}
