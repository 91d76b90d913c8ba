/*
 * Exposes two manufacturing endpoints that share BOM lookup and costing helpers. Preview resolves
 * the active BOM for an item and scales each component's per-batch quantity to the requested
 * output, without writing anything. Produce does the same scaling inside a transaction and costs
 * each component from its latest ledger average. It then adds an output line priced at total
 * component cost divided by output quantity, and inserts an MFG draft with those lines. Once the
 * draft is committed it is handed to the posting engine, and a refused post discards it.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Production / MFG entry: an <c>MFG</c> stock movement has one line per BOM
/// component and an output line.
///
/// <list type="number">
///   <item><c>POST /api/production/preview</c> — expand the active BOM into
///   the component lines a production run would consume, scaled to the
///   requested output quantity (no persistence, no cost estimate).</item>
///   <item><c>POST /api/production/produce</c> — record the MFG draft (output
///   + components) and post it immediately.</item>
/// </list>
///
/// Cost rules: the output line defaults to
/// <c>total estimated cost ÷ output qty</c> (sum of component qty × last
/// known unit cost); each component line defaults to its latest moving
/// average (<c>item.standard_cost</c> fallback) so the posted ledger row
/// records the issue cost.
/// </summary>
internal static class ProductionApi
{
    // Web defaults (camelCase) for the jsonb "extra" payloads.
    private static readonly System.Text.Json.JsonSerializerOptions WebJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    // ---- internal record shapes (positional / init-only, no mutation) ----

    private sealed record WarehouseRow(Guid Id, string Code);

    /// <summary>
    /// One active BOM header; UomId falls back to the produced item's base unit, Factor is that
    /// unit's size in base units, and QtyPerBatch is the output quantity one batch yields and
    /// divides every scaling calculation.
    /// </summary>
    private sealed record BomRow(Guid Id, Guid ItemId, string ItemCode, Guid UomId, decimal QtyPerBatch, decimal Factor);

    /// <summary>
    /// One BOM component; Qty is the amount needed per batch of QtyPerBatch output units, and
    /// UomCode prefers the line's own unit over the item's base unit, whose size in base units is
    /// Factor.
    /// </summary>
    private sealed record BomComponentRow(
        Guid ItemId, string ItemCode, string ItemName, decimal Qty, Guid UomId, string UomCode, decimal Factor);

    /// <summary>
    /// A costed draft line ready to insert; Rate is the cost of one line unit, Factor that unit's
    /// size in base units, and Extra is a small JSON object tagging the line as COMPONENT or OUTPUT.
    /// </summary>
    private sealed record PreparedLine(
        Guid ItemId, decimal Qty, Guid? UomId, decimal Factor, decimal Rate, Guid WarehouseId, string Extra);

    // ---- POST /api/production/preview ----

    public static async Task<IResult> PreviewAsync(
        string itemCode, decimal qty,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        // The entitlement gate runs before input validation, so a company without the feature gets
        // the gate result even for bad input.
        if (ApiErrors.FeatureGate(ent, Feature.FullInventory) is { } gate) return gate;
        if (string.IsNullOrWhiteSpace(itemCode)) return ApiErrors.Validation("itemCode is required.");
        if (qty <= 0m) return ApiErrors.Validation("qty must be greater than zero.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // No transaction is passed because preview only reads.
        var bom = await ResolveActiveBomAsync(conn, null, companyId, itemCode, ct);
        if (bom.Failure is { } failure) return failure;

        // Each quantity is component qty × requested qty ÷ QtyPerBatch, rounded to 4 places; e.g.
        // 2 per batch of 10 at qty 25 gives 2 × 25 / 10 = 5.
        var lines = bom.Components!
            .Select(c => new ProductionEntryPreviewLine(
                c.ItemCode, c.ItemName,
                MoneyMath.Round4(c.Qty * qty / bom.Bom!.QtyPerBatch), c.UomCode))
            .ToList();

        return Results.Ok(new ProductionEntryPreview(
            bom.Bom.ItemCode, qty,
            WarehouseCode: null,
            lines));
    }

    // ---- POST /api/production/produce ----

    public static async Task<IResult> ProduceAsync(
        ProductionEntryRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        // All request checks happen before any scope lookup or database work.
        if (ApiErrors.FeatureGate(ent, Feature.FullInventory) is { } gate) return gate;
        if (string.IsNullOrWhiteSpace(req.ItemCode)) return ApiErrors.Validation("itemCode is required.");
        if (req.Qty <= 0m) return ApiErrors.Validation("qty must be greater than zero.");
        if (string.IsNullOrWhiteSpace(req.WarehouseCode)) return ApiErrors.Validation("warehouseCode is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        // A malformed date is rejected before a connection is opened; a valid one comes back
        // normalised to yyyy-MM-dd for the SQL cast.
        var (docDate, dateError) = ParseOptionalDate(req.Date);
        if (dateError is not null) return dateError;

        await using var conn = await db.OpenConnectionAsync(ct);
        // Every early return below leaves this transaction uncommitted, and disposing it rolls
        // back, so a failed lookup writes nothing.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Resolve + validate the BOM instead of trusting the caller.
        var bom = await ResolveActiveBomAsync(conn, tx, companyId, req.ItemCode, ct);
        if (bom.Failure is { } bomFailure) return bomFailure;

        var warehouse = await ResolveWarehouseAsync(conn, tx, companyId, req.WarehouseCode, ct);
        if (warehouse.Failure is { } whFailure) return whFailure;

        // Each component line's quantity scales with the output quantity
        // (required qty = produced qty ÷ QtyPerBatch × component qty).
        var scale = req.Qty / bom.Bom!.QtyPerBatch;
        var lines = new List<PreparedLine>();

        // With QtyPerBatch 10 and req.Qty 25 the scale is 2.5, so a component needing 2 per batch
        // becomes 5 and one needing 1.6 becomes 4.
        foreach (var component in bom.Components!)
        {
            var compQty = MoneyMath.Round4(component.Qty * scale);
            // Rounding to 4 places can zero a tiny requirement, e.g. 0.0001 per batch at scale 0.4
            // gives 0.00004, which rounds to 0 and rejects the whole request.
            if (compQty <= 0m)
                return ApiErrors.Validation(
                    $"component '{component.ItemCode}' resolves to a zero quantity at qty {req.Qty}.");

            // Components default to their latest known cost, taken to the line's unit,
            // so the posted ledger row records the issue cost.
            var compRate = await DefaultCostAsync(conn, tx, companyId, component.ItemId, ct) * component.Factor;
            lines.Add(new PreparedLine(
                component.ItemId, compQty, component.UomId, component.Factor, compRate, warehouse.Warehouse!.Id,
                JsonSerializer.Serialize(new { role = "COMPONENT" }, WebJson)));
        }

        // Output cost defaults to total component cost ÷ output qty.
        var outputRate = lines.Count == 0
            ? 0m
            : MoneyMath.Round4(lines.Sum(l => l.Qty * l.Rate) / req.Qty);

        // The output line is appended last, so it always gets the highest line number; e.g.
        // components 5 × 3.2 and 4 × 1.5 total 22, and at qty 25 the output rate is 22 / 25 =
        // 0.88.
        lines.Add(new PreparedLine(
            bom.Bom.ItemId, req.Qty, bom.Bom.UomId, bom.Bom.Factor, outputRate, warehouse.Warehouse!.Id,
            JsonSerializer.Serialize(new { role = "OUTPUT" }, WebJson)));

        // The draft's jsonb extra records which BOM and warehouse were used; trimmed notes are
        // stored here as well as in the notes column.
        var draftExtra = JsonSerializer.Serialize(
            new
            {
                bomId = bom.Bom.Id,
                producedItemCode = bom.Bom.ItemCode,
                warehouseCode = warehouse.Warehouse.Code,
                notes = NullIfBlank(req.Notes),
            },
            WebJson);

        // Components and output all share the one resolved warehouse.
        var docId = await InsertDraftAsync(
            conn, tx, companyId, branchId, userId, docDate, warehouse.Warehouse.Id,
            draftExtra, NullIfBlank(req.Notes), lines, ct);

        // The draft must be committed before submission because posting is handed only the
        // document id.
        await tx.CommitAsync(ct);

        // Only a TalroriaPostingException triggers the discard; the response then carries the
        // posted document number and debit/credit totals.
        try
        {
            // A refused post discards the draft before responding.
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new InventoryTxResult(result.DocId, result.DocNo, result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException px)
        {
            // The discard goes through the data source rather than this connection, whose
            // transaction is already committed.
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(px);
        }
    }

    /// <summary>
    /// Writes the doc header and its lines inside the caller's transaction and returns the new
    /// document id; nothing is visible until the caller commits.
    /// </summary>
    private static async Task<Guid> InsertDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid? branchId, Guid userId,
        string? docDate, Guid warehouseId,
        string extra, string? notes,
        IReadOnlyList<PreparedLine> lines, CancellationToken ct)
    {
        // doc.subtotal = Σ(qty × rate) over every prepared line.
        var subtotal = MoneyMath.Round2(lines.Sum(l => l.Qty * l.Rate));

        // The header is a DRAFT with a throwaway number made from a random GUID, fx rate 1 and
        // zero VAT; subtotal, taxable and grand total all carry the same subtotal. A null date
        // becomes the company's local today, and currency is the company's trimmed, upper-cased
        // base currency, falling back to 'AED' when blank.
        var docId = await conn.ExecuteScalarAsync<Guid>(
            new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, warehouse_id,
                   currency, fx_rate, subtotal, taxable, vat_total, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'MFG', @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @WarehouseId,
                   (SELECT COALESCE(NULLIF(UPPER(TRIM(base_currency)), ''), 'AED') FROM company WHERE id = @CompanyId), 1, @Subtotal, @Subtotal, 0, @Subtotal, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    BranchId = branchId,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}",
                    DocDate = docDate,
                    WarehouseId = warehouseId,
                    Subtotal = subtotal,
                    Notes = notes,
                    Extra = extra,
                    UserId = userId,
                },
                tx,
                cancellationToken: ct));

        // Line numbers are 1-based and follow list order: BOM components in their BOM order, then
        // the output.
        var lineNo = 0;
        foreach (var line in lines)
        {
            // Each line total is rounded to 2 places separately, so the rounded line totals need
            // not add up exactly to the header subtotal.
            var lineTotal = MoneyMath.Round2(line.Qty * line.Rate);
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    INSERT INTO doc_line
                      (doc_id, line_no, item_id, qty, uom_id, factor, rate, disc_pct, disc_amt,
                       tax_code_id, vat_amt, line_total, warehouse_id, extra, updated_by)
                    VALUES
                      (@DocId, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Rate, 0, 0,
                       NULL, 0, @LineTotal, @WarehouseId, @Extra::jsonb, @UserId)
                    """,
                    new
                    {
                        DocId = docId,
                        LineNo = ++lineNo,
                        line.ItemId,
                        line.Qty,
                        line.UomId,
                        line.Factor,
                        line.Rate,
                        LineTotal = lineTotal,
                        line.WarehouseId,
                        line.Extra,
                        UserId = userId,
                    },
                    tx,
                    cancellationToken: ct));
        }

        return docId;
    }

    // ---- shared helpers ----

    private static async Task<(BomRow? Bom, List<BomComponentRow>? Components, IResult? Failure)> ResolveActiveBomAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, string itemCode, CancellationToken ct)
    {
        // Matching is case-insensitive on the item code; QuerySingleOrDefaultAsync throws if more
        // than one active BOM matches, and returns null when none does.
        var bom = await conn.QuerySingleOrDefaultAsync<BomRow>(
            new CommandDefinition(
                """
                SELECT h.id AS Id, h.item_id AS ItemId, i.code AS ItemCode,
                       COALESCE(h.uom_id, i.base_uom) AS UomId, h.qty_per_batch AS QtyPerBatch,
                       CASE WHEN COALESCE(h.uom_id, i.base_uom) = i.base_uom THEN 1 ELSE COALESCE(iu.factor, 1) END AS Factor
                FROM bom_header h
                JOIN item i ON i.id = h.item_id
                LEFT JOIN item_uom iu ON iu.item_id = h.item_id AND iu.uom_id = h.uom_id AND NOT iu.is_deleted
                WHERE h.company_id = @CompanyId AND upper(i.code) = @Code AND h.is_active AND NOT h.is_deleted
                """,
                new { CompanyId = companyId, Code = itemCode.Trim().ToUpperInvariant() },
                tx,
                cancellationToken: ct));

        // In the tuple result, exactly one of BOM-with-components or Failure is set, which lets
        // callers use the null-forgiving operator after checking Failure.
        if (bom is null)
            return (null, null, ApiErrors.Validation($"no active BOM found for itemCode '{itemCode.Trim()}'."));

        // The inner join on the base unit drops any component whose item has no matching base unit
        // row; deleted BOM lines are skipped.
        var components = (await conn.QueryAsync<BomComponentRow>(
            new CommandDefinition(
                """
                SELECT l.item_id AS ItemId, ci.code AS ItemCode, ci.name AS ItemName, l.qty AS Qty,
                       COALESCE(l.uom_id, ci.base_uom) AS UomId, COALESCE(cu.code, cbu.code) AS UomCode,
                       CASE WHEN COALESCE(l.uom_id, ci.base_uom) = ci.base_uom THEN 1 ELSE COALESCE(iu.factor, 1) END AS Factor
                FROM bom_line l
                JOIN item ci ON ci.id = l.item_id
                JOIN uom cbu ON cbu.id = ci.base_uom
                LEFT JOIN uom cu ON cu.id = l.uom_id
                LEFT JOIN item_uom iu ON iu.item_id = l.item_id AND iu.uom_id = l.uom_id AND NOT iu.is_deleted
                WHERE l.bom_id = @BomId AND NOT l.is_deleted
                ORDER BY l.line_no
                """,
                new { BomId = bom.Id },
                tx,
                cancellationToken: ct))).AsList();

        // A BOM with no remaining components is reported as a validation failure, so callers never
        // scale an empty list.
        if (components.Count == 0)
            return (null, null, ApiErrors.Validation($"BOM for '{itemCode.Trim()}' has no active components."));

        return (bom, components, null);
    }

    /// <summary>
    /// Default unit cost: the most recent posted
    /// <c>mavg_after</c> in <c>stock_ledger</c>, falling back to
    /// <c>item.standard_cost</c> when there is no positive ledger average.
    /// </summary>
    private static async Task<decimal> DefaultCostAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid itemId, CancellationToken ct)
    {
        // The newest non-deleted ledger row wins, ordered by posted_at with row_version breaking
        // ties.
        var latest = await conn.ExecuteScalarAsync<decimal?>(
            new CommandDefinition(
                """
                SELECT mavg_after FROM stock_ledger
                WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
                ORDER BY posted_at DESC, row_version DESC
                LIMIT 1
                """,
                new { CompanyId = companyId, ItemId = itemId },
                tx,
                cancellationToken: ct));
        // A null, zero or negative average falls through to the item's standard cost.
        if (latest is > 0m)
            return MoneyMath.Round4(latest.Value);

        var standard = await conn.ExecuteScalarAsync<decimal?>(
            new CommandDefinition(
                "SELECT standard_cost FROM item WHERE id = @ItemId",
                new { ItemId = itemId },
                tx,
                cancellationToken: ct));
        // With no ledger average and no standard cost the component is costed at 0.
        return MoneyMath.Round4(standard ?? 0m);
    }

    private static async Task<(WarehouseRow? Warehouse, IResult? Failure)> ResolveWarehouseAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, string code, CancellationToken ct)
    {
        // The input code is trimmed and upper-cased, then compared exactly, and only active,
        // non-deleted warehouses of this company match.
        var warehouse = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(
            new CommandDefinition(
                """
                SELECT id AS Id, code AS Code
                FROM warehouse
                WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
                """,
                new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() },
                tx,
                cancellationToken: ct));
        return warehouse is null
            ? (null, ApiErrors.Validation($"warehouseCode '{code.Trim()}' was not found or is inactive."))
            : (warehouse, null);
    }

    /// <summary>Parses an optional posting date; returns null/null or a validation failure.</summary>
    private static (string? Date, IResult? Failure) ParseOptionalDate(string? value)
    {
        // An absent or blank date is not an error; the insert then falls back to the company's
        // local today.
        if (string.IsNullOrWhiteSpace(value))
            return (null, null);

        // Only the exact invariant yyyy-MM-dd form is accepted, so values like 2024-2-5 or ones
        // with a time part are rejected.
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            return (null, ApiErrors.Validation("date must be a valid YYYY-MM-DD date."));
        return (parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Whitespace-only text becomes null; any other value is stored trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
