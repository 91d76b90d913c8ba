/*
 * Checks a sales document at submit against its customer's credit limit and overdue invoices. Both
 * checks read the company's first receivable ledger account, inside the caller's transaction, and
 * each yields at most one warning. The policy for each check is normalised first; if both are
 * IGNORE, nothing is queried. Severity decides whether a finding stays a BLOCK or drops to WARN
 * for the acting user.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Domain;

/// <summary>
/// Credit control at submit: a customer past their credit limit, or carrying overdue invoices, may still
/// be sold to — but that must be said, and a person may be required to confirm.
/// BLOCK hard-stops (admin or credit-override bypasses); IGNORE does nothing.
/// </summary>
public static class SubmitPolicyGuard
{
    /// <summary>
    /// Only these document types are credit-checked; any other type returns no warnings after the
    /// header read.
    /// </summary>
    private static readonly HashSet<string> CreditDocTypes = new(StringComparer.Ordinal) { "SI", "SO", "DN" };

    private sealed class CreditHead
    {
        public string DocType { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string PartyName { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public decimal CreditLimit { get; set; }
        public int CreditDays { get; set; }
    }

    /// <summary>
    /// Returns an empty list when no check applies, when the document or its party is missing, or
    /// when the company has no receivable account.
    /// </summary>
    public static async Task<IReadOnlyList<SubmitWarningDto>> EvaluateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId,
        TalroriaUser? actor, CreditControlSettingsDto settings, CancellationToken ct)
    {
        var limitPolicy   = Norm(settings.CreditLimitPolicy);
        var overduePolicy = Norm(settings.OverduePolicy);
        if (limitPolicy == "IGNORE" && overduePolicy == "IGNORE")
            return Array.Empty<SubmitWarningDto>();

        // The inner join on party means a document with no matching party row yields null here.
        var head = await conn.QuerySingleOrDefaultAsync<CreditHead>(new CommandDefinition(
            """
            SELECT d.doc_type AS DocType, d.party_id AS PartyId, COALESCE(d.grand_total, 0) AS GrandTotal,
                   p.name AS PartyName, COALESCE(p.credit_limit, 0) AS CreditLimit,
                   COALESCE(p.credit_days, 0) AS CreditDays
            FROM doc d
            JOIN party p ON p.id = d.party_id
            WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
            """, new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (head is null || head.PartyId is null || !CreditDocTypes.Contains(head.DocType))
            return Array.Empty<SubmitWarningDto>();

        // Picks the lowest-coded non-group Receivable account, and both checks look only at
        // entries on this one account.
        var arAccountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = 'Receivable' AND NOT is_group AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId }, tx, cancellationToken: ct));
        if (arAccountId is null) return Array.Empty<SubmitWarningDto>();

        var warnings = new List<SubmitWarningDto>();

        // --- credit limit ---
        if (limitPolicy != "IGNORE" && head.CreditLimit > 0)
        {
            // Outstanding is debit minus credit on the receivable account for every entry whose
            // document belongs to this party. For example, an outstanding 800 plus a 300 document
            // gives 1,100, which exceeds a 1,000 limit, so a warning is raised. A limit of 0 skips
            // this check.
            var outstanding = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                """
                SELECT COALESCE(SUM(g.debit - g.credit), 0)
                FROM gl_entry g
                JOIN doc d ON d.id = g.doc_id
                WHERE g.company_id = @CompanyId AND NOT g.is_deleted
                  AND g.account_id = @AccountId AND d.party_id = @PartyId
                """, new { CompanyId = companyId, AccountId = arAccountId, PartyId = head.PartyId }, tx,
                cancellationToken: ct));
            var after = MoneyMath.Round2(outstanding + head.GrandTotal);
            if (after > head.CreditLimit)
            {
                var sev = Severity(limitPolicy, actor);
                if (sev != null)
                    warnings.Add(new SubmitWarningDto("CREDIT_LIMIT", sev,
                        $"{head.PartyName} would owe {after:N2} against a credit limit of {head.CreditLimit:N2} " +
                        $"(outstanding {MoneyMath.Round2(outstanding):N2} + this document {head.GrandTotal:N2})."));
            }
        }

        // --- overdue invoices (customer allocations) ---
        if (overduePolicy != "IGNORE")
        {
            // Sums open balances of the party's submitted or amended invoices that are past due.
            // Each balance counts entries posted on the invoice or against it, so allocated
            // payments reduce it. With no due date, the due date is the document date plus the
            // party's credit days; for example, 30 days after the document date. Invoices whose
            // balance is 0.005 or less are left out.
            var overdue = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                """
                SELECT COALESCE(SUM(bal), 0) FROM (
                    SELECT d.id, SUM(g.debit - g.credit) AS bal
                    FROM doc d
                    JOIN gl_entry g
                      ON g.company_id = d.company_id AND NOT g.is_deleted
                     AND g.account_id = @AccountId
                     AND (g.doc_id = d.id OR g.against_doc_id = d.id)
                    WHERE d.company_id = @CompanyId AND d.party_id = @PartyId AND NOT d.is_deleted
                      AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED','AMENDED')
                      AND COALESCE(d.due_date, d.doc_date + (@CreditDays * INTERVAL '1 day')) < talroria_local_today()
                    GROUP BY d.id
                    HAVING SUM(g.debit - g.credit) > 0.005
                ) x
                """, new
                {
                    CompanyId = companyId, AccountId = arAccountId, PartyId = head.PartyId,
                    CreditDays = head.CreditDays,
                }, tx, cancellationToken: ct));
            // The 0.005 threshold stops sub-cent rounding leftovers from raising an OVERDUE
            // warning.
            if (overdue > 0.005m)
            {
                var sev = Severity(overduePolicy, actor);
                if (sev != null)
                    warnings.Add(new SubmitWarningDto("OVERDUE", sev,
                        $"{head.PartyName} has {MoneyMath.Round2(overdue):N2} in overdue invoices past their due date."));
            }
        }

        return warnings;
    }

    /// <summary>BLOCK unless the actor may override (admin / credit override → downgraded to WARN);
    /// WARN stays WARN; IGNORE yields null (no warning at all).</summary>
    private static string? Severity(string policy, TalroriaUser? actor)
    {
        if (policy == "IGNORE") return null;
        // A missing actor has neither flag, so a BLOCK policy stays BLOCK.
        if (policy == "BLOCK")
            return actor?.CreditOverride == true || actor?.IsAdmin == true ? "WARN" : "BLOCK";
        return "WARN";
    }

    private static string Norm(string? p)
    {
        // Null, blank or unknown policy text falls back to WARN.
        var n = (p ?? "").Trim().ToUpperInvariant();
        return n is "BLOCK" or "WARN" or "IGNORE" ? n : "WARN";
    }
}
