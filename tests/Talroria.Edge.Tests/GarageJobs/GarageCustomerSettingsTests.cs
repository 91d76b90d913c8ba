/*
 * Exercises the garage customer and settings endpoints over HTTP as the signed-in administrator,
 * using GarageJobSetup's helpers for masters, customers and success checks. Settings follow a
 * read-modify-write cycle: the whole object is read, one field changed, the object sent back, then
 * read again to confirm. Refusals skip OkAsync and are read as raw response text for their error
 * code.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobSetup;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>The garage's customer masters and desk settings: each is saved and read back as the screens do.</summary>
public sealed class GarageCustomerSettingsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Parses a successful response into a mutable JsonNode so one field can be edited before the
    /// object is sent back.
    /// </summary>
    private static async Task<JsonNode> NodeAsync(HttpResponseMessage r) => JsonNode.Parse((await OkAsync(r)).GetRawText())!;

    [Fact]
    public async Task Customer_made_a_fleet_shows_in_the_fleet_terms_with_its_contacts()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        var customer = await CustomerAsync(http, "Fleet Co");
        // Making the customer FLEET with a 10 percent discount puts its id in the fleet terms read
        // next.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/customers/{customer}/type", new { type = "FLEET", fleetDiscountPct = 10 }));
        var terms = await OkAsync(await http.GetAsync($"/api/v1/garage/customers/fleet-terms?partyId={customer}"));
        Assert.Contains(customer.ToString(), terms.GetRawText());

        // The contacts PUT carries the whole list, here a single primary contact flagged for
        // WhatsApp.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/customers/{customer}/contacts", new
        {
            contacts = new[] { new { name = "Omar Fleet", role = "Manager", mobile = "0507654321", isWhatsapp = true, isPrimary = true } },
        }));
        var contacts = await OkAsync(await http.GetAsync($"/api/v1/garage/customers/{customer}/contacts"));
        Assert.Contains("Omar Fleet", contacts.GetRawText());

        // Not passed through OkAsync: the unknown type VIP is expected to fail with
        // CUSTOMER_TYPE_INVALID.
        var refused = await http.PutAsJsonAsync($"/api/v1/garage/customers/{customer}/type", new { type = "VIP" });
        Assert.Contains("CUSTOMER_TYPE_INVALID", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Complaint_list_and_customer_terms_are_saved_and_read_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/complaints", new
        {
            items = new[] { new { code = "BRAKE-NOISE", nameEn = "Brake noise", nameAr = "صوت الفرامل", category = "BRAKES", isActive = true } },
        }));
        var complaints = await OkAsync(await http.GetAsync("/api/v1/garage/complaints"));
        // Once saved, the complaint list reads back as not the default one.
        Assert.False(complaints.GetProperty("isDefault").GetBoolean());
        Assert.Contains("BRAKE-NOISE", complaints.GetRawText());

        var terms = await NodeAsync(await http.GetAsync("/api/v1/garage/customer-terms"));
        // Only defaultCreditDays changes; every other term goes back exactly as it was read.
        terms["defaultCreditDays"] = 45;
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/customer-terms", terms));
        Assert.Equal(45, (await OkAsync(await http.GetAsync("/api/v1/garage/customer-terms"))).GetProperty("defaultCreditDays").GetInt32());
    }

    [Fact]
    public async Task Targets_day_close_and_estimate_text_settings_are_saved_and_read_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        var targets = await NodeAsync(await http.GetAsync("/api/v1/garage/targets"));
        targets["approvalRatePct"] = 80;
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/targets", targets));
        Assert.Equal(80m, (await OkAsync(await http.GetAsync("/api/v1/garage/targets"))).GetProperty("approvalRatePct").GetDecimal());

        // 1110 is refused with ACCOUNT_INVALID and 5910 accepted; the read-back resolves 5910 to
        // its account name.
        var refused = await http.PutAsJsonAsync("/api/v1/garage/day-close-settings", new { tolerance = 5, postVariance = true, accountCode = "1110" });
        Assert.Contains("ACCOUNT_INVALID", await refused.Content.ReadAsStringAsync());
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/day-close-settings", new { tolerance = 5, postVariance = true, accountCode = "5910" }));
        var dayClose = await OkAsync(await http.GetAsync("/api/v1/garage/day-close-settings"));
        Assert.Equal("Cash Short & Over", dayClose.GetProperty("accountName").GetString());
        Assert.Equal(5m, dayClose.GetProperty("tolerance").GetDecimal());

        var text = await NodeAsync(await http.GetAsync("/api/v1/garage/estimate-text-settings"));
        text["terms"] = "Valid for 7 days.";
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/estimate-text-settings", text));
        Assert.Equal("Valid for 7 days.", (await OkAsync(await http.GetAsync("/api/v1/garage/estimate-text-settings"))).GetProperty("terms").GetString());

        var report = await NodeAsync(await http.GetAsync("/api/v1/garage/daily-report"));
        report["settings"]!["sendTime"] = "20:30";
        // Only the settings part is sent; DeepClone is needed because a JsonNode that already has
        // a parent cannot be added to another JsonObject.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/daily-report", new JsonObject { ["settings"] = report["settings"]!.DeepClone() }));
        Assert.Equal("20:30", (await OkAsync(await http.GetAsync("/api/v1/garage/daily-report"))).GetProperty("settings").GetProperty("sendTime").GetString());
    }

    [Fact]
    public async Task Booking_is_listed_the_day_is_closed_and_an_unbacked_card_settlement_refused()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        var customer = await CustomerAsync(http, "Booked Customer");
        // Tomorrow at 09:00 UTC, formatted without an offset, so the booking falls inside the
        // one-day range queried below.
        var starts = DateTime.UtcNow.Date.AddDays(1).AddHours(9).ToString("yyyy-MM-ddTHH:mm:ss");
        await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/bookings", new
        {
            startsAt = starts, expectedMinutes = 60, partyId = customer, customerName = "Booked Customer", customerMobile = "0501234567",
            plate = "B 22222", vin = "", complaint = "Service", bay = "",
        }));
        var day = DateTime.UtcNow.Date.AddDays(1).ToString("yyyy-MM-dd");
        var list = await OkAsync(await http.GetAsync($"/api/v1/garage/bookings?from={day}&to={day}"));
        // The test takes the first row of that day as this booking.
        Assert.Equal("B 22222", list.GetProperty("rows")[0].GetProperty("plate").GetString());
        // A new booking starts as NEW and is confirmed.
        var booking = list.GetProperty("rows")[0].GetProperty("id").GetGuid();
        // The confirm POST sends no body; the status is then read from the single-booking
        // endpoint.
        await OkAsync(await http.PostAsync($"/api/v1/garage/bookings/{booking}/confirm", null));
        Assert.Equal("CONFIRMED", (await OkAsync(await http.GetAsync($"/api/v1/garage/bookings/{booking}"))).GetProperty("status").GetString());

        // The date the day-close endpoint reports as current is the one closed, with every counted
        // tender at zero.
        var today = (await OkAsync(await http.GetAsync("/api/v1/garage/day-close"))).GetProperty("date").GetString();
        var closed = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/day-close", new
        {
            date = today, counted = new { cash = 0, card = 0, bank = 0, cheque = 0 }, note = "Quiet day",
        }));
        Assert.Equal("Quiet day", closed.GetProperty("note").GetString());
        // A second read shows that day as closed.
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/garage/day-close"))).GetProperty("closed").GetBoolean());

        // No card takings booked: a bank settlement larger than the card clearing holds is refused.
        var cards = await OkAsync(await http.GetAsync("/api/v1/garage/card-settlements"));
        Assert.Equal(0m, cards.GetProperty("clearingBalance").GetDecimal());
        // Sent without OkAsync, since a settlement of gross 100 is expected to fail against the
        // zero balance read above.
        var settle = await http.PostAsJsonAsync("/api/v1/garage/card-settlements", new { gross = 100, bankReceived = 97, reference = "BATCH-1" });
        Assert.Contains("CARD_SETTLEMENT_EXCEEDS_CLEARING", await settle.Content.ReadAsStringAsync());
    }
}
