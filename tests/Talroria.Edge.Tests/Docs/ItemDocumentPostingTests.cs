/*
 * Drives the Edge's HTTP routes end to end with a signed-in client and checks what each item
 * document posts, reading back its posting trail, stock balances, reports or print payload. Every
 * test first calls SetupAsync, which seeds warehouses, a cash payment mode, an item group, two
 * items with standard costs, two parties and opening stock, and which skips all of that once both
 * items are in the database. The class fixture and its database are shared by every test, so
 * whatever one test posts stays for the others. Most asserts therefore read one document's trail,
 * where other documents cannot mix in.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Talroria.Edge.Tests.Docs;

/// <summary>
/// Item documents and the postings they make, through the Edge's routes on a fresh install's chart
/// and tax codes: header extras, charges, line discounts, van warehouses, transfers through transit, asset
/// purchases, amended journals, production, stock adjustment reasons, stock reconciliation and depreciation
/// catch-up, each checked where the program shows the figure.
/// </summary>
public sealed class ItemDocumentPostingTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Every API call in these tests goes through here. The body is read as text before the status
    /// is checked, so a failure throws an HttpRequestException that carries the status code,
    /// method, URI and the server's own message.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"{(int)r.StatusCode} {r.RequestMessage?.Method} {r.RequestMessage?.RequestUri}: {text}");
        // An empty body gives a default JsonElement, whose ValueKind is Undefined, and reading a
        // property from it throws. Clone detaches the root from the parsed JsonDocument so the
        // element stays usable after the document is gone.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// A single static slot, shared by every instance of this class. It makes SetupAsync's check
    /// for existing masters and the seeding that follows run one caller at a time, so two callers
    /// cannot both find nothing and both seed.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>The company's own masters, made once per fixture: stores, a cash mode, two stocked items, a customer and a supplier.</summary>
    private async Task<(HttpClient Http, string Bolt, string Nut)> SetupAsync()
    {
        // Each caller gets its own signed-in client, made outside the gate. The tests dispose it
        // themselves.
        var http = await fixture.CreateSignedInClientAsync();
        await Gate.WaitAsync();
        try
        {
            // A direct database connection from the fixture's services, used for the existence
            // check and the company update, which are not made through the API here.
            await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
            const string Codes = "SELECT (SELECT code FROM item WHERE name = 'Bolt'), (SELECT code FROM item WHERE name = 'Nut')";
            // The statement always returns one row. Each subquery is null when no item has that
            // name, and the pattern matches only when both codes are non-null, so seeding is
            // skipped only when Bolt and Nut both exist.
            if (await c.QuerySingleAsync<(string?, string?)>(Codes) is (string b, string n)) return (http, b, n);
            // The lowest company id is the one renamed and given a tax number below.
            var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
            // The company's own name and tax number, which a tax invoice needs before it is issued.
            await c.ExecuteAsync("UPDATE company SET name = 'Posting Test Trading', trn = '100234567890003' WHERE id = @company", new { company });
            // Reports default to the server's day (UTC here), so the company's day is read in UTC too (Settings > Display).
            await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/display", new { timezone = "UTC" }));
            // MAIN receives the opening stock further down. VAN1 is typed VAN and is used by the
            // van sale test.
            await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
            await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "VAN1", name = "Van one", type = "VAN" }));
            // Cash receipts post to account 1000 through this mode, and the cash invoice test
            // checks that account.
            await OkAsync(await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "CASH", name = "Cash", kind = "CASH", accountCode = "1000" }));
            await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/group", new { code = "GEN", name = "General" }));
            var codes = new List<string>();
            // The standard costs set here, 4 for Bolt and 5 for Nut, drive later figures. A kit of
            // two bolts and one nut costs 13, and one damaged bolt plus two lost nuts lose 4 and
            // 10. The server assigns the item codes, so they are read from each response in
            // insertion order: Bolt first, Nut second.
            foreach (var (name, standardCost) in new[] { ("Bolt", 4), ("Nut", 5) })
                codes.Add((await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name, baseUom = "PCS", vatCode = "SR5", groupCode = "GEN", standardCost })))
                    .GetProperty("code").GetString()!);
            await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { code = "CUST1", name = "First customer", kind = "CUSTOMER" }));
            await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { code = "SUPP1", name = "First supplier", kind = "SUPPLIER" }));
            // Opening stock of 100 of each item in MAIN, so the sales, transfers, production and
            // adjustments that follow have stock to draw on.
            await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
            {
                warehouseCode = "MAIN", reason = "COUNT",
                lines = new[] { new { itemCode = codes[0], qty = 100, direction = "IN", reasonCode = "FOUND" }, new { itemCode = codes[1], qty = 100, direction = "IN", reasonCode = "FOUND" } },
            }));
            // The same tuple shape as the early return, so callers cannot tell whether this call
            // seeded or found existing masters.
            return (http, codes[0], codes[1]);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Reads the trail for one document. Its gl rows feed Net, which sums debit less credit for one
    /// account. A net credit therefore shows as negative, and an account the document never touched
    /// gives 0.
    /// </summary>
    private static async Task<JsonElement> TrailAsync(HttpClient http, Guid id) =>
        await OkAsync(await http.GetAsync($"/api/v1/reports/posting-trail?docId={id}"));

    /// <summary>What the document moved on one account, debit less credit.</summary>
    private static decimal Net(JsonElement trail, string account) =>
        trail.GetProperty("gl").EnumerateArray().Where(g => g.GetProperty("accountCode").GetString() == account)
            .Sum(g => g.GetProperty("debit").GetDecimal() - g.GetProperty("credit").GetDecimal());

    [Fact]
    public async Task Header_extras_keep_custom_fields_order_flags_and_the_advance_an_invoice_applies()
    {
        var (http, bolt, nut) = await SetupAsync();
        // The discard disposes the client when the test ends. The same line recurs in each test.
        using var _ = http;
        // The fieldKey must match the key used in the draft's customFields dictionary below, or
        // the value has no field to land in.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/custom-fields", new { scope = "DOCUMENT", scopeKey = "SI", label = "Vehicle plate", fieldKey = "vehicle_plate", dataType = "text" }));
        var draft = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/draft", new
        {
            partyCode = "CUST1", lines = new[] { new { itemCode = bolt, qty = 1, rate = 10 } },
            customFields = new Dictionary<string, string> { ["vehicle_plate"] = "DXB 12345" },
        }));
        // Draft responses carry the new document's id as "id", while submit responses use "docId".
        Assert.Contains("DXB 12345", (await OkAsync(await http.GetAsync($"/api/v1/docs/{draft.GetProperty("id").GetGuid()}"))).GetRawText());
        var so = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SO/draft", new
        {
            partyCode = "CUST1", reserveStock = true, lines = new[] { new { itemCode = bolt, qty = 1, rate = 10 } },
        }));
        // This checks only that the flag's name appears somewhere in the returned document, not
        // its value.
        Assert.Contains("reserveStock", (await OkAsync(await http.GetAsync($"/api/v1/docs/{so.GetProperty("id").GetGuid()}"))).GetRawText());

        // An advance of 105 taken in cash, larger than the 100 the invoice below applies.
        var adr = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/ADR/submit", new { partyCode = "CUST1", amount = 105, modeCode = "CASH" }));
        var si = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = "CUST1", lines = new[] { new { itemCode = bolt, qty = 2, rate = 100 } },
            advanceApplications = new[] { new { docId = adr.GetProperty("docId").GetGuid(), amount = 100 } },
        }));
        // The invoice is 2 × 100 = 200 net. The assert expects a net debit of exactly 100 on
        // account 2300, the amount applied, not the advance's full 105.
        var trail = await TrailAsync(http, si.GetProperty("docId").GetGuid());
        Assert.Equal(100m, Net(trail, "2300"));
    }

    [Fact]
    public async Task Charge_billed_on_a_purchase_invoice_adds_to_its_total()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // The expense type ties the charge code FRT to account 6000 and tax code SR5. The
        // invoice's charge line refers to it only by code.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/expense-types", new { kind = "PURCHASE", code = "FRT", name = "Freight in", accountCode = "6000", taxCode = "SR5" }));
        var pi = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/PI/submit", new
        {
            partyCode = "SUPP1", supplierInvoiceNo = "BILL-77", lines = new[] { new { itemCode = nut, qty = 36, rate = 5 } },
            chargeLines = new[] { new { typeCode = "FRT", amount = 20 } },
        }));
        // Goods are 36 × 5 = 180 and freight adds 20, so 200 net. With tax, 210 is credited on
        // account 2100 (asserted as −210), while 6000 carries the freight's 20 before tax.
        var trail = await TrailAsync(http, pi.GetProperty("docId").GetGuid());
        Assert.Equal(-210m, Net(trail, "2100"));
        Assert.Equal(20m, Net(trail, "6000"));
    }

    [Fact]
    public async Task Line_discount_is_taken_off_once()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // Bolt at 100 has no discount. Nut at 100 with 10% off is 90. That makes 190 net, and tax
        // of 9.5 brings the grand total to 199.5.
        var si = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = "CUST1",
            lines = new object[] { new { itemCode = bolt, qty = 1, rate = 100 }, new { itemCode = nut, qty = 1, rate = 100, discPct = 10 } },
        }));
        var id = si.GetProperty("docId").GetGuid();
        Assert.Equal(199.5m, (await OkAsync(await http.GetAsync($"/api/v1/docs/{id}"))).GetProperty("grandTotal").GetDecimal());
        // Account 4000 is credited with the 190 net, so the discount is taken out once, before
        // both the total and the posting.
        Assert.Equal(-190m, Net(await TrailAsync(http, id), "4000"));
    }

    [Fact]
    public async Task Sale_from_a_van_warehouse_takes_the_van_stock()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
        {
            warehouseCode = "VAN1", reason = "COUNT", lines = new[] { new { itemCode = bolt, qty = 10, direction = "IN", reasonCode = "FOUND" } },
        }));
        // The invoice's warehouseCode draws stock from VAN1 rather than MAIN: 10 put in, 3 sold.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = "CUST1", warehouseCode = "VAN1", lines = new[] { new { itemCode = bolt, qty = 3, rate = 10 } },
        }));
        // The stock list covers the whole fixture, and Single throws unless exactly one row
        // matches Bolt in VAN1. The 7 holds only while no other test moves bolts in that van.
        var van = (await OkAsync(await http.GetAsync("/api/v1/inventory/stock"))).EnumerateArray()
            .Single(r => r.GetProperty("itemCode").GetString() == bolt && r.GetProperty("warehouseCode").GetString() == "VAN1");
        Assert.Equal(7m, van.GetProperty("balanceQty").GetDecimal());
    }

    [Fact]
    public async Task Transfer_sent_through_transit_is_received_into_the_destination_store()
    {
        // The bolt is read from setup but the nut is discarded, and the discard name is reused for
        // the client's using below.
        var (http, bolt, _) = await SetupAsync();
        using var _ = http;
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "TRN", name = "On the road", type = "TRANSIT" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "SHOP", name = "Shop" }));
        // Goods go from MAIN to SHOP through TRN. Only after the separate receive call below is
        // SHOP expected to hold them.
        var sent = await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/transfers", new
        {
            fromWarehouseCode = "MAIN", toWarehouseCode = "SHOP", viaTransit = true, transitWarehouseCode = "TRN", lines = new[] { new { itemCode = bolt, qty = 5 } },
        }));
        // The receive route takes the sending document's id in its path and an empty body.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/inventory/transfers/{sent.GetProperty("docId").GetGuid()}/receive", new { }));
        var shop = (await OkAsync(await http.GetAsync("/api/v1/inventory/stock"))).EnumerateArray()
            .Single(r => r.GetProperty("itemCode").GetString() == bolt && r.GetProperty("warehouseCode").GetString() == "SHOP");
        Assert.Equal(5m, shop.GetProperty("balanceQty").GetDecimal());
    }

    [Fact]
    public async Task Asset_purchase_posts_to_the_fixed_asset_account_and_its_report()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // An asset purchase has no item lines. The amount of 1000 goes straight to the given
        // account, and the supplier's invoice number is later looked for in the report.
        var ap = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/AP/submit", new
        {
            partyCode = "SUPP1", amount = 1000, supplierInvoiceNo = "FA-9", accountCode = "1500", taxCode = "SR5",
        }));
        var trail = await TrailAsync(http, ap.GetProperty("docId").GetGuid());
        // 1000 is debited to 1500, and 2100 is credited with 1050, the amount plus 50 tax.
        Assert.Equal((1000m, -1050m), (Net(trail, "1500"), Net(trail, "2100")));
        Assert.Contains("FA-9", (await OkAsync(await http.GetAsync("/api/v1/reports/asset-purchase"))).GetRawText());
    }

    [Fact]
    public async Task Asset_purchase_of_one_unit_registers_its_asset()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // The category's defaults are 36 months straight line, but the purchase below sets 24
        // months for its asset.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/asset-categories", new
        {
            code = "IT", name = "IT equipment", assetAccountCode = "1500", accumDepAccountCode = "1510", depExpenseAccountCode = "6300",
            defaultMethod = "SL", defaultLifeMonths = 36,
        }));
        // The asset block makes the purchase register a Printer under category IT as well as post
        // the 2000.
        var ap = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/AP/submit", new
        {
            partyCode = "SUPP1", amount = 2000, supplierInvoiceNo = "AST-1", accountCode = "1500", taxCode = "SR5",
            asset = new { name = "Printer", categoryCode = "IT", lifeMonths = 24, method = "SL" },
        }));
        // The trail is per document, so the earlier asset purchase's 1000 on 1500 does not add to
        // this figure.
        Assert.Equal(2000m, Net(await TrailAsync(http, ap.GetProperty("docId").GetGuid()), "1500"));
        Assert.Contains("Printer", (await OkAsync(await http.GetAsync("/api/v1/accounting/assets"))).GetRawText());
    }

    [Fact]
    public async Task Cash_invoice_posts_to_cash_and_counts_in_the_day_close()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // Dated the day before, where no other document of this fixture falls.
        var day = DateOnly.Parse((await OkAsync(await http.GetAsync("/api/v1/garage/day-close"))).GetProperty("date").GetString()!).AddDays(-1).ToString("yyyy-MM-dd");
        // Lines of 100 and 60 are 160 net, and 168 with tax, paid in full in cash.
        var si = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = "CUST1", date = day, lines = new[] { new { itemCode = bolt, qty = 1, rate = 100 }, new { itemCode = nut, qty = 1, rate = 60 } },
            payments = new[] { new { amount = 168, modeCode = "CASH" } },
        }));
        // The CASH mode maps to account 1000 in setup, so the whole 168 is debited there.
        Assert.Equal(168m, Net(await TrailAsync(http, si.GetProperty("docId").GetGuid()), "1000"));
        // The receipt count is for the chosen day only, so this invoice must be the only receipt
        // posted on it.
        Assert.Equal(1, (await OkAsync(await http.GetAsync($"/api/v1/garage/day-close?date={day}"))).GetProperty("receipts").GetInt32());
    }

    [Fact]
    public async Task Invoice_that_does_not_update_stock_moves_none()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        var si = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = "CUST1", updateStock = false, lines = new[] { new { itemCode = bolt, qty = 1, rate = 10 }, new { itemCode = nut, qty = 1, rate = 10 } },
        }));
        // With updateStock false the trail's stock array is empty, even though both lines name
        // stocked items.
        Assert.Empty((await TrailAsync(http, si.GetProperty("docId").GetGuid())).GetProperty("stock").EnumerateArray());
    }

    [Fact]
    public async Task Free_job_posts_and_prints_its_reference_driver_and_next_service()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // The manual reference is sent with spaces around it, which the print payload is expected
        // to drop. Both lines are at a rate of zero, as a free job.
        var si = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = "CUST1", freeService = true, manualRef = " MR-001 ", driverName = "Sami", driverMobile = "0501234567",
            nextServiceDate = "2099-01-31", nextServiceKm = 50000,
            lines = new[] { new { itemCode = bolt, qty = 1, rate = 0 }, new { itemCode = nut, qty = 1, rate = 0 } },
        }));
        var print = await OkAsync(await http.GetAsync($"/api/v1/docs/{si.GetProperty("docId").GetGuid()}/print-payload"));
        var doc = print.GetProperty("doc");
        // The next-service line joins the date as day/month/year and the distance with a thousands
        // separator. The driver's mobile is sent but not checked.
        Assert.Equal(("MR-001", "Sami", "31/01/2099 or at 50,000 km"), (doc.GetProperty("manualRef").GetString(),
            doc.GetProperty("driverName").GetString(), print.GetProperty("nextService").GetProperty("line").GetString()));
    }

    [Fact]
    public async Task Amended_journal_shows_its_new_total()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        var jv = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JV/submit", new
        {
            lines = new object[] { new { accountCode = "6000", debit = 120 }, new { accountCode = "1000", credit = 120 } },
        }));
        var id = jv.GetProperty("docId").GetGuid();
        // Amend replaces the journal's lines. The document is then read back under its original
        // id, so the amended journal keeps that id.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{id}/amend", new
        {
            lines = new object[] { new { accountCode = "6000", debit = 150 }, new { accountCode = "1000", credit = 150 } },
        }));
        Assert.Equal(150m, (await OkAsync(await http.GetAsync($"/api/v1/docs/{id}"))).GetProperty("grandTotal").GetDecimal());
    }

    [Fact]
    public async Task Production_receives_the_made_item_at_the_cost_it_consumed()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // The kit is created without a standardCost, so the value asserted below is what its
        // components cost, not a cost set on the kit.
        var kitCode = (await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Bolt kit", baseUom = "PCS", vatCode = "SR5", groupCode = "GEN" })))
            .GetProperty("code").GetString()!;
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/bom", new
        {
            itemCode = kitCode, components = new object[] { new { itemCode = bolt, qty = 2 }, new { itemCode = nut, qty = 1 } },
        }));
        // The quantity of 3 kits consumes 6 bolts and 3 nuts from MAIN, per the bill of materials
        // above.
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/production", new { itemCode = kitCode, qty = 3, warehouseCode = "MAIN" }));
        var kit = (await TrailAsync(http, made.GetProperty("docId").GetGuid())).GetProperty("stock").EnumerateArray()
            .Single(s => s.GetProperty("itemCode").GetString() == kitCode);
        // Two bolts at 4 and a nut at 5 go into each kit: 3 kits come in at 39.
        Assert.Equal((3m, 39m), (kit.GetProperty("qtyIn").GetDecimal(), kit.GetProperty("valueDelta").GetDecimal()));
    }

    [Fact]
    public async Task Production_in_other_units_moves_stock_in_base_units()
    {
        var (http, _, _) = await SetupAsync();
        using var _ = http;
        // One BOX of the spacer is 10 base pieces, at a standard cost of 2 a piece.
        var spacer = (await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new
        {
            name = "Spacer", baseUom = "PCS", vatCode = "SR5", groupCode = "GEN", standardCost = 2, uoms = new[] { new { uomCode = "BOX", factor = 10 } },
        }))).GetProperty("code").GetString()!;
        // One CASE of the output item is 4 base pieces. It has no standard cost, so its value
        // comes only from what it consumes.
        var caseCode = (await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new
        {
            name = "Spacer case", baseUom = "PCS", vatCode = "SR5", groupCode = "GEN", uoms = new[] { new { uomCode = "CASE", factor = 4 } },
        }))).GetProperty("code").GetString()!;
        // 100 spacers are put in first so that the 20 taken by production are on hand.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
        {
            warehouseCode = "MAIN", reason = "COUNT", lines = new[] { new { itemCode = spacer, qty = 100, direction = "IN", reasonCode = "FOUND" } },
        }));
        // The bill is written in CASE for the output and BOX for the component. One case takes one
        // box.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/bom", new
        {
            itemCode = caseCode, uomCode = "CASE", components = new object[] { new { itemCode = spacer, qty = 1, uomCode = "BOX" } },
        }));
        // The quantity of 2 is counted in the bill's CASE unit, as the 8 pieces coming in (2 × 4)
        // show.
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/production", new { itemCode = caseCode, qty = 2, warehouseCode = "MAIN" }));
        var stock = (await TrailAsync(http, made.GetProperty("docId").GetGuid())).GetProperty("stock").EnumerateArray().ToList();
        // Two cases of four take a box of ten spacers at 2 each: 20 spacers go out and 8 pieces come in at 40.
        Assert.Equal(20m, stock.Single(s => s.GetProperty("itemCode").GetString() == spacer).GetProperty("qtyOut").GetDecimal());
        var output = stock.Single(s => s.GetProperty("itemCode").GetString() == caseCode);
        Assert.Equal((8m, 40m), (output.GetProperty("qtyIn").GetDecimal(), output.GetProperty("valueDelta").GetDecimal()));
    }

    [Fact]
    public async Task Adjustment_reasons_reach_the_shrinkage_figures_and_a_decrease_reason_is_refused_on_an_increase()
    {
        var (http, bolt, nut) = await SetupAsync();
        using var _ = http;
        // This adjustment has no header reason, unlike the others. Each line carries its own
        // reason code, and reasonText is free text.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
        {
            warehouseCode = "MAIN", lines = new object[]
            {
                new { itemCode = bolt, qty = 1, direction = "OUT", reasonCode = "DAMAGED", reasonText = "box crushed" },
                new { itemCode = nut, qty = 2, direction = "OUT", reasonCode = "LOST_THEFT" },
            },
        }));
        // The breakdown is keyed by each reason's display label, not its code. ToDictionary throws
        // if two rows share a label.
        var shrink = (await OkAsync(await http.GetAsync("/api/v1/analytics/inventory-health"))).GetProperty("shrinkage").GetProperty("byReason")
            .EnumerateArray().ToDictionary(r => r.GetProperty("reason").GetString()!, r => r.GetProperty("netLoss").GetDecimal());
        // One damaged bolt at 4 and two lost nuts at 5 give losses of 4 and 10. These are
        // fixture-wide figures, so they hold only while no other test posts these reasons.
        Assert.Equal((4m, 10m), (shrink["Damaged"], shrink["Lost or stolen"]));
        // This call skips OkAsync so the refusal's status can be read rather than thrown.
        var refused = await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
        {
            warehouseCode = "MAIN", lines = new[] { new { itemCode = bolt, qty = 1, direction = "IN", reasonCode = "DAMAGED" } },
        });
        // DAMAGED is a decrease reason, so using it on an IN line is rejected with status 422.
        Assert.Equal(422, (int)refused.StatusCode);
    }

    [Fact]
    public async Task Reconciliation_is_found_among_the_recon_documents()
    {
        var (http, _, nut) = await SetupAsync();
        using var _ = http;
        // The counted quantity is an absolute figure, not a change, so whatever other tests have
        // left in MAIN, the nut is set to 500.
        var recon = await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/reconciliation", new
        {
            reasonCode = "COUNT_OVER", lines = new[] { new { itemCode = nut, warehouseCode = "MAIN", countedQty = 500 } },
        }));
        // The document list filtered to source RECON must include the number the reconciliation
        // returned.
        Assert.Contains(recon.GetProperty("docNo").GetString()!, (await OkAsync(await http.GetAsync("/api/v1/docs?source=RECON"))).GetRawText());
    }

    [Fact]
    public async Task Reconciliation_counted_at_zero_empties_the_shelf()
    {
        var (http, _, _) = await SetupAsync();
        using var _ = http;
        var washer = (await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Washer", baseUom = "PCS", vatCode = "SR5", groupCode = "GEN", standardCost = 2 })))
            .GetProperty("code").GetString()!;
        // 7 washers go into MAIN, and the count below then finds none.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/adjustments", new
        {
            warehouseCode = "MAIN", lines = new[] { new { itemCode = washer, qty = 7, direction = "IN", reasonCode = "FOUND" } },
        }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/inventory/reconciliation", new
        {
            reasonCode = "COUNT_SHORT", lines = new[] { new { itemCode = washer, warehouseCode = "MAIN", countedQty = 0 } },
        }));
        var stock = await OkAsync(await http.GetAsync("/api/v1/inventory/stock"));
        // Where with Sum rather than Single gives zero whether the MAIN row is missing or shows a
        // nil balance.
        Assert.Equal(0m, stock.EnumerateArray().Where(r => r.GetProperty("itemCode").GetString() == washer && r.GetProperty("warehouseCode").GetString() == "MAIN")
            .Sum(r => r.GetProperty("balanceQty").GetDecimal()));
    }

    [Fact]
    public async Task Depreciation_catch_up_posts_assets_that_started_in_different_months()
    {
        var (http, _, _) = await SetupAsync();
        using var _ = http;
        // The vehicle category defaults to 60 months, straight line. Each asset below also sets 60
        // months itself.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/asset-categories", new { code = "VEH", name = "Vehicles", assetAccountCode = "1500", accumDepAccountCode = "1510", depExpenseAccountCode = "6300", defaultMethod = "SL", defaultLifeMonths = 60 }));
        var ids = new List<Guid>();
        // Both assets share a purchase date and a cost of 1200. They differ only in when
        // depreciation starts: the van in mid first month, the truck at the start of the second.
        foreach (var (name, depStartDate) in new[] { ("Van", "2026-01-15"), ("Truck", "2026-02-01") })
            ids.Add((await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/assets", new { name, categoryCode = "VEH", purchaseDate = "2026-01-10", cost = 1200, lifeMonths = 60, depStartDate })))
                .GetProperty("asset").GetProperty("id").GetGuid());
        // The assets are posted as opening balances at the end of the first month before any
        // depreciation run.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/assets/opening/post", new { assetIds = ids, date = "2026-01-31" }));
        // With catchUp, a run for the third month also posts every earlier month not yet posted.
        // The posted list gives one entry per period with the number of assets it covered.
        var run = await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/assets/depreciation-run", new { period = "2026-03", catchUp = true }));
        // The van's January alone, then February and March for both.
        Assert.Equal(["2026-01:1", "2026-02:2", "2026-03:2"], run.GetProperty("posted").EnumerateArray()
            .Select(p => p.GetProperty("period").GetString() + ":" + p.GetProperty("assetCount").GetInt32()));
    }
}
