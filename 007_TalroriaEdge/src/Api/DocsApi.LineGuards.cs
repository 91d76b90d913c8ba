/*
 * Validates and resolves data for document submission, all on the caller's connection and
 * transaction and scoped to one company. An inventory line is checked field by field, then matched
 * to an active STOCK item and a unit of measure. Two guards block changes a job card or document
 * can no longer take once submitted or amended child documents exist. An additional work voucher's
 * context is taken from its job card. Each method returns an IResult error when a rule fails; a
 * null error means the caller may go on.
 */
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>Validate one inventory line and resolve its STOCK item and unit of measure.</summary>
    private static async Task<(PreparedInventoryLine? Line, IResult? Error)> PrepareInventoryLineAsync(
        DocSubmitLine req, int index, NpgsqlConnection conn, Guid companyId, NpgsqlTransaction tx,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.ItemCode))
            return (null, ApiErrors.Validation($"lines[{index}].itemCode is required."));
        // The pattern rejects a null quantity as well as zero or negative ones, since null never
        // matches > 0m; the rate check below, by contrast, lets a null rate through.
        if (req.Qty is not > 0m)
            return (null, ApiErrors.Validation($"lines[{index}].qty must be greater than zero."));
        if (req.Rate is < 0m)
            return (null, ApiErrors.Validation($"lines[{index}].rate cannot be negative."));
        // A non-null result from FieldLimits.Line is the error message and is returned as the
        // validation error unchanged.
        var limitError = FieldLimits.Line($"lines[{index}]", req.Qty, req.Rate);
        if (limitError is not null)
            return (null, ApiErrors.Validation(limitError));

        // The inner joins mean an item without a base unit or tax code is reported as not found.
        // The RCM category falls back to the item group's. The code compares against
        // UPPER(i.code), so it only matches when the parameter is upper case.
        const string itemSql = """
            SELECT i.id AS Id, i.code AS Code, i.item_type AS ItemType,
                   i.name AS Name,
                   i.base_uom AS BaseUomId, bu.code AS BaseUomCode,
                   i.sales_uom AS SalesUomId, su.code AS SalesUomCode,
                   i.purchase_uom AS PurchaseUomId, pu.code AS PurchaseUomCode,
                   COALESCE(i.standard_cost, 0) AS StandardCost, i.vat_code_id AS VatCodeId,
                   i.track_serial AS TrackSerial,
                   COALESCE(i.rcm_category_id, ig.rcm_category_id) AS RcmCategoryId,
                   t.code AS VatCode, t.rate AS TaxRate, t.kind AS VatKind
            FROM item i
            JOIN uom bu ON bu.id = i.base_uom
            JOIN tax_code t ON t.id = i.vat_code_id
            LEFT JOIN item_group ig ON ig.id = i.group_id
            LEFT JOIN uom su ON su.id = i.sales_uom
            LEFT JOIN uom pu ON pu.id = i.purchase_uom
            WHERE i.company_id = @CompanyId AND UPPER(i.code) = @Code
              AND i.is_active AND NOT i.is_deleted
            """;
        // Dapper's QuerySingleOrDefault throws if more than one row matches, and yields null when
        // none do.
        var item = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(itemSql,
            new { CompanyId = companyId, Code = NormalizePostingCodeOrNull(req.ItemCode) },
            transaction: tx, cancellationToken: ct));
        // The message echoes the caller's trimmed text, because no stored code exists to show.
        if (item is null)
            return (null, ApiErrors.Validation("itemCode '" + req.ItemCode.Trim() + "' was not found or is inactive."));
        if (item.ItemType != "STOCK")
            return (null, ApiErrors.Validation($"itemCode '{item.Code}' is {item.ItemType}; inventory transactions require STOCK items."));

        // A unit-of-measure failure from ResolveLineUomAsync is passed back as is.
        var (uomId, conversion, uomError) = await ResolveLineUomAsync(conn, tx, item, req.UomCode, false, ct);
        if (uomError is not null)
            return (null, uomError);

        // The description is the first non-null of Description, Narration and Remarks, and becomes
        // null when blank. A null rate is stored as 0.
        return (new PreparedInventoryLine(
            0,
            item,
            NullIfBlank(req.Description ?? req.Narration ?? req.Remarks),
            req.Qty,
            uomId,
            conversion,
            req.Rate ?? 0m,
            Guid.Empty,
            "{}"), null);
    }

    /// <summary>A job card's customer and vehicle are fixed once a submitted child document
    /// (AWV, PFI, SI or ADR) exists.</summary>
    private static async Task<IResult?> GuardJobIdentityChangeAsync(
        NpgsqlConnection conn, Guid jobId, Guid companyId, NpgsqlTransaction tx, CancellationToken ct,
        Guid? partyId, Guid? assetId)
    {
        const string jobSql = """
            SELECT doc_no AS DocNo, party_id AS PartyId, garage_vehicle_id AS AssetId
            FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """;
        // If no row matches, the tuple comes back with every field null, which the next check
        // reads as "no job".
        var job = await conn.QuerySingleOrDefaultAsync<(string? DocNo, Guid? PartyId, Guid? AssetId)>(
            new CommandDefinition(jobSql, new { Id = jobId, CompanyId = companyId },
                transaction: tx, cancellationToken: ct));
        // A missing job passes this guard rather than failing; the not-found case is left to other
        // code.
        if (job.DocNo is null && job.PartyId is null && job.AssetId is null)
            return null;
        // Guid? equality treats two nulls as equal, so a job without a vehicle and a request
        // without one count as unchanged. Unchanged identity skips the child query entirely.
        if (job.PartyId == partyId && job.AssetId == assetId)
            return null;

        // Only AWV, PFI, SI and ADR children in SUBMITTED or AMENDED status block the change. The
        // earliest by date, then number, is named in the conflict message.
        const string childSql = """
            SELECT doc_no FROM doc
            WHERE company_id = @CompanyId AND garage_job_id = @Id
              AND doc_type IN ('AWV','PFI','SI','ADR')
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
            ORDER BY doc_date, doc_no
            LIMIT 1
            """;
        var child = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(childSql,
            new { Id = jobId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        return child is null
            ? null
            : ApiErrors.Conflict("JOB_HAS_CHILDREN",
                $"{job.DocNo} already has {child}; its customer and vehicle can no longer be changed.");
    }

    /// <summary>A document with live (submitted or amended) child documents cannot be cancelled.</summary>
    private static async Task<IResult?> GuardLiveChildrenAsync(
        NpgsqlConnection conn, Guid docId, Guid companyId, NpgsqlTransaction tx, CancellationToken ct)
    {
        const string docSql =
            "SELECT doc_no AS DocNo, doc_type AS DocType FROM doc WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted";
        var doc = await conn.QuerySingleOrDefaultAsync<(string? DocNo, string? DocType)>(
            new CommandDefinition(docSql, new { DocId = docId, CompanyId = companyId },
                transaction: tx, cancellationToken: ct));
        // Unlike the job guard, a missing document is an error here.
        if (doc.DocNo is null && doc.DocType is null)
            return ApiErrors.NotFound($"Document {docId} not found.");

        // Children are found three ways: source links, line consumption, and GL entries posted
        // against this document by another document. UNION removes duplicate ids across the three.
        // Only children still submitted or amended count.
        const string childrenSql = """
            WITH child_ids AS (
              SELECT DISTINCT doc_id AS id
              FROM doc_source_link
              WHERE source_doc_id = @DocId AND NOT is_deleted

              UNION

              SELECT DISTINCT target_doc_id AS id
              FROM doc_line_consumption
              WHERE source_doc_id = @DocId AND NOT is_deleted

              UNION

              SELECT DISTINCT doc_id AS id
              FROM gl_entry
              WHERE against_doc_id = @DocId AND doc_id <> @DocId AND NOT is_deleted
            )
            SELECT d.doc_no AS DocNo, d.doc_type AS DocType, d.status AS Status
            FROM child_ids c
            JOIN doc d ON d.id = c.id AND d.company_id = @CompanyId AND NOT d.is_deleted
            WHERE d.status IN ('SUBMITTED', 'AMENDED')
            ORDER BY d.doc_date, d.doc_no
            """;
        var children = (await conn.QueryAsync<LiveChildRow>(new CommandDefinition(childrenSql,
            new { DocId = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct))).AsList();
        if (children.Count == 0)
            return null;

        // Each child is listed by number with its status formatted by TitleStatus, in date order.
        var list = string.Join(", ", children.Select(c => c.DocNo + " (" + TitleStatus(c.Status) + ")"));
        // With exactly one child, the hint names its kind through DocNoun; with several, the hint
        // stays generic.
        var only = children.Count == 1 ? children[0] : null;
        var hint = only is null
            ? "Cancel child documents first."
            : "Cancel the " + DocNoun(only.DocType) + " first.";
        return ApiErrors.FromPosting(new TalroriaPostingException("CHAIN_CHILDREN", $"{doc.DocNo} has {list}. {hint}"));
    }

    /// <summary>An additional work voucher hangs off an open job card: it takes the job's
    /// vehicle, customer, salesman, branch and currency, and must record who consented.</summary>
    private static async Task<(ServiceOrderContext? Context, IResult? Error)> ResolveServiceOrderContextAsync(
        DocSubmitRequest req, StoredGarageDocRow? stored, NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, CancellationToken ct, TalroriaUser actor, JsonObject storedExtra)
    {
        // On amend the stored job link is used when the request omits one; with neither present,
        // the voucher is rejected.
        if ((req.ServiceOrderId ?? stored?.ServiceOrderId) is not { } serviceOrderId)
            return (null, ApiErrors.Validation("serviceOrderId is required on an additional work voucher (AWV)."));
        if (stored?.ServiceOrderId is { } storedServiceOrderId && storedServiceOrderId != serviceOrderId)
            return (null, ApiErrors.Validation("serviceOrderId cannot change on amend."));

        var job = await ServiceOrders.LoadJobStateAsync(conn, tx, companyId, serviceOrderId, ct);
        // A branch-restricted actor gets the same message for a job in a branch they cannot use,
        // or with no branch, as for a job that does not exist.
        if (job is null
            || (BranchRestricted(actor) && !(job.BranchId is { } branchId && actor.CanUseBranch(branchId))))
            return (null, ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company."));
        // Status is checked before the workflow state, so a draft or cancelled job reports
        // JOB_NOT_OPEN even if its workflow is also terminal.
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
            return (null, ApiErrors.Conflict("JOB_NOT_OPEN",
                $"Job card {job.DocNo} is {job.Status}; additional work can only be added to a submitted job card."));
        // The message shows the workflow state's name, falling back to its code.
        if (job.WorkflowTerminal)
            return (null, ApiErrors.Conflict("JOB_CLOSED",
                $"Job card {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}; additional work cannot be added to a closed job."));
        // The vehicle always comes from the job; a differing assetId is an error rather than being
        // ignored.
        if (req.AssetId is { } assetId && assetId != job.AssetId)
            return (null, ApiErrors.Validation(
                $"An AWV's vehicle is the job card's vehicle; omit assetId or send {job.AssetId}."));

        var consentNote = req.ConsentNote?.Trim();
        // The stored note is reused only when the request omits consentNote altogether. An
        // explicit empty string is not replaced, so it fails the check below.
        if (req.ConsentNote is null && stored is not null)
            consentNote = storedExtra["consentNote"]?.GetValue<string>();
        // The 500-character limit applies after trimming.
        if (string.IsNullOrEmpty(consentNote) || consentNote.Length > 500)
            return (null, ApiErrors.Validation(
                "consentNote is required on an AWV: say who approved the extra work and how (max 500 characters)."));

        // The extra data returned holds only the consent note.
        var extra = new JsonObject { ["consentNote"] = consentNote };
        // Asset, job id, customer, salesman, branch, currency and exchange rate are all copied
        // from the loaded job state.
        return (new ServiceOrderContext(job.AssetId, job.Id, job.PartyId, job.SalesmanId, job.BranchId,
            job.Currency, job.FxRate, extra, false, false), null);
    }
}
