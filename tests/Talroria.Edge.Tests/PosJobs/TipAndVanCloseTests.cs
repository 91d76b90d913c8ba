/*
 * Checks, through HTTP calls and direct SQL on the fixture's database, how the Edge posts till
 * tips and van-session cash and how it numbers van documents. The till test reads the sale's extra
 * JSON to find its tip journal and sums that journal's ledger lines. The van tests open a field
 * session, replay a receipt or a sale into numbers reserved for it, and then close the session or
 * ask for more numbers. Some of them change fiscal years or numbering series by SQL to reach a
 * case. Every test in the class shares one EdgeFixture and its database, so a test that changes a
 * fiscal year puts it back before it asserts anything.
 */
using System.Net;
using System.Net.Http.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Talroria.Edge.Tests.PosJobs.PosMastersHttpTests;

namespace Talroria.Edge.Tests.PosJobs;

/// <summary>
/// A till sale's tip posted as its own journal to the tips-payable account, a van session whose
/// replayed receipt moves the expected cash and whose close posts the counted shortage, and a van's
/// numbers reserved for this year while its series already counts in the next, or on a day no fiscal year covers.
/// </summary>
public sealed class TipAndVanCloseTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Resolved from the fixture's host on each use, so the connections it opens reach this
    /// fixture's own database.
    /// </summary>
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>The cash mode on the chart's cash in hand, where the company has none yet.</summary>
    private static Task CashModeAsync(HttpClient http) =>
        http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "CASH", name = "Cash", kind = "CASH", accountCode = "1000" });

    [Fact]
    public async Task Tip_on_a_till_sale_posts_cash_to_tips_payable()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The answer isn't checked, so the test goes on even if the company already has a CASH
        // mode.
        await CashModeAsync(http);
        await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" });
        await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/group", new { code = "SNACKS", name = "Snacks", showInPos = true }));
        var item = (await OkAsync(await http.PostAsJsonAsync("/api/v1/items",
            new { name = "Crisps", baseUom = "PCS", vatCode = "SR5", groupCode = "SNACKS", minPrice = 10 }))).GetProperty("code").GetString();
        // Switching tips on also reports which account tips post to; the ledger check below uses
        // that code rather than a fixed one.
        var settings = await OkAsync(await http.PutAsJsonAsync("/api/v1/pos/extras-settings", new { tipsEnabled = true }));
        var tipsAccount = settings.GetProperty("tipsAccountCode").GetString();
        // The opening float of 50 is not in the cash sum below, which only adds up the ledger
        // lines of the sale and tip documents.
        var shiftId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/shifts/open", new { terminal = "TILL-T", openingFloat = 50 })))
            .GetProperty("shiftId").GetGuid();

        // Two at 10 is 20 net, plus 5% on SR5 gives 21, so the cash paid covers the sale exactly.
        // The tip of 5 is sent separately in extras.
        var sale = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/sales", new
        {
            shiftId, clientRef = "T-1",
            lines = new[] { new { itemCode = item, qty = 2, rate = 10 } },
            payments = new[] { new { mode = "CASH", amount = 21m } },
            extras = new { tipAmount = 5, tipModeCode = "CASH" },
        }));

        await using var c = await Db.OpenConnectionAsync();
        var saleId = sale.GetProperty("docId").GetGuid();
        // The ->> operator returns both JSON fields as text, and Dapper fills the tuple by column
        // position. A NULL error with a set id means the tip journal was posted.
        var (tipDoc, error) = await c.QuerySingleAsync<(string? TipDoc, string? Error)>(
            "SELECT extra->>'tipDocId', extra->>'tipPostError' FROM doc WHERE id = @saleId", new { saleId });
        Assert.Null(error);
        // If no tip document was recorded, Guid.Parse throws and the test fails here.
        var tipId = Guid.Parse(tipDoc!);
        Assert.Equal("SUBMITTED", await c.ExecuteScalarAsync<string>("SELECT status FROM doc WHERE id = @tipId", new { tipId }));
        // The tips account is credited with exactly the tip: credit minus debit on the tip journal
        // is 5.
        Assert.Equal(5m, await c.ExecuteScalarAsync<decimal>("""
            SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
            WHERE g.doc_id = @tipId AND a.code = @tipsAccount AND NOT g.is_deleted
            """, new { tipId, tipsAccount }));
        // The drawer's cash takes the sale and the tip.
        Assert.Equal(26m, await c.ExecuteScalarAsync<decimal>("""
            SELECT SUM(g.debit - g.credit) FROM gl_entry g
            WHERE g.doc_id IN (@saleId, @tipId) AND NOT g.is_deleted
              AND g.account_id = (SELECT account_id FROM payment_mode WHERE code = 'CASH' AND NOT is_deleted LIMIT 1)
            """, new { saleId, tipId }));
    }

    [Fact]
    public async Task Van_close_counts_the_replayed_receipt_and_posts_the_shortage_once()
    {
        // Opening cash 100 plus the replayed receipt of 20 gives an expected 120. Counting 117
        // then leaves a shortage of 3.
        using var http = await fixture.CreateSignedInClientAsync();
        await CashModeAsync(http);
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "VAN7", name = "Van seven", type = "VAN" }));
        var customer = (await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Route customer", kind = "CUSTOMER" })))
            .GetProperty("id").GetGuid();
        var opened = await OkAsync(await http.PostAsJsonAsync("/api/v1/field/sessions/open",
            new { deviceKey = "van-tablet-07", vanWarehouseCode = "VAN7", openingCash = 100, blockSize = 5 }));
        var sessionId = opened.GetProperty("session").GetProperty("id").GetGuid();
        // Single throws unless the session answered exactly one RV block. The receipt below uses
        // the first number of that block.
        var rvNo = opened.GetProperty("blocks").EnumerateArray().Single(b => b.GetProperty("docType").GetString() == "RV")
            .GetProperty("numbers")[0].GetString();

        // The receipt is replayed as a command carrying its own id, sequence and reserved number,
        // the way a van device sends it later.
        var replayed = await OkAsync(await http.PostAsJsonAsync("/api/v1/field/commands", new
        {
            sessionId,
            commands = new[] { new { commandId = Guid.NewGuid(), seq = 1, type = "RV", docNo = rvNo, doc = new { partyId = customer, amount = 20, modeCode = "CASH" } } },
        }));
        Assert.True(replayed.GetProperty("results")[0].GetProperty("status").GetString() == "POSTED", replayed.GetRawText());

        // With the year closed the shortage journal cannot post: the day stays open and leaves no draft.
        await using var c = await Db.OpenConnectionAsync();
        // Closes whichever fiscal year covers today, so the shortage journal has no open year to
        // post into.
        await c.ExecuteAsync("UPDATE fiscal_year SET is_closed = true WHERE starts <= CURRENT_DATE AND ends >= CURRENT_DATE");
        var refused = await http.PostAsJsonAsync($"/api/v1/field/sessions/{sessionId}/close", new { countedCash = 117 });
        // The year is reopened before the assertions, so a failing assertion can't leave it closed
        // for the other tests in this class.
        await c.ExecuteAsync("UPDATE fiscal_year SET is_closed = false WHERE starts <= CURRENT_DATE AND ends >= CURRENT_DATE");
        Assert.False(refused.IsSuccessStatusCode, await refused.Content.ReadAsStringAsync());
        // A JV tagged with this session would be a leftover from the refused close. None may
        // exist.
        Assert.Equal(0, await c.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM doc WHERE doc_type = 'JV' AND extra->>'vanSessionId' = @s", new { s = sessionId.ToString() }));

        // The same count is sent again now that the year is open, and this time the close goes
        // through.
        var closed = await OkAsync(await http.PostAsJsonAsync($"/api/v1/field/sessions/{sessionId}/close", new { countedCash = 117 }));
        // Cash movement 20; expected 100 + 20 = 120; variance 117 − 120 = −3.
        Assert.Equal((20m, 120m, -3m), (closed.GetProperty("cashMovement").GetDecimal(),
            closed.GetProperty("expectedCash").GetDecimal(), closed.GetProperty("variance").GetDecimal()));
        var jvNo = closed.GetProperty("varianceDocNo").GetString();
        // The variance journal takes 3 out of cash, so debit minus credit on the cash account is
        // −3.
        Assert.Equal(-3m, await c.ExecuteScalarAsync<decimal>("""
            SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN doc d ON d.id = g.doc_id
            WHERE d.doc_no = @jvNo AND d.doc_type = 'JV' AND d.status = 'SUBMITTED' AND NOT g.is_deleted
              AND g.account_id = (SELECT account_id FROM payment_mode WHERE code = 'CASH' AND NOT is_deleted LIMIT 1)
            """, new { jvNo }));
    }

    [Fact]
    public async Task Van_close_counts_the_cash_taken_on_a_replayed_sale()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await CashModeAsync(http);
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "VAN8", name = "Van eight", type = "VAN" }));
        // The company's tax number, which a tax invoice needs before it is issued.
        await using (var c = await Db.OpenConnectionAsync()) await c.ExecuteAsync("UPDATE company SET trn = '100234567890003'");
        await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/group", new { code = "WATER", name = "Water" }));
        var item = (await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Water case", baseUom = "PCS", vatCode = "SR5", groupCode = "WATER" })))
            .GetProperty("code").GetString();
        // Puts ten cases into VAN8 for the replayed sale of two to draw on.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
        {
            warehouseCode = "VAN8", reason = "COUNT", lines = new[] { new { itemCode = item, qty = 10, direction = "IN", reasonCode = "FOUND" } },
        }));
        var customer = (await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Van cash customer", kind = "CUSTOMER" })))
            .GetProperty("id").GetGuid();
        var opened = await OkAsync(await http.PostAsJsonAsync("/api/v1/field/sessions/open",
            new { deviceKey = "van-tablet-08", vanWarehouseCode = "VAN8", openingCash = 100, blockSize = 5 }));
        var sessionId = opened.GetProperty("session").GetProperty("id").GetGuid();
        var siNo = opened.GetProperty("blocks").EnumerateArray().Single(b => b.GetProperty("docType").GetString() == "SI")
            .GetProperty("numbers")[0].GetString();
        // Two at 80 is 160, plus 5% is 168. The sale is paid in full in cash, so no part of it is
        // on credit.
        var sale = new { partyId = customer, lines = new[] { new { itemCode = item, qty = 2, rate = 80 } }, payments = new[] { new { amount = 168, modeCode = "CASH" } } };
        var replayed = await OkAsync(await http.PostAsJsonAsync("/api/v1/field/commands", new
        {
            sessionId, commands = new[] { new { commandId = Guid.NewGuid(), seq = 1, type = "SI", docNo = siNo, doc = sale } },
        }));
        Assert.True(replayed.GetProperty("results")[0].GetProperty("status").GetString() == "POSTED", replayed.GetRawText());

        // 100 opening plus 168 taken gives 268 expected. Counting 268 therefore gives a variance
        // of 0.
        var closed = await OkAsync(await http.PostAsJsonAsync($"/api/v1/field/sessions/{sessionId}/close", new { countedCash = 268 }));
        Assert.Equal((168m, 0m, 0m), (closed.GetProperty("cashMovement").GetDecimal(),
            closed.GetProperty("creditSales").GetDecimal(), closed.GetProperty("variance").GetDecimal()));
    }

    [Fact]
    public async Task Van_numbers_reserved_behind_a_series_in_the_next_year_follow_those_issued_this_year()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await CashModeAsync(http);
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "VAN9", name = "Van nine", type = "VAN" }));
        var customer = (await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Year-end customer", kind = "CUSTOMER" })))
            .GetProperty("id").GetGuid();
        // A block size of 2 reserves two RV numbers. Only the first is used below, so one stays
        // unused.
        var opened = await OkAsync(await http.PostAsJsonAsync("/api/v1/field/sessions/open",
            new { deviceKey = "van-tablet-09", vanWarehouseCode = "VAN9", openingCash = 0, blockSize = 2 }));
        var sessionId = opened.GetProperty("session").GetProperty("id").GetGuid();
        var rvNo = opened.GetProperty("blocks").EnumerateArray().Single(b => b.GetProperty("docType").GetString() == "RV")
            .GetProperty("numbers")[0].GetString();
        var replayed = await OkAsync(await http.PostAsJsonAsync("/api/v1/field/commands", new
        {
            sessionId,
            commands = new[] { new { commandId = Guid.NewGuid(), seq = 1, type = "RV", docNo = rvNo, doc = new { partyId = customer, amount = 20, modeCode = "CASH" } } },
        }));
        Assert.True(replayed.GetProperty("results")[0].GetProperty("status").GetString() == "POSTED", replayed.GetRawText());

        // A receipt dated in the next fiscal year has moved the RV series on to that year.
        await using var c = await Db.OpenConnectionAsync();
        // Adds a fiscal year that starts the day after today's year ends, and moves the RV series
        // into it at next number 2. The series then counts in a year that hasn't begun.
        await c.ExecuteAsync("""
            INSERT INTO fiscal_year (company_id, name, starts, ends)
            SELECT company_id, 'FY-NEXT', ends + 1, ends + 365 FROM fiscal_year WHERE starts <= CURRENT_DATE AND ends >= CURRENT_DATE AND NOT is_deleted;
            UPDATE numbering_series SET period_key = 'FY-NEXT', next_no = 2 WHERE doc_type = 'RV' AND NOT is_deleted;
            """);
        // Asks for two more RV numbers while the series sits in the next year.
        var more = await OkAsync(await http.PostAsJsonAsync($"/api/v1/field/sessions/{sessionId}/blocks", new { docType = "RV", count = 2 }));

        // The answer lists every unused RV number of the session: the one left from the first
        // block and the two just reserved.
        var unused = more.GetProperty("blocks").EnumerateArray().Single(b => b.GetProperty("docType").GetString() == "RV")
            .GetProperty("numbers").EnumerateArray().Select(n => n.GetString()).ToList();
        // The first block's unused number and the two new ones: none repeats a number already out.
        Assert.DoesNotContain(rvNo, unused);
        // Three distinct numbers, none of them the receipt's, means no number already given out
        // comes back.
        Assert.Equal(3, unused.Distinct().Count());
        // Reserving numbers doesn't move the series back to the current year.
        Assert.Equal("FY-NEXT", await c.ExecuteScalarAsync<string>("SELECT period_key FROM numbering_series WHERE doc_type = 'RV' AND NOT is_deleted"));
    }

    [Fact]
    public async Task Van_numbers_reserved_on_a_day_no_fiscal_year_covers_keep_the_series_in_its_year()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await CashModeAsync(http);
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "VAN11", name = "Van eleven", type = "VAN" }));
        // A block size of 1 reserves one number per document type when the session opens.
        var sessionId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/field/sessions/open",
            new { deviceKey = "van-tablet-11", vanWarehouseCode = "VAN11", openingCash = 0, blockSize = 1 })))
            .GetProperty("session").GetProperty("id").GetGuid();

        // With today's fiscal year deleted, no fiscal year covers the day the numbers are reserved.
        await using var c = await Db.OpenConnectionAsync();
        const string keySql = "SELECT period_key FROM numbering_series WHERE doc_type = 'RV' AND NOT is_deleted";
        // The series' year key, read before the change, to compare against afterwards.
        var key = await c.ExecuteScalarAsync<string>(keySql);
        // Soft-deletes the years covering today and keeps their ids, so exactly those rows can be
        // restored.
        var years = (await c.QueryAsync<Guid>("UPDATE fiscal_year SET is_deleted = true WHERE starts <= CURRENT_DATE AND ends >= CURRENT_DATE AND NOT is_deleted RETURNING id")).ToArray();
        var more = await http.PostAsJsonAsync($"/api/v1/field/sessions/{sessionId}/blocks", new { docType = "RV", count = 1 });
        // The years are restored before the answer is checked, so a failure can't leave them
        // deleted for the other tests.
        await c.ExecuteAsync("UPDATE fiscal_year SET is_deleted = false WHERE id = ANY(@years)", new { years });
        await OkAsync(more);
        Assert.False(string.IsNullOrEmpty(key));
        // With no year covering today, reserving a number must leave the series' key as it was.
        Assert.Equal(key, await c.ExecuteScalarAsync<string>(keySql));
    }
}
