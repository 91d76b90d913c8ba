using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Auth;

public static partial class AuthApi
{
    /// <summary>
    /// The sign-in shared by password and PIN login: throttle, credential check (with the database
    /// lockout counter), administrator lock, access policy, password age, second factor, seat lease,
    /// then the session. Every refusal before the credentials pass looks the same to the caller.
    /// </summary>
    private static async Task<IResult> SignInAsync(
        string username, string client, string? deviceLabel, HttpContext http, LoginThrottle throttle,
        NpgsqlDataSource db, SeatLeases seats, JwtKeys keys, AuthPolicySettingsDto policy,
        Talroria.Edge.Security.IAuditWriter audit, Func<UserRow, bool> verify, string failureReason,
        string? totp, string? recovery, IDataProtectionProvider prot, CancellationToken ct)
    {
        var ip = ClientIp(http);
        if (throttle.RetryAfter(username, ip) is { } wait)
            return TooManyAttempts(http, wait);

        await using var conn = await db.OpenConnectionAsync(ct);
        var user = await FindUserAsync(conn, username, ct);
        if (user is null || !verify(user))
        {
            throttle.RecordFailure(username, ip);
            if (user is not null)
                await AccountLockout.RecordFailureAsync(conn, user.Id, policy, ct);
            await audit.WriteForUserAsync("auth.login.failed", user?.Id,
                new { username, ip, client, reason = failureReason }, ct);
            return BadCredentials(throttle.AttemptsLeft(username, ip));
        }

        // Only a caller who proved the credentials learns about a lock or a policy refusal.
        var lockState = await AccountLockout.StateAsync(conn, user.Id, ct);
        if (lockState?.IsLocked == true)
            return AccountLocked();
        if (lockState?.TimedLockRemaining(DateTimeOffset.UtcNow) is { } remaining)
            return TooManyAttempts(http, remaining);

        var access = await AccessPolicyResolver.ResolveAsync(conn, user.Id, ct);
        if (AccessRefusal(access, http, client, deviceLabel) is { } refusal)
            return refusal;

        if (policy.PasswordMaxAgeDays > 0
            && await PasswordChangedAtAsync(conn, user.Id, ct) is { } changedAt
            && changedAt.AddDays(policy.PasswordMaxAgeDays) < DateTime.UtcNow)
            return PasswordExpired();

        // The POS PIN door carries no second factor; every other client answers it when enrolled.
        if (client != SeatKinds.Pos)
        {
            var check = await TwoFactorStore.CheckAsync(conn, prot, user.Id, totp, recovery, DateTimeOffset.UtcNow, ct);
            if (check == TwoFactorCheck.Missing)
                return Results.Json(new ApiError("TWO_FACTOR_REQUIRED",
                    "Enter the code from your authenticator app, or one of your recovery codes."), statusCode: 401);
            if (check == TwoFactorCheck.Wrong)
            {
                throttle.RecordFailure(username, ip);
                await audit.WriteForUserAsync("auth.login.failed", user.Id,
                    new { username, ip, client, reason = "wrong-second-factor" }, ct);
                return Results.Json(new ApiError("TWO_FACTOR_INVALID",
                    "The authenticator or recovery code is not valid."), statusCode: 401);
            }
        }

        throttle.RecordSuccess(username, ip);
        await AccountLockout.RecordSuccessAsync(conn, user.Id, ct);

        // The seat is taken only after every check, so refused attempts never hold one.
        var seat = await seats.AcquireAsync(user.Id, client, deviceLabel ?? client, ct);
        if (seat.Status == SeatAcquireStatus.LimitReached)
            return SeatLimit(client, seat);

        // A policy session length makes the session absolute; otherwise the auth policy's timeout.
        var absolute = access.SessionMinutes is not null;
        var ttl = access.SessionMinutes is { } minutes
            ? TimeSpan.FromMinutes(minutes)
            : TimeSpan.FromHours(policy.SessionTimeoutHours);
        var session = await IssueSessionAsync(conn, keys, user, seat.LeaseId, client, ct,
            touchLastLogin: true, sessionTtl: ttl,
            accessTokenSeconds: (int)Math.Min(AccessTokenSeconds, ttl.TotalSeconds), absolute: absolute);
        await audit.WriteForUserAsync("auth.login", user.Id, new { username, ip, client, device = deviceLabel }, ct);
        return Results.Ok(session);
    }
}
