/*
 * Runs a background loop that, outside the development environment, waits two minutes after start
 * and then sweeps every thirty minutes. Each sweep opens one connection, lists active undeleted
 * companies, picks the first active Admin user by username as the actor, and calls the document
 * auto-close policy for each company, adding up the closed counts. A failure for one company is
 * logged and the loop goes on to the next; a failure of a whole sweep is logged and retried on the
 * next tick.
 */
using Dapper;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Talroria.Edge.Api;

namespace Talroria.Edge.Domain;

/// <summary>
/// The auto-close sweep: runs the document auto-close policy for every active company, two minutes after start
/// and every half hour after that.
/// </summary>
public sealed class AutoCloseSweepService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(30);

    private readonly NpgsqlDataSource _db;
    private readonly IHostEnvironment _env;
    private readonly ILogger<AutoCloseSweepService> _log;

    public AutoCloseSweepService(NpgsqlDataSource db, IHostEnvironment env, ILogger<AutoCloseSweepService> log)
    {
        _db = db;
        _env = env;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_env.IsDevelopment())
        {
            // Returning here means no sweep ever runs in development.
            return; // keeps hand-run sessions deterministic
        }
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        using var timer = new PeriodicTimer(Tick);
        // The do-while runs the first sweep straight after the startup delay, rather than waiting
        // a further thirty minutes for the timer's first tick.
        do
        {
            try
            {
                await SweepAllAsync(_db, _log, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Auto-close sweep failed; will retry on the next tick.");
            }
        }
        while (await SafeWaitAsync(timer, stoppingToken));
    }

    /// <summary>
    /// Turns a cancelled wait into false, so the loop ends quietly instead of throwing out of
    /// ExecuteAsync.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Sweeps every active, undeleted company. Each company is attempted independently.</summary>
    internal static async Task<int> SweepAllAsync(NpgsqlDataSource db, ILogger? log, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var companies = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT id FROM company WHERE is_active AND NOT is_deleted", cancellationToken: ct))).AsList();
        var total = 0;
        foreach (var companyId in companies)
        {
            // Attribute the sweep to an Admin user at that company.
            var actor = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT ur.user_id FROM user_role ur JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                JOIN app_user u ON u.id = ur.user_id AND u.is_active AND NOT u.is_deleted
                WHERE ur.company_id = @CompanyId AND NOT ur.is_deleted AND r.name = 'Admin'
                ORDER BY u.username LIMIT 1
                """, new { CompanyId = companyId }, cancellationToken: ct));
            // A company with no active Admin user is skipped and adds nothing to the total.
            if (actor is null)
            {
                continue;
            }
            try
            {
                var n = await DocWorkflowPolicy.SweepAutoCloseAsync(conn, null, companyId, actor.Value, null, ct);
                total += n;
                if (n > 0)
                {
                    log?.LogInformation("Auto-close sweep closed {Count} documents for company {Company}.", n, companyId);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log?.LogWarning(ex, "Auto-close sweep for company {Company} failed.", companyId);
            }
        }
        return total;
    }
}
