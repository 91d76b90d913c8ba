/*
 * Calls the registered posting and costing engines directly, with documents written into the
 * fixture's PostgreSQL database by SQL rather than through the API. SetupAsync makes sure the
 * company has an active account for each account type a cash sale posts to, then starts a fresh SI
 * numbering series. DraftInvoiceAsync inserts a draft invoice with one taxed line and a cash
 * payment for its gross. Tests submit or cancel through IPostingEngine and check the doc, gl_entry
 * and vat_entry rows, and the last test holds two transactions on one item's stock ledger to see
 * which balance the waiting one reads.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Domain;
using Xunit;

namespace Talroria.Edge.Tests.Domain;

/// <summary>
/// The posting rules, through the engine the Edge registers (AddTalroriaDomain), against the
/// fixture's PostgreSQL database: a sales invoice posts balanced GL lines and its output VAT,
/// numbers follow the series, a closed year refuses the posting, a cancel nets the ledger to zero.
/// </summary>
public sealed class PostingRulesTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Both are resolved from the fixture's container on each access.
    /// </summary>
    private IPostingEngine Engine => fixture.Services.GetRequiredService<IPostingEngine>();
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    [Fact]
    public async Task Sales_invoice_posts_balanced_gl_and_output_vat()
    {
        var (company, user, series) = await SetupAsync("TA");
        var docId = await DraftInvoiceAsync(company, user, DateTime.Today, net: 100m);

        var result = await Engine.SubmitAsync(docId, user);

        Assert.Equal(result.TotalDebit, result.TotalCredit);
        // Net 100 plus 5% VAT, and the 105 cash payment is the debit side.
        Assert.Equal(105m, result.TotalDebit);
        await using var conn = await Db.OpenConnectionAsync();
        // Grouped by account type, so a type missing from the posting makes the indexers below
        // throw rather than read zero.
        var byType = (await conn.QueryAsync<(string Type, decimal Debit, decimal Credit)>(
            "SELECT a.account_type, SUM(g.debit), SUM(g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id WHERE g.doc_id = @docId GROUP BY a.account_type",
            new { docId })).ToDictionary(r => r.Type);
        Assert.Equal(105m, byType["Cash"].Debit);
        Assert.Equal(100m, byType["Sales"].Credit);
        Assert.Equal(5m, byType["VatOutput"].Credit);
        var vat = await conn.QuerySingleAsync<(string Direction, decimal Taxable, decimal Vat, short? Box)>(
            "SELECT direction, taxable, vat, vat201_box FROM vat_entry WHERE doc_id = @docId", new { docId });
        // Box 1 is the sale box of the tax code DraftInvoiceAsync creates.
        Assert.Equal(("OUTPUT", 100m, 5m, (short?)1), vat);
    }

    [Fact]
    public async Task Numbers_follow_the_series_in_order()
    {
        var (company, user, series) = await SetupAsync("TB");
        var first = await Engine.SubmitAsync(await DraftInvoiceAsync(company, user, DateTime.Today, 10m), user);
        var second = await Engine.SubmitAsync(await DraftInvoiceAsync(company, user, DateTime.Today, 20m), user);

        // The tag TB makes the prefix TTB, with separator '-', a pad of 4 and a start at 1, so the
        // first submit takes TTB-0001 and the next TTB-0002.
        Assert.Equal($"{series}-0001", first.DocNo);
        Assert.Equal($"{series}-0002", second.DocNo);
    }

    [Fact]
    public async Task Posting_into_a_closed_year_is_refused()
    {
        var (company, user, _) = await SetupAsync("TC");
        // A closed fiscal year that covers the draft's date, named with the test's tag.
        var day = new DateTime(2001, 6, 15);
        await using (var conn = await Db.OpenConnectionAsync())
            await conn.ExecuteAsync(
                "INSERT INTO fiscal_year (company_id, name, starts, ends, is_closed) VALUES (@company, 'FY2001-TC', '2001-01-01', '2001-12-31', true)",
                new { company });
        var docId = await DraftInvoiceAsync(company, user, day, 50m);

        var ex = await Assert.ThrowsAsync<TalroriaPostingException>(() => Engine.SubmitAsync(docId, user));

        Assert.Equal("PERIOD_CLOSED", ex.Code);
        await using var check = await Db.OpenConnectionAsync();
        // After the refusal the document is still DRAFT and has no GL rows, so the failed posting
        // leaves nothing behind.
        Assert.Equal("DRAFT", await check.ExecuteScalarAsync<string>("SELECT status FROM doc WHERE id = @docId", new { docId }));
        Assert.Equal(0L, await check.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM gl_entry WHERE doc_id = @docId", new { docId }));
    }

    [Fact]
    public async Task Cancel_reverses_the_ledger_to_zero()
    {
        var (company, user, _) = await SetupAsync("TD");
        var docId = await DraftInvoiceAsync(company, user, DateTime.Today, 40m);
        await Engine.SubmitAsync(docId, user);

        await Engine.CancelAsync(docId, user);

        await using var conn = await Db.OpenConnectionAsync();
        Assert.Equal("CANCELLED", await conn.ExecuteScalarAsync<string>("SELECT status FROM doc WHERE id = @docId", new { docId }));
        // Net debit less credit per account after the cancel; each one must be zero.
        var open = await conn.QueryAsync<decimal>(
            "SELECT SUM(debit - credit) FROM gl_entry WHERE doc_id = @docId GROUP BY account_id", new { docId });
        Assert.All(open, net => Assert.Equal(0m, net));
        // COALESCE gives 0 when the document has no VAT rows, so the sum is checked either way.
        Assert.Equal(0m, await conn.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(vat), 0) FROM vat_entry WHERE doc_id = @docId", new { docId }));
    }

    [Fact]
    public async Task A_posting_waiting_on_the_same_item_reads_the_balance_the_first_one_committed()
    {
        var costing = fixture.Services.GetRequiredService<CostingEngine>();
        // A fresh item id, so no other stock rows exist for it.
        var item = Guid.NewGuid();
        await using var first = await Db.OpenConnectionAsync();
        var company = await first.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
        const string Row = "INSERT INTO stock_ledger (company_id, item_id, qty_in, balance_qty, balance_value, mavg_after, posted_at) VALUES (@company, @item, @qty, @qty, @value, 10, @at)";
        // Opening row: 10 units worth 100, dated a minute before the row the first transaction
        // adds.
        await first.ExecuteAsync(Row, new { company, item, qty = 10m, value = 100m, at = DateTime.UtcNow.AddMinutes(-1) });
        // The first posting reads the balance and adds 5 units worth 50, still uncommitted.
        await using var tx1 = await first.BeginTransactionAsync();
        await costing.LoadBalanceAsync(first, tx1, company, item, default);
        await first.ExecuteAsync(Row, new { company, item, qty = 15m, value = 150m, at = DateTime.UtcNow }, tx1);
        // The second posting for the same item waits; the first then commits.
        await using var second = await Db.OpenConnectionAsync();
        await using var tx2 = await second.BeginTransactionAsync();
        // Started without awaiting, so the test can carry on while this read waits behind tx1.
        var waiting = costing.LoadBalanceAsync(second, tx2, company, item, default);
        // Polls pg_stat_activity for the second connection's backend until it shows a lock wait,
        // giving up after 500 tries of 20 ms (about 10 seconds). tx1 is committed either way.
        await using (var watch = await Db.OpenConnectionAsync())
            for (var i = 0; i < 500 && !await watch.ExecuteScalarAsync<bool>(
                     "SELECT COALESCE(bool_or(wait_event_type = 'Lock'), false) FROM pg_stat_activity WHERE pid = @pid", new { pid = second.ProcessID }); i++)
                await Task.Delay(20);
        await tx1.CommitAsync();

        var balance = await waiting;

        // The waiting read returns the 15 units worth 150 that tx1 committed, not the 10 worth 100
        // that stood before.
        Assert.Equal((15m, 150m), (balance.Qty, balance.Value));
    }

    /// <summary>
    /// The seeded company with the chart slots a cash sale posts to, a 5% tax code and an SI series
    /// named after the test, so tests do not share a counter.
    /// </summary>
    private async Task<(Guid Company, Guid User, string Series)> SetupAsync(string tag)
    {
        await using var conn = await Db.OpenConnectionAsync();
        var company = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
        var user = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM app_user ORDER BY id LIMIT 1");
        // Inserts an account for a type only when the company has no active, undeleted account of
        // that type, so an existing chart is reused and repeated calls add nothing.
        foreach (var (code, type) in new[] { ("1110", "Cash"), ("4100", "Sales"), ("2310", "VatOutput"), ("4990", "RoundingDiff"), ("1130", "Receivable") })
            await conn.ExecuteAsync(
                """
                INSERT INTO account (company_id, code, name, root, is_group, account_type, is_active)
                SELECT @company, @code, @type, 'X', false, @type, true
                WHERE NOT EXISTS (SELECT 1 FROM account WHERE company_id = @company AND account_type = @type AND is_active AND NOT is_deleted)
                """, new { company, code, type });
        var series = "T" + tag;
        // The series counts for this company's SI from here; each test gets a fresh one.
        await conn.ExecuteAsync("UPDATE numbering_series SET is_deleted = true WHERE company_id = @company AND doc_type = 'SI'", new { company });
        // Prefix T plus the tag, '-' as separator, a four-digit pad, no branch and no period
        // reset, counting from 1.
        await conn.ExecuteAsync(
            """
            INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, separator, suffix, pad, next_no, start_no, period_kind)
            VALUES (@company, NULL, 'SI', @series, '-', '', 4, 1, 1, 'NONE')
            """, new { company, series });
        return (company, user, series);
    }

    private async Task<Guid> DraftInvoiceAsync(Guid company, Guid user, DateTime date, decimal net)
    {
        await using var conn = await Db.OpenConnectionAsync();
        // A new 5% STANDARD tax code per draft, made unique by eight characters of a random UUID;
        // sales report to box 1 and purchases to box 9.
        var tax = await conn.ExecuteScalarAsync<Guid>(
            """
            INSERT INTO tax_code (code, rate, kind, vat_box_sale, vat_box_purchase, is_active)
            VALUES ('T5-' || substr(gen_random_uuid()::text, 1, 8), 5, 'STANDARD', 1, 9, true) RETURNING id
            """);
        // doc_no is a unique placeholder until submit numbers the document from the series. The
        // currency is the company's base, or AED when that is null or empty, at rate 1.
        var docId = await conn.ExecuteScalarAsync<Guid>(
            """
            INSERT INTO doc (company_id, doc_type, doc_no, doc_date, status, currency, fx_rate, extra, updated_by)
            SELECT @company, 'SI', 'DRAFT-' || gen_random_uuid(), @date, 'DRAFT', COALESCE(NULLIF(c.base_currency, ''), 'AED'), 1, '{}'::jsonb, @user
            FROM company c WHERE c.id = @company
            RETURNING id
            """, new { company, user, date });
        await conn.ExecuteAsync(
            "INSERT INTO doc_line (doc_id, line_no, qty, factor, rate, tax_code_id, updated_by) VALUES (@docId, 1, 1, 1, @net, @tax, @user)",
            new { docId, net, tax, user });
        // One CASH payment for net × 1.05, the gross at the tax code's 5%, so a net of 100 pays
        // 105.
        await conn.ExecuteAsync(
            "INSERT INTO doc_payment (doc_id, mode, amount, updated_by) VALUES (@docId, 'CASH', @gross, @user)",
            new { docId, gross = net * 1.05m, user });
        return docId;
    }
}
