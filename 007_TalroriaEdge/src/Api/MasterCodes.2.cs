using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Document types backing the customer/supplier/item auto-code setup.
///
/// When the caller leaves the code blank, the next number is allocated from the
/// matching series. When no series is configured the save is refused with the
/// message from <see cref="NotConfiguredMessage"/>.
/// </summary>
public static class MasterCodes
{
    public const string CustomerDocType = "PARTY_CUS";
    public const string SupplierDocType = "PARTY_SUP";
    public const string ItemDocType = "ITEM";

    /// <summary>
    /// Anything other than 'SUPPLIER' after trimming and upper-casing, including null or empty,
    /// maps to the customer series.
    /// </summary>
    public static string DocTypeForPartyKind(string kind) =>
        (kind ?? "").Trim().ToUpperInvariant() == "SUPPLIER" ? SupplierDocType : CustomerDocType;

    /// <summary>
    /// Only the company and doc type are matched; a series at any branch counts as configured.
    /// </summary>
    public static Task<bool> SeriesExistsAsync(NpgsqlConnection conn, Guid companyId, string docType,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (
                SELECT 1 FROM numbering_series
                WHERE company_id = @CompanyId AND doc_type = @DocType AND NOT is_deleted
            )
            """, new { CompanyId = companyId, DocType = docType }, cancellationToken: ct));
}
