/*
 * Turns TOTP two-factor sign-in on and off for a user who is already signed in, and reports its
 * status. The user starts enrolment, which stores a new seed in a pending slot, then confirms it
 * with a first code from the phone, which moves the seed into the live slot and issues recovery
 * codes. Turning it off or getting new recovery codes needs the password plus a live or recovery
 * code, checked by ProveAsync. Code checks in confirm and in ProveAsync share one throttle key per
 * user, so wrong tries on either count toward the same lockout.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Auth;

/// <summary>
/// Two-factor sign-in (TOTP). You are already signed in when you turn this
/// on: Start gives you a code to type into your authenticator, Confirm proves
/// the phone got it and switches it on, and we hand back a set of recovery
/// codes (shown once).
/// </summary>
public static class TwoFactorApi
{
    /// <summary>
    /// Used both inside the otpauth URI and as a separate field in the start response, so the
    /// authenticator app and the screen show the same name.
    /// </summary>
    private const string Issuer = "Talroria ERP";

    /// <summary>
    /// Every route needs an authenticated caller, and each handler also returns 401 itself when the
    /// user id cannot be read.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaTwoFactor(this IEndpointRouteBuilder auth)
    {
        auth.MapGet("/2fa/status", StatusAsync).RequireAuthorization();
        auth.MapPost("/2fa/enrol/start", StartAsync).RequireAuthorization();
        auth.MapPost("/2fa/enrol/confirm", ConfirmAsync).RequireAuthorization();
        auth.MapPost("/2fa/disable", DisableAsync).RequireAuthorization();
        auth.MapPost("/2fa/recovery-codes", RegenerateAsync).RequireAuthorization();
        return auth;
    }

    /// <summary>
    /// The user id comes only from the "sub" claim, which must parse as a Guid; a missing or
    /// malformed claim leaves id as Guid.Empty and returns false.
    /// </summary>
    private static bool TryUser(ClaimsPrincipal p, out Guid id)
    {
        id = Guid.Empty;
        var v = p.FindFirstValue("sub");
        return v is not null && Guid.TryParse(v, out id);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every user gets one fixed throttle
    /// key whatever the Guid's usual text form.
    /// </summary>
    private static string Key(Guid userId) => "2fa:" + userId.ToString("N");

    public static async Task<IResult> StatusAsync(ClaimsPrincipal principal, NpgsqlDataSource db, CancellationToken ct)
    {
        if (!TryUser(principal, out var userId)) return Results.Unauthorized();
        await using var conn = await db.OpenConnectionAsync(ct);
        // With no row, Enabled reports false and EnrolledAt is null.
        var row = await TwoFactorStore.GetAsync(conn, userId, ct);
        var policy = await AccessPolicyResolver.ResolveAsync(conn, userId, ct);
        return Results.Ok(new TwoFactorStatusDto(
            row?.Enabled == true, policy.RequireTwoFactor,
            await TwoFactorStore.RecoveryLeftAsync(conn, userId, ct),
            row?.EnrolledAt is { } a ? new DateTimeOffset(DateTime.SpecifyKind(a, DateTimeKind.Utc)) : null));
    }

    public static async Task<IResult> StartAsync(ClaimsPrincipal principal, NpgsqlDataSource db,
        IDataProtectionProvider prot, IAuditWriter audit, CancellationToken ct)
    {
        if (!TryUser(principal, out var userId)) return Results.Unauthorized();
        await using var conn = await db.OpenConnectionAsync(ct);

        var row = await TwoFactorStore.GetAsync(conn, userId, ct);
        // Re-enrolling while two-factor is on would drop the live secret, so it must be turned off
        // first.
        if (row?.Enabled == true)
            return ApiErrors.Conflict("TWO_FACTOR_ALREADY_ON",
                "Two-factor is already on. Turn it off first if you want to enrol a new phone.");

        var username = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT username::text FROM app_user WHERE id = @U", new { U = userId }, cancellationToken: ct));

        // The seed is kept in base32 so the same text can be shown, put in the URI and later
        // decoded in ConfirmAsync.
        var seed = Totp.ToBase32(Totp.NewSeed());
        // Calling Start again overwrites the pending seed, so a phone that scanned an earlier code
        // stops matching. The upsert also clears any live secret, resets last_step to 0 and
        // restores a soft-deleted row.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO user_two_factor (user_id, pending_enc, enabled, updated_by)
VALUES (@U, @P, false, @U)
ON CONFLICT (user_id) DO UPDATE SET pending_enc = EXCLUDED.pending_enc, enabled = false, secret_enc = NULL,
                                    last_step = 0, is_deleted = false, updated_by = @U",
            new { U = userId, P = ProtectedSecret.ProtectSeed(prot, userId, seed) }, cancellationToken: ct));

        await audit.WriteAsync("auth.2fa.enrol.started", "app_user", userId, new { username }, ct);

        // This response is the only place the plain seed leaves the server; the database holds
        // only the protected form.
        return Results.Ok(new TwoFactorEnrolStartDto(seed, Totp.OtpAuthUri(Issuer, username, seed), Issuer, username));
    }

    public static async Task<IResult> ConfirmAsync(TwoFactorCodeRequest req, ClaimsPrincipal principal,
        NpgsqlDataSource db, IDataProtectionProvider prot, LoginThrottle throttle, HttpContext http,
        IAuditWriter audit, CancellationToken ct)
    {
        if (!TryUser(principal, out var userId)) return Results.Unauthorized();
        var ip = http.Connection.RemoteIpAddress?.ToString();

        // The lockout is checked before any database work, so a locked-out caller costs no query.
        if (throttle.RetryAfter(Key(userId), ip) is { } retry)
            return TooMany(http, retry);

        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await TwoFactorStore.GetAsync(conn, userId, ct);
        // Confirming is only valid between Start and a successful Confirm: no row, an enabled row
        // or a row with no pending seed is rejected.
        if (row is null || row.Enabled || row.PendingEnc is null)
            return ApiErrors.Validation("Start the set-up first (scan the code), then enter the 6 digits it shows.");

        // A seed that cannot be unprotected or decoded leaves accepted null, so it is counted as a
        // wrong code rather than thrown.
        var pending = ProtectedSecret.TryUnprotectSeed(prot, userId, row.PendingEnc);
        var raw = pending is null ? null : Totp.FromBase32(pending);
        var accepted = raw is null ? null : Totp.Verify(raw, req.Code, DateTimeOffset.UtcNow, 0);

        // Each wrong code is recorded against both the user key and the caller's IP before
        // replying 401.
        if (accepted is null)
        {
            throttle.RecordFailure(Key(userId), ip);
            await audit.WriteAsync("auth.2fa.enrol.bad-code", "app_user", userId, new { ip }, ct);
            return Results.Json(new ApiError("BAD_TWO_FACTOR",
                "That code is not right. Check the time on your phone and try the next code."), statusCode: 401);
        }

        throttle.RecordSuccess(Key(userId), ip);
        // Copies the pending seed into secret_enc and clears pending_enc in one statement, only
        // while the seed just verified is still pending, so a second confirm changes nothing and is
        // turned away. last_step starts at the step
        // just accepted, which keeps that same code from being used again.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE user_two_factor SET secret_enc = pending_enc, pending_enc = NULL, enabled = true, enrolled_at = now(),
                           last_step = @S, updated_by = @U
WHERE user_id = @U AND enabled = false AND pending_enc = @P",
            new { U = userId, S = accepted.Value, P = row.PendingEnc }, cancellationToken: ct));
        // No row changes when another request already confirmed, or when a new Start replaced the
        // pending seed after it was read above.
        if (updated == 0)
            return ApiErrors.Validation("Start the set-up first (scan the code), then enter the 6 digits it shows.");

        // Recovery codes are only issued after the row update succeeds, so a failed confirm never
        // hands out codes.
        var codes = await TwoFactorStore.NewRecoveryCodesAsync(conn, userId, ct);
        await audit.WriteAsync("auth.2fa.enrolled", "app_user", userId, new { codes = codes.Count }, ct);
        return Results.Ok(new TwoFactorRecoveryCodesDto(codes));
    }

    public static async Task<IResult> DisableAsync(TwoFactorProofRequest req, ClaimsPrincipal principal,
        NpgsqlDataSource db, IDataProtectionProvider prot, LoginThrottle throttle, HttpContext http,
        IAuditWriter audit, CancellationToken ct)
    {
        if (!TryUser(principal, out var userId)) return Results.Unauthorized();
        await using var conn = await db.OpenConnectionAsync(ct);

        var policy = await AccessPolicyResolver.ResolveAsync(conn, userId, ct);
        // The policy check comes before the proof, so a user who may not turn it off uses no
        // password or code attempt.
        if (policy.RequireTwoFactor)
            return ApiErrors.Conflict("TWO_FACTOR_REQUIRED_BY_POLICY",
                "Your role requires two-factor sign-in, so it cannot be turned off.");

        var proof = await ProveAsync(conn, prot, throttle, http, audit, userId, req, "disable", ct);
        if (proof is not null) return proof;

        await TwoFactorStore.ClearAsync(conn, userId, userId, ct);
        await audit.WriteAsync("auth.2fa.disabled", "app_user", userId, new { }, ct);
        return Results.Ok(new OkDto(true));
    }

    public static async Task<IResult> RegenerateAsync(TwoFactorProofRequest req, ClaimsPrincipal principal,
        NpgsqlDataSource db, IDataProtectionProvider prot, LoginThrottle throttle, HttpContext http,
        IAuditWriter audit, CancellationToken ct)
    {
        if (!TryUser(principal, out var userId)) return Results.Unauthorized();
        await using var conn = await db.OpenConnectionAsync(ct);

        var row = await TwoFactorStore.GetAsync(conn, userId, ct);
        // A null row counts as not on, so only enabled users can ask for new recovery codes.
        if (row?.Enabled != true)
            return ApiErrors.Validation("Two-factor is not on.");

        var proof = await ProveAsync(conn, prot, throttle, http, audit, userId, req, "recovery-codes", ct);
        if (proof is not null) return proof;

        var codes = await TwoFactorStore.NewRecoveryCodesAsync(conn, userId, ct);
        await audit.WriteAsync("auth.2fa.recovery-codes.regenerated", "app_user", userId, new { codes = codes.Count }, ct);
        return Results.Ok(new TwoFactorRecoveryCodesDto(codes));
    }

    /// <summary>
    /// To switch two-factor off or to get fresh recovery codes you prove it is
    /// you AND you have the second factor - a stolen session alone cannot.
    /// Returns null when the proof is good.
    /// </summary>
    private static async Task<IResult?> ProveAsync(NpgsqlConnection conn, IDataProtectionProvider prot,
        LoginThrottle throttle, HttpContext http, IAuditWriter audit, Guid userId, TwoFactorProofRequest req,
        string what, CancellationToken ct)
    {
        var ip = http.Connection.RemoteIpAddress?.ToString();
        if (throttle.RetryAfter(Key(userId), ip) is { } retry)
            return TooMany(http, retry);

        var hash = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT password_hash FROM app_user WHERE id = @U", new { U = userId }, cancellationToken: ct));

        // A code with a hyphen is treated as a recovery code and anything else as a TOTP code; a
        // null code goes down the TOTP path.
        var isRecovery = (req.Code ?? "").Contains('-');
        // The checks short-circuit: an empty password fails without hashing, and a wrong password
        // means the second factor is never checked.
        var ok = !string.IsNullOrEmpty(req.Password)
                 && PasswordHasher.Verify(req.Password, hash)
                 && await TwoFactorStore.CheckAsync(conn, prot, userId,
                        isRecovery ? null : req.Code, isRecovery ? req.Code : null,
                        DateTimeOffset.UtcNow, ct) == TwoFactorCheck.Ok;

        if (!ok)
        {
            // Wrong proofs feed the same throttle key as confirm, so bad codes on one endpoint can
            // lock out the other.
            throttle.RecordFailure(Key(userId), ip);
            await audit.WriteAsync("auth.2fa.bad-proof", "app_user", userId, new { what, ip }, ct);
            return Results.Json(new ApiError("BAD_CREDENTIALS", "The password or the code is not right."), statusCode: 401);
        }

        throttle.RecordSuccess(Key(userId), ip);
        // Null means the proof passed; callers go on only when they get null back.
        return null;
    }

    private static IResult TooMany(HttpContext http, TimeSpan retry)
    {
        // Both values round up, and the minutes have a floor of 1: a 90 s retry shows "2
        // minute(s)" with Retry-After 90, and a 20 s retry shows "1 minute(s)" with Retry-After
        // 20.
        var minutes = Math.Max(1, (int)Math.Ceiling(retry.TotalMinutes));
        http.Response.Headers["Retry-After"] = ((int)Math.Ceiling(retry.TotalSeconds)).ToString();
        return Results.Json(new ApiError("TOO_MANY_ATTEMPTS",
            $"Too many wrong tries. Try again in about {minutes} minute(s)."), statusCode: 429);
    }
}
