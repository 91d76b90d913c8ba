using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;

namespace Talroria.Edge.Reminders;

/// <summary>
/// The nudge kinds, each stored as its text.
/// <para>
/// <see cref="All"/> is the catalog: one copy, here, that the rest of the code
/// looks kinds up in.
/// </para>
/// </summary>
public static class ReminderKinds
{
    // Stored literally in reminder.settings.kind; never rename one of these.
    public const string InvoiceOverdue = "reminder.invoice-overdue";
    /// <summary>
    /// Each value is the text stored for a rule and looked up by ReminderKinds.Find with an
    /// ordinal, case-sensitive match, so spelling and case must stay exactly as they are.
    /// </summary>
    public const string SalesOrderOverdue = "reminder.sales-order-overdue";
    public const string PurchaseOrderOverdue = "reminder.purchase-order-overdue";
    public const string LowStock = "reminder.low-stock";
    public const string Expiry = "reminder.expiry";
    public const string PdcDue = "reminder.pdc-due";
    /// <summary>
    /// A personal reminder. It has no entry in <see cref="All"/>.
    /// </summary>
    public const string Personal = "reminder.personal";

    /// <summary>
    /// Individually-told representatives per kind per run. Public so UI mirrors
    /// the constant instead of re-typing it.
    /// </summary>
    public const int MaxIndividualPerRun = 10;

    /// <summary>
    /// The advertised catalog. Each entry carries the wording the UI shows and
    /// the defaults a kind starts from.
    /// </summary>
    public static readonly IReadOnlyList<Def> All =
    [
        new Def(InvoiceOverdue, "Overdue sales invoices",
            "A posted sales invoice with a balance still open after its due date.",
            "Remind when overdue by more than (days)", DefaultDays: 0, DefaultRepeatDays: 7,
            NeedsPermission: "sales.view", Route: "/sales/invoices"),
        new Def(SalesOrderOverdue, "Overdue sales orders",
            "A posted sales order with quantity still to deliver after its expected delivery date.",
            "Remind when overdue by more than (days)", DefaultDays: 0, DefaultRepeatDays: 7,
            NeedsPermission: "sales.view", Route: "/sales/orders"),
        new Def(PurchaseOrderOverdue, "Overdue purchase orders",
            "A posted purchase order with quantity still to receive after its expected delivery date.",
            "Remind when overdue by more than (days)", DefaultDays: 0, DefaultRepeatDays: 7,
            NeedsPermission: "purchase.view", Route: "/purchase/orders"),
        new Def(LowStock, "Items below minimum stock",
            "An item whose total on hand is below the minimum stock set on the item.",
            DaysLabel: null, DefaultDays: 0, DefaultRepeatDays: 7,
            NeedsPermission: "inventory.view", Route: "/reports?report=stock-status"),
        new Def(Expiry, "Batches near expiry",
            "A batch with stock on hand that expires within the window, or already has.",
            "Warn this many days before expiry", DefaultDays: 30, DefaultRepeatDays: 7,
            NeedsPermission: "inventory.view", Route: "/reports?report=batch-expiry"),
        new Def(PdcDue, "Post-dated cheques due",
            "A post-dated cheque not yet cleared whose due date is within the window, or already passed.",
            "Warn this many days before the due date", DefaultDays: 3, DefaultRepeatDays: 0,
            NeedsPermission: "accounting.view", Route: "/accounting/pdc"),
    ];

    /// <summary>Looks a kind up by its stored text. Null for an unknown kind.</summary>
    public static Def? Find(string kind) =>
        All.FirstOrDefault(d => string.Equals(d.Kind, kind, StringComparison.Ordinal));

    /// <summary>
    /// One advertised kind.
    /// </summary>
    public sealed record Def(
        string Kind,
        string Label,
        string Help,
        string? DaysLabel,
        int DefaultDays,
        int DefaultRepeatDays,
        string NeedsPermission,
        string Route);
}

/// <summary>
/// The proactive nudges, on the edge binary's schedule.
///
/// One poll task serves every company. A rule's days and repeat cadence are
/// multiples of a day, so a 15-minute tick loses nothing that matters. A failed
/// run leaves the day unmarked, so the next tick runs it again.
/// </summary>
public sealed class ReminderService : BackgroundService
{
    // A quarter-hour is as fresh as any rule needs (the cadence is a multiple of
    // a day), and the first run waits a beat for the host to finish starting.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The timer only decides how often the day check runs; the day check still limits work to one
    /// pass per calendar day.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The data source is shared across ticks; each run opens pooled connections from it and
    /// disposes them rather than holding one open.
    /// </summary>
    private readonly NpgsqlDataSource _db;
    private readonly IHostEnvironment _env;
    private readonly ILogger<ReminderService> _log;

    // One run per day-roll: after the first pass today, later ticks this day
    // are no-ops. A restart re-runs today once.
    private DateOnly? _lastRunDay;

    /// <summary>
    /// Registered as a hosted service, so there is one instance per host and the last-run day lives
    /// only in process memory.
    /// </summary>
    public ReminderService(NpgsqlDataSource db, IHostEnvironment env, ILogger<ReminderService> log)
    { _db = db; _env = env; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Off in development and for the demo data mode.
        if (_env.IsDevelopment() || DataMode.IsDemo) return;

        // Cancellation during the startup delay means the host is stopping, so the service returns
        // without ever running.
        try { await Task.Delay(StartupDelay, stoppingToken); } catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Tick);
        do
        {
            try
            {
                // Local time decides the day, so the rollover happens at local midnight, not UTC
                // midnight.
                var today = DateOnly.FromDateTime(DateTime.Now);
                if (_lastRunDay != today)
                {
                    // The day is marked only after every company has run; an exception anywhere
                    // leaves it unmarked and the whole day, including companies already done, runs
                    // again on the next tick.
                    await RunAllCompaniesAsync(today, stoppingToken);
                    // Cancellation only ends the loop when the stopping token itself fired; other
                    // cancellations fall through to the warning and a retry.
                    _lastRunDay = today;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // A failed run must not take the schedule down: the next tick tries again.
                _log.LogWarning(ex, "Reminder run failed; will retry on the next tick.");
            }
        }
        while (await SafeWaitAsync(timer, stoppingToken));
    }

    /// <summary>
    /// Turns cancellation into false so the do-while ends quietly. A disposed timer also returns
    /// false.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    // Every company that is active and not deleted. The list is read on one
    // pooled connection that is released before the per-company runs.
    private async Task RunAllCompaniesAsync(DateOnly today, CancellationToken ct)
    {
        // The list is materialised up front so no connection is held open across the per-company
        // runs.
        List<Guid> companies;
        await using (var conn = await _db.OpenConnectionAsync(ct))
        {
            companies = (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT id FROM company WHERE is_active AND NOT is_deleted", cancellationToken: ct)))
                .AsList();
        }

        foreach (var companyId in companies)
        {
            // The companies run one after another; an exception here stops the remaining companies
            // until the next tick retries the day.
            var result = await ReminderEngine.RunAsync(_db, companyId, today, _log, ct);
            _log.LogInformation(
                "Reminders for company {Company}: ran={Ran}, told={Told}, personal={Personal}.",
                companyId, result.Ran, result.Kinds.Sum(k => k.Told), result.PersonalDelivered);
        }
    }
}
