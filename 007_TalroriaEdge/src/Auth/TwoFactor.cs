/*
 * Implements authenticator-app TOTP codes and single-use recovery codes, and stores their state
 * per user in PostgreSQL through Dapper. Totp makes a 20-byte seed, encodes it as Base32, computes
 * six-digit codes per 30-second step and hashes recovery codes. TwoFactorStore reads, clears and
 * refills the user's two-factor row and recovery-code rows. CheckAsync joins them: it loads the
 * row, then either consumes a recovery code or unprotects the stored Base32 seed, verifies the
 * code and moves last_step forward. A missing table (SQLSTATE 42P01) is treated as no data by the
 * guarded readers.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;
using Talroria.Edge.Security;

namespace Talroria.Edge.Auth;

/// <summary>TOTP (RFC 6238, 30s, 6 digits, SHA1 - the authenticator app standard). The 160-bit seed
/// is stored via Data Protection.</summary>
public static class Totp
{
    /// <summary>
    /// StepOf uses this step length, and OtpAuthUri advertises it as the period, so the app and the
    /// server must agree on it.
    /// </summary>
    public const int StepSeconds = 30;
    public const int Digits = 6;

    /// <summary>
    /// Base32 alphabet; each character's index is its 5-bit value.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// 160 bits encode to exactly 32 Base32 characters, with no partial group.
    /// </summary>
    public static byte[] NewSeed() => RandomNumberGenerator.GetBytes(20);

    public static string ToBase32(byte[] data)
    {
        // Capacity is the number of 5-bit groups rounded up; for 20 bytes, (160 + 4) / 5 = 32.
        var result = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, left = 0;
        foreach (var b in data)
        {
            // Old bits keep shifting upward, but the & 31 mask reads only the low `left` bits,
            // which never exceed 12.
            buffer = (buffer << 8) | b;
            left += 8;
            while (left >= 5)
            {
                result.Append(Alphabet[(buffer >> (left - 5)) & 31]);
                left -= 5;
            }
        }
        // Leftover bits are zero-filled on the right. For one byte, 8 bits give one full
        // character, and the last 3 bits are shifted by 2 to make a second one. No '=' padding is
        // written.
        if (left > 0) result.Append(Alphabet[(buffer << (5 - left)) & 31]);
        return result.ToString();
    }

    public static byte[]? FromBase32(string text)
    {
        // Spaces, dashes, lowercase and trailing '=' are accepted. Any other character outside the
        // alphabet makes the result null.
        var clean = text.Replace(" ", "").Replace("-", "").TrimEnd('=').ToUpperInvariant();
        var bytes = new List<byte>();
        int buffer = 0, left = 0;
        foreach (var c in clean)
        {
            var v = Alphabet.IndexOf(c);
            if (v < 0) return null;
            buffer = (buffer << 5) | v;
            left += 5;
            // A byte is emitted once 8 bits are collected, and fewer than 8 bits at the end are
            // dropped, so 32 characters give back 20 bytes. An empty input gives an empty array,
            // not null.
            if (left >= 8)
            {
                bytes.Add((byte)((buffer >> (left - 8)) & 0xFF));
                left -= 8;
            }
        }
        return [.. bytes];
    }

    /// <summary>
    /// Unix seconds integer-divided by 30; for example, 95 s falls in step 3.
    /// </summary>
    public static long StepOf(DateTimeOffset at) => at.ToUnixTimeSeconds() / StepSeconds;

    public static string Code(byte[] seed, long step)
    {
        // The HMAC message is the step as an 8-byte big-endian counter.
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);

        var hmac = HMACSHA1.HashData(seed, counter);
        // The low nibble of the last byte picks an offset of 0 to 15, so with a 20-byte SHA1
        // output the offset + 3 index stays in range.
        var offset = hmac[^1] & 0x0F;
        var binary = ((hmac[offset] & 0x7F) << 24) | (hmac[offset + 1] << 16) | (hmac[offset + 2] << 8) | hmac[offset + 3];
        // Clearing the top bit keeps binary non-negative. The value mod one million is
        // zero-padded, so 42 becomes "000042".
        return (binary % 1_000_000).ToString("D6");
    }

    /// <summary>The matching step, allowing one step drift. Null = wrong code. The step must move forward:
    /// the same code cannot be used twice, so an intercepted code is useless.</summary>
    public static long? Verify(byte[] seed, string code, DateTimeOffset now, long lastUsedStep)
    {
        // A null code becomes empty and then fails the length check.
        var clean = (code ?? "").Replace(" ", "").Replace("-", "");
        if (clean.Length != Digits || !clean.All(char.IsAsciiDigit)) return null;

        var current = StepOf(now);
        // Checks the previous, current and next step, about ±30 s. It returns the matching step so
        // the caller can store it as used.
        for (var step = current - 1; step <= current + 1; step++)
        {
            // Steps at or below the last used one are skipped. If lastUsedStep equals the current
            // step, only current + 1 can still match.
            if (step <= lastUsedStep) continue;
            var expected = Encoding.ASCII.GetBytes(Code(seed, step));
            // Both sides are six ASCII bytes, compared in fixed time.
            if (CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(clean))) return step;
        }
        return null;
    }

    /// <summary>The common QR format understood by every authenticator app.</summary>
    public static string OtpAuthUri(string issuer, string account, string base32Seed)
        => $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}?secret={base32Seed}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";

    /// <summary>One single-use recovery code. Shown once; only its hash is stored.</summary>
    public static string NewRecoveryCode()
    {
        // no ambiguous characters: 0/O and 1/I are too easy to misread when writing them down
        const string chars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        // Each random byte picks one of the 31 characters, and a dash goes after the fifth, giving
        // the shape XXXXX-XXXXX.
        var bytes = RandomNumberGenerator.GetBytes(10);
        var sb = new StringBuilder(11);
        for (var i = 0; i < 10; i++)
        {
            if (i == 5) sb.Append('-');
            sb.Append(chars[bytes[i] % chars.Length]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The hash is taken over the normalized form, so entry with or without the dash, spaces or
    /// lowercase matches the stored hash.
    /// </summary>
    public static string HashRecovery(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeRecovery(code))));

    public static string NormalizeRecovery(string code) =>
        code.Replace("-", "").Replace(" ", "").ToUpperInvariant();
}

/// <summary>Storage for the second step — the password alone is not enough.</summary>
public static class TwoFactorStore
{
    public const int RecoveryCodeCount = 10;

    /// <summary>
    /// Dapper fills this from the aliased columns. SecretEnc holds the protected Base32 seed, and
    /// LastStep the highest step already accepted.
    /// </summary>
    public sealed class Row
    {
        public Guid UserId { get; set; }
        public string SecretEnc { get; set; } = null!;
        public string? PendingEnc { get; set; }
        public bool Enabled { get; set; }
        public DateTime? EnrolledAt { get; set; }
        public long LastStep { get; set; }
    }

    /// <summary>Null when there is no row, or while the table does not exist on this database.</summary>
    public static async Task<Row?> GetAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        try
        {
            return await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                """
                SELECT user_id AS UserId, secret_enc AS SecretEnc, pending_enc AS PendingEnc, enabled AS Enabled,
                       enrolled_at AS EnrolledAt, last_step AS LastStep
                FROM user_two_factor WHERE user_id = @U AND NOT is_deleted
                """,
                new { U = userId }, cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == "42P01")
        {
            // 42P01 is PostgreSQL's undefined_table error.
            return null;
        }
    }

    /// <summary>Delete removes both pieces, they belong to the same user and are replaced together.</summary>
    public static async Task<bool> ClearAsync(NpgsqlConnection conn, Guid userId, Guid? actor, CancellationToken ct)
    {
        // The enabled flag is read before deleting, so the caller learns whether two-factor was
        // on; with no row, COALESCE gives false.
        var had = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT COALESCE((SELECT enabled FROM user_two_factor WHERE user_id = @U), false)",
            new { U = userId }, cancellationToken: ct));

        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM user_recovery_code WHERE user_id = @U", new { U = userId }, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM user_two_factor WHERE user_id = @U", new { U = userId }, cancellationToken: ct));

        return had;
    }

    public static async Task<int> RecoveryLeftAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        try
        {
            return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*)::int FROM user_recovery_code WHERE user_id = @U AND used_at IS NULL AND NOT is_deleted",
                new { U = userId }, cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == "42P01")
        {
            return 0;
        }
    }

    /// <summary>Replaces the set. Shown once - only the hashes are stored.</summary>
    public static async Task<List<string>> NewRecoveryCodesAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        // The old set is removed first, so earlier codes stop working once new ones are issued.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM user_recovery_code WHERE user_id = @U", new { U = userId }, cancellationToken: ct));

        var codes = new List<string>();
        for (var i = 0; i < RecoveryCodeCount; i++)
        {
            var code = Totp.NewRecoveryCode();
            codes.Add(code);
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO user_recovery_code (user_id, code_hash, updated_by) VALUES (@U, @H, @U)",
                new { U = userId, H = Totp.HashRecovery(code) }, cancellationToken: ct));
        }
        // These plaintext codes exist only in this return value; the database keeps hashes.
        return codes;
    }

    /// <summary>Login check: a TOTP code or one recovery code. The step advance is atomic - same code never works twice.</summary>
    public static async Task<TwoFactorCheck> CheckAsync(
        NpgsqlConnection conn, IDataProtectionProvider prot, Guid userId, string? totp, string? recovery,
        DateTimeOffset now, CancellationToken ct)
    {
        var row = await GetAsync(conn, userId, ct);
        // A row that is not yet enabled, such as a pending enrollment, counts as not enrolled.
        if (row is null || !row.Enabled) return TwoFactorCheck.NotEnrolled;
        if (string.IsNullOrWhiteSpace(totp) && string.IsNullOrWhiteSpace(recovery)) return TwoFactorCheck.Missing;

        // A recovery code takes precedence, and any TOTP given alongside it is ignored.
        if (!string.IsNullOrWhiteSpace(recovery))
        {
            // atomic use: the row cannot be used twice
            var used = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE user_recovery_code SET used_at = now(), updated_by = @U
                WHERE user_id = @U AND code_hash = @H AND used_at IS NULL AND NOT is_deleted
                """,
                new { U = userId, H = Totp.HashRecovery(recovery) }, cancellationToken: ct));
            // Only an unused matching row is updated, so a second concurrent use of the same code
            // affects 0 rows and returns Wrong.
            return used > 0 ? TwoFactorCheck.Ok : TwoFactorCheck.Wrong;
        }

        // Unprotection is tied to the user id. If it fails, or the Base32 is invalid, the result
        // is Wrong rather than an exception.
        var seed = ProtectedSecret.TryUnprotectSeed(prot, userId, row.SecretEnc);
        var raw = seed is null ? null : Totp.FromBase32(seed);
        if (raw is null) return TwoFactorCheck.Wrong;

        // totp is non-empty here, because recovery is empty and the earlier check rejected both
        // being empty.
        var step = Totp.Verify(raw, totp!, now, row.LastStep);
        if (step is null) return TwoFactorCheck.Wrong;

        // The last_step < @S condition makes the advance win-once: two logins racing with the same
        // code both pass Verify, but only one updates the row.
        var advance = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE user_two_factor SET last_step = @S, updated_by = @U WHERE user_id = @U AND last_step < @S",
            new { S = step.Value, U = userId }, cancellationToken: ct));
        return advance > 0 ? TwoFactorCheck.Ok : TwoFactorCheck.Wrong;
    }
}
