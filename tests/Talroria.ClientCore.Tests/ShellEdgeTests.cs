using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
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
    public async Task Licence_activation_against_the_platform_stand_in_is_refused()
    {
        await using var platform = new PlatformHost();
        platform.UseKestrel(0);
        platform.StartServer();
        await using var pointed = edge.Factory.WithWebHostBuilder(b =>
            b.UseSetting("Talroria:Relay:PlatformApiBaseUrl", platform.ClientOptions.BaseAddress!.ToString()));
        var services = pointed.Services;

        // The Edge's activation handler (its /license/activate route is mapped by MapTalroriaApi, not built yet).
        var result = await LicenseActivationApi.ActivateAsync(new LicenseActivationRequest("TLR-0000-TEST"),
            services.GetRequiredService<IConfiguration>(), services.GetRequiredService<IHttpClientFactory>(),
            services.GetRequiredService<NpgsqlDataSource>(), default, services);

        Assert.Equal(422, ((IStatusCodeHttpResult)result).StatusCode);
        Assert.Contains("did not return a signing key", ((ApiError)((IValueHttpResult)result).Value!).Message);
    }
}
