using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Talroria.Edge.Auth;
using Talroria.Edge.Security;

namespace Talroria.Edge.Support;

/// <summary>
/// A TIME-BOUND grant for a remote professional. Rather than a standing open port, every
/// grant is a visible, revocable, expiring authorisation: the client opens it, the
/// professional connects with a token minted for it, and the grant runs out or is revoked.
/// </summary>
public sealed record SupportGrant(
    Guid GrantId,
    DateTimeOffset GrantedAt,
    DateTimeOffset ExpiresAt,
    string GrantedByUsername,
    string? Reference)
{
    /// <summary>Live right now — until its expiry.</summary>
    public bool IsLive(DateTimeOffset now) => now < ExpiresAt;
}

internal static class SupportAccess
{
    public const string SettingKey = "support.access";

    /// <summary>The claim a grant-token carries, so a filter can tell the service it is one.</summary>
    public const string SupportClaim = "talroria:support";

    /// <summary>Who the journal calls it — never a person the client could be confused with.</summary>
    public const string SupportUsername = "talroria-support";

    /// <summary>
    /// Fixed id of the dedicated support service ACCOUNT — not the owner's own account, so
    /// the journal can tell the professional's actions apart from those of the owner who
    /// granted access.
    /// </summary>
    public static readonly Guid SupportUserId = new("5a459f00-0000-0000-0000-000000000001");

    /// <summary>Four hours by default.</summary>
    public const int DefaultHours = 4;

    /// <summary>
    /// The upper bound for a grant's length; 72 hours is three days.
    /// </summary>
    public const int MaxHours = 72;

    /// <summary>
    /// Read the current grant, if any. It is one small query and nothing more.
    /// A row flagged as deleted is the same as an absent one — revocation sets that flag.
    /// </summary>
    public static async Task<SupportGrant?> ReadAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(
            "SELECT value::text FROM app_setting WHERE company_id IS NULL AND key = @Key AND NOT is_deleted",
            new { Key = SettingKey }, cancellationToken: ct);

        // No row, or a row whose value is blank, means no grant.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // Web defaults make property names camelCase and case-insensitive, matching what
            // WriteAsync stores.
            return JsonSerializer.Deserialize<SupportGrant>(raw, Json);
        }
        catch (JsonException)
        {
            // An unreadable grant is no grant — never guess at someone's authority.
            return null;
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    public static async Task<SupportGrant> WriteAsync(
        NpgsqlConnection conn, SupportGrant grant, Guid? userId, CancellationToken ct)
    {
        // Stored as a global app_setting (no company, value is jsonb); writing it again
        // also clears an earlier revocation.
        await conn.ExecuteAsync(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (NULL, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
              SET value = EXCLUDED.value, updated_at = now(), updated_by = EXCLUDED.updated_by,
                  is_deleted = false
            """,
            new { Key = SettingKey, Value = JsonSerializer.Serialize(grant, Json), UserId = userId },
            cancellationToken: ct);

        return grant;
    }

    public static async Task RevokeAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        // Revocation only flags the row; tokens already issued stay valid by signature until their
        // own expiry unless a filter also checks the grant.
        await conn.ExecuteAsync(
            "UPDATE app_setting SET is_deleted = true, updated_at = now() WHERE company_id IS NULL AND key = @Key",
            new { Key = SettingKey }, cancellationToken: ct);
    }

    /// <summary>
    /// A token for the service to act with. It is signed, valid only for the grant's own
    /// window, and carries the grant id, so every request it makes can be traced to the grant.
    /// </summary>
    public static string IssueToken(SupportGrant grant, Guid companyId, JwtKeys keys)
    {
        // The jti is fresh for each token, so two tokens for one grant are distinguishable while
        // the grant id claim ties both to it.
        var claims = new List<Claim>
        {
            new("sub", SupportUserId.ToString()),
            new("jti", Guid.NewGuid().ToString("N")),
            new("name", SupportUsername),
            new(SupportClaim, grant.GrantId.ToString()),
            new("company", companyId.ToString()),
        };

        // The token's window is exactly the grant's: notBefore is the grant time and expiry the
        // grant's ExpiresAt, both in UTC.
        var token = new JwtSecurityToken(
            issuer: "talroria-edge",
            audience: "talroria",
            claims: claims,
            notBefore: grant.GrantedAt.UtcDateTime,
            expires: grant.ExpiresAt.UtcDateTime,
            signingCredentials: new SigningCredentials(
                new SymmetricSecurityKey(keys.KeyBytes), SecurityAlgorithms.HmacSha256));

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// The SERVICE identity — distinct from the user who granted it, which is what makes it
    /// possible to tell from the journal whether an edit was made by you or by the person
    /// you let in. It is read BUT NEVER AMENDING: there is deliberately no amend/cancel
    /// permission in its set.
    /// </summary>
    public static TalroriaUser Principal() => new(
        SupportUserId,
        SupportUsername,
        new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(ViewPermissions, StringComparer.OrdinalIgnoreCase),
        false,
        false,
        0m,
        false,
        Array.Empty<Guid>(),
        true);

    // Read permissions only — a support session can LOOK, it cannot change anything.
    private static readonly string[] ViewPermissions =
    {
        "sales.view", "purchase.view", "inventory.view", "accounting.view", "reports.view",
        "settings.view", "security.view", "audit.view", "pos.view", "hr.view", "vat.view",
    };
}
