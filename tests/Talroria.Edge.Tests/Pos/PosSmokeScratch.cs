using System.Net.Http.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using Xunit.Abstractions;

namespace Talroria.Edge.Tests.Pos;

public sealed class PosSmokeScratch(EdgeFixture fixture, ITestOutputHelper output) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Smoke()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
        {
            var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
            foreach (var (code, type) in new[] { ("1110", "Cash"), ("4100", "Sales"), ("2310", "VatOutput"), ("4990", "RoundingDiff"), ("1130", "Receivable"), ("1200", "Inventory"), ("5100", "CostOfSales"), ("6900", "CashShortage"), ("7900", "CashOverage") })
                await c.ExecuteAsync("INSERT INTO account (company_id, code, name, root, is_group, account_type, is_active) VALUES (@company, @code, @type, 'X', false, @type, true)", new { company, code, type });
        }
        async Task<string> Show(string what, HttpResponseMessage r) { var t = await r.Content.ReadAsStringAsync(); output.WriteLine($"{what}: {(int)r.StatusCode} {t[..Math.Min(500, t.Length)]}"); return t; }
        await Show("tax", await http.PostAsJsonAsync("/api/v1/tax-codes", new { code = "SR5", name = "Standard 5%", kind = "SR", rate = 5 }));
        await Show("wh", await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
        await Show("num", await http.PostAsJsonAsync("/api/v1/settings/numbering", new { docType = "POS", prefix = "POS-" }));
        var item = System.Text.Json.JsonDocument.Parse(await Show("item", await http.PostAsJsonAsync("/api/v1/items", new { name = "Tea", baseUom = "PCS", vatCode = "SR5", groupCode = "GRP-X", minPrice = 10 }))).RootElement.GetProperty("code").GetString();
        var shiftId = System.Text.Json.JsonDocument.Parse(await Show("shift", await http.PostAsJsonAsync("/api/v1/pos/shifts/open", new { terminal = "T9", openingFloat = 100 }))).RootElement.GetProperty("shiftId").GetGuid();
        await Show("sale", await http.PostAsJsonAsync("/api/v1/pos/sales", new { shiftId, lines = new[] { new { itemCode = item, qty = 2, rate = 10 } }, payments = new[] { new { mode = "CASH", amount = 21 } }, clientRef = "S-9" }));
        await Show("x", await http.GetAsync($"/api/v1/pos/shifts/{shiftId}/x"));
        await Show("close", await http.PostAsJsonAsync($"/api/v1/pos/shifts/{shiftId}/close", new { countedCash = 120 }));
        await Show("z", await http.GetAsync($"/api/v1/pos/shifts/{shiftId}/z"));
        await Show("dayclose", await http.PostAsJsonAsync("/api/v1/pos/day-close/run", new { date = DateTime.UtcNow.ToString("yyyy-MM-dd"), cashCounted = 120 }));
        await Show("rule", await http.PostAsJsonAsync("/api/v1/discount-rules", new { code = "TEN", name = "Ten off", ruleType = "PERCENT", value = 10 }));
        await Show("validate", await http.PostAsJsonAsync("/api/v1/templates/validate", new { kind = "DOCUMENT", docType = "SI", layout = new { bands = Array.Empty<object>() } }));
    }
}
