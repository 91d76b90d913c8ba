/*
 * Runs the desktop shell's client pieces, namely the LAN probe, the update policy and the pairing
 * planner, against the Edge started by EdgeFixture. Each test reconfigures that Edge through
 * WithWebHostBuilder to point at a catalogue or platform host listening on loopback. The licence
 * and relay tests share SignedInAsync, which starts the platform on a real socket before the Edge
 * is pointed at its address. Both of those tests expect the Edge to refuse with 422 while the
 * planner saves nothing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Talroria.Contracts;
using Talroria.Edge.Licensing;
using Talroria.Edge.Tests;
using Xunit;

namespace Talroria.ClientCore.Tests;

/// <summary>The shell's jobs against the Edge's real start (EdgeFixture: Production, fresh PostgreSQL database).</summary>
public sealed class ShellEdgeTests(EdgeFixture edge) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Lan_plan_when_the_edge_answers_its_healthz()
    {
        // The probe gets the Edge's in-memory client, so the LAN address below resolves to the
        // test server rather than to a socket.
        var planner = new ConnectionPlanner(new HttpLanProbe(edge.CreateClient()), new MemoryStore(), new HttpDesktopPlatformApi(), PlatformHost.Url);

        // The base's trailing slash and the path's leading slash join into a single slash, as the
        // Url assertion expects.
        var plan = await planner.PlanAsync("http://localhost/", "/pos", allowRemote: true, default);

        Assert.Equal(ConnectionMode.Lan, plan.Mode);
        Assert.Equal("http://localhost/pos", plan.Url);
    }

    [Fact]
    public async Task Update_check_asks_the_edge_and_the_policy_admits_the_published_client()
    {
        // The update catalogue the Edge reads (Talroria:Update:CatalogUrl), served on this machine.
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; catalogue.Urls then reports the bound address,
        // which is used for the Edge setting.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var catalogue = builder.Build();
        catalogue.MapGet("/catalog.json", () => Results.Json(new
        {
            downloads = new object[]
            {
                new { id = "garage-windows-client", version = "99.1.0", platform = "windows", channel = "stable",
                      url = "https://localhost/downloads/talroria-client-99.1.0.exe", sha256 = new string('b', 64), bytes = 52_428_800 },
            },
        }));
        await catalogue.StartAsync();
        // A separate host derived from the fixture's factory, in which only the catalogue setting
        // differs.
        await using var withCatalogue = edge.Factory.WithWebHostBuilder(b =>
            b.UseSetting("Talroria:Update:CatalogUrl", catalogue.Urls.First() + "/catalog.json"));
        using var http = withCatalogue.CreateClient();

        // The request the shell's ClientUpdater makes.
        var status = await http.GetFromJsonAsync<ClientUpdateStatusDto>("/updatez/client?currentVersion=" + Uri.EscapeDataString("2.4.1"),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // 99.1.0 is newer than 2.4.1, the URL is HTTPS, and a 64-character hash and a byte size
        // are present, so none of the refusals tested in ClientUpdatePolicyTests apply.
        var verdict = ClientUpdatePolicy.Validate(status!);

        Assert.Equal("99.1.0", status!.LatestVersion);
        // Detail is passed as the failure message, so a refusal shows its reason.
        Assert.True(verdict.Allowed, verdict.Detail);
    }

    [Fact]
    public async Task Licence_activation_through_the_edge_route_is_refused_by_the_platform()
    {
        await using var platform = new PlatformHost();
        using var http = await SignedInAsync(platform);

        var r = await http.PostAsJsonAsync("/api/v1/license/activate", new LicenseActivationRequest("TLR-0000-TEST"));

        // The platform returns no signing key for this licence, so the Edge ends activation with
        // 422 and that reason.
        Assert.Equal(422, (int)r.StatusCode);
        Assert.Contains("did not return a signing key", (await r.Content.ReadFromJsonAsync<ApiError>())!.Message);
    }

    [Fact]
    public async Task Relay_routes_meet_the_licence_wall_and_pairing_stops_at_the_platform_refusal()
    {
        await using var platform = new PlatformHost();
        using var http = await SignedInAsync(platform);
        var store = new MemoryStore();
        var planner = new ConnectionPlanner(new HttpLanProbe(), store, new HttpDesktopPlatformApi(), platform.ClientOptions.BaseAddress!.ToString());

        // Without an activated licence the Edge has no relay identity, so the owner gets no pairing code
        // and no remote link; the shell is tried with a code the platform does not know.
        var pairing = await http.PostAsJsonAsync("/api/v1/relay/desktop-pcs", new { name = "Front desk" });
        var links = await http.GetAsync("/api/v1/relay/remote-links");
        // The planner talks to the platform directly with a code it does not know, alongside the
        // two Edge calls.
        var plan = await planner.PairAsync("AAAAA-BBBBB", "PC-1", "1.0.0", "/", default);

        foreach (var r in new[] { pairing, links })
        {
            Assert.Equal(422, (int)r.StatusCode);
            Assert.Contains("Activate this installation with a valid licence first", (await r.Content.ReadFromJsonAsync<ApiError>())!.Message);
        }
        Assert.Equal(ConnectionMode.Offline, plan.Mode);
        Assert.StartsWith("That code is not valid", plan.Message);
        Assert.Null(store.State);
    }

    /// <summary>The Edge with Talroria:Relay pointed at the stand-in (on a loopback port) and a signed-in client.</summary>
    private async Task<HttpClient> SignedInAsync(PlatformHost platform)
    {
        // Kestrel plus StartServer put the platform on a real loopback socket, since the Edge
        // reaches it by URL; BaseAddress then holds that address.
        platform.UseKestrel();
        platform.StartServer();
        var pointed = edge.Factory.WithWebHostBuilder(b =>
            b.UseSetting("Talroria:Relay:PlatformApiBaseUrl", platform.ClientOptions.BaseAddress!.ToString()));
        // Sign-in goes through the fixture, and its token is then sent from the client of the
        // pointed host.
        var session = await edge.SignInAsync();
        var http = pointed.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        return http;
    }
}
