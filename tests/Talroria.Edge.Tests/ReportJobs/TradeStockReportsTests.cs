/*
 * Checks the stock, trade, day, tax, profitability and supplier reports against the shared
 * BooksFixture books. Most tests only read the fixed figures of the current year. Two tests post
 * extra documents into one or two years back, first opening a fiscal year for that year. They then
 * query only the day or year they posted into, which keeps their figures out of the year-to-date
 * ranges the other tests read. Several reports are POST endpoints that take the range in the body.
 */
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.ReportJobs;

/// <summary>
/// The trade and stock side of the posted books: 10 bought at 6, 4 sold at 10 (+5% VAT) from the main
/// store, so 6 left worth 36, a gross profit of 16 and output VAT 2 against input VAT 3.
/// </summary>
public sealed class TradeStockReportsTests(BooksFixture f) : IClassFixture<BooksFixture>
{
    /// <summary>
    /// Query range from 1 January of Today's year up to Today.
    /// </summary>
    private string Year => $"from={f.Today[..4]}-01-01&to={f.Today}";

    /// <summary>
    /// Reads a numeric property as decimal; a missing property or a non-number throws.
    /// </summary>
    private static decimal D(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    [Fact]
    public async Task Stock_books_show_the_quantity_left_in_the_store()
    {
        var report = await f.GetAsync($"reports/stock-report?asOf={f.Today}");
        // Inward is the 10 bought and outward the 4 sold. The closing 6 units are valued at the
        // purchase rate of 6, giving 36.
        Assert.Equal((10m, 4m, 6m, 36m), (D(report, "inward"), D(report, "outward"), D(report, "closing"), D(report, "stockValue")));
        var movement = await f.GetAsync($"reports/item-movement?item={f.ItemCode}&{Year}");
        // The rows are compared in order, so the purchase must be listed before the sale.
        Assert.Equal(new[] { "PI", "SI" }, movement.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("docType").GetString()).ToArray());
        var godowns = await f.GetAsync($"reports/stock-godowns?item={f.ItemCode}&asOf={f.Today}");
        // rows[0] is expected to be the main store, holding all 6 units.
        Assert.Equal(("Main store", 6m), (godowns.GetProperty("rows")[0].GetProperty("godown").GetString(), D(godowns.GetProperty("rows")[0], "closing")));
        // Without the item parameter the movement report answers 422. The raw client reads that
        // status.
        var missing = await f.Http.GetAsync("/api/v1/reports/item-movement");
        Assert.Equal(System.Net.HttpStatusCode.UnprocessableEntity, missing.StatusCode);
        var stock = (await f.GetAsync("reports/stock")).EnumerateArray().Single();
        // Single checks that the stock listing has exactly one row, holding 6 units worth 36.
        Assert.Equal((6m, 36m), (D(stock, "balanceQty"), D(stock, "balanceValue")));
    }

    [Fact]
    public async Task Trade_books_show_the_invoice_its_lines_and_what_is_still_owed()
    {
        // Analysis and lines run through the shared sales facts, with their sale-cost cut left open.
        var analysis = await f.GetAsync($"reports/trade-analysis?side=SALES&{Year}");
        var totals = analysis.GetProperty("totals");
        // Net 40, tax 2, cost 4 × 6 = 24, and gross profit 40 − 24 = 16.
        Assert.Equal((40m, 2m, 24m, 16m), (D(totals, "netAmount"), D(totals, "netTax"), D(totals, "cost"), D(totals, "grossProfit")));
        var lines = await f.GetAsync($"reports/trade-lines?side=SALES&{Year}");
        // Lines carry the 4 units and the 42 total including VAT.
        Assert.Equal((4m, 42m), (D(lines, "qty"), D(lines, "total")));
        var register = await f.GetAsync($"reports/trade-register?side=SALES&{Year}");
        // The register ties the invoice to its receipt: 42 billed, 20 received, 22 still open.
        Assert.Equal((42m, 20m, 22m), (D(register, "total"), D(register, "received"), D(register, "balance")));
        Assert.Equal(0m, D(await f.GetAsync("reports/pending-documents?kind=order"), "pendingValue"));
    }

    [Fact]
    public async Task Trade_analysis_by_item_counts_a_bill_of_two_items_once()
    {
        // Two services on one bill of last year, so this year's books and the stock stay as they are.
        var year = int.Parse(f.Today[..4]) - 1;
        // The fiscal year is opened before any document is posted into it.
        await f.PostAsync("settings/fiscal-years", new { name = $"FY{year}", starts = $"{year}-01-01", ends = $"{year}-12-31" });
        var day = $"{year}-06-15";
        var codes = new List<string>();
        foreach (var name in new[] { "Delivery", "Fitting" })
            codes.Add((await f.PostAsync("items", new { name, baseUom = "PCS", vatCode = "SR5", itemType = "SERVICE" })).GetProperty("code").GetString()!);
        // One invoice with two service lines, each 1 × 10.
        await f.PostAsync("docs/si/submit", new { partyCode = "C001", warehouseCode = "MAIN", date = day, lines = codes.Select(itemCode => new { itemCode, qty = 1, rate = 10 }) });
        var analysis = await f.GetAsync($"reports/trade-analysis?side=SALES&by=item&from={day}&to={day}");
        // Grouping by item gives one row per item, 2 rows, while the invoice and document counts
        // stay at 1. Adding up per-row document counts would count the single bill twice.
        Assert.Equal((2, 1, 1), (analysis.GetProperty("rows").GetArrayLength(), analysis.GetProperty("kpi").GetProperty("invoices").GetInt32(), analysis.GetProperty("totals").GetProperty("docs").GetInt32()));
    }

    [Fact]
    public async Task Day_books_list_the_three_vouchers_and_the_days_takings()
    {
        var book = await f.GetAsync($"reports/day-book?{Year}");
        // The three vouchers are the purchase at 63, the sale at 42 and the receipt at 20,
        // together 125.
        Assert.Equal((3, 125m), (book.GetProperty("documents").GetInt32(), D(book, "amount")));
        var day = await f.GetAsync($"reports/day-summary?date={f.Today}");
        // The day's sales are 42 with VAT, gross profit is 16 and cash closes at 20.
        Assert.Equal((42m, 16m, 20m), (D(day.GetProperty("sales"), "total"), D(day, "grossProfit"), D(day, "cashClosing")));
        var daily = await f.GetAsync($"reports/daily-summary?date={f.Today}");
        // A raw-text match: the metric label, including its dash, and the amount's number format
        // must match the serialized JSON exactly.
        Assert.Contains("\"metric\":\"1000 Cash in Hand — Closing\",\"amount\":20", daily.GetRawText());
    }

    [Fact]
    public async Task Tax_books_carry_the_output_vat_of_the_invoice()
    {
        var book = await f.GetAsync($"reports/tax-report-book?{Year}");
        // The bill amount is the 40 before VAT, and the tax is 2.
        Assert.Equal((40m, 2m), (D(book, "billAmount"), D(book, "taxAmount")));
        var ledger = await f.GetAsync($"reports/vat-ledger?{Year}");
        // Passes when the sale's document number appears anywhere in the ledger's JSON.
        Assert.Contains(f.SaleNo, ledger.GetRawText());
        // The return files the sale under the company's emirate (box 1b, Dubai) and the purchase in box 9.
        var ret = await f.GetAsync($"reports/vat-return-201?{Year}");
        // Only entries of kind row are kept, keyed by box. ToDictionary throws if a box appears
        // twice, and the lookups below throw if a box is missing.
        var boxes = ret.GetProperty("boxes").EnumerateArray().Where(b => b.GetProperty("kind").GetString() == "row")
            .ToDictionary(b => b.GetProperty("box").GetString()!, b => b);
        Assert.Equal((40m, 2m), (D(boxes["1b"], "taxable"), D(boxes["1b"], "vat")));
        Assert.Equal((60m, 3m), (D(boxes["9"], "taxable"), D(boxes["9"], "vat")));
        // Net is output VAT 2 less input VAT 3, which is −1.
        Assert.Equal(-1m, D(ret, "net"));
    }

    [Fact]
    public async Task Profitability_matrix_and_sales_analysis_value_the_sale_at_its_posted_cost()
    {
        var profit = await f.PostAsync("reports/profitability", new { from = $"{f.Today[..4]}-01-01", to = f.Today });
        var row = profit.GetProperty("rows").EnumerateArray().Single();
        // Single requires one row: revenue 40, cost 24, gross profit 16.
        Assert.Equal((40m, 24m, 16m), (D(row, "revenue"), D(row, "cost"), D(row, "grossProfit")));
        // The bridge starts on the first of the current month, the [..7] slice giving yyyy-MM. It
        // must reconcile to the same 16.
        var bridge = await f.PostAsync("reports/gp-bridge", new { from = $"{f.Today[..7]}-01", to = f.Today });
        Assert.True(bridge.GetProperty("reconciles").GetBoolean());
        Assert.Equal(16m, D(bridge, "currentGp"));
        var matrix = await f.PostAsync("reports/matrix", new { reportKey = "SALES_ANALYSIS", from = $"{f.Today[..4]}-01-01", to = f.Today });
        // A loose check: any "40" in the rows' raw JSON passes, including one inside a larger
        // number.
        Assert.Contains("40", matrix.GetProperty("rows").GetRawText());
        var analysis = (await f.GetAsync($"reports/sales-analysis?{Year}")).GetProperty("rows").EnumerateArray().Single();
        Assert.Equal((4m, 40m, 16m), (D(analysis, "qty"), D(analysis, "revenue"), D(analysis, "grossProfit")));
    }

    [Fact]
    public async Task Salesman_scorecard_totals_the_collection_as_collected_over_billed()
    {
        // Sales of two years back, outside every other figure here: one salesman bills 105 and is paid in full by card, the other bills 315 unpaid.
        var year = int.Parse(f.Today[..4]) - 2;
        // The fiscal year for two years back is opened before posting into it.
        await f.PostAsync("settings/fiscal-years", new { name = $"FY{year}", starts = $"{year}-01-01", ends = $"{year}-12-31" });
        await f.PostAsync("parties", new { code = "C002", name = "Last year customer", kind = "CUSTOMER" });
        // Adds the CARD payment mode, tied to account 1110, which the receipt below uses.
        await f.PostAsync("payment-modes", new { code = "CARD", name = "Card", kind = "CARD", accountCode = "1110" });
        var service = (await f.PostAsync("items", new { name = "Courier", baseUom = "PCS", vatCode = "SR5", itemType = "SERVICE" })).GetProperty("code").GetString()!;
        var bills = new List<Guid>();
        // Rates of 100 and 300 plus 5% VAT give the bills of 105 and 315, one bill for each
        // salesman code.
        foreach (var (code, rate) in new[] { ("SM1", 100), ("SM2", 300) })
        {
            await f.PostAsync("employees", new { code, name = "Salesman " + code });
            bills.Add((await f.PostAsync("docs/si/submit", new
            {
                partyCode = "C002", warehouseCode = "MAIN", date = $"{year}-06-15", salespersonCode = code, confirmWarnings = true, lines = new[] { new { itemCode = service, qty = 1, rate } },
            })).GetProperty("docId").GetGuid());
        }
        // The receipt allocates the full 105 to SM1's bill only, leaving SM2's 315 unpaid.
        await f.PostAsync("docs/rv/submit", new { partyCode = "C002", amount = 105, modeCode = "CARD", @ref = "AUTH-1", date = $"{year}-06-20", allocations = new[] { new { docId = bills[0], amount = 105 } } });
        var card = await f.PostAsync("reports/profitability/salesmen", new { from = $"{year}-01-01", to = $"{year}-12-31" });
        // 105 of 420 billed is 25%, not the 50% average of 100% and 0%.
        Assert.Equal(25m, D(card.GetProperty("totals"), "collectionPct"));
    }

    [Fact]
    public async Task Supplier_intelligence_and_working_capital_read_the_purchase()
    {
        var intel = await f.PostAsync("reports/supplier-intel", new { from = $"{f.Today[..4]}-01-01", to = f.Today });
        var supplier = intel.GetProperty("suppliers").EnumerateArray().Single();
        // Single requires one supplier, whose spend of 60 is the purchase before its 3 of VAT.
        Assert.Equal(("Gulf Foods", 60m), (supplier.GetProperty("supplier").GetString(), D(supplier, "spend")));
        var capital = await f.PostAsync("reports/working-capital", new { asOf = f.Today });
        // The first abc entry is expected to hold the whole 36 of stock on hand.
        Assert.Equal(36m, D(capital.GetProperty("abc")[0], "value"));
    }
}
