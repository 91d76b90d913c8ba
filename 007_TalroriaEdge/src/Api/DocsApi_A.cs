using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Copies the open lines of a source document into a fresh draft child. The caller owns the
    /// transaction + commit. When the source has no open lines left (every qty already consumed),
    /// an empty id and a validation error are returned.
    /// </summary>
    internal static async Task<(Guid NewId, int CopiedLines, IResult? Error)> ConvertCoreAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        Guid sourceId, string sourceType, string to, Guid? assetId, CancellationToken ct,
        IReadOnlyDictionary<Guid, decimal>? picks = null)
    {
        // The insert copies the source's header totals unchanged. They reflect the whole source,
        // and the later steps rescale only the discounts.
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id,
   currency, fx_rate, price_list_id, salesman_id, payment_terms_days, subtotal,
   doc_discount, taxable, vat_total, rounding, grand_total, notes, ref_doc_id,
   lpo_no, lpo_date, location, manual_ref, extra, updated_by, garage_vehicle_id, garage_job_id)
SELECT company_id, branch_id, @ToType, @DocNo, talroria_local_today(), 'DRAFT', party_id, warehouse_id,
       currency, fx_rate, price_list_id, salesman_id, payment_terms_days, subtotal,
       doc_discount, taxable, vat_total, rounding, grand_total, notes, @SourceId,
       lpo_no, lpo_date, location, manual_ref, extra, @UserId, COALESCE(@AssetId::uuid, garage_vehicle_id),
       -- Talroria Garage (TASK-1005b): a job proforma converted to an invoice stays the job's (the guard and the
       -- job centre need the link); every other target, and every other source, carries none.
       CASE WHEN @ToType IN ('SI', 'PFI') THEN garage_job_id END
FROM doc WHERE id = @SourceId AND company_id = @CompanyId
RETURNING id
""", new
        {
            ToType = to,
            DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"),
            SourceId = sourceId,
            UserId = userId,
            AssetId = assetId,
            CompanyId = companyId,
        }, tx, cancellationToken: ct));

        // A null picks means copy every open line. An empty dictionary still sets HasPicks, so no
        // line matches and nothing is copied.
        var hasPicks = picks != null;
        var pickIds = picks?.Keys.ToArray() ?? [];
        var pickQtys = picks?.Values.ToArray() ?? [];

        // Lines are scaled by copy_qty/qty, rounded to 2 places. Example: qty 10, line_total
        // 250.00, copy_qty 4 gives 100.00. Zero-qty source lines yield 0 rather than dividing by
        // zero, and lines with copy_qty 0 are skipped.
        var copiedLines = await conn.ExecuteAsync(new CommandDefinition("""
WITH pick AS (
    SELECT p.id, p.qty FROM unnest(@PickIds::uuid[], @PickQtys::numeric[]) AS p(id, qty)
),
open_lines AS (
    SELECT l.*,
           CASE
               WHEN @HasPicks THEN LEAST(pk.qty, GREATEST(l.qty - l.consumed_qty, 0))
               WHEN @UseOpenBalance THEN GREATEST(l.qty - l.consumed_qty, 0)
               ELSE l.qty
           END AS copy_qty
    FROM doc_line l
    LEFT JOIN pick pk ON pk.id = l.id
    WHERE l.doc_id = @SourceId AND NOT l.is_deleted AND (NOT @HasPicks OR pk.id IS NOT NULL)
)
INSERT INTO doc_line
  (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt,
   tax_code_id, vat_amt, line_total, warehouse_id, rack_id, batch_no, expiry_date,
   serial_nos, ref_line_id, extra, updated_by)
SELECT @NewId, row_number() OVER (ORDER BY line_no), item_id, description, copy_qty,
       uom_id, factor, rate, disc_pct,
       CASE WHEN qty = 0 THEN 0 ELSE round(disc_amt * copy_qty / qty, 2) END,
       tax_code_id,
       CASE WHEN qty = 0 THEN 0 ELSE round(vat_amt * copy_qty / qty, 2) END,
       CASE WHEN qty = 0 THEN 0 ELSE round(line_total * copy_qty / qty, 2) END,
       warehouse_id, rack_id, batch_no, expiry_date, serial_nos,
       CASE WHEN @SourceType = 'PFI' THEN ref_line_id ELSE id END,
       extra, @UserId
FROM open_lines
WHERE copy_qty > 0
ORDER BY line_no
""", new
        {
            NewId = newId,
            SourceId = sourceId,
            SourceType = sourceType,
            UseOpenBalance = sourceType != "PFI",
            UserId = userId,
            HasPicks = hasPicks,
            PickIds = pickIds,
            PickQtys = pickQtys,
        }, tx, cancellationToken: ct));

        // Nothing was copied, but the header row is already inserted. It relies on the caller not
        // committing the transaction.
        if (copiedLines == 0)
            return (Guid.Empty, 0, ApiErrors.Validation(sourceType + " has no open lines to convert."));

        // Header discounts are scaled to the share of the source's value that was copied.
        var discountError = await ScaleConvertedDiscountsAsync(conn, tx, sourceId, newId, to, ct);
        // The discount error comes after the draft and its lines exist, so a rollback by the
        // caller must discard them.
        if (discountError != null)
            return (Guid.Empty, 0, discountError);

        // Only an invoice target gets advances prefilled, and only after discounts are final.
        if (to == "SI")
            await Garage.GarageJobConvert.PrefillAdvancesAsync(conn, tx, companyId, newId, ct);

        // Targets that carry a driver get the job's driver copied across.
        if (Garage.GarageDriver.DocTypes.Contains(to, StringComparer.Ordinal))
            await Garage.GarageDriver.CopyJobDriverToDocAsync(conn, tx, companyId, newId, ct);

        return (newId, copiedLines, null);
    }

    /// <summary>Gross value (SUM qty*rate - discount amt, before the header discount) of one document's own lines.</summary>
    private static Task<decimal> LineValueAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct) => conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
        """
SELECT COALESCE(SUM(qty * rate - round(qty * rate * disc_pct / 100, 4) - disc_amt), 0)
FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted
""", new { DocId = docId }, tx, cancellationToken: ct));

    /// <summary>A document's payable grand total, recomputed from its lines with any after-tax discount included.</summary>
    internal static Task<decimal> PayableTotalAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, int decimals, CancellationToken ct)
        => DocPayableAsync(conn, tx, docId, decimals, true, ct);

    /// <summary>A document's gross before any after-tax discount, recomputed from its lines.</summary>
    private static async Task<decimal> GrossBeforeAfterTaxAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, int decimals, CancellationToken ct)
        => await DocPayableAsync(conn, tx, docId, decimals, false, ct);

    /// <summary>
    /// Recomputes a document's totals from its stored lines and header discount. Returns the grand total
    /// when the after-tax discount is included, otherwise the gross before it.
    /// </summary>
    private static async Task<decimal> DocPayableAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, int decimals, bool includeAfterTax, CancellationToken ct)
    {
        var rows = (await conn.QueryAsync<GrossLineRow>(new CommandDefinition(
            """
SELECT l.qty AS Qty, l.rate AS Rate, l.disc_pct AS DiscPct, l.disc_amt AS DiscAmt,
       COALESCE(t.rate, 0) AS TaxRate, COALESCE(upper(t.kind) = 'RCM', false) AS IsRcm
FROM doc_line l LEFT JOIN tax_code t ON t.id = l.tax_code_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted
ORDER BY l.line_no, l.id
""", new { DocId = docId }, tx, cancellationToken: ct))).AsList();
        if (rows.Count == 0) return 0;

        // QuerySingleAsync throws if the document row is missing. The line check above returns 0
        // only when there are no live lines.
        var header = await conn.QuerySingleAsync<(decimal Disc, string? Extra)>(new CommandDefinition(
            "SELECT doc_discount AS Disc, extra::text AS Extra FROM doc WHERE id = @DocId", new { DocId = docId },
            tx, cancellationToken: ct));

        // The percentage discount is rounded to 4 places here, matching LineValueAsync. Example: 3
        // × 33.33 at 10% gives 99.99 - 9.999 = 89.991 before disc_amt.
        var afterNet = rows.Select(r => { var g = r.Qty * r.Rate; return g - r.DiscAmt - MoneyMath.Round4(g * r.DiscPct / 100m); }).ToArray();
        // Reverse-charge lines carry no VAT in the payable, so their rate is treated as 0.
        var taxRates = rows.Select(r => r.IsRcm ? 0m : r.TaxRate).ToArray();
        var afterTax = includeAfterTax ? MoneyMath.Round(DocDiscountMath.AfterTaxFromExtra(header.Extra), decimals) : 0m;
        var calc = DocDiscountMath.Apply(afterNet, taxRates, header.Disc, afterTax, decimals);
        return includeAfterTax ? calc.GrandTotal : calc.PreGross;
    }

    /// <summary>
    /// Proportional carry-overs of the header discounts from the source onto a converted draft.
    /// - Document-level discount (doc_discount) carries only where DocDiscountMath.Carries allows it;
    ///   anywhere else it is set to zero, with the rounding and the discount extras cleared.
    /// - discountAfterTax is scaled by the copied share of the source's gross before it.
    /// </summary>
    private static async Task<IResult?> ScaleConvertedDiscountsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid sourceId, Guid newId, string to, CancellationToken ct)
    {
        // Reads the draft's values, which were copied from the source, so Before and After equal
        // the source's header discounts. A blank discountAfterTax counts as 0, and a missing
        // currency defaults to 2 decimals.
        var row = await conn.QuerySingleAsync<ConvertDiscountRow>(new CommandDefinition(
            """
SELECT d.doc_discount AS Before, COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric AS After,
       COALESCE(c.decimals, 2)::int AS Decimals
FROM doc d LEFT JOIN currency c ON c.code = d.currency AND NOT c.is_deleted
WHERE d.id = @Id
""", new { Id = newId }, tx, cancellationToken: ct));

        // With no header discount there is nothing to scale or reject, so even JC/AWV targets
        // pass.
        if (row.Before == 0 && row.After == 0)
            return null; // nothing to proportion

        // A job card or additional work voucher is priced line by line, so a whole-document discount is refused.
        if (to is "JC" or "AWV")
            return Garage.GarageErrors.Validation("GARAGE_DOC_DISCOUNT", "This document has a discount on the whole document, and a job card is priced line by line. Put the discount on the lines, then make the job card.");

        if (!DocDiscountMath.Carries(to))
        {
            // Targets that don't carry header discounts drop the amount, the percentages and the
            // rounding, since the rounding belonged to the discounted total.
            await conn.ExecuteAsync(new CommandDefinition(
                """
UPDATE doc SET doc_discount = 0, rounding = 0,
               extra = extra - 'discountAfterTax' - 'discountAfterTaxPct' - 'discountBeforeTaxPct'
WHERE id = @Id
""", new { Id = newId }, tx, cancellationToken: ct));
            return null;
        }

        // An after-tax discount is rescaled below, so the copied rounding is cleared.
        if (row.After != 0)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET rounding = 0 WHERE id = @Id", new { Id = newId }, tx, cancellationToken: ct));

        // Scale each discount independently by the copied-to-source value ratio.
        var sourceValue = await LineValueAsync(conn, tx, sourceId, ct);
        // This runs after the lines are inserted, so it measures the copied share. Example: source
        // 1000, copy 400, discount 50 gives 20.
        var newValue = await LineValueAsync(conn, tx, newId, ct);

        // Each discount is scaled only when it changes, which avoids needless writes when
        // everything was copied.
        var scaledBefore = DocDiscountMath.ScaleForPartial(row.Before, newValue, sourceValue, row.Decimals);
        if (scaledBefore != row.Before)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET doc_discount = @Before WHERE id = @Id",
                new { Id = newId, Before = scaledBefore }, tx, cancellationToken: ct));

        var scaledAfter = row.After;
        if (scaledAfter != 0)
        {
            // The after-tax discount is scaled on gross including tax and the scaled before-tax
            // discount, so it is computed after doc_discount is updated.
            var sourceGross = await GrossBeforeAfterTaxAsync(conn, tx, sourceId, row.Decimals, ct);
            var newGross = await GrossBeforeAfterTaxAsync(conn, tx, newId, row.Decimals, ct);
            scaledAfter = DocDiscountMath.ScaleForPartial(row.After, newGross, sourceGross, row.Decimals);
        }
        // When the scaled value rounds to 0, the key and its percentage are removed rather than
        // storing a zero.
        if (scaledAfter != row.After)
            await conn.ExecuteAsync(new CommandDefinition(
                """
UPDATE doc SET extra = CASE WHEN @After = 0 THEN extra - 'discountAfterTax' - 'discountAfterTaxPct'
                            ELSE jsonb_set(extra, '{discountAfterTax}', to_jsonb(@After::numeric)) END
WHERE id = @Id
""", new { Id = newId, After = scaledAfter }, tx, cancellationToken: ct));
        return null;
    }

    internal static IResult? RequireDocPermission(Talroria.Edge.Security.TalroriaUser? user, string docType, string action)
    {
        var key = Talroria.Edge.Security.PermissionCatalog.DocPermission(docType, action);
        // A null user is refused here. Callers that should let an anonymous user through must
        // check before calling.
        return user is null || !user.Has(key)
            ? Results.Json(new Talroria.Contracts.ApiError("FORBIDDEN", $"Missing permission {key}."), statusCode: 403)
            : null;
    }

    // Service-order documents need extra permissions: a direct additional work voucher, and price writes.
    private static IResult? RequireGarageAddOns(Talroria.Edge.Security.TalroriaUser? actor, string docType, bool pricesWrite, bool extraDirect = true)
    {
        if (!ServiceOrderDocTypes.Contains(docType)) return null;
        // Direct AWV entry can be waived by passing extraDirect false. A null actor fails both
        // checks.
        if (extraDirect && docType == "AWV" && actor?.Has("garage.extra.direct") != true)
            return Results.Json(new Talroria.Contracts.ApiError("FORBIDDEN", "Missing permission garage.extra.direct."), statusCode: 403);
        if (pricesWrite && !Garage.GarageAccess.CanSeePrices(actor))
            return Results.Json(new Talroria.Contracts.ApiError("FORBIDDEN", "Missing permission garage.prices.view."), statusCode: 403);
        return null;
    }

    // A submit that links a service order or a vehicle, or asks for a quick invoice, needs the Garage feature.
    private static IResult? GarageLinkGate(Talroria.Contracts.DocSubmitRequest req, Talroria.Contracts.IEntitlements ent)
        => req.ServiceOrderId != null || req.AssetId != null || req.QuickInvoice == true
            ? ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Garage)
            : null;

    private static IResult? RequireDocAccess(Talroria.Edge.Security.TalroriaUser? user, string docType, string action, Guid? branchId)
    {
        // A null user skips the permission check, and RequireBranchAccess also lets null through,
        // so this returns null for a null user.
        if (user is not null)
        {
            var denied = RequireDocPermission(user, docType, action);
            if (denied is not null) return denied;
        }

        return RequireBranchAccess(user, branchId);
    }

    internal static IResult? RequireBranchAccess(Talroria.Edge.Security.TalroriaUser? user, Guid? branchId)
    {
        if (user is null || user.EffectiveAllBranches) return null;
        // A restricted user is denied when the document has no branch.
        if (branchId is { } bid && user.CanUseBranch(bid)) return null;

        return Results.Json(new Talroria.Contracts.ApiError("PERMISSION_DENIED", "This user is not assigned to the document branch."), statusCode: 403);
    }

    private static bool BranchRestricted(Talroria.Edge.Security.TalroriaUser? user)
        => user is not null && !user.EffectiveAllBranches;

    /// <summary>
    /// This is empty when unrestricted. It pairs with BranchScopeSql, which adds no filter in that
    /// case, so the empty array is never used to filter.
    /// </summary>
    private static Guid[] AllowedBranchIds(Talroria.Edge.Security.TalroriaUser? user)
        => BranchRestricted(user) ? user!.AllowedBranchIds.ToArray() : [];

    /// <summary>
    /// The alias is concatenated into SQL, while the branch ids stay a parameter.
    /// </summary>
    private static string BranchScopeSql(string alias, Talroria.Edge.Security.TalroriaUser? user)
        => BranchRestricted(user) ? "\n  AND " + alias + ".branch_id = ANY(@AllowedBranchIds)" : "";

    private static bool DocTypeRestricted(Talroria.Edge.Security.TalroriaUser? user)
        => user is not null && !user.IsAdmin;

    /// <summary>
    /// Non-admins see only types they hold view permission for. Admins and null users get every
    /// candidate, duplicates included.
    /// </summary>
    private static string[] VisibleDocTypes(Talroria.Edge.Security.TalroriaUser? user, IEnumerable<string>? candidates = null)
    {
        var types = candidates ?? KnownDocTypes;
        return DocTypeRestricted(user)
            ? types.Where(t => user!.Has(Talroria.Edge.Security.PermissionCatalog.DocPermission(t, "view"))).Distinct(StringComparer.Ordinal).ToArray()
            : types.ToArray();
    }

    private static async Task<string> DraftDocNoAsync(NpgsqlDataSource db, Guid docId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // This uses its own connection without a transaction, so it sees only committed rows. A
        // missing document gives "".
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT doc_no FROM doc WHERE id = @DocId", new { DocId = docId }, cancellationToken: ct)) ?? "";
    }

    // Source links are fixed once a document is submitted: the sources its lines reference must match
    // the recorded links exactly.
    private static async Task<IResult?> RejectSourceRepointAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, Talroria.Contracts.DocSubmitRequest req, CancellationToken ct)
    {
        var current = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT source_doc_id FROM doc_source_link WHERE doc_id = @DocId AND NOT is_deleted ORDER BY source_doc_id",
            new { DocId = docId }, tx, cancellationToken: ct))).ToHashSet();

        // Only lines that still reference a source count. A submit with no lines or no references
        // means no sources, which fails if links are recorded.
        var lineIds = (req.Lines ?? []).Select(l => l.RefLineId).Where(id => id != null).Select(id => id!.Value).Distinct().ToArray();
        var incoming = lineIds.Length == 0
            ? new HashSet<Guid>()
            : (await conn.QueryAsync<Guid>(new CommandDefinition("""
SELECT DISTINCT d.id
FROM doc_line l
JOIN doc d ON d.id = l.doc_id AND d.company_id = @CompanyId AND NOT d.is_deleted
WHERE l.id = ANY(@LineIds) AND NOT l.is_deleted
ORDER BY d.id
""", new { CompanyId = companyId, LineIds = lineIds }, tx, cancellationToken: ct))).ToHashSet();

        // Order and duplicates don't matter, only the exact set. Extra or dropped sources are both
        // rejected.
        if (current.SetEquals(incoming)) return null;
        var docNo = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT doc_no FROM doc WHERE id = @DocId AND company_id = @CompanyId",
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct)) ?? docId.ToString();
        return ApiErrors.Validation(docNo + ": source document links are immutable after submit. Cancel and recreate the document to change Create Against.");
    }

    /// <summary>
    /// "DRAFT" becomes "Draft". An empty status is returned as is so the index never goes out of
    /// range.
    /// </summary>
    private static string TitleStatus(string status)
        => status.Length == 0 ? status : char.ToUpperInvariant(status[0]) + status[1..].ToLowerInvariant();

    private static string DocNoun(string docType) => docType switch
    {
        "SQ" => "quote",
        "SO" or "PO" => "order",
        "DN" => "delivery note",
        "GRN" => "GRN",
        "SI" or "PI" => "invoice",
        "SR" or "PR" => "return",
        "RV" or "PV" => "payment",
        "JC" => "job card",
        "AWV" => "additional work voucher",
        _ => "child document",
    };
}
