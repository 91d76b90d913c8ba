using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public static class OpeningStock
{
    public const string DocType = "OST";
    public const string Prefix = "OST-";
    public const string Title = "Opening Stock";
    public const string LegacyReason = "Opening stock";
    public const string ExistsCode = "OPENING_STOCK_EXISTS";
    public const string LegacyCode = "OPENING_STOCK_LEGACY";
    public const string DuplicateItemCode = "OPENING_ITEM_DUPLICATE";

    public static bool IsStockAdjustment(string docType) =>
        docType == "ADJ" || docType == DocType;

    /// <summary>A document is an opening voucher when it is an OST, or an ADJ carrying the OST marker in
    /// its header (how opening stock was entered before the voucher type existed). Every screen that
    /// recognises, deletes, or warns about one must agree, so this is the one place that decides it.</summary>
    public static string IsOpeningSql(string d) =>
        $"({d}.doc_type = 'OST' OR ({d}.doc_type = 'ADJ' AND COALESCE({d}.extra->>'reason', '') = 'Opening stock'))";

    /// <summary>The voucher type shown to the user — legacy ADJs print as OST.</summary>
    public static string DisplayTypeSql(string d) =>
        $"(CASE WHEN {IsOpeningSql(d)} THEN 'OST' ELSE {d}.doc_type END)";

    /// <summary>Sort key: opening vouchers rank 0, every other document 1.</summary>
    public static string RankSql(string d) =>
        $"(CASE WHEN {IsOpeningSql(d)} THEN 0 ELSE 1 END)";

    /// <summary>The in-memory counterpart of <see cref="IsOpeningSql"/>.</summary>
    public static bool IsOpeningDoc(string docType, string headerReason) =>
        docType == DocType ||
        (docType == "ADJ" && string.Equals(headerReason, LegacyReason, StringComparison.Ordinal));

    /// <summary>The warehouse's one opening voucher that still stands (submitted or amended), if
    /// any — a cancelled one frees the warehouse again. <paramref name="Legacy"/> marks an old-style one
    /// posted as ADJ.</summary>
    public sealed record ActiveOpening(Guid Id, string DocNo, string WarehouseCode, bool Legacy)
    {
        public (string Code, string Message) Refusal => Legacy
            ? (LegacyCode,
               $"Warehouse {WarehouseCode} already has opening stock posted as an old stock adjustment ({DocNo}). " +
               "Cancel that document first, then enter the opening stock here.")
            : (ExistsCode,
               $"Warehouse {WarehouseCode} already has an Opening Stock voucher ({DocNo}). A warehouse can have only one: " +
               $"open {DocNo} and edit it (amend), or cancel it first.");
    }

    public static async Task<ActiveOpening?> FindActiveAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid warehouseId, Guid? excludeDocId, CancellationToken ct)
    {
        const string live = "SUBMITTED', 'AMENDED";
        var row = await conn.QueryFirstOrDefaultAsync<(Guid Id, string DocNo, string DocType, string Wh)?>(
            new CommandDefinition($@"
SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, w.code AS Wh
FROM doc d JOIN warehouse w ON w.id = d.warehouse_id
WHERE d.company_id = @CompanyId AND d.warehouse_id = @WarehouseId AND NOT d.is_deleted
  AND d.status IN ('{live}') AND {IsOpeningSql("d")}
  AND (@Exclude::uuid IS NULL OR d.id <> @Exclude)
ORDER BY d.doc_date, d.doc_no LIMIT 1",
                new { CompanyId = companyId, WarehouseId = warehouseId, Exclude = excludeDocId }, transaction: tx, cancellationToken: ct));
        return row == null
            ? null
            : new ActiveOpening(row.Value.Id, row.Value.DocNo, row.Value.Wh, row.Value.DocType != DocType);
    }

    /// <summary>First item code that appears on two lines with the same batch, or null. An opening
    /// voucher is one balance per item — repeating a line would book it as stock twice, so we refuse it
    /// outright rather than guessing the user's intent (there is already a quantity column for that).</summary>
    public static string? FirstDuplicateItem(IEnumerable<(string Item, string? Batch)> lines)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (item, batch) in lines)
            if (!string.IsNullOrWhiteSpace(item) && !seen.Add(item.Trim() + "|" + (batch ?? "").Trim()))
                return item.Trim();
        return null;
    }

    public static string DuplicateItemMessage(string itemCode) =>
        $"Item {itemCode} is on more than one line of this opening stock. " +
        "Enter each item once per voucher (add to its quantity instead).";

    /// <summary>Enforces the opening-voucher rules on save: no other standing opening voucher may exist for
    /// the warehouse (this document itself excluded, so a re-save passes) and no item appears twice.</summary>
    public static async Task EnsureVoucherRulesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, string docType, string headerReason, Guid? warehouseId, CancellationToken ct)
    {
        if (!IsOpeningDoc(docType, headerReason)) return;

        if (warehouseId is Guid wh)
        {
            var active = await FindActiveAsync(conn, tx, companyId, wh, docId, ct);
            if (active is not null) throw new TalroriaPostingException(active.Refusal.Code, active.Refusal.Message);
        }

        var existing = (await conn.QueryAsync<(string Item, string? Batch)>(new CommandDefinition(@"
SELECT i.code AS Item, l.batch_no AS Batch
FROM doc_line l JOIN item i ON i.id = l.item_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted",
            new { DocId = docId }, transaction: tx, cancellationToken: ct))).ToList();
        if (FirstDuplicateItem(existing.Select(x => (x.Item, x.Batch))) is { } dup)
            throw new TalroriaPostingException(DuplicateItemCode, DuplicateItemMessage(dup));
    }
}
