using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Security;

namespace Talroria.Edge.Auth;

/// <summary>
/// Password reset by e-mail. A login that has an e-mail address (<c>app_user.email</c>) may ask
/// for an eight-digit code, valid for <see cref="CodeLifetime"/>. With that code it can set a new
/// password and, optionally, a new POS PIN. The route is open only while the policy switch
/// <c>EmailResetEnabled</c> is on.
///
/// Only a SHA-256 of the code, salted with the login's id, is stored. It is kept in an
/// install-wide <c>app_setting</c> row (<c>company_id IS NULL</c>). After
/// <see cref="MaxWrongTries"/> wrong tries the code is gone. Requests are throttled per login and
/// ip, must be at least <see cref="MinGapBetweenMails"/> apart, and are limited to
/// <see cref="MaxMailsPerHour"/> an hour. Whoever asks gets the same answer.
/// </summary>
public static class EmailResetApi
{
    /// <summary>app_setting key prefix (company_id IS NULL).</summary>
    internal const string KeyPrefix = "auth.email-reset.";

    /// <summary>Wrong tries on one code before it is spent.</summary>
    internal const int MaxWrongTries = 5;

    /// <summary>Mails one login may cause in an hour.</summary>
    internal const int MaxMailsPerHour = 3;

    /// <summary>Lifetime of a code.</summary>
    internal static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

    /// <summary>Floor between two codes for one login.</summary>
    internal static readonly TimeSpan MinGapBetweenMails = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The Web defaults give camelCase names, and these must stay stable so stored records keep
    /// reading back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string SameAnswer =
        "If that login has an e-mail address, a code is on its way. It works for 15 minutes. " +
        "No e-mail? Use the server recovery code or ask your administrator.";

    /// <summary>Maps the e-mail reset endpoints into the caller-built /auth group.</summary>
    public static IEndpointRouteBuilder MapTalroriaEmailReset(this RouteGroupBuilder auth)
    {
        // All three routes are open without sign-in, because whoever uses them cannot sign in.
        auth.MapGet("/email-reset", StatusAsync).AllowAnonymous();
        auth.MapPost("/email-reset/request", RequestAsync).AllowAnonymous();
        auth.MapPost("/email-reset/confirm", ConfirmAsync).AllowAnonymous();
        return auth;
    }

    /// <summary>Whether resets by e-mail may be asked for at all.</summary>
    public static async Task<IResult> StatusAsync(IAuthPolicyStore policies, CancellationToken ct)
    {
        var policy = await policies.GetAsync(ct);
        return Results.Ok(new EmailResetStatusDto(policy.EmailResetEnabled));
    }

    /// <summary>Asks for a code. The answer never depends on whether the login exists, has an
    /// e-mail address, or has already asked too often - so this endpoint cannot tell which
    /// logins are real.</summary>
    public static async Task<IResult> RequestAsync(
        EmailResetRequest req, HttpContext http, NpgsqlDataSource db, IAuthPolicyStore policies,
        LoginThrottle throttle, IAuthMailer mailer, IAuditWriter audit, ILoggerFactory logs, CancellationToken ct)
    {
        var policy = await policies.GetAsync(ct);
        // The switch is read on every call, so turning it off stops both routes without a restart.
        if (!policy.EmailResetEnabled) return Off();

        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return ApiErrors.Validation("username is required.");

        // every request counts against the throttle: this endpoint sends real mail.
        var ip = http.Connection.RemoteIpAddress?.ToString();
        // The prefix keeps request counts apart from the confirm counts ("email-code|") and from
        // sign-in failures for the same name.
        var throttleKey = "email-reset|" + username;
        if (throttle.RetryAfter(throttleKey, ip) is { } holdOff) return TooMany(http, holdOff);
        // Every request is recorded as a failure, even one that sends mail. This makes repeated
        // requests for one name back off through the throttle as well as the hourly limit.
        throttle.RecordFailure(throttleKey, ip);

        // The message hard-codes 15 minutes, which must match CodeLifetime.
        var answer = Results.Ok(new EmailResetRequestResultDto(true, SameAnswer));

        await using var conn = await db.OpenConnectionAsync(ct);

        // the login and its first company (by code) in one query.
        var user = await conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition(
            """
            SELECT u.id AS Id, u.username::text AS Username, u.email AS Email, u.is_locked AS IsLocked,
                   (SELECT ur.company_id FROM user_role ur JOIN company c ON c.id = ur.company_id
                    WHERE ur.user_id = u.id AND NOT ur.is_deleted AND NOT c.is_deleted
                    ORDER BY c.code LIMIT 1) AS CompanyId
            FROM app_user u
            WHERE u.username = @U AND u.is_active AND NOT u.is_deleted
            """,
            new { U = username }, cancellationToken: ct));

        // Each skip still ends with the same answer and status as a sent code. The reason goes
        // only to the audit log.
        string? skip = null;
        if (user is null) skip = "unknown-user";
        else if (string.IsNullOrWhiteSpace(user.Email)) skip = "no-email";
        else if (user.IsLocked) skip = "locked-by-administrator";   // the lock stays what it is
        else if (user.CompanyId is null) skip = "no-company";

        var now = DateTimeOffset.UtcNow;
        // The record is loaded for any existing login, even a skipped one. This is needed so the
        // hourly window below can be worked out.
        var pending = user is null ? null : await LoadAsync(conn, user.Id, ct);
        // This check only applies when nothing else has skipped the request, so the audit shows
        // the first reason the request was stopped.
        if (skip is null && pending is not null && now - pending.SentAt < MinGapBetweenMails) skip = "too-soon";

        // the hour the limit counts in: a finished one starts fresh on the next touch.
        var windowStart = pending is not null && now - pending.WindowStart < TimeSpan.FromHours(1)
            ? pending.WindowStart : now;
        // windowStart equals now only when no window is open or the last one is over an hour old,
        // so the count restarts at 0. Otherwise pending is not null here, which the ternary just
        // above ensures.
        var sentInWindow = windowStart == now ? 0 : pending!.SentInWindow;
        if (skip is null && sentInWindow >= MaxMailsPerHour) skip = "hourly-limit";

        if (skip is not null)
        {
            await audit.WriteForUserAsync("auth.email-reset.requested", user?.Id,
                new { Username = username, Ip = ip, Sent = false, Skip = skip }, ct);
            // This returns the same answer object as the sent path, so callers cannot tell the two
            // cases apart.
            return answer;
        }

        // NewCode gives 10^8 possible values, and together with MaxWrongTries this limits guessing
        // to five tries per code.
        var code = NewCode();
        // a new request switches the last code off: there is one code at a time.
        await SaveAsync(conn, user!.Id, new Pending(Hash(user.Id, code),
            now + CodeLifetime, 0, now, windowStart, sentInWindow + 1), ct);
        await audit.WriteForUserAsync("auth.email-reset.requested", user.Id,
            new { Username = username, Ip = ip, Sent = true }, ct);

        // sent in the background: a failed delivery does not change the answer.
        var log = logs.CreateLogger(typeof(EmailResetApi).FullName!);
        // These values are copied out before the background send so that it does not read from
        // user.
        var to = user.Email!;
        var companyId = user.CompanyId!.Value;
        var body =
            $"Your Talroria password reset code is {code}\n\n" +
            $"Enter it on the Talroria sign-in page under \"Forgot password?\" within " +
            $"{CodeLifetime.TotalMinutes:0} minutes, together with your new password.\n\n" +
            "If you did not ask for this, ignore this e-mail - your password stays as it is - and " +
            "tell your administrator.";
        // The mail runs without the request's token, so it is not cancelled when the response
        // finishes. Only values copied out beforehand are used inside it.
        _ = Task.Run(async () =>
        {
            if (!await mailer.SendAsync(companyId, to, "Your Talroria password reset code", body,
                    CancellationToken.None))
                log.LogWarning("The e-mailed reset code for one login could not be delivered.");
        });

        return answer;
    }

    /// <summary>Uses the code: the new password (and, if given, a new POS PIN) is written, the
    /// failed-login counter and temporary lockout are cleared, sessions signed on with the old
    /// password are revoked, and the code is gone.</summary>
    public static async Task<IResult> ConfirmAsync(
        EmailResetConfirmRequest req, HttpContext http, NpgsqlDataSource db,
        IAuthPolicyStore policies, LoginThrottle throttle, SeatLeases seats, IAuditWriter audit, CancellationToken ct)
    {
        var policy = await policies.GetAsync(ct);
        if (!policy.EmailResetEnabled) return Off();

        var username = req.Username?.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return ApiErrors.Validation("username is required.");
        if (string.IsNullOrWhiteSpace(req.Code))
            return ApiErrors.Validation("the code from the e-mail is required.");

        // The policy is checked before the throttle and the code lookup. A weak password is
        // refused without spending a try.
        var rule = policy.DescribePasswordFailure(req.NewPassword);
        if (rule is not null) return ApiErrors.Validation(rule);
        // An empty or missing PIN is not checked here and leaves the stored PIN as it is.
        if (req.PosPin is { Length: > 0 } pin && policy.DescribePinFailure(pin) is { } pinRule)
            return ApiErrors.Validation(pinRule);

        var ip = http.Connection.RemoteIpAddress?.ToString();
        var throttleKey = "email-code|" + username;
        // Only failures are recorded on this key, so a correct first try leaves no throttle count
        // behind.
        if (throttle.RetryAfter(throttleKey, ip) is { } holdOff) return TooMany(http, holdOff);

        await using var conn = await db.OpenConnectionAsync(ct);
        var user = await conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition(
            """
            SELECT id AS Id, username::text AS Username, email AS Email, is_locked AS IsLocked, NULL::uuid AS CompanyId
            FROM app_user WHERE username = @U AND is_active AND NOT is_deleted
            """,
            new { U = username }, cancellationToken: ct));
        var pending = user is null ? null : await LoadAsync(conn, user.Id, ct);
        var now = DateTimeOffset.UtcNow;

        // Only ASCII digits are kept, so spaces or dashes pasted from the mail still match. Input
        // with no digits at all hashes an empty code, which can never equal a real eight-digit
        // hash.
        var code = new string(req.Code.Where(char.IsAsciiDigit).ToArray());
        // A wiped record has an empty hash and an expiry of DateTimeOffset.MinValue, so the expiry
        // check alone rejects it before any hash is compared.
        var codeOk = user is not null && pending is not null && pending.ExpiresAt > now &&
                     pending.WrongTries < MaxWrongTries &&
                     CryptographicOperations.FixedTimeEquals(
                         Encoding.ASCII.GetBytes(pending.Hash),
                         Encoding.ASCII.GetBytes(Hash(user.Id, code)));

        // A locked login fails here even with the right code. The code still spends a try, so the
        // answer for a lock matches the one for a wrong code.
        if (!codeOk || user!.IsLocked)
        {
            throttle.RecordFailure(throttleKey, ip);
            // a wrong or expired code spends one try; the last try or an expired code wipes it.
            if (user is not null && pending is not null)
            {
                var tries = pending.WrongTries + 1;
                // An expired code is dropped on its first bad use instead of counting tries up to
                // MaxWrongTries. The fifth wrong try (tries = 5) drops it as well.
                if (tries >= MaxWrongTries || pending.ExpiresAt <= now) await DropAsync(conn, user.Id, ct); // scrub the hash too
                else await SaveAsync(conn, user.Id, pending with { WrongTries = tries }, ct);
            }
            await audit.WriteForUserAsync("auth.email-reset.bad-code", user?.Id,
                new { Username = username, Ip = ip,
                      Reason = user is null ? "unknown-user" : pending is null ? "no-code"
                             : pending.ExpiresAt <= now ? "expired" : user.IsLocked ? "locked-by-administrator" : "wrong-code" }, ct);
            return Results.Json(new ApiError("BAD_RESET_CODE",
                "That code is wrong or has expired. Ask for a new one, or use the server recovery code."), statusCode: 401);
        }

        // the code is spent the moment it is used.
        await DropAsync(conn, user.Id, ct);

        // This check runs after the code is spent. A password rejected for reuse means asking for
        // a new code.
        var reuse = await PasswordRules.ReuseProblemAsync(conn, user.Id, req.NewPassword, policy, ct);
        if (reuse is not null) return ApiErrors.Validation(reuse);

        // an administrator's lock (is_locked) stays; updated_by marks a real credential change.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE app_user
            SET password_hash = @Hash,
                pos_pin_hash  = COALESCE(@Pin, pos_pin_hash),
                failed_logins = 0,
                locked_until  = NULL,        -- never is_locked: an administrator's lock stays
                updated_by    = @Id
            WHERE id = @Id
            """,
            new
            {
                Hash = PasswordHasher.Hash(req.NewPassword),
                Pin = string.IsNullOrWhiteSpace(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin!),
                Id = user.Id
            }, cancellationToken: ct));

        // Sessions are revoked only after the password row is written. Sessions opened with the
        // old password therefore cannot outlive the change.
        var revoked = await SessionRevocation.RevokeUserAsync(conn, seats, user.Id, keepLeaseId: null, ct: ct);
        // Clearing the login's sign-in throttle lets the new password be used at once.
        throttle.ClearUser(username);
        throttle.RecordSuccess(throttleKey, ip);

        await audit.WriteForUserAsync("auth.password.reset.email", user.Id,
            new
            {
                Username = user.Username,
                Ip = ip,
                revoked.LeasesReleased,
                PosPinSet = !string.IsNullOrWhiteSpace(req.PosPin)
            }, ct);
        return Results.Ok(new OkDto(true));
    }

    // ---- the code ------------------------------------------------------------------------

    /// <summary>An eight-digit number, left-padded with zeros.</summary>
    internal static string NewCode() => RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");

    /// <summary>SHA-256 in base64, salted with the login's own id: two logins that happened to get
    /// the same code do not share one hash.</summary>
    internal static string Hash(Guid userId, string code) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes($"{userId:N}:{code}")));

    // ---- the pending record --------------------------------------------------------------

    internal sealed record Pending(
        string Hash,                 // salted sha256 of the code, base64 - never the code itself
        DateTimeOffset ExpiresAt,
        int WrongTries,
        DateTimeOffset SentAt,       // newest code: MinGapBetweenMails keys off it
        DateTimeOffset WindowStart,  // the hour MaxMailsPerHour counts in
        int SentInWindow);

    /// <summary>
    /// CompanyId is filled only by the request query. The confirm query selects NULL for it.
    /// </summary>
    private sealed record UserRow(Guid Id, string Username, string? Email, bool IsLocked, Guid? CompanyId);

    // ---- the app_setting row -------------------------------------------------------------

    private static string Key(Guid userId) => KeyPrefix + userId.ToString("N");

    internal static async Task<Pending?> LoadAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id IS NULL AND key = @K AND NOT is_deleted",
            new { K = Key(userId) }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A row that is not valid JSON is treated as having no code. The next request then writes
        // over it.
        try { return JsonSerializer.Deserialize<Pending>(raw, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>Writes the record into the install-wide app_setting row of the login.</summary>
    private static Task SaveAsync(NpgsqlConnection conn, Guid userId, Pending pending, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (NULL, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            """,
            new { K = Key(userId), V = JsonSerializer.Serialize(pending, Json), U = userId }, cancellationToken: ct));

    /// <summary>Wipes the code: the hash is emptied and the record expired, while the mail
    /// counters stay for the hourly limit.</summary>
    private static async Task DropAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        var existing = await LoadAsync(conn, userId, ct);
        // With no record there is nothing to wipe. No empty row is created.
        if (existing is null) return;                         // nothing was ever switched on
        await SaveAsync(conn, userId,
            existing with { Hash = "", ExpiresAt = DateTimeOffset.MinValue }, ct);
    }

    // ---- answers -------------------------------------------------------------------------

    private static IResult Off() => Results.Json(new ApiError("EMAIL_RESET_OFF",
        "Password reset by e-mail is switched off on this installation. " +
        "Use the server recovery code, or ask your administrator."), statusCode: 404);

    private static IResult TooMany(HttpContext http, TimeSpan retry)
    {
        // Seconds are rounded up, so 0.2 s becomes "1". The message rounds minutes up too and
        // never shows less than 1 minute, so 90 s reads as "2 minute(s)".
        http.Response.Headers["Retry-After"] = ((int)Math.Ceiling(retry.TotalSeconds)).ToString();
        return Results.Json(new ApiError("TOO_MANY_ATTEMPTS",
            $"Too many attempts. Try again in about {Math.Max(1, (int)Math.Ceiling(retry.TotalMinutes))} minute(s)."),
            statusCode: 429);
    }
}
