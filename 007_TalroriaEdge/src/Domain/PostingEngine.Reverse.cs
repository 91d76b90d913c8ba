/*
 * Cancels a posted document by reading its live stock, general ledger and VAT rows, netting them
 * per grouping key, and inserting one opposite-signed row per non-zero group under the same
 * document id. Stock is reversed first, going through the costing engine with item balances cached
 * in the shared dictionary. GL and VAT rows are reversed next, then the analytics facts and asset
 * ledger entries, all on the caller's connection and transaction so they commit or roll back
 * together.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Edge.Api;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// When skipStock is true the stock query is not run and no stock rows are written, but GL,
    /// VAT, fact and asset reversals still happen.
    /// </summary>
    private async Task ReverseAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        bool skipStock, Dictionary<Guid, CostingEngine.ItemBalance> balances, DateTime ts, Guid userId,
        CancellationToken ct)
    {
        // Stock: one sign-flipped ledger row per stock line.
        var lines = skipStock
            ? new List<(Guid ItemId, Guid WarehouseId, decimal NetQty, decimal NetValue)>()
            : (await conn.QueryAsync<(Guid ItemId, Guid WarehouseId, decimal NetQty, decimal NetValue)>(
                   new CommandDefinition(
                       "SELECT item_id AS ItemId, warehouse_id AS WarehouseId,\r\n       SUM(qty_in - qty_out) AS NetQty, SUM(value_delta) AS NetValue\r\nFROM stock_ledger WHERE doc_id = @DocId AND NOT is_deleted\r\nGROUP BY item_id, warehouse_id\r\nHAVING SUM(qty_in - qty_out) <> 0 OR SUM(value_delta) <> 0",
                       new { DocId = doc.Id }, tx, cancellationToken: ct))).AsList();
        // Each group is a net per item and warehouse: rows with qty_in 10 and qty_out 4 give
        // NetQty 6. Groups whose quantity and value both net to zero are dropped by the HAVING
        // clause.
        foreach (var line in lines)
        {
            // The balance comes through the shared balances dictionary, so several lines for one
            // item see the same balance.
            var bal = await BalanceAsync(balances, conn, tx, doc.CompanyId, line.ItemId, ct);
            // The costing engine works out the quantity and value moved by the reversal from the
            // current balance and the original net figures.
            var moved = _costing.ApplyReversal(bal, line.NetQty, line.NetValue);
            // A value-only line (net qty 0, value non-zero) records the opposite value adjustment.
            if (line.NetQty == 0m && line.NetValue != 0m)
                moved = moved with { CostLayerJson = JsonSerializer.Serialize(new { method = "LAYER-VALUE-ADJUST", value = -line.NetValue }) };
            // The row is written with a null line reference and true passed for the flag.
            await InsertStockRowAsync(conn, tx, doc, null, line.ItemId, line.WarehouseId,
                null, moved, true, ts, userId, ct);
        }

        // GL
        var glRows = (await conn.QueryAsync<(Guid AccountId, Guid? AgainstDocId, Guid? PartyId,
                Guid? CostCenterId, Guid? JobCenterId, Guid? ProjectCenterId, decimal Debit, decimal Credit)>(
            new CommandDefinition(
                "SELECT account_id AS AccountId, against_doc_id AS AgainstDocId, party_id AS PartyId,\r\n       cost_center_id AS CostCenterId, job_center_id AS JobCenterId, project_center_id AS ProjectCenterId,\r\n       SUM(debit) AS Debit, SUM(credit) AS Credit\r\nFROM gl_entry WHERE doc_id = @DocId AND NOT is_deleted\r\nGROUP BY account_id, against_doc_id, party_id, cost_center_id, job_center_id, project_center_id\r\nHAVING SUM(debit) <> 0 OR SUM(credit) <> 0",
                new { DocId = doc.Id }, tx, cancellationToken: ct))).AsList();
        // Entry numbers continue from the document's next free number and rise by one per reversal
        // row.
        var seq = await NextEntryNoAsync(conn, tx, doc.Id, ct);
        foreach (var r in glRows)
        {
            // Debit and credit are each negated in their own column: a group with debit 100 from
            // rows of 60 and 40 becomes one row with debit -100. The six dimension columns are
            // carried over as grouped.
            await InsertGlRowAsync(conn, tx, doc, seq++, r.AccountId, -r.Debit, -r.Credit, r.PartyId,
                $"Reversal of {DocTypeNames.NameOf(doc.DocType, doc.Extra)} {doc.DocNo}",
                r.AgainstDocId, true, ts, userId, ct,
                r.CostCenterId, r.JobCenterId, r.ProjectCenterId);
        }

        // VAT
        var vatRows = (await conn.QueryAsync<(string Direction, Guid? TaxCodeId, short? Box,
                decimal Taxable, decimal Vat, Guid? RcmCategoryId, string? EmirateCode)>(
            new CommandDefinition(
                "SELECT direction AS Direction, tax_code_id AS TaxCodeId, vat201_box AS Box,\r\n       SUM(taxable) AS Taxable, SUM(vat) AS Vat, rcm_category_id AS RcmCategoryId,\r\n       emirate_code AS EmirateCode\r\nFROM vat_entry WHERE doc_id = @DocId AND NOT is_deleted\r\nGROUP BY direction, tax_code_id, vat201_box, rcm_category_id, emirate_code\r\nHAVING SUM(taxable) <> 0 OR SUM(vat) <> 0",
                new { DocId = doc.Id }, tx, cancellationToken: ct))).AsList();
        // VAT groups keep their direction, tax code, return box, RCM category and emirate. Only
        // taxable and VAT amounts change sign.
        foreach (var r in vatRows)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO vat_entry\r\n  (company_id, doc_id, direction, tax_code_id, taxable, vat, vat201_box,\r\n   rcm_category_id, emirate_code, posted_at, updated_by)\r\nVALUES\r\n  (@CompanyId, @DocId, @Direction, @TaxCodeId, @Taxable, @Vat, @Box,\r\n   @RcmCategoryId, @EmirateCode, @Ts, @UserId)",
                new
                {
                    doc.CompanyId,
                    DocId = doc.Id,
                    r.Direction,
                    r.TaxCodeId,
                    Taxable = -r.Taxable,
                    Vat = -r.Vat,
                    Box = r.Box,
                    r.RcmCategoryId,
                    r.EmirateCode,
                    Ts = ts,
                    UserId = userId
                }, tx, cancellationToken: ct));
        }

        // Fact rows
        await FactWriter.ReverseForDocAsync(conn, tx, doc.Id, userId, ts, ct);
        // Asset ledger
        await ReverseAssetLedgerAsync(conn, tx, doc, userId, ts, ct);
    }
}
