/*
 * Tests the sales activity routes over HTTP with the shared fixture and the helpers from
 * ServiceContractHttpTests. The first test sets up a customer, a service item, a store and an
 * employee who acts as salesman. It then raises an enquiry, logs a visit against it and converts
 * it into a quotation, after which the enquiry list has to report that quotation. The second test
 * checks that a partial PUT on a visit changes only the fields it sends. The third test edits a
 * visit cycle and a monthly plan, reads the targets report, cancels a plan line and submits the
 * plan.
 */
using System.Net.Http.Json;
using Xunit;
using static Talroria.Edge.Tests.ContractJobs.ServiceContractHttpTests;

namespace Talroria.Edge.Tests.ContractJobs;

/// <summary>
/// The sales activity chain through the Edge's routes: a salesman takes a customer's enquiry, records a visit on it,
/// and raises a quotation from it; the enquiry list then shows it waiting on that quotation. A visit once made can be edited.
/// </summary>
public sealed class SalesActivityHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Enquiry_is_visited_and_quoted()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The shared helper supplies a customer and a service item, and the enquiry line
        // references that item by code.
        var (partyId, itemCode) = await CustomerAndServiceAsync(http);
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
        // Employees act as salesmen here, and the returned id is passed as salesmanId to the
        // enquiry and the visit.
        var salesman = await OkAsync(await http.PostAsJsonAsync("/api/v1/employees", new { code = "S01", name = "Sami Salesman" }));
        var salesmanId = salesman.GetProperty("id").GetGuid();

        var enquiry = await OkAsync(await http.PostAsJsonAsync("/api/v1/sales-activity/enquiries", new
        {
            partyId, salesmanId, sourceCode = "WALK_IN", description = "Quarterly pest control", priority = "HIGH",
            lines = new[] { new { description = "Pest control", qty = 4, itemCode } },
        }));
        var enquiryId = enquiry.GetProperty("id").GetGuid();
        // Linking the visit to the enquiry through enquiryId happens before the quotation is
        // raised.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/sales-activity/visits", new
        {
            salesmanId, partyId, enquiryId, visitDate = DateTime.Today.ToString("yyyy-MM-dd"), activityType = "VISIT",
            discussion = "Walked the site", outcome = "Quote wanted",
        }));
        // Posting with no body asks the server to build the quotation from the enquiry itself, and
        // the result is a document of type SQ.
        var quote = await OkAsync(await http.PostAsync($"/api/v1/sales-activity/enquiries/{enquiryId}/quotation", null));
        Assert.Equal("SQ", quote.GetProperty("docType").GetString());

        // Single() requires exactly one HIGH enquiry among those visible to this client, so any
        // extra HIGH enquiry would make the test throw.
        var listed = (await OkAsync(await http.GetAsync("/api/v1/sales-activity/enquiries?priority=HIGH"))).EnumerateArray().Single();
        Assert.Equal("QUOTATION_REQUESTED", listed.GetProperty("status").GetString());
        // The enquiry records the quotation's document number, so both values have to match.
        Assert.Equal(quote.GetProperty("docNo").GetString(), listed.GetProperty("quotationNo").GetString());
    }

    [Fact]
    public async Task Visit_is_edited_after_it_is_made()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var partyId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Marina Stores", kind = "CUSTOMER" }))).GetProperty("id").GetGuid();
        // Each test in this class registers its employee under its own code.
        var salesmanId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/employees", new { code = "S02", name = "Sara Salesman" }))).GetProperty("id").GetGuid();
        var visit = await OkAsync(await http.PostAsJsonAsync("/api/v1/sales-activity/visits", new
        {
            salesmanId, partyId, visitDate = DateTime.Today.ToString("yyyy-MM-dd"), checkInAccuracy = 12.5, outcome = "Quote wanted",
        }));
        var id = visit.GetProperty("id").GetGuid();
        // The PUT sends outcome alone, which makes it a partial update.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/sales-activity/visits/{id}", new { outcome = "only outcome" }));
        var read = (await OkAsync(await http.GetAsync($"/api/v1/sales-activity/visits/{id}"))).GetProperty("visit");
        // The tuple checks that the outcome changed while checkInAccuracy stayed at 12.5, so
        // fields missing from a PUT are kept, not cleared.
        Assert.Equal(("only outcome", 12.5m), (read.GetProperty("outcome").GetString(), read.GetProperty("checkInAccuracy").GetDecimal()));
    }

    [Fact]
    public async Task Cycle_and_plan_targets_are_edited_the_plan_submitted_and_its_line_cancelled()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var partyId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Cycle Stores", kind = "CUSTOMER" }))).GetProperty("id").GetGuid();
        var salesmanId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/employees", new { code = "S03", name = "Sami Salesman" }))).GetProperty("id").GetGuid();
        // The cycle repeats every 7 days on weekday 3, and the PUT that follows moves only the
        // weekday to 4.
        var cycle = await OkAsync(await http.PostAsJsonAsync("/api/v1/sales-activity/cycles", new { salesmanId, partyId, everyDays = 7, weekday = 3 }));
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/sales-activity/cycles/{cycle.GetProperty("id").GetGuid()}", new { weekday = 4 }));

        var planId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/sales-activity/plans",
            new { salesmanId, period = "2026-12", targetVisits = 20, targetSales = 5000.50 }))).GetProperty("id").GetGuid();
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/sales-activity/plans/{planId}", new { targetVisits = 25 }));
        // The targets report for the plan's period is checked only for a success status.
        await OkAsync(await http.GetAsync("/api/v1/sales-activity/reports/targets?period=2026-12"));
        var lineId = (await OkAsync(await http.PostAsJsonAsync($"/api/v1/sales-activity/plans/{planId}/lines",
            new { planDate = "2026-12-28", partyId, purposeCode = "COLLECTION" }))).GetProperty("id").GetGuid();
        // The line is cancelled while the plan is still unsubmitted, and the plan is submitted
        // after that.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/sales-activity/plan-lines/{lineId}/cancel", new { note = "Shop closed" }));
        await OkAsync(await http.PostAsync($"/api/v1/sales-activity/plans/{planId}/submit", null));
    }
}
