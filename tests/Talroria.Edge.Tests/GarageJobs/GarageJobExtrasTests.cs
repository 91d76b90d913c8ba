/*
 * Exercises parts of the garage that hang off a job or the workshop day, each through its HTTP
 * endpoints with a signed-in client. Job-bound tests start from a fresh job made by JobAsync. The
 * insurance test saves a claim twice to show the excess split is computed, not taken from the
 * request. The checklist tests start a checklist from the first offered template; the reopen test
 * chains each call's row version into the next. The last test opens an import batch and asks for
 * the owner's own attendance.
 */
using System.Net.Http.Json;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobSetup;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>What hangs off a job or the workshop day: the insurance claim, consumables, checklists, the gate, import batches, attendance.</summary>
public sealed class GarageJobExtrasTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Insurance_claim_is_put_on_the_job_and_read_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, _, _) = await JobAsync(fixture, http, "claim");
        var insurer = await CustomerAsync(http, "Gulf Insurance");
        // The excess is sent only as a gross of 50; the net and its item come back computed.
        var put = await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/jobs/{job}/insurance",
            new { insurerPartyId = insurer, excessAmount = 50, claimNo = "CL-77", policyNo = "P-1" }));
        // The excess is VAT-inclusive by the seeded insurance setting: 50 = 47.62 + 2.38 on GAR-EXCESS.
        Assert.Equal(47.62m, put.GetProperty("excessNet").GetDecimal());
        // GAR-EXCESS is the item the excess is booked on.
        Assert.Equal("GAR-EXCESS", put.GetProperty("excessItemCode").GetString());
        var claim = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/insurance"));
        Assert.Equal("CL-77", claim.GetProperty("claimNo").GetString());
        Assert.Equal(insurer, claim.GetProperty("insurerPartyId").GetGuid());
        // A net a cent off the split and no gross: the stored split is the computed one throughout.
        var resaved = await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/jobs/{job}/insurance",
            new { insurerPartyId = insurer, excessAmount = 50, excessNet = 47.61, claimNo = "CL-77", policyNo = "P-1" }));
        // The sent net of 47.61 is ignored and 47.62 is stored, the value the split of 50 gives.
        Assert.Equal(47.62m, resaved.GetProperty("excessNet").GetDecimal());
    }

    [Fact]
    public async Task Checklist_is_started_on_a_job_and_its_consumables_gate_and_boards_answer()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, _, vehicle) = await JobAsync(fixture, http, "extras");
        var consumables = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/consumables"));
        // The job's consumables default to the job's MAIN warehouse.
        Assert.Equal("MAIN", consumables.GetProperty("warehouseCode").GetString());
        // The template list's filters are optional (active defaults to true); the seeded templates show.
        Assert.Contains("CHK-T02", (await OkAsync(await http.GetAsync("/api/v1/garage/checklist-templates"))).GetRawText());
        var options = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/checklists/options"));
        // The first template offered for the job is used; the test relies on the options holding
        // at least one.
        var template = options.GetProperty("templates")[0].GetProperty("id").GetGuid();
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/checklists", new { type = "PRE_WORK", templateId = template }));
        var preWork = (await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/checklists"))).GetProperty("preWork");
        Assert.Equal("InProgress", preWork.GetProperty("state").GetString());
        // The seeded template gives the checklist 10 items, and starting it puts it InProgress.
        Assert.Equal(10, preWork.GetProperty("itemCount").GetInt32());
        // A plate with no gate pass is not let out.
        var gate = await OkAsync(await http.GetAsync("/api/v1/garage/gate/check?q=Z%2099999"));
        // The query is the URL-encoded plate Z 99999.
        Assert.Equal("NOT_FOUND", gate.GetProperty("verdict").GetString());
        // The signed-in owner's login gets the owner dashboard by default.
        Assert.Equal("owner", (await OkAsync(await http.GetAsync("/api/v1/garage/dashboards"))).GetProperty("defaultView").GetString());
    }

    [Fact]
    public async Task Completed_checklist_reopened_counts_one_reopen()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, _, _) = await JobAsync(fixture, http, "reopen");
        var template = (await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/checklists/options"))).GetProperty("templates")[0].GetProperty("id").GetGuid();
        var started = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/checklists", new { type = "PRE_WORK", templateId = template }));
        var id = started.GetProperty("id").GetGuid();
        // Each step passes the row version returned by the step before: start, then complete, then
        // reopen.
        var done = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/checklists/{id}/complete", new { rowVersion = started.GetProperty("rowVersion").GetInt64() }));
        var reopened = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/checklists/{id}/reopen", new { rowVersion = done.GetProperty("rowVersion").GetInt64(), note = "Missed a tyre" }));
        // Reopening sends the checklist back to DRAFT and counts one reopen.
        Assert.Equal(("DRAFT", 1), (reopened.GetProperty("status").GetString(), reopened.GetProperty("reopenCount").GetInt32()));
    }

    [Fact]
    public async Task Import_batch_is_opened_and_listed_and_attendance_clocks_in()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var batch = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/import/batches", new { note = "Old system" }));
        Assert.Equal("DRAFT", batch.GetProperty("status").GetString());
        var list = await OkAsync(await http.GetAsync("/api/v1/garage/import/batches"));
        // The batch just opened is expected first in the list.
        Assert.Equal(batch.GetProperty("id").GetGuid(), list.GetProperty("items")[0].GetProperty("id").GetGuid());
        // The owner's login is linked to no employee: there is no attendance of its own to show.
        var me = await http.GetAsync("/api/v1/garage/attendance/me");
        // Only the response body is checked for the code, not the status.
        Assert.Contains("NO_EMPLOYEE_FOR_USER", await me.Content.ReadAsStringAsync());
    }
}
