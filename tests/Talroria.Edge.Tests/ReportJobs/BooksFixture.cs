using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Talroria.Edge.Tests.ReportJobs;

/// <summary>
/// One started Edge with a small set of posted books, made over HTTP as the program's screens do:
/// a purchase of 10 juice at 6 (+5% VAT), a sale of 4 at 10 (+5% VAT = 42) to a customer, and a
/// receipt of 20 from that customer. The report tests read these figures back.
/// </summary>
public sealed class BooksFixture : IAsyncLifetime
{
    public EdgeFixture Edge { get; } = new();
    public HttpClient Http { get; private set; } = null!;
    public string Today { get; } = DateTime.Today.ToString("yyyy-MM-dd");
    public string ItemCode { get; private set; } = "";
    public string SaleNo { get; private set; } = "";
    public Guid SaleId { get; private set; }

    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    public static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : Json(text);
    }

    public async Task<JsonElement> GetAsync(string url) => await OkAsync(await Http.GetAsync("/api/v1/" + url));
    public async Task<JsonElement> PostAsync(string url, object body) => await OkAsync(await Http.PostAsJsonAsync("/api/v1/" + url, body));

    public async Task InitializeAsync()
    {
        await Edge.InitializeAsync();
        Http = await Edge.CreateSignedInClientAsync();
        // The books are dated by the server's day (UTC here), so the company's day is read in UTC too (Settings > Display).
        await OkAsync(await Http.PutAsJsonAsync("/api/v1/settings/display", new { timezone = "UTC" }));
        await using (var c = await Edge.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
        {
            var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
            // The company's tax number and emirate (Settings > Company), which a tax invoice needs.
            await c.ExecuteAsync("UPDATE company SET trn = '100234567800003', emirate_code = 'DU' WHERE id = @company", new { company });
        }
        await PostAsync("warehouses", new { code = "MAIN", name = "Main store" });
        var item = await PostAsync("items", new { name = "Mango juice", baseUom = "PCS", vatCode = "SR5" });
        ItemCode = item.GetProperty("code").GetString()!;
        await PostAsync("parties", new { code = "C001", name = "Noor Trading", kind = "CUSTOMER", creditDays = 30 });
        await PostAsync("parties", new { code = "S001", name = "Gulf Foods", kind = "SUPPLIER" });

        await PostAsync("docs/pi/submit", new
        {
            partyCode = "S001", warehouseCode = "MAIN", date = Today, supplierInvoiceNo = "GF-1",
            lines = new[] { new { itemCode = ItemCode, qty = 10, rate = 6 } },
        });
        var sale = await PostAsync("docs/si/submit", new
        {
            partyCode = "C001", warehouseCode = "MAIN", date = Today,
            lines = new[] { new { itemCode = ItemCode, qty = 4, rate = 10 } },
        });
        SaleNo = sale.GetProperty("docNo").GetString()!;
        SaleId = sale.GetProperty("docId").GetGuid();
        await PostAsync("docs/rv/submit", new { partyCode = "C001", amount = 20, mode = "CASH", date = Today });
    }

    public async Task DisposeAsync()
    {
        Http?.Dispose();
        await Edge.DisposeAsync();
    }
}
