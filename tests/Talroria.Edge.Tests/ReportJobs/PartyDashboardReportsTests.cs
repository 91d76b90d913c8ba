/*
 * Checks that the customer-side, dashboard, management and access endpoints all read the same
 * posted books of the shared BooksFixture. Each test fetches JSON through the fixture and compares
 * several fields at once as a tuple, so a failure shows every mismatched value together. The tests
 * only read, apart from the finance-dashboard test. That test posts an extra invoice and cancels
 * it in a finally block, so the fixed totals the other tests expect stay as they are.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.ReportJobs;

/// <summary>
/// The customer and management side of the posted books: the customer owes 22 of a 42 invoice (not yet
/// due, 30 credit days), the supplier is owed 63, 20 sits in cash, and today's sales are 42.
/// </summary>
public sealed class PartyDashboardReportsTests(BooksFixture f) : IClassFixture<BooksFixture>
{
    /// <summary>
    /// Year-to-date query from 1 January of the fixture's year up to Today. The [..4] slice takes
    /// the year from a yyyy-MM-dd string, so Today must keep that form.
    /// </summary>
    private string Year => $"from={f.Today[..4]}-01-01&to={f.Today}";

    /// <summary>
    /// Reads a numeric property as decimal. A missing property or a non-number value throws, which
    /// fails the test instead of comparing against a default of zero.
    /// </summary>
    private static decimal D(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    /// <summary>
    /// Finds the one tile whose key matches and returns its value. Single throws when the key is
    /// absent or repeated, so a duplicated tile also fails the test.
    /// </summary>
    private static decimal Tile(JsonElement report, string key) =>
        report.GetProperty("tiles").EnumerateArray().Single(t => t.GetProperty("key").GetString() == key).GetProperty("value").GetDecimal();

    [Fact]
    public async Task Party_statement_and_aging_show_the_unpaid_rest_as_not_due()
    {
        // The 22 closing is the 42 invoice less the 20 receipt. Opening is 0 because nothing was
        // posted before 1 January, and overdue is 0 because the 30 credit days have not run out.
        var statement = await f.GetAsync($"reports/party-statement?party=C001&{Year}");
        Assert.Equal((0m, 22m, 0m), (D(statement, "opening"), D(statement, "closing"), D(statement, "overdue")));
        var aging = await f.GetAsync($"reports/aging-book?kind=AR&asOf={f.Today}");
        Assert.Equal((22m, 0m), (D(aging, "grand"), D(aging, "overdue")));
        Assert.Equal(22m, aging.GetProperty("totals")[0].GetDecimal());   // the "Not due" bucket
        // The older aging route returns one row per party, so Single also checks that no party
        // other than C001 carries a receivable.
        var legacy = (await f.GetAsync($"reports/aging?kind=AR&asOf={f.Today}")).GetProperty("rows").EnumerateArray().Single();
        Assert.Equal((22m, 22m), (D(legacy, "notDue"), D(legacy, "total")));
        // Nothing was received beyond what was billed, so the AR overpaid book totals zero.
        Assert.Equal(0m, D(await f.GetAsync("reports/overpaid-book?kind=AR"), "total"));
        // An unknown kind is answered with 422. The raw client with the full /api/v1 path is used
        // here to read the status code itself.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await f.Http.GetAsync("/api/v1/reports/aging?kind=XX")).StatusCode);
    }

    [Fact]
    public async Task Sales_hints_give_the_customers_balance_and_credit_position()
    {
        // Single both finds C001 and checks that it is the only customer with a balance.
        var balance = (await f.GetAsync("parties/balances?kind=CUSTOMER")).EnumerateArray().Single();
        Assert.Equal(("C001", 22m), (balance.GetProperty("partyCode").GetString(), D(balance, "balance")));
        var hint = await f.GetAsync("parties/C001/credit-hint");
        Assert.Equal((22m, 0m, false), (D(hint, "outstanding"), D(hint, "overdue"), hint.GetProperty("exceedsLimit").GetBoolean()));
    }

    [Fact]
    public async Task Dashboards_show_todays_sales_receivables_payables_and_cash()
    {
        // Today's sales of 42 include the 2 of VAT. Receivables 22, payables 63 (60 plus 3 VAT)
        // and cash 20 are running balances.
        var home = await f.GetAsync("dashboard");
        Assert.Equal((42m, 22m, 63m, 20m), (D(home, "todaySales"), D(home, "receivables"), D(home, "payables"), D(home, "cash")));
        var sales = await f.GetAsync("dashboards/sales");
        // The sales dashboard reports revenue net of VAT, 40, and gross profit of 40 less the 24
        // cost, which is 16. The home figure of 42 above includes VAT.
        Assert.Equal((40m, 16m), (D(sales.GetProperty("data").GetProperty("kpi"), "revenue"), D(sales.GetProperty("data").GetProperty("kpi"), "grossProfit")));
        var finance = await f.GetAsync("dashboards/finance");
        Assert.Equal(22m, D(finance.GetProperty("data").GetProperty("receivables"), "total"));
        // The exec dashboard is a POST that takes the year-to-date range in the body rather than
        // the query string.
        var exec = await f.PostAsync("reports/exec-dashboard", new { from = $"{f.Today[..4]}-01-01", to = f.Today });
        Assert.Equal((40m, 16m, 20m), (Tile(exec, "revenue"), Tile(exec, "gp"), Tile(exec, "cash")));
    }

    [Fact]
    public async Task Finance_dashboard_keeps_a_long_overdue_invoice_out_of_not_due()
    {
        // A 105 service invoice to a cash customer dated 45 days back, cancelled again afterwards so the other
        // figures of these books stand.
        await f.PostAsync("parties", new { code = "C002", name = "Old debtor", kind = "CUSTOMER" });
        // A service item on an invoice with no warehouse code. One unit at 100 with SR5 VAT gives
        // the 105 invoice.
        var service = await f.PostAsync("items", new { name = "Delivery", baseUom = "PCS", vatCode = "SR5", itemType = "SERVICE" });
        // The date comes from the machine's DateTime.Today, not f.Today, so the two must agree for
        // the invoice to fall 45 days before the report date.
        var sale = await f.PostAsync("docs/si/submit", new
        {
            partyCode = "C002", date = DateTime.Today.AddDays(-45).ToString("yyyy-MM-dd"),
            lines = new[] { new { itemCode = service.GetProperty("code").GetString(), qty = 1, rate = 100 } },
        });
        // The finally block cancels the invoice even when an assertion throws. This keeps the 105
        // out of the receivables the other tests read from the shared fixture.
        try
        {
            var receivables = (await f.GetAsync("dashboards/finance")).GetProperty("data").GetProperty("receivables");
            // The total of 127 is the earlier 22 plus the new 105. The old invoice lands in
            // neither dueEarly nor notDue, so notDue keeps only the original 22.
            Assert.Equal((0m, 22m, 127m), (D(receivables, "dueEarly"), D(receivables, "notDue"), D(receivables, "total")));
        }
        finally { await f.PostAsync($"docs/{sale.GetProperty("docId").GetGuid()}/cancel", new { reason = "Test invoice" }); }
    }

    [Fact]
    public async Task Management_views_read_sales_cash_receivables_and_stock()
    {
        var sales = await f.GetAsync("analytics/sales");
        Assert.Equal((40m, 16m), (D(sales.GetProperty("summary"), "sales"), D(sales.GetProperty("summary"), "grossProfit")));
        Assert.Equal("ABC Company", (await f.GetAsync("analytics/overview")).GetProperty("company").GetString());
        Assert.Equal(20m, Tile(await f.GetAsync("reports/management/cash"), "position"));
        var receivables = await f.GetAsync("reports/management/receivables");
        Assert.Equal((22m, 63m), (Tile(receivables, "ar"), Tile(receivables, "ap")));
        var health = await f.GetAsync("analytics/inventory-health");
        // Stock value 36 is the 6 units left at a cost of 6. Consumption of 24 is the cost of the
        // 4 units sold.
        Assert.Equal((36m, 24m), (D(health.GetProperty("analysis"), "stockValue"), D(health.GetProperty("analysis"), "consumptionValue")));
        // The expected zero means no point-of-sale takings are among these books.
        Assert.Equal(0m, D((await f.GetAsync("analytics/pos-performance")).GetProperty("kpis"), "takings"));
    }

    [Fact]
    public async Task Owner_digest_previews_the_day_and_keeps_its_settings()
    {
        var preview = (await f.GetAsync("reports/owner-digest/preview")).GetProperty("digest");
        // The digest's net sales are the 40 before VAT, beside the same 22 receivables and 63
        // payables the dashboards show.
        Assert.Equal((40m, 22m, 63m), (D(preview.GetProperty("sales").GetProperty("net"), "value"),
            D(preview.GetProperty("receivables"), "total"), D(preview.GetProperty("payables"), "total")));
        var settings = await f.GetAsync("settings/owner-digest");
        Assert.False(settings.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task Report_access_lists_the_reports_and_the_owner_sees_them_all()
    {
        var mine = await f.GetAsync("reports/access");
        // The logged-in fixture user is reported as admin. The slug tb matches the reports/tb
        // route.
        Assert.True(mine.GetProperty("isAdmin").GetBoolean());
        Assert.Contains("tb", mine.GetProperty("knownSlugs").EnumerateArray().Select(s => s.GetString()));
        var admin = await f.GetAsync("admin/report-access");
        // The admin listing names each report by slug; pl matches the reports/pl route.
        Assert.Contains(admin.GetProperty("reports").EnumerateArray(), r => r.GetProperty("slug").GetString() == "pl");
    }
}
