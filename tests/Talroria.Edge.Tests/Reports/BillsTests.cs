/*
 * Checks how LedgerBooksApi.BillsAsync builds the debtors bill list from raw ledger rows. Each
 * test seeds its own company, so repeated runs on the fixture's shared database never meet each
 * other's rows. The seed has one customer with 30 credit days and one receivable account. DocAsync
 * inserts submitted documents and LegAsync posts single ledger legs, which may be tagged to
 * another document. The bills are then read on the receivable side as of one fixed date.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Reports;
using Xunit;

namespace Talroria.Edge.Tests.Reports;

/// <summary>
/// The debtors bill list the party, trade and analysis reports read (LedgerBooksApi.BillsAsync), on the
/// fixture's migrated database: receipts tagged against a bill settle it; an untagged receipt stands alone.
/// </summary>
public sealed class BillsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Resolved from the fixture's service provider on each access; every test opens and disposes
    /// its own connection from it.
    /// </summary>
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>
    /// The company code is "B" plus the first eight hex characters of a new Guid, so each call
    /// makes a fresh company. Party code C001 and account 1200 can then repeat across tests,
    /// because both are scoped to that company.
    /// </summary>
    private static async Task<(Guid Company, Guid Party, Guid Ar)> SeedAsync(NpgsqlConnection conn)
    {
        var company = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO company (code, name) VALUES (@Code, 'Bills Co') RETURNING id", new { Code = "B" + Guid.NewGuid().ToString("N")[..8] });
        var party = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO party (company_id, kind, code, name, credit_days) VALUES (@company, 'CUSTOMER', 'C001', 'Noor Trading', 30) RETURNING id", new { company });
        var ar = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO account (company_id, code, name, account_type) VALUES (@company, '1200', 'Debtors', 'Receivable') RETURNING id", new { company });
        return (company, party, ar);
    }

    /// <summary>
    /// The date is sent as text and cast to date in SQL. Status is SUBMITTED and extra is an empty
    /// JSON object, matching a posted document.
    /// </summary>
    private static Task<Guid> DocAsync(NpgsqlConnection conn, Guid company, Guid party, string type, string no, string date) =>
        conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO doc (company_id, doc_type, doc_no, doc_date, party_id, status, extra) VALUES (@company, @type, @no, @date::date, @party, 'SUBMITTED', '{}') RETURNING id",
            new { company, type, no, date, party });

    /// <summary>
    /// A null against leaves the leg untagged. A debit raises an amount and a credit settles one,
    /// both on the same receivable account and party.
    /// </summary>
    private static Task LegAsync(NpgsqlConnection conn, Guid company, Guid doc, Guid? against, Guid ar, Guid party, decimal debit, decimal credit) =>
        conn.ExecuteAsync(
            "INSERT INTO gl_entry (company_id, doc_id, against_doc_id, account_id, party_id, debit, credit) VALUES (@company, @doc, @against, @ar, @party, @debit, @credit)",
            new { company, doc, against, ar, party, debit, credit });

    [Fact]
    public async Task A_receipt_against_an_invoice_leaves_the_rest_open()
    {
        await using var conn = await Db.OpenConnectionAsync();
        var (company, party, ar) = await SeedAsync(conn);
        var si = await DocAsync(conn, company, party, "SI", "SI-0001", "2026-01-10");
        var rv = await DocAsync(conn, company, party, "RV", "RV-0001", "2026-01-20");
        // The invoice debits 500 with no tag, so it raises a bill of its own.
        await LegAsync(conn, company, si, null, ar, party, 500m, 0m);
        // The receipt credits 200 tagged against the invoice, so it settles part of that bill
        // instead of standing alone.
        await LegAsync(conn, company, rv, si, ar, party, 0m, 200m);

        // ap false asks for the debtors side. The as-of date falls after the invoice's due date,
        // and the two trailing nulls leave the other filters unset.
        var bills = await LedgerBooksApi.BillsAsync(conn, company, ap: false, null, new DateOnly(2026, 3, 1), null, null, default);

        var bill = Assert.Single(bills);
        Assert.Equal(("SI-0001", "SI", "C001"), (bill.DocNo, bill.DocType, bill.PartyCode));
        // Trace: Total is the 500 debit, Received is the 200 tagged credit, and Balance is 500 −
        // 200 = 300.
        Assert.Equal((500m, 200m, 300m), (bill.Total, bill.Received, bill.Balance));
        Assert.Equal("2026-02-09", bill.Due);   // bill date + the party's 30 credit days
        Assert.Equal(20, bill.Days);             // days past due on the as-of date
        // The payables side of the same company is empty, because every seeded leg belongs to a
        // customer.
        Assert.Empty(await LedgerBooksApi.BillsAsync(conn, company, ap: true, null, new DateOnly(2026, 3, 1), null, null, default));
    }

    [Fact]
    public async Task An_untagged_receipt_stands_as_its_own_credit_and_later_documents_wait()
    {
        await using var conn = await Db.OpenConnectionAsync();
        var (company, party, ar) = await SeedAsync(conn);
        var si = await DocAsync(conn, company, party, "SI", "SI-0002", "2026-01-10");
        var rv = await DocAsync(conn, company, party, "RV", "RV-0002", "2026-01-15");
        // This invoice is dated after the as-of date used below, so it must not appear in the list
        // yet.
        var late = await DocAsync(conn, company, party, "SI", "SI-0003", "2026-04-01");
        await LegAsync(conn, company, si, null, ar, party, 300m, 0m);
        await LegAsync(conn, company, rv, null, ar, party, 0m, 120m);
        await LegAsync(conn, company, late, null, ar, party, 90m, 0m);

        var bills = await LedgerBooksApi.BillsAsync(conn, company, ap: false, null, new DateOnly(2026, 3, 1), null, null, default);

        // Without a tag the receipt settles nothing, so the invoice keeps its full 300. The
        // receipt becomes its own row with balance −120, listed after the invoice, and the later
        // 90 invoice is absent.
        Assert.Equal(new[] { ("SI-0002", 300m), ("RV-0002", -120m) }, bills.Select(b => (b.DocNo, b.Balance)).ToArray());
        Assert.Equal(0m, bills[1].Total);        // a settlement leg raises nothing
    }
}
