using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Talroria.Contracts;
using Talroria.Stubs.SqlServer;
using Xunit;

namespace Talroria.Migrate.Tests;

/// <summary>The sample Selmetix database behind the SQL Server stand-in, on a free loopback port.</summary>
public sealed class SelmetixStandIn : IDisposable
{
    public const string User = "sa", Password = "Stand-in-pass-1";
    private readonly string _db = Path.Combine(Path.GetTempPath(), "selmetix-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly TdsServer _server;

    public SelmetixStandIn()
    {
        SampleDatabase.Create(_db);
        _server = new TdsServer(_db, 0, User, Password, "Selmetix").Start();
    }

    public string Connection(string password = Password) =>
        $"Server=127.0.0.1,{_server.Port};Database=Selmetix;User ID={User};Password={password};Encrypt=False;ApplicationIntent=ReadOnly;TrustServerCertificate=True;Connect Timeout=10";

    public void Dispose()
    {
        _server.Dispose();
        Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
        try { File.Delete(_db); } catch (IOException) { }
    }
}

/// <summary>
/// The Edge's real start as tests/Talroria.Edge.Tests/EdgeFixture.cs makes it (Production, a fresh PostgreSQL database,
/// no licence: the evaluation trial), here on a Kestrel loopback port so the CLI can reach it by URL.
/// </summary>
public sealed class MigrateEdge : IAsyncLifetime
{
    private const string Owner = "owner", OwnerPassword = "Owner-pass-1";
    private readonly string _server = Environment.GetEnvironmentVariable("TALRORIA_TEST_PG") is { Length: > 0 } pg ? pg : "Host=localhost;Username=postgres;Password=postgres";
    private readonly string _db = "talroria_test_" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "talroria-migrate-tests", Guid.NewGuid().ToString("N"));
    private WebApplicationFactory<Program>? _factory;

    public string Url { get; private set; } = "";

    private async Task AdminAsync(string sql)
    {
        await using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_server) { Database = "postgres" }.ConnectionString);
        await admin.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, admin);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "true");
        await AdminAsync($"CREATE DATABASE \"{_db}\"");
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseEnvironment(Environments.Production);
            b.UseSetting("ConnectionStrings:talroria", new NpgsqlConnectionStringBuilder(_server) { Database = _db }.ConnectionString);
            b.UseSetting("Talroria:Auth:KeyPath", Path.Combine(_root, "jwt.key"));
            b.UseSetting("Talroria:DataProtection:KeysPath", Path.Combine(_root, "dp-keys"));
            b.UseSetting("Talroria:Tls:CaDir", Path.Combine(_root, "tls"));
        });
        _factory.UseKestrel(o => o.Listen(System.Net.IPAddress.Loopback, 0));
        _factory.StartServer();
        Url = _factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().Replace("localhost", "127.0.0.1");
    }

    /// <summary>First-run setup, then a client signed in with a seat the trial has (DESKTOP).</summary>
    public async Task<HttpClient> DesktopClientAsync()
    {
        var http = new HttpClient { BaseAddress = new Uri(Url.TrimEnd('/') + "/api/v1/") };
        var status = await http.GetFromJsonAsync<AuthStatusDto>("auth/needs-setup");
        if (status!.NeedsSetup) (await http.PostAsJsonAsync("auth/setup", new AuthSetupRequest(Owner, OwnerPassword, null))).EnsureSuccessStatusCode();
        var r = await http.PostAsJsonAsync("auth/login", new AuthLoginRequest(Owner, OwnerPassword, "DESKTOP"));
        r.EnsureSuccessStatusCode();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await r.Content.ReadFromJsonAsync<AuthSessionDto>())!.AccessToken);
        return http;
    }

    public async Task DisposeAsync()
    {
        if (_factory is not null) await _factory.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await AdminAsync($"DROP DATABASE IF EXISTS \"{_db}\" WITH (FORCE)");
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Stands where the Edge stands for the tool and keeps every request body the tool sends after sign-in, exactly as
/// it serialised it; reads answer empty lists and creates answer a new id, so the tool runs its whole path.
/// </summary>
public sealed class RequestRecorder : IAsyncDisposable
{
    private readonly WebApplication _app;
    public ConcurrentQueue<(string Method, string Path, string Body)> Requests { get; } = new();

    public RequestRecorder()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        _app = b.Build();
        _app.MapPost("/api/v1/auth/login", () => Results.Json(new { accessToken = "recorded", refreshToken = "", expiresIn = 3600 }));
        _app.Map("/api/v1/{**path}", async (HttpContext ctx, string path) =>
        {
            string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            string route = path + ctx.Request.QueryString;
            Requests.Enqueue((ctx.Request.Method, route, body));
            ImportHeader = ctx.Request.Headers["X-Talroria-Import"].ToString();
            if (path == "migration/map/lookup") return Results.Json(Migrated(body));
            if (path.EndsWith("/submit")) return Results.Json(new { docId = Guid.NewGuid() });
            if (ctx.Request.Method == "POST") return Results.Json(new { id = Guid.NewGuid(), stored = 0 });
            return Results.Json(new { items = Array.Empty<object>(), rows = Array.Empty<object>(), byMonth = Array.Empty<object>(), total = 0 });
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public string Url { get; }

    /// <summary>When set, ledger and item lookups answer every id as created: the ledgers named here as parties, others as accounts.</summary>
    public HashSet<string>? MigratedParties { get; set; }

    private object[] Migrated(string lookup)
    {
        var q = System.Text.Json.Nodes.JsonNode.Parse(lookup)!;
        string table = q["sourceTable"]!.ToString();
        if (MigratedParties is null || table is not ("tbl_AccountLedger" or "tbl_Product")) return [];
        return q["ids"]!.AsArray().Select(id => (object)new
        {
            sourceId = id!.ToString(), status = "CREATED", entityId = Guid.NewGuid(),
            entityType = table != "tbl_AccountLedger" ? "item" : MigratedParties.Contains(id.ToString()) ? "party" : "account",
        }).ToArray();
    }

    /// <summary>The import marker the tool sends with its requests.</summary>
    public string ImportHeader { get; private set; } = "";

    /// <summary>The bodies sent to one route, in order.</summary>
    public List<string> Bodies(string path) => Requests.Where(r => r.Method == "POST" && r.Path == path).Select(r => r.Body).ToList();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
