/*
 * Serves the /api/auth endpoints, checking passwords, POS PINs and a recovery code read from a
 * file on the server against app_user rows. Sign-ins get a signed HMAC-SHA256 access token and an
 * opaque refresh token shaped 'user.token.secret'. Only a SHA-256 hash of the secret is kept, as a
 * JSON row in app_setting with company_id NULL, next to its expiry, client kind, seat lease id and
 * absolute flag. IssueSessionAsync mints both tokens for sign-in and for RefreshAsync, which
 * consumes one row and writes the next. Resets, recovery, password changes and logout revoke those
 * rows by key prefix and release seat leases.
 */
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Auth;

/// <summary>
/// Login + session endpoints (/api/auth). Credentials are verified against
/// app_user, and the app gets a short-lived JWT access token plus a rotating
/// refresh token. The access token carries the occupied seat lease.
/// </summary>
public static partial class AuthApi
{
    /// <summary>
    /// Tokens are signed with these values, so whatever validates bearer tokens has to expect the
    /// same issuer and audience.
    /// </summary>
    public const string Issuer = "talroria-edge";
    public const string Audience = "talroria";
    /// <summary>
    /// 900 seconds is 15 minutes; RefreshAsync passes a shorter lifetime when the session has less
    /// time left.
    /// </summary>
    public const int AccessTokenSeconds = 900;
    /// <summary>
    /// Lifetime of a rolling session's refresh row, used by IssueSessionAsync when no session
    /// length is passed.
    /// </summary>
    public static readonly TimeSpan RefreshTtl = TimeSpan.FromHours(12);

    /// <summary>
    /// How long a used/revoked refresh record is kept around before the GC
    /// sweep deletes it.
    /// </summary>
    public static readonly TimeSpan RefreshPurgeAfter = TimeSpan.FromDays(7);

    internal static readonly TimeSpan LastAdminLockCap = TimeSpan.FromMinutes(2);

    // Refresh tokens live in app_setting (company_id NULL, key
    // "auth.refresh.<userNoDashes>.<tokenNoDashes>"). Revocation = soft-delete
    // (is_deleted).
    private const string RefreshKeyPrefix = "auth.refresh.";

    /// <summary>
    /// File name used under the machine-wide application data folder when no code file path is
    /// configured.
    /// </summary>
    private const string DefaultRecoveryFileName = "server-recovery.key";

    /// <summary>
    /// Whether the server still needs first-run setup: true while an active
    /// account still holds the placeholder password hash.
    /// </summary>
    public static async Task<IResult> NeedsSetupAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // Setup stays pending while any active, non-deleted account still has the placeholder
        // hash, and turns false only once every such account has a real password.
        var needs = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                SELECT EXISTS (
                    SELECT 1
                    FROM app_user
                    WHERE password_hash = @Placeholder AND is_active AND NOT is_deleted
                )
                """,
                new { Placeholder = "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA" }, cancellationToken: ct));
        return Results.Ok(new AuthStatusDto(needs));
    }

    /// <summary>
    /// Finishes first-run setup: writes the chosen username/password/PIN onto
    /// the account still holding the placeholder hash, grants it the Admin
    /// role and applies the new-install defaults. Once a password is set this
    /// endpoint refuses.
    /// </summary>
    public static async Task<IResult> SetupAsync(
        AuthSetupRequest req, NpgsqlDataSource db, IAuthPolicyStore policies,
        CancellationToken ct)
    {
        // Every input is checked against the stored password and PIN policy before any database
        // work, so a rejected request changes nothing.
        var policy = await policies.GetAsync(ct);
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return ApiErrors.Validation("username is required.");
        var failure = policy.DescribePasswordFailure(req.Password);
        if (failure != null) return ApiErrors.Validation(failure);
        // The PIN is optional: a null or empty PIN skips this check, and later the stored PIN hash
        // is left untouched.
        if (req.PosPin is { Length: > 0 } pin
            && policy.DescribePinFailure(pin, "posPin") is { } pinFailure)
            return ApiErrors.Validation(pinFailure);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Prefers an active account that already has the requested name; otherwise it takes the
        // first placeholder account by username, which is then renamed in the same update.
        var user = await FindUserAsync(conn, username, ct) ?? await conn.QuerySingleOrDefaultAsync<UserRow>(
            new CommandDefinition(
                """
                SELECT id AS Id, username AS Username, full_name AS FullName,
                       password_hash AS PasswordHash, pos_pin_hash AS PosPinHash
                FROM app_user
                WHERE password_hash = @Placeholder AND is_active AND NOT is_deleted
                ORDER BY username
                LIMIT 1
                """,
                new { Placeholder = "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA" }, cancellationToken: ct));
        if (user is null)
            return ApiErrors.NotFound("No first-run administrator account is waiting for setup.");
        // Reached when the requested username belongs to an account that already has its own
        // password; setup never overwrites a real password.
        if (!string.Equals(user.PasswordHash, "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA", StringComparison.Ordinal))
            return ApiErrors.Conflict("ALREADY_CONFIGURED", "This account already has a password set.");

        // This query has no is_active or is_deleted filter, so inactive and soft-deleted rows also
        // block the name.
        var duplicate = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                SELECT EXISTS (
                    SELECT 1
                    FROM app_user
                    WHERE username = @Username AND id <> @UserId
                )
                """,
                new { Username = username, UserId = user.Id }, cancellationToken: ct));
        if (duplicate)
            return ApiErrors.Validation($"username '{username}' already exists.");

        // An empty PosPin leaves pinHash null, and the COALESCE below keeps whatever PIN hash the
        // row already had.
        var hash = PasswordHasher.Hash(req.Password);
        var pinHash = string.IsNullOrEmpty(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin);
        // Inside SET, username and full_name read the row's old values, so the full-name test
        // checks the name before the rename. A blank full name, or the seeded account's name,
        // becomes Administrator.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE app_user
                SET username      = @Username,
                    full_name     = CASE WHEN NULLIF(full_name, '') IS NULL OR lower(username) = 'jdoe' THEN 'Administrator' ELSE full_name END,
                    password_hash = @PasswordHash,
                    pos_pin_hash  = COALESCE(@PinHash, pos_pin_hash),
                    updated_by    = @UserId
                WHERE id = @UserId
                """,
                new { Username = username, PasswordHash = hash, PinHash = pinHash, UserId = user.Id },
                cancellationToken: ct));
        // Grant Admin in the account's existing company scope, or else the ABC company.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO user_role (user_id, role_id, company_id)
                SELECT @UserId, r.id, c.id
                FROM role r
                CROSS JOIN LATERAL (
                    SELECT company_id, 1 AS pri
                    FROM user_role
                    WHERE user_id = @UserId AND NOT is_deleted
                    UNION ALL
                    SELECT id, 2
                    FROM company
                    WHERE code = 'ABC' AND NOT is_deleted
                    ORDER BY pri, company_id
                    LIMIT 1
                ) existing_scope
                JOIN company c ON c.id = existing_scope.company_id
                WHERE r.name = 'Admin' AND NOT r.is_deleted
                  AND NOT EXISTS (
                      SELECT 1 FROM user_role ur
                      WHERE ur.user_id = @UserId AND ur.role_id = r.id
                        AND ur.company_id = c.id AND NOT ur.is_deleted
                  )
                """,
                new { UserId = user.Id }, cancellationToken: ct));
        // Mark setup as claimed for the ABC company.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO app_setting (company_id, key, value, updated_by)
                SELECT c.id, 'garage.setup-claimed', '{"claimed":true}'::jsonb, @UserId
                FROM company c WHERE c.code = 'ABC' AND NOT c.is_deleted
                ON CONFLICT (company_id, key) DO NOTHING
                """,
                new { UserId = user.Id }, cancellationToken: ct));
        // Seed the default workshop profile for the new install.
        var setupTenant = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition("SELECT id FROM company WHERE code = 'ABC' AND NOT is_deleted", cancellationToken: ct));
        // The workshop defaults are applied only when the company coded ABC exists. Without that
        // company the claimed marker is not written either, because its insert selects from the
        // same company, and setup still returns OK.
        if (setupTenant is { } setupTenantId)
            await Api.Garage.GarageWorkshopProfile.ApplyNewInstallDefaultAsync(
                conn, setupTenantId, user.Id, ct);
        // The grant insert skips an existing live grant and the marker insert ignores a conflict,
        // so neither adds a duplicate row.
        return Results.Ok(new OkDto(true));
    }

    /// <summary>
    /// Username+password login for the DESKTOP, WEB and MOBILE clients;
    /// responds with tokens and the user's roles.
    /// </summary>
    public static async Task<IResult> LoginAsync(
        AuthLoginRequest req, HttpContext http, LoginThrottle throttle,
        NpgsqlDataSource db, SeatLeases seats, JwtKeys keys,
        IAuthPolicyStore policies, Talroria.Edge.Security.IAuditWriter audit,
        IDataProtectionProvider prot, CancellationToken ct)
    {
        // The policy is loaded once here and handed to SignInAsync together with the verify
        // callback.
        var policy = await policies.GetAsync(ct);
        // The client kind is trimmed and upper-cased, so ' web ' passes as WEB. Any other value,
        // or null, is refused before any lookup.
        var client = req.Client?.Trim().ToUpperInvariant();
        if (client is not ("DESKTOP" or "WEB" or "MOBILE"))
            return ApiErrors.Validation("client must be DESKTOP, WEB, or MOBILE.");
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(req.Password))
            return ApiErrors.Validation("username and password are required.");

        // Second-factor answers are accepted together with the password.
        return await SignInAsync(
            username, client, deviceLabel: null, http, throttle, db, seats, keys, policy, audit,
            verify: user => PasswordHasher.Verify(req.Password, user.PasswordHash),
            failureReason: "wrong-password", totp: req.TwoFactorCode, recovery: req.RecoveryCode,
            prot, ct);
    }

    /// <summary>
    /// POS sign-in: username + the user's per-person PIN
    /// (app_user.pos_pin_hash), at a named terminal.
    /// </summary>
    public static async Task<IResult> PinLoginAsync(
        AuthPinLoginRequest req, HttpContext http, LoginThrottle throttle,
        NpgsqlDataSource db, SeatLeases seats, JwtKeys keys,
        IAuthPolicyStore policies, Talroria.Edge.Security.IAuditWriter audit,
        IDataProtectionProvider prot, CancellationToken ct)
    {
        // PIN sign-in needs a terminal name. It becomes the device label, and the client kind is
        // fixed to POS.
        var policy = await policies.GetAsync(ct);
        var terminal = req.Terminal?.Trim();
        if (string.IsNullOrWhiteSpace(terminal))
            return ApiErrors.Validation("terminal is required.");
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(req.Pin))
            return ApiErrors.Validation("username and pin are required.");

        // Unlike LoginAsync, no second-factor code or recovery code is passed, and the PIN is
        // checked against pos_pin_hash instead of the password hash.
        return await SignInAsync(
            username, client: "POS", deviceLabel: terminal, http, throttle, db, seats, keys, policy, audit,
            verify: user => PasswordHasher.Verify(req.Pin, user.PosPinHash),
            failureReason: "wrong-pin", totp: null, recovery: null,
            prot, ct);
    }

    /// <summary>
    /// Password reset authorised by the local server recovery code. Resets the
    /// named active user: new password, optional new POS PIN, failed attempts
    /// and locks cleared, every refresh token and seat lease revoked, second
    /// factor cleared. The recovery key is rotated afterwards.
    /// </summary>
    public static async Task<IResult> ResetPasswordAsync(
        AuthResetPasswordRequest req, NpgsqlDataSource db, IAuthPolicyStore policies,
        IConfiguration config, Talroria.Edge.Security.IAuditWriter audit, CancellationToken ct,
        LoginThrottle? throttle = null, HttpContext? http = null, SeatLeases? seats = null)
    {
        // The reset core signals failure by returning a null user with the error result, and that
        // result is passed back as is.
        var (result, user) = await ResetCoreAsync(req, db, policies, config, audit, ct, throttle, http, seats, "reset-password");
        if (user is null)
            return result;
        // Rotation runs only after a successful reset, and its outcome is reported to the caller
        // in the response.
        var keyRotated = await RotateRecoveryKeyAsync(config, audit, user.Id, "reset-password", ct);
        return Results.Ok(new AuthResetPasswordResultDto(true, keyRotated));
    }

    /// <summary>
    /// Shared reset mechanism behind both public doors: proof (server recovery
    /// code), policy checks, then the write. The returned user is null on
    /// failure, otherwise the reset account.
    /// </summary>
    private static async Task<(IResult Result, UserRow? User)> ResetCoreAsync(
        AuthResetPasswordRequest req, NpgsqlDataSource db, IAuthPolicyStore policies,
        IConfiguration config, Talroria.Edge.Security.IAuditWriter audit, CancellationToken ct,
        LoginThrottle? throttle, HttpContext? http, SeatLeases? seats, string via)
    {
        // Checks run in this order: username, recovery code present, password policy, optional PIN
        // policy, and then the code itself.
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return (ApiErrors.Validation("username is required."), null);
        if (string.IsNullOrWhiteSpace(req.RecoveryCode))
            return (ApiErrors.Validation("recovery code is required."), null);

        var policy = await policies.GetAsync(ct);
        if (policy.DescribePasswordFailure(req.NewPassword) is { } failure)
            return (ApiErrors.Validation(failure), null);
        if (req.PosPin is { Length: > 0 } pin
            && policy.DescribePinFailure(pin, "posPin") is { } pinFailure)
            return (ApiErrors.Validation(pinFailure), null);

        // Proof first: without the local code a caller learns nothing about
        // whether the username exists.
        var serverCode = await ReadServerRecoveryCodeAsync(config, ct);
        // A missing or blank code file gives null and is refused the same way as a wrong code. The
        // audit records whether the file was present.
        if (serverCode is null || !SecretEquals(serverCode, req.RecoveryCode))
        {
            await audit.WriteForUserAsync("auth.recovery.bad-code", null, new
            {
                username, via, ip = http is null ? null : ClientIp(http), keyFilePresent = serverCode is not null,
            }, ct);
            return (BadRecoveryCode(), null);
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        // Lookup is by exact username among active, non-deleted accounts. Locked accounts are
        // still found here, since the update below unlocks them.
        var user = await FindUserAsync(conn, username, ct);
        if (user is null)
            return (ApiErrors.NotFound("No active user exists with that username."), null);

        var hash = PasswordHasher.Hash(req.NewPassword);
        // A blank or whitespace-only PosPin leaves the stored PIN hash in place through the
        // COALESCE.
        var pinHash = string.IsNullOrWhiteSpace(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin);
        // The manual lock, the failed-login count and any timed lockout are cleared together with
        // the new hash, so the account can sign in at once.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE app_user
                SET password_hash = @PasswordHash,
                    pos_pin_hash = COALESCE(@PinHash, pos_pin_hash),
                    is_locked = false,
                    failed_logins = 0,
                    locked_until = NULL,
                    updated_by = @UserId
                WHERE id = @UserId
                """,
                new { PasswordHash = hash, PinHash = pinHash, UserId = user.Id },
                cancellationToken: ct));
        // Every live refresh token AND seat lease for this user.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE app_setting SET is_deleted = true
                WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
                """,
                new { Prefix = RefreshKeyPrefix + user.Id.ToString("N") + "." }, cancellationToken: ct));
        // The refresh rows above are revoked even when no SeatLeases is supplied; seat leases are
        // revoked only when one is.
        if (seats is not null)
        {
            await SessionRevocation.RevokeUserAsync(conn, seats, user.Id, null, ct);
        }
        // A recovered account restarts its second factor at setup.
        var twoFactorCleared = await TwoFactorStore.ClearAsync(conn, user.Id, null, ct);

        // The audit records whether a new PIN was set and whether a second factor was cleared,
        // together with the door that was used.
        await audit.WriteForUserAsync("auth.password.reset.server", user.Id, new
        {
            username = user.Username,
            posPinReset = pinHash is not null,
            twoFactorCleared,
            via,
            ip = http is null ? null : ClientIp(http),
        }, ct);
        // Clearing the throttle entry for this username lets the owner sign in right after the
        // reset. This is skipped when no throttle is injected.
        throttle?.ClearUser(username);
        return (Results.Ok(new OkDto(true)), user);
    }

    /// <summary>
    /// Signed-in password change: the current password must match; every
    /// other session's refresh tokens are revoked, the calling one is kept.
    /// </summary>
    public static async Task<IResult> ChangePasswordAsync(
        ClaimsPrincipal principal, AuthChangePasswordRequest req, NpgsqlDataSource db,
        IAuthPolicyStore policies, Talroria.Edge.Security.IAuditWriter audit, CancellationToken ct)
    {
        // The user id comes from the token's sub claim, and a missing or unparsable claim returns
        // 401.
        if (!TryGetGuidClaim(principal, "sub", out var userId))
            return Results.Unauthorized();
        if (string.IsNullOrEmpty(req.CurrentPassword))
            return ApiErrors.Validation("current password is required.");

        var policy = await policies.GetAsync(ct);
        if (policy.DescribePasswordFailure(req.NewPassword) is { } failure)
            return ApiErrors.Validation(failure);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The id lookup also skips locked accounts, so a locked user's still-valid token cannot
        // change the password.
        var user = await FindUserByIdAsync(conn, userId, ct);
        if (user is null)
            return Results.Unauthorized();
        // A wrong current password gets its own BAD_CREDENTIALS 401. This path records nothing
        // with the throttle or the lockout counter.
        if (!PasswordHasher.Verify(req.CurrentPassword, user.PasswordHash))
            return Results.Json(new ApiError(
                "BAD_CREDENTIALS", "Current password is incorrect."), statusCode: 401);
        // Reuse rules are checked only after the current password has been proven.
        if (await PasswordRules.ReuseProblemAsync(conn, user.Id, req.NewPassword, policy, ct) is { } reuse)
            return ApiErrors.Validation(reuse);

        await conn.ExecuteAsync(
            new CommandDefinition(
                "UPDATE app_user SET password_hash = @Hash, updated_by = @Id WHERE id = @Id",
                new { Hash = PasswordHasher.Hash(req.NewPassword), Id = user.Id }, cancellationToken: ct));
        // The return value is ignored. Without a lease claim, leaseId stays empty and the query
        // below revokes every refresh row of the user.
        TryGetGuidClaim(principal, "lease", out var leaseId);
        // The prefix is 'auth.refresh.' followed by the user id without dashes and a dot. It
        // matches all of this user's refresh keys and no other user's.
        var prefix = RefreshKeyPrefix + user.Id.ToString("N") + ".";
        // Rows whose stored leaseId equals the caller's lease survive, so the session making the
        // change stays signed in. Both sides are Guid text in the default dashed format.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE app_setting SET is_deleted = true
                WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
                  AND (@Lease = '' OR value->>'leaseId' <> @Lease)
                """,
                new { Prefix = prefix, Lease = leaseId == Guid.Empty ? "" : leaseId.ToString() }, cancellationToken: ct));
        await audit.WriteAsync("auth.password.changed.self", "app_user", user.Id, new { username = user.Username }, ct);
        return Results.Ok(new OkDto(true));
    }

    /// <summary>
    /// Recovery door authorised by the local server recovery code: resets an
    /// existing account, or creates the username as a new Admin login when it
    /// does not exist in this database.
    /// </summary>
    public static async Task<IResult> RecoverAccountAsync(
        AuthRecoverAccountRequest req, NpgsqlDataSource db, IAuthPolicyStore policies,
        IConfiguration config, Talroria.Edge.Security.IAuditWriter audit, CancellationToken ct,
        LoginThrottle? throttle = null, HttpContext? http = null, SeatLeases? seats = null)
    {
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return ApiErrors.Validation("username is required.");
        // Inner spaces in the username are refused on this door; the reset door only trims the
        // name.
        if (username.Any(char.IsWhiteSpace))
            return ApiErrors.Validation("username cannot contain spaces.");
        if (string.IsNullOrWhiteSpace(req.RecoveryCode))
            return ApiErrors.Validation("recovery code is required.");

        var email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim().ToLowerInvariant();
        if (email is not null && !IsPlausibleEmail(email))
            return ApiErrors.Validation("email is not a valid address.");

        var policy = await policies.GetAsync(ct);
        if (policy.DescribePasswordFailure(req.NewPassword) is { } failure)
            return ApiErrors.Validation(failure);
        if (req.PosPin is { Length: > 0 } pin
            && policy.DescribePinFailure(pin, "posPin") is { } pinFailure)
            return ApiErrors.Validation(pinFailure);

        // The code is checked before the username lookup, so a caller without the code never
        // learns whether the name exists.
        var serverCode = await ReadServerRecoveryCodeAsync(config, ct);
        if (serverCode is null || !SecretEquals(serverCode, req.RecoveryCode))
        {
            await audit.WriteForUserAsync("auth.recovery.bad-code", null, new
            {
                username, via = "recover-account", ip = http is null ? null : ClientIp(http),
                keyFilePresent = serverCode is not null,
            }, ct);
            return BadRecoveryCode();
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        // FindUserAsync sees only active, non-deleted rows. An inactive or soft-deleted row with
        // this name falls through to the create branch, whose upsert revives it.
        var existing = await FindUserAsync(conn, username, ct);
        if (existing is not null)
        {
            // The existing account goes through the shared reset, which re-runs validation and the
            // code check on its own connection. The code still matches there because rotation
            // happens only after this call returns.
            var (result, user) = await ResetCoreAsync(
                new AuthResetPasswordRequest(username, req.RecoveryCode, req.NewPassword, req.PosPin),
                db, policies, config, audit, ct, throttle, http, seats, "recover-account");
            if (user is null)
                return result;
            // The reset does not touch the email; apply it here.
            if (email is not null)
                await conn.ExecuteAsync(
                    new CommandDefinition(
                        "UPDATE app_user SET email = @Email WHERE id = @Id",
                        new { Email = email, Id = existing.Id }, cancellationToken: ct));
            // The email update above and this rotation run only after a successful reset, and the
            // response marks the outcome as RESET.
            var keyRotated = await RotateRecoveryKeyAsync(config, audit, existing.Id, "recover-account", ct);
            return Results.Ok(new AuthRecoverAccountResultDto(true, "RESET", keyRotated));
        }

        // New username in this database: create the login, its Admin role
        // grant and the token revocation in one transaction.
        var fullName = string.IsNullOrWhiteSpace(req.FullName) ? "Administrator" : req.FullName.Trim();
        // One transaction covers the upsert, the Admin grant and the refresh revocation, so a
        // missing Admin role or company leaves no half-made login behind.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // ON CONFLICT on username revives a deactivated or soft-deleted row: it is reactivated,
        // unlocked and given the new full name and password. An absent PIN or email keeps the
        // stored one.
        var userId = await conn.ExecuteScalarAsync<Guid>(
            new CommandDefinition(
                """
                INSERT INTO app_user (username, full_name, password_hash, pos_pin_hash, is_active, email)
                VALUES (@Username, @FullName, @PasswordHash, @PinHash, true, @Email)
                ON CONFLICT (username) DO UPDATE
                SET full_name     = EXCLUDED.full_name,
                    password_hash = EXCLUDED.password_hash,
                    pos_pin_hash  = COALESCE(EXCLUDED.pos_pin_hash, app_user.pos_pin_hash),
                    email         = COALESCE(EXCLUDED.email, app_user.email),
                    is_active     = true,
                    is_deleted    = false,
                    is_locked     = false,
                    failed_logins = 0,
                    locked_until  = NULL
                RETURNING id
                """,
                new
                {
                    Username = username,
                    FullName = fullName,
                    PasswordHash = PasswordHasher.Hash(req.NewPassword),
                    PinHash = string.IsNullOrWhiteSpace(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin),
                    Email = email,
                }, tx, cancellationToken: ct));
        // The company is chosen by priority: one that already holds any live Admin grant (pri 1)
        // comes before any non-deleted company (pri 2), with no order set within a priority. An
        // existing soft-deleted grant is simply revived by clearing is_deleted.
        var granted = await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO user_role (user_id, role_id, company_id)
                SELECT @UserId, r.id, c.id
                FROM role r
                CROSS JOIN LATERAL (
                    SELECT x.company_id AS id
                    FROM (
                        SELECT ur.company_id, 1 AS pri
                        FROM user_role ur
                        JOIN role ar ON ar.id = ur.role_id
                        WHERE ar.name = 'Admin' AND NOT ur.is_deleted
                        UNION ALL
                        SELECT id, 2 FROM company WHERE NOT is_deleted
                    ) x
                    ORDER BY x.pri
                    LIMIT 1
                ) c
                WHERE r.name = 'Admin' AND NOT r.is_deleted
                ON CONFLICT (user_id, role_id, company_id) DO UPDATE SET is_deleted = false
                """,
                new { UserId = userId }, tx, cancellationToken: ct));
        // Zero rows means there is no Admin role or no company, so the insert had nothing to
        // select.
        if (granted == 0)
        {
            await tx.RollbackAsync(ct);
            return ApiErrors.Conflict("NO_ADMIN_ROLE", "This database has no Admin role or company to attach the login to.");
        }

        // Refresh rows left over from a revived account are revoked inside the same transaction.
        await conn.ExecuteAsync(
            new CommandDefinition(
                "UPDATE app_setting SET is_deleted = true WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted",
                new { Prefix = RefreshKeyPrefix + userId.ToString("N") + "." }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        await audit.WriteForUserAsync("auth.account.created.server", userId, new
        {
            username, hasEmail = email is not null,
            posPinSet = !string.IsNullOrWhiteSpace(req.PosPin), ip = http is null ? null : ClientIp(http),
        }, ct);
        // As after a reset, the throttle entry for the name is cleared and the recovery key is
        // rotated; the response marks the outcome as CREATED.
        throttle?.ClearUser(username);
        var rotated = await RotateRecoveryKeyAsync(config, audit, userId, "recover-account", ct);
        return Results.Ok(new AuthRecoverAccountResultDto(true, "CREATED", rotated));
    }

    /// <summary>Rotates the local recovery key once it has been used.</summary>
    private static async Task<bool> RotateRecoveryKeyAsync(
        IConfiguration config, Talroria.Edge.Security.IAuditWriter audit, Guid userId, string after,
        CancellationToken ct)
    {
        // The boolean from the rotation is passed straight back to the caller, and nothing is
        // audited when it is false.
        var rotated = await RecoveryKeyRotation.RotateAsync(
            config, RecoveryCodePath(config), null, ct);
        if (rotated)
        {
            await audit.WriteForUserAsync("auth.recovery-key.rotated", userId, new { after }, ct);
        }
        return rotated;
    }

    /// <summary>A deliberately plain mailbox shape check, not an RFC parser.</summary>
    internal static bool IsPlausibleEmail(string email) =>
        email.Length <= 254 && !email.Any(char.IsWhiteSpace)
        && email.IndexOf('@') is var at && at >= 1 && at == email.LastIndexOf('@')
        && at < email.Length - 1 && email.IndexOf('.', at) > at + 1;

    /// <summary>
    /// Rotates the refresh token and issues a fresh access token against the
    /// session's existing seat lease. Absolute sessions keep their original
    /// end; the access token never outlives the session.
    /// </summary>
    public static async Task<IResult> RefreshAsync(
        AuthRefreshRequest req, HttpContext http, NpgsqlDataSource db, SeatLeases seats,
        JwtKeys keys, CancellationToken ct)
    {
        // A token is 'userN.tokenN.secret': both ids are 32 hex digits and the secret is unpadded
        // base64url. Any other shape is refused before the database is touched.
        if (string.IsNullOrWhiteSpace(req.RefreshToken))
            return InvalidRefresh();

        var parts = req.RefreshToken.Split('.');
        if (parts.Length != 3
            || !Guid.TryParseExact(parts[0], "N", out var userId)
            || !Guid.TryParseExact(parts[1], "N", out var tokenId)
            || !TryB64Url(parts[2], out var secret))
            return InvalidRefresh();

        await using var conn = await db.OpenConnectionAsync(ct);
        // The row key is rebuilt from the two ids in the token, so a token can only reach its own
        // user's row.
        var key = RefreshKey(userId, tokenId);
        var raw = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(
                "SELECT value::text FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
                new { Key = key }, cancellationToken: ct));
        // A missing or already revoked row ends here, which is how a reused, already rotated token
        // is refused.
        if (raw is null)
            return InvalidRefresh();

        string? storedHash = null;
        string? storedClient = null;
        Guid storedLease = Guid.Empty;
        var absoluteSession = false;
        DateTimeOffset storedExpiry;
        // A missing property, wrong type or bad JSON makes the token invalid instead of throwing.
        // 'absolute' is optional and counts only when it is literally true.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            absoluteSession = root.TryGetProperty("absolute", out var absoluteProp)
                              && absoluteProp.ValueKind == JsonValueKind.True;
            storedHash = root.GetProperty("hash").GetString();
            storedClient = root.GetProperty("client").GetString();
            storedExpiry = root.GetProperty("expiresAt").GetDateTimeOffset();
            storedLease = root.GetProperty("leaseId").GetGuid();
        }
        catch (Exception)
        {
            return InvalidRefresh();
        }

        // Only the SHA-256 of the secret is stored, so the presented secret is hashed the same way
        // and compared in fixed time. Both sides are 32 bytes.
        var presentedHash = Convert.ToBase64String(SHA256.HashData(secret));
        if (storedHash is null || storedClient is null
            || !CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(storedHash), Convert.FromBase64String(presentedHash)))
            return InvalidRefresh();

        // Rotate: revoke this token before it is used, so a replay dies here.
        if (await RevokeRefreshRowAsync(conn, key, ct) == 0)
            return InvalidRefresh();

        // The expiry check comes after revocation, so an expired token is consumed as well as
        // refused.
        if (storedExpiry < DateTimeOffset.UtcNow)
            return InvalidRefresh();

        // The account must still be active (deactivated/soft-deleted = out).
        var user = await FindUserByIdAsync(conn, userId, ct);
        // FindUserByIdAsync also drops locked accounts, so locking a user stops any further
        // refresh.
        if (user is null)
            return InvalidRefresh();

        // Access policy is re-evaluated on every refresh using the stored client kind, so a
        // network or client rule added since sign-in applies at the next refresh.
        var access = await AccessPolicyResolver.ResolveAsync(conn, userId, ct);
        if (AccessRefusal(access, http, storedClient, terminal: null) is { } refusal)
            return refusal;

        // An absolute session keeps its remaining time; a policy session
        // length turns a rolling session into an absolute one.
        TimeSpan? ttl = null;
        // An absolute session keeps what is left: a row with 5 minutes left yields a 5-minute ttl.
        // Otherwise a policy length of, say, 60 minutes starts a fresh 60-minute absolute session
        // from now. With neither, ttl stays null and the 12-hour rolling default applies.
        if (absoluteSession)
            ttl = storedExpiry - DateTimeOffset.UtcNow;
        else if (access.SessionMinutes is { } fenceMinutes)
        {
            ttl = TimeSpan.FromMinutes(fenceMinutes);
            absoluteSession = true;
        }

        // Catches an absolute session whose end passed between the expiry check and now, and a
        // policy length of zero or less.
        if (ttl is { } remainingOuter && remainingOuter <= TimeSpan.Zero)
            return InvalidRefresh();

        // The heartbeat result is not checked here, so the refresh continues whether or not the
        // lease is still present.
        await seats.HeartbeatAsync(storedLease, ct); // alive again if still present
        // The access token is capped by the session: 300 seconds left gives min(900, 300) = 300,
        // and the int cast drops fractions. The same lease id and client kind carry over, and
        // last_login_at is not touched.
        var session = await IssueSessionAsync(conn, keys, user, storedLease, storedClient, ct,
            touchLastLogin: false, sessionTtl: ttl,
            accessTokenSeconds: ttl is { } first
                ? (int)Math.Min(AccessTokenSeconds, first.TotalSeconds)
                : null,
            absolute: absoluteSession);
        return Results.Ok(session);
    }

    /// <summary>
    /// Keeps the session's seat lease alive while the app sits open. No active
    /// lease = 401, which the terminal/app treats as "sign in again".
    /// </summary>
    public static async Task<IResult> HeartbeatAsync(
        ClaimsPrincipal principal, SeatLeases seats, CancellationToken ct)
    {
        // A token without a lease claim is treated like a lease that no longer exists.
        if (!TryGetGuidClaim(principal, "lease", out var leaseId))
            return SessionExpired();
        return await seats.HeartbeatAsync(leaseId, ct)
            ? Results.Ok(new OkDto(true))
            : SessionExpired();
    }

    /// <summary>
    /// Ends the session: releases this lease's seat and revokes its refresh
    /// token. Always OK (releasing an unknown lease is a no-op) so app exit
    /// paths can fire-and-forget.
    /// </summary>
    public static async Task<IResult> LogoutAsync(
        ClaimsPrincipal principal, NpgsqlDataSource db, SeatLeases seats, CancellationToken ct)
    {
        // Each half runs only when its claim parses, so a token with a lease but no sub still
        // releases the seat.
        if (TryGetGuidClaim(principal, "lease", out var leaseId))
            await seats.ReleaseAsync(leaseId, ct);

        if (TryGetGuidClaim(principal, "sub", out var userId))
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            // Only refresh rows tied to this token's lease are revoked, so the user's other
            // sessions stay signed in.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    UPDATE app_setting SET is_deleted = true
                    WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
                      AND value->>'leaseId' = @Lease
                    """,
                    new { Prefix = RefreshKeyPrefix + userId.ToString("N") + ".", Lease = leaseId.ToString() }, cancellationToken: ct));
        }
        return Results.Ok(new OkDto(true));
    }

    /// <summary>Username, roles and permissions for the bearer token's user.</summary>
    public static async Task<IResult> MeAsync(
        ClaimsPrincipal principal, NpgsqlDataSource db, CancellationToken ct)
    {
        if (!TryGetGuidClaim(principal, "sub", out var userId))
            return Results.Unauthorized();

        await using var conn = await db.OpenConnectionAsync(ct);
        // Inactive, deleted or locked users get 401 even when the token itself is still valid.
        var user = await FindUserByIdAsync(conn, userId, ct);
        if (user is null)
            return Results.Unauthorized();

        // Roles and permissions are read fresh from the database, not taken from the token's role
        // claims.
        var roles = await RolesAsync(conn, user.Id, ct);
        var permissions = await PermissionsAsync(conn, user.Id, ct);
        return Results.Ok(new AuthUserDto(user.Id, user.Username, user.FullName, roles, permissions));
    }

    /// <summary>
    /// The active branches of the current company that the signed-in user may
    /// use, plus the code of the current branch.
    /// </summary>
    public static async Task<IResult> MyBranchesAsync(
        RequestScope scope, NpgsqlDataSource db, CancellationToken ct)
    {
        // Company, user and current branch all come from the request scope.
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A null user counts as unrestricted. Otherwise the user's allowed branch ids filter the
        // list, unless the user has all-branch access.
        var restricted = user is not null && !user.EffectiveAllBranches;
        var allowed = restricted ? user!.AllowedBranchIds.ToArray() : [];
        var currentId = await scope.BranchIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // @All short-circuits the ANY test. When the user is restricted and the allowed list is
        // empty, no branch is returned.
        var rows = (await conn.QueryAsync<(Guid Id, string Code, string Name, string Phone)>(
            new CommandDefinition(
                """
                SELECT id, code, name, phone FROM branch
                WHERE company_id = @CompanyId AND is_active AND NOT is_deleted AND (@All OR id = ANY(@Allowed))
                ORDER BY code
                """,
                new { CompanyId = companyId, All = !restricted, Allowed = allowed }, cancellationToken: ct)))
            .ToList();
        // The rows are value tuples, so a current branch not in the list yields the default tuple
        // and a null code rather than an exception.
        var current = rows.FirstOrDefault(r => r.Id == currentId).Code;
        return Results.Ok(new MyBranchesDto(current, rows
            .Select(r => new MyBranchDto(r.Code, r.Name, r.Phone))
            .ToList()));
    }

    // ---------- internals ----------

    private static async Task<UserRow?> FindUserAsync(NpgsqlConnection conn, string username, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<UserRow>(
            new CommandDefinition(
                """
                SELECT id AS Id, username AS Username, full_name AS FullName,
                       password_hash AS PasswordHash, pos_pin_hash AS PosPinHash
                FROM app_user
                WHERE username = @Username AND is_active AND NOT is_deleted
                """,
                new { Username = username }, cancellationToken: ct));

    /// <summary>
    /// Unlike the username lookup, this one also excludes locked accounts; refresh, profile and
    /// signed-in password change all rely on that.
    /// </summary>
    private static async Task<UserRow?> FindUserByIdAsync(NpgsqlConnection conn, Guid id, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<UserRow>(
            new CommandDefinition(
                """
                SELECT id AS Id, username AS Username, full_name AS FullName,
                       password_hash AS PasswordHash, pos_pin_hash AS PosPinHash
                FROM app_user
                WHERE id = @Id AND is_active AND NOT is_deleted AND NOT is_locked
                """,
                new { Id = id }, cancellationToken: ct));

    /// <summary>
    /// The default file sits in the machine-wide application data folder, not under a user profile.
    /// </summary>
    internal static string DefaultRecoveryCodePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TalroriaGarage", DefaultRecoveryFileName);

    /// <summary>
    /// A configured path wins; an empty or whitespace setting falls back to the default path.
    /// </summary>
    internal static string RecoveryCodePath(IConfiguration config) =>
        string.IsNullOrWhiteSpace(config["Talroria:AuthRecovery:CodeFile"])
            ? DefaultRecoveryCodePath()
            : config["Talroria:AuthRecovery:CodeFile"]!;

    /// <summary>The local-machine secret that proves the caller is at the server.</summary>
    private static async Task<string?> ReadServerRecoveryCodeAsync(IConfiguration config, CancellationToken ct)
    {
        // The file is read on every attempt, so replacing it takes effect without a restart.
        var path = RecoveryCodePath(config);
        if (!File.Exists(path))
            return null;
        // Surrounding whitespace and newlines are trimmed, and an empty file counts as no code.
        var value = (await File.ReadAllTextAsync(path, ct)).Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>Constant-time string equality, so a wrong code earns no timing signal.</summary>
    private static bool SecretEquals(string expected, string presented)
    {
        // Both sides are trimmed and compared as UTF-8 bytes, and a null presented value counts as
        // empty. A length difference returns false before the fixed-time comparison runs.
        var a = System.Text.Encoding.UTF8.GetBytes(expected.Trim());
        var b = System.Text.Encoding.UTF8.GetBytes((presented ?? "").Trim());
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Distinct role names across every company the user is granted in, sorted by name; deleted
    /// grants and deleted roles are skipped.
    /// </summary>
    private static async Task<List<string>> RolesAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        (await conn.QueryAsync<string>(
            new CommandDefinition(
                """
                SELECT DISTINCT r.name
                FROM user_role ur
                JOIN role r ON r.id = ur.role_id
                WHERE ur.user_id = @UserId AND NOT ur.is_deleted AND NOT r.is_deleted
                ORDER BY r.name
                """,
                new { UserId = userId }, cancellationToken: ct))).AsList();

    /// <summary>
    /// Only allowed, non-deleted permission rows count, and a key granted by several roles appears
    /// once.
    /// </summary>
    private static async Task<List<string>> PermissionsAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        (await conn.QueryAsync<string>(
            new CommandDefinition(
                """
                SELECT DISTINCT rp.perm_key
                FROM user_role ur
                JOIN role r ON r.id = ur.role_id
                JOIN role_permission rp ON rp.role_id = r.id
                WHERE ur.user_id = @UserId
                  AND NOT ur.is_deleted AND NOT r.is_deleted AND NOT rp.is_deleted
                  AND rp.allowed
                ORDER BY rp.perm_key
                """,
                new { UserId = userId }, cancellationToken: ct))).AsList();

    /// <summary>
    /// The user's first active company (by code) and its default branch
    /// (MAIN first), for the token's scope claims.
    /// </summary>
    private static async Task<UserScopeRow?> UserScopeAsync(
        NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<UserScopeRow>(
            new CommandDefinition(
                """
                SELECT ur.company_id AS CompanyId, b.id AS BranchId
                FROM user_role ur
                JOIN company c ON c.id = ur.company_id
                LEFT JOIN LATERAL (
                    SELECT id
                    FROM branch
                    WHERE company_id = ur.company_id AND is_active AND NOT is_deleted
                    ORDER BY (upper(code) = 'MAIN') DESC, code
                    LIMIT 1
                ) b ON true
                WHERE ur.user_id = @UserId AND NOT ur.is_deleted
                  AND c.is_active AND NOT c.is_deleted
                ORDER BY c.code
                LIMIT 1
                """,
                new { UserId = userId }, cancellationToken: ct));

    /// <summary>
    /// Mints an access token + a fresh rotating refresh token against an
    /// already-held seat lease (refresh reuses the client's existing lease).
    /// </summary>
    internal static async Task<AuthSessionDto> IssueSessionAsync(
        NpgsqlConnection conn, JwtKeys keys, UserRow user, Guid leaseId, string client,
        CancellationToken ct, bool touchLastLogin = true, TimeSpan? sessionTtl = null, int? accessTokenSeconds = null, bool absolute = false)
    {
        // Callers pass a shorter lifetime when the session has less left than the default 900
        // seconds.
        var accessSeconds = accessTokenSeconds ?? AccessTokenSeconds;
        var roles = await RolesAsync(conn, user.Id, ct);
        var permissions = await PermissionsAsync(conn, user.Id, ct);
        // Scope is null when the user has no live role in an active company, and then the token
        // carries no company or branch claim.
        var scope = await UserScopeAsync(conn, user.Id, ct);
        var now = DateTimeOffset.UtcNow;

        // sub, lease and client are the claims the other endpoints read back through
        // TryGetGuidClaim; jti is new for every token.
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new("jti", Guid.NewGuid().ToString("N")),
            new("name", user.Username),
            new("fullName", user.FullName),
            new("lease", leaseId.ToString()),
            new("client", client),
        };
        if (scope is not null)
        {
            claims.Add(new("company", scope.CompanyId.ToString()));
            if (scope.BranchId is { } branchId)
                claims.Add(new("branch", branchId.ToString()));
        }
        // Adds one roles claim per role name.
        claims.AddRange(roles.Select(r => new Claim("roles", r)));

        // The token is valid from now and is signed with the shared symmetric key using
        // HMAC-SHA256.
        var token = new JwtSecurityToken(
            issuer: Issuer,
            audience: Audience,
            claims: claims,
            notBefore: now.UtcDateTime,
            expires: now.UtcDateTime.AddSeconds(accessSeconds),
            signingCredentials: new SigningCredentials(
                new SymmetricSecurityKey(keys.KeyBytes), SecurityAlgorithms.HmacSha256));
        var accessToken = new JwtSecurityTokenHandler().WriteToken(token);

        // The 32 random bytes are the only secret part; the user and token ids in front just
        // locate the row.
        var tokenId = Guid.NewGuid();
        var secret = RandomNumberGenerator.GetBytes(32);
        // The result is 32 hex digits, a dot, 32 hex digits, a dot, and 43 base64url characters
        // for the 32-byte secret.
        var refreshToken = $"{user.Id:N}.{tokenId:N}.{B64Url(secret)}";
        // Only the hash is stored, so the plain refresh token exists only in this response.
        var stored = JsonSerializer.Serialize(new
        {
            hash = Convert.ToBase64String(SHA256.HashData(secret)),
            expiresAt = now + (sessionTtl ?? RefreshTtl),
            client,
            leaseId,
            absolute,
        });
        // The key is unique per token id, and company_id NULL keeps these rows apart from company
        // settings.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO app_setting (company_id, key, value, updated_by)
                VALUES (NULL, @Key, @Value::jsonb, @UserId)
                """,
                new { Key = RefreshKey(user.Id, tokenId), Value = stored, UserId = user.Id }, cancellationToken: ct));

        // Keep this user's refresh namespace bounded: live rows past their own
        // expiry are revoked, and revoked rows are deleted once they are
        // RefreshPurgeAfter past expiry.
        var userPrefix = RefreshKeyPrefix + user.Id.ToString("N") + ".";
        // Live rows past their expiry are revoked. The row just written is left alone because its
        // expiry is still ahead.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE app_setting SET is_deleted = true
                WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
                  AND (value->>'expiresAt')::timestamptz < now()
                """,
                new { Prefix = userPrefix }, cancellationToken: ct));
        // Rows are deleted only once they are revoked and more than seven days past their own
        // expiry, so a row revoked early stays until then.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                DELETE FROM app_setting
                WHERE company_id IS NULL
                  AND key LIKE @Prefix || '%'
                  AND is_deleted
                  AND (value->>'expiresAt')::timestamptz < now() - @Retention::interval
                """,
                new { Prefix = userPrefix, Retention = RefreshPurgeAfter }, cancellationToken: ct));

        // Sign-ins update last_login_at, while refreshes pass false.
        if (touchLastLogin)
        {
            await conn.ExecuteAsync(
                new CommandDefinition(
                    "UPDATE app_user SET last_login_at = now(), updated_by = @Id WHERE id = @Id",
                    new { Id = user.Id }, cancellationToken: ct));
        }

        // The lifetime reported to the client is the same one used for the token's own expiry.
        return new AuthSessionDto(accessToken, refreshToken, accessSeconds,
            new AuthUserDto(user.Id, user.Username, user.FullName, roles, permissions));
    }

    /// <summary>
    /// Same layout as the prefixes built elsewhere: the prefix, the user id, a dot and the token
    /// id, both ids without dashes.
    /// </summary>
    private static string RefreshKey(Guid userId, Guid tokenId) =>
        $"{RefreshKeyPrefix}{userId:N}.{tokenId:N}";

    /// <summary>
    /// Revokes one row by exact key; RefreshAsync refuses the token when the affected count is zero.
    /// </summary>
    private static Task<int> RevokeRefreshRowAsync(NpgsqlConnection conn, string key, CancellationToken ct) =>
        conn.ExecuteAsync(
            new CommandDefinition(
                "UPDATE app_setting SET is_deleted = true WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
                new { Key = key }, cancellationToken: ct));

    /// <summary>
    /// value is reset first, so a false result always leaves Guid.Empty.
    /// </summary>
    private static bool TryGetGuidClaim(ClaimsPrincipal principal, string type, out Guid value)
    {
        value = Guid.Empty;
        var raw = principal.FindFirstValue(type);
        return raw is not null && Guid.TryParse(raw, out value);
    }

    /// <summary>
    /// Standard base64 with the padding removed and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    private static string B64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool TryB64Url(string s, out byte[] bytes)
    {
        bytes = [];
        // Undoes B64Url. The padding added depends on length mod 4: 43 characters (mod 3) get one
        // '=', and 42 (mod 2) get two. A remainder of 1 cannot come from whole bytes and is
        // refused.
        var b = s.Replace('-', '+').Replace('_', '/');
        var padded = (b.Length % 4) switch
        {
            2 => b + "==",
            3 => b + "=",
            0 => b,
            _ => null,
        };
        if (padded is null)
            return false;
        try
        {
            // Any other malformed input raises FormatException, which is reported as false.
            bytes = Convert.FromBase64String(padded);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Expired-password change: the owner types the CURRENT password plus the
    /// new one, which is then set (same policy and reuse rules as a normal
    /// change). Every session of the user is revoked afterwards.
    /// </summary>
    public static async Task<IResult> ChangeExpiredPasswordAsync(
        AuthChangeExpiredPasswordRequest req, HttpContext http, LoginThrottle throttle,
        NpgsqlDataSource db, SeatLeases seats, IAuthPolicyStore policies, Talroria.Edge.Security.IAuditWriter audit,
        CancellationToken ct)
    {
        // Input and policy checks run before the throttle, so malformed requests do not count as
        // attempts.
        var policy = await policies.GetAsync(ct);
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(req.CurrentPassword))
            return ApiErrors.Validation("username and current password are required.");
        if (policy.DescribePasswordFailure(req.NewPassword) is { } failure)
            return ApiErrors.Validation(failure);

        var ip = ClientIp(http);
        // The throttle is checked before the database, keyed on username and IP.
        if (throttle.RetryAfter(username, ip) is { } wait)
            return TooManyAttempts(http, wait);

        await using var conn = await db.OpenConnectionAsync(ct);
        var user = await FindUserAsync(conn, username, ct);
        // An unknown username and a wrong password look the same to the caller, and the database
        // lockout counter is bumped only for a real account.
        if (user is null || !PasswordHasher.Verify(req.CurrentPassword, user.PasswordHash))
        {
            throttle.RecordFailure(username, ip);
            if (user is not null)
                await AccountLockout.RecordFailureAsync(conn, user.Id, policy, ct);
            await audit.WriteForUserAsync("auth.login.failed", user?.Id, new { username, ip, reason = "expired-change-wrong-password" }, ct);
            return BadCredentials();
        }

        // Already-locked still refuses: this escape does not unlock.
        var locked = await AccountLockout.StateAsync(conn, user.Id, ct);
        // Checked only after the password is proven, so wrong guesses never learn about an
        // administrator lock. This path never unlocks.
        if (locked?.IsLocked == true)
            return AccountLocked();

        // Same reuse rule as a signed-in change, followed by an explicit check that the new
        // password differs from the current hash.
        if (await PasswordRules.ReuseProblemAsync(conn, user.Id, req.NewPassword, policy, ct) is { } reuse)
            return ApiErrors.Validation(reuse);
        if (PasswordHasher.Verify(req.NewPassword, user.PasswordHash))
            return ApiErrors.Validation("The new password must be different from the old one.");

        await conn.ExecuteAsync(
            new CommandDefinition(
                "UPDATE app_user SET password_hash = @Hash, updated_by = @Id WHERE id = @Id",
                new { Hash = PasswordHasher.Hash(req.NewPassword), Id = user.Id }, cancellationToken: ct));
        // All of the user's sessions end, since this caller is not signed in and has no session to
        // keep.
        await SessionRevocation.RevokeUserAsync(conn, seats, user.Id, null, ct);
        // Success resets the throttle entry for this username and address.
        throttle.RecordSuccess(username, ip);
        await audit.WriteForUserAsync("auth.password.changed.expired", user.Id, new { username, ip }, ct);
        return Results.Ok(new OkDto(true));
    }

    private static Task<DateTime?> PasswordChangedAtAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<DateTime?>(
            new CommandDefinition(
                "SELECT password_changed_at FROM app_user WHERE id = @Id",
                new { Id = userId }, cancellationToken: ct));

    /// <summary>
    /// Checks run in order: network, then client kind, then terminal. The first failure wins, and
    /// the terminal rule applies only to POS.
    /// </summary>
    private static IResult? AccessRefusal(
        EffectiveAccessPolicy access, HttpContext http, string client, string? terminal)
    {
        if (!access.NetworkAllowed(http.Connection.RemoteIpAddress))
            return Results.Json(new ApiError(
                "NETWORK_NOT_ALLOWED",
                "Your account may not be used from this network. Sign in from an approved place or ask an administrator."),
                statusCode: 403);
        if (!access.ClientAllowed(client))
            return Results.Json(new ApiError(
                "CLIENT_NOT_ALLOWED",
                "Your account may not be used from this kind of app. Ask an administrator."),
                statusCode: 403);
        if (client == "POS" && !access.TerminalAllowed(terminal))
            return Results.Json(new ApiError(
                "TERMINAL_NOT_ALLOWED",
                "Your account may not be used at this POS terminal. Ask an administrator."),
                statusCode: 403);
        return null;
    }

    private static IResult PasswordExpired() => Results.Json(new ApiError(
        "PASSWORD_EXPIRED", "Your password has expired. Choose a new one to continue."), statusCode: 403);

    /// <summary>
    /// A count is shown only when 1 to 3 tries remain: 1 gives '1 try left', 3 gives '3 tries
    /// left'. Null or any other value gets the plain message.
    /// </summary>
    private static IResult BadCredentials(int? triesLeft = null) => Results.Json(new ApiError(
        "BAD_CREDENTIALS",
        triesLeft is > 0 and <= 3
            ? $"Invalid username or credentials. {triesLeft} {(triesLeft == 1 ? "try" : "tries")} left before sign-in is paused for a while."
            : "Invalid username or credentials."), statusCode: 401);

    private static IResult BadRecoveryCode() => Results.Json(new ApiError(
        "BAD_RECOVERY_CODE",
        "Recovery code is invalid."), statusCode: 401);

    /// <summary>
    /// Used for an administrator lock, as distinct from the timed throttle pause, which answers
    /// 429.
    /// </summary>
    private static IResult AccountLocked() => Results.Json(new ApiError(
        "ACCOUNT_LOCKED",
        "This login has been locked by an administrator. Ask your administrator to unlock it (Settings > Users and Permissions > Lockouts)."), statusCode: 403);

    /// <summary>The calling client IP as text (audit detail), or null when unknown.</summary>
    private static string? ClientIp(HttpContext http) =>
        http.Connection.RemoteIpAddress?.ToString();

    private static IResult TooManyAttempts(HttpContext http, TimeSpan retry)
    {
        // Minutes round up with a floor of 1: 90 seconds shows 2 minutes with Retry-After 90, and
        // 10 seconds shows 1 minute with Retry-After 10.
        var minutes = Math.Max(1, (int)Math.Ceiling(retry.TotalMinutes));
        http.Response.Headers["Retry-After"] = ((int)Math.Ceiling(retry.TotalSeconds)).ToString();
        return Results.Json(new ApiError(
            "TOO_MANY_ATTEMPTS",
            $"Too many failed sign-in attempts. Try again in about {minutes} minute(s), or ask your manager to unlock you (Settings > Users > Unlock)."),
            statusCode: 429);
    }

    /// <summary>
    /// Every refresh failure returns this same response, so the caller cannot tell which check
    /// failed.
    /// </summary>
    private static IResult InvalidRefresh() => Results.Json(new ApiError(
        "INVALID_REFRESH", "Refresh token is invalid or expired — sign in again."), statusCode: 401);

    private static IResult SessionExpired() => Results.Json(new ApiError(
        "SESSION_EXPIRED", "Session seat lease is gone — sign in again."), statusCode: 401);

    /// <summary>
    /// A 402 response that carries the seats in use and the cap, for example 5/5.
    /// </summary>
    internal static IResult SeatLimit(string kind, SeatAcquireResult seat) => Results.Json(new ApiError(
        "SEAT_LIMIT", $"{kind} seat limit reached ({seat.InUse}/{seat.Cap}) — sign out another session or upgrade.", Feature.StandardsSeats.ToString(), "https://licensing.example"), statusCode: 402);

    /// <summary>
    /// Row shape shared by the user lookups and IssueSessionAsync; the SQL column aliases map onto
    /// these names.
    /// </summary>
    internal sealed record UserRow(Guid Id, string Username, string FullName, string PasswordHash, string PosPinHash);
    /// <summary>
    /// BranchId is nullable because the branch join in UserScopeAsync is a LEFT JOIN LATERAL.
    /// </summary>
    private sealed record UserScopeRow(Guid CompanyId, Guid? BranchId);
}
