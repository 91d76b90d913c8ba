/*
 * Declares the private row shapes used by InventoryTransactionsApi, where a PreparedLine bundles a
 * full ItemRow with its quantity, unit, factor and rate.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;

namespace Talroria.Edge.Api;

internal static partial class InventoryTransactionsApi
{
    private sealed partial class TransferReceiveLineRow
    {
        /// <summary>
        /// These properties start as empty strings, so they hold no null unless one is assigned.
        /// </summary>
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string ItemType { get; set; } = "";
        public string BaseUomCode { get; set; } = "";
    }

    /// <summary>
    /// The three tracking flags default to false when a caller omits them.
    /// </summary>
    private sealed record ItemRow(
        Guid Id,
        string Code,
        string Name,
        string ItemType,
        Guid BaseUomId,
        string BaseUomCode,
        decimal StandardCost,
        bool TrackBatch = false,
        bool TrackExpiry = false,
        bool TrackSerial = false
    );

    private sealed record UomRow(Guid UomId, decimal Factor);
}
