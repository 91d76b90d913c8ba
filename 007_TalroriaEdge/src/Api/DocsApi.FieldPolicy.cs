using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// True when the company's field policy (security.policy) makes a line's rate read-only for any of
    /// these roles on this document type - the rule EnforceLineFieldPolicy applies to a user's own
    /// lines, asked for a set of role names instead of a signed-in user. No setting or unreadable JSON
    /// means not locked.
    /// </summary>
    internal static async Task<bool> LineRateLockedForRolesAsync(NpgsqlConnection conn, Guid companyId, string docType,
        string[] roleNames, CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted ORDER BY updated_at DESC LIMIT 1",
            new { CompanyId = companyId, Key = "security.policy" }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var policy = (JsonSerializer.Deserialize<SecurityPolicySettingsDto>(json, WebJson) ?? SecurityPolicySettingsDto.Defaults).Normalized();
            var fields = new LineFieldPolicy(policy.FieldPolicies ?? new List<SecurityFieldPolicyDto>(), roleNames,
                docType.Trim().ToUpperInvariant(), PurchaseSideTypes.Contains(docType.Trim().ToUpperInvariant()));
            return fields.Blocks("rate") || fields.Blocks("directTotal");
        }
        catch (JsonException) { return false; }
    }
}
