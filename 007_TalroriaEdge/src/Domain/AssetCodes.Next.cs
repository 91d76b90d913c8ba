using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// The next free fixed-asset code for a company. "FA-" plus five digits, so the column sorts
/// the way people read it (FA-00001 before FA-00010).
/// </summary>
/// <remarks>
/// This is MAX-of-what-exists + 1, counted only over codes of the FA-number shape.
/// </remarks>
public static class AssetCodes
{
  /// <summary>
  /// Passing tx lets the read see assets already inserted earlier in the same transaction.
  /// </summary>
  public static async Task<string> NextAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct = default)
  {
    // Only codes of the right shape are counted, so a hand-typed name cannot inflate the number.
    const string sql = """
      SELECT COALESCE(MAX(substring(code from '^FA-(\d+)$')::bigint), 0) + 1
      FROM fixed_asset WHERE company_id = @CompanyId AND code ~ '^FA-\d+$'
      """;
    // Example: codes FA-00007 and FA-12 exist, so this returns 13; an empty company gives 1.
    var next = await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, new { CompanyId = companyId }, tx, cancellationToken: ct));
    // D5 pads to at least five digits; 100000 and above simply grows longer.
    return "FA-" + next.ToString("D5", CultureInfo.InvariantCulture);
  }
}
