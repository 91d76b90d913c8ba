using System.Net.Http.Json;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobLinesTests;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>
/// The workshop floor over HTTP: a technician is added, given the approved line and clocks on and off it;
/// the job's workshop view and the board show the work; the vehicle's reading is kept and the vehicle is
/// released to its owner on account (unbilled work holds it otherwise), after which the release register lists it.
/// </summary>
public sealed class GarageWorkshopFlowTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Technician_works_the_line_and_the_vehicle_is_released()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (party, vehicle, item) = await SetupAsync(http, "floor");
        var jobId = await JobAsync(http, party, vehicle, item);
        var (docNo, key, _) = await ApproveAsync(http, jobId);

        var tech = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/technicians/quick", new { name = "Sam Fixer", costRate = 30 }));
        var techId = tech.GetProperty("id").GetGuid();
        Assert.Contains("Sam Fixer", (await OkAsync(await http.GetAsync("/api/v1/garage/technicians"))).GetRawText());

        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/workshop/assign", new { lineKeys = new[] { key }, technicianIds = new[] { techId }, estHours = 1 }));
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/workshop/clock", new { action = "IN", technicianId = techId, lineKey = key }));
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/workshop/clock", new { action = "OUT", technicianId = techId, lineKey = key }));
        Assert.Contains(techId.ToString(), (await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/workshop"))).GetRawText());
        Assert.Contains(techId.ToString(), (await OkAsync(await http.GetAsync("/api/v1/garage/workshop/board"))).GetRawText());
        await OkAsync(await http.GetAsync("/api/v1/garage/workshop/timesheet"));
        var wrong = await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/workshop/clock", new { action = "NAP", technicianId = techId });
        Assert.Contains("CLOCK_ACTION_INVALID", await wrong.Content.ReadAsStringAsync());

        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/vehicles/{vehicle}/readings", new { value = 42150, note = "Front desk" }));
        Assert.Contains("42150", (await OkAsync(await http.GetAsync($"/api/v1/garage/vehicles/{vehicle}/readings"))).GetRawText());

        // Approved work not yet billed holds the car until a manager releases it on account.
        var check = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/release-check"));
        Assert.True(check.GetProperty("unbilledLineCount").GetInt32() > 0);
        var held = await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/release", new { releasedToName = "Omar" });
        Assert.False(held.IsSuccessStatusCode);
        var release = await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/release", new
        {
            releasedToName = "Omar", odometerOut = 42160, fuelLevelOut = "HALF",
            @override = true, overrideReasonCode = "CREDIT_ACCOUNT", overrideReason = "Owner pays on account",
        });
        await OkAsync(release);
        Assert.Contains(docNo, (await OkAsync(await http.GetAsync("/api/v1/garage/releases"))).GetRawText());
        await OkAsync(await http.GetAsync("/api/v1/garage/quick-invoices"));
        await OkAsync(await http.GetAsync("/api/v1/garage/reminders"));
    }
}
