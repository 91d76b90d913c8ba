using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Talroria.Contracts;
using Xunit;

namespace Talroria.Edge.Tests;

/// <summary>
/// The Edge through its real start (Program) in the Production environment, against a fresh
/// PostgreSQL database made for this fixture and dropped afterwards. The server is taken from
/// TALRORIA_TEST_PG (a connection string without a database) or localhost postgres/postgres.
/// No licence and no developer fallback: the Edge runs its own evaluation trial, as a fresh install.
/// </summary>
public sealed class EdgeFixture : IAsyncLifetime
{
    /// <summary>The account first-run setup gives the seeded placeholder, and its password.</summary>
    public const string AdminUser = "owner";
    public const string AdminPassword = "Owner-pass-1";

    private readonly string _server;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "talroria-edge-tests", Guid.NewGuid().ToString("N"));
    private WebApplicationFactory<Program>? _factory;

    public EdgeFixture()
    {
        // Many started Edges in one test process: file-change watching polls instead of taking one of the
        // machine's few inotify instances per configuration file.
        Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "true");
        _server = Environment.GetEnvironmentVariable("TALRORIA_TEST_PG") is { Length: > 0 } pg
            ? pg
            : "Host=localhost;Username=postgres;Password=postgres";
        DatabaseName = "talroria_test_" + Guid.NewGuid().ToString("N")[..12];
        ConnectionString = new NpgsqlConnectionStringBuilder(_server) { Database = DatabaseName }.ConnectionString;
    }

    public string DatabaseName { get; }
    public string ConnectionString { get; }

    public WebApplicationFactory<Program> Factory => _factory ?? throw new InvalidOperationException("Fixture not started.");
    public IServiceProvider Services => Factory.Services;

    public async Task InitializeAsync()
    {
        await using (var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_server) { Database = "postgres" }.ConnectionString))
        {
            await admin.OpenAsync();
            await using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{DatabaseName}\"", admin);
            await cmd.ExecuteNonQueryAsync();
        }
        Directory.CreateDirectory(_root);
        _factory = new EdgeFactory().WithWebHostBuilder(b =>
        {
            b.UseEnvironment(Environments.Production);
            // Each database command is logged at Information; the console writes of many started Edges slow them all.
            b.UseSetting("Logging:LogLevel:Default", "Warning");
            // UseSetting reaches the configuration Program reads while it registers services.
            b.UseSetting("ConnectionStrings:talroria", ConnectionString);
            // Per-fixture key and certificate folders, so parallel fixtures don't race on files.
            b.UseSetting("Talroria:Auth:KeyPath", Path.Combine(_root, "jwt.key"));
            b.UseSetting("Talroria:DataProtection:KeysPath", Path.Combine(_root, "dp-keys"));
            b.UseSetting("Talroria:Tls:CaDir", Path.Combine(_root, "tls"));
        });
        // Building the host runs the start: migrations, seeds, hosted services.
        _ = _factory.Server;
    }

    public HttpClient CreateClient() => Factory.CreateClient();

    /// <summary>
    /// A started Edge builds its routes on the first request, which on a small machine under load can outlast
    /// HttpClient's 100-second default; every client of this Edge, and of one derived from it, waits longer.
    /// </summary>
    private sealed class EdgeFactory : WebApplicationFactory<Program>
    {
        protected override void ConfigureClient(HttpClient client)
        {
            base.ConfigureClient(client);
            client.Timeout = TimeSpan.FromMinutes(10);
        }
    }

    /// <summary>First-run setup as the program's clients do it: only while needs-setup says so.</summary>
    public async Task EnsureSetupAsync()
    {
        using var http = CreateClient();
        var status = await http.GetFromJsonAsync<AuthStatusDto>("/api/v1/auth/needs-setup");
        if (status!.NeedsSetup)
        {
            var r = await http.PostAsJsonAsync("/api/v1/auth/setup", new AuthSetupRequest(AdminUser, AdminPassword, null));
            r.EnsureSuccessStatusCode();
        }
    }

    /// <summary>Sets up (once) and signs in as the administrator; the session the login answered.</summary>
    public async Task<AuthSessionDto> SignInAsync()
    {
        await EnsureSetupAsync();
        using var http = CreateClient();
        var r = await http.PostAsJsonAsync("/api/v1/auth/login", new AuthLoginRequest(AdminUser, AdminPassword, "DESKTOP"));
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<AuthSessionDto>())!;
    }

    /// <summary>A client carrying a fresh administrator access token.</summary>
    public async Task<HttpClient> CreateSignedInClientAsync()
    {
        var session = await SignInAsync();
        var http = CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return http;
    }

    public async Task DisposeAsync()
    {
        if (_factory is not null) await _factory.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using (var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_server) { Database = "postgres" }.ConnectionString))
        {
            await admin.OpenAsync();
            await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{DatabaseName}\" WITH (FORCE)", admin);
            await cmd.ExecuteNonQueryAsync();
        }
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }
}
