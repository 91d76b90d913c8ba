/*
 * Builds a small ledger in the fixture's database by direct inserts, posts a year of income
 * through the registered posting engine, then closes the year and checks GL balances after the
 * close and after its reversal. Balances are read as debit minus credit, so credits show negative.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Domain;
using Xunit;

namespace Talroria.Edge.Tests.Domain;

/// <summary>
/// A year-end closing voucher through the engine the Edge registers: posting it moves the year's
/// income to retained earnings, an ordinary cancel refuses it, and the close's own reversal
/// (PostingEngine.CancelYearEndVoucherAsync, what Reverse close uses) takes it back.
/// </summary>
public sealed class YearEndCloseTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    private IPostingEngine Engine => fixture.Services.GetRequiredService<IPostingEngine>();
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    [Fact]
    public async Task Closing_voucher_moves_income_to_retained_earnings_and_only_the_close_reverses_it()
    {
        await using var conn = await Db.OpenConnectionAsync();
        var company = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
        var user = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM app_user ORDER BY id LIMIT 1");
        // Inserts an active non-group account named by its own code and returns its id.
        Guid Account(string code, string root, string type) => conn.ExecuteScalar<Guid>(
            "INSERT INTO account (company_id, code, name, root, is_group, account_type, is_active) VALUES (@company, @code, @code, @root, false, @type, true) RETURNING id",
            new { company, code, root, type });
        Account("YE-CASH", "ASSET", "Bank");
        var income = Account("YE-INC", "INCOME", "OtherIncome");
        var retained = Account("YE-RE", "EQUITY", "RetainedEarnings");
        // An open fiscal year for 2002; the journal and the closing voucher below are both dated
        // inside it.
        var year = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO fiscal_year (company_id, name, starts, ends, is_closed) VALUES (@company, 'FY2002-YE', '2002-01-01', '2002-12-31', false) RETURNING id",
            new { company });

        // Adds a JV numbering series only when the company has no non-deleted one, so an existing
        // series is left as it is.
        await conn.ExecuteAsync(
            """
            INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, separator, suffix, pad, next_no, start_no, period_kind)
            SELECT @company, NULL, 'JV', 'YEJV', '-', '', 4, 1, 1, 'NONE'
            WHERE NOT EXISTS (SELECT 1 FROM numbering_series WHERE company_id = @company AND doc_type = 'JV' AND NOT is_deleted)
            """, new { company });

        // One income of 300 in the year, posted as a journal.
        var jv = await Draft("JV", new DateTime(2002, 6, 30),
            """{"lines":[{"accountCode":"YE-CASH","debit":300,"credit":0,"narration":"sale"},{"accountCode":"YE-INC","debit":0,"credit":300,"narration":"sale"}]}""");
        // Cash debit 300 against income credit 300 leaves the income account at −300.
        await Engine.SubmitAsync(jv, user);

        // The close record is written already POSTED with the retained-earnings account; the YEC
        // draft points at it through yearEndCloseId in its extra JSON.
        var close = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO year_end_close (company_id, fiscal_year_id, status, retained_earnings_account_id) VALUES (@company, @year, 'POSTED', @retained) RETURNING id",
            new { company, year, retained });
        var yec = await Draft("YEC", new DateTime(2002, 12, 31), $$"""{"yearEndCloseId":"{{close}}"}""");
        await Engine.SubmitAsync(yec, user);

        decimal Balance(Guid account) => conn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(debit - credit), 0) FROM gl_entry WHERE account_id = @account AND NOT is_deleted", new { account });
        // The close moved the income's 300 credit onto retained earnings: income 0, retained −300.
        Assert.Equal(0m, Balance(income));
        Assert.Equal(-300m, Balance(retained));

        var refused = await Assert.ThrowsAsync<TalroriaPostingException>(() => Engine.CancelAsync(yec, user));
        Assert.Equal("YEC_USE_REVERSE", refused.Code);

        await using (var tx = await conn.BeginTransactionAsync())
        {
            // The reversal sits on the concrete PostingEngine and runs in the caller's connection
            // and transaction, so the commit here is what makes it stick.
            await ((PostingEngine)Engine).CancelYearEndVoucherAsync(conn, tx, yec, user, default);
            await tx.CommitAsync();
        }
        Assert.Equal("CANCELLED", await conn.ExecuteScalarAsync<string>("SELECT status FROM doc WHERE id = @yec", new { yec }));
        // After the reversal the balances are back to what they were before the close.
        Assert.Equal(-300m, Balance(income));
        Assert.Equal(0m, Balance(retained));

        // Declared after its uses, as local functions may be; the random doc_no keeps each draft
        // distinct, and currency falls back to AED when the company's base currency is empty.
        Task<Guid> Draft(string type, DateTime date, string extra) => conn.ExecuteScalarAsync<Guid>(
            """
            INSERT INTO doc (company_id, doc_type, doc_no, doc_date, status, currency, fx_rate, extra, updated_by)
            SELECT @company, @type, 'DRAFT-' || gen_random_uuid(), @date, 'DRAFT', COALESCE(NULLIF(c.base_currency, ''), 'AED'), 1, @extra::jsonb, @user
            FROM company c WHERE c.id = @company
            RETURNING id
            """, new { company, type, date, extra, user });
    }
}
