/*
 * Declares the private nested record types that `DocsApi` uses to carry resolved lookups and
 * prepared document lines, such as inter-account transfers and inventory lines.
 */
using System.Buffers;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    private sealed partial record ResolvedItemLine
    {
    }

    /// <summary>
    /// Every field is nullable, so a lookup result can carry the category id and both statement
    /// texts, or an `IResult` in `Error`.
    /// </summary>
    private sealed record ResolvedRcm(Guid? CategoryId, string? StatementEn, string? StatementAr, IResult? Error);
    /// <summary>
    /// Pairs a warehouse `Guid` with its code string.
    /// </summary>
    private sealed record WarehouseCodeRow(Guid Id, string Code);
    private sealed partial record PreparedInterAccountTransfer(
        List<Dictionary<string, object>> Lines,
        decimal Amount,
        decimal ReceivedAmount,
        decimal Charges,
        string ChargesAccountCode,
        bool InTransit,
        string FromAccountCode,
        string ToAccountCode,
        string? ClearingAccountCode);
    private sealed partial record PreparedInventoryLine(
        int LineNo,
        ItemRow Item,
        string Description,
        decimal Qty,
        Guid UomId,
        decimal Factor,
        decimal Rate,
        Guid WarehouseId,
        string Extra);
}
