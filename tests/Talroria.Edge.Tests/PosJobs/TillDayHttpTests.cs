/*
 * Runs whole till days through the HTTP routes, using Json and OkAsync imported from
 * PosMastersHttpTests. ReadyAsync is the shared setup: it signs in and returns the first item
 * found by searching for Mango if there is one. Otherwise it first sets the admin's POS PIN in the
 * database and creates a warehouse, a POS item group and the Mango juice item. Tests then open a
 * shift with a float of 100 and sell through SellAsync. From there they go on to returns,
 * cancellations, cash movements, raw printing, shift and branch-day closes, day-end and receipt
 * sharing. Manager-approved steps send the admin username with the Pin constant. Each test uses
 * its own terminal names and client refs, so the shared fixture's database keeps the tests' shifts
 * apart.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Auth;
using Xunit;
using static Talroria.Edge.Tests.PosJobs.PosMastersHttpTests;

namespace Talroria.Edge.Tests.PosJobs;

/// <summary>
/// A till's day through the Edge's routes: a shift sells, takes a return, cancels a receipt, records
/// a paid-in, closes with its Z report, and the branch's day is closed; the receipt is printed and shared.
/// </summary>
public sealed class TillDayHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Written as the admin's pos_pin_hash by ReadyAsync and sent with every manager-approved
    /// request. "0000" stands in as the wrong PIN.
    /// </summary>
    private const string Pin = "2468";

    /// <summary>The manager's PIN, a store and an item, on the fresh install's chart, tax code and series (once per fixture).</summary>
    private async Task<(HttpClient Http, string ItemCode)> ReadyAsync()
    {
        var http = await fixture.CreateSignedInClientAsync();
        var found = await OkAsync(await http.GetAsync("/api/v1/items?q=Mango"));
        // When the item already exists, the PIN and masters were set up by an earlier test on this
        // fixture, so setup stops here.
        if (found.GetArrayLength() > 0) return (http, found[0].GetProperty("code").GetString()!);
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
        {
            await c.ExecuteAsync("UPDATE app_user SET pos_pin_hash = @h WHERE username = @u",
                new { h = PasswordHasher.Hash(Pin, 1024, 1, 1), u = EdgeFixture.AdminUser });
        }
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/group", new { code = "DRINKS", name = "Drinks", showInPos = true }));
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items",
            new { name = "Mango juice", baseUom = "PCS", vatCode = "SR5", groupCode = "DRINKS", minPrice = 10 }));
        return (http, item.GetProperty("code").GetString()!);
    }

    /// <summary>
    /// Each unit is paid at 10.5 against a rate of 10, the figure the return's grand total of 10.5
    /// bears out. A quantity of 2 pays 21 in cash.
    /// </summary>
    private static async Task<JsonElement> SellAsync(HttpClient http, Guid shiftId, string itemCode, string clientRef, int qty) =>
        await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/sales", new
        {
            shiftId, clientRef,
            lines = new[] { new { itemCode, qty, rate = 10 } },
            payments = new[] { new { mode = "CASH", amount = qty * 10.5m } },
        }));

    /// <summary>
    /// Every shift opens with a float of 100, which the Z report's expected cash starts from.
    /// </summary>
    private static async Task<Guid> OpenShiftAsync(HttpClient http, string terminal) =>
        (await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/shifts/open", new { terminal, openingFloat = 100 }))).GetProperty("shiftId").GetGuid();

    [Fact]
    public async Task Shift_sells_returns_cancels_pays_in_and_closes_on_its_Z_report()
    {
        var (http, itemCode) = await ReadyAsync();
        // ReadyAsync hands the client back undisposed, so this using disposes it when the test
        // ends.
        using var lease = http;
        var shiftId = await OpenShiftAsync(http, "TILL-Z");
        var sale = await SellAsync(http, shiftId, itemCode, "Z-1", 2);
        var second = await SellAsync(http, shiftId, itemCode, "Z-2", 1);

        // Returns one unit of the first sale, found by its docNo. It needs a reason code and the
        // manager's username and PIN.
        var ret = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/returns", new
        {
            shiftId, originalDocNo = sale.GetProperty("docNo").GetString(), reasonCode = "DAMAGED", clientRef = "Z-R1",
            managerUsername = EdgeFixture.AdminUser, managerPin = Pin,
            lines = new[] { new { itemCode, qty = 1, rate = 10 } },
            payments = new[] { new { mode = "CASH", amount = 10.5 } },
        }));
        Assert.Equal(10.5m, ret.GetProperty("grandTotal").GetDecimal());
        // A cancellation with the wrong PIN must fail before the same receipt is cancelled with
        // the right one.
        var badPin = await http.PostAsJsonAsync("/api/v1/pos/cancellations", new
        {
            shiftId, originalDocNo = second.GetProperty("docNo").GetString(), reasonCode = "ERROR",
            managerUsername = EdgeFixture.AdminUser, managerPin = "0000", clientRef = "Z-C0",
        });
        Assert.False(badPin.IsSuccessStatusCode);
        await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/cancellations", new
        {
            shiftId, originalDocNo = second.GetProperty("docNo").GetString(), reasonCode = "ERROR",
            managerUsername = EdgeFixture.AdminUser, managerPin = Pin, clientRef = "Z-C1",
        }));

        // Account 4900 is listed as an allowed counter account before the paid-in posts against
        // it.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/pos/cash/settings", new { counterAccountCodes = new[] { "4900" } }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/cash/movements",
            new { kind = "PAID_IN", amount = 20, reason = "Change top-up", counterAccountCode = "4900", shiftId, clientRef = "Z-M1" }));
        var moves = await OkAsync(await http.GetAsync($"/api/v1/pos/cash/movements?shiftId={shiftId}"));
        // The movement list is filtered to this shift and holds exactly the one paid-in of 20,
        // which the X report also shows.
        Assert.Equal(20m, moves.GetProperty("rows").EnumerateArray().Single().GetProperty("amount").GetDecimal());
        var x = await OkAsync(await http.GetAsync($"/api/v1/pos/shifts/{shiftId}/x"));
        Assert.Equal(20m, x.GetProperty("report").GetProperty("paidIn").GetDecimal());

        // A unique temp file stands in as the FILE connection of the till's receipt printer.
        var file = Path.Combine(Path.GetTempPath(), "talroria-till-print-" + Guid.NewGuid().ToString("N") + ".prn");
        var receiptPrinter = new { id = "RCP", name = "Till printer", type = "ESCPOS", connection = "FILE", filePath = file, use = "RECEIPT" };
        await OkAsync(await http.PutAsJsonAsync("/api/v1/printers", new { profiles = new[] { receiptPrinter }, defaultReceiptId = "RCP" }));
        var drawer = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/drawer", new { shiftId, terminal = "TILL-Z" }));
        Assert.True(drawer.GetProperty("kicked").GetBoolean());
        // Finding the ESC byte 0x1B shows the drawer kick was written as an ESC/POS command. The
        // file is deleted so the next check sees only the receipt's bytes.
        Assert.Contains((byte)0x1B, await File.ReadAllBytesAsync(file));
        File.Delete(file);
        // The receipt prints raw on the till printer from the stock POS template.
        var printed = await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{sale.GetProperty("docId").GetGuid()}/print-raw", new { }));
        Assert.True(printed.GetProperty("queued").GetBoolean());
        Assert.NotEmpty(await File.ReadAllBytesAsync(file));
        File.Delete(file);
        // The shift is still the current one on TILL-Z before it closes.
        Assert.Equal(shiftId, (await OkAsync(await http.GetAsync("/api/v1/pos/shifts/current?terminal=TILL-Z"))).GetProperty("shiftId").GetGuid());

        // Float 100 + sale 21 - refund 10.5 + paid in 20 (the cancelled receipt gives its cash back).
        var z = await OkAsync(await http.GetAsync($"/api/v1/pos/shifts/{shiftId}/z"));
        Assert.Equal(130.5m, z.GetProperty("expectedCash").GetDecimal());
        // Counting exactly the expected 130.5 leaves an over/short of 0, and the shift list then
        // shows it with a closedAt.
        var closed = await OkAsync(await http.PostAsJsonAsync($"/api/v1/pos/shifts/{shiftId}/close", new { countedCash = 130.5 }));
        Assert.Equal(0m, closed.GetProperty("overShort").GetDecimal());
        Assert.Contains((await OkAsync(await http.GetAsync("/api/v1/pos/shifts"))).GetProperty("rows").EnumerateArray(),
            s => s.GetProperty("shiftId").GetGuid() == shiftId && s.GetProperty("closedAt").ValueKind != JsonValueKind.Null);
    }

    [Fact]
    public async Task Branch_day_is_closed_reported_and_the_books_day_ended()
    {
        var (http, itemCode) = await ReadyAsync();
        using var lease = http;
        var shiftId = await OpenShiftAsync(http, "TILL-D");
        await SellAsync(http, shiftId, itemCode, "D-1", 1);
        // Today in yyyy-MM-dd, the form the routes take in bodies and query strings.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        string branch;
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            branch = await c.ExecuteScalarAsync<string>("SELECT code FROM branch WHERE NOT is_deleted ORDER BY code LIMIT 1") ?? "";

        // The day cannot close while the TILL-D shift is still open, so the run gets 409.
        var blocked = await http.PostAsJsonAsync("/api/v1/pos/day-close/run", new { date = today, branchCode = branch });
        Assert.Equal(HttpStatusCode.Conflict, blocked.StatusCode);
        // The counted cash of 110.5 is the float of 100 plus one unit sold at 10.5.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/pos/shifts/{shiftId}/close", new { countedCash = 110.5 }));
        var run = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/day-close/run", new { date = today, branchCode = branch, queueSharing = false }));
        var runId = run.GetProperty("row").GetProperty("id").GetGuid();
        // The finally block reopens the branch day even when an assertion fails, so later tests
        // can still open shifts and sell today.
        try
        {
        var list = await OkAsync(await http.GetAsync($"/api/v1/pos/day-close?from={today}&to={today}"));
        Assert.Contains(runId.ToString(), list.GetRawText());
        Assert.Contains("TILL-D", (await OkAsync(await http.GetAsync($"/api/v1/pos/day-close/{runId}"))).GetRawText());

        var report = await OkAsync(await http.GetAsync($"/api/v1/pos/day-report/print-payload?date={today}"));
        Assert.Contains("TILL-D", report.GetRawText());
        var pdf = await http.GetAsync($"/api/v1/pos/day-report/pdf?date={today}");
        Assert.True(pdf.IsSuccessStatusCode, await pdf.Content.ReadAsStringAsync());
        // The first four bytes of the day report must be the %PDF header.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString((await pdf.Content.ReadAsByteArrayAsync())[..4]));

        var status = await OkAsync(await http.GetAsync($"/api/v1/day-end/status?date={today}"));
        Assert.False(status.GetProperty("closed").GetBoolean());
        // acknowledgeWarnings is true so that warnings do not stop the books day from closing.
        var dayEnd = await OkAsync(await http.PostAsJsonAsync("/api/v1/day-end/close", new { date = today, acknowledgeWarnings = true }));
        Assert.True((await OkAsync(await http.GetAsync($"/api/v1/day-end/status?date={today}"))).GetProperty("closed").GetBoolean());
        Assert.Contains(today, (await OkAsync(await http.GetAsync("/api/v1/day-end/history"))).GetRawText());

        // The books day is reopened with a reason, and its status goes back to open.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/day-end/{dayEnd.GetProperty("id").GetGuid()}/reopen", new { reason = "Late receipt" }));
        Assert.False((await OkAsync(await http.GetAsync($"/api/v1/day-end/status?date={today}"))).GetProperty("closed").GetBoolean());
        }
        finally
        {
            // The branch's day reopens, so the till sells again today.
            await OkAsync(await http.PostAsJsonAsync($"/api/v1/pos/day-close/{runId}/reopen", new { reason = "Late receipt" }));
        }
        // Opening a shift on a fresh terminal after the branch day reopens shows the till can
        // trade again today.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/shifts/open", new { terminal = "TILL-D2", openingFloat = 0 }));
    }

    [Fact]
    public async Task Receipt_figures_payload_and_share_come_from_the_posted_sale()
    {
        var (http, itemCode) = await ReadyAsync();
        using var lease = http;
        var shiftId = await OpenShiftAsync(http, "TILL-P");
        // A single sale of three units gives a receipt with one line.
        var sale = await SellAsync(http, shiftId, itemCode, "P-1", 3);
        var docId = sale.GetProperty("docId").GetGuid();

        var figures = await OkAsync(await http.GetAsync($"/api/v1/docs/{docId}/print-figures"));
        Assert.Single(figures.GetProperty("lines").EnumerateArray());
        var payload = await OkAsync(await http.GetAsync($"/api/v1/docs/{docId}/print-payload"));
        Assert.Contains(sale.GetProperty("docNo").GetString()!, payload.GetRawText());
        var pdf = await http.GetAsync($"/api/v1/sharing/docs/{docId}/pdf");
        // The shared PDF is checked only by its content type.
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);

        // The number sent to the share route must appear both in the reply and in the sharing log
        // rows.
        var shared = await OkAsync(await http.PostAsJsonAsync($"/api/v1/sharing/docs/{docId}/whatsapp", new { to = "+971501234567" }));
        Assert.Contains("971501234567", shared.GetRawText());
        var logs = await OkAsync(await http.GetAsync("/api/v1/sharing/logs"));
        Assert.Contains("971501234567", logs.GetProperty("rows").GetRawText());

        // A reprint needs a reason and the terminal, and its reply carries the sale's docNo.
        var reprint = await OkAsync(await http.PostAsJsonAsync($"/api/v1/pos/receipts/{docId}/reprint", new { reason = "Customer copy", terminal = "TILL-P" }));
        Assert.Contains(sale.GetProperty("docNo").GetString()!, reprint.GetRawText());
        await OkAsync(await http.GetAsync($"/api/v1/pos/receipts/{docId}/share"));
        // With mail switched off in the sharing settings, the e-mail is logged as failed with the reason.
        await http.PostAsJsonAsync($"/api/v1/pos/receipts/{docId}/email", new { to = "buyer@example.test" });
        // The e-mail POST's own status is not checked. Only the FAILED log row and its reason
        // matter here.
        var failed = await OkAsync(await http.GetAsync("/api/v1/sharing/logs?status=FAILED"));
        Assert.Contains("SMTP is disabled", failed.GetProperty("rows").GetRawText());
    }

    [Fact]
    public async Task Counter_promotions_events_extras_and_tiles_work_against_the_item()
    {
        var (http, itemCode) = await ReadyAsync();
        using var lease = http;
        var customer = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/customers", new { name = "Walk-in Ahmed", phone = "0501112222" }));
        Assert.Contains("Walk-in Ahmed", customer.GetRawText());
        // The admin, who has a POS PIN, appears in the cashier list.
        Assert.Contains(EdgeFixture.AdminUser, (await OkAsync(await http.GetAsync("/api/v1/pos/cashiers"))).GetRawText());

        // Buy a mango, get a lime free: a lime rung up on two lines is free once, on the first.
        var lime = (await OkAsync(await http.PostAsJsonAsync("/api/v1/items",
            new { name = "Lime juice", baseUom = "PCS", vatCode = "SR5", groupCode = "DRINKS", minPrice = 10 }))).GetProperty("code").GetString()!;
        // A BOGO rule: buying one of the main item gets one lime juice.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/discount-rules", new
        {
            code = "LIMEFREE", name = "Lime on the house", ruleType = "BOGO", bogo = new { buyItem = itemCode, buyQty = 1, getItem = lime, getQty = 1 },
        }));
        var bogo = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/promotions/evaluate", new
        {
            lines = new[] { new { itemCode, qty = 1, rate = 10 }, new { itemCode = lime, qty = 1, rate = 10 }, new { itemCode = lime, qty = 1, rate = 10 } },
        }));
        // Indexes are zero-based positions in the lines array, where 0 is the main item and 1 and
        // 2 are the two lime lines. Only index 1 comes back.
        Assert.Equal([1], bogo.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("index").GetInt32()));

        // A plain 10 percent rule is added. It must show up both in the evaluation of two units
        // and in the list of promotions running now.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/discount-rules", new { code = "HAPPY", name = "Happy hour", ruleType = "PERCENT", value = 10 }));
        var eval = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/promotions/evaluate",
            new { lines = new[] { new { itemCode, qty = 2, rate = 10 } } }));
        Assert.Contains("HAPPY", eval.GetRawText());
        Assert.Contains("HAPPY", (await OkAsync(await http.GetAsync("/api/v1/pos/promotions/now"))).GetRawText());

        // The manager's approval for a LINE_VOID returns an approvalId, which the event below
        // carries.
        var approval = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/approvals",
            new { action = "LINE_VOID", managerUsername = EdgeFixture.AdminUser, managerPin = Pin, terminal = "TILL-E" }));
        // Events are posted in a batch, each with its own client event id.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/events", new
        {
            terminal = "TILL-E",
            events = new[] { new { clientEventId = Guid.NewGuid(), eventType = "LINE_VOID", itemCode, qty = 1, approvalId = approval.GetProperty("approvalId").GetGuid() } },
        }));
        Assert.Contains(itemCode, (await OkAsync(await http.GetAsync("/api/v1/pos/events"))).GetRawText());

        var serial = await OkAsync(await http.GetAsync($"/api/v1/pos/serials/check?itemCode={itemCode}&serial=SN-1"));
        // The serial check must answer with a JSON object. Its fields are not checked.
        Assert.Equal(JsonValueKind.Object, serial.ValueKind);
        // The salesman sales report for today is checked only for a success status.
        await OkAsync(await http.GetAsync($"/api/v1/reports/pos-sales-by-salesman?from={DateTime.Today:yyyy-MM-dd}&to={DateTime.Today:yyyy-MM-dd}"));

        var item = (await OkAsync(await http.GetAsync("/api/v1/items?q=Mango")))[0];
        var image = await OkAsync(await http.GetAsync($"/api/v1/pos/items/{item.GetProperty("id").GetGuid()}/image"));
        // No image was ever uploaded for the item, so its image field is null.
        Assert.Equal(JsonValueKind.Null, image.GetProperty("image").ValueKind);
        var data = await OkAsync(await http.PostAsJsonAsync("/api/v1/labels/item-data", new { codes = new[] { itemCode } }));
        // The label data for the item code gives its base unit, PCS.
        Assert.Equal("PCS", data.EnumerateArray().Single().GetProperty("unit").GetString());
    }
}
