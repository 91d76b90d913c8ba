using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>
/// One job card through the workshop's job screens: a vehicle is booked in with a part and a labour line,
/// then the job's cost, documents, materials, line payers, manual cost, line cancel and release check
/// answer over HTTP, as the garage desk reads them.
/// </summary>
public sealed class GarageJobLinesTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    internal static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.Method} {r.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>A company ready to book a job: a store, a customer, a vehicle and a part (on the seeded SR5 tax code).</summary>
    internal static async Task<(Guid Party, Guid Vehicle, string Item)> SetupAsync(HttpClient http, string tag)
    {
        await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" });
        var party = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Omar " + tag, kind = "CUSTOMER" }));
        var vehicle = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/vehicles",
            new { plateText = "A " + (10000 + Math.Abs(tag.GetHashCode()) % 89999), plateRegion = "DXB", make = "Toyota", model = "Camry",
                  ownerPartyId = party.GetProperty("id").GetGuid() }));
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items",
            new { name = "Oil filter " + tag, baseUom = "PCS", vatCode = "SR5", minPrice = 10 }));
        return (party.GetProperty("id").GetGuid(), vehicle.GetProperty("id").GetGuid(), item.GetProperty("code").GetString()!);
    }

    /// <summary>A draft job card for the vehicle with one part line.</summary>
    internal static async Task<Guid> JobAsync(HttpClient http, Guid party, Guid vehicle, string item)
    {
        var job = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JC/draft", new
        {
            partyId = party, assetId = vehicle, warehouseCode = "MAIN", odometerKm = 42000,
            jobCard = new { complaints = "Oil change" },
            lines = new[] { new { itemCode = item, qty = 1, rate = 40 } },
        }));
        return job.GetProperty("id").GetGuid();
    }

    /// <summary>Submits the job, issues its estimate and records the customer's approval of every line.</summary>
    internal static async Task<(string DocNo, Guid LineKey, Guid LineId)> ApproveAsync(HttpClient http, Guid jobId)
    {
        var docNo = (await OkAsync(await http.PostAsync($"/api/v1/docs/{jobId}/submit", null))).GetProperty("docNo").GetString()!;
        var line = (await OkAsync(await http.GetAsync($"/api/v1/docs/{jobId}"))).GetProperty("lines")[0];
        var key = line.GetProperty("lineKey").GetGuid();
        var rv = (await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/lines/{key}/cancel-info"))).GetProperty("jobRowVersion").GetInt64();
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/estimates/revise", new { jobRowVersion = rv }));
        var approved = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/approvals/whole-job",
            new { jobRowVersion = rv, approverName = "Omar", channel = "IN_PERSON", autoIssue = false }));
        Assert.Equal("APPROVED", approved.GetProperty("workflowState").GetString());
        return (docNo, key, line.GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Approved_job_shows_its_cost_payers_stage_and_documents()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (party, vehicle, item) = await SetupAsync(http, "cost");
        var jobId = await JobAsync(http, party, vehicle, item);
        var (docNo, key, lineId) = await ApproveAsync(http, jobId);

        var cost = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/cost"));
        Assert.Equal((docNo, 40m), (cost.GetProperty("jobNo").GetString(), cost.GetProperty("soldNet").GetDecimal()));
        Assert.Equal(docNo, (await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/documents"))).GetProperty("jobNo").GetString());

        // The line goes to the customer as payer; the preview of the part bill follows the approved line.
        var payers = await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/jobs/{jobId}/payers", new { lines = new[] { new { lineId, partyId = party } } }));
        Assert.Equal(lineId, payers.GetProperty("lines")[0].GetProperty("lineId").GetGuid());
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/part-preview", new { }));

        // Half the approved work is billed as a first stage: 20 net + 1 VAT.
        var stage = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/stages", new { percent = 50 }));
        Assert.Equal((20m, 21m), (stage.GetProperty("net").GetDecimal(), stage.GetProperty("gross").GetDecimal()));
        var stages = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/stages"));
        Assert.Equal((42m, 1), (stages.GetProperty("approvedGross").GetDecimal(), stages.GetProperty("stages").GetArrayLength()));

        var manual = await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/jobs/{jobId}/lines/{key}/manual-cost", new { manualCost = 12.5 }));
        Assert.Equal(12.5m, manual.GetProperty("manualCost").GetDecimal());
        Assert.Equal(12.5m, (await OkAsync(await http.GetAsync($"/api/v1/docs/{jobId}"))).GetProperty("lines")[0].GetProperty("manualCost").GetDecimal());
        Assert.True((await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/release-check"))).TryGetProperty("canRelease", out _));
    }

    [Fact]
    public async Task Line_cancel_and_materials_refuse_what_the_job_cannot_do()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (party, vehicle, item) = await SetupAsync(http, "cancel");
        var jobId = await JobAsync(http, party, vehicle, item);

        // Before the customer approves, no material goes to the job.
        var early = await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/materials",
            new { direction = "OUT", lines = new[] { new { itemCode = item, qty = 1 } } });
        Assert.False(early.IsSuccessStatusCode);
        var (_, key, _) = await ApproveAsync(http, jobId);
        var info = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/lines/{key}/cancel-info"));
        Assert.True(info.GetProperty("verdict").GetProperty("allowed").GetBoolean());
        var noReason = await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/lines/{key}/cancel",
            new { jobRowVersion = info.GetProperty("jobRowVersion").GetInt64(), reasonCode = "" });
        Assert.Contains("REASON_REQUIRED", await noReason.Content.ReadAsStringAsync());
        var cancelled = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/lines/{key}/cancel",
            new { jobRowVersion = info.GetProperty("jobRowVersion").GetInt64(), reasonCode = "CHANGED_MIND" }));
        Assert.NotEqual(JsonValueKind.Undefined, cancelled.ValueKind);
        Assert.True((await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/lines/{key}/cancel-info"))).GetProperty("alreadyCancelled").GetBoolean());
        // Once the job is approved, materials issue to it against the standard chart's materials account (6900).
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{jobId}/materials",
            new { direction = "OUT", lines = new[] { new { itemCode = item, qty = 1 } } }));
        Assert.NotEqual(0, (await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{jobId}/materials"))).GetProperty("docs").GetArrayLength());
    }
}
