// Outstanding Balances, moved out of LedgerBooksApi.BillsAndGroups.cs. Its body was written against an older model no file declares
// (LedgerReports.FetchBillsAsync/FetchBookBalancesAsync/CashCodes, PartyBill, BillRemaining, BillAt, a 13-field row); it now
// reads the model LedgerBooksApi.OutstandingRecords.cs declares (OutRaw, the 10-field OutstandingRow) and the bills list (BillsAsync).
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
            // Each party's book balance on its side's control accounts up to the date, with its last
            // invoice and last payment dates (OutRaw); a branch filter keeps the postings of those branches.
            var balSql = payable ? "g.credit - g.debit" : "g.debit - g.credit";
            var raws = await conn.QueryAsync<OutRaw>(new CommandDefinition($@"SELECT p.code AS PartyCode, p.name AS PartyName,
    COALESCE(NULLIF(p.mobile, ''), p.phone, '') AS Mobile, COALESCE(sm.name, '') AS Salesman,
    COALESCE(p.credit_days, 0) AS CreditDays, COALESCE(p.credit_limit, 0) AS CreditLimit,
    MAX(d.doc_date) FILTER (WHERE d.doc_type = @InvoiceType)::text AS LastInvoice,
    MAX(d.doc_date) FILTER (WHERE d.doc_type = @PaymentType)::text AS LastPayment,
    SUM({balSql}) AS Balance
FROM party p
JOIN gl_entry g ON g.party_id = p.id AND g.company_id = @CompanyId AND NOT g.is_deleted
JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted AND d.doc_date <= @AsOf::date
JOIN account a ON a.id = g.account_id AND a.account_type = ANY(@Types)
LEFT JOIN employee sm ON sm.id = p.salesman_id
WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind = @Kind
  AND (@BranchCodes::text[] IS NULL
       OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
GROUP BY p.id, p.code, p.name, p.mobile, p.phone, sm.name, p.credit_days, p.credit_limit
ORDER BY p.name",
                new
                {
                    CompanyId = companyId, AsOf = Iso(asOfDate), BranchCodes = branch,
                    Kind = payable ? "SUPPLIER" : "CUSTOMER",
                    Types = payable ? new[] { "Payable", "SupplierAdvance" } : new[] { "Receivable", "CustomerAdvance" },
                    InvoiceType = payable ? "PI" : "SI", PaymentType = payable ? "PV" : "RV",
                }, cancellationToken: ct));
            // The open bills of the side (the bills list), looked up per party rather than queried per row.
            var bills = (await BillsAsync(conn, companyId, payable, null, asOfDate, null, branch, ct))
                .ToLookup(b => b.PartyCode, StringComparer.Ordinal);

            var result = new List<OutstandingRow>();
            foreach (var r in raws)
            {
                // Only parties that owe (customers) or are owed (suppliers) more than 0.009 are listed, so
                // sub-cent residues and settled or advance-only accounts drop out.
                if (r.Balance <= 0.009m) continue;
                // Overdue: the remaining balance of each bill past its due date.
                var overdue = bills[r.PartyCode].Where(b => b.Days > 0 && b.Balance > 0).Sum(b => b.Balance);
                result.Add(new OutstandingRow(r.PartyCode, r.PartyName, r.Mobile, r.Salesman, r.CreditDays, r.CreditLimit,
                    r.LastInvoice ?? "", r.LastPayment ?? "", overdue, r.Balance));
            }
            return result;
        }

        // The two sides run one after the other on the same connection, which cannot carry two
        // commands at once.
        var customers = await sideAsync(false);
        var suppliers = await sideAsync(true);
        var totalReceivable = customers.Sum(r => r.Balance);
        // Both sides' balances are positive amounts; the net is what customers owe less what is owed to suppliers.
        var totalAdvance = suppliers.Sum(r => r.Balance);
        return Results.Ok(new OutstandingResult(
            Iso(asOfDate),
            totalReceivable, customers.Count, customers.Sum(r => r.Overdue),
            totalAdvance, suppliers.Count,
            totalReceivable - totalAdvance,
            customers, suppliers,
            customers.Sum(r => r.Overdue), customers.Sum(r => r.Balance), suppliers.Sum(r => r.Balance)));
    }
}
