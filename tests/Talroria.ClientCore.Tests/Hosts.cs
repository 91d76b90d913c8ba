using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Talroria.ClientCore;
using Talroria.PlatformStub;

namespace Talroria.ClientCore.Tests;

/// <summary>The platform stand-in (stubs/platform) started in-process.</summary>
public sealed class PlatformHost : WebApplicationFactory<PlatformStubProgram>
{
    public const string Url = "http://localhost";

    // A free loopback port when it runs on Kestrel; UseKestrel(port) races the app's own bind.
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseUrls("http://127.0.0.1:0");

    public HttpDesktopPlatformApi Api() => new(CreateClient());
}

/// <summary>In-memory stand-in for the DPAPI store (DPAPI is Windows-only).</summary>
public sealed class MemoryStore : IDesktopRemoteStore
{
    public DesktopRemoteState? State;
    public DesktopRemoteState? Load() => State;
    public void Save(DesktopRemoteState state) => State = state;
    public void Clear() => State = null;
    public string DeviceKey() => "test-device-key";
}

public static class Net
{
    /// <summary>A loopback address on which nothing listens.</summary>
    public static string ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>A tiny listener whose GET /healthz answers the given JSON body.</summary>
    public static async Task<WebApplication> HealthzAsync(string body)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapGet("/healthz", () => Results.Content(body, "application/json"));
        await app.StartAsync();
        return app;
    }
}
