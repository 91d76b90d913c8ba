namespace Talroria.Edge.Licensing;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

// Background service. Loads the local trial state on the first cycle and
// syncs it every Interval while no adopted entitlement is present, then
// applies the elapsed clock via Tick().
public sealed class EvaluationService(
    EvaluationEntitlements ent,
    IServiceProvider sp,
    ILogger<EvaluationService> log)
    : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        var first = true;
        // do/while runs the first cycle immediately at startup. Later cycles wait one Interval
        // each.
        do
        {
            try
            {
                // When an adopted entitlement exists, the trial is not synced.
                if (ent.Adopted == null)
                {
                    // The data source is optional. Without one, no load or sync happens, but Tick
                    // still advances the clock.
                    if (sp.GetService(typeof(NpgsqlDataSource)) is NpgsqlDataSource db)
                    {
                        // First cycle after startup: load the local state before syncing.
                        if (first)
                            await ent.Trial.LoadFromDatabaseAsync(db, ct);
                        await ent.Trial.SyncAsync(db, ct);
                    }
                    // Ticks only while no adopted entitlement exists, so once adopted the trial
                    // clock stops moving.
                    ent.Tick();
                    // If the tick left state that still needs reporting, sync again right away.
                    if (ent.Trial.NeedsSync && sp.GetService(typeof(NpgsqlDataSource)) is NpgsqlDataSource resync)
                        await ent.Trial.SyncAsync(resync, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Any other failure is swallowed so the loop survives. The next attempt comes on
                // the following tick, 15 minutes later.
                log.LogWarning(ex, "Evaluation sync failed; will retry in {Minutes} minutes", Interval.TotalMinutes);
            }
            // Cleared after every cycle, even one that threw, so the load is attempted only on the
            // first cycle.
            first = false;
        } while (await timer.WaitForNextTickAsync(ct));
    }
}

public sealed record EvaluationResolution(
    EvaluationPhase Phase,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndsAt,
    DateTimeOffset EffectiveNow);

public sealed record EvaluationInfo(
    string Phase,
    DateTimeOffset StartedAt,
    DateTimeOffset EndsAt,
    int DaysLeft,
    int TotalDays,
    string RegisterUrl);
