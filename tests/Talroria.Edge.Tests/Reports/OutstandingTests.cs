/*
 * Calls the outstanding-balances handler directly, without HTTP routing, for one customer with a
 * part-paid invoice. Rows are seeded inside a using block, so that connection is closed before the
 * handler opens its own. A DefaultHttpContext carries a "company" claim. RequestScope reads it
 * through an HttpContextAccessor, together with the data source. The handler's typed Ok result is
 * then unpacked and its customer row and totals are compared.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Reports;
using Xunit;

namespace Talroria.Edge.Tests.Reports;

/// <summary>
/// The Outstanding Balances report (LedgerBooksApi.OutstandingBalancesAsync, the /reports/outstanding-balances handler)
/// for a company's scope: a customer's unpaid bill shows its remaining amount, overdue once past its due date.
/// </summary>
public sealed class OutstandingTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    [Fact]
    public async Task An_unpaid_bill_shows_its_remaining_amount()
    {
        // Declared outside the block, because the claim built after the connection closes still
        // needs it.
        Guid company;
        await using (var conn = await Db.OpenConnectionAsync())
        {
            company = await conn.ExecuteScalarAsync<Guid>(
                "INSERT INTO company (code, name) VALUES (@Code, 'Outstanding Co') RETURNING id", new { Code = "O" + Guid.NewGuid().ToString("N")[..8] });
            var party = await conn.ExecuteScalarAsync<Guid>(
                "INSERT INTO party (company_id, kind, code, name, credit_days) VALUES (@company, 'CUSTOMER', 'C001', 'Noor Trading', 30) RETURNING id", new { company });
            var ar = await conn.ExecuteScalarAsync<Guid>(
                "INSERT INTO account (company_id, code, name, account_type) VALUES (@company, '1200', 'Debtors', 'Receivable') RETURNING id", new { company });
            var si = await conn.ExecuteScalarAsync<Guid>(
                "INSERT INTO doc (company_id, doc_type, doc_no, doc_date, party_id, status, extra) VALUES (@company, 'SI', 'SI-0001', '2026-01-10', @party, 'SUBMITTED', '{}') RETURNING id", new { company, party });
            var rv = await conn.ExecuteScalarAsync<Guid>(
                "INSERT INTO doc (company_id, doc_type, doc_no, doc_date, party_id, status, extra) VALUES (@company, 'RV', 'RV-0001', '2026-01-20', @party, 'SUBMITTED', '{}') RETURNING id", new { company, party });
            // Both legs go in one statement: the invoice debits 500 untagged, and the receipt
            // credits 200 tagged against the invoice.
            await conn.ExecuteAsync("""
                INSERT INTO gl_entry (company_id, doc_id, against_doc_id, account_id, party_id, debit, credit)
                VALUES (@company, @si, NULL, @ar, @party, 500, 0), (@company, @rv, @si, @ar, @party, 0, 200)
                """, new { company, si, rv, ar, party });
        }
        // The non-null authentication type "test" makes the identity count as authenticated. The
        // "company" claim holds the seeded company's id as text.
        var http = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("company", company.ToString())], "test")),
        };
        var scope = new RequestScope(new HttpContextAccessor { HttpContext = http }, Db);

        // The as-of date is passed as a string, the same way the route receives it. IEntitlements
        // comes from the fixture's services.
        var result = await LedgerBooksApi.OutstandingBalancesAsync("2026-03-01", fixture.Services.GetRequiredService<IEntitlements>(),
            Db, scope, CancellationToken.None);

        // Fails unless the handler returned Ok carrying an OutstandingResult, and the value is
        // then taken as non-null.
        var report = Assert.IsType<Ok<LedgerBooksApi.OutstandingResult>>(result).Value!;
        var row = Assert.Single(report.CustomerRows);
        // Balance is 500 − 200 = 300. All of it is overdue, because the due date (invoice date
        // plus 30 days) falls before the as-of date. LastInvoice and LastPayment are the dates of
        // the two seeded documents.
        Assert.Equal(("C001", 300m, 300m, "2026-01-10", "2026-01-20"), (row.PartyCode, row.Balance, row.Overdue, row.LastInvoice, row.LastPayment));
        // With no supplier rows, Net equals Receivables: 300 from the single customer.
        Assert.Equal((300m, 1, 300m), (report.Receivables, report.Customers, report.Net));
        Assert.Empty(report.SupplierRows);
    }
}
