/*
 * Checks access from the side of a restricted user. The owner builds an item, a role, an object
 * grant and report rules, creates a user in that role, signs out, and signs that user in on the
 * same client. The user's requests then show which routes the grants open and which stay shut. The
 * other two tests update a role without isActive and call a report with only its date range.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Talroria.Contracts;
using Xunit;
using static Talroria.Edge.Tests.AdminJobs.SettingsAndSecurityTests;

namespace Talroria.Edge.Tests.AdminJobs;

/// <summary>
/// The request gate's object permissions and report access, a role update, and a report filter left
/// out, through the Edge's routes on a fresh install.
/// </summary>
public sealed class ObjectAndReportAccessTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Object_grant_reaches_its_route_and_a_denied_report_answers_report_forbidden()
    {
        // The owner's token is set on a plain client by hand, so the same client can later switch
        // to the clerk's token.
        var owner = await fixture.SignInAsync();
        using var http = fixture.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", owner.AccessToken);
        await OkAsync(await http.PostAsJsonAsync("/api/v1/items/masters/group", new { code = "GEN", name = "General" }));
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Opening widget", baseUom = "PCS", vatCode = "SR5", groupCode = "GEN" }));
        // The role's only permission is reports.view, so any other route the clerk reaches must be
        // opened by the object grant or the report rules.
        var role = await OkAsync(await http.PostAsJsonAsync("/api/v1/users/roles", new { name = "Report clerks", permissions = new[] { "reports.view" } }));
        var roleId = role.GetProperty("id").GetGuid();
        // Opening stock is granted as an object; the inventory module itself is not.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/security/roles/{roleId}/matrix", new
        {
            changes = new[] { new { @object = "inventory.opening-stock", action = "view", effect = "ALLOW" } },
            bulk = Array.Empty<object>(),
        }));
        // The financial group is denied while the tb report is allowed. The test expects tb to
        // answer despite the group denial, and expects pl to be refused.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/admin/report-access/{roleId}", new
        {
            rules = new Dictionary<string, bool> { ["group:financial"] = false, ["report:tb"] = true },
        }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users", new
        {
            username = "clerk1", fullName = "Clerk One", password = "Clerk-pass-1", roleNames = new[] { "Report clerks" },
        }));
        // The trial has one desktop seat: the owner signs out before the clerk signs in.
        await OkAsync(await http.PostAsync("/api/v1/auth/logout", null));

        var login = await OkAsync(await http.PostAsJsonAsync("/api/v1/auth/login", new AuthLoginRequest("clerk1", "Clerk-pass-1", "DESKTOP")));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
        try
        {
            // Opening stock for the item answers through the object grant, while the item list,
            // under the module that is not granted, answers 403.
            await OkAsync(await http.GetAsync($"/api/v1/items/{item.GetProperty("id").GetGuid()}/opening-stock"));
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/v1/items")).StatusCode);
            await OkAsync(await http.GetAsync("/api/v1/reports/tb"));
            var pl = await http.GetAsync("/api/v1/reports/pl");
            Assert.Equal(HttpStatusCode.Forbidden, pl.StatusCode);
            // The refused report must carry the REPORT_FORBIDDEN error code in its ApiError body,
            // not just the 403 status.
            Assert.Equal("REPORT_FORBIDDEN", (await pl.Content.ReadFromJsonAsync<ApiError>())!.Code);
        }
        finally
        {
            // The clerk signs out whatever the outcome, which frees the single desktop seat; the
            // reply is not checked.
            await http.PostAsync("/api/v1/auth/logout", null);
        }
    }

    [Fact]
    public async Task Role_update_without_is_active_keeps_the_role_active()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var role = await OkAsync(await http.PostAsJsonAsync("/api/v1/users/roles", new { name = "Storekeepers", permissions = new[] { "inventory.view" } }));

        // The body leaves isActive out, yet the reply must still show the role active under its
        // new name.
        var updated = await OkAsync(await http.PutAsJsonAsync($"/api/v1/users/roles/{role.GetProperty("id").GetGuid()}",
            new { name = "Storekeeper", permissions = new[] { "inventory.view" } }));

        Assert.Equal("Storekeeper", updated.GetProperty("name").GetString());
        Assert.True(updated.GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task Report_answers_with_its_optional_filter_left_out()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        // Only from and to are sent, both set to today; the report must answer with its optional
        // filter absent.
        await OkAsync(await http.GetAsync($"/api/v1/reports/pos-tender-mix?from={today}&to={today}"));
    }
}
