using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;

namespace Talroria.Edge.Api;

/// <summary>
/// The daily owner report. A single background task wakes once a minute, finds every company whose
/// configured send time has passed today on one of its chosen weekdays, and mails the digest.
/// A Postgres advisory lock serialises the sweep, so several running instances never send twice.
/// </summary>
public sealed class DailyDigestService : BackgroundService
{
    /// <summary>
    /// One minute is the granularity of a send: a company is mailed on the first sweep at or after
    /// its send time, so it arrives up to about a minute late.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(60);
    // Both sides of the lock use this key.
    private const long AdvisoryLockKey = 6504703455448549703L;

    private readonly NpgsqlDataSource _db;
    private readonly IEntitlements _ent;
    private readonly IHostEnvironment _env;
    private readonly SmtpSecretStore _secrets;
    private readonly ILogger<DailyDigestService> _log;

    public DailyDigestService(NpgsqlDataSource db, IEntitlements ent, IHostEnvironment env,
        SmtpSecretStore secrets, ILogger<DailyDigestService> log)
    {
        _db = db; _ent = ent; _env = env; _secrets = secrets; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Dev and demo never auto-send to a live business's inbox.
        if (_env.IsDevelopment() || DataMode.IsDemo) return;

        using var timer = new PeriodicTimer(Tick);
        // WaitAsync turns shutdown into false, so the loop ends quietly instead of throwing out of
        // ExecuteAsync.
        while (await WaitAsync(timer, stoppingToken))
        {
            try
            {
                // The feature check runs on every tick, so turning the entitlement on or off takes
                // effect without a restart.
                if (_ent.Has(Feature.DailyDigest))
                    await RunOnceAsync(DateTime.Now, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Swallowing here keeps the background service alive; an unhandled exception would
                // stop the sweep for good.
                _log.LogWarning(ex, "Daily owner report tick failed; will retry on the next tick.");
            }
        }
    }

    // WaitForNextTickAsync reports shutdown by cancelling; that is the normal stop path, not an error.
    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>One pass. Returns the number of digests sent.</summary>
    public async Task<int> RunOnceAsync(DateTime now, CancellationToken ct, Guid? onlyCompany = null)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        // Session-level advisory lock on this connection; a connection that dies mid-run takes the
        // lock with it.
        var got = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT pg_try_advisory_lock(@K)", new { K = AdvisoryLockKey }, cancellationToken: ct));
        // Another instance holds the lock and is doing this sweep; skipping is correct, not a
        // failure.
        if (!got) return 0;

        var sent = 0;
        try
        {
            var companies = await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT id FROM company WHERE NOT is_deleted AND (@Only IS NULL OR id = @Only)",
                new { Only = onlyCompany }, cancellationToken: ct));

            // ToList drains the reader before the loop, because the same connection runs more
            // commands inside it.
            foreach (var companyId in companies.ToList())
            {
                var s = await OwnerDigestApi.LoadSettingsAsync(conn, companyId, ct);
                if (!s.Enabled) continue;

                // Local server time decides both the day and the send time; a send time of 09:30
                // fires on the first tick at or after 09:30 on that machine's clock.
                var today = DateOnly.FromDateTime(now);
                // Once a day per company, whether the send succeeds or fails — a bad SMTP config
                // must not retry the same customer every minute. The error waits in settings.
                if (s.LastSentDate == today.ToString("yyyy-MM-dd")) continue;
                // DayOfWeek counts Sunday as 0, so chosen days must use that numbering, for
                // example 1 to 5 for Monday to Friday.
                if (!s.DaysOrAll.Contains((int)now.DayOfWeek)) continue;
                // A malformed send time skips the company every tick without recording an error.
                if (!TimeOnly.TryParseExact(s.SendTime, "HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var sendTime)) continue;
                if (TimeOnly.FromDateTime(now) < sendTime) continue;

                // Mark day-done first, so a process crash mid-send costs one missed digest rather
                // than a duplicate mail on restart.
                await OwnerDigestApi.SaveAsync(conn, companyId, null,
                    s with { LastSentDate = today.ToString("yyyy-MM-dd"), LastError = null }, ct);

                try
                {
                    // The unsaved settings s are passed, so the send sees the state read at the
                    // start of this pass.
                    var r = await OwnerDigestApi.SendAsync(conn, companyId, s, today, _secrets, ct);
                    sent++;
                    // A partial failure still counts as sent; only the notes are recorded so the
                    // owner can see them.
                    if (r.Failed > 0)
                        await OwnerDigestApi.SaveAsync(conn, companyId, null,
                            s with { LastSentDate = today.ToString("yyyy-MM-dd"),
                                     LastError = string.Join("; ", r.Notes) }, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "Daily owner report for {Company} failed.", companyId);
                    // LastSentDate is written again with the error, so a failed send still uses up
                    // the day.
                    await OwnerDigestApi.SaveAsync(conn, companyId, null,
                        s with { LastSentDate = today.ToString("yyyy-MM-dd"),
                                 LastError = ex.Message }, ct);
                }
            }
        }
        finally
        {
            // The unlock uses ct too, so a cancelled pass can leave the lock until the connection
            // is disposed and the session ends.
            await conn.ExecuteAsync(new CommandDefinition(
                "SELECT pg_advisory_unlock(@K)", new { K = AdvisoryLockKey }, cancellationToken: ct));
        }
        return sent;
    }
}
