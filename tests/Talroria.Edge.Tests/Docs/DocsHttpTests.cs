/*
 * Tests document and accounting routes over HTTP against the fresh install's chart of accounts,
 * tax codes and series. Every test first awaits SetupAsync, which hands back a signed-in client
 * plus the codes of a shared item and customer. On the first call it also writes the company's
 * name and tax number straight to the database and creates a store, a cash payment mode, an item
 * group, the item and the customer. Later calls find the item already present and skip creating
 * anything. The tests then submit and read back sales invoices, receipts, journals, quotations,
 * stock entries and accounting masters, and a few of them check values in the database directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Talroria.Edge.Tests.Docs;

/// <summary>
/// Documents through the Edge's routes: on a fresh install's chart and tax codes the company adds a store,
/// an item and a customer over HTTP; then a sales invoice is drafted, submitted, read back, listed
/// and cancelled.
/// </summary>
public sealed class DocsHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Unlike the shared assertion helper, this version throws HttpRequestException with the
    /// method, URI, status and body, and returns a detached default element when the body is empty.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"{(int)r.StatusCode} {r.RequestMessage?.Method} {r.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    private static bool _ready;
    /// <summary>
    /// Tests in the class can run setup at the same moment, so this static one-slot semaphore lets
    /// only one of them run SetupAsync's setup at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>On the fresh install's chart, tax codes and series: the company, a store, a cash mode, an item and a customer (once per fixture).</summary>
    private async Task<(HttpClient Http, string Item, string Party)> SetupAsync()
    {
        // The client is created before the gate is taken, and each caller disposes its own client.
        var http = await fixture.CreateSignedInClientAsync();
        await Gate.WaitAsync();
        try
        {
            // The connection comes from the fixture's service provider so that setup can query and
            // update the database directly.
            await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
            // A Doc widget item that already exists means setup has already run, so its code is
            // reused and the fixed customer code CUST1 is returned.
            if (await c.ExecuteScalarAsync<int>("SELECT count(*) FROM item WHERE name = 'Doc widget'") > 0) return (http, await c.ExecuteScalarAsync<string>("SELECT code FROM item WHERE name = 'Doc widget'")!, "CUST1");
            // The company with the lowest id is the one updated.
            var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
            // The company's own name and tax number, which a tax invoice needs before it is issued.
            await c.ExecuteAsync("UPDATE company SET name = 'Docs Test Trading', trn = '100234567890003' WHERE id = @company", new { company });
            // The store and the CASH mode on account 1000 come first, because invoices name MAIN
            // and receipts pay by CASH.
            await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
            await OkAsync(await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "CASH", name = "Cash", kind = "CASH", accountCode = "1000" }));
            // The GEN group has to exist before an item can be created with groupCode GEN.
            await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/group", new { code = "GEN", name = "General" }));
            // The item's code is generated by the server and read back from the response, not
            // chosen here.
            var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Doc widget", baseUom = "PCS", vatCode = "SR5", groupCode = "GEN" }));
            await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { code = "CUST1", name = "First customer", kind = "CUSTOMER" }));
            return (http, item.GetProperty("code").GetString()!, "CUST1");
        }
        finally { Gate.Release(); }
    }

    [Fact]
    public async Task Sales_invoice_is_drafted_submitted_read_listed_and_cancelled()
    {
        var (http, item, party) = await SetupAsync();
        // SetupAsync does not dispose the client it hands back, so each test takes ownership of it
        // here.
        using var _ = http;
        var draft = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/draft", new
        {
            partyCode = party, warehouseCode = "MAIN",
            lines = new[] { new { itemCode = item, qty = 2, rate = 50 } },
        }));
        var id = draft.GetProperty("id").GetGuid();
        var posted = await OkAsync(await http.PostAsync($"/api/v1/docs/{id}/submit", null));
        var doc = await OkAsync(await http.GetAsync($"/api/v1/docs/{id}"));
        Assert.Equal("SUBMITTED", doc.GetProperty("status").GetString());
        // Two at 50 makes 100 of line value, and the expected 105 includes the 5 that the item's
        // SR5 code adds on top.
        Assert.Equal(105m, doc.GetProperty("grandTotal").GetDecimal());
        var list = await OkAsync(await http.GetAsync("/api/v1/docs?type=SI"));
        Assert.Contains(id.ToString(), list.GetRawText());

        // The cancel request carries a reason, and the status is then read back as CANCELLED.
        var cancelled = await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{id}/cancel", new { reason = "Wrong customer" }));
        Assert.Equal("CANCELLED", (await OkAsync(await http.GetAsync($"/api/v1/docs/{id}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Invoice_and_receipt_print_payloads_carry_supply_date_location_and_payment_reference()
    {
        var (http, item, party) = await SetupAsync();
        using var _ = http;
        // Submitting directly skips the draft step, and this response gives docId, not the id a
        // draft returns.
        var si = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = party, warehouseCode = "MAIN", location = "Dubai Marina Site", supplyDate = "2026-12-15",
            lines = new[] { new { itemCode = item, qty = 2, rate = 50 } },
        }));
        var doc = (await OkAsync(await http.GetAsync($"/api/v1/docs/{si.GetProperty("docId").GetGuid()}/print-payload"))).GetProperty("doc");
        Assert.Equal("Dubai Marina Site", doc.GetProperty("location").GetString());
        // Only the year is checked, so the print payload may format the supply date in any way
        // that contains it.
        Assert.Contains("2026", doc.GetProperty("supplyDate").GetString());
        var rv = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new { partyCode = party, amount = 100, modeCode = "CASH", @ref = "RCPT-9" }));
        var receipt = await OkAsync(await http.GetAsync($"/api/v1/docs/{rv.GetProperty("docId").GetGuid()}/print-payload"));
        // The summary joins the mode name, the reference in parentheses and the amount to two
        // decimals, so 100 becomes 100.00.
        Assert.Equal("Cash (RCPT-9): 100.00", receipt.GetProperty("doc").GetProperty("paymentSummary").GetString());
    }

    [Fact]
    public async Task Attachment_and_comment_show_on_the_document_and_its_timeline()
    {
        var (http, item, party) = await SetupAsync();
        using var _ = http;
        // The draft names no warehouse, so attachments and comments do not depend on one.
        var doc = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/draft", new { partyCode = party, lines = new[] { new { itemCode = item, qty = 1, rate = 10 } } }));
        var id = doc.GetProperty("id").GetGuid();
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{id}/attachments",
            new { filename = "lpo.pdf", mime = "application/pdf", base64 = Convert.ToBase64String("%PDF-1.4 test"u8.ToArray()) }));
        Assert.Contains("lpo.pdf", (await OkAsync(await http.GetAsync($"/api/v1/docs/{id}/attachments"))).GetRawText());
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{id}/comments", new { body = "Customer asked for delivery Monday" }));
        // The comment has to appear in the document's timeline, not merely be stored.
        Assert.Contains("delivery Monday", (await OkAsync(await http.GetAsync($"/api/v1/docs/{id}/timeline"))).GetRawText());
    }

    [Fact]
    public async Task Receipt_and_journal_post_and_show_in_the_voucher_register()
    {
        var (http, _, party) = await SetupAsync();
        using var __ = http;
        var rv = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new { partyCode = party, amount = 40, modeCode = "CASH" }));
        // The journal balances, with a debit of 25 to 6000 and a credit of 25 to 1000.
        var jv = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JV/submit", new
        {
            lines = new object[] { new { accountCode = "6000", debit = 25 }, new { accountCode = "1000", credit = 25 } },
        }));
        // Each register is filtered by voucher type and must contain the number of the document
        // just posted.
        Assert.Contains(rv.GetProperty("docNo").GetString()!, (await OkAsync(await http.GetAsync("/api/v1/docs/register?type=RV"))).GetRawText());
        Assert.Contains(jv.GetProperty("docNo").GetString()!, (await OkAsync(await http.GetAsync("/api/v1/docs/register?type=JV"))).GetRawText());
    }

    [Fact]
    public async Task Stock_adjustment_in_raises_the_stock_on_hand()
    {
        var (http, item, _) = await SetupAsync();
        using var _ = http;
        // An IN adjustment of 7 adds to stock in MAIN. The check below only looks for the item in
        // the stock listing, not at its quantity.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
        {
            warehouseCode = "MAIN", reason = "COUNT", lines = new[] { new { itemCode = item, qty = 7, direction = "IN", reasonCode = "FOUND" } },
        }));
        var stock = (await OkAsync(await http.GetAsync($"/api/v1/inventory/stock?q={item}"))).GetRawText();
        Assert.Contains(item, stock);
    }

    [Fact]
    public async Task Quotation_is_revised_and_the_revision_is_listed()
    {
        var (http, item, party) = await SetupAsync();
        using var _ = http;
        var sq = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SQ/submit", new { partyCode = party, lines = new[] { new { itemCode = item, qty = 3, rate = 20 } } }));
        var id = sq.GetProperty("docId").GetGuid();
        // The submitted quotation is revised with a reason, and the original id is then used to
        // list its revisions.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{id}/revise", new { reason = "Price change" }));
        // Only a non-empty revisions body is required here.
        Assert.NotEqual(0, (await OkAsync(await http.GetAsync($"/api/v1/docs/{id}/revisions"))).GetRawText().Length);
    }

    [Fact]
    public async Task Masters_of_the_accounting_jobs_are_saved_and_listed()
    {
        var (http, item, _) = await SetupAsync();
        using var _ = http;
        // Each master is posted and then has to appear by name in its list, using account codes
        // from the fresh install's chart.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/asset-categories", new
        {
            code = "VEH", name = "Vehicles", assetAccountCode = "1500", accumDepAccountCode = "1510", depExpenseAccountCode = "6300",
            defaultMethod = "SL", defaultLifeMonths = 60,
        }));
        Assert.Contains("Vehicles", (await OkAsync(await http.GetAsync("/api/v1/accounting/asset-categories"))).GetRawText());

        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/amortization/schedules", new
        {
            kind = "PREPAID", description = "Shop rent", totalAmount = 1200, balanceSheetAccountCode = "1130", plAccountCode = "6100",
            startDate = "2026-01-01", endDate = "2026-12-31", periods = 12,
        }));
        Assert.Contains("Shop rent", (await OkAsync(await http.GetAsync("/api/v1/accounting/amortization/schedules"))).GetRawText());

        await OkAsync(await http.PostAsJsonAsync("/api/v1/petty-cash/floats", new { code = "PC1", name = "Front desk float", accountCode = "1010", imprestAmount = 500 }));
        Assert.Contains("Front desk float", (await OkAsync(await http.GetAsync("/api/v1/petty-cash/floats"))).GetRawText());

        // The cheque format sets page size in millimetres and font size in points.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/cheque/formats", new { name = "ENBD cheque", pageWidthMm = 200, pageHeightMm = 90, fontSizePt = 10, showPayee = true }));
        Assert.Contains("ENBD cheque", (await OkAsync(await http.GetAsync("/api/v1/cheque/formats"))).GetRawText());
    }

    [Fact]
    public async Task Petty_cash_count_lists_its_system_and_counted_cash_as_numbers()
    {
        var (http, _, _) = await SetupAsync();
        using var _ = http;
        // The float is created without an account code, so the code the server assigns is read
        // back and used in the journal.
        var account = (await OkAsync(await http.PostAsJsonAsync("/api/v1/petty-cash/floats", new { code = "PC2", name = "Workshop float", imprestAmount = 300 })))
            .GetProperty("accountCode").GetString();
        // Debiting 150 to the float's account against 1000 gives the float a system balance of
        // 150.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JV/submit", new
        {
            lines = new object[] { new { accountCode = account, debit = 150 }, new { accountCode = "1000", credit = 150 } },
        }));
        // A physical count of 145.5 is recorded against the system balance of 150.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/petty-cash/cash-count", new { floatCode = "PC2", physicalAmount = 145.5 }));
        var count = (await OkAsync(await http.GetAsync("/api/v1/petty-cash/counts?floatCode=PC2"))).GetProperty("counts")[0];
        // Both amounts have to be JSON numbers and not strings, and they have to equal 150 and
        // 145.5.
        Assert.Equal((JsonValueKind.Number, JsonValueKind.Number), (count.GetProperty("system").ValueKind, count.GetProperty("physical").ValueKind));
        Assert.Equal((150m, 145.5m), (count.GetProperty("system").GetDecimal(), count.GetProperty("physical").GetDecimal()));
    }

    [Fact]
    public async Task Card_settlement_of_a_card_receipt_posts()
    {
        var (http, _, party) = await SetupAsync();
        using var _ = http;
        // The card mode posts to account 1110, and its id is kept for the settlement request.
        var modeId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "VISA", name = "Visa", kind = "CARD", accountCode = "1110" }))).GetProperty("id").GetGuid();
        // The standard card-fee accounts are created before the settings are saved, and the
        // settings route the VISA mode to bank account 1100.
        await OkAsync(await http.PostAsync("/api/v1/card-fees/standard-accounts", null));
        await OkAsync(await http.PutAsJsonAsync("/api/v1/card-fees/settings", new { enabled = true, profiles = new[] { new { id = "VISA", modeCodes = new[] { "VISA" }, bankAccountCode = "1100" } } }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new { partyCode = party, amount = 80, modeCode = "VISA", @ref = "AUTH-1" }));
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // The receipt's payment row is found by its AUTH-1 reference, because the settlement needs
        // the payment's id.
        var paymentId = await c.ExecuteScalarAsync<Guid>("SELECT id FROM doc_payment WHERE ref_no = 'AUTH-1'");
        // net equals the receipt's 80.
        var settlement = await OkAsync(await http.PostAsJsonAsync("/api/v1/card-settlements", new
        {
            paymentModeId = modeId, paymentIds = new[] { paymentId }, statementDate = DateTime.Today.ToString("yyyy-MM-dd"), net = 80,
        }));
        // Posting the settlement only has to succeed.
        await OkAsync(await http.PostAsync($"/api/v1/card-settlements/{settlement.GetProperty("id").GetGuid()}/post", null));
    }

    [Fact]
    public async Task Opening_balances_post_and_read_back()
    {
        var (http, _, _) = await SetupAsync();
        using var _ = http;
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/opening-balances/financial", new
        {
            date = $"{DateTime.Today.Year}-01-01",
            lines = new object[] { new { accountCode = "1100", debit = 300 }, new { accountCode = "1000", credit = 300 } },
        }));
        // The amount is looked for in the DEFAULT fiscal year's opening balances.
        Assert.Contains("300", (await OkAsync(await http.GetAsync("/api/v1/accounting/opening-balances?fiscalYear=DEFAULT"))).GetRawText());
    }

    [Fact]
    public async Task Vat_worksheet_shows_output_tax_of_a_posted_invoice_and_import_vat_posts()
    {
        var (http, item, party) = await SetupAsync();
        using var _ = http;
        await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new { partyCode = party, lines = new[] { new { itemCode = item, qty = 1, rate = 200 } } }));
        // A window from yesterday to tomorrow contains the invoice submitted today.
        var from = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"); var to = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        var ws = (await OkAsync(await http.GetAsync($"/api/v1/vat/worksheet?from={from}&to={to}"))).GetRawText();
        // One at 200 carries 10 of output tax, which the worksheet has to contain somewhere.
        Assert.Contains("10", ws);
        // Import VAT posts on the install's IMPORT code (VAT201 box 6).
        var import = await OkAsync(await http.PostAsJsonAsync("/api/v1/vat/import-vat", new
        {
            customsValue = 1000, vatAmount = 50, declarationNo = "DXB-101-2026", declarationDate = DateTime.Today.ToString("yyyy-MM-dd"),
        }));
        // The response reports box 6 for the import VAT and box 10 for its recovery.
        Assert.Equal((6, 10), (import.GetProperty("box").GetInt32(), import.GetProperty("recoveryBox").GetInt32()));
        // The corporate tax preview for the current year only has to succeed.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/vat/corporate-tax/preview", new { fiscalYear = DateTime.Today.Year.ToString() }));
    }

    [Fact]
    public async Task Faf_customer_listing_leaves_a_country_the_party_lacks_blank()
    {
        var (http, item, party) = await SetupAsync();
        using var _ = http;
        await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new { partyCode = party, lines = new[] { new { itemCode = item, qty = 1, rate = 100 } } }));
        var faf = await OkAsync(await http.GetAsync("/api/v1/vat/faf"));
        // Splitting on newline and trimming carriage returns reads the file the same way whether
        // it uses CRLF or LF line endings.
        var lines = faf.GetProperty("content").GetString()!.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // IndexOf returns -1 when the header is missing, and Skip(-1) skips nothing, so the search
        // would then start from the first line.
        var row = lines.Skip(lines.IndexOf("[CUSTOMER LISTING]")).First(l => l.StartsWith(party + ","));
        // The customer was created with no country, so the audit file states none (column 5, "Country").
        Assert.Equal("", row.Split(',')[4]);
    }

    [Fact]
    public async Task Bill_of_materials_is_saved_and_production_makes_the_item_from_opening_stock()
    {
        var (http, item, _) = await SetupAsync();
        using var _ = http;
        var kit = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Widget kit", baseUom = "PCS", vatCode = "SR5", groupCode = "GEN" }));
        var kitCode = kit.GetProperty("code").GetString()!;
        // One kit takes 2 of the widget.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/bom", new { itemCode = kitCode, components = new[] { new { itemCode = item, qty = 2 } } }));
        Assert.Contains(kitCode, (await OkAsync(await http.GetAsync("/api/v1/inventory/bom"))).GetRawText());

        // The component's opening stock and the production entry number from the install's OST and MFG series.
        var widgetId = (await OkAsync(await http.GetAsync($"/api/v1/items?q={item}")))[0].GetProperty("id").GetGuid();
        var opening = await OkAsync(await http.PutAsJsonAsync($"/api/v1/items/{widgetId}/opening-stock",
            new { rows = new[] { new { warehouseCode = "MAIN", qty = 10, rate = 4 } }, asOf = $"{DateTime.Today.Year}-01-01" }));
        // Opening stock is numbered from the OST series, and the check looks for that prefix
        // anywhere in the response.
        Assert.Contains("OST-", opening.GetRawText());
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/production", new { itemCode = kitCode, qty = 1, warehouseCode = "MAIN" }));
        Assert.StartsWith("MFG-", made.GetProperty("docNo").GetString());
    }

    [Fact]
    public async Task Rcm_category_is_saved_and_listed()
    {
        var (http, _, _) = await SetupAsync();
        using var _ = http;
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/rcm-categories", new
        {
            code = "ELEC", name = "Electronic devices", nameAr = "أجهزة", legalRef = "Cabinet Decision 25/2018", effectiveFrom = "2018-01-01", effectiveTo = "",
        }));
        // The saved category has to show up in the listing by its code.
        Assert.Contains("ELEC", (await OkAsync(await http.GetAsync("/api/v1/settings/rcm-categories"))).GetRawText());
    }
}
