using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine
{
    /// <summary>
    /// Cancels a year-end closing voucher inside the caller's transaction. Only the year-end close's
    /// own reversal calls this (Api/YearEndApi ReverseAsync); every other cancel path refuses a YEC voucher.
    /// </summary>
    internal Task CancelYearEndVoucherAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, Guid userId, CancellationToken ct)
        => CancelCoreAsync(conn, tx, docId, userId, byOwner: false, ct, allowYearEnd: true);
}
