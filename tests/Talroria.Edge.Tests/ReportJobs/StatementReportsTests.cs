/*
 * Checks that the ledger-side reports of the shared BooksFixture books agree with one another:
 * trial balance, profit and loss, balance sheet, final-accounts books, ledger and cash books,
 * analysis cards, integrity checks and reconciliations. Every test only reads, so the tests can
 * run in any order against one fixture. Most compare several fields at once as a tuple, while two
 * match fragments of the raw JSON text.
 */
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.ReportJobs;

/// <summary>
/// The ledger side of the posted books (purchase 60 + VAT 3, sale 40 + VAT 2 at cost 24, receipt 20):
/// statements, ledgers, analysis cards, integrity checks and the posting trail read the same figures.
/// </summary>
public sealed class StatementReportsTests(BooksFixture f) : IClassFixture<BooksFixture>
{
    /// <summary>
    /// Year-to-date range from 1 January of the fixture's year, taken from the first four
    /// characters of Today, up to Today.
    /// </summary>
    private string Year => $"from={f.Today[..4]}-01-01&to={f.Today}";

    /// <summary>
    /// Returns the value of the single figure with that id. Single throws if the id is missing or
    /// repeated.
    /// </summary>
    private static decimal Figure(JsonElement report, string id) =>
        report.GetProperty("figures").EnumerateArray().Single(x => x.GetProperty("id").GetString() == id).GetProperty("value").GetDecimal();

    [Fact]
    public async Task Trial_balance_profit_and_loss_and_balance_sheet_carry_the_sale()
    {
        var tb = await f.GetAsync($"reports/tb?{Year}");
        // The 105 on each side sums the closing balances. Debits are 36 stock, 22 customer, 20
        // cash, 24 cost and 3 input VAT. Credits are 63 supplier, 40 sales and 2 output VAT.
        Assert.Equal((105m, 105m), (tb.GetProperty("totalDebit").GetDecimal(), tb.GetProperty("totalCredit").GetDecimal()));
        var pl = await f.GetAsync($"reports/pl?{Year}");
        Assert.Equal((40m, 24m, 16m), (pl.GetProperty("totalIncome").GetDecimal(), pl.GetProperty("totalExpense").GetDecimal(), pl.GetProperty("netProfit").GetDecimal()));
        var bs = await f.GetAsync($"reports/bs?asOf={f.Today}");
        // Assets of 36, 22, 20 and 3 make 81. They equal the 63 and 2 of liabilities plus the
        // year's 16 profit carried as retained earnings.
        Assert.Equal((81m, 81m, 16m), (bs.GetProperty("totalAssets").GetDecimal(), bs.GetProperty("totalLiabilitiesEquity").GetDecimal(), bs.GetProperty("retainedEarnings").GetDecimal()));
        var statement = await f.GetAsync($"reports/account-statement?account=1200&{Year}");
        // The last row's running balance is the closing one: 42 invoiced less 20 received.
        Assert.Equal(22m, statement.GetProperty("rows").EnumerateArray().Last().GetProperty("balance").GetDecimal());
    }

    [Fact]
    public async Task Final_accounts_books_show_gross_profit_closing_stock_and_cash()
    {
        var tb = await f.GetAsync($"reports/fin-trial-balance?{Year}");
        // A raw-text match, which passes only if the JSON holds exactly "closingDr":36. A change
        // of spacing or number format, such as 36.0, breaks it even when the value is right.
        Assert.Contains("\"closingDr\":36", tb.GetRawText());
        var trading = await f.GetAsync($"reports/fin-trading-pl?{Year}");
        Assert.Equal((16m, 36m), (trading.GetProperty("grossProfit").GetDecimal(), trading.GetProperty("closingStock").GetProperty("amount").GetDecimal()));
        var sheet = await f.GetAsync($"reports/fin-balance-sheet?asOf={f.Today}");
        Assert.Equal(16m, sheet.GetProperty("currentProfit").GetDecimal());
        var cash = await f.GetAsync($"reports/fin-cash-flow?{Year}");
        // Closing cash is the 20 received, and the expected difference is zero.
        Assert.Equal((20m, 0m), (cash.GetProperty("closingCash").GetDecimal(), cash.GetProperty("difference").GetDecimal()));
    }

    [Fact]
    public async Task Ledger_statement_and_cash_book_close_on_the_posted_balances()
    {
        var ledger = await f.GetAsync($"reports/ledger-statement?ledger=1200&{Year}");
        // Ledger 1200 takes the 42 invoice as debit and the 20 receipt as credit, closing at 22.
        Assert.Equal((42m, 20m, 22m), (ledger.GetProperty("debit").GetDecimal(), ledger.GetProperty("credit").GetDecimal(), ledger.GetProperty("closing").GetDecimal()));
        var book = await f.GetAsync($"reports/cash-bank-book?{Year}");
        Assert.Equal((20m, 20m), (book.GetProperty("receipts").GetDecimal(), book.GetProperty("closing").GetDecimal()));
        var credit = await f.GetAsync($"reports/credit-statement?party=C001&{Year}");
        // The party's credit statement reaches the same 42, 20 and 22 from the customer's
        // documents.
        Assert.Equal((42m, 20m, 22m), (credit.GetProperty("totalValue").GetDecimal(), credit.GetProperty("received").GetDecimal(), credit.GetProperty("balance").GetDecimal()));
    }

    [Fact]
    public async Task Analysis_cards_read_sales_profit_receivables_and_tax()
    {
        // The trade card goes through the shared sales facts (item group, branch and cost-cut parameters).
        var trade = await f.GetAsync($"reports/analysis-trade?side=SALES&{Year}");
        // Net is 40 before VAT, and gp is 40 less the 24 cost, which is 16.
        Assert.Equal((40m, 16m), (Figure(trade, "net"), Figure(trade, "gp")));
        Assert.Equal(16m, Figure(await f.GetAsync($"reports/analysis-fin?{Year}"), "net"));
        Assert.Equal(22m, Figure(await f.GetAsync($"reports/analysis-party?kind=AR&asOf={f.Today}"), "total"));
        var tax = await f.GetAsync($"reports/analysis-tax?{Year}");
        // Output VAT is the 2 on the sale; input VAT is the 3 on the purchase.
        Assert.Equal((2m, 3m), (Figure(tax, "out"), Figure(tax, "in")));
    }

    [Fact]
    public async Task Books_integrity_passes_and_the_posting_trail_shows_the_balanced_invoice()
    {
        var check = await f.GetAsync("reports/books-integrity/trialBalance");
        // The trial-balance integrity check passes with zero findings.
        Assert.Equal(("PASS", 0), (check.GetProperty("status").GetString(), check.GetProperty("count").GetInt32()));
        var trail = await f.GetAsync($"reports/posting-trail?docNo={f.SaleNo}");
        Assert.True(trail.GetProperty("balanced").GetBoolean());
        // The invoice's grand total is 42, but its posting debits 66. That is 42 to the customer
        // plus the 24 cost of the goods sold.
        Assert.Equal((42m, 66m), (trail.GetProperty("grandTotal").GetDecimal(), trail.GetProperty("totalDebit").GetDecimal()));
        // An unknown document number gives 404. The raw client is used to read the status code.
        var missing = await f.Http.GetAsync("/api/v1/reports/posting-trail?docNo=SI-NONE");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Receivables_reconcile_to_the_control_account_and_fund_flow_balances()
    {
        var rec = await f.GetAsync($"reports/ar-ap-reconciliation?kind=AR&asOf={f.Today}");
        // The AR control account and the sum of party balances both come to 22, so the
        // reconciliation reports a match.
        Assert.Equal(("MATCHED", 22m, 22m), (rec.GetProperty("status").GetString(), rec.GetProperty("control").GetDecimal(), rec.GetProperty("partyList").GetDecimal()));
        var flow = await f.GetAsync($"reports/fund-flow?{Year}");
        // Working capital closes at 16, which is the 81 of assets less the 65 of liabilities.
        Assert.Equal(("OK", 16m), (flow.GetProperty("status").GetString(), flow.GetProperty("workingCapital").GetProperty("closing").GetDecimal()));
    }
}
