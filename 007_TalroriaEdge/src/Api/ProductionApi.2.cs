/*
 * Serves two production endpoints that share one BOM lookup. PreviewAsync checks the Production
 * feature gate and validates the input, then scales the components without opening a transaction.
 * ProduceAsync does the same checks plus warehouse and date validation inside one transaction,
 * prices each component and appends the finished-item line. It then writes the draft through
 * InsertDraftAsync and commits before handing the doc to the posting engine. The company, user and
 * branch come from the request scope, and the BOM header, warehouse and ledger lookups are
 * filtered by that company.
 */
using System.Globalization;
using System.Text.Json;

using Dapper;

using Microsoft.AspNetCore.Http;

using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Production/Manufacturing (MFG): assemble (produce) orders against an item's active BOM.
///
/// A production document is one DRAFT doc whose lines consume each BOM component, scaled by
/// <c>qty / qty_per_batch</c> and rated at the component's current cost, plus one line for the
/// finished item produced at the requested qty.
///
/// Preview/release is separate: <c>PreviewAsync</c> computes the scaled component quantities
/// without writing; <c>ProduceAsync</c> re-resolves the BOM fresh, re-validates qty/warehouse,
/// recomputes the scaled quantities, inserts a DRAFT doc + lines, commits, and then submits the
/// doc to the posting engine.
/// </summary>
internal static class ProductionApi
{
    /// <summary>
    /// Read-only counterpart to ProduceAsync: it needs no warehouse or date, runs the BOM queries
    /// with a null transaction and returns only scaled component quantities, with no costs. The
    /// empty string fills the preview's third field.
    /// </summary>
    public static async Task<IResult> PreviewAsync(
        string itemCode,
        decimal qty,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var denied = ApiErrors.FeatureGate(ent, Feature.Production);
        if (denied is not null)
        {
            return denied;
        }

        if (string.IsNullOrWhiteSpace(itemCode))
        {
            return ApiErrors.Validation("itemCode is required.");
        }
        if (qty <= 0m)
        {
            return ApiErrors.Validation("qty must be greater than zero.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (bom, components, bomErr) = await ResolveActiveBomAsync(conn, null, companyId, itemCode, ct);
        if (bomErr is not null)
        {
            return bomErr;
        }

        // Each component qty is its BOM qty times qty / QtyPerBatch; e.g. a BOM for 10 units
        // needing 2 of a component gives 2 * 25 / 10 = 5 at qty 25. Unlike ProduceAsync, a
        // quantity that rounds to zero is returned here, not rejected.
        var lines = components
            .Select(c => new ProductionEntryPreviewLine(
                c.ItemCode,
                c.ItemName,
                MoneyMath.Round4(c.Qty * qty / bom!.QtyPerBatch),
                c.UomCode))
            .ToList();
        return Results.Ok(new ProductionEntryPreview(bom!.ItemCode, qty, string.Empty, lines));
    }

    public static async Task<IResult> ProduceAsync(
        ProductionEntryRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        var denied = ApiErrors.FeatureGate(ent, Feature.Production);
        if (denied is not null)
        {
            return denied;
        }
        if (string.IsNullOrWhiteSpace(req.ItemCode))
        {
            return ApiErrors.Validation("itemCode is required.");
        }
        if (req.Qty <= 0m)
        {
            return ApiErrors.Validation("qty must be greater than zero.");
        }
        if (string.IsNullOrWhiteSpace(req.WarehouseCode))
        {
            return ApiErrors.Validation("warehouseCode is required.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        // The date is checked before any connection is opened, so a malformed date costs no
        // database work; a blank value yields null rather than an error.
        var (docDate, dateErr) = ParseOptionalDate(req.Date);
        if (dateErr is not null)
        {
            return dateErr;
        }

        await using var conn = await db.OpenConnectionAsync(ct);
        // Everything from the BOM lookup to the draft insert shares this transaction. Each early
        // return below disposes it without a commit, which rolls it back, so a rejected request
        // leaves no doc behind.
        await using var tx = await conn.BeginTransactionAsync(ct);

        var (bom, components, bomErr) = await ResolveActiveBomAsync(conn, tx, companyId, req.ItemCode, ct);
        if (bomErr is not null)
        {
            return bomErr;
        }

        var (warehouse, whErr) = await ResolveWarehouseAsync(conn, tx, companyId, req.WarehouseCode, ct);
        if (whErr is not null)
        {
            return whErr;
        }

        // Per-component qty is computed at release time from the current BOM, so a BOM edited
        // between preview and release yields new quantities.
        var scale = req.Qty / bom!.QtyPerBatch;
        var prepared = new List<PreparedLine>();
        foreach (var component in components)
        {
            var componentQty = MoneyMath.Round4(component.Qty * scale);
            // A small BOM qty at a small requested qty can round down to zero; the whole request
            // is rejected rather than writing a zero-qty consumption line.
            if (componentQty <= 0m)
            {
                return ApiErrors.Validation(
                    $"component '{component.ItemCode}' resolves to a zero quantity at qty {req.Qty}.");
            }
            // Components are rated at their current cost, read inside the same transaction and
            // taken to the line's unit.
            var rate = await DefaultCostAsync(conn, tx, companyId, component.ItemId, ct) * component.Factor;
            prepared.Add(new PreparedLine(
                component.ItemId,
                componentQty,
                component.UomId,
                component.Factor,
                rate,
                warehouse!.Id,
                JsonSerializer.Serialize(new { kind = "COMPONENT" }, WebJson)));
        }

        // OUTPUT: the produced item at the exact requested qty, rated at the component cost per unit.
        var componentTotal = prepared.Count == 0
            ? 0m
            : MoneyMath.Round4(prepared.Sum(l => l.Qty * l.Rate) / req.Qty);
        // Continuing the example, components of 5 at rate 3 and 12.5 at rate 1 total 27.5, so 25
        // produced units are rated at 1.1 each. This makes the output line's value match the
        // consumed cost before rounding. Being added last, this line gets the highest line number.
        prepared.Add(new PreparedLine(
            bom.ItemId,
            req.Qty,
            bom.UomId,
            bom.Factor,
            componentTotal,
            warehouse!.Id,
            JsonSerializer.Serialize(new { kind = "OUTPUT" }, WebJson)));

        // The extra JSON records which BOM and warehouse code were used. The notes are trimmed and
        // stored both there and in the notes column, and blank notes become null in both places.
        var docId = await InsertDraftAsync(
            conn,
            tx,
            companyId,
            branchId,
            userId,
            docDate,
            warehouse.Id,
            JsonSerializer.Serialize(new { bomId = bom.Id, bomItemCode = bom.ItemCode, warehouseCode = warehouse.Code, notes = NullIfBlank(req.Notes) }, WebJson),
            NullIfBlank(req.Notes),
            prepared,
            ct);

        // The draft is committed before posting, so SubmitAsync works on a persisted doc. If
        // posting throws TalroriaPostingException, the committed DRAFT stays in place and the
        // mapped posting error is returned; other exceptions propagate.
        await tx.CommitAsync(ct);

        try
        {
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new InventoryTxResult(result.DocId, result.DocNo, result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }

    /// <summary>
    /// Writes the header and then one row per prepared line, all on the caller's transaction; the
    /// caller owns the commit and the rollback.
    /// </summary>
    private static async Task<Guid> InsertDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid? branchId,
        Guid userId,
        string? docDate,
        Guid warehouseId,
        string extra,
        string? notes,
        IReadOnlyList<PreparedLine> lines,
        CancellationToken ct)
    {
        // The subtotal is rounded once over the raw line products rather than summed from the
        // per-line rounded totals below. It is used unchanged as the subtotal, the taxable amount
        // and the grand total.
        var subtotal = MoneyMath.Round2(lines.Sum(l => l.Qty * l.Rate));

        // The doc number is a unique placeholder per draft. Currency, fx rate and a zero VAT are
        // fixed for this doc type. A null date falls back to talroria_local_today().
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, warehouse_id,
               currency, fx_rate, subtotal, taxable, vat_total, grand_total, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, 'MFG', @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @WarehouseId,
               'AED', 1, @Subtotal, @Subtotal, 0, @Subtotal, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """,
            new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"),
                DocDate = docDate,
                WarehouseId = warehouseId,
                Subtotal = subtotal,
                Notes = notes,
                Extra = extra,
                UserId = userId,
            },
            transaction: tx,
            cancellationToken: ct));

        // Line numbers start at 1 and follow list order, so components keep their BOM line order
        // and the output line comes last.
        var lineNo = 0;
        foreach (var line in lines)
        {
            var lineTotal = MoneyMath.Round2(line.Qty * line.Rate);
            await conn.ExecuteAsync(new CommandDefinition(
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
                    ItemId = line.ItemId,
                    Qty = line.Qty,
                    UomId = line.UomId,
                    Factor = line.Factor,
                    Rate = line.Rate,
                    LineTotal = lineTotal,
                    WarehouseId = line.WarehouseId,
                    Extra = line.Extra,
                    UserId = userId,
                },
                transaction: tx,
                cancellationToken: ct));
        }

        return docId;
    }

    /// <summary>Resolves a company item's active, non-deleted BOM by code + its components,
    /// restricted to the requesting company. Returns a validation error when no active BOM
    /// exists or it has no components.</summary>
    private static async Task<(BomRow? bom, List<BomComponentRow> components, IResult? error)> ResolveActiveBomAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        string itemCode,
        CancellationToken ct)
    {
        // The item code is matched case-insensitively by upper-casing both sides after trimming
        // the input. Factor is 1 when the BOM unit is the item's base unit, or when no undeleted
        // item_uom row exists for the chosen unit. QuerySingleOrDefault throws if more than one
        // active BOM matches.
        var bom = await conn.QuerySingleOrDefaultAsync<BomRow>(new CommandDefinition(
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
            transaction: tx,
            cancellationToken: ct));
        if (bom is null)
        {
            return (null, [], ApiErrors.Validation($"no active BOM found for itemCode '{itemCode.Trim()}'."));
        }

        // The unit code falls back to the base unit's code when a line has no unit of its own. The
        // factor follows the same base-unit rule as the header query.
        var components = (await conn.QueryAsync<BomComponentRow>(new CommandDefinition(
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
            transaction: tx,
            cancellationToken: ct))).AsList();
        // Both error returns carry a null BOM, so callers must check the error before
        // dereferencing bom with the null-forgiving operator.
        if (components.Count == 0)
        {
            return (null, [], ApiErrors.Validation($"BOM for '{itemCode.Trim()}' has no active components."));
        }

        return (bom, components, null);
    }

    /// <summary>Item's latest moving-average cost from the stock ledger, falling back to the
    /// item's standard cost.</summary>
    private static async Task<decimal> DefaultCostAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid itemId,
        CancellationToken ct)
    {
        // Takes the newest undeleted ledger row for the item across all of the company's
        // warehouses. row_version breaks ties between rows with the same posted_at.
        var mavg = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            """
            SELECT mavg_after FROM stock_ledger
            WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
            ORDER BY posted_at DESC, row_version DESC
            LIMIT 1
            """,
            new { CompanyId = companyId, ItemId = itemId },
            transaction: tx,
            cancellationToken: ct));
        // A null, zero or negative average falls through to the standard cost. A missing item row
        // or a null standard cost yields 0.
        if (mavg is > 0m)
        {
            return MoneyMath.Round4(mavg.Value);
        }

        var standard = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT standard_cost FROM item WHERE id = @ItemId",
            new { ItemId = itemId },
            transaction: tx,
            cancellationToken: ct));
        return MoneyMath.Round4(standard ?? 0m);
    }

    private static async Task<(WarehouseRow? warehouse, IResult? error)> ResolveWarehouseAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string code,
        CancellationToken ct)
    {
        // The input is trimmed and upper-cased but compared with code exactly, so only warehouses
        // whose stored code is upper case can match; the warehouse must also be active and not
        // deleted.
        var warehouse = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code
            FROM warehouse
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() },
            transaction: tx,
            cancellationToken: ct));

        return warehouse is null
            ? (null, ApiErrors.Validation($"warehouseCode '{code.Trim()}' was not found or is inactive."))
            : (warehouse, null);
    }

    /// <summary>
    /// Only an exact yyyy-MM-dd value in the invariant culture is accepted, after trimming
    /// surrounding whitespace. The parsed date is re-formatted, so the SQL receives a normalised
    /// string that it casts to date.
    /// </summary>
    private static (string? date, IResult? error) ParseOptionalDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (null, null);
        }
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return (null, ApiErrors.Validation("date must be a valid YYYY-MM-DD date."));
        }
        return (date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Trims non-blank text so stored notes carry no surrounding whitespace.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private sealed record WarehouseRow(Guid Id, string Code);
    /// <summary>
    /// Web defaults give camelCase property names, so the kind, bomId and warehouseCode keys appear
    /// as written in every extra JSON column.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Dapper fills these records from the SQL column aliases, so the aliases must keep matching
    /// the record parameter names.
    /// </summary>
    private sealed record BomRow(Guid Id, Guid ItemId, string ItemCode, Guid UomId, decimal QtyPerBatch, decimal Factor);

    private sealed record BomComponentRow(
        Guid ItemId,
        string ItemCode,
        string ItemName,
        decimal Qty,
        Guid UomId,
        string UomCode,
        decimal Factor);

    /// <summary>
    /// Rate is per line unit (the cost times Factor for components) and is multiplied by Qty to get
    /// both line_total and the doc subtotal.
    /// </summary>
    private sealed record PreparedLine(
        Guid ItemId,
        decimal Qty,
        Guid? UomId,
        decimal Factor,
        decimal Rate,
        Guid WarehouseId,
        string Extra);
}
