/*
 * Drives the till routes for a fresh company through a signed-in client and the fixture's
 * services. The exchange test writes the manager's PIN hash straight into app_user with Dapper,
 * then makes a store, a POS-visible item group and an item. It opens a shift, sells two items, and
 * exchanges one for three. The exchange request is kept in one object so it can be posted again
 * with the same clientRef, and the retry must answer with the same return and sale. The printer
 * test saves a label profile that writes to a temporary file and checks the bytes sent. The last
 * test expects an exchange without clientRef to be refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Auth;
using Xunit;

namespace Talroria.Edge.Tests.Pos;

/// <summary>
/// The till through the Edge's routes: a fresh company is given a tax code, a store, an item group
/// and an item through the item screens, then a shift sells the item and exchanges part of it
/// (the return posts, then the new sale); a retried exchange posts nothing twice.
/// </summary>
public sealed class PosHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Clone gives a root element independent of the parsed document.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Fails with status, address and body on a non-success answer. Otherwise it parses the body.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return Json(text);
    }

    [Fact]
    public async Task Item_is_sold_at_the_till_and_part_of_it_exchanged()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The manager's till PIN, set before the till sells (the chart, tax code and series come with the install).
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await c.ExecuteAsync("UPDATE app_user SET pos_pin_hash = @h WHERE username = @u",
                new { h = PasswordHasher.Hash("2468", 1024, 1, 1), u = EdgeFixture.AdminUser });

        // The store, group and item are made through the item screens' routes.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
        // showInPos puts the group on the till.
        var group = await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/group", new { code = "DRINKS", name = "Drinks", showInPos = true }));
        Assert.Equal("Drinks", group.GetProperty("name").GetString());
        // minPrice 10 matches the rate of 10 used on every line below.
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items",
            new { name = "Mango juice", baseUom = "PCS", vatCode = "SR5", groupCode = "DRINKS", minPrice = 10 }));
        var itemCode = item.GetProperty("code").GetString();
        Assert.Equal("DRINKS", item.GetProperty("groupCode").GetString());
        // The list walks the group tree (the group-path and POS-visibility functions) for each item.
        var listed = (await OkAsync(await http.GetAsync("/api/v1/items?q=Mango"))).EnumerateArray().Single();
        Assert.Equal(itemCode, listed.GetProperty("code").GetString());

        // The shift opens on TILL-1 with a float of 100. Its id ties the sale and the exchange to
        // it.
        var shift = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/shifts/open", new { terminal = "TILL-1", openingFloat = 100 }));
        var shiftId = shift.GetProperty("shiftId").GetGuid();
        var sale = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/sales", new
        {
            shiftId, clientRef = "SALE-1",
            lines = new[] { new { itemCode, qty = 2, rate = 10 } },
            payments = new[] { new { mode = "CASH", amount = 21 } },
        }));
        // Two at 10 make 20 before tax. The grand total of 21 shows the item's tax code added 1,
        // and the cash payment matches it.
        Assert.Equal(21m, sale.GetProperty("grandTotal").GetDecimal());
        // The sale's posting must balance, with debits equal to credits.
        Assert.Equal(sale.GetProperty("totalDebit").GetDecimal(), sale.GetProperty("totalCredit").GetDecimal());

        // Returns one of the two sold, worth 10.5 with tax, and sells three, worth 31.5. The
        // manager's name and PIN 2468 match the hash written above.
        var exchange = new
        {
            shiftId, originalDocNo = sale.GetProperty("docNo").GetString(), clientRef = "EXCH-1",
            reasonCode = "SIZE", managerUsername = EdgeFixture.AdminUser, managerPin = "2468",
            returnLines = new[] { new { itemCode, qty = 1, rate = 10 } },
            returnPayments = new[] { new { mode = "CASH", amount = 10.5 } },
            newLines = new[] { new { itemCode, qty = 3, rate = 10 } },
            salePayments = new[] { new { mode = "CASH", amount = 31.5 } },
        };
        var done = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/exchanges", exchange));
        Assert.Equal(10.5m, done.GetProperty("return").GetProperty("grandTotal").GetDecimal());
        Assert.Equal(31.5m, done.GetProperty("sale").GetProperty("grandTotal").GetDecimal());
        // Net is the new sale less the return: 31.5 minus 10.5 gives 21. Here the customer owes
        // that 21, and the settlement reads COLLECT.
        Assert.Equal(21m, done.GetProperty("net").GetDecimal());
        Assert.Equal("COLLECT", done.GetProperty("settlement").GetString());

        // The new receipt names the return it was exchanged against.
        var newNo = done.GetProperty("sale").GetProperty("docNo").GetString();
        var receipt = await OkAsync(await http.GetAsync($"/api/v1/pos/receipts/lookup?docNo={newNo}"));
        Assert.Contains(done.GetProperty("return").GetProperty("docNo").GetString()!, receipt.GetRawText());

        // A retry of the same exchange answers with the same two documents.
        var again = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/exchanges", exchange));
        // The retry carries the same clientRef and must give back the same return document number.
        Assert.Equal(done.GetProperty("return").GetProperty("docNo").GetString(), again.GetProperty("return").GetProperty("docNo").GetString());
        Assert.Equal(newNo, again.GetProperty("sale").GetProperty("docNo").GetString());
    }

    [Fact]
    public async Task Label_printer_is_saved_and_its_test_label_goes_to_the_printer()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // A unique temporary path, so each run writes its own file.
        var file = Path.Combine(Path.GetTempPath(), "talroria-pos-" + Guid.NewGuid().ToString("N") + ".prn");
        var profile = new
        {
            id = "LBL", name = "Shelf labels", type = "TSPL", connection = "FILE", filePath = file,
            labelWidthMm = 50, labelHeightMm = 30, use = "LABEL",
        };
        // The default label id must name one of the saved profiles.
        var saved = await OkAsync(await http.PutAsJsonAsync("/api/v1/printers", new { profiles = new[] { profile }, defaultLabelId = "LBL" }));
        Assert.Equal("Shelf labels", saved.GetProperty("profiles")[0].GetProperty("name").GetString());
        Assert.Equal("LBL", (await OkAsync(await http.GetAsync("/api/v1/printers"))).GetProperty("defaultLabelId").GetString());

        // send=true prints the test label through the profile's FILE connection into the temp
        // file.
        var sent = await OkAsync(await http.PostAsJsonAsync("/api/v1/printers/test", new { profile, send = true }));
        Assert.True(sent.GetProperty("sent").GetBoolean());
        Assert.Equal(1, sent.GetProperty("preview").GetProperty("pages").GetArrayLength());
        var bytes = await File.ReadAllBytesAsync(file);
        // The TSPL output must open with the label size taken from the profile's 50 by 30 mm.
        Assert.StartsWith("SIZE 50 mm,30 mm", System.Text.Encoding.ASCII.GetString(bytes));
        // Removes the temp file once its bytes have been checked.
        File.Delete(file);

        // NONE names no saved profile, so the save must be refused with 422.
        var refused = await http.PutAsJsonAsync("/api/v1/printers", new { profiles = new[] { profile }, defaultLabelId = "NONE" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
    }

    [Fact]
    public async Task Exchange_without_a_client_reference_is_refused_before_anything_posts()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Every other field is present and the shift id is random. Only clientRef is missing.
        var r = await http.PostAsJsonAsync("/api/v1/pos/exchanges", new
        {
            shiftId = Guid.NewGuid(), originalDocNo = "POS-1", reasonCode = "SIZE", managerUsername = "m", managerPin = "1",
            returnLines = new[] { new { itemCode = "X", qty = 1 } }, newLines = new[] { new { itemCode = "X", qty = 1 } },
            returnPayments = new[] { new { mode = "CASH", amount = 1 } }, salePayments = new[] { new { mode = "CASH", amount = 1 } },
        });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, r.StatusCode);
        // The refusal body must name clientRef.
        Assert.Contains("clientRef", await r.Content.ReadAsStringAsync());
    }
}
