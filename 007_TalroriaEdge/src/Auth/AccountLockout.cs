using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Auth;

/// <summary>A user's account-lockout state, read for the login path.</summary>
public sealed record AccountLockState(bool IsLocked, int FailedLogins, DateTime? LockedUntil)
{
    /// <summary>The remaining timed-lock window at <paramref name="now"/>, or null when not timed-locked.</summary>
    public TimeSpan? TimedLockRemaining(DateTimeOffset now)
    {
        if (LockedUntil is not { } until) return null;
        // locked_until comes back as a DateTime. The stored value is taken as UTC before it is
        // compared with now.
        var t = new DateTimeOffset(DateTime.SpecifyKind(until, DateTimeKind.Utc));
        return t > now ? t - now : null;
    }
}

/// <summary>
/// Failed-login tracking and timed lockout, driven by
/// <see cref="AuthPolicySettingsDto.LockoutThreshold"/> and <see cref="AuthPolicySettingsDto.LockoutMinutes"/>.
/// </summary>
public static class AccountLockout
{
    /// <summary>
    /// The failure count that starts a timed lock is <see cref="AuthPolicySettingsDto.LockoutThreshold"/>
    /// × this factor, and at least 10.
    /// </summary>
    const int AccountLockFactor = 2;

    /// <summary>
    /// With a policy threshold of 3 this is max(10, 6) = 10. With 8 it is 16. A threshold of zero
    /// or below still locks only at 10.
    /// </summary>
    public static int AccountThreshold(AuthPolicySettingsDto policy) =>
        Math.Max(10, policy.LockoutThreshold * AccountLockFactor);

    /// <summary>Loads a user's lockout state, or null when there is no such user.</summary>
    public static async Task<AccountLockState?> StateAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<AccountLockState>(new CommandDefinition("""
            SELECT is_locked AS IsLocked, failed_logins AS FailedLogins, locked_until AS LockedUntil
            FROM app_user WHERE id = @Id
            """, new { Id = userId }, cancellationToken: ct));

    /// <summary>
    /// Records a wrong password. Increments the counter (an already-elapsed timed lock restarts it at 1)
    /// and, once it reaches <see cref="AccountThreshold"/>, locks the account until
    /// <see cref="AuthPolicySettingsDto.LockoutMinutes"/> from now. Returns true when this failure
    /// started the lock.
    /// </summary>
    public static async Task<bool> RecordFailureAsync(NpgsqlConnection conn, Guid userId, AuthPolicySettingsDto policy, CancellationToken ct)
    {
        // Both CASE arms repeat the same new-count expression because SET sees only the old row.
        // An elapsed lock restarts the count at 1 rather than adding to the stale total. A live
        // lock is never shortened, and an elapsed one is cleared to NULL.
        var locked = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition("""
            UPDATE app_user
            SET failed_logins = CASE WHEN locked_until IS NOT NULL AND locked_until <= now() THEN 1
                                     ELSE failed_logins + 1 END,
                locked_until  = CASE
                    WHEN (CASE WHEN locked_until IS NOT NULL AND locked_until <= now() THEN 1
                               ELSE failed_logins + 1 END) >= @Threshold
                    THEN now() + make_interval(mins => @Minutes)
                    WHEN locked_until IS NOT NULL AND locked_until <= now() THEN NULL
                    ELSE locked_until END
            WHERE id = @Id
            RETURNING (locked_until IS NOT NULL AND locked_until > now()
                       AND failed_logins = @Threshold)
            """, new { Id = userId, Threshold = AccountThreshold(policy), Minutes = policy.LockoutMinutes }, cancellationToken: ct));
        // No matching row gives null from the scalar, which is reported as "no lock started".
        return locked ?? false;
    }

    /// <summary>Clears the counters on a successful password verification.</summary>
    public static Task RecordSuccessAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_user SET failed_logins = 0, locked_until = NULL
            WHERE id = @Id AND (failed_logins <> 0 OR locked_until IS NOT NULL)
            """, new { Id = userId }, cancellationToken: ct));
}

/// <summary>
/// "Sign out everywhere": revokes a user's refresh tokens (the <c>auth.refresh.{userId:N}.</c>
/// app settings) and releases their <see cref="SeatLeases"/> rows.
/// </summary>
public static class SessionRevocation
{
    const string RefreshKeyPrefix = "auth.refresh.";

    public sealed record Result(int LeasesReleased, int TokensRevoked);

    /// <summary>
    /// Force-logs-out every active session of a user: soft-deletes all their refresh
    /// tokens and releases their seat leases. With <paramref name="keepLeaseId"/> the caller's
    /// own session is preserved; otherwise everything ends.
    /// </summary>
    public static async Task<Result> RevokeUserAsync(NpgsqlConnection conn, SeatLeases seats, Guid userId, Guid? keepLeaseId, CancellationToken ct)
    {
        // An empty or missing keep id becomes '' so the SQL test "@Keep = ''" revokes every token.
        // Guid.Empty counts as no keep id here.
        var keep = keepLeaseId is { } k && k != Guid.Empty ? k.ToString() : "";

        // A session is identified by its seat-lease id, which is recorded on each refresh setting
        // (leaseId). With a keep lease, preserve just that session's token(s); otherwise revoke all of the user's.
        var tokens = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_setting SET is_deleted = true
            WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
              AND (@Keep = '' OR value->>'leaseId' IS DISTINCT FROM @Keep)
            """, new { Prefix = RefreshKeyPrefix + userId.ToString("N") + ".", Keep = keep }, cancellationToken: ct));

        // The lease ids are read into a list before any release, so the query's reader is closed
        // before ReleaseAsync runs on its own.
        var leaseIds = (await conn.QueryAsync<Guid>(new CommandDefinition("""
            SELECT id FROM seat_lease
            WHERE user_id = @UserId AND released_at IS NULL AND NOT is_deleted
            """, new { UserId = userId }, cancellationToken: ct))).AsList();

        var released = 0;
        foreach (var leaseId in leaseIds)
        {
            // The lease loop compares Guids directly, whereas the token filter uses the string
            // form.
            if (keepLeaseId is { } keep2 && keep2 == leaseId) continue;
            // Only releases that report success are counted. A lease already released elsewhere is
            // skipped in the tally.
            if (await seats.ReleaseAsync(leaseId, ct)) released++;
        }

        return new Result(released, tokens);
    }

    /// <summary>
    /// Revokes a single session: soft-deletes the refresh token(s) bound to that seat-lease
    /// id (<c>value.leaseId</c> on the token) and releases that one lease. Other sessions are untouched.
    /// </summary>
    public static async Task<Result> RevokeLeaseAsync(NpgsqlConnection conn, SeatLeases seats, Guid userId, Guid leaseId, CancellationToken ct)
    {
        var tokens = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE app_setting SET is_deleted = true
            WHERE company_id IS NULL AND key LIKE @Prefix || '%' AND NOT is_deleted
              AND value->>'leaseId' = @Lease
            """, new { Prefix = RefreshKeyPrefix + userId.ToString("N") + ".", Lease = leaseId.ToString() }, cancellationToken: ct));
        // The lease is released even when no token matched, so a session without a live token
        // still frees its seat.
        var released = await seats.ReleaseAsync(leaseId, ct) ? 1 : 0;
        return new Result(released, tokens);
    }
}

/// <summary>
/// Recovery-key rotation: once the server's recovery key has been used it is replaced by a fresh key,
/// so a key captured earlier stops granting access.
/// </summary>
public static class RecoveryKeyRotation
{
    /// <summary>A fresh random recovery key (32 alphanumeric characters).</summary>
    public static string NewCode() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
            .TrimEnd('=').Replace('+', 'A').Replace('/', 'B');

    /// <summary>
    /// Rotates the recovery-key file to a fresh code. Returns <c>false</c> (leaving the old key intact)
    /// when rotation is disabled via config (<c>Talroria:AuthRecovery:RotateAfterUse=false</c>), the file
    /// does not exist, or it can't be written.
    /// </summary>
    public static async Task<bool> RotateAsync(Microsoft.Extensions.Configuration.IConfiguration config, string path, Microsoft.Extensions.Logging.ILogger? log, CancellationToken ct)
    {
        // Only the literal "false", in any case, disables rotation. A missing or other value keeps
        // it on.
        if (string.Equals(config["Talroria:AuthRecovery:RotateAfterUse"], "false",
                          StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // A missing file is "nothing to rotate", not an error worth logging.
            if (!System.IO.File.Exists(path)) return false;
            // The new key is written without the caller's token, so a cancellation cannot leave
            // the file partly rewritten mid-write.
            await System.IO.File.WriteAllTextAsync(path, NewCode(), System.Threading.CancellationToken.None);
            return true;
        }
        // Confined to genuine I/O failures; any other defect propagates.
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            log?.LogWarning(ex, "The server recovery key could not be rotated after use.");
            return false;
        }
    }
}

/// <summary>
/// Authentication mailer: delivers the forgot-password code over the company's configured
/// outgoing mail server. The SMTP password is read from the credential store. Returns
/// false — without throwing — when outgoing mail is not configured or delivery fails.
/// </summary>
public sealed class SmtpAuthMailer : IAuthMailer
{
    NpgsqlDataSource _db;
    SmtpSecretStore _secrets;
    ILogger<SmtpAuthMailer> _log;

    public SmtpAuthMailer(NpgsqlDataSource db, SmtpSecretStore secrets, ILogger<SmtpAuthMailer> log)
    {
        _db = db;
        _secrets = secrets;
        _log = log;
    }

    public async Task<bool> SendAsync(Guid companyId, string to, string subject, string body, CancellationToken ct)
    {
        try
        {
            await using var conn = await _db.OpenConnectionAsync(ct);

            var sm = (await Api.SharingApi.LoadSharingSettingsAsync(conn, companyId, ct)).Smtp
                     ?? new SmtpSettingsDto(false, "", 587, true, "", "", false, null);
            if (!sm.Enabled || string.IsNullOrWhiteSpace(sm.Host) || string.IsNullOrWhiteSpace(sm.FromEmail))
            {
                _log.LogWarning("E-mailed reset code not sent: outgoing mail is not set up for company {CompanyId}.", companyId);
                return false;
            }

            using var message = new System.Net.Mail.MailMessage(sm.FromEmail, to)
            {
                Subject = subject,
                Body = body,
                IsBodyHtml = false,
            };
            using var client = new System.Net.Mail.SmtpClient(sm.Host, sm.Port)
            {
                EnableSsl = sm.EnableSsl,
                DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network,
                UseDefaultCredentials = false,
            };
            if (!string.IsNullOrWhiteSpace(sm.Username))
            {
                var pw = _secrets.Read(companyId);
                // Returns false without a log entry when a username is configured but no password
                // is stored.
                if (string.IsNullOrEmpty(pw)) return false; // SMTP password not stored
                client.Credentials = new System.Net.NetworkCredential(sm.Username, pw);
            }
            await client.SendMailAsync(message, ct);
            return true;
        }
        // Confined to transport/infrastructure failures (SMTP refusal, broken connection, store down).
        catch (Exception ex) when (ex is System.Net.Mail.SmtpException
            or InvalidOperationException or System.IO.IOException
            or Npgsql.NpgsqlException or FormatException)
        {
            _log.LogWarning(ex, "E-mailed reset code could not be sent.");
            return false;
        }
    }
}
