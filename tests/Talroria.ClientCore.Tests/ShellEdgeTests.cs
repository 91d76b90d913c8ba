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
        var planner = new ConnectionPlanner(new HttpLanProbe(edge.CreateClient()), new MemoryStore(), new HttpDesktopPlatformApi(), PlatformHost.Url);

        var plan = await planner.PlanAsync("http://localhost/", "/pos", allowRemote: true, default);

        Assert.Equal(ConnectionMode.Lan, plan.Mode);
        Assert.Equal("http://localhost/pos", plan.Url);
    }

    [Fact]
    public async Task Update_check_asks_the_edge_and_the_policy_admits_the_published_client()
    {
        // The update catalogue the Edge reads (Talroria:Update:CatalogUrl), served on this machine.
        var builder = WebApplication.CreateSlimBuilder();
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
        await using var withCatalogue = edge.Factory.WithWebHostBuilder(b =>
            b.UseSetting("Talroria:Update:CatalogUrl", catalogue.Urls.First() + "/catalog.json"));
        using var http = withCatalogue.CreateClient();

        // The request the shell's ClientUpdater makes.
        var status = await http.GetFromJsonAsync<ClientUpdateStatusDto>("/updatez/client?currentVersion=" + Uri.EscapeDataString("2.4.1"),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var verdict = ClientUpdatePolicy.Validate(status!);

        Assert.Equal("99.1.0", status!.LatestVersion);
        Assert.True(verdict.Allowed, verdict.Detail);
    }

    [Fact]
    public async Task Licence_activation_through_the_edge_route_is_refused_by_the_platform()
    {
        await using var platform = new PlatformHost();
        using var http = await SignedInAsync(platform);

        var r = await http.PostAsJsonAsync("/api/v1/license/activate", new LicenseActivationRequest("TLR-0000-TEST"));

        Assert.Equal(422, (int)r.StatusCode);
        Assert.Contains("did not return a signing key", (await r.Content.ReadFromJsonAsync<ApiError>())!.Message);
    }

    [Fact]
    public async Task Desktop_pc_paired_through_the_edge_opens_remote_sessions_and_is_listed_and_removed()
    {
        await using var platform = new PlatformHost();
        using var http = await SignedInAsync(platform, ("LicenceId", "L-1"), ("ActivationId", "A-1"), ("DeviceFingerprint", "F-1"));
        var platformUrl = platform.ClientOptions.BaseAddress!.ToString().TrimEnd('/');
        var store = new MemoryStore();
        var planner = new ConnectionPlanner(new HttpLanProbe(), store, new HttpDesktopPlatformApi(), platformUrl);

        // The owner asks the Edge for a code; the shell redeems it away from the shop, and next start goes remote again.
        var pairing = await (await http.PostAsJsonAsync("/api/v1/relay/desktop-pcs", new { name = "Front desk" })).Content.ReadFromJsonAsync<JsonElement>();
        var paired = await planner.PairAsync(pairing.GetProperty("code").GetString()!, "PC-1", "1.0.0", "/", default);
        var later = await planner.PlanAsync(Net.ClosedPort(), "/pos", allowRemote: true, default);
        var pcs = await http.GetFromJsonAsync<JsonElement>("/api/v1/relay/desktop-pcs");
        var removed = await http.DeleteAsync("/api/v1/relay/desktop-pcs/" + store.State!.PcId);

        Assert.Equal(ConnectionMode.Remote, paired.Mode);
        Assert.Equal(ConnectionMode.Remote, later.Mode);
        Assert.StartsWith(platformUrl + "/r/pc/" + store.State.PcId + "/", later.Url);
        Assert.Equal("Front desk", pcs.EnumerateArray().Single().GetProperty("name").GetString());
        Assert.Equal(200, (int)removed.StatusCode);
        Assert.Empty((await http.GetFromJsonAsync<JsonElement>("/api/v1/relay/desktop-pcs")).EnumerateArray());
    }

    /// <summary>The Edge with Talroria:Relay pointed at the stand-in (on a loopback port) and a signed-in client.</summary>
    private async Task<HttpClient> SignedInAsync(PlatformHost platform, params (string Key, string Value)[] relay)
    {
        platform.UseKestrel();
        platform.StartServer();
        var pointed = edge.Factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("Talroria:Relay:PlatformApiBaseUrl", platform.ClientOptions.BaseAddress!.ToString());
            foreach (var (key, value) in relay) b.UseSetting("Talroria:Relay:" + key, value);
        });
        var session = await edge.SignInAsync();
        var http = pointed.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        return http;
    }
}
