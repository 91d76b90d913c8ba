// Outstanding Balances, moved out of LedgerBooksApi.2.cs unchanged and kept OUT of the build: its body was written
// against an older model that no file declares (LedgerReports.FetchBillsAsync/FetchBookBalancesAsync/CashCodes, PartyBill,
// BillRemaining, BillAt, a 13-field OutstandingRow); see notes/reports-README.md.
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

internal static partial class LedgerBooksApi
{
    /// <summary>
    /// Outstanding Balances — every customer's and supplier's balance as of a date,
    /// with the customers' overdue amount and the totals of both sides.
    /// </summary>
    public static async Task<IResult> OutstandingBalancesAsync(
        string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope? scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.FinancialReports) is { } gate)
            return gate;

        // With no asOf given the report runs as of today; a value given but unparseable is
        // rejected rather than quietly defaulted.
        var asOfDate = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(asOf) && !TryDate(asOf, out asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");

        var companyId = await scope!.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (branch, bad) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (bad is not null) return bad;

        async Task<List<OutstandingRow>> sideAsync(bool payable)
        {
            // Group parties and the codes listed in LedgerReports.CashCodes are left out of both
            // the owner set used for balances and the party list, so the two stay in step.
            var exclude = $"NOT p.is_group AND COALESCE(p.extra->>'USER_CODE', '')::text NOT IN {LedgerReports.CashCodes}";
            var owners = $@"SELECT p.id FROM party p WHERE p.company_id = @CompanyId AND NOT p.is_deleted
                AND p.kind = '{(payable ? "SUPPLIER" : "CUSTOMER")}'
                AND {exclude}";
            var balSql = payable ? "g.credit - g.debit" : "g.debit - g.credit";
            // Bills and book balances are fetched for the whole side up front and looked up per
            // party, rather than queried per row.
            var billMap = await LedgerReports.FetchBillsAsync(conn, companyId, owners, null, asOfDate, ct);
            var balMap = await LedgerReports.FetchBookBalancesAsync(conn, companyId, owners, balSql, null, asOfDate, ct);

            var rows = await conn.QueryAsync<(Guid Id, string Code, string Name,
                string Contact, string Phone, string Alt, string CreditTerms, string Salesman, string Area, DateOnly? LastDate)>(
                new CommandDefinition($@"SELECT p.id AS Id, p.code AS Code, p.name AS Name, p.attributes->>'Contact Person' AS Contact,
    COALESCE(NULLIF(p.attributes->>'Mobile No',''), NULLIF(p.attributes->>'Phone No','')) AS Phone,
    NULLIF(p.attributes->>'Phone No','') AS Alt, p.attributes->>'Credit Terms' AS CreditTerms, sm.name AS Salesman,
    COALESCE(r.name, p.attributes->>'AREA') AS Area, MAX(d.doc_date) AS LastDate
FROM party p
LEFT JOIN doc d ON d.company_id = @CompanyId AND d.party_id = p.id AND NOT d.is_deleted AND d.doc_date <= @AsOf::date
LEFT JOIN employee sm ON sm.id = p.salesman_id AND sm.company_id = p.company_id
LEFT JOIN party_route r ON r.company_id = p.company_id AND r.code = p.attributes->>'AREA'
WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind = '{(payable ? "SUPPLIER" : "CUSTOMER")}'
  AND {exclude}
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
GROUP BY p.id, p.code, p.name, p.attributes, sm.name, r.name;",
                    new { CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branch }, cancellationToken: ct));

            var result = new List<OutstandingRow>();
            foreach (var r in rows)
            {
                // A party with no postings up to the date has no entry in the balance map and
                // counts as 0, so it is skipped.
                var bal = balMap.GetValueOrDefault(r.Id, 0m);
                if (!payable)
                {
                    // Customers are listed only when they owe more than 0.009, so sub-cent
                    // residues from rounding and settled accounts drop out; a customer in credit
                    // is skipped as well.
                    if (bal <= 0.009m) continue;
                }
                else if (bal >= -0.009m) continue;

                billMap.TryGetValue(r.Id, out var pbills);
                // Amounts are reported unsigned; the side the party sits on is already fixed by
                // payable.
                var amt = Math.Abs(bal);
                var overdue = 0m;
                foreach (var bl in pbills ?? (IEnumerable<PartyBill>)Array.Empty<PartyBill>())
                {
                    decimal balance;
                    BillRemaining(bl, out balance, out _, out var agingRef);
                    // A bill counts as overdue only once more than 30 days (in seconds, 30 × 86400
                    // = 2,592,000) have passed since its aging reference; its remaining balance,
                    // not its original amount, is what gets added to the customer's overdue
                    // figure.
                    if (BillAt(bl, agingRef, asOfDate) > 30 * 86400) overdue += balance;
                }

                result.Add(new OutstandingRow(r.Code, r.Name, r.Contact, r.Phone, r.Alt,
                    r.CreditTerms, r.Salesman, r.Area, r.LastDate is { } last ? Iso(last) : null, amt,
                    (bal >= 0 && amt != 0)
                        ? $"(Advance Received) / By Return : {amt}" : $"(Advance Paid) / Return : {amt}",
                    amt, overdue));
            }
            return result;
        }

        // The two sides run one after the other on the same connection, which cannot carry two
        // commands at once.
        var customers = await sideAsync(false);
        var suppliers = await sideAsync(true);
        var totalReceivable = customers.Sum(r => r.Balance);
        // Supplier balances are positive amounts, so the negation gives a negative advance total
        // and the net below becomes receivable plus what is owed to suppliers.
        var totalAdvance = -suppliers.Sum(r => r.Balance);
        return Results.Ok(new OutstandingResult(
            Iso(asOfDate),
            totalReceivable, customers.Count, customers.Sum(r => r.Overdue),
            totalAdvance, suppliers.Count,
            totalReceivable - totalAdvance,
            customers, suppliers,
            customers.Sum(r => r.Overdue), customers.Sum(r => r.Balance), suppliers.Sum(r => r.Balance)));
    }
}
