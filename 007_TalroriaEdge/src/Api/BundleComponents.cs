using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Bundle (kit) machinery: a bundle item is an item whose <c>item_type</c> is <c>BUNDLE</c>, with a recipe of
/// component STOCK items in <c>item_component</c>. A document line's chosen parts live in <c>doc_line_component</c>.
/// </summary>
internal static class BundleComponents
{
    /// <summary>The most components a single bundle may have.</summary>
    internal const int MaxParts = 50;

    /// <summary>The resolved, validated parts of one bundle (or one document line): the item by code and id,
    /// the quantity per single bundle, that quantity's unit, the factor (<c>qty × factor</c> = base-UOM quantity),
    /// whether the component prints on customer-facing documents, and whether it is part of the bundle's
    /// <b>default</b> set or an <b>optional</b> one. The default is carried independently of
    /// <see cref="PrintOnInvoice"/>: a part can be a default yet stay off the printed document.</summary>
    internal sealed record ResolvedPart(Guid ItemId, string Code, decimal Qty, Guid UomId, decimal Factor, bool PrintOnInvoice, bool IsDefault = true);

    /// <summary>Body for replacing a bundle's recipe: the bundle's full component list.</summary>
    public sealed record ItemComponentsRequest(List<DocLineComponentInput>? Components = null);

    /// <summary>
    /// Reads a bundle's stored recipe (<c>item_component</c> rows) as resolved parts, in line order. Every stored
    /// part reads as a default.
    /// </summary>
    internal static async Task<List<ResolvedPart>> RecipeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid bundleItemId, CancellationToken ct)
    {
        // A part stored without a unit reads back as the component's base UOM.
        var rows = await conn.QueryAsync<RecipeRow>(new CommandDefinition(
            """
            SELECT c.component_item_id AS ItemId, i.code AS Code, c.qty AS Qty, COALESCE(c.uom_id, i.base_uom) AS UomId,
                   c.factor AS Factor, c.print_on_invoice AS PrintOnInvoice
            FROM item_component c JOIN item i ON i.id = c.component_item_id
            WHERE c.bundle_item_id = @Item AND NOT c.is_deleted
            ORDER BY c.line_no
            """, new { Item = bundleItemId }, tx, cancellationToken: ct));
        return rows.Select(r => new ResolvedPart(r.ItemId, r.Code, r.Qty, r.UomId, r.Factor, r.PrintOnInvoice, IsDefault: true)).ToList();
    }

    /// <summary>
    /// Validates and resolves a requested bundle part list into <see cref="ResolvedPart"/>s - the same rules for a
    /// bundle's recipe (<c>item_component</c>) and a bundle's document-line parts (<c>doc_line_component</c>): a part
    /// is an active STOCK, serial-untracked item (not the bundle itself, not a nested bundle); its <c>uomCode</c>
    /// defaults to the item's base UOM and otherwise <i>must</i> be one of the part's unit-of-measure conversions;
    /// a qty is required and must be greater than zero. Returns the resolved parts, or a validation error.
    /// </summary>
    /// <param name="conn">An open connection (Dapper only - no <see cref="RequestScope"/>).</param>
    /// <param name="tx">The enclosing transaction.</param>
    /// <param name="requested">The parts to resolve.</param>
    /// <param name="field">The request-body field name (for the error paths), e.g. <c>components</c>/<c>components[2]</c>.</param>
    /// <param name="recipe">The stored (default) parts: a part set identical to the recipe (same items, quantities and
    /// units in the same order) stays the default set; any other set has every part marked as not a default. When
    /// <c>null</c>, every part is a default.</param>
    internal static async Task<(List<ResolvedPart>? Parts, IResult? Error)> ResolveAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid bundleItemId,
        string bundleCode,
        IReadOnlyList<DocLineComponentInput> requested,
        string field,
        IReadOnlyList<ResolvedPart>? recipe,
        CancellationToken ct)
    {
        // An empty list passes every check here; PutRecipeAsync then stores a recipe with no
        // parts.
        if (requested.Count > MaxParts)
        {
            return (null, ApiErrors.Validation($"{field}: a bundle can have at most {MaxParts} parts."));
        }

        // Cheap shape checks run over the whole list first, so the item query below never runs for
        // a malformed request and can trim ItemCode without a null check.
        for (var i = 0; i < requested.Count; i++)
        {
            var p = requested[i];
            if (string.IsNullOrWhiteSpace(p.ItemCode))
            {
                return (null, ApiErrors.Validation($"{field}[{i}].itemCode is required."));
            }

            // Qty is nullable, so this one pattern rejects a missing qty as well as zero and
            // negatives.
            if (p.Qty is not ( > 0))
            {
                return (null, ApiErrors.Validation($"{field}[{i}].qty must be greater than zero."));
            }

            // The cap is checked on the unrounded value, before Round4 below.
            if (p.Qty > 1_000_000)
            {
                return (null, ApiErrors.Validation($"{field}[{i}].qty is too large."));
            }
        }

        // One query for every part's item (codes are company-unique), then check each part's rule against it.
        var codes = requested.Select(c => c.ItemCode.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        var rows = await conn.QueryAsync<PartItemRow>(new CommandDefinition(
            """
            SELECT i.id AS Id, i.code AS Code, i.item_type AS ItemType, i.base_uom AS BaseUomId, u.code AS BaseUomCode,
                   COALESCE(i.track_serial, false) AS TrackSerial
            FROM item i JOIN uom u ON u.id = i.base_uom
            WHERE i.company_id = @CompanyId AND i.code = ANY(@Codes) AND i.is_active AND NOT i.is_deleted
            """, new { CompanyId = companyId, Codes = codes }, tx, cancellationToken: ct));
        // ToDictionary throws on a repeated key, so this relies on only one active, non-deleted
        // row per code within a company.
        var items = rows.ToDictionary(r => r.Code, StringComparer.Ordinal);

        var parts = new List<ResolvedPart>(requested.Count);
        for (var i = 0; i < requested.Count; i++)
        {
            var p = requested[i];
            var code = p.ItemCode.Trim();
            // Unknown, inactive, deleted and other-company codes all give this same error, since
            // the query filtered them out.
            if (!items.TryGetValue(code, out var item))
            {
                return (null, ApiErrors.Validation($"{field}[{i}]: item '{code}' was not found or is inactive."));
            }

            // Checked before the type rules so a self-reference gets its own message rather than
            // the nested-bundle one.
            if (item.Id == bundleItemId)
            {
                return (null, ApiErrors.Validation($"{field}[{i}]: a bundle cannot contain itself ('{bundleCode}')."));
            }

            if (item.ItemType == "BUNDLE")
            {
                return (null, ApiErrors.Validation($"{field}[{i}]: '{code}' is a bundle; a bundle cannot contain another bundle."));
            }

            if (item.ItemType != "STOCK")
            {
                return (null, ApiErrors.Validation($"{field}[{i}]: '{code}' is {item.ItemType}; a bundle part must be a STOCK item."));
            }

            if (item.TrackSerial)
            {
                return (null, ApiErrors.Validation($"{field}[{i}]: '{code}' is serial-tracked; a serial-tracked item cannot be a bundle part."));
            }

            // No unit given -> the item's base UOM (factor 1). A unit given must be one of the item's UOM conversions.
            var uomId = item.BaseUomId;
            decimal factor = 1m;
            var uomCode = p.UomCode?.Trim();
            // A unit matching the base code in any case takes the base path with factor 1 and no
            // lookup; the lookup below also matches codes case-insensitively.
            if (!string.IsNullOrEmpty(uomCode) && !string.Equals(uomCode, item.BaseUomCode, StringComparison.OrdinalIgnoreCase))
            {
                // QuerySingleOrDefaultAsync throws if more than one live conversion row matches
                // this item and code.
                var conv = await conn.QuerySingleOrDefaultAsync<(Guid Id, decimal Factor)?>(new CommandDefinition(
                    """
                    SELECT u.id, iu.factor
                    FROM item_uom iu JOIN uom u ON u.id = iu.uom_id
                    WHERE iu.item_id = @ItemId AND UPPER(u.code) = UPPER(@Code) AND u.is_active AND NOT u.is_deleted AND NOT iu.is_deleted
                    """, new { ItemId = item.Id, Code = uomCode }, tx, cancellationToken: ct));
                if (conv is null)
                {
                    return (null, ApiErrors.Validation($"{field}[{i}]: item '{code}' does not have unit '{uomCode}' in its unit conversion grid."));
                }

                uomId = conv.Value.Id;
                factor = conv.Value.Factor;
            }

            // Held to the part's 4dp storage scale.
            parts.Add(new ResolvedPart(item.Id, code, MoneyMath.Round4(p.Qty!.Value), uomId, factor, p.PrintOnInvoice ?? false));
        }

        // With no recipe (a recipe edit), every part stays a default.
        if (recipe is not null)
        {
            // Compares item, qty and unit pairwise in order; PrintOnInvoice is not compared, so
            // toggling printing alone keeps the set default. E.g. recipe [A×2 PCS, B×1 PCS] vs
            // request [B×1, A×2] counts as changed (order differs), and so does [A×3, B×1]. One
            // difference marks every part non-default.
            var setChanged = recipe.Count != parts.Count || recipe.Zip(parts).Any(pr => pr.First.ItemId != pr.Second.ItemId || pr.First.Qty != pr.Second.Qty || pr.First.UomId != pr.Second.UomId);
            if (setChanged)
            {
                parts = parts.Select(p => p with { IsDefault = false }).ToList();
            }
        }

        return (parts, null);
    }

    /// <summary>A validation error if the item is not a BUNDLE item; null otherwise.</summary>
    internal static IResult? RequireBundle(string itemType, string code)
        => itemType == "BUNDLE" ? null : ApiErrors.Validation($"item '{code}' is {itemType}; only a BUNDLE item has components.");

    /// <summary>Inserts one parent line's resolved parts into <c>doc_line_component</c> (an <see cref="DocLineComponentInput"/>
    /// list arrives resolved via <see cref="ResolveAsync"/>), numbered from 1.</summary>
    internal static async Task InsertForLineAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, Guid docLineId,
        IReadOnlyList<ResolvedPart> parts, Guid userId, CancellationToken ct)
    {
        // Incremented before use, so rows are numbered 1, 2, 3… in list order.
        var lineNo = 0;
        foreach (var p in parts)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO doc_line_component
                  (company_id, doc_id, doc_line_id, line_no, component_item_id, qty, uom_id, factor, print_on_invoice, is_default, updated_by)
                VALUES (@CompanyId, @DocId, @LineId, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Print, @IsDefault, @UserId)
                """, new { CompanyId = companyId, DocId = docId, LineId = docLineId, LineNo = ++lineNo, p.ItemId, p.Qty, p.UomId, p.Factor, Print = p.PrintOnInvoice, IsDefault = p.IsDefault, UserId = userId }, tx, cancellationToken: ct));
        }
    }

    /// <summary>Each doc line's components, keyed by doc line id, for a document's response, in line order.</summary>
    internal static async Task<Dictionary<Guid, List<DocLineComponentDto>>> LoadForDocAsync(NpgsqlConnection conn, Guid docId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<LineComponentRow>(new CommandDefinition(
            """
            SELECT c.doc_line_id AS LineId, i.code AS ItemCode, i.name AS ItemName, c.qty AS Qty,
                   COALESCE(u.code, bu.code) AS Uom, c.print_on_invoice AS PrintOnInvoice, c.is_default AS IsDefault
            FROM doc_line_component c
            JOIN item i ON i.id = c.component_item_id
            LEFT JOIN uom u ON u.id = c.uom_id
            LEFT JOIN uom bu ON bu.id = i.base_uom
            WHERE c.doc_id = @DocId AND NOT c.is_deleted
            ORDER BY c.doc_line_id, c.line_no
            """, new { DocId = docId }, cancellationToken: ct));

        // GroupBy keeps source order inside each group, so each list stays in line_no order; a
        // line with no components has no key in the dictionary.
        return rows.GroupBy(r => r.LineId).ToDictionary(
            g => g.Key,
            g => g.Select(r => new DocLineComponentDto(r.ItemCode, r.ItemName, r.Qty, r.Uom, r.PrintOnInvoice, r.IsDefault)).ToList());
    }

    // -------------------------------------------------------------------------
    // Endpoints
    // -------------------------------------------------------------------------

    /// <summary>Reads a bundle's recipe.</summary>
    internal static async Task<IResult> GetRecipeAsync(Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Only existence within the company is checked here, not the item type, and no transaction
        // is used.
        var itemType = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT item_type FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted", new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (itemType is null)
        {
            return ApiErrors.NotFound("That item no longer exists.");
        }

        // LineId carries the bundle id so the shared row class can be reused; every recipe part
        // reads as a default.
        var rows = await conn.QueryAsync<LineComponentRow>(new CommandDefinition(
            """
            SELECT c.bundle_item_id AS LineId, i.code AS ItemCode, i.name AS ItemName, c.qty AS Qty,
                   COALESCE(u.code, bu.code) AS Uom, c.print_on_invoice AS PrintOnInvoice, true AS IsDefault
            FROM item_component c
            JOIN item i ON i.id = c.component_item_id
            LEFT JOIN uom u ON u.id = c.uom_id
            LEFT JOIN uom bu ON bu.id = i.base_uom
            WHERE c.bundle_item_id = @Id AND NOT c.is_deleted
            ORDER BY c.line_no
            """, new { Id = id }, cancellationToken: ct));

        return Results.Ok(rows.Select(r => new DocLineComponentDto(r.ItemCode, r.ItemName, r.Qty, r.Uom, r.PrintOnInvoice, IsDefault: true)).ToList());
    }

    /// <summary>Replaces a bundle's whole recipe (behind the bundles feature gate), records the change in the audit
    /// log and returns the stored recipe.</summary>
    internal static async Task<IResult> PutRecipeAsync(Guid id, ItemComponentsRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Bundles) is { } locked)
        {
            return locked;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // FOR UPDATE holds the item row until commit or rollback, so two recipe replacements for
        // one bundle run one after the other.
        var bundle = await conn.QuerySingleOrDefaultAsync<(string Code, string ItemType)?>(new CommandDefinition(
            "SELECT code, item_type FROM item WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        // Returning before CommitAsync leaves the transaction to be disposed without a commit, so
        // nothing here is written.
        if (bundle is null)
        {
            return ApiErrors.NotFound("That item no longer exists.");
        }

        if (RequireBundle(bundle.Value.ItemType, bundle.Value.Code) is { } notBundle)
        {
            return notBundle;
        }

        // A missing Components list is treated as empty and clears the recipe.
        var requested = req.Components ?? new List<DocLineComponentInput>();
        // recipe is null because this call defines the recipe itself, not a choice compared
        // against one.
        var (parts, err) = await ResolveAsync(conn, tx, companyId, id, bundle.Value.Code, requested, "components", recipe: null, ct);
        if (err is not null)
        {
            return err;
        }

        // Whole-set replace - last write wins; the unique key still guards a concurrent double-insert for one component.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE item_component SET is_deleted = true, updated_by = @UserId WHERE bundle_item_id = @Id AND NOT is_deleted",
            new { Id = id, UserId = userId }, tx, cancellationToken: ct));
        var lineNo = 0;
        // parts is non-null whenever ResolveAsync returned no error.
        foreach (var p in parts!)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO item_component (company_id, bundle_item_id, line_no, component_item_id, qty, uom_id, factor, print_on_invoice, updated_by)
                VALUES (@CompanyId, @Bundle, @LineNo, @ItemId, @Qty, @UomId, @Factor, @Print, @UserId)
                """,
                new { CompanyId = companyId, Bundle = id, LineNo = ++lineNo, p.ItemId, p.Qty, p.UomId, p.Factor, Print = p.PrintOnInvoice, UserId = userId }, tx, cancellationToken: ct));
        }

        // The audit row is in the same transaction, so it is stored only if the recipe change
        // commits.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data) VALUES (@CompanyId, @UserId, 'item.components.changed', 'item', @Id, @Data::jsonb)",
            new
            {
                CompanyId = companyId,
                UserId = userId,
                Id = id,
                Data = JsonSerializer.Serialize(new { code = bundle.Value.Code, components = parts!.Select(p => new { p.Code, qty = p.Qty, printOnInvoice = p.PrintOnInvoice }) }),
            },
            tx,
            cancellationToken: ct));
        // The commit must come before the read-back, which opens its own connection and only sees
        // committed rows.
        await tx.CommitAsync(ct);

        // The response is re-read from the database, so it shows stored values (rounded qty,
        // resolved unit codes) rather than the request.
        return await GetRecipeAsync(id, db, scope, ct);
    }

    /// <summary>
    /// Filled by Dapper from the SELECT aliases in ResolveAsync; property names must match those
    /// aliases.
    /// </summary>
    private sealed class PartItemRow
    {
        public string Code { get; set; } = "";
        public Guid Id { get; set; }
        public string ItemType { get; set; } = "";
        public Guid BaseUomId { get; set; }
        public string BaseUomCode { get; set; } = "";
        public bool TrackSerial { get; set; }
    }
    private sealed class RecipeRow
    {
        public Guid ItemId { get; set; }
        public string Code { get; set; } = "";
        public decimal Qty { get; set; }
        public Guid UomId { get; set; }
        public decimal Factor { get; set; }
        public bool PrintOnInvoice { get; set; }
    }
    /// <summary>
    /// Shared by the document-line and recipe queries; ItemName and Uom may be null from the LEFT
    /// JOINs and nullable item name.
    /// </summary>
    private sealed class LineComponentRow
    {
        public Guid LineId { get; set; }
        public string ItemCode { get; set; } = "";
        public string? ItemName { get; set; }
        public decimal Qty { get; set; }
        public string? Uom { get; set; }
        public bool PrintOnInvoice { get; set; }
        public bool IsDefault { get; set; }
    }
}
