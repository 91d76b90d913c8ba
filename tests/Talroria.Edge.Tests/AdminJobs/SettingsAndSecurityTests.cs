/*
 * Holds OkAsync, the assertion helper that every class in this folder imports statically, and
 * round-trip tests for the settings and security routes. Each test signs in through the shared
 * fixture, writes a value or sends back what a GET returned, and then reads it again. Several
 * tests also post one bad value and expect a 422.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.AdminJobs;

/// <summary>
/// Company settings and the security screens through the Edge's routes, as the owner (who holds
/// every permission) on a fresh install: each job saves and reads back what it saved.
/// </summary>
public sealed class SettingsAndSecurityTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// The body is read as text before the assertion, so a failure message carries the status code,
    /// method, URI and the server's reply. An empty body yields a default JsonElement with
    /// ValueKind Undefined, which is why some tests check for that value. Clone returns an element
    /// that stays usable on its own after parsing.
    /// </summary>
    internal static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.Method} {r.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    [Fact]
    public async Task Display_settings_are_saved_and_an_unknown_date_format_is_refused()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Both display fields are read back after the PUT and must match what was sent.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/display", new { dateFormat = "yyyy-MM-dd", twentyFourHourTime = false }));
        var saved = await OkAsync(await http.GetAsync("/api/v1/settings/display"));
        Assert.Equal("yyyy-MM-dd", saved.GetProperty("dateFormat").GetString());
        Assert.False(saved.GetProperty("twentyFourHourTime").GetBoolean());

        // A date format the route does not recognise, sent on its own, must be refused with 422.
        var bad = await http.PutAsJsonAsync("/api/v1/settings/display", new { dateFormat = "banana" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);
    }

    [Fact]
    public async Task Every_settings_page_saves_back_what_it_shows()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Each of the 17 pages gets back the body its own GET returned. A page whose PUT rejects
        // its own GET output fails here, and the second GET checks that the page still reads after
        // the save.
        foreach (var page in new[] { "export", "costing", "credit-control", "print-brand", "print-stationery", "labels", "document-entry",
                     "pos", "posting-controls", "sharing", "e-invoicing", "theme", "workflows", "translations", "security-policy",
                     "auth-policy", "support-telemetry" })
        {
            var shown = await OkAsync(await http.GetAsync($"/api/v1/settings/{page}"));
            await OkAsync(await http.PutAsJsonAsync($"/api/v1/settings/{page}", shown));
            await OkAsync(await http.GetAsync($"/api/v1/settings/{page}"));
        }
    }

    [Fact]
    public async Task Document_workflow_lists_its_profiles()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var wf = await OkAsync(await http.GetAsync("/api/v1/settings/doc-workflow"));
        Assert.Contains("TRADING", wf.ToString());
    }

    [Fact]
    public async Task Module_switches_are_saved()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Only serviceContracts is sent, and it must read back as false.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/modules", new { serviceContracts = false }));
        var m = await OkAsync(await http.GetAsync("/api/v1/settings/modules"));
        Assert.False(m.GetProperty("serviceContracts").GetBoolean());
    }

    [Fact]
    public async Task Backdating_policy_is_saved()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The window is 3 days back and 1 day ahead; only maxDaysBack is checked on the read.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/security/backdating", new { enabled = true, maxDaysBack = 3, maxDaysAhead = 1 }));
        var p = await OkAsync(await http.GetAsync("/api/v1/security/backdating"));
        Assert.Equal(3, p.GetProperty("maxDaysBack").GetInt32());
    }

    [Fact]
    public async Task Access_policy_for_the_owner_shows_in_the_effective_posture()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var me = await OkAsync(await http.GetAsync("/api/v1/auth/me"));
        var userId = me.GetProperty("id").GetGuid();
        // A USER-level policy for the owner with empty allow-lists and 480-minute sessions. The
        // effective posture for that user must then mention 480.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/security/access-policy", new
        {
            subjectKind = "USER", subjectId = userId, requireTwoFactor = false,
            allowedNetworks = Array.Empty<string>(), allowedClients = Array.Empty<string>(), allowedTerminals = Array.Empty<string>(),
            sessionMinutes = 480, maxSessions = 5, note = "owner",
        }));
        var eff = await OkAsync(await http.GetAsync($"/api/v1/security/access-policy/effective?userId={userId}"));
        Assert.Contains("480", eff.ToString());
        await OkAsync(await http.GetAsync("/api/v1/security/two-factor"));
        await OkAsync(await http.GetAsync("/api/v1/admin/security/sessions"));
    }

    [Fact]
    public async Task Security_model_rules_and_the_catalog_answer()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var catalog = await OkAsync(await http.GetAsync("/api/v1/security/catalog"));
        Assert.NotEqual(JsonValueKind.Undefined, catalog.ValueKind);
        // The loop over a one-item array round-trips the SoD policy the same way the settings test
        // does, feeding the GET result into the PUT.
        foreach (var page in new[] { "sod-policy" })
            await OkAsync(await http.PutAsJsonAsync($"/api/v1/security/{page}", await OkAsync(await http.GetAsync($"/api/v1/security/{page}"))));
        await OkAsync(await http.GetAsync("/api/v1/security/permission-changes"));
        var mine = await OkAsync(await http.GetAsync("/api/v1/security/me/access"));
        Assert.NotEqual(JsonValueKind.Undefined, mine.ValueKind);
    }

    [Fact]
    public async Task Own_reminder_is_added_listed_and_done()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Dates go as yyyy-MM-dd in UTC. The reminder is then found by its note, with Single
        // requiring exactly one such row, and its id is used to mark it done.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/notifications/reminders", new { remindOn = today, note = "Call the bank" }));
        var list = await OkAsync(await http.GetAsync("/api/v1/notifications/reminders"));
        var row = list.EnumerateArray().Single(x => x.GetProperty("note").GetString() == "Call the bank");
        await OkAsync(await http.PostAsync($"/api/v1/notifications/reminders/{row.GetProperty("id").GetGuid()}/done", null));
        // A day-first date that is not in yyyy-MM-dd form must be refused with 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity,
            (await http.PostAsJsonAsync("/api/v1/notifications/reminders", new { remindOn = "18/12/2026", note = "x" })).StatusCode);
    }

    [Fact]
    public async Task Reminder_rule_is_customised_and_the_run_answers()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var shown = await OkAsync(await http.GetAsync("/api/v1/settings/reminders"));
        // The first listed rule and the first role are used, so the settings must offer at least
        // one of each. The PUT sends only that rule, with days 5, repeat 2 and no users.
        var first = shown.GetProperty("rules")[0];
        var role = shown.GetProperty("roles")[0].GetString();
        await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/reminders", new
        {
            rules = new[] { new { kind = first.GetProperty("kind").GetString(), enabled = true, days = 5, repeatDays = 2, roles = new[] { role }, userIds = Array.Empty<Guid>() } },
        }));
        // The saved rule is found by its kind and must be flagged customised and show 5 days; the
        // run route must then answer.
        var saved = (await OkAsync(await http.GetAsync("/api/v1/settings/reminders"))).GetProperty("rules").EnumerateArray()
            .Single(r => r.GetProperty("kind").GetString() == first.GetProperty("kind").GetString());
        Assert.True(saved.GetProperty("customised").GetBoolean());
        Assert.Equal(5, saved.GetProperty("days").GetInt32());
        await OkAsync(await http.PostAsync("/api/v1/settings/reminders/run", null));
    }

    [Fact]
    public async Task Notifications_can_all_be_marked_read()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The list must answer, and then marking all as read must succeed whatever the list held.
        await OkAsync(await http.GetAsync("/api/v1/notifications"));
        await OkAsync(await http.PostAsync("/api/v1/notifications/read-all", null));
    }
}
