using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Data;
using Xunit;

namespace Talroria.Edge.Tests.GarageJobs1;

/// <summary>
/// The job-card setup the garage tests share: the chart slots an invoice posts to, the 5% SR tax code and the
/// HR/PCS units (then the garage seed, as the next start runs it, adds the garage items), a store, a customer,
/// a vehicle, and a submitted job card with one labour line.
/// </summary>
internal static class GarageJobSetup
{
    internal static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    internal static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.Method} {r.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : Json(text);
    }

    internal static async Task<Guid> CompanyAsync(EdgeFixture fixture)
    {
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        return await c.ExecuteScalarAsync<Guid>("SELECT id FROM company WHERE NOT is_deleted ORDER BY code LIMIT 1");
    }

    /// <summary>Company masters once per fixture (the tax code, units, seed, store, accounts).</summary>
    internal static async Task MastersAsync(EdgeFixture fixture, HttpClient http)
    {
        var ds = fixture.Services.GetRequiredService<NpgsqlDataSource>();
        await using var c = await ds.OpenConnectionAsync();
        if (await c.ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM item WHERE code = 'GAR-LABOUR')")) return;
        var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company WHERE NOT is_deleted ORDER BY code LIMIT 1");
        await c.ExecuteAsync("""
            INSERT INTO account (company_id, code, name, root, is_group, account_type, is_active)
            VALUES (@company, '6960', 'Cash short and over', 'EXPENSE', false, 'Expense', true),
                   (@company, '1100', 'Bank', 'ASSET', false, 'Bank', true),
                   (@company, '6500', 'Card fees', 'EXPENSE', false, 'Expense', true)
            """, new { company });
        foreach (var (code, type) in new[] { ("1110", "Cash"), ("4100", "Sales"), ("4110", "SalesReturns"), ("2310", "VatOutput"), ("4990", "RoundingDiff"), ("1130", "Receivable"), ("1200", "Inventory"), ("5100", "CostOfSales"), ("2150", "CustomerAdvance") })
            await c.ExecuteAsync("""
                INSERT INTO account (company_id, code, name, root, is_group, account_type, is_active)
                SELECT @company, @code, @type, 'X', false, @type, true
                WHERE NOT EXISTS (SELECT 1 FROM account WHERE company_id = @company AND account_type = @type AND NOT is_deleted)
                """, new { company, code, type });
        // The garage's own identity: a tax invoice needs the company's TRN (Settings > Company).
        await c.ExecuteAsync("UPDATE company SET trn = '100234567800003', name = 'Talroria Motors' WHERE id = @company", new { company });
        await OkAsync(await http.PostAsJsonAsync("/api/v1/tax-codes", new { code = "SR5", name = "Standard 5%", kind = "SR", rate = 5 }));
        foreach (var uom in new[] { "HR", "PCS" })
            await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/uom", new { code = uom, name = uom }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/job-centers", new { code = "WS", name = "Workshop" }));
        foreach (var docType in new[] { "SI", "SR" })
            await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/numbering", new { docType, prefix = docType + "-" }));
        // The garage seed runs at every start; the next start would add the items now that the tax code is there.
        await using var tx = await c.BeginTransactionAsync();
        await GarageSeeder.EnsureAsync(c, tx, company, null, CancellationToken.None);
        await tx.CommitAsync();
    }

    internal static async Task<Guid> CustomerAsync(HttpClient http, string name)
    {
        var party = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name, kind = "CUSTOMER", mobile = "0501234567" }));
        return party.GetProperty("id").GetGuid();
    }

    internal static async Task<Guid> VehicleAsync(HttpClient http, Guid owner, string plate)
    {
        var v = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/vehicles",
            new { plateText = plate, make = "Toyota", model = "Corolla", year = 2020, ownerPartyId = owner }));
        return v.GetProperty("id").GetGuid();
    }

    /// <summary>A submitted job card for a new customer and car, with one labour line of 100 + 5% VAT.</summary>
    internal static async Task<(Guid Job, Guid Customer, Guid Vehicle)> JobAsync(EdgeFixture fixture, HttpClient http, string tag)
    {
        await MastersAsync(fixture, http);
        var customer = await CustomerAsync(http, "Customer " + tag);
        var vehicle = await VehicleAsync(http, customer, "A " + (10000 + Math.Abs(tag.GetHashCode() % 89999)));
        var job = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JC/submit", new
        {
            partyId = customer, assetId = vehicle, warehouseCode = "MAIN", 
            jobCard = new { complaints = "Engine noise", odometerIn = 42000 },
            lines = new[] { new { itemCode = "GAR-LABOUR", description = "Engine check", qty = 1, rate = 100 } },
        }));
        return (job.GetProperty("docId").GetGuid(), customer, vehicle);
    }
}
