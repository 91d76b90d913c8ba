/*
 * Walks one vehicle through the front-desk reads after its job card is submitted: search, lookup,
 * typeahead, file, full history and print must each mention the job, the vehicle or the customer.
 * The second half edits the database directly to give the part a service interval and to tie a
 * quick invoice to the car. It then checks the next-service suggestion and that visit's cost and
 * profit. The papers test uploads a vehicle document and sets the owner's IDs, reading each back
 * and through the expiring lists.
 */
using System.Net.Http.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobLinesTests;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>
/// A booked-in vehicle as the front desk finds it again: search, lookup and typeahead find it, its
/// file and full history show the job, its papers and the owner's IDs are kept, the next service is
/// suggested and the job card prints.
/// </summary>
public sealed class GarageVehicleFileTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Vehicle_is_found_and_its_file_shows_the_job()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (party, vehicle, item) = await SetupAsync(http, "file");
        var jobId = await JobAsync(http, party, vehicle, item);
        await OkAsync(await http.PostAsync($"/api/v1/docs/{jobId}/submit", null));

        // These three lookups rely on "Omar" matching the customer or vehicle that SetupAsync
        // created.
        Assert.Contains(jobId.ToString(), (await OkAsync(await http.GetAsync("/api/v1/garage/search?q=Omar"))).GetRawText());
        Assert.Contains(vehicle.ToString(), (await OkAsync(await http.GetAsync("/api/v1/garage/lookup?q=Omar"))).GetRawText());
        Assert.Contains(party.ToString(), (await OkAsync(await http.GetAsync("/api/v1/garage/typeahead?field=customer&q=Omar"))).GetRawText());
        Assert.Contains(jobId.ToString(), (await OkAsync(await http.GetAsync($"/api/v1/garage/vehicles/{vehicle}/file"))).GetRawText());
        Assert.Contains(jobId.ToString(), (await OkAsync(await http.GetAsync($"/api/v1/garage/vehicles/{vehicle}/history/full"))).GetRawText());
        Assert.Contains("JC", (await OkAsync(await http.GetAsync($"/api/v1/garage/print/doc/{jobId}"))).GetRawText());

        // The part carries its service interval (the item's garage tab keeps it in item.extra).
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await c.ExecuteAsync("""UPDATE item SET extra = COALESCE(extra, '{}'::jsonb) || '{"garage":{"nextServiceKm":10000,"nextServiceMonths":6}}'::jsonb WHERE code = @item""", new { item });
        var next = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/next-service/suggest",
            new { date = "2026-01-10", odometerKm = 42000, itemCodes = new[] { item } }));
        // 2026-01-10 plus 6 months gives 2026-07-10, and 42000 km plus 10000 gives 52000.
        Assert.Equal(("2026-07-10", 52000m), (next.GetProperty("date").GetString(), next.GetProperty("km").GetDecimal()));
        await OkAsync(await http.GetAsync("/api/v1/garage/reminders"));

        // A quick invoice booked against the car with the part on two lines: its stock cost (2 + 2 at 4) counts once.
        var itemId = (await OkAsync(await http.GetAsync($"/api/v1/items?q={item}")))[0].GetProperty("id").GetGuid();
        // Ten units at 4 are dated 1 January of the current year, so the stock is on hand before
        // the invoice below draws on it.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/items/{itemId}/opening-stock",
            new { rows = new[] { new { warehouseCode = "MAIN", qty = 10, rate = 4 } }, asOf = $"{DateTime.Today.Year}-01-01" }));
        await using var db = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // No WHERE clause here, so every company row gets the TRN that a tax invoice needs.
        await db.ExecuteAsync("UPDATE company SET trn = '100234567800003'");
        var quick = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyId = party, warehouseCode = "MAIN", quickInvoice = true,
            lines = new[] { new { itemCode = item, qty = 2, rate = 40 }, new { itemCode = item, qty = 2, rate = 40 } },
        }));
        // The invoice is tied to the car by writing garage_vehicle_id directly, so it shows as a
        // visit in the vehicle file.
        await db.ExecuteAsync("UPDATE doc SET garage_vehicle_id = @vehicle WHERE id = @id", new { vehicle, id = quick.GetProperty("docId").GetGuid() });
        var file = await OkAsync(await http.GetAsync($"/api/v1/garage/vehicles/{vehicle}/file"));
        // Single fails unless exactly one visit carries the invoice's id.
        var visit = file.GetProperty("visits").EnumerateArray().Single(v => v.GetProperty("visitId").GetGuid() == quick.GetProperty("docId").GetGuid());
        // Two lines of 2 at a stock cost of 4 give a cost of 8 + 8 = 16, not a doubled 32. Sales
        // are 2 × 40 twice, or 160, and 160 − 16 gives a profit of 144.
        Assert.Equal((16m, 144m), (visit.GetProperty("cost").GetDecimal(), visit.GetProperty("profit").GetDecimal()));
    }

    [Fact]
    public async Task Vehicle_papers_and_owner_ids_are_kept()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (party, vehicle, _) = await SetupAsync(http, "papers");
        // A one-pixel PNG stands for the scanned card.
        const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        // The expiry is set 10 days ahead, and the expiring list read next is expected to include
        // it.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/owner-docs/vehicle/{vehicle}",
            new { docType = "MULKIYA", filename = "mulkiya.png", base64 = png, docNo = "M-77", expiresOn = DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd") }));
        Assert.Contains("M-77", (await OkAsync(await http.GetAsync($"/api/v1/garage/owner-docs/vehicle/{vehicle}"))).GetRawText());
        Assert.Contains("M-77", (await OkAsync(await http.GetAsync("/api/v1/garage/owner-documents/expiring"))).GetRawText());

        await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/party-ids/{party}", new
        {
            drivingLicenceNo = "DL-5521", drivingLicenceExpiry = DateTime.UtcNow.AddDays(20).ToString("yyyy-MM-dd"),
            nationality = "AE", claimsContactWhatsapp = false,
        }));
        // The party IDs are read back only by their driving licence number.
        Assert.Contains("DL-5521", (await OkAsync(await http.GetAsync($"/api/v1/garage/party-ids/{party}"))).GetRawText());
        // The party expiring list is only required to answer with success; its content is not
        // checked.
        await OkAsync(await http.GetAsync("/api/v1/garage/party-documents/expiring"));
    }
}
