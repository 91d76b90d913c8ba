using Npgsql;

namespace Talroria.Edge.Api;

/// Server-side Data Mode management: the current mode, switching it, and creating the Demo Company database.
/// Switching the durable mode needs a service restart to take effect (<see cref="Talroria.Edge.Data.DataMode"/>), so the result says so.
public static class DataModeApi
{
    /// Demo connection: `talroriaDemo` connection string → swap the DB name in the live one.
    private static string DemoConnection(Microsoft.Extensions.Configuration.IConfiguration config)
    {
        // An explicit demo connection string wins outright; only without one is the demo database
        // derived from the live connection.
        string? explicitConn = config.GetConnectionString("talroriaDemo");
        if (!string.IsNullOrWhiteSpace(explicitConn)) return explicitConn;
        return Talroria.Edge.Data.DataMode.WithDemoDatabase(LiveConnection(config));
    }

    /// The live connection string.
    private static string LiveConnection(Microsoft.Extensions.Configuration.IConfiguration config)
        => Talroria.Edge.Data.TalroriaDataExtensions.ResolveLiveConnectionString(config);

    /// GET /demo — the current mode + whether the Demo Company database exists.
    public static async Task<IResult> GetAsync(Microsoft.Extensions.Configuration.IConfiguration config, CancellationToken ct)
    {
        var demoBuilder = new NpgsqlConnectionStringBuilder(DemoConnection(config));
        // The fallback name is only for display; provisioning refuses when the connection string
        // carries no database name.
        string demoDb = demoBuilder.Database ?? "talroria_demo";
        bool exists = await DatabaseExistsAsync(config, demoDb, ct);
        // restart_required is always true because the mode a running service is bound to never
        // changes in-process.
        return Results.Ok(new { mode = Data.DataMode.Current(), demo_database = demoDb, demo_database_exists = exists, restart_required = true });
    }

    /// POST /mode {mode} — persist the durable mode the service binds on next start. Returns a restart-required notice.
    public static IResult Set(SetModeRequest req)
    {
        // A null request or missing mode becomes an empty string, which fails the check below;
        // "Demo " and "DEMO" both pass as "demo".
        string mode = (req?.Mode ?? "").Trim().ToLowerInvariant();
        if (mode is not ("live" or "demo")) return ApiErrors.Validation("mode must be 'live' or 'demo'.");
        Data.DataMode.Set(mode);
        return Results.Ok(new { mode, restart_required = true, restarted = false });
    }

    /// POST /demo/provision — create the Demo Company database. Needs database-create rights on the DB server.
    public static async Task<IResult> ProvisionDemoAsync(Microsoft.Extensions.Configuration.IConfiguration config, CancellationToken ct)
    {
        var demoBuilder = new NpgsqlConnectionStringBuilder(DemoConnection(config));
        string? demoDb = demoBuilder.Database;
        if (string.IsNullOrWhiteSpace(demoDb)) return ApiErrors.Validation("Could not determine the demo database name.");

        // Provisioning is idempotent: an existing database returns created = false instead of
        // failing on CREATE DATABASE.
        if (await DatabaseExistsAsync(config, demoDb, ct))
            return Results.Ok(new { demo_database = demoDb, created = false, note = "Demo database already exists." });

        // CREATE DATABASE has to run from another database, so the live credentials are reused
        // against the "postgres" maintenance database.
        var adminBuilder = new NpgsqlConnectionStringBuilder(LiveConnection(config)) { Database = "postgres" };
        await using var conn = new NpgsqlConnection(adminBuilder.ConnectionString);
        await conn.OpenAsync(ct);
        // The name is quoted as an identifier with embedded quotes doubled, since CREATE DATABASE
        // cannot take a parameter; e.g. my"db becomes "my""db".
        string q = "\"" + demoDb!.Replace("\"", "\"\"") + "\"";
        await using var cmd = new NpgsqlCommand("CREATE DATABASE " + q, conn);
        await cmd.ExecuteNonQueryAsync(ct);

        return Results.Ok(new { demo_database = demoDb, created = true, note = "Demo database created. Switch to Demo mode and restart — it seeds itself on first start." });
    }

    /// <summary>
    /// Any failure, including missing rights or an unreachable server, reports false, so "absent"
    /// also covers "could not tell".
    /// </summary>
    private static async Task<bool> DatabaseExistsAsync(Microsoft.Extensions.Configuration.IConfiguration config, string dbName, CancellationToken ct)
    {
        try
        {
            var adminBuilder = new NpgsqlConnectionStringBuilder(LiveConnection(config)) { Database = "postgres" };
            await using var conn = new NpgsqlConnection(adminBuilder.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", conn);
            cmd.Parameters.AddWithValue("n", dbName);
            return (await cmd.ExecuteScalarAsync(ct)) is not null;
        }
        catch { return false; } // no admin rights / no DB server — treat as unknown→absent
    }
}

public sealed record SetModeRequest(string Mode);
