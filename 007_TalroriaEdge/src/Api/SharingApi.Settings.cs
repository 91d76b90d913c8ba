/*
 * Reads one company's saved "sharing.defaults" JSON from app_setting and turns it into a
 * SharingSettingsDto. A missing or blank row, a JSON null, or malformed JSON all give
 * SharingSettingsDto.Defaults, and parsed settings pass through Normalized first.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>The saved sharing settings (SMTP, share events), read apart from the rest of SharingApi
/// because the sign-in mailer (Auth/AccountLockout.cs) reads them too.</summary>
public static partial class SharingApi
{
    /// <summary>
    /// Web defaults match property names case-insensitively and expect camelCase, so the stored
    /// JSON keys must follow that shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    internal static async Task<SharingSettingsDto> LoadSharingSettingsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT value::text
            FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """, new { CompanyId = companyId, Key = "sharing.defaults" }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(raw)) return SharingSettingsDto.Defaults;
        try
        {
            var parsed = JsonSerializer.Deserialize<SharingSettingsDto>(raw, JsonOpts);
            return (parsed ?? SharingSettingsDto.Defaults).Normalized();
        }
        catch (JsonException)
        {
            // Malformed JSON is swallowed here, so bad settings quietly read as defaults instead
            // of failing the caller.
            return SharingSettingsDto.Defaults;
        }
    }
}
