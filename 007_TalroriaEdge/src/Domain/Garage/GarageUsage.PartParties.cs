/*
 * Loads the per-item facts that LoadPartsAsync attaches to a part line: a supplier name from the
 * latest submitted or amended purchase invoice, the stock on hand, and the latest date stock went
 * out on a document in the report scope. Each loader works inside the caller's connection and
 * transaction and returns a dictionary keyed by item id. Items with no match are simply absent,
 * and the caller reads them with a default. ItemInfoRow carries the item details fetched for
 * stocked parts that had no usage.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The loaders behind a <see cref="GarageUsage.PartRow"/> — the last supplier, the last sale and the
/// stock on hand per item.
/// </summary>
public static partial class GarageUsage
{
    /// <summary>
    /// Dapper target for the item lookup in LoadPartsAsync; GroupCode is read there to apply the
    /// item-group filter in memory, and the rest fills the zero-usage row.
    /// </summary>
    private sealed class ItemInfoRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? GroupCode { get; set; }
        public string? GroupName { get; set; }
        public string? Uom { get; set; }
        public string ItemType { get; set; } = "";
    }

    public static async Task<Dictionary<Guid, string>> LastSuppliersAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, IReadOnlyCollection<Guid> itemIds, CancellationToken ct)
    {
        // No ids means no query: an empty dictionary comes back at once.
        if (itemIds.Count == 0) return new();
        // DISTINCT ON keeps the first row per item in the ORDER BY, so the newest invoice date
        // wins and row_version breaks a same-day tie; deleted lines, deleted invoices and statuses
        // other than submitted or amended never count, and no branch filter applies.
        var rows = await conn.QueryAsync<(Guid Item, string Name)>(new CommandDefinition("""
            SELECT DISTINCT ON (pl.item_id) pl.item_id, p.name
            FROM doc_line pl JOIN doc pd ON pd.id = pl.doc_id AND pd.doc_type = 'PI' AND pd.status IN ('SUBMITTED','AMENDED') AND NOT pd.is_deleted
            JOIN party p ON p.id = pd.party_id
            WHERE pd.company_id = @CompanyId AND pl.item_id = ANY(@Ids) AND NOT pl.is_deleted
            ORDER BY pl.item_id, pd.doc_date DESC, pd.row_version DESC
            """, new { CompanyId = companyId, Ids = itemIds.ToArray() },
            tx, cancellationToken: ct));
        return rows.ToDictionary(r => r.Item, r => r.Name);
    }

    /// <summary>
    /// Skips the database when there are no items; otherwise it defers to the reservation module's
    /// on-hand figure.
    /// </summary>
    public static Task<Dictionary<Guid, decimal>> OnHandAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> itemIds, CancellationToken ct) =>
        itemIds.Count == 0
            ? Task.FromResult(new Dictionary<Guid, decimal>())
            : GarageStockReservation.OnHandByItemAsync(conn, tx, companyId, itemIds, ct);

    /// <summary>Last date each item went out of stock on a reported document, up to the given day.</summary>
    public static async Task<Dictionary<Guid, DateOnly>> LastSoldAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, DateOnly upTo, bool allBranches, IReadOnlyCollection<Guid> allowed, CancellationToken ct)
    {
        // Reuses the report's document scope with only an upper date bound, so a sale before the
        // report window still counts. Every parameter the CTEs mention must be bound; the null
        // make and party and the false job flag switch those filters off. Only ledger rows with
        // stock going out count.
        var rows = await conn.QueryAsync<(Guid Item, DateTime Last)>(new CommandDefinition(
            "WITH " + ScopeSql("AND d.doc_date <= @To::date") + """

            SELECT s.item_id, max(x.doc_date)
            FROM sdx x JOIN stock_ledger s ON s.doc_id = x.id AND NOT s.is_deleted AND s.qty_out > 0
            GROUP BY s.item_id
            """, new
            {
                CompanyId = companyId, From = upTo.ToDateTime(TimeOnly.MinValue), To = upTo.ToDateTime(TimeOnly.MinValue),
                Make = (string?)null, PartyId = (Guid?)null, JobFilter = false, JobIds = Array.Empty<Guid>(),
                AllBranches = allBranches, Allowed = allowed.ToArray()
            }, tx, cancellationToken: ct));
        // Postgres returns the max date as a DateTime; only its date part is kept.
        return rows.ToDictionary(r => r.Item, r => DateOnly.FromDateTime(r.Last));
    }
}
