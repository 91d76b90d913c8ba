/*
 * The cashier PIN at the till: the cashier is found by username, the PIN is checked against
 * app_user.pos_pin_hash with the Auth PasswordHasher, wrong PINs are counted per username and lock
 * the username out of the till for a while, and a confirmed cashier gets a short-lived signed token
 * that ties the cashier to the signed-in session (it is not a sign-in token: its audience differs).
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Dapper;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Api;

internal static class PosPinGuard
{
    /// <summary>Wrong PINs in a row that lock the username out of the till.</summary>
    public const int MaxMisses = 5;

    /// <summary>How long the till stays locked for that username.</summary>
    public const int LockMinutes = 5;

    /// <summary>How long a cashier token stands (one till shift).</summary>
    public static readonly TimeSpan TokenLife = TimeSpan.FromHours(12);

    /// <summary>The token's audience; the sign-in bearer check (audience "talroria") refuses it.</summary>
    const string CashierAudience = "talroria-pos-cashier";

    const string SessionClaim = "session";

    /// <summary>The cashier as the PIN check reads it.</summary>
    public sealed record PinUser(Guid Id, string Username, string? FullName, string? PosPinHash);

    /// <summary>The per-username miss tally lives in an install-wide setting row.</summary>
    static string LockKey(string username) => "pos.pin-lock." + username.Trim().ToLowerInvariant();

    /// <summary>The active cashier with this username (null when none) and whether the username is locked out.</summary>
    public static async Task<(PinUser? User, bool Locked)> LoadAsync(NpgsqlConnection conn, string username, CancellationToken ct)
    {
        var user = await conn.QuerySingleOrDefaultAsync<PinUser>(new CommandDefinition("""
            SELECT id AS Id, username AS Username, full_name AS FullName, pos_pin_hash AS PosPinHash
            FROM app_user
            WHERE lower(username) = lower(@Username) AND is_active AND NOT is_deleted AND NOT is_locked
            """, new { Username = username.Trim() }, cancellationToken: ct));
        var locked = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition("""
            SELECT (value->>'lockedUntil')::timestamptz > now()
            FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted
            """, new { Key = LockKey(username) }, cancellationToken: ct));
        return (user, locked ?? false);
    }

    /// <summary>The answer while the username is locked out, the same whether the PIN is right or wrong.</summary>
    public static IResult LockedAnswer() =>
        Results.Json(new ApiError("POS_PIN_LOCKED",
            $"Too many wrong PINs. This cashier is locked out of the till for {LockMinutes} minutes."),
            statusCode: StatusCodes.Status429TooManyRequests);

    /// <summary>True when the user has a POS PIN and <paramref name="pin"/> is it.</summary>
    public static bool VerifyPin(PinUser user, string? pin) =>
        !string.IsNullOrEmpty(user.PosPinHash) && !string.IsNullOrWhiteSpace(pin)
        && PasswordHasher.Verify(pin.Trim(), user.PosPinHash);

    /// <summary>
    /// Counts a wrong PIN (or an unknown username) against the username typed; the miss that
    /// reaches <see cref="MaxMisses"/> locks it for <see cref="LockMinutes"/> and starts a fresh count.
    /// </summary>
    public static Task RecordMissAsync(NpgsqlConnection conn, PinUser? user, string username, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, created_by, updated_by)
            VALUES (NULL, @Key, jsonb_build_object('misses', 1), @UserId, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE SET
              value = CASE
                WHEN app_setting.is_deleted THEN jsonb_build_object('misses', 1)
                WHEN COALESCE((app_setting.value->>'misses')::int, 0) + 1 >= @Max
                  THEN jsonb_build_object('misses', 0, 'lockedUntil', now() + make_interval(mins => @Minutes))
                ELSE jsonb_build_object('misses', COALESCE((app_setting.value->>'misses')::int, 0) + 1,
                                        'lockedUntil', app_setting.value->'lockedUntil')
              END,
              is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """, new { Key = LockKey(user?.Username ?? username), UserId = user?.Id, Max = MaxMisses, Minutes = LockMinutes },
            cancellationToken: ct));

    /// <summary>A right PIN clears the username's tally.</summary>
    public static Task RecordHitAsync(NpgsqlConnection conn, PinUser user, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE app_setting SET is_deleted = true, updated_at = now() WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = LockKey(user.Username) }, cancellationToken: ct));

    /// <summary>
    /// The refusal for a wrong PIN. It reads the same whether or not the username
    /// <paramref name="matched"/> a cashier, so the till cannot be used to find usernames.
    /// </summary>
    public static IResult Refuse(bool matched) =>
        Results.Json(new ApiError("POS_PIN_INVALID", "That username and PIN do not match."),
            statusCode: StatusCodes.Status403Forbidden);

    /// <summary>A signed token naming the cashier and the session user it was confirmed for.</summary>
    public static string IssueCashierToken(JwtKeys keys, string username, Guid sessionUserId)
    {
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            issuer: AuthApi.Issuer,
            audience: CashierAudience,
            claims: new[]
            {
                new Claim("name", username),
                new Claim(SessionClaim, sessionUserId.ToString()),
                new Claim("jti", Guid.NewGuid().ToString("N")),
            },
            notBefore: now,
            expires: now + TokenLife,
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(keys.KeyBytes), SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>True when <paramref name="token"/> is a live cashier token for this cashier and this session user.</summary>
    public static bool ValidCashierToken(JwtKeys keys, string? token, string cashierUsername, Guid sessionUserId)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
        try
        {
            var principal = handler.ValidateToken(token, new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = AuthApi.Issuer,
                ValidateAudience = true,
                ValidAudience = CashierAudience,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(keys.KeyBytes),
                ClockSkew = TimeSpan.FromSeconds(30),
            }, out _);
            return string.Equals(principal.FindFirst("name")?.Value, cashierUsername?.Trim(), StringComparison.OrdinalIgnoreCase)
                && principal.FindFirst(SessionClaim)?.Value == sessionUserId.ToString();
        }
        catch (Exception ex) when (ex is SecurityTokenException or ArgumentException)
        {
            return false;
        }
    }
}
