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
    /// Next code for <paramref name="docType"/>, or null when no numbering series
    /// exists for it — the caller then refuses the save. Allocation runs in its
    /// own committed transaction.
    /// </summary>
    public static async Task<string?> TryAllocateAsync(NpgsqlConnection conn, Guid companyId, Guid? branchId,
        string docType, Guid userId, CancellationToken ct)
    {
        // The existence check runs outside the transaction, so a series deleted in between still
        // reaches allocation.
        if (!await SeriesExistsAsync(conn, companyId, docType, ct)) return null;
        // The transaction belongs to this method, so the caller must not already have one open on
        // this connection; the number is committed even if the caller's later save fails.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var code = await new DocNumbering().AllocateAsync(conn, tx, companyId, branchId, docType, userId, ct);
            await tx.CommitAsync(ct);
            // A blank result from the allocator is reported as null, the same as an unconfigured
            // series, so the caller refuses the save.
            return string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        }
        catch
        {
            // Rollback before rethrowing so a failed allocation leaves no partial counter update.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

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

    /// <summary>
    /// The message returned when a master save arrives without a code and the setup
    /// has no numbering series yet — tells the dealer exactly where to fix it.
    /// </summary>
    public static string NotConfiguredMessage(string master, string docType) =>
        $"code is required. To have {master} codes generated automatically, add a numbering series " +
        $"for '{docType}' in Settings ▸ Numbering (prefix, padding and start number are set there).";
}
