/*
 * Business document rules on the server side. Request gates check reserved journal sources,
 * document permissions, garage add-ons and branch access, and each returns null to let the request
 * through or a ready 403 or validation result. The shared read clause adds a branch filter and a
 * read-scope filter. Per-line checks enforce item discount caps and price floors, price-override
 * and discount-cap rights, and the role's field policy loaded from the company setting. Conversion
 * and draft building scale, clear or refuse document discounts. The database steps take the
 * caller's connection and transaction, so their writes commit or roll back with the caller's work.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Generic document API layer, driven by the Document Type.</summary>
internal static partial class DocsApi
{
    /// <summary>Carries the document-level discounts onto a converted document, scaled to the
    /// part of the source it takes over: the same scaling a partial clone uses. A job card or
    /// additional work voucher refuses a whole-document discount; a target type the discount
    /// rule does not carry clears them instead.</summary>
    private static async Task<IResult?> ScaleConvertedDiscountsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid sourceId, Guid newId, string to, CancellationToken ct)
    {
        // Reads the converted document, not the source. A missing or empty discountAfterTax key
        // reads as 0. A missing or deleted currency falls back to 2 decimals through the LEFT
        // JOIN.
        const string sql = @"SELECT d.doc_discount AS Before, COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric AS After,
       COALESCE(c.decimals, 2)::int AS Decimals
FROM doc d LEFT JOIN currency c ON c.code = d.currency AND NOT c.is_deleted
WHERE d.id = @Id";
        // Dapper's QuerySingleAsync throws unless exactly one row comes back, so newId must
        // already exist inside this transaction.
        var row = await conn.QuerySingleAsync<ConvertDiscountRow>(
            new CommandDefinition(sql, new { Id = newId }, tx, cancellationToken: ct));
        // With no discount on either basis there is nothing to carry or clear, and null tells the
        // caller to go on.
        if (row.Before == 0 && row.After == 0) return null;

        // This refusal runs before the Carries check, so a job card or additional work voucher
        // with any document discount always gets a validation error and is never silently cleared.
        if (to is "JC" or "AWV")
        {
            // A job card is priced line by line, so a whole-document discount is refused
            // rather than moved: the amount goes on the lines before the job card is made.
            return Talroria.Edge.Api.Garage.GarageErrors.Validation(
                "GARAGE_DOC_DISCOUNT",
                "This document has a discount on the whole document, and a job card is priced line by line. Put the discount on the lines, then make the job card.");
        }

        // One statement zeroes the before-tax amount and rounding and drops the after-tax amount
        // and both percentage keys. Null is returned so the conversion still succeeds.
        if (!DocDiscountMath.Carries(to))
        {
            // A type the discount rule does not carry starts without the source's discounts.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET doc_discount = 0, rounding = 0,\r\n               extra = extra - 'discountAfterTax' - 'discountAfterTaxPct' - 'discountBeforeTaxPct'\r\nWHERE id = @Id",
                new { Id = newId }, tx, cancellationToken: ct));
            return null;
        }
        if (row.After != 0)
        {
            // The converted document's own rounding column must not carry a second
            // adjustment on top of the traveling after-tax discount.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET rounding = 0 WHERE id = @Id",
                new { Id = newId }, tx, cancellationToken: ct));
        }

        // The source's line value is the whole, and the new document's line value is the part it
        // takes over. Both go to ScaleForPartial together with the amount already on the converted
        // document.
        var sourceValue = await LineValueAsync(conn, tx, sourceId, ct);
        var by = await LineValueAsync(conn, tx, newId, ct);
        var before = DocDiscountMath.ScaleForPartial(row.Before, by, sourceValue, row.Decimals);
        // The row is written only when scaling changed the stored amount, so an unchanged result
        // costs no update.
        if (before != row.Before)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET doc_discount = @Before WHERE id = @Id",
                new { Id = newId, Before = before }, tx, cancellationToken: ct));
        }

        if (row.After != 0)
        {
            // 'by' here is the gross BEFORE after-tax, where the converted document's own
            // rounding is already backed out above.
            var sourceGross = await GrossBeforeAfterTaxAsync(conn, tx, sourceId, row.Decimals, ct);
            // The gross is read after the rounding reset above, so it does not include the
            // converted document's own adjustment.
            decimal by2 = await GrossBeforeAfterTaxAsync(conn, tx, newId, row.Decimals, ct);
            var after = DocDiscountMath.ScaleForPartial(row.After, by2, sourceGross, row.Decimals);
            // A scaled after-tax amount of zero removes both the amount and its percentage key
            // instead of storing 0. Any other value is written with jsonb_set and leaves the
            // percentage key as it is.
            if (after != row.After)
            {
                // Reads back by the same name it is saved under.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc SET extra = CASE WHEN @After = 0 THEN extra - 'discountAfterTax' - 'discountAfterTaxPct'\r\n                            ELSE jsonb_set(extra, '{discountAfterTax}', to_jsonb(@After::numeric)) END\r\nWHERE id = @Id",
                    new { Id = newId, After = after }, tx, cancellationToken: ct));
            }
        }
        // Every path after the job-card refusal ends with null. Errors surface only as exceptions,
        // which leave the caller's transaction to roll back.
        return null;
    }

    // ---- helpers ----

    /// <summary>Source 'OPENING' and 'IMPORT' are reserved: a request that asks for such a
    /// source must come from a user holding OpeningTagPermission.</summary>
    internal static IResult? DenyReservedSource(TalroriaUser? actor, DocSubmitRequest? req)
    {
        // Upper-casing makes "opening" or "Import" match as well. A blank source becomes null,
        // fails the pattern and passes.
        var source = NullIfBlank(req?.Source)?.ToUpperInvariant();
        if (source is not ("OPENING" or "IMPORT")) return null;
        // Unlike the other gates, a null actor is refused here when a reserved source is asked
        // for.
        if (actor is not null && actor.Has(OpeningTagPermission)) return null;
        // The message names the source in lower case, so a request asking for IMPORT reads "an
        // import entry".
        return Results.Json(
            new ApiError("FORBIDDEN", $"Missing permission {OpeningTagPermission}: only users who may post opening balances can mark a journal as an {source.ToLowerInvariant()} entry."),
            statusCode: 403);
    }

    /// <summary>Endpoint filter that applies DenyReservedSource to the bound submit request
    /// before the handler runs.</summary>
    internal static async ValueTask<object?> ReservedSourceFilterAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // Takes the first bound DocSubmitRequest argument. An endpoint without one yields null,
        // which skips the check.
        var req = ctx.Arguments.OfType<DocSubmitRequest>().FirstOrDefault();
        // The user is resolved only when a source is actually supplied, so ordinary submits skip
        // the lookup.
        if (NullIfBlank(req?.Source) is not null)
        {
            var actors = ctx.HttpContext.RequestServices.GetRequiredService<IUserContextAccessor>();
            // The lookup is cancelled if the client drops the request.
            var actor = await actors.GetAsync(ctx.HttpContext.RequestAborted);
            var denied = DenyReservedSource(actor, req);
            if (denied is not null) return denied;
        }
        // A null result from the check falls through to the endpoint handler unchanged.
        return await next(ctx);
    }

    /// <summary>Per-doctype, per-action permission from the permission catalogue.</summary>
    internal static IResult? RequireDocPermission(TalroriaUser? user, string docType, string action)
    {
        // The catalogue name is used only in the refusal message. The decision itself comes from
        // CanDoc.
        var permission = PermissionCatalog.DocPermission(docType, action);
        // A null user is refused here, but RequireDocAccess calls this only for a non-null user.
        if (user is null || !user.CanDoc(docType, action))
        {
            return Results.Json(new ApiError("FORBIDDEN", "Missing permission " + permission + "."), statusCode: 403);
        }
        return null;
    }

    /// <summary>Garage add-on gates for service-order document types: a direct additional work
    /// voucher needs its own permission, and writing prices needs the garage price permission.</summary>
    internal static IResult? RequireGarageAddOns(TalroriaUser? actor, string docType, bool pricesWrite, bool extraDirect = true)
    {
        // Document types outside the service-order set pass with no garage checks.
        if (!ServiceOrderDocTypes.Contains(docType)) return null;
        // extraDirect=false lets a caller skip the additional-work-voucher check. A null actor
        // makes the comparison not true and is refused.
        if (extraDirect && docType == "AWV" && actor?.Has("garage.extra.direct") != true)
            return Results.Json(new ApiError("FORBIDDEN", "Missing permission garage.extra.direct."), statusCode: 403);
        // The price check runs only when the caller says prices are being written.
        if (pricesWrite && !GarageAccess.CanSeePrices(actor))
            return Results.Json(new ApiError("FORBIDDEN", "Missing permission garage.prices.view."), statusCode: 403);
        return null;
    }

    /// <summary>Branch visibility. A user with every branch passes everything. Anyone else may
    /// act only in a branch they can use; a null branchId is refused rather than waved
    /// through.</summary>
    internal static IResult? RequireBranchAccess(TalroriaUser? user, Guid? branchId)
    {
        // A null user or a user with every branch returns before the branch id is looked at.
        if (user is null || user.EffectiveAllBranches) return null;
        // A null branchId falls through to the refusal for a restricted user.
        if (branchId.HasValue && user.CanUseBranch(branchId.Value)) return null;
        return Results.Json(
            new ApiError("PERMISSION_DENIED", "This user is not assigned to the document branch."),
            statusCode: 403);
    }

    internal static Guid[] AllowedBranchIdsOf(TalroriaUser? user) => AllowedBranchIds(user);

    /// <summary>The doc-list SQL clause every doc-family read shares: the {alias}.branch_id ANY
    /// clause for branch-restricted users, AND the read-scope predicate once a non-admin user's
    /// read scope is narrowed. Callers append this to their existing WHERE clause.</summary>
    private static string BranchScopeSql(string alias, TalroriaUser? user) =>
        (BranchRestricted(user) ? $"\n  AND {alias}.branch_id = ANY(@AllowedBranchIds)" : "")
        // An admin is past every scope.
        + (user is not null && !user.IsAdmin && user.EffectiveScope.Read.HasAdvanced
            ? user.EffectiveScope.Read.DocSql(alias)
            : "");

    /// <summary>Filters an ordered candidate set down to the types the caller may view.
    /// Unrestricted callers get the candidates back unchanged and in order.</summary>
    private static string[] VisibleDocTypes(TalroriaUser? user, IEnumerable<string>? candidates = null)
    {
        // With no candidates given, the full KnownDocTypes set is filtered.
        var candidateTypes = candidates ?? KnownDocTypes;
        // Admins and null users get the candidates as given, duplicates included. Only restricted
        // callers are de-duplicated below.
        if (!DocTypeRestricted(user)) return candidateTypes.ToArray();
        return candidateTypes
            .Where(t => user!.CanDoc(t, "view"))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>A create-against link is immutable after submit: the stored source document set
    /// must equal the set the submitted lines' refLineIds resolve to. A user changes a source by
    /// cancelling and recreating the document.</summary>
    private static async Task<IResult?> RejectSourceRepointAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, DocSubmitRequest req, CancellationToken ct)
    {
        // Only non-deleted links count as the stored source set.
        var current = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT source_doc_id\r\nFROM doc_source_link\r\nWHERE doc_id = @DocId AND NOT is_deleted\r\nORDER BY source_doc_id",
            new { DocId = docId }, tx, cancellationToken: ct))).ToHashSet();
        // A null line list counts as no lines, and repeated refLineIds collapse to one.
        var sourceLineIds = (req.Lines ?? [])
            .Select(l => l.RefLineId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToArray();
        // Lines that are deleted, or that belong to another company's or a deleted document,
        // resolve to nothing. A document with no stored links and no ref lines therefore passes.
        var next = sourceLineIds.Length == 0
            ? new HashSet<Guid>()
            : (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT DISTINCT d.id\r\nFROM doc_line l\r\nJOIN doc d ON d.id = l.doc_id AND d.company_id = @CompanyId AND NOT d.is_deleted\r\nWHERE l.id = ANY(@LineIds) AND NOT l.is_deleted\r\nORDER BY d.id",
                new { CompanyId = companyId, LineIds = sourceLineIds }, tx, cancellationToken: ct))).ToHashSet();
        // Set equality ignores order and repeats. Stored {A} against submitted lines resolving to
        // {A, B} is refused.
        if (current.SetEquals(next)) return null;

        var docNo = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT doc_no FROM doc WHERE id = @DocId AND company_id = @CompanyId",
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // The message falls back to the document id when no number is found for this company.
        return ApiErrors.Validation((docNo ?? docId.ToString()) + ": source document links are immutable after submit. Cancel and recreate the document to change Create Against.");
    }

    private static string TitleStatus(string status)
    {
        // An empty status is returned as is, which keeps status[0] from failing. For example,
        // "DRAFT" becomes "Draft".
        if (status.Length == 0) return status;
        return char.ToUpperInvariant(status[0]) + status[1..].ToLowerInvariant();
    }

    /// <summary>Per-item discount-cap and price-floor check, shared by doc create and
    /// doc edit. A breach is refused unless the actor may exceed it for this doc type.
    /// The cost is the item's last average cost where one is set, else its standard cost.</summary>
    private static IResult? EnforceItemLimits(
        TalroriaUser? actor,
        string docType,
        ItemRow item,
        decimal rate,
        decimal discPct,
        decimal factor,
        decimal fxRate)
    {
        // Without an actor no item limit is checked.
        if (actor is null) return null;

        var label = $"{item.Code} - {item.Name}";

        // The discount cap is checked first, so a line breaking both limits reports the discount
        // breach.
        var discountBreach = Talroria.Edge.Domain.ItemLimits.DiscountBreach(label, item.MaxDiscountPct, discPct);
        if (discountBreach is not null && !actor.MayExceedItemDiscount(docType))
            return ApiErrors.Forbidden(discountBreach);

        // A LastAvgCost of null or 0 falls back to StandardCost. An average cost of 7.5 is used
        // even when the standard cost is 9.
        var priceBreach = Talroria.Edge.Domain.ItemLimits.PriceBreach(
            label, rate, discPct, factor, fxRate,
            item.LastAvgCost is > 0m ? item.LastAvgCost.Value : item.StandardCost,
            item.MinMarginPct, item.MinSellingPrice);
        // The price floor is waived only by the price-override right, which is separate from the
        // discount-exceed right above.
        if (priceBreach is not null && !actor.CanOverridePrice(docType))
            return ApiErrors.Forbidden(priceBreach);

        return null;
    }

    /// <summary>Rate / discount / UOM / tax / description / warehouse / serial / return
    /// protections on one submitted document line: the actor's price-override and
    /// discount-cap rights, then the role's field policy for the document type. The UI
    /// disables those fields; this is the server-side backstop.</summary>
    private static IResult? EnforceLineFieldPolicy(
        TalroriaUser? actor,
        LineFieldPolicy fieldPolicy,
        int lineNo,
        DocSubmitLine submitted,
        ItemRow item,
        decimal defaultRate,
        decimal discPct,
        bool salesSide,
        string docType)
    {
        // Rate protection follows PRIVILEGE, not the role's field-policy alone: a user whose
        // role field policy leaves rate editable still needs the price-override right.
        if (actor is not null && !actor.CanOverridePrice(docType)
            && submitted.Rate is { } askedRate
            && Math.Abs(MoneyMath.Round4(askedRate) - MoneyMath.Round4(defaultRate)) > 0.0001m)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].rate cannot be changed by this user.");
        }
        // A null cap means no limit. A discount equal to the cap is allowed, and only a strictly
        // larger one is refused.
        if (actor?.DiscountCapFor(docType) is { } cap && discPct > cap)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].discPct {discPct:0.####} exceeds this user's maximum discount {cap:0.####}.");
        }
        // Either blocked field protects the rate. This applies even to a user who holds the
        // price-override right.
        if (fieldPolicy.Blocks("rate") || fieldPolicy.Blocks("directTotal"))
        {
            if (submitted.Rate is decimal asked
                && Math.Abs(MoneyMath.Round4(asked) - MoneyMath.Round4(defaultRate)) > 0.0001m)
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].rate is read-only for this user's role.");
            }
        }
        // Sending a zero discount is still accepted on a blocked field. Only a non-zero percentage
        // is refused.
        if (fieldPolicy.Blocks("disc") &&
            submitted.DiscPct is decimal askedDisc && askedDisc != 0)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].discPct is read-only for this user's role.");
        }
        if (fieldPolicy.Blocks("tax"))
        {
            // A blank or missing tax code passes. A code is accepted when it matches the item's
            // VatCode ignoring case.
            var askedTax = NormalizeCodeOrNull(submitted.TaxCode);
            if (askedTax is { } ta && !string.Equals(ta, item.VatCode,
                    StringComparison.OrdinalIgnoreCase))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].taxCode is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("unit"))
        {
            var asked = NormalizeCodeOrNull(submitted.UomCode);
            // The allowed unit is the item's sales or purchase unit by side, falling back to its
            // base unit.
            if (asked is not null && !string.Equals(asked, DefaultUomCode(item, salesSide), StringComparison.OrdinalIgnoreCase))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].uomCode is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("desc"))
        {
            var asked = NullIfBlank(submitted.Description);
            // The description must match the item name exactly, case included. "Bolt" against
            // "bolt" is refused.
            if (asked is not null && !string.Equals(asked, item.Name, StringComparison.Ordinal))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].description is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("loc"))
        {
            // Any non-blank warehouse or rack is refused, even one matching a default.
            if (!string.IsNullOrWhiteSpace(submitted.WarehouseCode) || !string.IsNullOrWhiteSpace(submitted.RackCode))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].warehouseCode/rackCode is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("serials"))
        {
            var askedSerials = submitted.SerialNos;
            // An empty serial list is treated like no serials and passes.
            if (askedSerials is not null && askedSerials.Count > 0)
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].serialNos is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("return"))
        {
            // Either a reason code or an action on its own is enough to refuse.
            if (!string.IsNullOrWhiteSpace(submitted.ReturnReasonCode) || !string.IsNullOrWhiteSpace(submitted.ReturnAction))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].return reason/action is read-only for this user's role.");
            }
        }
        return null;
    }

    private static string DefaultUomCode(ItemRow item, bool salesSide)
    {
        // When the side-specific unit is null, the base unit is the default.
        return salesSide
            ? item.SalesUomCode ?? item.BaseUomCode
            : item.PurchaseUomCode ?? item.BaseUomCode;
    }

    /// <summary>Loads the company's security policy setting and builds the line field policy
    /// for the actor's roles on this document type. No actor, no setting or unreadable JSON
    /// means no restriction.</summary>
    private static async Task<LineFieldPolicy> LoadLineFieldPolicyAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string docType,
        bool purchaseSide,
        TalroriaUser? actor,
        CancellationToken ct)
    {
        // Without an actor no setting is read, and the empty policy allows every field.
        if (actor is null) return LineFieldPolicy.Empty;

        // Only the most recently updated non-deleted security.policy row for the company is used.
        var json =
            await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT value::text\r\nFROM app_setting\r\nWHERE company_id = @CompanyId\r\n  AND key = @Key\r\n  AND NOT is_deleted\r\nORDER BY updated_at DESC\r\nLIMIT 1",
                new { CompanyId = companyId, Key = "security.policy" }, tx,
                cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(json)) return LineFieldPolicy.Empty;

        try
        {
            // A JSON null deserializes to nothing and falls back to the default settings, which
            // are then normalized like a stored value.
            var policy = (JsonSerializer.Deserialize<SecurityPolicySettingsDto>(json, WebJson)
                          ?? SecurityPolicySettingsDto.Defaults).Normalized();
            // Null field policies become an empty list. The actor's roles, document type and side
            // choose which entries apply.
            return new LineFieldPolicy(policy.FieldPolicies ?? new List<SecurityFieldPolicyDto>(), actor.Roles, docType, purchaseSide);
        }
        catch (JsonException)
        {
            // Malformed JSON means no restriction. Other exception types are not caught here.
            return LineFieldPolicy.Empty;
        }
    }

    private static Task<(Guid DocId, IResult? Error)> BuildDocDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid userId,
        string docType,
        DocSubmitRequest req,
        CancellationToken ct,
        Guid? existingDocId = null,
        bool allowPostedUpdate = false,
        TalroriaUser? actor = null)
    {
        // Fold the legacy plain discount into the before-tax amount, so a poster that never
        // learned the newer fields keeps working.
        if (req.DocDiscount is { } legacy)
        {
            // The legacy amount is folded in only when neither new before-tax field is set. A zero
            // legacy amount on a type the rule does not carry is dropped, so it cannot trigger the
            // refusal below.
            if (req.DiscountBeforeTax is null && req.DiscountBeforeTaxPct is null
                && (legacy != 0m || DocDiscountMath.Carries(docType)))
            {
                // A global-discount type states the amount BEFORE tax, whatever the script
                // knew to say.
                req = req with { DiscountBeforeTax = legacy };
            }
        }
        // A type the discount rule does not cover takes no document-level discount on
        // either basis.
        if (!DocDiscountMath.Carries(docType) && (
            req.DiscountBeforeTax.GetValueOrDefault() != 0m || req.DiscountBeforeTaxPct.GetValueOrDefault() != 0m
            || req.DiscountAfterTax.GetValueOrDefault() != 0m || req.DiscountAfterTaxPct.GetValueOrDefault() != 0m))
        {
            // The refusal is returned with an empty id through Task.FromResult. This method never
            // awaits, and its return value is the checked build's task.
            return Task.FromResult<(Guid, IResult?)>((Guid.Empty, ApiErrors.Validation(
                "A discount before or after tax is not accepted on a " + docType + " document.")));
        }

        // Hands the possibly rewritten request on, so the checked build sees a legacy discount as
        // DiscountBeforeTax.
        return BuildDocDraftCheckedAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
    }
}
