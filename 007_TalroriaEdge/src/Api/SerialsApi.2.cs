/*
 * Runs the HTTP handlers for serialized stock units: listing units with warranty figures, swapping
 * a customer's unit for an in-stock one, and creating, listing and updating warranty repair jobs.
 * Every handler first checks the TalroriaServiceConnect feature gate and limits all SQL to the
 * caller's company from RequestScope. The write paths follow one pattern: lock the serial_unit row
 * with LoadSerialForUpdateAsync, resolve the optional party and warehouse codes, insert a one-line
 * DRAFT doc through InsertSerialDocAsync, submit it through IPostingEngine, then write the unit's
 * new status and current_doc_id. Warranty job state lives in the doc's extra JSON, and
 * MapSerialStatus turns each job status into a serial unit status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static class SerialsApi
{
    /// <summary>
    /// Web defaults give camelCase property names, so the extra JSON keys match what the SQL reads
    /// back with extra-&gt;&gt;'serialNo', extra-&gt;&gt;'status' and so on.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Ordinal matching is enough because every input passes through Normalize, which upper-cases
    /// it, before it is looked up here.
    /// </summary>
    private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal)
    {
        "IN_STOCK",
        "SOLD",
        "IN_SERVICE",
        "REPLACED",
        "RETURNED_SUPPLIER",
        "SCRAPPED"
    };

    private static readonly HashSet<string> ReplacementModes = new(StringComparer.Ordinal)
    {
        "WARRANTY",
        "CHARGEABLE",
        "SUPPLIER_CLAIM"
    };

    /// <summary>
    /// Job statuses kept in doc.extra. MapSerialStatus folds them into the smaller set of serial
    /// unit statuses above.
    /// </summary>
    private static readonly HashSet<string> WarrantyStatuses = new(StringComparer.Ordinal)
    {
        "RECEIVED",
        "DIAGNOSED",
        "SENT_SUPPLIER",
        "REPAIR",
        "READY",
        "DELIVERED"
    };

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
        // A non-null result from the gate is the error response itself. It is returned before any
        // database work is done.
        if (ApiErrors.FeatureGate(ent, Feature.TalroriaServiceConnect) is { } blocked) return blocked;

        // Input such as " sold " becomes "SOLD". A blank value becomes null, which means no
        // filter.
        var statusFilter = Normalize(status);
        if (statusFilter is not null && statusFilter != "ALL" && !Statuses.Contains(statusFilter))
        {
            return ApiErrors.Validation("status must be ALL, IN_STOCK, SOLD, IN_SERVICE, REPLACED, RETURNED_SUPPLIER or SCRAPPED.");
        }
        // ALL is accepted as input but stored as null, so the @Status IS NULL branch in the query
        // turns the filter off.
        if (statusFilter == "ALL") statusFilter = null;

        var companyId = await scope.CompanyIdAsync(ct);
        // Gives 300 rows when no limit is sent and keeps the value within 1..1000: 0 becomes 1 and
        // 5000 becomes 1000.
        var take = Math.Clamp(limit ?? 300, 1, 1000);
        var term = string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        // The term is wrapped for ILIKE, so "abc" matches any serial number, item code or item
        // name that contains it, in any case.
        var like = term is null ? null : "%" + term + "%";

        await using var conn = await db.OpenConnectionAsync(ct);
        // WarrantyDaysLeft goes negative once the warranty has ended; an end three days in the
        // past gives -3. Item and warehouse codes are compared for exact equality after Normalize
        // has upper-cased them.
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
       (su.warranty_end IS NOT NULL AND su.warranty_end < talroria_local_today()) AS WarrantyExpired,
       CASE WHEN su.warranty_end IS NULL THEN NULL ELSE (su.warranty_end - talroria_local_today())::int END AS WarrantyDaysLeft,
       d.doc_no AS CurrentDocNo,
       d.doc_type AS CurrentDocType,
       d.doc_date::text AS CurrentDocDate,
       su.updated_at AS UpdatedAt
FROM serial_unit su
JOIN item i ON i.id = su.item_id AND i.company_id = su.company_id AND NOT i.is_deleted
LEFT JOIN warehouse w ON w.id = su.warehouse_id AND w.company_id = su.company_id AND NOT w.is_deleted
LEFT JOIN rack r ON r.id = su.rack_id AND r.company_id = su.company_id AND NOT r.is_deleted
LEFT JOIN doc d ON d.id = su.current_doc_id AND d.company_id = su.company_id AND NOT d.is_deleted
WHERE su.company_id = @CompanyId AND NOT su.is_deleted
  AND (@Status IS NULL OR su.status = @Status)
  AND (@ItemCode IS NULL OR i.code = @ItemCode)
  AND (@WarehouseCode IS NULL OR w.code = @WarehouseCode)
  AND (@Term IS NULL OR su.serial_no ILIKE @Like OR i.code ILIKE @Like OR i.name ILIKE @Like)
ORDER BY su.updated_at DESC, su.serial_no
LIMIT @Limit
""",
            new
            {
                CompanyId = companyId,
                Status = statusFilter,
                ItemCode = Normalize(itemCode),
                WarehouseCode = Normalize(warehouseCode),
                Term = term,
                Like = like,
                Limit = take
            },
            cancellationToken: ct))).AsList();

        // The counts cover only the rows returned, so they are capped by the limit and are not
        // company-wide totals.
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

    public static async Task<IResult> ReplaceAsync(
        ImeiReplacementRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TalroriaServiceConnect) is { } blocked) return blocked;
        if (string.IsNullOrWhiteSpace(req.OldSerialNo)) return ApiErrors.Validation("oldSerialNo is required.");
        if (string.IsNullOrWhiteSpace(req.NewSerialNo)) return ApiErrors.Validation("newSerialNo is required.");
        // The comparison trims and ignores case, so "ab12" and " AB12 " count as the same unit and
        // are rejected.
        if (string.Equals(req.OldSerialNo.Trim(), req.NewSerialNo.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return ApiErrors.Validation("oldSerialNo and newSerialNo must be different.");
        }

        // A blank mode defaults to WARRANTY, and spaces become underscores, so "supplier claim"
        // passes as SUPPLIER_CLAIM.
        var mode = NormalizeMode(req.Mode);
        if (!ReplacementModes.Contains(mode)) return ApiErrors.Validation("mode must be WARRANTY, CHARGEABLE or SUPPLIER_CLAIM.");
        // A null charge passes this check and is written as 0 in the extra JSON.
        if (req.ChargeAmount is < 0) return ApiErrors.Validation("chargeAmount cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        // The date is checked before a connection is opened. A blank date stays null, and the SQL
        // later falls back to the local date.
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE locks the old unit's row until commit, so two concurrent replacements of the
        // same unit are serialized; the lock is held through posting until the status writes commit.
        var old = await LoadSerialForUpdateAsync(conn, tx, companyId, req.OldSerialNo, ct);
        // Each early return disposes the transaction without a commit, which rolls it back and
        // releases any row locks already taken.
        if (old is null) return ApiErrors.Validation($"oldSerialNo '{req.OldSerialNo.Trim()}' was not found.");
        // Any other status is accepted for the old unit, including IN_STOCK and RETURNED_SUPPLIER.
        if (old.Status is "REPLACED" or "SCRAPPED") return ApiErrors.Validation($"oldSerialNo '{old.SerialNo}' is {old.Status}; it cannot be replaced.");

        // The second lock is taken after the first, so the old unit is always locked before the
        // replacement unit.
        var replacement = await LoadSerialForUpdateAsync(conn, tx, companyId, req.NewSerialNo, ct);
        if (replacement is null) return ApiErrors.Validation($"newSerialNo '{req.NewSerialNo.Trim()}' was not found.");
        if (replacement.Status != "IN_STOCK") return ApiErrors.Validation($"newSerialNo '{replacement.SerialNo}' is {replacement.Status}; replacement unit must be IN_STOCK.");

        var customer = await ResolvePartyAsync(conn, tx, companyId, req.CustomerCode, ct);
        if (customer.Error is not null) return customer.Error;
        var oldWarehouse = await ResolveWarehouseAsync(conn, tx, companyId, req.OldUnitToWarehouseCode, ct);
        if (oldWarehouse.Error is not null) return oldWarehouse.Error;
        var newWarehouse = await ResolveWarehouseAsync(conn, tx, companyId, req.NewUnitFromWarehouseCode, ct);
        if (newWarehouse.Error is not null) return newWarehouse.Error;
        // The warehouse check runs only when the request names a source warehouse and the unit has
        // a warehouse; a unit with no warehouse passes.
        if (newWarehouse.Row?.Id is { } expectedWarehouse && replacement.WarehouseId is { } actualWarehouse && actualWarehouse != expectedWarehouse)
        {
            return ApiErrors.Validation($"newSerialNo '{replacement.SerialNo}' is not in warehouse '{newWarehouse.Row.Code}'.");
        }

        // The same JSON is stored on both the doc and its single line, so the posting engine and
        // the listings can read the swap details without extra columns.
        var extra = JsonSerializer.Serialize(new
        {
            oldSerialNo = old.SerialNo,
            newSerialNo = replacement.SerialNo,
            customerCode = customer.Row?.Code ?? NullIfBlank(req.CustomerCode),
            mode,
            oldUnitToWarehouseCode = oldWarehouse.Row?.Code,
            newUnitFromWarehouseCode = newWarehouse.Row?.Code,
            chargeAmount = req.ChargeAmount ?? 0m,
            chargeItemCode = Normalize(req.ChargeItemCode),
            technicianCode = Normalize(req.TechnicianCode),
            notes = NullIfBlank(req.Notes)
        }, WebJson);

        // The IMR document's line carries the replacement unit's item and serial number, not the
        // old unit's.
        var docId = await InsertSerialDocAsync(conn, tx, companyId, branchId, userId, "IMR", docDate, customer.Row?.Id,
            replacement.ItemId, replacement.SerialNo, extra, NullIfBlank(req.Notes), ct);

        // The draft is posted in this transaction, so both unit locks hold until the status writes
        // commit; if posting throws, the draft is rolled back and no serial unit is changed.
        SubmitResult result;
        try
        {
            // This overload takes the open connection and transaction, so posting joins the
            // transaction that holds the unit locks.
            result = await posting.SubmitAsync(conn, tx, docId, userId, ct);
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }

        // The unit updates share the posting's transaction, so a failure here also undoes the
        // posted document. The old unit keeps its current warehouse when no
        // oldUnitToWarehouseCode was given, because COALESCE falls back to the existing value.
        await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE serial_unit
SET status = 'REPLACED',
    warehouse_id = COALESCE(@OldToWarehouseId, warehouse_id),
    current_doc_id = @DocId,
    updated_by = @UserId
WHERE id = @OldId
""",
            new { OldId = old.Id, OldToWarehouseId = oldWarehouse.Row?.Id, DocId = result.DocId, UserId = userId },
            tx, cancellationToken: ct));

        // The new unit leaves stock and takes over the old unit's warranty. Its start is the old
        // start, or else the document date, or else today; its end is copied as is and may be
        // null.
        var issued = await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE serial_unit
SET status = 'SOLD',
    warehouse_id = NULL,
    warranty_start = COALESCE(@WarrantyStart::date, @DocDate::date, talroria_local_today()),
    warranty_end = @WarrantyEnd::date,
    current_doc_id = @DocId,
    updated_by = @UserId
WHERE id = @NewId AND status = 'IN_STOCK'
""",
            new
            {
                NewId = replacement.Id,
                WarrantyStart = old.WarrantyStart,
                WarrantyEnd = old.WarrantyEnd,
                DocDate = docDate,
                DocId = result.DocId,
                UserId = userId
            },
            tx, cancellationToken: ct));
        // Returning here skips the commit, so the posted document and the old unit's REPLACED
        // status are rolled back as well.
        if (issued == 0) return ApiErrors.Validation($"newSerialNo '{replacement.SerialNo}' is no longer IN_STOCK; replacement unit must be IN_STOCK.");

        await tx.CommitAsync(ct);

        // DocId and DocNo come from the posting result, not from the draft insert.
        return Results.Ok(new SerialWorkflowResult(result.DocId, result.DocNo));
    }

    /// <summary>
    /// Jobs are WRJ docs; their status, serial number, complaint and other fields are read from the
    /// extra JSON.
    /// </summary>
    public static async Task<IResult> ListWarrantyJobsAsync(
        string? status,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TalroriaServiceConnect) is { } blocked) return blocked;
        var statusFilter = Normalize(status);
        if (statusFilter is not null && statusFilter != "ALL" && !WarrantyStatuses.Contains(statusFilter))
        {
            return ApiErrors.Validation("status must be ALL, RECEIVED, DIAGNOSED, SENT_SUPPLIER, REPAIR, READY or DELIVERED.");
        }
        // As in ListAsync, ALL turns the filter off by becoming null.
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

    public static async Task<IResult> CreateWarrantyJobAsync(
        WarrantyJobRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TalroriaServiceConnect) is { } blocked) return blocked;
        // Unlike ReplaceAsync, a unit in any status except SCRAPPED may be booked in.
        if (string.IsNullOrWhiteSpace(req.SerialNo)) return ApiErrors.Validation("serialNo is required.");
        if (req.EstimateAmount is < 0) return ApiErrors.Validation("estimateAmount cannot be negative.");

        // A missing status defaults to RECEIVED. An unknown status normalizes to null and is
        // rejected just below.
        var status = NormalizeWarrantyStatus(req.Status ?? "RECEIVED");
        if (status is null) return ApiErrors.Validation("status must be RECEIVED, DIAGNOSED, SENT_SUPPLIER, REPAIR, READY or DELIVERED.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var serial = await LoadSerialForUpdateAsync(conn, tx, companyId, req.SerialNo, ct);
        if (serial is null) return ApiErrors.Validation($"serialNo '{req.SerialNo.Trim()}' was not found.");
        if (serial.Status == "SCRAPPED") return ApiErrors.Validation($"serialNo '{serial.SerialNo}' is SCRAPPED.");

        var customer = await ResolvePartyAsync(conn, tx, companyId, req.CustomerCode, ct);
        if (customer.Error is not null) return customer.Error;

        var extra = JsonSerializer.Serialize(new
        {
            serialNo = serial.SerialNo,
            customerCode = customer.Row?.Code ?? NullIfBlank(req.CustomerCode),
            status,
            complaint = NullIfBlank(req.Complaint),
            diagnosis = NullIfBlank(req.Diagnosis),
            estimateAmount = req.EstimateAmount ?? 0m,
            technicianCode = Normalize(req.TechnicianCode)
        }, WebJson);

        // The doc notes fall back to the complaint only when Notes is null. A whitespace-only
        // Notes is not null, so ?? keeps it and NullIfBlank then turns it into null.
        var docId = await InsertSerialDocAsync(conn, tx, companyId, branchId, userId, "WRJ", docDate, customer.Row?.Id,
            serial.ItemId, serial.SerialNo, extra, NullIfBlank(req.Notes ?? req.Complaint), ct);

        // Unlike ReplaceAsync, the draft is committed before posting, so the unit lock ends here.
        // Posting and the status update then each run outside this transaction.
        await tx.CommitAsync(ct);

        SubmitResult result;
        try
        {
            // This overload takes no connection or transaction, so posting runs in its own scope
            // against the committed draft.
            result = await posting.SubmitAsync(docId, userId, ct);
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }

        // A job at RECEIVED leaves the unit IN_SERVICE, since every status other than
        // SENT_SUPPLIER and DELIVERED maps to IN_SERVICE.
        await SetSerialWorkflowStatusAsync(db, serial.Id, MapSerialStatus(status), result.DocId, userId, ct);
        return Results.Ok(new SerialWorkflowResult(result.DocId, result.DocNo));
    }

    /// <summary>
    /// Changes the job's status in its extra JSON and moves the linked unit to the matching serial
    /// status, both in one transaction. It does not post anything.
    /// </summary>
    public static async Task<IResult> UpdateWarrantyJobStatusAsync(
        Guid id,
        WarrantyJobStatusRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.TalroriaServiceConnect) is { } blocked) return blocked;
        var status = NormalizeWarrantyStatus(req.Status);
        if (status is null) return ApiErrors.Validation("status must be RECEIVED, DIAGNOSED, SENT_SUPPLIER, REPAIR, READY or DELIVERED.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // FOR UPDATE locks the job doc, so concurrent status changes to the same job are applied
        // one after another.
        var job = await conn.QuerySingleOrDefaultAsync<WarrantyJobForUpdate>(new CommandDefinition(
            """
SELECT d.id AS Id, d.extra->>'serialNo' AS SerialNo
FROM doc d
WHERE d.id = @Id AND d.company_id = @CompanyId AND d.doc_type = 'WRJ' AND NOT d.is_deleted
FOR UPDATE
""",
            new { Id = id, CompanyId = companyId },
            tx, cancellationToken: ct));
        // The id must belong to the caller's company and be a WRJ doc; any other id returns
        // NotFound, not a validation error.
        if (job is null) return ApiErrors.NotFound($"Warranty job {id} not found.");

        // Null diagnosis or notes are written as JSON nulls. The || merge drops a null diagnosis so
        // an earlier one stays, while null notes clear earlier notes in extra. The notes key here
        // is in extra, not the doc.notes column the list reads.
        var patch = JsonSerializer.Serialize(new
        {
            status,
            updatedAt = DateTimeOffset.UtcNow,
            diagnosis = NullIfBlank(req.Diagnosis),
            notes = NullIfBlank(req.Notes)
        }, WebJson);

        await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE doc
SET extra = extra || CASE WHEN @Patch::jsonb->'diagnosis' = 'null'::jsonb THEN @Patch::jsonb - 'diagnosis' ELSE @Patch::jsonb END,
    updated_by = @UserId
WHERE id = @Id
""",
            new { Id = id, Patch = patch, UserId = userId },
            tx, cancellationToken: ct));

        // The unit is found through the serial number stored on the job. If that number is blank
        // or the unit no longer exists, only the doc is changed.
        if (!string.IsNullOrWhiteSpace(job.SerialNo))
        {
            var serial = await LoadSerialForUpdateAsync(conn, tx, companyId, job.SerialNo, ct);
            if (serial is not null)
            {
                // The unit's status is overwritten whatever it currently is, and current_doc_id
                // points back at this job.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE serial_unit
SET status = @Status,
    current_doc_id = @DocId,
    updated_by = @UserId
WHERE id = @SerialId
""",
                    new { SerialId = serial.Id, Status = MapSerialStatus(status), DocId = id, UserId = userId },
                    tx, cancellationToken: ct));
            }
        }

        await tx.CommitAsync(ct);
        // Runs on a new connection after the commit, so the response shows the merged extra JSON
        // as stored.
        var updated = await LoadWarrantyJobAsync(db, companyId, id, ct);
        return Results.Ok(updated);
    }

    private static string? Normalize(string? value)
    {
        // Trims and upper-cases; null, empty and whitespace all become null, which callers treat
        // as "not given".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    }

    private static string NormalizeMode(string? value)
    {
        // Only single spaces are replaced, so "supplier  claim" becomes SUPPLIER__CLAIM and fails
        // the mode check.
        return string.IsNullOrWhiteSpace(value) ? "WARRANTY" : value.Trim().ToUpperInvariant().Replace(' ', '_');
    }

    private static string? NormalizeWarrantyStatus(string? value)
    {
        // " sent supplier " becomes SENT_SUPPLIER. Anything not in WarrantyStatuses gives null,
        // and callers turn that into a validation error.
        var normalized = Normalize(value)?.Replace(' ', '_');
        return normalized is not null && WarrantyStatuses.Contains(normalized) ? normalized : null;
    }

    private static string MapSerialStatus(string warrantyStatus)
    {
        // SENT_SUPPLIER gives RETURNED_SUPPLIER and DELIVERED gives SOLD. RECEIVED, DIAGNOSED,
        // REPAIR and READY all give IN_SERVICE.
        return warrantyStatus switch
        {
            "SENT_SUPPLIER" => "RETURNED_SUPPLIER",
            "DELIVERED" => "SOLD",
            _ => "IN_SERVICE"
        };
    }

    private static (string? Date, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        // A blank value is not an error. The null date makes the SQL COALESCE use
        // talroria_local_today().
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        // The format must match exactly, so a month or day without a leading zero is rejected. A
        // valid date is returned in the same canonical form for the ::date casts.
        return DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            ? (date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null)
            : (null, ApiErrors.Validation($"{field} must be a valid YYYY-MM-DD date."));
    }

    /// <summary>
    /// Inserts a DRAFT header and its one line inside the caller's transaction and returns the new
    /// doc id, which callers then pass to posting.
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
        string? extra,
        string? notes,
        CancellationToken ct)
    {
        // The doc number is a unique placeholder, "DRAFT-" plus 32 hex digits. Currency is fixed
        // at AED with rate 1, and every total is zero.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
   currency, fx_rate, subtotal, taxable, vat_total, grand_total, notes, extra, updated_by)
VALUES
  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId,
   'AED', 1, 0, 0, 0, 0, @Notes, @Extra::jsonb, @UserId)
RETURNING id
""",
            new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DocType = docType,
                DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"),
                DocDate = docDate,
                PartyId = partyId,
                Notes = notes,
                Extra = extra,
                UserId = userId
            },
            tx, cancellationToken: ct));

        // The single line has qty 1, rate 0 and no tax code, and the serial number goes in as a
        // one-element array in serial_nos.
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO doc_line
  (doc_id, line_no, item_id, qty, factor, rate, disc_pct, disc_amt,
   tax_code_id, vat_amt, line_total, serial_nos, extra, updated_by)
VALUES
  (@DocId, 1, @ItemId, 1, 1, 0, 0, 0,
   NULL, 0, 0, @Serials, @Extra::jsonb, @UserId)
""",
            new
            {
                DocId = docId,
                ItemId = itemId,
                Serials = new[] { serialNo },
                Extra = extra,
                UserId = userId
            },
            tx, cancellationToken: ct));

        return docId;
    }

    /// <summary>
    /// Runs on its own connection with no transaction, so the update commits at once and does not
    /// depend on any earlier transaction.
    /// </summary>
    private static async Task SetSerialWorkflowStatusAsync(
        NpgsqlDataSource db,
        Guid serialId,
        string status,
        Guid docId,
        Guid userId,
        CancellationToken ct)
    {
        await WithConnectionAsync(db, async conn =>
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
    }

    private static async Task WithConnectionAsync(
        NpgsqlDataSource db,
        Func<NpgsqlConnection, Task> action,
        CancellationToken ct)
    {
        // The connection is disposed once the action finishes, and also when it throws.
        await using var conn = await db.OpenConnectionAsync(ct);
        await action(conn);
    }

    /// <summary>
    /// Must be called inside an open transaction, because FOR UPDATE holds its locks only until
    /// that transaction ends. In PostgreSQL, FOR UPDATE without a table list also locks the joined
    /// item row.
    /// </summary>
    private static Task<SerialRow?> LoadSerialForUpdateAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string serialNo,
        CancellationToken ct)
    {
        // The serial number is trimmed but otherwise matched exactly. If more than one live row
        // matches, QuerySingleOrDefaultAsync throws rather than picking one.
        return conn.QuerySingleOrDefaultAsync<SerialRow>(new CommandDefinition(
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
            tx, cancellationToken: ct));
    }

    private static async Task<(PartyRow? Row, IResult? Error)> ResolvePartyAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        CancellationToken ct)
    {
        // A blank code means no customer and is not an error. A code that is given but not found,
        // or belongs to an inactive party, is an error.
        var normalized = Normalize(code);
        if (normalized is null) return (null, null);
        var row = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
            """
SELECT id AS Id, code AS Code, name AS Name
FROM party
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        // The message quotes the caller's trimmed text, not the upper-cased code that was searched
        // for.
        return row is null
            ? (null, ApiErrors.Validation($"customerCode '{code!.Trim()}' was not found or is inactive."))
            : (row, null);
    }

    private static async Task<(WarehouseRow? Row, IResult? Error)> ResolveWarehouseAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? code,
        CancellationToken ct)
    {
        // Same contract as ResolvePartyAsync. Its error message always names warehouseCode,
        // whichever request field the code came from.
        var normalized = Normalize(code);
        if (normalized is null) return (null, null);
        var row = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            """
SELECT id AS Id, code AS Code
FROM warehouse
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return row is null
            ? (null, ApiErrors.Validation($"warehouseCode '{code!.Trim()}' was not found or is inactive."))
            : (row, null);
    }

    /// <summary>
    /// Uses the same projection as ListWarrantyJobsAsync for a single id. It runs without a
    /// transaction, so it sees only committed data.
    /// </summary>
    private static Task<WarrantyJobDto?> LoadWarrantyJobAsync(
        NpgsqlDataSource db,
        Guid companyId,
        Guid id,
        CancellationToken ct)
    {
        return WithResultConnectionAsync(db, conn => conn.QuerySingleOrDefaultAsync<WarrantyJobDto>(new CommandDefinition(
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
            new { Id = id, CompanyId = companyId }, cancellationToken: ct)), ct);
    }

    /// <summary>
    /// Same as WithConnectionAsync, but returns the action's result before the connection is
    /// disposed.
    /// </summary>
    private static async Task<T> WithResultConnectionAsync<T>(
        NpgsqlDataSource db,
        Func<NpgsqlConnection, Task<T>> action,
        CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        return await action(conn);
    }

    private static string? NullIfBlank(string? value)
    {
        // Trims but keeps case, unlike Normalize, so free-text notes and complaints are stored as
        // typed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Warranty dates are kept as the text SQL returns, so ReplaceAsync can pass them straight back
    /// as parameters with ::date casts.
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
    /// SerialNo is nullable because it comes from the job's extra JSON, which may lack the key.
    /// </summary>
    private sealed record WarrantyJobForUpdate(Guid Id, string? SerialNo);
}
