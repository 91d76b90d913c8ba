using Dapper;
using Npgsql;
using Talroria.Edge.Data;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Api;

/// <summary>
/// Every quarter of an hour (company time), for each company with Service Contracts switched
/// on and at least one active contract:
///
///  - the messages pass, once a day;
///  - the notifications pass for work orders, on every tick;
///  - automatic billing — only when it is switched on, only from the chosen hour onward, and
///    ONLY IF someone is named; at night nobody is signed in, so billing runs as that person.
///
/// The daily passes keep their own "done" stamp per company and day, so each runs once a day.
/// A failed tick is logged and tried again on the next tick.
/// </summary>
public sealed class ServiceContractsAutoService : BackgroundService
{
    private readonly IServiceProvider  _sp;
    private readonly IHostEnvironment _env;
    private readonly ILogger<ServiceContractsAutoService> _log;

    /// <summary>
    /// Stamps live in memory only, so a restart lets each daily pass run again on the same day.
    /// </summary>
    private readonly Dictionary<Guid, DateOnly> _messagesDone = new();
    private readonly Dictionary<Guid, DateOnly> _billingDone   = new();

    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Tick         = TimeSpan.FromMinutes(15);

    public ServiceContractsAutoService(
        IServiceProvider sp, IHostEnvironment env, ILogger<ServiceContractsAutoService> log)
    {
        _sp = sp;
        _env = env;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Development and demo data never run these passes.
        if (_env.IsDevelopment() || DataMode.IsDemo)
            return;

        // Cancellation during the startup wait ends the service without a first tick.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await TickAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Service contracts daily run failed; will retry.");
            }

            try { await Task.Delay(Tick, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        var ds      = _sp.GetRequiredService<NpgsqlDataSource>();
        var secrets = _sp.GetRequiredService<SmtpSecretStore>();
        var now     = ServiceContractsApi.CompanyNow();
        var today   = DateOnly.FromDateTime(now);

        await using var conn = await ds.OpenConnectionAsync(ct);

        var companies = (await conn.QueryAsync<Guid>(
                new CommandDefinition("SELECT DISTINCT company_id FROM sc_contract WHERE NOT is_deleted AND status = 'ACTIVE'",
                                      cancellationToken: ct)))
            .ToList();

        foreach (var companyId in companies)
        {
            try
            {
            // Companies with the module switched off are skipped, even though they have active
            // contracts.
            if (!await ModulesApi.IsOnAsync(conn, companyId, "serviceContracts", ct)) continue;

            // the messages pass, once a day
            if (!_messagesDone.TryGetValue(companyId, out var done) || done != today)
            {
                var r = await ServiceContractsApi.RunMessagesCoreAsync(conn, companyId, secrets, today, ct);
                // Stamped even when some messages failed, so failed ones wait for the next day
                // rather than being resent every quarter hour.
                _messagesDone[companyId] = today;
                if (r.Failed > 0)
                    _log.LogWarning("Service contract reminders for {Company}: {Failed} failed.", companyId, r.Failed);
            }

            // notifications for work orders, on every tick
            await ServiceContractsApi.RunNotificationsAsync(conn, companyId, now, ct);

            // automatic billing — only when switched on, with someone named, from the hour
            // the company chose, once a day
            var s = await ServiceContractsApi.LoadSettingsAsync(conn, companyId, ct);
            // The per-day stamp is checked only after the hour test, so a company whose hour is
            // reached late in the day is still billed that day; once stamped, later ticks the same
            // day skip it even if the run was refused.
            if (AutoBillingDueAt(s, now) && (!_billingDone.TryGetValue(companyId, out var bdone) || bdone != today))
            {
                var outcome = await RunAutoBillingAsync(_sp, companyId, ct);
                // The stamp is written whatever the outcome, so a refusal or partial failure is
                // not retried until the next company day; an exception thrown by the run leaves it
                // unset and the next tick tries again.
                _billingDone[companyId] = today;

                if (outcome.Refused is not null)
                    _log.LogWarning("Service contracts automatic billing did NOT run for {Company}: {Reason}", companyId, outcome.Refused);
                else
                    _log.LogInformation("Service contracts automatic billing ran for {Company}: {Created} invoice(s), {Failed} not raised.",
                        companyId, outcome.Created, outcome.Failures.Count);

                foreach (var f in outcome.Failures)
                    _log.LogWarning("Service contracts automatic billing: {Contract} from {From} not invoiced: {Reason}",
                        f.ContractNo, f.From, f.Message);
            }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Service contracts run failed for {Company}; will retry.", companyId);
            }
        }
    }

    /// <summary>
    /// The outcome of one automatic billing run for one company: the reason it was refused,
    /// or the number of invoices created and the ones that could not be raised.
    /// </summary>
    public sealed record ScAutoBillingRun(string? Refused, int Created, List<ServiceContractsApi.ScBillingFailure> Failures);

    /// <summary>
    /// Compares the company-time hour only, so with AutoBillingHour 18 the first tick at or after
    /// 18:00 qualifies; a value of 0 qualifies on every tick of the day.
    /// </summary>
    internal static bool AutoBillingDueAt(ServiceContractsApi.ScSettings s, DateTime companyNow) =>
        s.AutoBilling && s.AutoBillingUserId is not null && companyNow.Hour >= s.AutoBillingHour;

    internal static async Task<ScAutoBillingRun> RunAutoBillingAsync(
        IServiceProvider sp, Guid companyId, CancellationToken ct)
    {
        var dsA = sp.GetRequiredService<NpgsqlDataSource>();
        var today = ServiceContractsApi.Today();

        NpgsqlConnection conn;
        Guid as_;
        {
            // This connection is closed before billing starts; the generate call is handed the
            // data source, not this connection.
            conn = await dsA.OpenConnectionAsync(ct);
            try
            {
                var (u, refusal) = await ServiceContractsApi
                    .AutoBillingRefusalAsync(conn, companyId, today, ct);
                // A null user means the company has no one named, which is reported as the refusal
                // text "automatic billing is off".
                if (u is null || refusal is not null)
                    return new(refusal ?? "automatic billing is off", 0, new());
                as_ = u.Value;
            }
            finally { await conn.DisposeAsync(); }
        }

        // act AS that person
        await using var scope = sp.CreateAsyncScope();
        var http = new HttpContextAccessor();
        // Billing code reads the caller from the HTTP context, so a synthetic context is built
        // with "sub" set to the named user and "company" set to this company.
        http.HttpContext = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(
                [
                    new System.Security.Claims.Claim("sub",     as_.ToString()),
                    new System.Security.Claims.Claim("company", companyId.ToString())
                ], "service-contracts-auto")),
        };
        var accessor = new Talroria.Edge.Security.UserContextAccessor(
            http,
            dsA,
            scope.ServiceProvider.GetRequiredService<Talroria.Edge.Security.SecuritySchema>(),
            scope.ServiceProvider.GetRequiredService<ILogger<Talroria.Edge.Security.UserContextAccessor>>(),
            scope.ServiceProvider.GetRequiredService<Talroria.Edge.Security.Objects.PermissionResolver>());
        var ctx = new RequestScope(http, dsA, accessor);

        var failures = new List<ServiceContractsApi.ScBillingFailure>();
        var req = new ServiceContractsApi.ScBillingGenerateRequest(
            null, null, null, "AUTO", null, null);
        var res = await ServiceContractsApi.BillingGenerateCoreAsync(
            req,
            scope.ServiceProvider.GetRequiredService<Talroria.Contracts.IEntitlements>(),
            dsA,
            ctx,
            accessor,
            scope.ServiceProvider.GetRequiredService<Talroria.Edge.Domain.IPostingEngine>(),
            ct,
            failures);

        var v = (res as IValueHttpResult)?.Value;
        // The created count is read by reflection from a property named "created" on the result
        // value; if the result type or property name changes, or it is not an int, this silently
        // reports 0.
        var created = v?.GetType().GetProperty("created")?.GetValue(v) is int c ? c : 0;

        // A refused generate call comes back as an ApiError value rather than an exception, so it
        // is turned into a failure entry with an empty contract id and today's date in yyyy-MM-dd.
        if (v is Talroria.Contracts.ApiError refused)
            failures.Add(new(Guid.Empty, null, "-", ServiceContractsApi.Today().ToString("yyyy-MM-dd"),
                "The billing run was refused: " + refused.Message));

        return new(null, created, failures);
    }
}
