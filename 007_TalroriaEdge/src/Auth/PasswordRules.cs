using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Auth;

/// <summary>
/// Password rules that need the database or the clock (reuse history, expiry).
/// </summary>
public static class PasswordRules
{
    /// <summary>Reuse check against the last N password histories. Returns the error, or null if the word is fresh.
    /// If the history table does not exist yet, the check is skipped.</summary>
    public static async Task<string?> ReuseProblemAsync(
        NpgsqlConnection conn, Guid userId, string newPassword, AuthPolicySettingsDto policy, CancellationToken ct)
    {
        // A history count of zero or less turns the reuse check off, so no query runs.
        if (policy.PasswordHistoryCount <= 0) return null;

        IEnumerable<string> recent;
        try
        {
            recent = await conn.QueryAsync<string>(new CommandDefinition(
                """
                SELECT password_hash FROM password_history
                WHERE user_id = @U AND NOT is_deleted ORDER BY created_at DESC, id DESC LIMIT @N
                """,
                new { U = userId, N = policy.PasswordHistoryCount }, cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == "42P01")
        {
            return null;
        }

        // Each stored hash carries its own salt, so the new password is verified against each one
        // instead of hashed once and compared.
        foreach (var hash in recent)
            if (PasswordHasher.Verify(newPassword, hash))
                return $"You have used this password before. Choose one that is different from your last {policy.PasswordHistoryCount} passwords.";

        return null;
    }

    /// <summary>Whether the password has aged beyond the policy limit. 0 = never expires.</summary>
    public static bool IsExpired(DateTime? changedAtUtc, AuthPolicySettingsDto policy, DateTimeOffset now)
    {
        if (policy.PasswordMaxAgeDays <= 0 || changedAtUtc is null) return false;
        // The stored value is treated as UTC whatever its Kind, so a value read back as
        // Unspecified is not shifted by the local offset.
        var changed = new DateTimeOffset(DateTime.SpecifyKind(changedAtUtc.Value, DateTimeKind.Utc));
        // Strictly greater: with a 90-day limit, a password changed exactly 90 days before now is
        // still valid.
        return now - changed > TimeSpan.FromDays(policy.PasswordMaxAgeDays);
    }
}
