namespace Talroria.Edge.Api.Garage;

using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;


/// <summary>Once a minute — 08:00 in the garage's city is enough resolution, with room to spare.</summary>
public sealed class GarageDailyDigestService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(60);

    /// <summary>An arbitrary advisory lock key (the same value on every machine, so only one runs).</summary>
    private const long AdvisoryLockKey = 6504703455448548434;

    private readonly NpgsqlDataSource _db;
    private readonly IEntitlements _ent;
    private readonly IHostEnvironment _env;
    private readonly GarageDigestRunner _runner;
    private readonly ILogger<GarageDailyDigestService> _log;

    /// <summary>Constructs the service.</summary>
    public GarageDailyDigestService(NpgsqlDataSource db, IEntitlements ent, IHostEnvironment env, GarageDigestRunner runner, ILogger<GarageDailyDigestService> log)
    {
        _db = db; _ent = ent; _env = env; _runner = runner; _log = log;
    }

    /// <summary>Every 60s: if anything is due, the run and its transitions are recorded behind an advisory lock (only one machine runs them).</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_env.IsDevelopment() || DataMode.IsDemo) return;
        using var timer = new PeriodicTimer(Tick);
        while (await SafeWaitAsync(timer, stoppingToken))
        {
            try
            {
                // Nothing to send while the subscription lapsed (the settings are kept).
                if (!_ent.Has(Feature.GarageReports)) continue;
                await using var conn = await _db.OpenConnectionAsync(stoppingToken);
                var gotLock = await conn.ExecuteScalarAsync<bool>(
                    new CommandDefinition("SELECT pg_try_advisory_lock(@Key)", new { Key = AdvisoryLockKey }, cancellationToken: stoppingToken));
                if (!gotLock) continue;
                try { await _runner.TickAsync(DateTimeOffset.UtcNow, zone: null, ct: stoppingToken); }
                finally
                {
                    try { await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_unlock(@Key)", new { Key = AdvisoryLockKey })); }
                    catch { /* tied to the connection; it goes back to the pool */ }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.LogWarning(ex, "Daily report tick failed; will retry on the next tick."); }
        }
    }

    /// <summary>A cancelled wait resolves to false, never throws.</summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }
}
