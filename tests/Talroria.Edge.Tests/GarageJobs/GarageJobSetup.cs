using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>
/// The job-card setup the garage tests share: on the fresh install's chart, SR5 tax code and garage items,
/// the company's TRN, a store, a customer, a vehicle, and a submitted job card with one labour line.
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

    /// <summary>Company masters once per fixture: what the owner enters (the TRN, a store, a job centre);
    /// the chart, the SR5 tax code, units, series and the garage items come with a fresh install.</summary>
    internal static async Task MastersAsync(EdgeFixture fixture, HttpClient http)
    {
        var ds = fixture.Services.GetRequiredService<NpgsqlDataSource>();
        await using var c = await ds.OpenConnectionAsync();
        if (await c.ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM job_center WHERE code = 'WS' AND NOT is_deleted)")) return;
        var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company WHERE NOT is_deleted ORDER BY code LIMIT 1");
        // The garage's own identity: a tax invoice needs the company's TRN (Settings > Company).
        await c.ExecuteAsync("UPDATE company SET trn = '100234567800003', name = 'Talroria Motors' WHERE id = @company", new { company });
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/job-centers", new { code = "WS", name = "Workshop" }));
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
