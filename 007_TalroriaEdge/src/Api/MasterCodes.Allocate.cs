using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Code allocation for a blank master code and the not-configured message (the item save calls them); moved here from the short repeat MasterCodes.2.cs, which stays out of the build (README).
/// </summary>
public static partial class MasterCodes
{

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
    /// The message returned when a master save arrives without a code and the setup
    /// has no numbering series yet — tells the dealer exactly where to fix it.
    /// </summary>
    public static string NotConfiguredMessage(string master, string docType) =>
        $"code is required. To have {master} codes generated automatically, add a numbering series " +
        $"for '{docType}' in Settings ▸ Numbering (prefix, padding and start number are set there).";
}
