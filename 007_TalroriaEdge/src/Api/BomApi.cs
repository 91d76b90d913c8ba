/*
 * Serves HTTP handlers that list, create or replace, and soft-delete bills of materials for the
 * caller's company, using Dapper over an Npgsql data source. Every handler first checks the
 * Inventory feature gate, then reads the company (and, for writes, the user) from the request
 * scope. Listing and the post-write read share two SQL texts whose WHERE clause is left open, so
 * callers append further AND filters or an ORDER BY. An upsert validates every item and unit
 * inside one transaction before writing a header and renumbered lines, then reads the saved BOM
 * back after commit. Deletes only flag rows as deleted.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static class BomApi
{
    /// <summary>
    /// Header rows joined to the produced item. A header with no uom_id reports the item's base
    /// unit code through the COALESCE. The text ends inside the WHERE clause, so callers add AND
    /// filters or ORDER BY after a newline.
    /// </summary>
    private const string SelectBom = """
        SELECT h.id AS Id,
               i.code AS ItemCode,
               i.name AS ItemName,
               COALESCE(u.code, bu.code) AS UomCode,
               h.qty_per_batch AS QtyPerBatch,
               h.is_active AS IsActive,
               h.notes AS Notes
        FROM bom_header h
        JOIN item i ON i.id = h.item_id
        JOIN uom bu ON bu.id = i.base_uom
        LEFT JOIN uom u ON u.id = h.uom_id
        WHERE h.company_id = @CompanyId AND NOT h.is_deleted
        """;

    /// <summary>
    /// Component rows for every live BOM of the company. The header join supplies the company
    /// filter and drops lines of soft-deleted headers. A line without its own unit reports the
    /// component item's base unit.
    /// </summary>
    private const string SelectLines = """
        SELECT l.bom_id AS BomId,
               l.id AS Id,
               l.line_no AS LineNo,
               ci.code AS ItemCode,
               ci.name AS ItemName,
               l.qty AS Qty,
               COALESCE(cu.code, cbu.code) AS UomCode
        FROM bom_line l
        JOIN item ci ON ci.id = l.item_id
        JOIN uom cbu ON cbu.id = ci.base_uom
        LEFT JOIN uom cu ON cu.id = l.uom_id
        JOIN bom_header h ON h.id = l.bom_id
        WHERE h.company_id = @CompanyId AND NOT l.is_deleted AND NOT h.is_deleted
        """;

    public static async Task<IResult> ListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result means the feature is denied, and it is returned as the response;
        // otherwise the handler continues.
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var headers = (await conn.QueryAsync<BomHeaderRow>(
            new CommandDefinition(SelectBom + "\nORDER BY i.code", new { CompanyId = companyId }, cancellationToken: ct)))
            .AsList();
        var lines = (await conn.QueryAsync<BomLineRow>(
            new CommandDefinition(SelectLines + "\nORDER BY l.line_no", new { CompanyId = companyId }, cancellationToken: ct)))
            .AsList();

        // Groups the flat line list by header id. GroupBy keeps source order within each group, so
        // components stay in the line_no order from the query.
        var byBom = lines.GroupBy(l => l.BomId)
            .ToDictionary(g => g.Key, g => g.Select(l => new BomComponentDto(
                l.Id, l.LineNo, l.ItemCode, l.ItemName, l.Qty, l.UomCode)).ToList());

        // Headers keep item-code order. A header with no live lines gets an empty component list
        // rather than being left out.
        var result = headers.Select(h => new BomDto(
            h.Id, h.ItemCode, h.ItemName, h.UomCode, h.QtyPerBatch, h.IsActive, h.Notes,
            byBom.TryGetValue(h.Id, out var comps) ? comps : [])).ToList();
        return Results.Ok(result);
    }

    public static async Task<IResult> UpsertAsync(
        UpsertBomRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } deny) return deny;
        if (string.IsNullOrWhiteSpace(req.ItemCode))
            return ApiErrors.Validation("itemCode is required.");
        if (req.Components is null || req.Components.Count == 0)
            return ApiErrors.Validation("at least one component is required.");
        if (req.QtyPerBatch <= 0)
            return ApiErrors.Validation("qtyPerBatch must be greater than zero.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // All lookups and writes share this transaction. An early validation return disposes it
        // uncommitted, and nothing is written until the loop below has finished.
        await using var tx = await conn.BeginTransactionAsync(ct);

        var (output, outputErr) = await ResolveStockItemAsync(conn, tx, companyId, req.ItemCode, 0, ct);
        if (outputErr is not null) return outputErr;

        // With index 0 and a field name that has no placeholder, string.Format leaves the text
        // unchanged, so the message prefix is just 'uomCode'.
        var (outputUom, outputUomErr) = await ResolveUomIdAsync(conn, tx, output!, req.UomCode, 0, "uomCode", ct);
        if (outputUomErr is not null) return outputUomErr;

        // validate components before writing anything
        var components = new List<(ItemRow Item, decimal Qty, Guid? UomId)>();
        for (var i = 0; i < req.Components.Count; i++)
        {
            var c = req.Components[i];
            // Error messages use the zero-based position in the request's component list.
            if (string.IsNullOrWhiteSpace(c.ItemCode))
                return ApiErrors.Validation($"components[{i}].itemCode is required.");
            if (c.Qty <= 0)
                return ApiErrors.Validation($"components[{i}].qty must be greater than zero.");

            var (item, err) = await ResolveStockItemAsync(conn, tx, companyId, c.ItemCode, i, ct);
            if (err is not null) return err;
            // Compares resolved ids, so the same code written with different surrounding spaces is
            // still caught.
            if (item!.Id == output!.Id)
                return ApiErrors.Validation($"components[{i}]: a BOM cannot consume the item it produces.");

            var (uomId, uomErr) = await ResolveUomIdAsync(conn, tx, item, c.UomCode, i, "components[{0}].uomCode", ct);
            if (uomErr is not null) return uomErr;
            components.Add((item, c.Qty, uomId));
        }

        // The conflict target (company_id, item_id) allows one header per item per company. An
        // existing header, even a soft-deleted one, is updated in place and revived, and its id is
        // returned in both cases.
        var bomId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO bom_header (company_id, item_id, uom_id, qty_per_batch, is_active, notes, updated_by)
            VALUES (@CompanyId, @ItemId, @UomId, @QtyPerBatch, @IsActive, @Notes, @UserId)
            ON CONFLICT (company_id, item_id) DO UPDATE
            SET uom_id = EXCLUDED.uom_id, qty_per_batch = EXCLUDED.qty_per_batch,
                is_active = EXCLUDED.is_active, notes = EXCLUDED.notes,
                is_deleted = false, updated_by = EXCLUDED.updated_by
            RETURNING id
            """, new
        {
            CompanyId = companyId, ItemId = output!.Id, UomId = outputUom, req.QtyPerBatch,
            req.IsActive, Notes = NullIfBlank(req.Notes), UserId = userId
        }, tx, cancellationToken: ct));

        // Replace the component set wholesale.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE bom_line SET is_deleted = true, updated_by = @UserId
            WHERE bom_id = @BomId AND NOT is_deleted
            """, new { BomId = bomId, UserId = userId }, tx, cancellationToken: ct));

        var lineNo = 0;
        foreach (var (item, qty, uomId) in components)
        {
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO bom_line (bom_id, line_no, item_id, qty, uom_id, updated_by)
                VALUES (@BomId, @LineNo, @ItemId, @Qty, @UomId, @UserId)
                ON CONFLICT (bom_id, line_no) DO UPDATE
                SET item_id = EXCLUDED.item_id, qty = EXCLUDED.qty, uom_id = EXCLUDED.uom_id,
                    is_deleted = false, updated_by = EXCLUDED.updated_by
                """, new { BomId = bomId, LineNo = ++lineNo, ItemId = item.Id, Qty = qty,
                           UomId = uomId, UserId = userId }, tx, cancellationToken: ct));
        }

        // Commits before the read-back, so the response shows the stored rows, including the ids
        // of revived lines.
        await tx.CommitAsync(ct);

        // Runs outside the committed transaction. The appended AND narrows the shared query's open
        // WHERE clause to this one header.
        var header = await conn.QuerySingleAsync<BomHeaderRow>(
            new CommandDefinition(SelectBom + "\n  AND h.id = @Id",
                new { CompanyId = companyId, Id = bomId }, cancellationToken: ct));
        var lines = (await conn.QueryAsync<BomLineRow>(
            new CommandDefinition(SelectLines + "\n  AND l.bom_id = @Id\nORDER BY l.line_no",
                new { CompanyId = companyId, Id = bomId }, cancellationToken: ct))).AsList();
        return Results.Ok(new BomDto(header.Id, header.ItemCode, header.ItemName, header.UomCode,
            header.QtyPerBatch, header.IsActive, header.Notes,
            lines.Select(l => new BomComponentDto(l.Id, l.LineNo, l.ItemCode, l.ItemName, l.Qty, l.UomCode))
                .ToList()));
    }

    public static async Task<IResult> DeleteAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Inventory) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The company filter limits the delete to the caller's own BOMs. An id that is already
        // deleted also matches no row, so it gets the same not-found result.
        var n = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE bom_header SET is_deleted = true, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        if (n == 0) return ApiErrors.NotFound($"BOM {id} not found.");

        // Runs only after the header update matched, so the bom id is known to belong to this
        // company.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE bom_line SET is_deleted = true, updated_by = @UserId
            WHERE bom_id = @Id AND NOT is_deleted
            """, new { Id = id, UserId = userId }, cancellationToken: ct));
        return Results.NoContent();
    }

    /// <summary>
    /// Looks up an active, not-deleted item by trimmed code within the company and accepts it only
    /// when its type is STOCK. Returns either the row or a validation error, never both.
    /// </summary>
    private static async Task<(ItemRow? Item, IResult? Err)> ResolveStockItemAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string code, int index,
        CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition("""
            SELECT i.id AS Id, i.code AS Code, i.item_type AS ItemType, i.base_uom AS BaseUomId, u.code AS BaseUomCode
            FROM item i
            JOIN uom u ON u.id = i.base_uom
            WHERE i.company_id = @CompanyId AND i.code = @Code AND i.is_active AND NOT i.is_deleted
            """, new { CompanyId = companyId, Code = code.Trim() }, tx, cancellationToken: ct));
        if (row is null)
            return (null, ApiErrors.Validation($"itemCode '{code.Trim()}' was not found or is inactive."));
        if (row.ItemType != "STOCK")
            return (null, ApiErrors.Validation(
                $"itemCode '{row.Code}' is {row.ItemType}; BOM lines require STOCK items."));
        return (row, null);
    }

    /// <summary>
    /// A blank code returns null with no error; it is stored as a null uom_id and read back as the
    /// base unit. A code that matches the base unit ignoring case returns the base id without a
    /// query. Otherwise the unit must be active and either be the base unit or have a live item_uom
    /// row with a factor for this item.
    /// </summary>
    private static async Task<(Guid? UomId, IResult? Err)> ResolveUomIdAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, ItemRow item, string? uomCode,
        int index, string field, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(uomCode))
            return (null, null);
        if (string.Equals(item.BaseUomCode, uomCode.Trim(), StringComparison.OrdinalIgnoreCase))
            return (item.BaseUomId, null);

        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT u.id FROM uom u
            LEFT JOIN item_uom iu ON iu.uom_id = u.id AND iu.item_id = @ItemId AND NOT iu.is_deleted
            WHERE u.code = @Code AND u.is_active AND NOT u.is_deleted AND (u.id = @BaseUomId OR iu.factor IS NOT NULL)
            """, new { ItemId = item.Id, BaseUomId = item.BaseUomId, Code = uomCode.Trim() }, tx,
            cancellationToken: ct));
        // The field template is formatted with the index. For component 2 and
        // 'components[{0}].uomCode', the message starts 'components[2].uomCode'.
        if (!id.HasValue)
            return (null, ApiErrors.Validation(
                $"{string.Format(field, index)} '{uomCode.Trim()}' is not configured for item '{item.Code}'."));
        return (id, null);
    }

    /// <summary>
    /// Blank notes are stored as null; other notes are trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Property names match the SQL column aliases, which Dapper uses to fill these records.
    /// </summary>
    private sealed record ItemRow(Guid Id, string Code, string ItemType, Guid BaseUomId, string BaseUomCode);

    private sealed record BomHeaderRow(Guid Id, string ItemCode, string ItemName, string UomCode,
        decimal QtyPerBatch, bool IsActive, string? Notes);

    private sealed record BomLineRow(Guid BomId, Guid Id, int LineNo, string ItemCode, string ItemName,
        decimal Qty, string UomCode);
}
