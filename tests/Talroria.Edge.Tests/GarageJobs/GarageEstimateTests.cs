/*
 * Drives the estimate side of a garage job over HTTP with a signed-in client. Each test starts
 * from its own job, made by JobAsync or posted as a job card draft. The text test edits and saves
 * the estimate text, issues a revision and reads that revision's changes. The proof test is
 * refused before anything is issued, then issues an estimate and asks for a proof verdict, a code
 * and an extra draft. The estimate-first test is refused while the setting is off, then turns the
 * setting on.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobSetup;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>The estimate side of an open job: its text, the proof an approval needs, a revision, estimate-first and the extra draft.</summary>
public sealed class GarageEstimateTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Estimate_text_is_saved_on_the_job_and_revised_estimate_lists_its_changes()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, _, _) = await JobAsync(fixture, http, "text");
        // The whole estimate-text body is parsed into a mutable JsonNode, so the PUT sends back
        // every field it was read with and changes only scopeOfWork.
        var text = JsonNode.Parse((await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/estimate-text"))).GetRawText())!;
        text["scopeOfWork"] = "Check and repair the engine noise.";
        Assert.True((await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/jobs/{job}/estimate-text", text))).GetProperty("saved").GetBoolean());
        Assert.Contains("Check and repair", (await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/estimate-text"))).GetRawText());

        // The approvals board supplies the job's current row version, which the revise call has to
        // carry.
        var board = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/approvals"));
        var revised = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/estimates/revise",
            new { jobRowVersion = board.GetProperty("jobRowVersion").GetInt64(), reason = "First issue" }));
        // Revising issues the estimate; this fresh job gives a count of one line needing approval.
        Assert.Equal(1, revised.GetProperty("needApprovalCount").GetInt32());
        // Estimate 0 is the first issued one, so its first change is expected to be of kind ADDED.
        var changes = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/estimates/0/changes"));
        Assert.Equal("ADDED", changes.GetProperty("changes")[0].GetProperty("kind").GetString());
    }

    [Fact]
    public async Task Approval_proof_follows_the_setting_and_a_code_is_issued()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (job, _, _) = await JobAsync(fixture, http, "proof");
        // Nothing issued yet: no code to send.
        var early = await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/approval-code", new { channel = "PHONE" });
        // Only the response body is searched for the code; the status code is not asserted.
        Assert.Contains("NOTHING_TO_APPROVE", await early.Content.ReadAsStringAsync());
        var settings = await OkAsync(await http.GetAsync("/api/v1/garage/settings/approval-proof"));
        // The seeded threshold of 500 is what the job's total of 105 is measured against below.
        Assert.Equal(500m, settings.GetProperty("threshold").GetDecimal());
        var board = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/approvals"));
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/estimates/revise",
            new { jobRowVersion = board.GetProperty("jobRowVersion").GetInt64(), reason = "First issue" }));
        var need = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/approval-proof?channel=PHONE"));
        Assert.Equal(105m, need.GetProperty("total").GetDecimal());
        // The total of 105 is under the 500 threshold, so a PHONE approval needs no proof.
        Assert.False(need.GetProperty("required").GetBoolean());
        var code = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/approval-code", new { channel = "PHONE" }));
        Assert.Equal(105m, code.GetProperty("total").GetDecimal());
        // The code's value cannot be known in advance, so only its length of four characters is
        // checked.
        Assert.Equal(4, code.GetProperty("code").GetString()!.Length);
        // An issued job takes its extra work on a draft of its own.
        Assert.True((await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/extra-draft", new { }))).GetProperty("created").GetBoolean());
    }

    [Fact]
    public async Task Estimate_first_is_refused_while_off_and_its_setting_turns_it_on()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        var customer = await CustomerAsync(http, "Customer first");
        var vehicle = await VehicleAsync(http, customer, "C 33333");
        var draft = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JC/draft", new
        {
            partyId = customer, assetId = vehicle, warehouseCode = "MAIN",
            lines = new[] { new { itemCode = "GAR-DIAG", description = "Diagnosis", qty = 1, rate = 80 } },
        }));
        var job = draft.GetProperty("id").GetGuid();
        // The job card is a plain draft posted to the docs endpoint, and estimate-first on it is
        // refused while the setting is off.
        var off = await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/estimate-first", new { });
        Assert.Contains("ESTIMATE_FIRST_OFF", await off.Content.ReadAsStringAsync());
        // The setting is written and then read back, so the test proves it is stored and not only
        // accepted.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/estimate-first-settings", new { enabled = true }));
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/garage/estimate-first-settings"))).GetProperty("enabled").GetBoolean());
        // Making the estimate needs a GARAGE_EST numbering series, which no seed or screen creates (README).
    }
}
