/*
 * Handles two actions on posted documents: adding a separately billed charge to a purchase
 * invoice, and turning one document into a new draft of a follow-on type. Both endpoints scope
 * every query to the caller's company. They check document state, feature entitlement, permissions
 * and branch access before writing anything. The charge path resolves the request into a single
 * grid row, has the posting engine post the bill, then reads back all of the invoice's charge
 * bills. Conversion runs in one transaction: it checks the garage, revision and workflow rules,
 * then ConvertCoreAsync copies the header and open lines. DocPayableAsync works out a draft's
 * totals from its lines, document discount and after-tax charge.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

/// <summary>Generic document transaction endpoints. Endpoints ask IPostingEngine for posting.</summary>
internal static partial class DocsApi
{
    /// <summary>Add a {Payer} charge bill to a submitted or amended purchase invoice.</summary>
    public static async Task<IResult> AddChargeAsync(
        Guid id, DocChargeRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        IPostingEngine posting, CancellationToken ct)
    {
        // Every later query filters on companyId, so a document from another company looks exactly
        // like a missing one.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The row comes back as a nullable tuple, so no match gives null rather than a default
        // tuple; Source is the 'source' key read from the extra JSON column.
        var found = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId, string? Source)?>(
            new CommandDefinition("SELECT doc_type AS Type, status AS Status, branch_id AS BranchId, extra->>'source' AS Source FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (found is not { } doc) return ApiErrors.NotFound($"Document {id} not found.");
        // Only type "PI" passes; the message is returned before any permission check runs.
        if (doc.Type != "PI") return ApiErrors.Validation("a charge can be added to a purchase invoice only.");
        // Only posted invoices take charges here; a draft keeps its charges on its own grid.
        if (doc.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation("doc is " + doc.Status + "; add the charge on the draft's charges grid instead.");
        // Bills never carry charges of their own — the parent carries them all.
        if (doc.Source == "CHARGE_BILL")
            return ApiErrors.Validation("a charge bill cannot carry charges of its own; add the charge to the purchase invoice.");

        // Refusals are checked in order: feature entitlement, then the "submit" right on the
        // document type, then the branch. Each helper returns an IResult to send back, or null to
        // continue.
        if (ApiErrors.FeatureGate(ent, FeatureFor(doc.Type)) is { } gate) return gate;
        if (RequireDocPermission(actor, doc.Type, "submit") is { } deny) return deny;
        if (RequireBranchAccess(actor, doc.BranchId) is { } branchDeny) return branchDeny;

        // A blank payer defaults to OTHER, and any other value is trimmed and upper-cased, so "
        // cash " becomes "CASH".
        var payer = string.IsNullOrWhiteSpace(req.Payer) ? "OTHER" : req.Payer.Trim().ToUpperInvariant();
        if (payer == "SAME")
            return ApiErrors.Validation("a charge billed on the invoice itself is changed by amending the invoice; here pick OTHER (another supplier's bill) or CASH (paid by us).");

        // Validate the payer + resolve the grid-shaped row.
        var row = req with
        {
            Payer = payer,
            // A fresh key per add — two charges of the same kind need distinct keys.
            Key = ("L" + Guid.NewGuid().ToString("N"))[..9],
        };

        // The request gets a fresh key ("L" plus the first eight hex digits of a new Guid, nine
        // characters in all) and is sent as a one-row submit for type "PI" with no transaction.
        // The posting engine then receives resolved.Stored as a JSON string.
        var (resolved, resolveError) = await DocCharges.ResolveAsync(conn, null, companyId, userId, "PI",
            new DocSubmitRequest(ChargeLines: [row]), existingDocId: null, ct);
        // A resolve error stops the request before the posting engine is called, so nothing is
        // posted.
        if (resolveError is { } err) return err;

        // The engine posts the charge bills against the invoice.
        await posting.AddChargeBillsAsync(id, userId, resolved.Stored!.ToJsonString(), ct);

        // Reads back every posted, undeleted charge bill whose extra parentDocId matches this
        // invoice, ordered by date then number. The id is passed as a string because the JSON
        // value is compared as text. The response therefore lists all of the invoice's bills, not
        // only the one just added.
        var bills = (await conn.QueryAsync<DocChargeBillDto>(new CommandDefinition(
            """
            SELECT b.extra->>'chargeKey' AS Key, b.id AS DocId, b.doc_no AS DocNo, b.status AS Status, b.doc_date::text AS Date,
                   p.code AS SupplierCode, p.name AS SupplierName, b.extra->>'supplierInvoiceNo' AS SupplierInvoiceNo,
                   b.grand_total AS Gross, b.currency AS Currency
            FROM doc b LEFT JOIN party p ON p.id = b.party_id
            WHERE b.company_id = @CompanyId AND b.doc_type = 'PI' AND NOT b.is_deleted AND b.status IN ('SUBMITTED', 'AMENDED')
              AND b.extra->>'source' = 'CHARGE_BILL' AND b.extra->>'parentDocId' = @Id
            ORDER BY b.doc_date, b.doc_no
            """,
            new { CompanyId = companyId, Id = id.ToString() }, cancellationToken: ct))).AsList();
        // Each DTO carries its chargeKey, so the caller can find the new bill by the key generated
        // above.
        return Results.Ok(bills);
    }

    /// <summary>POST /api/v1/docs/{id}/convert — create a draft of <c>to</c> pre-filled from this document.</summary>
    public static async Task<IResult> ConvertAsync(
        Guid id, DocConvertRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, CancellationToken ct)
    {
        // The target type is trimmed and upper-cased before use, so " si " becomes "SI". The
        // feature gate for the target runs before any database work.
        var to = req.To?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(to)) return ApiErrors.Validation("to is required.");
        if (ApiErrors.FeatureGate(ent, FeatureFor(to)) is { } gate) return gate;

        // The company and user are read before the connection opens and are used in every query
        // and written as updated_by.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Every check and write below shares this transaction. Any early return leaves it
        // uncommitted, and disposing it rolls back, so a refused conversion leaves no partial
        // draft.
        await using var tx = await conn.BeginTransactionAsync(ct);

        var src = await conn.QuerySingleOrDefaultAsync<SourceRow>(new CommandDefinition(
            "SELECT doc_type AS DocType, status AS Status, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // A missing, deleted or other-company document gives the same not-found result.
        if (src is null) return ApiErrors.NotFound($"Document {id} not found.");
        // Job cards and AWV documents are refused here with a garage-specific code, before the
        // conversion map is even consulted.
        if (src.DocType is "JC" or "AWV")
            return GarageErrors.Validation("GARAGE_USE_JOB_CONVERT",
                "A job card is invoiced with Create invoice on the job's billing screen, so that only approved work is billed.");
        // The allowed targets come from ConvertMap and are matched with ordinal comparison on the
        // upper-cased type. A source type with no entry in the map is refused as well.
        if (!ConvertMap.TryGetValue(src.DocType, out var allowed) || !allowed.Contains(to, StringComparer.Ordinal))
            return ApiErrors.Validation($"cannot convert {src.DocType} to '{to}' (supported: SQ→SO, SO→DN/SI/PFI, DN→SI, PFI→SI, SI→SR, PO→GRN/PI, GRN→PI).");
        // only posted documents convert
        if (src.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"document is {src.Status}; only posted documents can be converted.");
        // The caller needs view access to the source within its branch, and then, separately, the
        // create right on the target type.
        if (RequireDocAccess(actor, src.DocType, "view", src.BranchId) is { } deny) return deny;
        // creating the target needs its create right.
        if (RequireDocPermission(actor, to, "create") is { } createDeny) return createDeny;

        // An invoice or proforma drawn from a document linked to a garage job card.
        Guid sourceJobId = default;
        // A null sourceJob means no job check applies; sourceJobId stays the default Guid in that
        // case.
        GarageJobConvert.JobCardRow? sourceJob = null;        // set only when the source carries a job
        if (to is "SI" or "PFI")
        {
            // The job link is looked up only for SI and PFI targets, because those are the only
            // targets that keep garage_job_id when the header is copied.
            var jc = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT garage_job_id FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
            if (jc is { } gj)
            {
                sourceJobId = gj;
                // forUpdate: false, so the job row is read without being locked.
                sourceJob = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, sourceJobId, forUpdate: false, ct: ct);
            }
        }

        // A job gates its invoicing on its own state.
        {
            // The refusal from NotBillable is turned into the HTTP result as it stands.
            if (sourceJob is not null && GarageJobConvert.NotBillable(sourceJob) is { } refusal)
                return refusal.ToResult();
        }

        // A superseded quotation revision cannot be converted.
        if (src.DocType == "SQ" &&
            (await QuotationRevisions.RejectIfSupersededAsync(conn, tx, companyId, id, "converted", ct)) is { } superseded)
            return superseded;

        // The document workflow policy: settle pending confirmations, then gate.
        var workflowGate = await DocWorkflowPolicy.CheckConvertAsync(conn, tx, companyId, id, src.DocType, to,
            req.ConfirmWarnings == true, ct);
        // ConfirmWarnings counts only when it is exactly true; a null value is treated as
        // unconfirmed.
        if (workflowGate is not null) return workflowGate;

        // A garage document on an inactive vehicle cannot be converted onwards.
        if (await GarageInactiveRefusal.CheckStoredAsync(conn, tx, companyId, id, ct) is { } inactiveVeh) return inactiveVeh;

        // A null assetId keeps the source's vehicle link. When the copy fails, the error is
        // returned and the transaction rolls back, discarding the header row already inserted.
        var (newId, copiedLines, copyFailure) = await ConvertCoreAsync(conn, tx, companyId, userId, id, src.DocType, to, assetId: null, ct);
        if (copyFailure is not null) return copyFailure;
        // The insurer deduction on the new invoice is normalized only after its lines, stage
        // charges and advances are in place.
        if (to == "SI")
            await GarageInsuranceClaims.NormalizeInsurerDeductionAsync(conn, tx, companyId, newId, ct);
        // The commit happens only after every gate and copy step has passed; the Location header
        // points at the new draft.
        await tx.CommitAsync(ct);
        return Results.Created($"/api/v1/docs/{newId}", new DocConvertResult(newId));
    }

    /// <summary>
    /// The conversion's copy, given a transaction already open. <paramref name="userId"/> is the acting
    /// user, written as the new draft's updated_by. <paramref name="assetId"/> (non-null): retarget the new
    /// draft to this vehicle; null: keep the source's own vehicle link. <paramref name="picks"/> (non-null):
    /// each source line id → qty to copy, capped at the line's open balance; only picked lines copy.
    /// </summary>
    internal static async Task<(Guid NewId, int CopiedLines, IResult? Error)> ConvertCoreAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid sourceId, string sourceType, string to,
        Guid? assetId, CancellationToken ct, IReadOnlyDictionary<Guid, decimal>? picks = null)
    {
        // Copies the source header into a new DRAFT. It gets a unique placeholder number ("DRAFT-"
        // plus 32 hex digits), the company's local date, ref_doc_id set to the source, and extra
        // without its 'wf' key. Header totals are copied as they stand in the source. The job link
        // survives only for SI and PFI targets.
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id,
               currency, fx_rate, price_list_id, salesman_id, payment_terms_days, subtotal,
               doc_discount, taxable, vat_total, rounding, grand_total, notes, ref_doc_id,
               lpo_no, lpo_date, location, manual_ref, extra, updated_by, garage_vehicle_id, garage_job_id)
            SELECT company_id, branch_id, @ToType, @DocNo, talroria_local_today(@CompanyId), 'DRAFT', party_id, warehouse_id,
                   currency, fx_rate, price_list_id, salesman_id, payment_terms_days, subtotal,
                   doc_discount, taxable, vat_total, rounding, grand_total, notes, @SourceId,
                   lpo_no, lpo_date, location, manual_ref, extra - 'wf', @UserId, COALESCE(@AssetId::uuid, garage_vehicle_id),
                   -- Talroria Garage (TASK-1005b): a job proforma converted to an invoice stays the job's (the guard and the
                   -- job centre need the link); every other target, and every other source, carries none.
                   CASE WHEN @ToType IN ('SI', 'PFI') THEN garage_job_id END
            FROM doc WHERE id = @SourceId AND company_id = @CompanyId
            RETURNING id
            """,
            new { ToType = to, DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"), SourceId = sourceId, UserId = userId, AssetId = assetId, CompanyId = companyId },
            transaction: tx, cancellationToken: ct));

        // Picked lines copy the picked qty up to their open balance; otherwise every source line
        // except a PFI's copies its open balance, and a PFI's lines copy whole.
        var copiedLines = await conn.ExecuteAsync(new CommandDefinition(
            """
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
            """,
            new { NewId = newId, SourceId = sourceId, SourceType = sourceType,
                  UseOpenBalance = sourceType != "PFI", UserId = userId,
                  HasPicks = picks is not null,
                  PickIds = picks?.Keys.ToArray() ?? [], PickQtys = picks?.Values.ToArray() ?? [] },
            transaction: tx, cancellationToken: ct));

        // Only lines with copy_qty above zero are inserted. Example: qty 10, consumed 4, picked 8
        // gives LEAST(8, 6) = 6, and line_total 100 scales to round(100·6/10, 2) = 60; disc_amt
        // and vat_amt scale the same way. The new lines are renumbered from 1 in source order. A
        // PFI passes on its own ref_line_id, while other sources point at the source line. If no
        // line is inserted, the caller gets Guid.Empty and an error.
        if (copiedLines == 0)
            return (Guid.Empty, 0, ApiErrors.Validation($"{sourceType} has no open lines to convert."));

        // A failure here is returned as the conversion's error, and the caller's rollback discards
        // the header and lines inserted above.
        if (await ScaleConvertedDiscountsAsync(conn, tx, sourceId, newId, to, ct) is { } scaleError)
            return (Guid.Empty, 0, scaleError);
        // Garage: an invoice carries the job's stage charges, then its advances.
        if (to == "SI")
        {
            // The stage total is passed to the advance prefill as takenByStages, so stages
            // must be filled before advances.
            var (_, stageTotal) = await GarageJobConvert.PrefillStagesAsync(conn, tx, companyId, newId, ct);
            await GarageJobConvert.PrefillAdvancesAsync(conn, tx, companyId, newId, ct, takenByStages: stageTotal);
        }
        // A driver + phone the job card carries comes onto the new draft.
        if (GarageDriver.DocTypes.Contains(to, StringComparer.Ordinal))
            await GarageDriver.CopyJobDriverToDocAsync(conn, tx, companyId, newId, ct);
        // copiedLines is the number of rows inserted into doc_line, not the number of source
        // lines.
        return (newId, copiedLines, null);
    }

    /// <summary>The document's before-tax total: line gross (qty×rate) less line discounts. Transaction-bound.</summary>
    private static Task<decimal> LineValueAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(qty * rate - round(qty * rate * disc_pct / 100, 4) - disc_amt), 0)
            FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted
            """, new { DocId = docId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// A document's gross before the after-tax charge, on the same basis as the payable total. Transaction-bound.
    /// </summary>
    private static Task<decimal> GrossBeforeAfterTaxAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, int decimals, CancellationToken ct) =>
        DocPayableAsync(conn, tx, docId, decimals, includeAfterTax: false, ct);

    /// <summary>
    /// A draft's payable total — lines → document discount → after-tax charge — on the engine's own
    /// basis (<see cref="DocDiscountMath.Apply"/>), rounded to <paramref name="decimals"/>. Transaction-bound.
    /// </summary>
    internal static Task<decimal> PayableTotalAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, int decimals, CancellationToken ct) =>
        DocPayableAsync(conn, tx, docId, decimals, includeAfterTax: true, ct);

    /// <summary>
    /// Shared by two wrappers. With includeAfterTax false it returns PreGross and ignores the
    /// after-tax charge; with true it returns GrandTotal after that charge.
    /// </summary>
    private static async Task<decimal> DocPayableAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, int decimals, bool includeAfterTax, CancellationToken ct)
    {
        // Lines are ordered by line_no and then id, so grossVals and taxRates keep the same index
        // order. A line without a tax code gets rate 0.
        var rows = (await conn.QueryAsync<GrossLineRow>(new CommandDefinition(
            """
            SELECT l.qty AS Qty, l.rate AS Rate, l.disc_pct AS DiscPct, l.disc_amt AS DiscAmt,
                   COALESCE(t.rate, 0) AS TaxRate, COALESCE(upper(t.kind) = 'RCM', false) AS IsRcm
            FROM doc_line l LEFT JOIN tax_code t ON t.id = l.tax_code_id
            WHERE l.doc_id = @DocId AND NOT l.is_deleted
            ORDER BY l.line_no, l.id
            """, new { DocId = docId }, transaction: tx, cancellationToken: ct))).AsList();
        // A document with no live lines totals 0, whatever its document discount or after-tax
        // charge.
        if (rows.Count == 0) return 0m;

        // QuerySingleAsync throws if the document row is missing.
        var (Disc, Extra) = await conn.QuerySingleAsync<(decimal Disc, string? Extra)>(new CommandDefinition(
            "SELECT doc_discount AS Disc, extra::text AS Extra FROM doc WHERE id = @DocId",
            new { DocId = docId }, transaction: tx, cancellationToken: ct));

        // per-line net before tax, the line discount percentage rounded to four places.
        var grossVals = rows.Select(r =>
        {
            // Example: qty 3, rate 10, DiscAmt 2 and DiscPct 5 give 30 − 2 − Round4(1.5) = 26.5.
            // This is the same per-line formula that LineValueAsync sums in SQL.
            var lineGross = r.Qty * r.Rate;
            return lineGross - r.DiscAmt - MoneyMath.Round4(lineGross * r.DiscPct / 100m);
        }).ToArray();
        // Reverse-charge lines count as untaxed here, whatever rate their tax code carries.
        var taxRates = rows.Select(r => r.IsRcm ? 0m : r.TaxRate).ToArray();

        // The after-tax charge is read from the extra JSON and rounded to the document's decimals
        // before Apply sees it; it is 0 when excluded.
        var afterTax = includeAfterTax ? MoneyMath.Round(DocDiscountMath.AfterTaxFromExtra(Extra), decimals) : 0m;
        var result = DocDiscountMath.Apply(grossVals, taxRates, Disc, afterTax, decimals);
        // Apply always computes both figures; the flag only picks which one is returned.
        return includeAfterTax ? result.GrandTotal : result.PreGross;
    }
}
