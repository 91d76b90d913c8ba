/*
 * Lists serial-numbered stock units with warranty figures, and runs two workflows on them:
 * swapping a customer's unit for an in-stock one, and recording and advancing warranty repair
 * jobs. Both workflows follow the same order. First they validate input and lock the serial rows
 * in a transaction. Then they insert a draft document with one line and commit it, hand the draft
 * to the posting engine, and only after a successful post write the new serial statuses. Job
 * status updates skip posting and patch the job document's JSON and the unit's status together in
 * one transaction.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Domain;


namespace Talroria.Edge.Api;

internal static class SerialsApi
{
    /// <summary>
    /// Serializes the workflow details stored in the document's extra JSON; web defaults give
    /// camelCase names and write null properties as JSON null.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions WebJson = new(System.Text.Json.JsonSerializerDefaults.Web);
    /// <summary>
    /// Allowed values of a serial unit's status; comparison is ordinal, so callers uppercase and
    /// trim input before testing membership.
    /// </summary>
    private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal)
    {
        "IN_STOCK", "SOLD", "IN_SERVICE", "REPLACED", "RETURNED_SUPPLIER", "SCRAPPED"
    };
    /// <summary>
    /// Accepted replacement modes, matched after NormalizeMode has uppercased the input and turned
    /// spaces into underscores.
    /// </summary>
    private static readonly HashSet<string> ReplacementModes = new(StringComparer.Ordinal)
    {
        "WARRANTY", "CHARGEABLE", "SUPPLIER_CLAIM"
    };
    /// <summary>
    /// Warranty job stages kept in the job document's extra JSON; MapSerialStatus turns each into a
    /// serial unit status.
    /// </summary>
    private static readonly HashSet<string> WarrantyStatuses = new(StringComparer.Ordinal)
    {
        "RECEIVED", "DIAGNOSED", "SENT_SUPPLIER", "REPAIR", "READY", "DELIVERED"
    };

    /// <summary>
    /// Returns up to the clamped limit of a company's units, newest updated first, together with
    /// counts computed over just those returned rows.
    /// </summary>
    public static async Task<IResult> ListAsync(
        string? q,
        string? status,
        string? itemCode,
        string? warehouseCode,
        int? limit,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        // Normalize trims and uppercases, so " sold " becomes SOLD; ALL is then turned into null,
        // which the query reads as no status filter.
        var statusFilter = Normalize(status);
        if (statusFilter is not null and not "ALL" && !Statuses.Contains(statusFilter))
            return ApiErrors.Validation("status must be ALL, IN_STOCK, SOLD, IN_SERVICE, REPLACED, RETURNED_SUPPLIER or SCRAPPED.");
        if (statusFilter == "ALL") statusFilter = null;

        var companyId = await scope.CompanyIdAsync(ct);
        // A missing limit gives 300; 0 becomes 1 and 5000 becomes 1000.
        var take = Math.Clamp(limit ?? 300, 1, 1000);
        // The result is passed as a text array; when it is null the word filter is off, otherwise
        // every word must occur inside the lowercased join of serial number, item code and item
        // name.
        var words = WordQuery.WordsParam(q);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Date subtraction yields whole days, so a warranty ending ten days after the company's
        // local today gives 10, and one that ended yesterday gives -1 and WarrantyExpired true.
        // The buyer comes from the unit's sold party, or from the current document's party only
        // while the unit is SOLD.
        var rows = (await conn.QueryAsync<SerialUnitDto>(new CommandDefinition(
            """
            SELECT su.id AS Id,
                   su.serial_no AS SerialNo,
                   su.status AS Status,
                   i.id AS ItemId,
                   i.code AS ItemCode,
                   i.name AS ItemName,
                   w.code AS WarehouseCode,
                   w.name AS WarehouseName,
                   r.code AS RackCode,
                   su.warranty_start::text AS WarrantyStart,
                   su.warranty_end::text AS WarrantyEnd,
                   (su.warranty_end IS NOT NULL AND su.warranty_end < talroria_local_today(@CompanyId)) AS WarrantyExpired,
                   CASE WHEN su.warranty_end IS NULL THEN NULL ELSE (su.warranty_end - talroria_local_today(@CompanyId))::int END AS WarrantyDaysLeft,
                   d.doc_no AS CurrentDocNo,
                   d.doc_type AS CurrentDocType,
                   d.doc_date::text AS CurrentDocDate,
                   su.updated_at AS UpdatedAt,
                   sp.code AS SoldToCode,
                   sp.name AS SoldToName
            FROM serial_unit su
            JOIN item i ON i.id = su.item_id AND i.company_id = su.company_id AND NOT i.is_deleted
            LEFT JOIN warehouse w ON w.id = su.warehouse_id AND w.company_id = su.company_id AND NOT w.is_deleted
            LEFT JOIN rack r ON r.id = su.rack_id AND r.company_id = su.company_id AND NOT r.is_deleted
            LEFT JOIN doc d ON d.id = su.current_doc_id AND d.company_id = su.company_id AND NOT d.is_deleted
            LEFT JOIN party sp ON sp.id = COALESCE(su.sold_party_id, CASE WHEN su.status = 'SOLD' THEN d.party_id END)
            WHERE su.company_id = @CompanyId AND NOT su.is_deleted
              AND (@Status IS NULL OR su.status = @Status)
              AND (@ItemCode IS NULL OR i.code = @ItemCode)
              AND (@WarehouseCode IS NULL OR w.code = @WarehouseCode)
              AND (@Words::text[] IS NULL OR NOT EXISTS (SELECT 1 FROM unnest(@Words::text[]) AS ws(w)
                   WHERE strpos(lower(concat_ws(' ', su.serial_no, i.code, i.name)), ws.w) = 0))
            ORDER BY su.updated_at DESC, su.serial_no
            LIMIT @Limit
            """,
            new { CompanyId = companyId, Status = statusFilter, ItemCode = Normalize(itemCode), WarehouseCode = Normalize(warehouseCode), Words = words, Limit = take },
            cancellationToken: ct))).ToList();

        // Counts cover only the rows returned, so with the default limit of 300 and 1000 matching
        // units the total reads 300.
        var summary = new SerialSummaryDto(
            rows.Count,
            rows.Count(r => r.Status == "IN_STOCK"),
            rows.Count(r => r.Status == "SOLD"),
            rows.Count(r => r.Status == "IN_SERVICE"),
            rows.Count(r => r.Status == "REPLACED"),
            rows.Count(r => r.Status == "RETURNED_SUPPLIER"),
            rows.Count(r => r.Status == "SCRAPPED"),
            rows.Count(r => r.WarrantyExpired));
        return Results.Ok(new SerialListDto(summary, rows));
    }

    /// <summary>
    /// Swaps a customer's unit for an IN_STOCK unit. The old unit becomes REPLACED and the new one
    /// becomes SOLD with the old unit's warranty dates.
    /// </summary>
    public static async Task<IResult> ReplaceAsync(
        ImeiReplacementRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.OldSerialNo))
            return ApiErrors.Validation("oldSerialNo is required.");
        if (string.IsNullOrWhiteSpace(req.NewSerialNo))
            return ApiErrors.Validation("newSerialNo is required.");
        // Trimmed serials are compared ignoring case, so "ab1" and " AB1 " count as the same unit
        // and are refused.
        if (string.Equals(req.OldSerialNo.Trim(), req.NewSerialNo.Trim(), StringComparison.OrdinalIgnoreCase))
            return ApiErrors.Validation("oldSerialNo and newSerialNo must be different.");
        // A blank mode becomes WARRANTY, and "supplier claim" becomes SUPPLIER_CLAIM.
        var mode = NormalizeMode(req.Mode);
        if (!ReplacementModes.Contains(mode))
            return ApiErrors.Validation("mode must be WARRANTY, CHARGEABLE or SUPPLIER_CLAIM.");
        // A null charge passes this check and is stored as 0 in the details.
        if (req.ChargeAmount is < 0)
            return ApiErrors.Validation("chargeAmount cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        var dateValue = ParseOptionalDate(req.Date, "date");
        if (dateValue.Error is not null) return dateValue.Error;

        await using var conn = await db.OpenConnectionAsync(ct);
        // Every early return below leaves the transaction uncommitted, and disposing it rolls back
        // and releases the row locks.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The old unit is locked first. Any status except REPLACED or SCRAPPED may be swapped,
        // including IN_STOCK.
        var oldUnit = await LoadSerialForUpdateAsync(conn, tx, companyId, req.OldSerialNo, ct);
        if (oldUnit is null)
            return ApiErrors.Validation($"oldSerialNo '{req.OldSerialNo.Trim()}' was not found.");
        if (oldUnit.Status is "REPLACED" or "SCRAPPED")
            return ApiErrors.Validation($"oldSerialNo '{oldUnit.SerialNo}' is {oldUnit.Status}; it cannot be replaced.");

        // The replacement must be IN_STOCK and stays locked with the old unit until the statuses
        // below are committed.
        var newUnit = await LoadSerialForUpdateAsync(conn, tx, companyId, req.NewSerialNo, ct);
        if (newUnit is null)
            return ApiErrors.Validation($"newSerialNo '{req.NewSerialNo.Trim()}' was not found.");
        if (newUnit.Status != "IN_STOCK")
            return ApiErrors.Validation($"newSerialNo '{newUnit.SerialNo}' is {newUnit.Status}; replacement unit must be IN_STOCK.");

        var party = await ResolvePartyAsync(conn, tx, companyId, req.CustomerCode, ct);
        if (party.Error is not null) return party.Error;

        var oldWarehouse = await ResolveWarehouseAsync(conn, tx, companyId, req.OldUnitToWarehouseCode, ct);
        if (oldWarehouse.Error is not null) return oldWarehouse.Error;

        var newFromWarehouse = await ResolveWarehouseAsync(conn, tx, companyId, req.NewUnitFromWarehouseCode, ct);
        if (newFromWarehouse.Error is not null) return newFromWarehouse.Error;
        // The warehouse check runs only when a source warehouse was requested and the new unit has
        // a warehouse; a unit with no warehouse passes whatever code was given.
        if (newFromWarehouse.Row?.Id is Guid requestedFrom
            && newUnit.WarehouseId is Guid actualFrom
            && actualFrom != requestedFrom)
            return ApiErrors.Validation($"newSerialNo '{newUnit.SerialNo}' is not in warehouse '{newFromWarehouse.Row.Code}'.");

        // The same JSON goes into both the document's and its line's extra column, so the posting
        // step and later readers see the swap parameters.
        var details = JsonSerializer.Serialize(new
        {
            oldSerialNo = oldUnit.SerialNo,
            newSerialNo = newUnit.SerialNo,
            customerCode = party.Row?.Code ?? NullIfBlank(req.CustomerCode),
            mode,
            oldUnitToWarehouseCode = oldWarehouse.Row?.Code,
            newUnitFromWarehouseCode = newFromWarehouse.Row?.Code,
            chargeAmount = req.ChargeAmount ?? 0m,
            chargeItemCode = Normalize(req.ChargeItemCode),
            technicianCode = Normalize(req.TechnicianCode),
            notes = NullIfBlank(req.Notes)
        }, WebJson);
        // The draft is built on the new unit's item and serial, with the resolved customer as
        // party.
        var docId = await InsertSerialDocAsync(conn, tx, companyId, branchId, userId, "IMR", dateValue.Value, party.Row?.Id,
            newUnit.ItemId, newUnit.SerialNo, details,
            NullIfBlank(req.Notes), ct);

        // The draft is posted in this transaction, so the FOR UPDATE locks on both units hold
        // until the status writes below commit.
        SubmitResult submit;
        try
        {
            submit = await posting.SubmitAsync(conn, tx, docId, userId, ct);
        }
        catch (TalroriaPostingException ex)
        {
            // A refused draft is rolled back with the transaction, and the posting error becomes
            // the response; unit statuses are never touched on this path.
            return ApiErrors.FromPosting(ex);
        }

        // The status writes share the posting's transaction, so the document and the old and new
        // unit updates succeed or fail together. The old unit moves to the requested warehouse, or
        // keeps its current one when none was given.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE serial_unit
            SET status = 'REPLACED',
                warehouse_id = COALESCE(@OldToWarehouseId, warehouse_id),
                current_doc_id = @DocId,
                updated_by = @UserId
            WHERE id = @OldId
            """,
            new
            {
                OldId = oldUnit.Id,
                OldToWarehouseId = oldWarehouse.Row?.Id,
                DocId = submit.DocId,
                UserId = userId
            },
            transaction: tx,
            cancellationToken: ct));

        // The new unit leaves stock and inherits the old unit's warranty end. Its start falls back
        // to the old start, then the request date, then the company's local today, so a swap keeps
        // the remaining term rather than starting a fresh one.
        var issued = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE serial_unit
            SET status = 'SOLD',
                warehouse_id = NULL,
                warranty_start = COALESCE(@WarrantyStart::date, @DocDate::date, talroria_local_today(company_id)),
                warranty_end = @WarrantyEnd::date,
                current_doc_id = @DocId,
                updated_by = @UserId
            WHERE id = @NewId AND status = 'IN_STOCK'
            """,
            new
            {
                NewId = newUnit.Id,
                WarrantyStart = oldUnit.WarrantyStart,
                WarrantyEnd = oldUnit.WarrantyEnd,
                DocDate = dateValue.Value,
                DocId = submit.DocId,
                UserId = userId
            },
            transaction: tx,
            cancellationToken: ct));
        if (issued == 0)
            return ApiErrors.Validation($"newSerialNo '{newUnit.SerialNo}' is no longer IN_STOCK; replacement unit must be IN_STOCK.");
        await tx.CommitAsync(ct);

        return Results.Ok(new SerialWorkflowResult(submit.DocId, submit.DocNo));
    }

    /// <summary>
    /// Lists up to 300 warranty job documents, newest date first. A job with no stored status reads
    /// as RECEIVED, both in the output and in the filter.
    /// </summary>
    public static async Task<IResult> ListWarrantyJobsAsync(
        string? status,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        var statusFilter = Normalize(status);
        if (statusFilter is not null and not "ALL" && !WarrantyStatuses.Contains(statusFilter))
            return ApiErrors.Validation("status must be ALL, RECEIVED, DIAGNOSED, SENT_SUPPLIER, REPAIR, READY or DELIVERED.");
        if (statusFilter == "ALL") statusFilter = null;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<WarrantyJobDto>(new CommandDefinition(
            """
            SELECT d.id AS Id,
                   d.doc_no AS DocNo,
                   d.doc_date::text AS Date,
                   COALESCE(d.extra->>'status', 'RECEIVED') AS Status,
                   d.extra->>'customerCode' AS CustomerCode,
                   p.name AS CustomerName,
                   d.extra->>'serialNo' AS SerialNo,
                   i.code AS ItemCode,
                   i.name AS ItemName,
                   d.extra->>'complaint' AS Complaint,
                   d.extra->>'diagnosis' AS Diagnosis,
                   COALESCE((d.extra->>'estimateAmount')::numeric, 0) AS EstimateAmount,
                   d.extra->>'technicianCode' AS TechnicianCode,
                   d.notes AS Notes
            FROM doc d
            LEFT JOIN doc_line l ON l.doc_id = d.id AND l.line_no = 1 AND NOT l.is_deleted
            LEFT JOIN item i ON i.id = l.item_id AND i.company_id = d.company_id AND NOT i.is_deleted
            LEFT JOIN party p ON p.id = d.party_id AND p.company_id = d.company_id AND NOT p.is_deleted
            WHERE d.company_id = @CompanyId
              AND d.doc_type = 'WRJ'
              AND NOT d.is_deleted
              AND (@Status IS NULL OR COALESCE(d.extra->>'status', 'RECEIVED') = @Status)
            ORDER BY d.doc_date DESC, d.updated_at DESC
            LIMIT 300
            """,
            new { CompanyId = companyId, Status = statusFilter },
            cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Opens a warranty job as a posted WRJ document and then sets the unit's status from the job's
    /// starting stage.
    /// </summary>
    public static async Task<IResult> CreateWarrantyJobAsync(
        WarrantyJobRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.SerialNo))
            return ApiErrors.Validation("serialNo is required.");
        if (req.EstimateAmount is < 0)
            return ApiErrors.Validation("estimateAmount cannot be negative.");
        // A missing status defaults to RECEIVED; "ready" and "sent supplier" normalize to READY
        // and SENT_SUPPLIER, and anything else is rejected.
        var status = NormalizeWarrantyStatus(req.Status ?? "RECEIVED");
        if (status is null)
            return ApiErrors.Validation("status must be RECEIVED, DIAGNOSED, SENT_SUPPLIER, REPAIR, READY or DELIVERED.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        var dateValue = ParseOptionalDate(req.Date, "date");
        if (dateValue.Error is not null) return dateValue.Error;

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var serial = await LoadSerialForUpdateAsync(conn, tx, companyId, req.SerialNo, ct);
        if (serial is null)
            return ApiErrors.Validation($"serialNo '{req.SerialNo.Trim()}' was not found.");
        if (serial.Status == "SCRAPPED")
            return ApiErrors.Validation($"serialNo '{serial.SerialNo}' is SCRAPPED.");

        var party = await ResolvePartyAsync(conn, tx, companyId, req.CustomerCode, ct);
        if (party.Error is not null) return party.Error;

        var details = JsonSerializer.Serialize(new
        {
            serialNo = serial.SerialNo,
            customerCode = party.Row?.Code ?? NullIfBlank(req.CustomerCode),
            status,
            complaint = NullIfBlank(req.Complaint),
            diagnosis = NullIfBlank(req.Diagnosis),
            estimateAmount = req.EstimateAmount ?? 0m,
            technicianCode = Normalize(req.TechnicianCode)
        }, WebJson);
        // Notes fall back to the complaint only when Notes is null; whitespace Notes gives null
        // and does not pick up the complaint.
        var docId = await InsertSerialDocAsync(conn, tx, companyId, branchId, userId, "WRJ", dateValue.Value, party.Row?.Id,
            serial.ItemId, serial.SerialNo, details, NullIfBlank(req.Notes ?? req.Complaint), ct);
        await tx.CommitAsync(ct);

        SubmitResult submit;
        try
        {
            submit = await posting.SubmitAsync(docId, userId, ct);
        }
        catch (TalroriaPostingException ex)
        {
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(ex);
        }

        // Runs on its own connection with no transaction, only after a successful post; READY, for
        // example, maps to IN_SERVICE.
        await SetSerialWorkflowStatusAsync(db, serial.Id, MapSerialStatus(status), submit.DocId, userId, ct);
        return Results.Ok(new SerialWorkflowResult(submit.DocId, submit.DocNo));
    }

    /// <summary>
    /// Moves an existing job to a new stage by merging a JSON patch into its document and mirroring
    /// the stage onto the unit, without posting.
    /// </summary>
    public static async Task<IResult> UpdateWarrantyJobStatusAsync(
        Guid id,
        WarrantyJobStatusRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;
        var status = NormalizeWarrantyStatus(req.Status);
        if (status is null)
            return ApiErrors.Validation("status must be RECEIVED, DIAGNOSED, SENT_SUPPLIER, REPAIR, READY or DELIVERED.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE holds the job row so concurrent status changes on the same job run one after
        // another.
        var job = await conn.QuerySingleOrDefaultAsync<WarrantyJobForUpdate>(new CommandDefinition(
            """
            SELECT d.id AS Id, d.extra->>'serialNo' AS SerialNo
            FROM doc d
            WHERE d.id = @Id AND d.company_id = @CompanyId AND d.doc_type = 'WRJ' AND NOT d.is_deleted
            FOR UPDATE
            """,
            new { Id = id, CompanyId = companyId },
            transaction: tx,
            cancellationToken: ct));
        if (job is null)
            return ApiErrors.NotFound($"Warranty job {id} not found.");

        // A blank diagnosis or notes serializes as JSON null. The merge below drops a null
        // diagnosis so an earlier one stays, while null notes overwrite any earlier value.
        var patch = JsonSerializer.Serialize(new
        {
            status,
            statusUpdatedAt = DateTimeOffset.UtcNow,
            diagnosis = NullIfBlank(req.Diagnosis),
            statusNotes = NullIfBlank(req.Notes)
        }, WebJson);
        // The jsonb || operator replaces top-level keys, so status and statusUpdatedAt always take
        // the new values while other keys such as complaint stay.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc
            SET extra = extra || CASE WHEN @Patch::jsonb->'diagnosis' = 'null'::jsonb THEN @Patch::jsonb - 'diagnosis' ELSE @Patch::jsonb END,
                updated_by = @UserId
            WHERE id = @Id
            """,
            new { Id = id, Patch = patch, UserId = userId },
            transaction: tx,
            cancellationToken: ct));

        // When the job has no serial, or the serial no longer matches a live unit, only the
        // document is updated.
        if (!string.IsNullOrWhiteSpace(job.SerialNo))
        {
            var serial = await LoadSerialForUpdateAsync(conn, tx, companyId, job.SerialNo, ct);
            if (serial is not null)
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE serial_unit
                    SET status = @Status,
                        current_doc_id = @DocId,
                        updated_by = @UserId
                    WHERE id = @SerialId
                    """,
                    new { SerialId = serial.Id, Status = MapSerialStatus(status), DocId = id, UserId = userId },
                    transaction: tx,
                    cancellationToken: ct));
        }

        // The job is reloaded after commit on a separate connection so the response shows the
        // merged JSON.
        await tx.CommitAsync(ct);
        var updated = await LoadWarrantyJobAsync(db, companyId, id, ct);
        return Results.Ok(updated);
    }

    /// <summary>
    /// Shared by status filters and codes: blank gives null, otherwise the value is trimmed and
    /// uppercased.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    /// <summary>
    /// Unlike Normalize, a blank mode yields WARRANTY and inner spaces become underscores.
    /// </summary>
    private static string NormalizeMode(string? value) => string.IsNullOrWhiteSpace(value) ? "WARRANTY" : value.Trim().ToUpperInvariant().Replace(' ', '_');
    /// <summary>
    /// Returns the canonical stage name or null when the value is blank or not one of
    /// WarrantyStatuses.
    /// </summary>
    private static string? NormalizeWarrantyStatus(string? value)
    {
        var normalized = Normalize(value)?.Replace(' ', '_');
        return normalized is not null && WarrantyStatuses.Contains(normalized) ? normalized : null;
    }

    /// <summary>
    /// SENT_SUPPLIER gives RETURNED_SUPPLIER and DELIVERED gives SOLD; RECEIVED, DIAGNOSED, REPAIR
    /// and READY all give IN_SERVICE.
    /// </summary>
    private static string MapSerialStatus(string warrantyStatus) => warrantyStatus switch
    {
        "SENT_SUPPLIER" => "RETURNED_SUPPLIER",
        "DELIVERED" => "SOLD",
        _ => "IN_SERVICE"
    };

    /// <summary>
    /// A blank value returns no date and no error, and the SQL then falls back to the company's
    /// local today. Input must match yyyy-MM-dd exactly, so a single-digit month fails, and the
    /// value is returned re-formatted in that pattern.
    /// </summary>
    private static (string? Value, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            return (null, ApiErrors.Validation($"{field} must be a valid YYYY-MM-DD date."));
        return (parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Writes a DRAFT document with zero totals and exactly one line for one unit of the item,
    /// inside the caller's transaction, and returns the new document id.
    /// </summary>
    private static async Task<Guid> InsertSerialDocAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid? branchId,
        Guid userId,
        string docType,
        string? docDate,
        Guid? partyId,
        Guid itemId,
        string serialNo,
        string extra,
        string? notes,
        CancellationToken ct)
    {
        // The document number is a unique placeholder made from DRAFT- and 32 hex digits. Currency
        // is the company's trimmed, uppercased base currency, or a fixed code when that is blank,
        // at rate 1.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
               currency, fx_rate, subtotal, taxable, vat_total, grand_total, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId,
               (SELECT COALESCE(NULLIF(UPPER(TRIM(base_currency)), ''), 'AED') FROM company WHERE id = @CompanyId), 1, 0, 0, 0, 0, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """,
            new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DocType = docType,
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                DocDate = docDate,
                PartyId = partyId,
                Notes = notes,
                Extra = extra,
                UserId = userId
            },
            transaction: tx,
            cancellationToken: ct));

        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO doc_line
              (doc_id, line_no, item_id, qty, factor, rate, disc_pct, disc_amt,
               tax_code_id, vat_amt, line_total, serial_nos, extra, updated_by)
            VALUES
              (@DocId, 1, @ItemId, 1, 1, 0, 0, 0,
               NULL, 0, 0, @Serials, @Extra::jsonb, @UserId)
            """,
            new { DocId = docId, ItemId = itemId, Serials = new[] { serialNo }, Extra = extra, UserId = userId },
            transaction: tx,
            cancellationToken: ct));

        return docId;
    }

    /// <summary>
    /// Writes a unit's status and current document outside any transaction, using a connection
    /// opened just for this call.
    /// </summary>
    private static Task SetSerialWorkflowStatusAsync(
        NpgsqlDataSource db,
        Guid serialId,
        string status,
        Guid docId,
        Guid userId,
        CancellationToken ct)
        => WithConnectionAsync(db, async conn =>
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE serial_unit
                SET status = @Status,
                    current_doc_id = @DocId,
                    updated_by = @UserId
                WHERE id = @SerialId
                """,
                new { SerialId = serialId, Status = status, DocId = docId, UserId = userId },
                cancellationToken: ct));
        }, ct);

    private static async Task WithConnectionAsync(NpgsqlDataSource db, Func<NpgsqlConnection, Task> action, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await action(conn);
    }

    /// <summary>
    /// Matches the trimmed serial exactly within the company and skips units whose item is deleted.
    /// FOR UPDATE keeps the row locked until the caller's transaction ends, and
    /// QuerySingleOrDefault throws if more than one live unit matches.
    /// </summary>
    private static Task<SerialRow?> LoadSerialForUpdateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string serialNo, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<SerialRow>(new CommandDefinition(
            """
            SELECT su.id AS Id,
                   su.item_id AS ItemId,
                   i.code AS ItemCode,
                   i.name AS ItemName,
                   su.serial_no AS SerialNo,
                   su.status AS Status,
                   su.warehouse_id AS WarehouseId,
                   su.warranty_start::text AS WarrantyStart,
                   su.warranty_end::text AS WarrantyEnd
            FROM serial_unit su
            JOIN item i ON i.id = su.item_id AND i.company_id = su.company_id AND NOT i.is_deleted
            WHERE su.company_id = @CompanyId AND su.serial_no = @SerialNo AND NOT su.is_deleted
            FOR UPDATE
            """,
            new { CompanyId = companyId, SerialNo = serialNo.Trim() },
            transaction: tx,
            cancellationToken: ct));

    /// <summary>
    /// A blank code means no customer and no error. Otherwise only an active, live party whose code
    /// equals the uppercased input is accepted, and the error message echoes the code as typed.
    /// </summary>
    private static async Task<(PartyRow? Row, IResult? Error)> ResolvePartyAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = Normalize(code);
        if (normalized is null) return (null, null);
        var row = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name
            FROM party
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized },
            transaction: tx,
            cancellationToken: ct));
        return row is null ? (null, ApiErrors.Validation($"customerCode '{code!.Trim()}' was not found or is inactive.")) : (row, null);
    }

    /// <summary>
    /// Same rules as ResolvePartyAsync, for warehouses. The message names warehouseCode whichever
    /// request field supplied the code.
    /// </summary>
    private static async Task<(WarehouseRow? Row, IResult? Error)> ResolveWarehouseAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = Normalize(code);
        if (normalized is null) return (null, null);
        var row = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code
            FROM warehouse
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized },
            transaction: tx,
            cancellationToken: ct));
        return row is null ? (null, ApiErrors.Validation($"warehouseCode '{code!.Trim()}' was not found or is inactive.")) : (row, null);
    }

    /// <summary>
    /// Selects the same columns as ListWarrantyJobsAsync for a single job and returns null when the
    /// job is not live in the company.
    /// </summary>
    private static Task<WarrantyJobDto?> LoadWarrantyJobAsync(NpgsqlDataSource db, Guid companyId, Guid id, CancellationToken ct)
        => WithResultConnectionAsync(db, conn => conn.QuerySingleOrDefaultAsync<WarrantyJobDto>(new CommandDefinition(
            """
            SELECT d.id AS Id,
                   d.doc_no AS DocNo,
                   d.doc_date::text AS Date,
                   COALESCE(d.extra->>'status', 'RECEIVED') AS Status,
                   d.extra->>'customerCode' AS CustomerCode,
                   p.name AS CustomerName,
                   d.extra->>'serialNo' AS SerialNo,
                   i.code AS ItemCode,
                   i.name AS ItemName,
                   d.extra->>'complaint' AS Complaint,
                   d.extra->>'diagnosis' AS Diagnosis,
                   COALESCE((d.extra->>'estimateAmount')::numeric, 0) AS EstimateAmount,
                   d.extra->>'technicianCode' AS TechnicianCode,
                   d.notes AS Notes
            FROM doc d
            LEFT JOIN doc_line l ON l.doc_id = d.id AND l.line_no = 1 AND NOT l.is_deleted
            LEFT JOIN item i ON i.id = l.item_id AND i.company_id = d.company_id AND NOT i.is_deleted
            LEFT JOIN party p ON p.id = d.party_id AND p.company_id = d.company_id AND NOT p.is_deleted
            WHERE d.id = @Id AND d.company_id = @CompanyId AND d.doc_type = 'WRJ' AND NOT d.is_deleted
            """,
            new { Id = id, CompanyId = companyId },
            cancellationToken: ct)), ct);

    /// <summary>
    /// Opens a pooled connection, returns the action's result and disposes the connection after the
    /// action completes.
    /// </summary>
    private static async Task<T> WithResultConnectionAsync<T>(NpgsqlDataSource db, Func<NpgsqlConnection, Task<T>> action, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        return await action(conn);
    }

    /// <summary>
    /// Keeps the original case, unlike Normalize, for free text such as notes and complaints.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Locked snapshot of a unit; warranty dates are kept as text so they can be passed back to SQL
    /// and cast to date again.
    /// </summary>
    private sealed record SerialRow(
        Guid Id,
        Guid ItemId,
        string ItemCode,
        string ItemName,
        string SerialNo,
        string Status,
        Guid? WarehouseId,
        string? WarrantyStart,
        string? WarrantyEnd);

    private sealed record PartyRow(Guid Id, string Code, string Name);
    private sealed record WarehouseRow(Guid Id, string Code);
    /// <summary>
    /// Holds the job id and the serial taken from its extra JSON, which is null when the JSON has
    /// no serialNo.
    /// </summary>
    private sealed record WarrantyJobForUpdate(Guid Id, string? SerialNo);
}
