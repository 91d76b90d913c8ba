using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Domain;

/// <summary>
/// Stock availability at submit. A sales document that takes more goods from a store than are there may
/// still go ahead, but only with a warning the person must confirm (the policy can forbid it outright).
/// SI counts only a pure cash sale (no delivery note in front of it); DN always counts.
/// </summary>
public static class StockShortageGuard
{
    public const string Code = "STOCK_SHORT";
    public const string OverrideKey = "inventory.amend";

    /// <summary>
    /// Empty when stock is enough, when the company keeps negative stock on, or for someone with stock rights while
    /// the policy says WARN; otherwise one warning per short line. Must run inside submit's transaction so the
    /// balances are the ones about to be posted against.
    /// </summary>
    public static async Task<IReadOnlyList<SubmitWarningDto>> EvaluateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, TalroriaUser? actor, CancellationToken ct, bool garage = false)
    {
        // A garage deployment checks shortages here only when its own Short Stock mode is BLOCK.
        if (garage && await Talroria.Edge.Domain.Garage.GarageStockGuard.ModeForAsync(conn, tx, companyId, true, ct) != "BLOCK")
            return Array.Empty<SubmitWarningDto>();

        // A missing row or blank negativeStockPolicy falls back to the older allowNegativeStock
        // flag: true gives IGNORE, otherwise WARN. No setting row at all gives WARN.
        var policy = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            """
            SELECT COALESCE(NULLIF(upper(trim(value->>'negativeStockPolicy')), ''),
                CASE WHEN COALESCE((value->>'allowNegativeStock')::boolean, false) THEN 'IGNORE' ELSE 'WARN' END)
            FROM app_setting WHERE company_id = @CompanyId AND key = 'inventory.costing' AND NOT is_deleted
            """, new { CompanyId = companyId }, tx, cancellationToken: ct)) ?? "WARN";
        if (policy == "IGNORE") return Array.Empty<SubmitWarningDto>();

        // Need is in base units (qty times factor, with a zero or null factor read as 1), summed
        // per item and store. Lines fed by a delivery note are skipped because the DN already took
        // the stock. Stores with allow_negative are never reported.
        var shorts = (await conn.QueryAsync<Short>(new CommandDefinition(
            """
            WITH need AS (
              SELECT l.item_id, COALESCE(l.warehouse_id, d.warehouse_id) AS warehouse_id, SUM(l.qty * COALESCE(NULLIF(l.factor, 0), 1)) AS qty
              FROM doc d
              JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
              JOIN item i ON i.id = l.item_id AND i.item_type = 'STOCK'
              WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.doc_type IN ('SI', 'DN') AND NOT d.is_deleted
                AND NOT (d.doc_type = 'SI' AND EXISTS (SELECT 1 FROM doc r WHERE r.id = d.ref_doc_id AND r.doc_type = 'DN'))
                AND NOT EXISTS (SELECT 1 FROM doc_line rl JOIN doc rd ON rd.id = rl.doc_id
                                WHERE rl.id = l.ref_line_id AND rd.doc_type = 'DN')
              GROUP BY l.item_id, COALESCE(l.warehouse_id, d.warehouse_id)
            )
            SELECT i.code AS ItemCode, i.name AS ItemName, w.code AS WarehouseCode, n.qty AS Need,
                   COALESCE((SELECT SUM(s.qty_in - s.qty_out) FROM stock_ledger s
                             WHERE s.item_id = n.item_id AND s.warehouse_id = n.warehouse_id AND NOT s.is_deleted), 0) AS OnHand
            FROM need n
            JOIN item i ON i.id = n.item_id
            JOIN warehouse w ON w.id = n.warehouse_id AND NOT w.allow_negative
            """, new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct))).Where(s => s.OnHand - s.Need < 0).ToList();
        // Example: 3 on hand against a need of 5 gives -2, so one warning. Exactly 0 left is not
        // short.
        if (shorts.Count == 0) return Array.Empty<SubmitWarningDto>();

        // A null actor counts as allowed to override, so only BLOCK stops a submit with no user.
        // Under BLOCK even stock rights do not help.
        var mayOverride = policy != "BLOCK" && (actor == null || actor.Has(OverrideKey));
        var severity = mayOverride ? "WARN" : "BLOCK";

        return shorts.Select(s =>
        {
            var text = $"Not enough {s.ItemName} ({s.ItemCode}) in store {s.WarehouseCode}: {Qty(s.OnHand)} on hand, this document takes {Qty(s.Need)}.";
            text += policy == "BLOCK"
                ? " The company does not allow negative stock: receive the stock first."
                : mayOverride
                    ? " Confirm to sell it anyway (the stock goes below zero and is costed when it is received)."
                    : " Receive the stock first, or ask someone with stock rights to confirm.";
            return new SubmitWarningDto(Code, severity, text);
        }).ToList();
    }

    /// <summary>
    /// Invariant culture with up to four decimals, so 2.5000 prints as "2.5" whatever the server
    /// locale.
    /// </summary>
    private static string Qty(decimal q) => q.ToString("0.####", CultureInfo.InvariantCulture);

    private sealed class Short
    {
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string WarehouseCode { get; set; } = "";
        public decimal Need { get; set; }
        public decimal OnHand { get; set; }
    }
}
