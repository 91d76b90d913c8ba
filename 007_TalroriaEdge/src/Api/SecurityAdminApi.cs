using System.Data;
using System.Globalization;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>The app's own admin controls - who is in, what is locked, who is signed in where - for
/// a company admin, without anyone's password.</summary>
internal static class SecurityAdminApi
{

    public static IEndpointRouteBuilder MapTalroriaSecurityAdmin(this IEndpointRouteBuilder api)
    {
        api.MapGet("/admin/security/lockouts", LockoutsAsync);
        api.MapPost("/admin/security/lockouts/{userId:guid}/unlock", UnlockAsync);
        api.MapPost("/admin/security/lockouts/{userId:guid}/lock", LockAsync);
        api.MapGet("/admin/security/sign-ins", SignInsAsync);
        api.MapGet("/admin/security/sessions", SessionsAsync);
        api.MapPost("/admin/security/sessions/{leaseId:guid}/sign-out", SignOutSessionAsync);
        api.MapPost("/admin/security/sessions/sign-out-others", SignOutOthersAsync);
        return api;
    }

    /// <summary>Every login in this company with its account lockout and the addresses locked for
    /// guessing. Locked logins come first, then those with the most failures.</summary>
    public static async Task<IResult> LockoutsAsync(NpgsqlDataSource db, RequestScope scope,
        LoginThrottle throttle, IAuthPolicyStore policies, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var policy = await policies.GetAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<LockRow>(new CommandDefinition(
            """
            SELECT u.id AS UserId, u.username::text AS Username, u.full_name AS FullName,
                   u.is_active AS IsActive, u.is_locked AS IsLocked, u.failed_logins AS FailedLogins,
                   CASE WHEN u.locked_until > now() THEN u.locked_until END AS LockedUntil
            FROM app_user u
            WHERE NOT u.is_deleted
              AND EXISTS (SELECT 1 FROM user_role ur
                          WHERE ur.user_id = u.id AND ur.company_id = @C AND NOT ur.is_deleted)
            ORDER BY (u.is_locked OR u.locked_until > now()) DESC, u.failed_logins DESC, u.username
            """,
            new { C = companyId }, cancellationToken: ct));

        // The login's own lockout is only half the cut-off - the addresses that have guessed are cut
        // off too, and that is what stops the next login being tried at all.
        var addressLocks = throttle.ActiveLocks()
            .GroupBy(l => l.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(l => new AddressLockDto(l.Address, l.LockedUntil)).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Address locks are matched ignoring case; a login with none gets an empty list rather
        // than null.
        var lockouts = rows.Select(r => new AccountLockoutDto(r.UserId, r.Username, r.FullName,
            r.IsActive, r.IsLocked, r.FailedLogins, r.LockedUntil is { } until ? Utc(until) : null,
            addressLocks.TryGetValue(r.Username, out var held) ? held : [])).ToList();

        // Returns the threshold settings alongside the rows, so each failure count can be read
        // against the limit that trips the lock.
        return Results.Ok(new AccountLockoutsDto(lockouts,
            policy.LockoutThreshold, AccountLockout.AccountThreshold(policy), policy.LockoutMinutes));
    }

    /// <summary>Clears a login's lockout - both the per-login tally and the address locks held
    /// against it. The person may simply have forgotten their password, and a timed lockout is
    /// not a schedule an admin is waiting on.</summary>
    public static async Task<IResult> UnlockAsync(Guid userId, NpgsqlDataSource db, RequestScope scope,
        LoginThrottle throttle, IAuditWriter audit, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var target = await TargetAsync(conn, companyId, userId, ct);
        if (target is null) return ApiErrors.NotFound("That login was not found in this company.");

        var actor = await scope.UserIdAsync(ct);

        // Clears both the permanent flag and the timed lock together with the failure tally, so
        // the next failure starts counting again from zero.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE app_user SET is_locked = false, failed_logins = 0, locked_until = NULL, updated_by = @Actor
            WHERE id = @Id
            """, new { Id = userId, Actor = actor }, cancellationToken: ct));

        // The address locks are keyed by username, so they are cleared after the database row is
        // updated, using the username read before the update.
        throttle.ClearUser(target.Username);

        // IsLocked and FailedLogins come from the row read before the update, so the audit records
        // the state that was cleared, not the zeros.
        await audit.WriteAsync("auth.account.unlocked", "app_user", userId,
            new { target.Username, target.IsLocked, target.FailedLogins }, ct);
        return Results.Ok(new OkDto(true));
    }

    /// <summary>Locks a login from here, with no expiry - the same lock the lockout threshold
    /// applies, but chosen rather than tripped. Their open sessions are signed out with it, which is
    /// the point: that is what distinguishes this from just preventing the next sign-in.</summary>
    public static async Task<IResult> LockAsync(Guid userId, LockAccountRequest? req, NpgsqlDataSource db,
        RequestScope scope, SeatLeases seats, IAuditWriter audit, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserIdAsync(ct);

        // Checked before any lookup, so an admin cannot lock themselves even if the company check
        // below would pass; their own sessions would be revoked with the lock.
        if (userId == actor)
            return ApiErrors.Validation("You cannot lock your own login - you would be signed out with no way back in.");

        await using var conn = await db.OpenConnectionAsync(ct);

        var target = await TargetAsync(conn, companyId, userId, ct);
        if (target is null) return ApiErrors.NotFound("That login was not found in this company.");

        // Blank or whitespace reasons become null so the audit records no reason rather than an
        // empty one. Longer reasons are cut to their first 200 characters, not rejected.
        var reason = string.IsNullOrWhiteSpace(req?.Reason) ? null : req!.Reason!.Trim();
        if (reason is { Length: > 200 }) reason = reason[..200];

        // The guard and the lock share one transaction, so the lock is written only if the guard's
        // check passed in that same transaction.
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // A non-null result means the guard refused; the transaction is rolled back and that
            // refusal is returned as the response.
            var denied = await AdminGuard.CheckAsync(conn, tx, companyId, userId, true, true, false, "lock this login", ct);
            if (denied is not null)
            {
                await tx.RollbackAsync(ct);
                return denied;
            }

            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE app_user SET is_locked = true, updated_by = @Actor WHERE id = @Id",
                new { Id = userId, Actor = actor }, transaction: tx, cancellationToken: ct));

            await tx.CommitAsync(ct);
        }

        // Sessions are ended only after the lock has committed, so a refused or failed lock never
        // signs anyone out. A null lease revokes every lease of the user.
        var ended = await SessionRevocation.RevokeUserAsync(conn, seats, userId, null, ct);

        // The audit holds the counts actually ended, which may be zero when the login had no open
        // session.
        await audit.WriteAsync("auth.account.locked", "app_user", userId,
            new { target.Username, Reason = reason, ended.LeasesReleased, ended.TokensRevoked }, ct);
        return Results.Ok(new OkDto(true));
    }

    /// <summary>The sign-in history - successful sign-ins, failures and sign-outs, newest first, over
    /// a date range and optionally for one login. Everything is audited already; this is its reader.</summary>
    public static async Task<IResult> SignInsAsync(Guid? userId, string? from, string? to, int? limit,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (!TryInstant(from, out var fromUtc)) return ApiErrors.Validation("from must be a date, e.g. 2026-10-01.");
        if (!TryInstant(to, out var toUtc)) return ApiErrors.Validation("to must be a date, e.g. 2026-10-31.");

        // No limit means 200; the result is kept between 1 and 1000, so 0 gives 1 row and 5000
        // gives 1000.
        var take = Math.Clamp(limit ?? 200, 1, 1000);
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // From is inclusive and To exclusive, so consecutive ranges never count an event twice.
        // Rows with no company are included when their login holds a role in this company, since
        // not every auth event carries one. The actor is shown only when someone other than the
        // subject acted, as with an admin's lock. Ties on time are broken by id, so the order stays
        // stable when events share a timestamp.
        var rows = await conn.QueryAsync<SignInRow>(new CommandDefinition(
            """
            SELECT a.id AS Id, a.at AS At, a.event AS Event,
                   CASE WHEN a.entity = 'app_user' THEN a.entity_id END AS UserId,
                   COALESCE(su.username::text, a.data->>'username') AS Username,
                   a.data->>'client' AS Client,
                   a.data->>'ip' AS Address,
                   COALESCE(a.data->>'reason', a.data->>'via', a.data->>'after') AS Detail,
                   CASE WHEN a.user_id IS DISTINCT FROM a.entity_id THEN au.username::text END AS ActorUsername
            FROM audit_log a
            LEFT JOIN app_user su ON a.entity = 'app_user' AND su.id = a.entity_id
            LEFT JOIN app_user au ON au.id = a.user_id
            WHERE a.event LIKE 'auth.%' AND NOT a.is_deleted
              AND (a.company_id = @C OR (a.company_id IS NULL AND a.entity = 'app_user'
                   AND EXISTS (SELECT 1 FROM user_role ur
                               WHERE ur.user_id = a.entity_id AND ur.company_id = @C AND NOT ur.is_deleted)))
              AND (@UserId::uuid IS NULL OR (a.entity = 'app_user' AND a.entity_id = @UserId::uuid))
              AND (@From::timestamptz IS NULL OR a.at >= @From::timestamptz)
              AND (@To::timestamptz   IS NULL OR a.at <  @To::timestamptz)
            ORDER BY a.at DESC, a.id DESC
            LIMIT @Limit
            """,
            new { C = companyId, UserId = userId, From = fromUtc, To = toUtc, Limit = take }, cancellationToken: ct));

        return Results.Ok(rows.Select(r => new SignInEventDto(r.Id, Utc(r.At), r.Event, r.UserId, r.Username,
            r.Client, r.Address, r.Detail, r.ActorUsername)).ToList());
    }

    /// <summary>Who is signed in: the active seat lease of each login in this company - the device and
    /// app it is on, when it began and when it was last heard from. "Last seen" is what distinguishes
    /// a live session from one that has gone quiet.</summary>
    public static async Task<IResult> SessionsAsync(HttpContext http, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var current = CurrentLease(http);

        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<SessionRow>(new CommandDefinition(
            """
            SELECT sl.id AS LeaseId, u.id AS UserId, u.username::text AS Username, u.full_name AS FullName,
                   sl.kind AS Kind, d.name AS Device, sl.acquired_at AS StartedAt, sl.heartbeat_at AS LastSeenAt
            FROM seat_lease sl
            JOIN app_user u ON u.id = sl.user_id
            LEFT JOIN device d ON d.id = sl.device_id
            WHERE sl.released_at IS NULL AND NOT sl.is_deleted
              AND EXISTS (SELECT 1 FROM user_role ur
                          WHERE ur.user_id = u.id AND ur.company_id = @C AND NOT ur.is_deleted)
            ORDER BY sl.heartbeat_at DESC
            """, new { C = companyId }, cancellationToken: ct));

        // Taken once, so every row in the response is judged against the same cutoff. A row whose
        // last heartbeat is older than StaleAfter is flagged quiet but still listed.
        var staleBefore = DateTimeOffset.UtcNow - SeatLeases.StaleAfter;

        return Results.Ok(rows.Select(r => new ActiveSessionDto(r.LeaseId, r.UserId, r.Username, r.FullName,
            r.Kind, r.Device, Utc(r.StartedAt), Utc(r.LastSeenAt),
            current == r.LeaseId, Utc(r.LastSeenAt) < staleBefore)).ToList());
    }

    /// <summary>Signs one signed-in session out from here. The person on it is put back on the seat
    /// picker, since their lease is gone and can no longer be heartbeated.</summary>
    public static async Task<IResult> SignOutSessionAsync(Guid leaseId, HttpContext http, NpgsqlDataSource db,
        RequestScope scope, SeatLeases seats, IAuditWriter audit, CancellationToken ct)
    {
        var current = CurrentLease(http);
        // Checked before any database work; the caller's own session is ended through the ordinary
        // sign-out, not here.
        if (current == leaseId)
            return ApiErrors.Validation("This is your own session. Use Sign out instead.");

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Scoped to the company, so a lease cannot be reached by ID from another company's admin.
        var lease = await conn.QuerySingleOrDefaultAsync<LeaseRow>(new CommandDefinition(
            """
            SELECT sl.user_id AS UserId, u.username::text AS Username, sl.kind AS Kind
            FROM seat_lease sl JOIN app_user u ON u.id = sl.user_id
            WHERE sl.id = @Id AND sl.released_at IS NULL AND NOT sl.is_deleted
              AND EXISTS (SELECT 1 FROM user_role ur
                          WHERE ur.user_id = u.id AND ur.company_id = @C AND NOT ur.is_deleted)
            """, new { Id = leaseId, C = companyId }, cancellationToken: ct));
        // An unknown id, a released lease or one from another company all give the same answer.
        if (lease is null) return ApiErrors.NotFound("That session has already ended.");

        var ended = await SessionRevocation.RevokeLeaseAsync(conn, seats, lease.UserId, leaseId, ct);

        await audit.WriteAsync("auth.session.ended", "app_user", lease.UserId,
            new { lease.Username, lease.Kind, LeaseId = leaseId, ended.TokensRevoked }, ct);
        return Results.Ok(new SessionsSignOutResultDto(ended.LeasesReleased, ended.TokensRevoked));
    }

    /// <summary>Signs every session in this company out except your own - the "I think someone else
    /// is in here" action.</summary>
    public static async Task<IResult> SignOutOthersAsync(HttpContext http, NpgsqlDataSource db,
        RequestScope scope, SeatLeases seats, IAuditWriter audit, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var current = CurrentLease(http);

        await using var conn = await db.OpenConnectionAsync(ct);

        var leases = (await conn.QueryAsync<(Guid LeaseId, Guid UserId)>(new CommandDefinition(
            """
            SELECT sl.id AS LeaseId, sl.user_id AS UserId
            FROM seat_lease sl
            WHERE sl.released_at IS NULL AND NOT sl.is_deleted
              AND (@Current::uuid IS NULL OR sl.id <> @Current::uuid)
              AND EXISTS (SELECT 1 FROM user_role ur
                          WHERE ur.user_id = sl.user_id AND ur.company_id = @C AND NOT ur.is_deleted)
            """, new { C = companyId, Current = current }, cancellationToken: ct))).AsList();

        var sessions = 0;
        var tokens = 0;
        // Each lease is revoked on its own and the counts are summed, so the totals reflect what
        // each revocation actually ended, not how many rows were read.
        foreach (var (leaseId, userId) in leases)
        {
            var ended = await SessionRevocation.RevokeLeaseAsync(conn, seats, userId, leaseId, ct);
            sessions += ended.LeasesReleased;
            tokens += ended.TokensRevoked;
        }

        // This audit is tied to no single login, so entity and id are null.
        await audit.WriteAsync("auth.sessions.ended-others", null, null,
            new { Sessions = sessions, TokensRevoked = tokens }, ct);
        return Results.Ok(new SessionsSignOutResultDto(sessions, tokens));
    }

    /// <summary>
    /// A missing claim or one that is not a GUID both give null.
    /// </summary>
    private static Guid? CurrentLease(HttpContext http) =>
        Guid.TryParse(http.User.FindFirst("lease")?.Value, out var leaseId) ? leaseId : null;

    /// <summary>Reads a date or an instant off the wire. Empty is not an error - it means no bound on
    /// that side - which is what lets "sign-ins" default to everything.</summary>
    private static bool TryInstant(string? value, out DateTimeOffset? instant)
    {
        instant = null;
        // Null, empty or whitespace-only input means no bound on that side, not an error.
        if (string.IsNullOrWhiteSpace(value)) return true;

        // AssumeUniversal reads a bare date or time as UTC, so a date alone is midnight UTC.
        // AdjustToUniversal then turns an explicit offset into UTC, so 10:00+02:00 becomes 08:00Z.
        if (DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            instant = parsed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null for a deleted login or one with no live role in this company, which the callers
    /// report as not found.
    /// </summary>
    private static Task<TargetRow?> TargetAsync(NpgsqlConnection conn, Guid companyId, Guid userId, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<TargetRow>(new CommandDefinition(
            """
            SELECT u.username::text AS Username, u.is_locked AS IsLocked, u.failed_logins AS FailedLogins
            FROM app_user u
            WHERE u.id = @Id AND NOT u.is_deleted
              AND EXISTS (SELECT 1 FROM user_role ur
                          WHERE ur.user_id = u.id AND ur.company_id = @C AND NOT ur.is_deleted)
            """, new { Id = userId, C = companyId }, cancellationToken: ct));

    /// <summary>Audit timestamps come back with Kind unknown (timestamptz to DateTime), and written as
    /// UTC - stamp the Kind rather than converting the local representation.</summary>
    internal static DateTimeOffset Utc(DateTime at) =>
        new(at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at.ToUniversalTime());

    private sealed record LockRow(Guid UserId, string Username, string? FullName, bool IsActive,
        bool IsLocked, int FailedLogins, DateTime? LockedUntil);

    private sealed record SignInRow(Guid Id, DateTime At, string Event, Guid? UserId, string? Username,
        string? Client, string? Address, string? Detail, string? ActorUsername);

    private sealed record SessionRow(Guid LeaseId, Guid UserId, string Username, string? FullName,
        string Kind, string? Device, DateTime StartedAt, DateTime LastSeenAt);

    private sealed record LeaseRow(Guid UserId, string Username, string Kind);

    private sealed record TargetRow(string Username, bool IsLocked, int FailedLogins);
}
