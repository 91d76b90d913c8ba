/*
 * Works out a company's next fixed-asset code from the highest numbered code it already has,
 * reading within the caller's transaction.
 */
using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public static class AssetCodes
{
    /// <summary>Next free fixed-asset code of the company, "FA-" and five digits.</summary>
    public static async Task<string> NextAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct = default)
    {
        // Only codes of the exact FA-digits form count; if there are none, COALESCE gives 0, so
        // the first code is FA-00001.
        const string sql = "SELECT COALESCE(MAX(substring(code from '^FA-(\\d+)$')::bigint), 0) + 1\r\nFROM fixed_asset WHERE company_id = @CompanyId AND code ~ '^FA-\\d+$'";
        long next = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            sql, new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // D5 pads to at least five digits, so 123 becomes FA-00123 and 100000 stays FA-100000.
        return "FA-" + next.ToString("D5", CultureInfo.InvariantCulture);
    }
}
