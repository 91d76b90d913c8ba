using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Printing;

/// <summary>
/// The picture image: the main image taken from item_image (position=0, not deleted) - `thumb` (~160px) or the
/// FULL `content`. Batch per line - one SELECT (instead of a query per line). Shared by the ticket (ESC/POS) and the label (PDF).
/// Note: there is no "pictures" bool - the caller decides via whether the line has a picture (→ whether it fetches it).
/// </summary>
internal static class ItemPictures
{
    internal const string JpegPrefix = "data:image/jpeg;base64,";

    internal static async Task<Dictionary<Guid, string>> MainAsync(
        NpgsqlConnection conn, Guid companyId, IEnumerable<Guid> itemIds, bool full, CancellationToken ct)
    {
        // Duplicates are dropped before the cap, so at most 300 distinct items are fetched; any
        // beyond that get no entry and print without a picture.
        Guid[] ids = [.. itemIds.Distinct().Take(300)];
        Dictionary<Guid, string> map = [];
        // An empty id list returns an empty map without touching the database.
        if (ids.Length == 0) return map;
        // Only one of two fixed column names is spliced into the SQL, so callers cannot inject
        // text here.
        string col = full ? "content" : "thumb";
        var rows = await conn.QueryAsync<(Guid ItemId, byte[] Bytes)>(new CommandDefinition(
            "SELECT item_id, " + col + " FROM item_image WHERE company_id = @C AND position = 0 AND NOT is_deleted AND item_id = ANY(@Ids)",
            new { C = companyId, Ids = ids }, cancellationToken: ct));
        // Items with no live position-0 image are absent from the map, so callers must use
        // TryGetValue rather than the indexer.
        foreach (var row in rows)
            map[row.ItemId] = JpegPrefix + Convert.ToBase64String(row.Bytes);
        return map;
    }
}
