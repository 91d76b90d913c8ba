/*
 * Sends notifications for owner documents that are expiring or have expired. RunIfDueAsync
 * throttles the sweep per company through an in-memory map of last start times, which Touch
 * clears, and then calls RunAsync. RunAsync fixes one site date and collects the ledger rows for
 * it. It finds each owner kind's audience once. For every row it writes a title, a body counting
 * the days to or since expiry, and a link to the owner's page, all in one transaction committed at
 * the end.
 */
using System.Collections.Concurrent;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Documents expiring - the notifications around the owner document ledgers.
///
/// <b>It scans the ledgers itself</b> (<c>GarageOwnerDocsApi.CollectAsync</c>) and,
/// for every expiring or expired row, notifies the users whose roles hold the owner
/// kind's keys, or who hold the Admin role. The notification deep-links to the
/// owner's own page.
///
/// <b>Clock.</b> One site date for the whole sweep, passed into every predicate
/// as a parameter - never <c>CURRENT_DATE</c> - and used for the notification text too.
///
/// <b>When.</b> At most once per 30 minutes per company through
/// <see cref="RunIfDueAsync"/>; <see cref="Touch"/> makes the next call run at once.
/// </summary>
public static class GarageExpiryAlerts
{
    /// <summary>The kind every expiry notification carries.</summary>
    public const string Kind = "garage.doc.expiring";

    /// <summary>
    /// The minimum gap between two automatic sweeps of the same company.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Maps a company id to the UTC time its last sweep started. It lives in process memory, so
    /// each process keeps its own throttle, and after start-up the first call for a company always
    /// runs.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DateTime> LastRun = new();

    /// <summary>Which permission keys decide who gets an owner's warning (see class docs).</summary>
    private static string[] KeysFor(string ownerKind) =>
        ownerKind switch
        {
            "EMPLOYEE" => new[] { "employees.view" },
            "COMPANY" => new[] { "settings.amend" },
            "VEHICLE" => new[] { "garage.bookings.view", "garage.vehicles.view" },
            _ => new[] { "garage.bookings.view" },
        };

    /// <summary>Where an owner's notification deep-links: the page that holds the owner's record.</summary>
    private static string RouteFor(string ownerKind, Guid ownerId) =>
        ownerKind switch
        {
            "EMPLOYEE" => "/employees",
            "VEHICLE" => $"/garage/vehicles/{ownerId}",
            "COMPANY" => "/settings/company",
            _ => $"/garage/customers/{ownerId}",
        };

    /// <summary>A document was saved or removed: the next call runs the scan at once.</summary>
    public static void Touch(Guid companyId) => LastRun.TryRemove(companyId, out _);

    /// <summary>
    /// Runs the scan at most once per <see cref="Every"/> per company, and swallows
    /// every failure except cancellation: a failed scan is retried on the next call.
    /// </summary>
    public static async Task RunIfDueAsync(NpgsqlDataSource db, Guid companyId, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // For example, a sweep started 20 minutes ago returns here, while one started 31 minutes
        // ago falls through and runs again.
        if (LastRun.TryGetValue(companyId, out var last) && now - last < Every) return;
        // Stamped before the scan, so a call that arrives while a sweep is still running sees a
        // fresh time and skips instead of starting a second sweep.
        if (!(last == default ? LastRun.TryAdd(companyId, now) : LastRun.TryUpdate(companyId, now, last))) return;
        try
        {
            await RunAsync(db, companyId, clockOverride: null, ct);
        }
        catch (OperationCanceledException)
        {
            throw; // the host is stopping
        }
        catch
        {
            LastRun.TryRemove(companyId, out _); // retry on the next occasion
        }
    }

    /// <summary>Runs unconditionally. Returns the number of expiring rows scanned.</summary>
    public static async Task<int> RunAsync(
        NpgsqlDataSource db, Guid companyId, GarageClock? clockOverride, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // ONE clock for the whole sweep: every predicate in
        // GarageOwnerDocsApi.CollectAsync compares against this `today`, and the
        // notification text below builds from the same date.
        var clock = clockOverride ?? await GarageClock.CreateAsync(conn, null, companyId, null, null, ct);
        var today = clock.Today;
        var rows = await GarageOwnerDocsApi.CollectAsync(conn, companyId, today, 0, ct);
        // An empty result returns 0 before any transaction is opened.
        if (rows.Count == 0) return 0;

        // Every audience query and every notification call shares this transaction. Nothing is
        // committed until the loop ends, and a failure mid-loop leaves it uncommitted.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // ONE audience query per owner KIND: the active users whose role is Admin or
        // allows one of the kind's keys. A kind with no rows never asks the database.
        var byKind = new Dictionary<string, List<Guid>>();
        foreach (var r in rows)
        {
            // The audience is cached per kind even when it is empty, so a kind nobody may see is
            // queried once and its rows are skipped below.
            if (!byKind.TryGetValue(r.OwnerKind, out var audience))
                byKind[r.OwnerKind] = audience = (await conn.QueryAsync<Guid>(new CommandDefinition(@"
SELECT DISTINCT u.id
FROM app_user u
JOIN user_role ur ON ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
WHERE u.is_active AND NOT u.is_deleted
  AND (r.name = @Admin OR EXISTS (SELECT 1 FROM role_permission rp
                                   WHERE rp.role_id = r.id AND rp.perm_key = ANY(@Keys) AND rp.allowed AND NOT rp.is_deleted))",
                    new { CompanyId = companyId, Admin = "Admin", Keys = KeysFor(r.OwnerKind) },
                    tx, cancellationToken: ct))).ToList();

            if (audience.Count == 0) continue;

            // Days until expiry; negative once the document has expired.
            var days = DateOnly.ParseExact(r.Expiry, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture).DayNumber - today.DayNumber;

            // A company document's owner has no code, so the message names the owner alone.
            var who = r.OwnerKind == "COMPANY" ? r.OwnerName : $"{r.OwnerName} ({r.OwnerCode})";
            var title = days < 0
                ? $"{r.DocTypeName} of {who} expired on {r.Expiry}"
                : $"{r.DocTypeName} of {who} expires on {r.Expiry}";
            // Zero is its own case, and the plural drops its s for exactly one day: 1 gives 1 day
            // left, 2 gives 2 days left.
            var body = days switch
            {
                < 0 => $"Expired {-days} day{(-days == 1 ? "" : "s")} ago. Attach the renewed document.",
                0 => "Expires today. Attach the renewed document as soon as you have it.",
                _ => $"{days} day{(days == 1 ? "" : "s")} left. Renew it and attach the new document.",
            };

            await Notifier.NotifyAsync(conn, tx, companyId, audience, Kind, title, body,
                RouteFor(r.OwnerKind, r.OwnerId), docId: null, ct: ct);
        }

        await tx.CommitAsync(ct);
        // The count includes rows that were skipped because their kind had no audience.
        return rows.Count;
    }
}
