/*
 * Tests service contracts over HTTP and also hosts the helpers that the other contract-job test
 * classes import. OkAsync fails the test on a non-success status and otherwise returns the parsed
 * body. CustomerAndServiceAsync creates the party and service item that a contract needs.
 * PerVisitContractAsync builds an activated per-visit contract that starts in the previous month.
 * The tests cover activating a daily contract, completing today's visit, billing it, and showing
 * it on the board and calendar. They also cover refusing completion while checklist items are
 * undone, saving an attachment and a visit with client UUIDs, and a late billing run whose invoice
 * takes the asOf date.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.ContractJobs;

/// <summary>
/// A service contract through the Edge's routes: drafted for a customer with one daily service line, activated (its
/// visits are scheduled), today's visit completed, then billed into a draft invoice; the board and the calendar show it.
/// </summary>
public sealed class ServiceContractHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Reads the body before asserting, so that a failure message carries the status code, the
    /// request URI and the server's text.
    /// </summary>
    internal static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        // An empty body yields a default JsonElement. Clone detaches the element from its parsed
        // JsonDocument so that callers can keep reading it.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>A customer and a service item (on the seeded SR5 tax code): what a contract needs before it is drafted.</summary>
    internal static async Task<(Guid PartyId, string ItemCode)> CustomerAndServiceAsync(HttpClient http)
    {
        // Every call creates another party with the same name, so callers rely on the returned id
        // rather than on the name.
        var party = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Harbour Towers", kind = "CUSTOMER" }));
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items",
            new { name = "Pest control visit", baseUom = "NOS", vatCode = "SR5", itemType = "SERVICE", salesRate = 100 }));
        // The item code is generated by the server, so it is read back from the response.
        return (party.GetProperty("id").GetGuid(), item.GetProperty("code").GetString()!);
    }

    [Fact]
    public async Task Contract_is_activated_its_visit_completed_and_billed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (partyId, itemCode) = await CustomerAndServiceAsync(http);
        // The contract starts today, which puts the first daily visit in the today-to-today window
        // queried below.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var created = await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/contracts", new
        {
            partyId, title = "Monthly pest control", startDate = today, endDate = DateTime.Today.AddMonths(6).ToString("yyyy-MM-dd"),
            billingFrequency = "MONTHLY", billingTiming = "ADVANCE", billingBasis = "FIXED",
            services = new[] { new { itemCode, description = "Pest control", freqKind = "DAILY", intervalN = 1, visitTime = "09:00", monthlyFee = 600, checklist = new[] { "Spray" } } },
        }));
        var id = created.GetProperty("id").GetGuid();
        var active = await OkAsync(await http.PostAsync($"/api/v1/service-contracts/contracts/{id}/activate", null));
        Assert.Equal("ACTIVE", active.GetProperty("status").GetString());
        // Activation reports how many visits it scheduled, and at least one is needed so that one
        // can be completed.
        Assert.True(active.GetProperty("visitsCreated").GetInt32() > 0);

        var visits = await OkAsync(await http.GetAsync($"/api/v1/service-contracts/visits?contractId={id}&from={today}&to={today}"));
        // The visit list is accepted either as a bare array or as an object with a visits
        // property, and the first visit is used.
        var visit = (visits.ValueKind == JsonValueKind.Array ? visits : visits.GetProperty("visits")).EnumerateArray().First();
        var visitId = visit.GetProperty("id").GetGuid();
        var done = await OkAsync(await http.PostAsJsonAsync($"/api/v1/service-contracts/visits/{visitId}/complete", new
        {
            checklist = new[] { new { text = "Spray", done = true } }, remarks = "All rooms", signedBy = "Site manager", rating = 5,
        }));
        var shown = await OkAsync(await http.GetAsync($"/api/v1/service-contracts/visits/{visitId}"));
        // The visit is read back separately to confirm that completing it stored status DONE.
        Assert.Equal("DONE", shown.GetProperty("status").GetString());

        var billed = await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/billing/generate", new { contractId = id }));
        // Billing this contract has to create exactly one invoice, and on failure the raw response
        // is shown as the message.
        Assert.True(billed.GetProperty("created").GetInt32() == 1, billed.GetRawText());

        var board = await OkAsync(await http.GetAsync("/api/v1/service-contracts/board"));
        Assert.Contains(created.GetProperty("contractNo").GetString()!, board.GetRawText());
        // GetStringAsync throws on a non-success status. BEGIN:VCALENDAR is the opening line of an
        // iCalendar file.
        var ics = await http.GetStringAsync("/api/v1/service-contracts/calendar.ics");
        Assert.StartsWith("BEGIN:VCALENDAR", ics);
    }

    [Fact]
    public async Task Completing_a_visit_with_its_checklist_undone_is_refused()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var party = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Marina Kitchens", kind = "CUSTOMER" }));
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Kitchen pest visit", baseUom = "NOS", vatCode = "SR5", itemType = "SERVICE" }));
        // Turning on requireAllChecklist is what makes the completion below fail, because its two
        // checklist items are never marked done.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/service-contracts/settings", new { requireAllChecklist = true }));
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var id = (await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/contracts", new
        {
            partyId = party.GetProperty("id").GetGuid(), title = "Kitchen care", startDate = today, endDate = DateTime.Today.AddMonths(6).ToString("yyyy-MM-dd"),
            billingFrequency = "MONTHLY", billingTiming = "ADVANCE", billingBasis = "FIXED",
            services = new[] { new { itemCode = item.GetProperty("code").GetString(), description = "Pest control", freqKind = "DAILY", intervalN = 1,
                visitTime = "09:00", monthlyFee = 600, checklist = new[] { "Spray kitchen", "Check traps" } } },
        }))).GetProperty("id").GetGuid();
        await OkAsync(await http.PostAsync($"/api/v1/service-contracts/contracts/{id}/activate", null));
        var visits = await OkAsync(await http.GetAsync($"/api/v1/service-contracts/visits?contractId={id}&from={today}&to={today}"));
        // Indexing with [0] throws if activation scheduled no visit for today.
        var visitId = (visits.ValueKind == JsonValueKind.Array ? visits : visits.GetProperty("visits"))[0].GetProperty("id").GetGuid();
        // The response goes through the raw client, not OkAsync, because a refusal is expected.
        // Only the error text is checked, not the status code.
        var done = await http.PostAsJsonAsync($"/api/v1/service-contracts/visits/{visitId}/complete", new { remarks = "done" });
        Assert.Contains("Every checklist item must be done", await done.Content.ReadAsStringAsync());
    }

    /// <summary>An active contract from the first of last month, billed in arrears per visit on one on-call line.</summary>
    private static async Task<(Guid Id, Guid ServiceId, DateTime Start)> PerVisitContractAsync(HttpClient http)
    {
        var (partyId, itemCode) = await CustomerAndServiceAsync(http);
        // Start is the first of last month, so a start in, say, the fifth month becomes the first
        // of the fourth; the end comes six months after that.
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        var id = (await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/contracts", new
        {
            partyId, title = "Call-out cleaning", startDate = start.ToString("yyyy-MM-dd"), endDate = start.AddMonths(6).ToString("yyyy-MM-dd"),
            billingFrequency = "MONTHLY", billingTiming = "ARREARS", billingBasis = "VISITS",
            services = new[] { new { itemCode, description = "Cleaning", freqKind = "ON_CALL", visitRate = 100 } },
        }))).GetProperty("id").GetGuid();
        await OkAsync(await http.PostAsync($"/api/v1/service-contracts/contracts/{id}/activate", null));
        // The service line's id is read back from the contract detail because manual visits have
        // to name it.
        var contract = await OkAsync(await http.GetAsync($"/api/v1/service-contracts/contracts/{id}"));
        return (id, contract.GetProperty("services")[0].GetProperty("id").GetGuid(), start);
    }

    [Fact]
    public async Task Contract_attachment_and_visit_with_a_client_uuid_are_saved()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (id, serviceId, start) = await PerVisitContractAsync(http);
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/service-contracts/contracts/{id}/attachments", new
        {
            fileName = "scope.png", mimeType = "image/png", base64 = "iVBORw0KGgo=", kind = "DOCUMENT", clientUuid = Guid.NewGuid(),
        }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/visits", new
        {
            contractId = id, serviceId, date = start.AddDays(40).ToString("yyyy-MM-dd"), time = "10:00", durationMinutes = 60, clientUuid = Guid.NewGuid(),
        }));
    }

    [Fact]
    public async Task Late_run_invoice_carries_its_asOf_date()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var (id, serviceId, start) = await PerVisitContractAsync(http);
        // Last month is billed (with no visits done), then one of its visits is recorded.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/billing/generate", new { contractId = id, kind = "PERIOD" }));
        // The visit is placed nine days after the start, on the 10th of last month, which is
        // inside the period that was already billed.
        var visitId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/visits", new
        {
            contractId = id, serviceId, date = start.AddDays(9).ToString("yyyy-MM-dd"), time = "10:00", durationMinutes = 60,
        }))).GetProperty("id").GetGuid();
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/service-contracts/visits/{visitId}/complete", new { remarks = "Done", signedBy = "Owner" }));

        // asOf is the 11th of last month, one day after the visit that was completed.
        var asOf = start.AddDays(10).ToString("yyyy-MM-dd");
        // A LATE run after the PERIOD run bills the visit that was completed afterwards, and its
        // first invoice is the one checked.
        var late = await OkAsync(await http.PostAsJsonAsync("/api/v1/service-contracts/billing/generate", new { asOf, kind = "LATE", contractId = id }));
        var docId = late.GetProperty("invoices")[0].GetProperty("docId").GetGuid();
        // The stored document date has to equal asOf exactly, not the day the run happened.
        Assert.Equal(asOf, (await OkAsync(await http.GetAsync($"/api/v1/docs/{docId}"))).GetProperty("date").GetString());
    }
}
