/*
 * Serves the authentication HTTP endpoints against PostgreSQL through Dapper: claiming the
 * placeholder first-run account, password and PIN sign-in with throttling and seat leases, resets
 * and account creation authorized by a server recovery code, self-service password change,
 * refresh, heartbeat, logout and the current user. Every sign-in path ends in IssueSessionAsync,
 * which signs an HMAC-SHA256 access token and stores only a SHA-256 hash of a random refresh
 * secret as a JSON row in app_setting, keyed by prefix, user id and token id. Refresh, password
 * change, reset, recovery and logout revoke sessions by soft-deleting those rows, matching one
 * user's key prefix and sometimes the lease id inside the JSON. Sign-in checks the LoginThrottle
 * before verifying credentials and reports each outcome to it afterward. The seat lease is
 * acquired before the session is issued so that its id can go into both the token and the refresh
 * row.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Security;

namespace Talroria.Edge.Auth;

/// <summary>
/// Auth endpoints: first-run setup, password and PIN sign-in, password
/// reset/change, account recovery, refresh, heartbeat, logout and the
/// current user. Username matching is exact.
/// </summary>
public static class AuthApi
{
    /// <summary>
    /// Written into every access token as iss and aud, so whatever validates bearer tokens must
    /// expect these exact strings.
    /// </summary>
    public const string Issuer = "talroria-edge";
    public const string Audience = "talroria";
    /// <summary>
    /// Access-token lifetime in seconds, used both as the JWT expiry and as ExpiresIn in the
    /// session response.
    /// </summary>
    public const int AccessTokenSeconds = 900;
    /// <summary>
    /// Refresh-row lifetime used when IssueSessionAsync gets no sessionTtl. Refresh calls pass
    /// none, so a refreshed session gets this TTL rather than the policy's session timeout.
    /// </summary>
    public static readonly TimeSpan RefreshTtl = TimeSpan.FromHours(12);

    internal static readonly TimeSpan LastAdminLockCap = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Refresh rows sit in app_setting with a null company under
    /// "auth.refresh.{userId:N}.{tokenId:N}". Revoke queries build this prefix plus the user id and
    /// a dot, so one LIKE pattern covers all of one user's tokens.
    /// </summary>
    private const string RefreshKeyPrefix = "auth.refresh.";

    // Revoked/expired refresh rows are deleted this long after they expire.
    public static readonly TimeSpan RefreshPurgeAfter = TimeSpan.FromDays(7);

    /// <summary>
    /// Joined to the common application-data folder by DefaultRecoveryCodePath.
    /// </summary>
    private const string DefaultRecoveryFileName = "server-recovery.key";

    // ── GET /auth/status ────────────────────────────────────────
    public static async Task<IResult> NeedsSetupAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // Setup is reported as needed while any active, undeleted user still carries this literal
        // hash string. The value is compared as text and never verified as a password.
        var empty = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
                SELECT 1
                FROM app_user
                WHERE password_hash = @Placeholder AND is_active AND NOT is_deleted
            )
            """, new { Placeholder = "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA" }, cancellationToken: ct));
        // The recovery-code field of the status DTO is always null here.
        return Results.Ok(new AuthStatusDto(empty, null));
    }

    // ── POST /auth/setup ────────────────────────────────────────
    public static async Task<IResult> SetupAsync(
        AuthSetupRequest req, NpgsqlDataSource db, IAuthPolicyStore policies, CancellationToken ct)
    {
        // The policy is loaded first so that the password and optional PIN are validated before
        // any database connection is opened.
        var policy = await policies.GetAsync(ct);
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return ApiErrors.Validation("username is required.");
        var passwordFailure = policy.DescribePasswordFailure(req.Password);
        if (passwordFailure is not null) return ApiErrors.Validation(passwordFailure);
        // The PIN is optional. Leaving it empty skips its checks, and the update below then keeps
        // the stored PIN hash through COALESCE.
        if (!string.IsNullOrEmpty(req.PosPin))
        {
            var pinFailure = policy.DescribePinFailure(req.PosPin, "posPin");
            if (pinFailure is not null) return ApiErrors.Validation(pinFailure);
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        // The requested username is tried first. If no active user has that name, the
        // alphabetically first active account that still holds the placeholder hash is taken
        // instead, and the update below renames it to the chosen username.
        var user = await FindUserAsync(conn, username, ct)
            ?? await conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition("""
                SELECT id AS Id, username AS Username, full_name AS FullName,
                       password_hash AS PasswordHash, pos_pin_hash AS PosPinHash
                FROM app_user
                WHERE password_hash = @Placeholder AND is_active AND NOT is_deleted
                ORDER BY username
                LIMIT 1
                """, new { Placeholder = "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA" }, cancellationToken: ct));
        if (user is null)
            return ApiErrors.NotFound("No first-run administrator account is waiting for setup.");
        // Rejects only when the username matched a real account whose password is already set. A
        // row picked by the fallback query always passes this check.
        if (!string.Equals(user.PasswordHash, "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA", StringComparison.Ordinal))
            return ApiErrors.Conflict("ALREADY_CONFIGURED", "This account already has a password set.");
        // This query has no is_active or is_deleted filter, so even a retired row's name counts as
        // taken.
        var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (
                SELECT 1
                FROM app_user
                WHERE username = @Username AND id <> @UserId
            )
            """, new { Username = username, UserId = user.Id }, cancellationToken: ct));
        if (taken)
            return ApiErrors.Validation($"username '{username}' already exists.");

        // The PIN hash stays null when no PIN was sent, and pos_pin_hash then keeps its current
        // value.
        var hash = PasswordHasher.Hash(req.Password);
        var pinHash = string.IsNullOrEmpty(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin);
        // In the CASE, full_name and username refer to the row's values before the update. A blank
        // name, or the row of one fixed username in the query, becomes 'Administrator'; any other
        // existing name is kept.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_user
            SET username      = @Username,
                full_name     = CASE WHEN NULLIF(full_name, '') IS NULL OR lower(username) = 'morgan' THEN 'Administrator' ELSE full_name END,
                password_hash = @PasswordHash,
                pos_pin_hash  = COALESCE(@PinHash, pos_pin_hash),
                updated_by    = @UserId
            WHERE id = @UserId
            """,
            new { Username = username, PasswordHash = hash, PinHash = pinHash, UserId = user.Id },
            cancellationToken: ct));
        // Grants Admin at the user's existing company scope, or at company 'ABC' if the user has
        // none. ORDER BY and LIMIT apply to the whole UNION, so an existing scope wins over 'ABC',
        // lowest company id first. NOT EXISTS makes a repeat run add nothing.
        await conn.ExecuteAsync(new CommandDefinition("""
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
            """, new { UserId = user.Id }, cancellationToken: ct));
        // Writes a claimed-setup marker for the company whose code appears in the query. ON
        // CONFLICT DO NOTHING keeps a repeat run harmless, and when no such company exists nothing
        // is inserted.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by)
            SELECT c.id, 'garage.setup-claimed', '{"claimed":true}'::jsonb, @UserId
            FROM company c WHERE c.code = 'ABC' AND NOT c.is_deleted
            ON CONFLICT (company_id, key) DO NOTHING
            """, new { UserId = user.Id }, cancellationToken: ct));
        // These statements run without an explicit transaction.
        return Results.Ok(new OkDto(true));
    }

    // ── POST /auth/login ────────────────────────────────────────
    public static async Task<IResult> LoginAsync(
        AuthLoginRequest req, HttpContext http, LoginThrottle throttle, NpgsqlDataSource db,
        SeatLeases seats, JwtKeys keys, IAuthPolicyStore policies, CancellationToken ct)
    {
        // The policy is needed later only for SessionTimeoutHours, which sets the refresh-row
        // expiry.
        var policy = await policies.GetAsync(ct);
        var username = req.Username?.Trim();
        // The password is not trimmed and only null or empty is rejected, so leading and trailing
        // spaces are part of it.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(req.Password))
            return ApiErrors.Validation("username and password are required.");
        // The throttle is keyed by the trimmed username and the direct remote address, which may
        // be null.
        var ip = ClientIp(http);
        // A throttled caller gets 429 before the database is touched, even with the correct
        // password.
        var wait = throttle.RetryAfter(username, ip);
        if (wait.HasValue) return TooManyAttempts(http, wait.Value);

        await using var conn = await db.OpenConnectionAsync(ct);
        var user = await FindUserAsync(conn, username, ct);
        // An unknown user and a wrong password share one branch and one response, so a caller
        // cannot tell which of the two failed.
        if (user is null || !PasswordHasher.Verify(req.Password, user.PasswordHash))
        {
            // A failure is recorded even for usernames that do not exist.
            var failure = throttle.RecordFailure(username, ip);
            // How many tries remain until this user's sign-in is paused.
            int? triesLeft = failure.TripsUserLimit ? failure.UserFailuresRemaining : null;
            return BadCredentials(triesLeft);
        }
        // Success is recorded before the seat check, so a seat-limit refusal still counts as a
        // good sign-in for the throttle.
        throttle.RecordSuccess(username, ip);

        // A lease of kind "POS" is taken under the client string. When the cap is reached, a 402
        // is returned and no token or refresh row is created.
        var seat = await seats.AcquireAsync(user.Id, "POS", req.Client, ct);
        if (seat.Status == SeatAcquireStatus.LimitReached) return SeatLimit("POS", seat);
        // The policy timeout sets only the refresh-row expiry. The access token still lasts
        // AccessTokenSeconds. For example, with 8 hours the row expires at now plus 8 hours.
        var session = await IssueSessionAsync(
            conn, keys, user, seat.LeaseId, req.Client, ct,
            touchLastLogin: true,
            sessionTtl: TimeSpan.FromHours(policy.SessionTimeoutHours));
        return Results.Ok(session);
    }

    /// <summary>POST /auth/pin-login — POS cashier sign-in by personal PIN.</summary>
    public static async Task<IResult> PinLoginAsync(
        AuthPinLoginRequest req, HttpContext http, LoginThrottle throttle, NpgsqlDataSource db,
        SeatLeases seats, JwtKeys keys, IAuthPolicyStore policies, CancellationToken ct)
    {
        var policy = await policies.GetAsync(ct);
        // The terminal is required because it is the identifier under which the seat lease is
        // taken.
        var terminal = req.Terminal?.Trim();
        if (string.IsNullOrWhiteSpace(terminal)) return ApiErrors.Validation("terminal is required.");
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(req.Pin))
            return ApiErrors.Validation("username and pin are required.");
        var ip = ClientIp(http);
        if (throttle.RetryAfter(username, ip) is { } wait) return TooManyAttempts(http, wait);

        await using var conn = await db.OpenConnectionAsync(ct);
        var user = await FindUserAsync(conn, username, ct);
        // The PIN is verified against pos_pin_hash rather than the password hash.
        if (user is null || !PasswordHasher.Verify(req.Pin, user.PosPinHash))
        {
            // The failure result is discarded, so a PIN failure never reports how many tries
            // remain.
            throttle.RecordFailure(username, ip);
            return BadCredentials();
        }
        throttle.RecordSuccess(username, ip);

        // Lease before the JWT exists.
        var seat = await seats.AcquireAsync(user.Id, "POS", terminal, ct);
        if (seat.Status == SeatAcquireStatus.LimitReached) return SeatLimit("POS", seat);
        // The client stored in the JWT and in the refresh row is the literal "POS". The terminal
        // name goes only to the seat lease.
        var session = await IssueSessionAsync(conn, keys, user, seat.LeaseId, "POS", ct,
            touchLastLogin: true, sessionTtl: TimeSpan.FromHours(policy.SessionTimeoutHours));
        return Results.Ok(session);
    }

    // ── POST /auth/reset-password ───────────────────────────────
    // Sets a new password (and optionally a new POS PIN) for an existing
    // active account, authorized by the server recovery code, and unlocks it.
    public static async Task<IResult> ResetPasswordAsync(
        AuthResetPasswordRequest req, NpgsqlDataSource db, IAuthPolicyStore policies, IConfiguration config,
        IAuditWriter audit, CancellationToken ct, LoginThrottle? throttle = null)
    {
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return ApiErrors.Validation("username is required.");
        if (string.IsNullOrWhiteSpace(req.RecoveryCode))
            return ApiErrors.Validation("recovery code is required.");
        // The password and PIN are validated before the recovery file is read, so a malformed
        // request fails with 400 rather than 401.
        var policy = await policies.GetAsync(ct);
        var passwordFailure = policy.DescribePasswordFailure(req.NewPassword);
        if (passwordFailure is not null) return ApiErrors.Validation(passwordFailure);
        if (!string.IsNullOrEmpty(req.PosPin))
        {
            var pinFailure = policy.DescribePinFailure(req.PosPin, "posPin");
            if (pinFailure is not null) return ApiErrors.Validation(pinFailure);
        }
        // Server recovery code: configured file, else the well-known path.
        var expected = await ReadServerRecoveryCodeAsync(config, ct);
        // When the code file is missing or empty, expected is null and the call gets the same 401
        // as a wrong code, so no reset is possible without that file.
        if (expected is null || !SecretEquals(expected, req.RecoveryCode))
            return Microsoft.AspNetCore.Http.Results.Json(
                new ApiError("BAD_RECOVERY_CODE", "Recovery code is invalid.", null, null), statusCode: 401);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Only active, undeleted accounts can be reset. Inactive ones give 404.
        var user = await FindUserAsync(conn, username, ct);
        if (user is null)
            return ApiErrors.NotFound("No active user exists with that username.");

        var hash = PasswordHasher.Hash(req.NewPassword);
        // A null PIN hash leaves the stored PIN in place through the COALESCE below.
        var pinHash = string.IsNullOrWhiteSpace(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin);
        // Besides the new hashes, this clears the database-side lock state (is_locked,
        // failed_logins, locked_until) that this class never sets itself.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_user
            SET password_hash = @PasswordHash,
                pos_pin_hash = COALESCE(@PinHash, pos_pin_hash),
                is_locked = false,
                failed_logins = 0,
                locked_until = NULL,
                updated_by = @UserId
            WHERE id = @UserId
            """,
            new { PasswordHash = hash, PinHash = pinHash, UserId = user.Id }, cancellationToken: ct));
        // Revoke every session for the user — a compromised password
        // must not leave an old refresh token able to mint new access
        // tokens.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_setting SET is_deleted = true
            WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
            """,
            new { Prefix = RefreshKeyPrefix + user.Id.ToString("N") + "." }, cancellationToken: ct));
        // The audit entry records only the username and whether the PIN changed, never the
        // secrets.
        await audit.WriteAsync("auth.password.reset.server", "app_user", user.Id,
            new { username = user.Username, pinRotated = pinHash is not null }, ct);
        // The throttle clear stops the failed-login counter from putting the
        // new password back on cooldown before the first sign-in.
        throttle?.ClearUser(username);
        // The throttle is optional, so a caller that does not supply one skips the clear.
        return Results.Ok(new OkDto(true));
    }

    // ── POST /auth/change-password ──────────────────────────────
    // An authenticated user rotates their OWN password. Requires the
    // CURRENT password (so a stolen, still-valid access token alone can't
    // change it) and revokes the refresh tokens of every other session.
    public static async Task<IResult> ChangePasswordAsync(
        ClaimsPrincipal principal, AuthChangePasswordRequest req, NpgsqlDataSource db, IAuthPolicyStore policies,
        IAuditWriter audit, CancellationToken ct)
    {
        // The sub claim must parse as a Guid. A token without one gets 401 before anything else is
        // checked.
        if (!TryGetGuidClaim(principal, "sub", out var userId))
            return Microsoft.AspNetCore.Http.Results.Unauthorized();
        if (string.IsNullOrEmpty(req.CurrentPassword))
            return ApiErrors.Validation("current password is required.");
        var policy = await policies.GetAsync(ct);
        var passwordFailure = policy.DescribePasswordFailure(req.NewPassword);
        if (passwordFailure is not null) return ApiErrors.Validation(passwordFailure);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The lookup filters on is_active and is_deleted, so a deactivated user whose access token
        // is still valid gets 401.
        var user = await FindUserByIdAsync(conn, userId, ct);
        if (user is null) return Microsoft.AspNetCore.Http.Results.Unauthorized();
        if (!PasswordHasher.Verify(req.CurrentPassword, user.PasswordHash))
            return Microsoft.AspNetCore.Http.Results.Json(
                new ApiError("BAD_CREDENTIALS", "Current password is incorrect.", null, null), statusCode: 401);
        // Only the password hash changes. The PIN and the lock columns are left as they are.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE app_user SET password_hash = @Hash, updated_by = @Id WHERE id = @Id",
            new { Hash = PasswordHasher.Hash(req.NewPassword), Id = user.Id }, cancellationToken: ct));
        // The return value is ignored on purpose. With no lease claim, exceptLease stays
        // Guid.Empty, Lease becomes "", and the query below revokes every refresh row, including
        // this session's.
        TryGetGuidClaim(principal, "lease", out var exceptLease);
        // value->>'leaseId' holds the Guid as serialized by IssueSessionAsync, in the same
        // lowercase hyphenated form as Guid.ToString(), so the current session's row is kept and
        // every other row is soft-deleted.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_setting SET is_deleted = true
            WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
              AND (@Lease = '' OR value->>'leaseId' <> @Lease)
            """, new
        {
            Prefix = RefreshKeyPrefix + user.Id.ToString("N") + ".",
            Lease = exceptLease == Guid.Empty ? "" : exceptLease.ToString(),
        }, cancellationToken: ct));
        // The audit entry is written after the rows are revoked and carries only the username.
        await audit.WriteAsync("auth.password.changed.self", "app_user", user.Id,
            new { username = user.Username }, ct);
        return Results.Ok(new OkDto(true));
    }

    // ── POST /auth/recover-account ──────────────────────────────
    // Recover-or-create: an existing active account is reset like
    // /auth/reset-password (optionally storing an email). Otherwise the owner
    // login is created (default name "Administrator") with the Admin role at
    // the first company, authorized by the same server recovery code.
    public static async Task<IResult> RecoverAccountAsync(
        AuthRecoverAccountRequest req, NpgsqlDataSource db, IAuthPolicyStore policies, IConfiguration config,
        IAuditWriter audit, CancellationToken ct, LoginThrottle? throttle = null)
    {
        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return ApiErrors.Validation("username is required.");
        // Unlike the reset endpoint, this one rejects whitespace inside the username, because the
        // name may become a new login.
        if (username.Any(char.IsWhiteSpace))
            return ApiErrors.Validation("username cannot contain spaces.");
        if (string.IsNullOrWhiteSpace(req.RecoveryCode))
            return ApiErrors.Validation("recovery code is required.");
        var email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim().ToLowerInvariant();
        // Cheap recognized shape only, never a delivery check.
        if (email is not null && !IsPlausibleEmail(email))
            return ApiErrors.Validation("email is not a valid address.");

        var policy = await policies.GetAsync(ct);
        var passwordFailure = policy.DescribePasswordFailure(req.NewPassword);
        if (passwordFailure is not null) return ApiErrors.Validation(passwordFailure);
        if (!string.IsNullOrEmpty(req.PosPin))
        {
            var pinFailure = policy.DescribePinFailure(req.PosPin, "posPin");
            if (pinFailure is not null) return ApiErrors.Validation(pinFailure);
        }
        // The code is checked before the database is opened. The reset branch below reads and
        // checks it a second time.
        var expected = await ReadServerRecoveryCodeAsync(config, ct);
        if (expected is null || !SecretEquals(expected, req.RecoveryCode))
            return Microsoft.AspNetCore.Http.Results.Json(
                new ApiError("BAD_RECOVERY_CODE", "Recovery code is invalid.", null, null), statusCode: 401);

        await using var conn = await db.OpenConnectionAsync(ct);
        // FindUserAsync sees only active, undeleted users. A retired row with this name falls
        // through to the create branch, where ON CONFLICT revives it.
        var existing = await FindUserAsync(conn, username, ct);
        if (existing is not null)
        {
            // ResetPasswordAsync opens its own connection and revalidates everything. FullName is
            // not passed, so the reset path keeps the current name.
            var reset = await ResetPasswordAsync(
                new AuthResetPasswordRequest(username, req.RecoveryCode, req.NewPassword, req.PosPin),
                db, policies, config, audit, ct, throttle);
            // Any 4xx or 5xx result from the reset is returned unchanged, and the email is stored
            // only after a successful reset.
            if (reset is IStatusCodeHttpResult { StatusCode: >= 400 }) return reset;
            if (email is not null)
                await conn.ExecuteAsync(new CommandDefinition("UPDATE app_user SET email = @Email WHERE id = @Id",
                    new { Email = email, Id = existing.Id }, cancellationToken: ct));
            return Results.Ok(new AuthRecoverAccountResultDto(true, "RESET"));
        }

        var fullName = string.IsNullOrWhiteSpace(req.FullName) ? "Administrator" : req.FullName.Trim();
        // The insert, role attachment and session revocation share one transaction, so a missing
        // Admin role rolls back the new user as well.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // ON CONFLICT (username) revives an existing row under that name: it is reactivated,
        // undeleted and unlocked, its name and password are replaced, and the old PIN and email
        // are kept when none is sent. RETURNING yields the id in both cases.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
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
            }, transaction: tx, cancellationToken: ct));
        // Admin role at the first company that already has an Admin,
        // else at any company.
        var attached = await conn.ExecuteAsync(new CommandDefinition("""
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
            new { UserId = id }, transaction: tx, cancellationToken: ct));
        // attached is the row count of the role insert. It is zero only when no undeleted Admin
        // role or undeleted company exists, because the ON CONFLICT update still counts as one
        // row.
        if (attached == 0)
        {
            // The rollback also undoes the user insert or revival above.
            await tx.RollbackAsync(ct);
            return ApiErrors.Conflict("NO_ADMIN_ROLE",
                "This database has no Admin role or company to attach the login to.");
        }
        // A recovered account must never inherit a prior owner's live
        // sessions.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_setting SET is_deleted = true
            WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
            """,
            new { Prefix = RefreshKeyPrefix + id.ToString("N") + "." }, transaction: tx, cancellationToken: ct));
        // The audit and throttle steps run after the commit and outside the transaction.
        await tx.CommitAsync(ct);
        // The audit stores booleans for the email and the PIN, not their values.
        await audit.WriteAsync("auth.account.created.server", "app_user", id,
            new { username, email = email is not null, pinSet = !string.IsNullOrWhiteSpace(req.PosPin) }, ct);
        throttle?.ClearUser(username);
        return Results.Ok(new AuthRecoverAccountResultDto(true, "CREATED"));
    }

    /// <summary>
    /// Cheap recognized-email shape, never a delivery check. One address,
    /// length-capped, no whitespace, one '@' with a non-empty dotted domain.
    /// </summary>
    private static bool IsPlausibleEmail(string email)
    {
        if (email.Length > 254 || email.Any(char.IsWhiteSpace)) return false;
        var at = email.IndexOf('@');
        return at >= 1 && at == email.LastIndexOf('@') && at < email.Length - 1
            && email.IndexOf('.', at) > at + 1;
    }

    // ── POST /auth/refresh ──────────────────────────────────────
    public static async Task<IResult> RefreshAsync(
        AuthRefreshRequest req, NpgsqlDataSource db, SeatLeases seats, JwtKeys keys, CancellationToken ct)
    {
        // The expected format is "{userId:N}.{tokenId:N}.{base64url secret}", as built in
        // IssueSessionAsync.
        if (string.IsNullOrWhiteSpace(req.RefreshToken))
            return InvalidRefresh();
        // N-format Guids and base64url text contain no dots, so a well-formed token splits into
        // exactly three parts.
        var parts = req.RefreshToken.Split('.');
        if (parts.Length != 3 || !Guid.TryParseExact(parts[0], "N", out var userId)
                              || !Guid.TryParseExact(parts[1], "N", out var tokenId)
                              || !TryB64Url(parts[2], out var secret))
            return InvalidRefresh();

        await using var conn = await db.OpenConnectionAsync(ct);
        // The key is rebuilt from the parsed ids, so a token whose ids were altered finds no row.
        var key = RefreshKey(userId, tokenId);
        var stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = key }, cancellationToken: ct));
        if (stored is null) return InvalidRefresh();

        // A missing property or a wrong JSON type throws inside the try, and the catch turns that
        // into a generic invalid-refresh response.
        string? hashB64 = null, client = null; var leaseId = Guid.Empty;
        DateTimeOffset expiresAt;
        try
        {
            using var doc = JsonDocument.Parse(stored);
            var root = doc.RootElement;
            hashB64 = root.GetProperty("hash").GetString();
            client = root.GetProperty("client").GetString();
            expiresAt = root.GetProperty("expiresAt").GetDateTimeOffset();
            leaseId = root.GetProperty("leaseId").GetGuid();
        }
        catch (Exception) { return InvalidRefresh(); }

        // The presented secret is hashed the same way as at issue time, and the decoded hash bytes
        // are compared in fixed time.
        var presented = Convert.ToBase64String(SHA256.HashData(secret));
        if (hashB64 is null || client is null
            || !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(hashB64), Convert.FromBase64String(presented)))
            return InvalidRefresh();

        // Single use: revoke this refresh row before anything else can use
        // it — a presented-but-expired token must still be unusable.
        if (await RevokeRefreshRowAsync(conn, key, ct) == 0) return InvalidRefresh();
        // Expiry is checked after the revoke, so an expired token is consumed as well as refused.
        if (expiresAt < DateTimeOffset.UtcNow) return InvalidRefresh();
        // A user deactivated since sign-in cannot refresh.
        var user = await FindUserByIdAsync(conn, userId, ct);
        if (user is null) return InvalidRefresh();
        // The new tokens carry the same lease id, and the lease is refreshed here.
        await seats.HeartbeatAsync(leaseId, ct);
        // touchLastLogin is false, so last_login_at reflects only interactive sign-ins. With no
        // sessionTtl, the new row gets RefreshTtl.
        var session = await IssueSessionAsync(conn, keys, user, leaseId, client, ct,
            touchLastLogin: false);
        return Results.Ok(session);
    }

    // ── POST /auth/heartbeat ────────────────────────────────────
    public static async Task<IResult> HeartbeatAsync(ClaimsPrincipal principal, SeatLeases seats, CancellationToken ct)
    {
        // A missing or unparsable lease claim and a lease the seat store rejects both give the
        // same 401 SESSION_EXPIRED.
        if (!TryGetGuidClaim(principal, "lease", out var leaseId)) return SessionExpired();
        var ok = await seats.HeartbeatAsync(leaseId, ct);
        return ok ? Results.Ok(new OkDto(true)) : SessionExpired();
    }

    // ── POST /auth/logout ───────────────────────────────────────
    public static async Task<IResult> LogoutAsync(ClaimsPrincipal principal, NpgsqlDataSource db,
        SeatLeases seats, CancellationToken ct)
    {
        // The lease is released only when the claim parses.
        if (TryGetGuidClaim(principal, "lease", out var leaseId))
            await seats.ReleaseAsync(leaseId, ct);
        // Also revoke this session's refresh tokens (matched by the
        // lease recorded in the token JSON) — otherwise a logged-out
        // device could still mint access tokens via /auth/refresh.
        if (TryGetGuidClaim(principal, "sub", out var userId))
        {
            // Only refresh rows whose JSON leaseId equals this token's lease are revoked. The same
            // user's sessions on other devices stay valid.
            await using var conn = await db.OpenConnectionAsync(ct);
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE app_setting SET is_deleted = true
                WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
                  AND value->>'leaseId' = @Lease
                """,
                new { Prefix = RefreshKeyPrefix + userId.ToString("N") + ".", Lease = leaseId.ToString() },
                cancellationToken: ct));
        }
        // OK is returned whether or not any claim was present.
        return Results.Ok(new OkDto(true));
    }

    // ── GET /auth/me ────────────────────────────────────────────
    public static async Task<IResult> MeAsync(ClaimsPrincipal principal, NpgsqlDataSource db, CancellationToken ct)
    {
        // Roles and permissions are read from the database rather than from token claims, so grant
        // changes show up before the access token expires.
        if (!TryGetGuidClaim(principal, "sub", out var userId))
            return Microsoft.AspNetCore.Http.Results.Unauthorized();
        await using var conn = await db.OpenConnectionAsync(ct);
        var user = await FindUserByIdAsync(conn, userId, ct);
        if (user is null) return Microsoft.AspNetCore.Http.Results.Unauthorized();
        var roles = await RolesAsync(conn, user.Id, ct);
        var permissions = await PermissionsAsync(conn, user.Id, ct);
        return Results.Ok(new AuthUserDto(user.Id, user.Username, user.FullName, roles, permissions));
    }

    // ── helpers ─────────────────────────────────────────────────
    internal sealed record UserRow(Guid Id, string Username, string FullName,
        string PasswordHash, string? PosPinHash);
    /// <summary>
    /// Holds the company and optional branch chosen by UserScopeAsync, which become the company and
    /// branch claims.
    /// </summary>
    private sealed record UserScopeRow(Guid CompanyId, Guid? BranchId);

    /// <summary>
    /// A plain = comparison with no lower(), so the match is exact. QuerySingleOrDefault throws if
    /// more than one row matches.
    /// </summary>
    private static Task<UserRow?> FindUserAsync(NpgsqlConnection conn, string username, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition("""
            SELECT id AS Id, username AS Username, full_name AS FullName,
                   password_hash AS PasswordHash, pos_pin_hash AS PosPinHash
            FROM app_user
            WHERE username = @Username AND is_active AND NOT is_deleted
            """, new { Username = username }, cancellationToken: ct));

    /// <summary>
    /// Same columns and filters as the username lookup, keyed by id. Used wherever the caller
    /// already has a user id from a claim or a refresh token.
    /// </summary>
    private static Task<UserRow?> FindUserByIdAsync(NpgsqlConnection conn, Guid id, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition("""
            SELECT id AS Id, username AS Username, full_name AS FullName,
                   password_hash AS PasswordHash, pos_pin_hash AS PosPinHash
            FROM app_user
            WHERE id = @Id AND is_active AND NOT is_deleted
            """, new { Id = id }, cancellationToken: ct));

    // Well-known location of the server recovery code file.
    internal static string DefaultRecoveryCodePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "TalroriaGarage", DefaultRecoveryFileName);

    /// <summary>
    /// A blank configuration value falls back to the default path. A missing file, or one holding
    /// only whitespace, yields null, which callers treat the same as a wrong code.
    /// </summary>
    private static async Task<string?> ReadServerRecoveryCodeAsync(IConfiguration config, CancellationToken ct)
    {
        var path = config["Talroria:AuthRecovery:CodeFile"];
        path = string.IsNullOrWhiteSpace(path) ? DefaultRecoveryCodePath() : path;
        if (!File.Exists(path)) return null;
        var value = (await File.ReadAllTextAsync(path, ct)).Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Both sides are trimmed and compared as UTF-8 bytes, and a null presented value is treated as
    /// empty. Lengths are compared first, so only equal-length inputs reach the fixed-time
    /// comparison.
    /// </summary>
    private static bool SecretEquals(string expected, string presented)
    {
        var a = System.Text.Encoding.UTF8.GetBytes(expected.Trim());
        var b = System.Text.Encoding.UTF8.GetBytes((presented ?? "").Trim());
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Role names from the user's grants at every company are included. DISTINCT removes
    /// duplicates, so Admin granted at two companies appears once.
    /// </summary>
    private static async Task<List<string>> RolesAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        (await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT DISTINCT r.name
            FROM user_role ur
            JOIN role r ON r.id = ur.role_id
            WHERE ur.user_id = @UserId AND NOT ur.is_deleted AND NOT r.is_deleted
            ORDER BY r.name
            """, new { UserId = userId }, cancellationToken: ct))).AsList();

    /// <summary>
    /// Only rows with allowed set are selected, so a permission allowed by any one role appears
    /// even if another role has it set to not allowed.
    /// </summary>
    private static async Task<List<string>> PermissionsAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        (await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT DISTINCT rp.perm_key
            FROM user_role ur
            JOIN role r ON r.id = ur.role_id
            JOIN role_permission rp ON rp.role_id = r.id
            WHERE ur.user_id = @UserId
              AND NOT ur.is_deleted AND NOT r.is_deleted AND NOT rp.is_deleted
              AND rp.allowed
            ORDER BY rp.perm_key
            """, new { UserId = userId }, cancellationToken: ct))).AsList();

    /// <summary>
    /// Picks the user's grant at the active company with the lowest code, plus that company's
    /// active branch with the lowest code. LEFT JOIN LATERAL ... ON true keeps the row with a null
    /// BranchId when the company has no branch. With no active company grant the result is null.
    /// </summary>
    private static Task<UserScopeRow?> UserScopeAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<UserScopeRow>(new CommandDefinition("""
            SELECT ur.company_id AS CompanyId, b.id AS BranchId
            FROM user_role ur
            JOIN company c ON c.id = ur.company_id
            LEFT JOIN LATERAL (
                SELECT id
                FROM branch
                WHERE company_id = ur.company_id AND is_active AND NOT is_deleted
                ORDER BY code
                LIMIT 1
            ) b ON true
            WHERE ur.user_id = @UserId AND NOT ur.is_deleted
              AND c.is_active AND NOT c.is_deleted
            ORDER BY c.code
            LIMIT 1
            """, new { UserId = userId }, cancellationToken: ct));

    // Mints the access token and a single-use refresh token, whose hash is
    // stored in app_setting together with its expiry, client and seat lease.
    internal static async Task<AuthSessionDto> IssueSessionAsync(
        NpgsqlConnection conn, JwtKeys keys, UserRow user, Guid leaseId,
        string? client, CancellationToken ct, bool touchLastLogin = true,
        TimeSpan? sessionTtl = null)
    {
        // Roles and permissions are read once and used both for the claims and for the returned
        // user DTO.
        var roles = await RolesAsync(conn, user.Id, ct);
        var permissions = await PermissionsAsync(conn, user.Id, ct);
        var scope = await UserScopeAsync(conn, user.Id, ct);
        var now = DateTimeOffset.UtcNow;
        // jti is a fresh random id for each token, and a null client becomes an empty claim.
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new("jti", Guid.NewGuid().ToString("N")),
            new("name", user.Username),
            new("fullName", user.FullName),
            new("lease", leaseId.ToString()),
            new("client", client ?? ""),
        };
        // With no scope row, the token carries neither a company nor a branch claim.
        if (scope is not null)
        {
            claims.Add(new("company", scope.CompanyId.ToString()));
            if (scope.BranchId is { } branchId)
                claims.Add(new("branch", branchId.ToString()));
        }
        // One "roles" claim is added per role name.
        claims.AddRange(roles.Select(r => new Claim("roles", r)));
        // The token is valid from now until now plus AccessTokenSeconds and is signed with the
        // HMAC-SHA256 key from JwtKeys.
        var token = new JwtSecurityToken(
            Issuer, Audience, claims,
            notBefore: now.UtcDateTime,
            expires: now.UtcDateTime.AddSeconds(AccessTokenSeconds),
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(keys.KeyBytes), SecurityAlgorithms.HmacSha256));
        var accessToken = new JwtSecurityTokenHandler().WriteToken(token);

        // The refresh secret is 32 random bytes. Only its SHA-256 hash is stored, so the row alone
        // cannot rebuild a usable token.
        var tokenId = Guid.NewGuid();
        var secret = RandomNumberGenerator.GetBytes(32);
        var refreshToken = $"{user.Id:N}.{tokenId:N}.{B64Url(secret)}";
        // RefreshAsync reads back the hash, expiresAt, client and leaseId properties. The
        // change-password and logout queries match on leaseId.
        var row = JsonSerializer.Serialize(new
        {
            hash = Convert.ToBase64String(SHA256.HashData(secret)),
            expiresAt = now + (sessionTtl ?? RefreshTtl),
            client,
            leaseId,
        });
        // tokenId is new on every call, so the insert needs no conflict handling.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (NULL, @Key, @Value::jsonb, @UserId)
            """,
            new { Key = RefreshKey(user.Id, tokenId), Value = row, UserId = user.Id }, cancellationToken: ct));
        // Opportunistic cleanup: expired rows for this user no longer
        // mint anything; revoke them, and delete ones expired long ago.
        var userPrefix = RefreshKeyPrefix + user.Id.ToString("N") + ".";
        // The JSON expiresAt is cast to timestamptz and compared with the database clock, although
        // it was computed from the application clock.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_setting SET is_deleted = true
            WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
              AND (value->>'expiresAt')::timestamptz < now()
            """, new { Prefix = userPrefix }, cancellationToken: ct));
        // Only rows that are already soft-deleted and expired more than RefreshPurgeAfter ago are
        // removed. With 7 days, a revoked row that expired 8 days ago is deleted and one that
        // expired 3 days ago is kept.
        await conn.ExecuteAsync(new CommandDefinition("""
            DELETE FROM app_setting
            WHERE company_id IS NULL
              AND key LIKE @Prefix || '%'
              AND is_deleted
              AND (value->>'expiresAt')::timestamptz < now() - @Retention::interval
            """,
            new { Prefix = userPrefix, Retention = RefreshPurgeAfter }, cancellationToken: ct));
        // Refresh passes false, so last_login_at changes only on interactive sign-ins.
        if (touchLastLogin)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE app_user SET last_login_at = now(), updated_by = @Id WHERE id = @Id",
                new { Id = user.Id }, cancellationToken: ct));

        // ExpiresIn is the access-token lifetime, not the refresh lifetime.
        return new AuthSessionDto(accessToken, refreshToken, AccessTokenSeconds,
            new AuthUserDto(user.Id, user.Username, user.FullName, roles, permissions));
    }

    private static string RefreshKey(Guid userId, Guid tokenId) =>
        $"{RefreshKeyPrefix}{userId:N}.{tokenId:N}";

    /// <summary>
    /// Returns 1 when this call revoked the row, and 0 when the row is missing or was already
    /// revoked. RefreshAsync relies on this to make each token single-use.
    /// </summary>
    private static Task<int> RevokeRefreshRowAsync(NpgsqlConnection conn, string key, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE app_setting SET is_deleted = true WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = key }, cancellationToken: ct));

    /// <summary>
    /// value stays Guid.Empty whenever the claim is absent or does not parse.
    /// </summary>
    private static bool TryGetGuidClaim(ClaimsPrincipal principal, string type, out Guid value)
    {
        value = Guid.Empty;
        var raw = principal.FindFirstValue(type);
        return raw is not null && Guid.TryParse(raw, out value);
    }

    /// <summary>
    /// A 32-byte secret gives 44 base64 characters ending in one '=', which trims to 43 URL-safe
    /// characters.
    /// </summary>
    private static string B64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The padding is restored from the length modulo 4. For example, 43 characters leave 3, so one
    /// '=' is added to make 44. A remainder of 1 can never be valid base64 and fails at once.
    /// </summary>
    private static bool TryB64Url(string s, out byte[] bytes)
    {
        bytes = [];
        var padded = s.Replace('-', '+').Replace('_', '/') switch
        {
            var p when p.Length % 4 == 2 => p + "==",
            var p when p.Length % 4 == 3 => p + "=",
            var p when p.Length % 4 == 0 => p,
            _ => null,
        };
        if (padded is null) return false;
        try { bytes = Convert.FromBase64String(padded); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Both login and pin-login return a GENERIC 401 for a wrong
    /// username or password — never a distinguishing detail. When
    /// `triesLeft` is 1..3 the user is told how many tries remain before
    /// sign-in is paused. Null keeps the generic message (pin login).
    /// </summary>
    private static IResult BadCredentials(int? triesLeft = null)
    {
        // Only 1, 2 or 3 changes the message. Null, zero or larger values give the generic text.
        var code = "BAD_CREDENTIALS";
        var message = triesLeft is > 0 and <= 3
            ? $"Invalid username or credentials. {triesLeft} {(triesLeft == 1 ? "try" : "tries")} left before sign-in is paused for a while."
            : "Invalid username or credentials.";
        return Microsoft.AspNetCore.Http.Results.Json(
            new ApiError(code, message, null, null), statusCode: 401);
    }

    /// <summary>
    /// Uses the direct connection's remote address and reads no forwarding header. Null when no
    /// address is known.
    /// </summary>
    private static string? ClientIp(HttpContext http) =>
        http.Connection.RemoteIpAddress?.ToString();

    private static IResult TooManyAttempts(HttpContext http, TimeSpan retry)
    {
        // Minutes are rounded up with a minimum of one. For a 90-second wait the message says
        // about 2 minutes and Retry-After is "90". For 20 seconds it says 1 minute and Retry-After
        // is "20".
        var minutes = Math.Max(1, (int)Math.Ceiling(retry.TotalMinutes));
        http.Response.Headers["Retry-After"] = ((int)Math.Ceiling(retry.TotalSeconds)).ToString();
        return Microsoft.AspNetCore.Http.Results.Json(new ApiError(
            "TOO_MANY_ATTEMPTS",
            $"Too many failed sign-in attempts. Try again in about {minutes} minute(s), or ask your manager to unlock you (Settings > Users > Unlock).",
            null, null), statusCode: 429);
    }

    /// <summary>
    /// One response for every refresh failure, so a caller cannot tell a malformed, revoked,
    /// expired or mismatched token apart.
    /// </summary>
    private static IResult InvalidRefresh() => Microsoft.AspNetCore.Http.Results.Json(
        new ApiError("INVALID_REFRESH", "Refresh token is invalid or expired — sign in again.", null, null), statusCode: 401);

    /// <summary>
    /// Used by the heartbeat when the lease claim is missing or the seat store rejects the lease.
    /// </summary>
    private static IResult SessionExpired() => Microsoft.AspNetCore.Http.Results.Json(
        new ApiError("SESSION_EXPIRED", "Session seat lease is gone — sign in again.", null, null), statusCode: 401);

    /// <summary>
    /// Answers with 402 and reports the in-use count against the cap, with the multi-user feature
    /// name as the error hint.
    /// </summary>
    internal static IResult SeatLimit(string kind, SeatAcquireResult seat) => Microsoft.AspNetCore.Http.Results.Json(
        new ApiError("SEAT_LIMIT",
            $"{kind} seat limit reached ({seat.InUse}/{seat.Cap}) — sign out another session or upgrade.",
            Feature.MultiUser.ToString(), "https://portal.vendor.example"), statusCode: 402);
}
