/*
 * Sets up trading masters through the item, party, warehouse and price-list routes with a
 * signed-in client. ItemAsync is the shared step: it makes sure tax code SR5 exists, then creates
 * an item without a code and returns the id and code the server assigned. The item test hangs a
 * supplier card, sales limits and a generated PNG picture off that id, while the price-list test
 * quotes the code. Each of those two tests, and the branch test, also checks one refusal: a
 * duplicate rack, or commission limits given two ways.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;
using Xunit;

namespace Talroria.Edge.Tests.Masters;

/// <summary>
/// The trading masters through the Edge's routes: a branch with a racked store, a supplier, an item
/// with its supplier card, limits and picture, and a price list quoting the item.
/// </summary>
public sealed class TradingMastersHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Fails with status, address and body on a non-success answer. Otherwise it returns the JSON
    /// root cloned from its document.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>A tax code and an item, as the item screen creates them; the item's id and code.</summary>
    private static async Task<(Guid Id, string Code)> ItemAsync(HttpClient http, string name)
    {
        var codes = await OkAsync(await http.GetAsync("/api/v1/tax-codes"));
        // SR5 is created only when the list lacks it, because every call to this helper needs it
        // and the tests share one fixture.
        if (!codes.EnumerateArray().Any(c => c.GetProperty("code").GetString() == "SR5"))
            await OkAsync(await http.PostAsJsonAsync("/api/v1/tax-codes", new { code = "SR5", name = "Standard 5%", kind = "SR", rate = 5 }));
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name, baseUom = "PCS", vatCode = "SR5" }));
        return (item.GetProperty("id").GetGuid(), item.GetProperty("code").GetString()!);
    }

    [Fact]
    public async Task Branch_store_and_rack_are_set_up_and_listed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/branches", new { code = "DXB", name = "Dubai branch" }));
        // rackEnabled lets the store take the rack added next.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "DXB-WH", name = "Dubai store", branchCode = "DXB", rackEnabled = true }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses/racks", new { warehouseCode = "DXB-WH", code = "A-01" }));
        var text = (await OkAsync(await http.GetAsync("/api/v1/warehouses"))).GetRawText();
        Assert.Contains("DXB-WH", text);
        Assert.Contains("A-01", text);
        // The same rack code in the same store a second time must be refused.
        var again = await http.PostAsJsonAsync("/api/v1/warehouses/racks", new { warehouseCode = "DXB-WH", code = "A-01" });
        Assert.False(again.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Item_gets_its_supplier_card_limits_and_picture()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var supplier = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Gulf Oils", kind = "SUPPLIER", type = "CREDIT", creditDays = 30 }));
        var partyCode = supplier.GetProperty("code").GetString();
        var parties = await OkAsync(await http.GetAsync("/api/v1/parties?q=Gulf"));
        Assert.Contains(partyCode!, parties.GetRawText());
        // Only the item's id is needed here.
        var (id, _) = await ItemAsync(http, "Engine oil 5W30");

        // The card names the supplier by the code the server gave it above.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/items/{id}/suppliers",
            new { suppliers = new[] { new { partyCode, supplierItemCode = "GO-530", price = 42.5, isPreferred = true } } }));
        var card = (await OkAsync(await http.GetAsync($"/api/v1/items/{id}/suppliers"))).GetProperty("suppliers").EnumerateArray().Single();
        Assert.Equal(42.5m, card.GetProperty("price").GetDecimal());

        await OkAsync(await http.PutAsJsonAsync($"/api/v1/items/{id}/limits", new { maxDiscountPct = 10, minSellingPrice = 50 }));
        Assert.Equal(10m, (await OkAsync(await http.GetAsync($"/api/v1/items/{id}/limits"))).GetProperty("maxDiscountPct").GetDecimal());
        // Giving both a percentage and an amount cap for commission must be refused with 422.
        var both = await http.PutAsJsonAsync($"/api/v1/items/{id}/limits", new { maxCommissionPct = 5, maxCommissionAmount = 2 });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, both.StatusCode);

        // A 40 by 20 orange bitmap, encoded to PNG and sent as base64.
        using var bmp = new SKBitmap(40, 20);
        bmp.Erase(SKColors.Orange);
        using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/items/{id}/images", new { data = Convert.ToBase64String(png.ToArray()) }));
        var pics = await OkAsync(await http.GetAsync($"/api/v1/items/{id}/images"));
        // The only picture sits at position 0.
        Assert.Equal(0, pics.EnumerateArray().Single().GetProperty("position").GetInt32());
        var whole = (await OkAsync(await http.GetAsync($"/api/v1/items/{id}/images?full=true"))).EnumerateArray().Single();
        // With full=true each picture carries its base64 data, whose decoded length must equal its
        // bytes count.
        Assert.Equal(whole.GetProperty("bytes").GetInt32(), Convert.FromBase64String(whole.GetProperty("full").GetString()!).Length);
        // The thumbnail lookup by id must name the item.
        Assert.Contains(id.ToString(), (await OkAsync(await http.GetAsync($"/api/v1/items/thumbs?ids={id}"))).GetRawText());
    }

    [Fact]
    public async Task Price_list_quotes_an_item_rate()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (_, code) = await ItemAsync(http, "Air filter");
        await OkAsync(await http.PostAsJsonAsync("/api/v1/price-lists", new { code = "WHOLESALE", name = "Wholesale" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/price-lists/rates", new { priceListCode = "WHOLESALE", itemCode = code, rate = 18.75, minQty = 10 }));
        var all = await OkAsync(await http.GetAsync("/api/v1/price-lists"));
        // One rate has been added, so the list's rateCount must be 1.
        Assert.Equal(1, all.GetProperty("priceLists").EnumerateArray().Single(l => l.GetProperty("code").GetString() == "WHOLESALE").GetProperty("rateCount").GetInt32());
        var rate = all.GetProperty("rates").EnumerateArray().Single(r => r.GetProperty("itemCode").GetString() == code);
        Assert.Equal(18.75m, rate.GetProperty("rate").GetDecimal());
    }
}
