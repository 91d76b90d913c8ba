/*
 * Serves the Garage import HTTP routes, taking a batch from creation through file staging,
 * checking, per-row decisions, apply or rollback, and finishing. Each handler runs the Garage
 * entitlement gate first and, except the list and vehicle-history readers, runs its body inside
 * GuardedAsync, which turns import, API and Postgres deadlock exceptions into error responses. The
 * handlers that change a batch open one connection and transaction, lock the batch row, change it,
 * commit, and only then write the audit entry. Checking, apply and rollback are handed to
 * GarageImportApplier through an ImportActor. Batch responses are rebuilt by BatchDtoAsync, which
 * adds the live per-entity outcome breakdown to the stored summary.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage.Import;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>Import: takes the files a customer's old system writes, checks them, and brings the data in.
/// Every route is gated on the Garage product. Errors use the standard error shape: a wrong file, an unknown
/// column and a batch that is not in a state to be changed are all answers that explain themselves.</summary>
public static partial class GarageImportApi
{
    // A fiscal year code, as typed in by hand.
    private static readonly Regex FiscalYear = new(@"^[A-Za-z0-9_-]{1,32}$", RegexOptions.CultureInvariant);

    // The stable id a caller passes on a retried POST — generous shape, the obvious colon/dot/underscore kept.
    private static readonly Regex IdempotencyKey = new(@"^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);

    public static void Map(IEndpointRouteBuilder api)
    {
        // Each verb on a batch id has its own handler. The open-jobs route is served here, while
        // the three opening-balance readers are served by GarageImportOpeningApi under the same
        // batch prefix.
        api.MapGet("/garage/import/contract", ContractAsync);
        api.MapPost("/garage/import/batches", CreateBatchAsync);
        api.MapGet("/garage/import/batches", ListBatchesAsync);
        api.MapGet("/garage/import/batches/{id:guid}", GetBatchAsync);
        api.MapPut("/garage/import/batches/{id:guid}", UpdateBatchAsync);
        api.MapDelete("/garage/import/batches/{id:guid}", DiscardAsync);
        api.MapPost("/garage/import/batches/{id:guid}/files/{file}", UploadAsync);
        api.MapDelete("/garage/import/batches/{id:guid}/files/{file}", DeleteFileAsync);
        api.MapPost("/garage/import/batches/{id:guid}/check", CheckAsync);
        api.MapGet("/garage/import/batches/{id:guid}/rows", RowsAsync);
        api.MapPut("/garage/import/batches/{id:guid}/decisions", DecisionsAsync);
        api.MapPost("/garage/import/batches/{id:guid}/apply", ApplyAsync);
        api.MapPost("/garage/import/batches/{id:guid}/rollback", RollbackAsync);
        api.MapPost("/garage/import/batches/{id:guid}/finish", FinishAsync);

        api.MapGet("/garage/import/batches/{id:guid}/open-jobs", OpenJobsAsync);
        api.MapGet("/garage/import/batches/{id:guid}/opening/parties", GarageImportOpeningApi.PartiesAsync);
        api.MapGet("/garage/import/batches/{id:guid}/opening/stock", GarageImportOpeningApi.StockAsync);
        api.MapGet("/garage/import/batches/{id:guid}/opening/check", GarageImportOpeningApi.CheckAsync);
        // This route is keyed by a vehicle id, not a batch id, and reads the history that imports
        // left on that vehicle.
        api.MapGet("/garage/vehicles/{id:guid}/legacy-history", LegacyHistoryAsync);
    }

    // ---------------------------------------------------------------- helpers

    internal static async Task<IResult> GuardedAsync(Func<Task<IResult>> body)
    {
        // Any exception type not caught below propagates unchanged to the caller's pipeline.
        // Callers run the entitlement gate before entering here, so a denied request never reaches
        // the body.
        try
        {
            return await body();
        }
        catch (ImportException failure)
        {
            // Import failures know their own HTTP shape, so they render themselves.
            return failure.ToResult();
        }
        catch (TalroriaApiException failure)
        {
            // Other API failures keep their own code and status, with both extra error fields left
            // null.
            return Results.Json(new ApiError(failure.Code, failure.Message, null, null), statusCode: failure.StatusCode);
        }
        catch (PostgresException pg) when (pg.SqlState == "40P01")
        {
            // Two decisions or applies racing on the same batch deadlock in Postgres. Nothing was kept; send it
            // again.
            return ApiErrors.Conflict("CONCURRENT_UPDATE", "This is being updated by someone else. Try again in a moment.");
        }
    }

    // -------------------------------------------------------------- contract

    public static IResult ContractAsync(IEntitlements ent)
        => GarageAccess.Gate(ent) ?? Results.Ok(ImportContract.ToDto());

    // ----------------------------------------------------------- batch views

    internal static async Task<ImportBatchDto> BatchDtoAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        // Reads without a transaction and without a row lock. The batch row is needed first
        // because FileStatusesAsync takes it as input.
        var batch = await GarageImportStore.GetBatchAsync(conn, null, companyId, id, ct, forUpdate: false);
        var files = await GarageImportStore.FileStatusesAsync(conn, null, batch, ct);

        // The summary stays null while the batch has no stored summary JSON, so the DTO carries no
        // summary in that case.
        ImportSummaryDto? summary = null;
        var stored = ImportJson.Deserialize<ImportSummaryDto>(batch.Summary);
        if (stored != null)
        {
            // The record copy keeps every stored field, and only Entities is replaced next.
            var copy = stored with { };
            // The per-entity breakdown follows the live outcomes, so it is worked out here, on the way out, and
            // never stored.
            var outcomes = await GarageImportApplier.OutcomesAsync(conn, id, ct);
            copy = copy with { Entities = ImportChecks.Entities(outcomes) };
            summary = copy;
        }
        return ToDto(batch, files, summary);
    }

    /// <summary>
    /// Turns a nullable UTC stamp into its ISO text, or null when the stamp is null.
    /// </summary>
    private static string? Iso(DateTime? utc) => utc == null ? null : GarageAccess.Iso(utc.Value);

    /// <summary>The batch as the screens read it: its settings, stamps (ISO), files and the summary worked out on the way out.</summary>
    private static ImportBatchDto ToDto(ImportBatchRow b, IReadOnlyList<ImportFileStatusDto> files, ImportSummaryDto? summary) => new(
        b.Id, b.BatchNo, b.Status, b.SourceScope, b.CutoverDate, b.FiscalYearCode, b.DefaultPlateRegion, b.TargetWarehouseCode,
        b.Currency, b.CurrencyConfirmed, b.AcceptCountMismatch, b.Note, Iso(b.CheckedAt), Iso(b.AppliedAt), Iso(b.RolledBackAt),
        b.HasErrors, b.PayloadClearedAt is not null, files, summary, b.RowVersion, GarageAccess.Iso(b.CreatedAt), b.CreatedByName);

    /// <summary>A batch's creation moment, read back from its own id (uuidv7 — the timestamp is the first twelve hex
    /// digits).</summary>
    internal static DateTime CreatedAt(Guid id)
    {
        // The first twelve hex digits of the "N" form are parsed as milliseconds since the Unix
        // epoch. For example, an id starting with 000000003e8 followed by one more 0 gives 0x3e80
        // = 16000 ms, which is sixteen seconds after the epoch.
        var hex = id.ToString("N")[..12];
        return DateTimeOffset.FromUnixTimeMilliseconds(
                long.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            .UtcDateTime;
    }

    // --------------------------------------------------------------- batches

    public static async Task<IResult> CreateBatchAsync(
        CreateImportBatchRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // A non-null gate result is the ready-made denial response and is returned as is.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            // A missing body or a missing note becomes an empty note. The 500-character limit is
            // checked after trimming.
            var note = req?.Note?.Trim() ?? "";
            if (note.Length > 500) return GarageErrors.Validation("NOTE_TOO_LONG", "note: at most 500 characters.");

            // A blank key counts as no key. A key given after trimming must be 12 to 120
            // characters from the allowed set, so "abc-123" with 7 characters is rejected.
            var key = string.IsNullOrWhiteSpace(req?.IdempotencyKey) ? null : req!.IdempotencyKey!.Trim();
            if (key != null && !IdempotencyKey.IsMatch(key))
                return GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID",
                    "idempotencyKey: 12-120 letters, digits, '.', '_', ':' or '-'.");

            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);

            // The store reports whether the key matched an earlier batch. A replay returns that
            // batch's id and writes no second audit entry.
            var (id, replayed) = await GarageImportStore.CreateBatchAsync(conn, companyId, userId, note, key, ct);
            if (!replayed)
            {
                await audit.WriteAsync("garage.import.created", "garage_import_batch", id, new { });
            }
            var dto = await BatchDtoAsync(conn, companyId, id, ct);
            // A replay answers 200 with the existing batch. A new batch answers 201 with a
            // Location header pointing at it.
            return replayed
                ? Results.Ok(dto)
                : Results.Created($"/api/v1/garage/import/batches/{id}", dto);
        });
    }

    public static async Task<IResult> ListBatchesAsync(
        int? page, int? size, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // GarageAccess.Paging returns an error result for out-of-range input. Here the page size
        // defaults to 20 and is capped at 50.
        var (p, s, paging) = GarageAccess.Paging(page, size, defaultSize: 20, maxSize: 50);
        if (paging != null) return paging;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (rows, total) = await GarageImportStore.ListBatchesAsync(conn, companyId, p, s, ct);
        var items = new List<ImportBatchDto>(rows.Count);
        // Each item is rebuilt through BatchDtoAsync, so list entries have the same shape as a
        // single GET, including the live per-entity breakdown.
        foreach (var r in rows) items.Add(await BatchDtoAsync(conn, companyId, r.Id, ct));
        return Results.Ok(new PagedResult<ImportBatchDto>(items, total, p, s));
    }

    public static async Task<IResult> GetBatchAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // GuardedAsync maps any import exception raised by the lookup, such as an unknown id,
            // to its error response.
            return Results.Ok(await BatchDtoAsync(conn, companyId, id, ct));
        });
    }

    public static async Task<IResult> UpdateBatchAsync(
        Guid id, UpdateImportBatchRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            // All field checks run before any connection is opened. A blank field is passed to the
            // store as null.
            DateOnly? cutover = null;
            if (!string.IsNullOrWhiteSpace(req.CutoverDate))
            {
                // The date must be exactly yyyy-MM-dd and its year must fall between 1990 and 2100
                // inclusive. A year of 1989 parses but is still rejected.
                if (!DateOnly.TryParseExact(req.CutoverDate!.Trim(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) || d.Year < 1990 || d.Year > 2100)
                    return GarageErrors.Validation("CUTOVER_INVALID", ImportReasons.Text("CUTOVER_INVALID"));
                cutover = d;
            }

            string? fy = null;
            if (!string.IsNullOrWhiteSpace(req.FiscalYearCode))
            {
                // The code is upper-cased before matching, so lowercase input is accepted and
                // stored in upper case, up to 32 characters.
                fy = req.FiscalYearCode!.Trim().ToUpperInvariant();
                if (!FiscalYear.IsMatch(fy))
                    return GarageErrors.Validation("FISCAL_YEAR_INVALID", ImportReasons.Text("FISCAL_YEAR_INVALID"));
            }

            string? region = null;
            if (!string.IsNullOrWhiteSpace(req.DefaultPlateRegion))
            {
                // After upper-casing, the region must equal the Code of one of
                // PlateParser.Regions, using an exact string comparison.
                region = req.DefaultPlateRegion!.Trim().ToUpperInvariant();
                if (!PlateParser.Regions.Any(r => r.Code == region))
                    return GarageErrors.Validation("PLATE_REGION_UNKNOWN", ImportReasons.Text("PLATE_REGION_UNKNOWN"));
            }

            // Unlike in CreateBatchAsync, the length check here runs before trimming.
            if (req.Note != null && req.Note.Length > 500)
                return GarageErrors.Validation("NOTE_TOO_LONG", "note: at most 500 characters.");

            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);

            Guid? warehouseId = null;
            if (!string.IsNullOrWhiteSpace(req.TargetWarehouseCode))
            {
                // The warehouse code is matched case-insensitively, only within this company, and
                // only against rows that are not deleted.
                warehouseId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT id FROM warehouse WHERE company_id = @C AND upper(code) = upper(@Code) AND NOT is_deleted LIMIT 1",
                    new { C = companyId, Code = req.TargetWarehouseCode!.Trim() }, cancellationToken: ct));
                if (warehouseId == null)
                    return GarageErrors.Validation("WAREHOUSE_NOT_FOUND", ImportReasons.Text("WAREHOUSE_NOT_FOUND"));
            }

            // Confirming the currency takes the company's current one — there is exactly one per company.
            string? currency = null;
            // When CurrencyConfirmed is false or null, the currency stays null and no company
            // lookup is made.
            if (req.CurrencyConfirmed == true)
            {
                var rawC = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT base_currency FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct));
                currency = rawC?.Trim();
            }

            // The caller's RowVersion is passed through with the new settings, and clearWarehouse
            // is always false from this route.
            await GarageImportStore.UpdateSettingsAsync(conn, companyId, id, req.RowVersion, userId,
                cutover: cutover, fiscalYear: fy, region: region, warehouseId: warehouseId,
                clearWarehouse: false, currency: currency,
                confirmed: req.CurrencyConfirmed, acceptMismatch: req.AcceptCountMismatch,
                note: req.Note?.Trim(), ct);

            // The answer is rebuilt after the update, so the client receives the new RowVersion
            // and stamps.
            return Results.Ok(await BatchDtoAsync(conn, companyId, id, ct));
        });
    }

    public static async Task<IResult> DiscardAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The lock, the payload clear and the status change all happen in one transaction, so
            // either all of them are kept or none is.
            await using var tx = await conn.BeginTransactionAsync(ct);

            // The locked read supplies BatchNo for the audit entry and holds the row until commit.
            var batch = await GarageImportStore.GetBatchAsync(conn, tx, companyId, id, ct, forUpdate: true);
            // The uploaded data goes along with it: a discarded import holds nothing worth keeping.
            await GarageImportStore.ClearPayloadAsync(conn, tx, id, userId, ct);
            // The status changes only from DRAFT or CHECKED, and the same update marks the batch
            // deleted.
            await GarageImportStore.SetStatusAsync(conn, tx, companyId, id,
                ["DRAFT", "CHECKED"], "DISCARDED", userId, ct, extraSet: "is_deleted = true");
            await tx.CommitAsync(ct);

            // Written after the commit: a lost audit row is a lost log line, not a lost discard.
            await audit.WriteAsync("garage.import.discarded", "garage_import_batch", id,
                new { batchNo = batch.BatchNo });
            // Discarding answers 204 with no body.
            return Results.NoContent();
        });
    }

    // ----------------------------------------------------------------- files

    /// <summary>An upload is a JSON body holding the rows of one file, sent in parts. A part is checked and staged as
    /// it arrives; the batch must still be open for staging, and <c>replace</c> clears the file's earlier rows
    /// first.</summary>
    public static async Task<IResult> UploadAsync(
        Guid id, string file, UploadImportRowsRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            // The file name from the route picks the contract's file spec. An unknown name is
            // rejected before the body is examined.
            var spec = ImportContract.ByFileName(file);
            if (spec == null) return GarageErrors.Validation("FILE_UNKNOWN", ImportReasons.Text("FILE_UNKNOWN"));

            // A part may hold at most 1000 rows.
            if (req?.Rows == null) return GarageErrors.Validation("ROW_INVALID", ImportReasons.Text("ROW_INVALID"));
            if (req.Rows.Count > 1000)
                return GarageErrors.Validation("ROWS_TOO_MANY", ImportReasons.Text("ROWS_TOO_MANY"));

            // 5 MB is measured in .NET chars (2 bytes each) before any string is re-allocated.
            long chars = 0;
            foreach (var r in req.Rows)
            {
                // Each row needs a row number of at least 1 and at most 80 cells. A null row is
                // rejected.
                if (r == null || r.RowNo < 1 || r.Cells == null || r.Cells.Count > 80)
                    return GarageErrors.Validation("ROW_INVALID",
                        ImportReasons.Text("ROW_INVALID") + " Row numbers start at 1 and a row has at most 80 columns.");
                // Both key and value lengths count toward the size. A null key or null value
                // counts as zero.
                chars += r.Cells.Sum(c => (long)(c.Key?.Length ?? 0) + (c.Value?.Length ?? 0));
            }
            // 5242880 is 5 * 1024 * 1024 bytes. For example, 3,000,000 chars become 6,000,000
            // bytes, which is over the limit, so the part is rejected.
            if (chars * 2 > 5242880L)
                return GarageErrors.Validation("ROWS_TOO_MANY", "Send at most 5 MB at a time.");
            // Duplicate row numbers are detected only within this part, not against rows staged by
            // earlier parts.
            if (req.Rows.Select(r => r.RowNo).Distinct().Count() != req.Rows.Count)
                return GarageErrors.Validation("ROW_INVALID", "The same row number is in this part twice.");

            // Unknown columns are dropped, not kept, and reported back as a sorted set on the file's status.
            var ignored = new SortedSet<string>(StringComparer.Ordinal);
            var found = new HashSet<string>(StringComparer.Ordinal);
            // Both sets are filled across all rows of the part. Canonical returns each row's cells
            // keyed by contract column name.
            var mapped = req.Rows.Select(r => (r.RowNo, Canonical(spec, r.Cells, ignored, found))).ToList();

            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            // Staging needs the batch locked and still open for staging. Every validation above
            // runs before this lock is taken.
            var batch = await GarageImportStore.LockForStagingAsync(conn, tx, companyId, id, userId, ct);
            int rows;
            // The manifest file does not stage rows. It stores its single row's cells on the batch
            // itself.
            if (spec.Entity == "MANIFEST")
            {
                // Returning here leaves the transaction uncommitted, and disposing it rolls it
                // back, so nothing from this part is kept.
                if (mapped.Count != 1)
                    return GarageErrors.Validation("ROW_INVALID", "The manifest has exactly one row.");

                var cells = mapped[0].Item2;
                var sourceDatabase = ImportCells.Get(cells, "database")?.Trim();
                var oldCompany = ImportCells.Get(cells, "old_company_id")?.Trim();
                // A scope is built only when both cells are present. It is lower-cased, so
                // database "Main" with old_company_id "07" gives "main/07".
                var sourceScope = sourceDatabase != null && oldCompany != null ? $"{sourceDatabase}/{oldCompany}".ToLowerInvariant() : null;
                // A scope of an unusable length is dropped rather than stored.
                if (sourceScope is { Length: < 3 or > 160 })
                    sourceScope = null;
                // The manifest's defaults come from the company itself.
                var (corpCode, corpName) = await GarageImportApplier.ManifestDefaultsAsync(conn, tx, companyId, ct);
                await GarageImportStore.SaveManifestAsync(conn, tx, batch, userId, cells,
                    scope: sourceScope, baseCurrency: corpCode, defaultRegion: corpName, ct);
                rows = 1;
            }
            else
            {
                // With replace set, earlier rows of this entity are deleted inside the same
                // transaction before the new part is staged.
                if (req.Replace)
                    await GarageImportStore.DeleteEntityRowsAsync(conn, tx, id, spec.Entity, ct);

                // Each row keeps its number, a source key derived from entity, row number and
                // cells, the cells as JSON, and a hash of the cells.
                var inputs = mapped.Select(m => new GarageImportStore.StageInput(
                    m.RowNo, ImportContract.SourceKeyOf(spec.Entity, m.RowNo, m.Item2),
                    ImportJson.Serialize(m.Item2), ImportRowHash.Of(m.Item2))).ToList();
                // An empty part stages nothing but is still counted and committed.
                if (inputs.Count > 0)
                    await GarageImportStore.StageRowsAsync(conn, tx, companyId, id, spec.Entity, inputs, userId, ct);

                // Counting runs after staging and inside the transaction, so the new part is
                // included in the totals. Rolling back undoes both the staging and any replace.
                var (kept, total) = await GarageImportStore.CountsAsync(conn, tx, id, spec.Entity, ct);
                // kept is compared to 20,000 and total to 100,000, which are the per-file and
                // per-import limits shown in the message.
                if (kept > 20000 || total > 100000)
                {
                    await tx.RollbackAsync(ct);
                    return GarageErrors.Validation("BATCH_TOO_LARGE",
                        ImportReasons.Text("BATCH_TOO_LARGE")
                        + $" (at most {20000:N0} rows per file and {100000:N0} per import)");
                }
                rows = kept;
            }

            // The audit entry is written only after the commit, and it records the part's own row
            // count, not the file's total.
            await tx.CommitAsync(ct);
            await audit.WriteAsync("garage.import.files", "garage_import_batch", id,
                new { file = spec.File, chunkNo = req.ChunkNo, rows = req.Rows.Count, replace = req.Replace });
            // For non-manifest files the status reports the file's kept count, and for the
            // manifest it reports 1. Found and ignored columns are reported from this part alone.
            return Results.Ok(GarageImportStore.Status(spec, rows, found, ignored.ToList()));
        });
    }

    private static Dictionary<string, string> Canonical(
        ImportContract.FileSpec spec, IReadOnlyDictionary<string, string> cells,
        SortedSet<string> ignored, HashSet<string> found)
    {
        // Cells are keyed by the contract's column name; unknown columns are dropped and noted in the ignored set.
        var acc = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (header, value) in cells)
        {
            // Headers are normalized before lookup, and ignored headers are kept trimmed but
            // otherwise as the caller sent them. Blank headers are dropped without being noted.
            var column = spec.ColumnByKey(ImportContract.NormalizeKey(header));
            if (column == null)
            {
                if (!string.IsNullOrWhiteSpace(header)) ignored.Add(header.Trim());
                continue;
            }
            // Found marks the column even when its value ends up unused or empty.
            found.Add(column.Name);
            // A column sent twice keeps its first non-empty value.
            if (!acc.TryGetValue(column.Name, out var existing) || string.IsNullOrWhiteSpace(existing))
                acc[column.Name] = value;
        }
        // For example, if a column arrives first as "" and then as "AB12", the result holds
        // "AB12". If it arrives first as "AB12", any later value is ignored.
        return acc;
    }

    public static async Task<IResult> DeleteFileAsync(
        Guid id, string file, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var spec = ImportContract.ByFileName(file);
            if (spec == null) return GarageErrors.Validation("FILE_UNKNOWN", ImportReasons.Text("FILE_UNKNOWN"));

            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            // The same staging lock as an upload applies, so a file can only be removed while the
            // batch is still open for staging.
            await GarageImportStore.LockForStagingAsync(conn, tx, companyId, id, userId, ct);
            // Removing the manifest clears its stored cells on the batch, while other files delete
            // their staged rows for that entity.
            if (spec.Entity == "MANIFEST")
                await GarageImportStore.ClearManifestAsync(conn, tx, id, userId, ct);
            else
                await GarageImportStore.DeleteEntityRowsAsync(conn, tx, id, spec.Entity, ct);

            await tx.CommitAsync(ct);
            return Results.NoContent();
        });
    }

    // ----------------------------------------------------------------- check

    public static async Task<IResult> CheckAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, SecuritySchema schema, IAuditWriter audit, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            // The actor bundles the company, the user and the services the applier needs for
            // checking.
            var actor = await ImportActor.CreateAsync(ent, db, scope, users, schema, audit, ct);
            var summary = await GarageImportApplier.CheckAsync(actor, id, ct);
            return Results.Ok(summary);
        });
    }

    public static async Task<IResult> RowsAsync(
        Guid id, string? entity, string? action, string? reason, string? status, int? page, int? size,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            // Validated against the files' own vocabularies: "you asked for an entity that does not exist" is an
            // answer worth giving rather than an empty page that looks like a clean import.
            var entityCode = string.IsNullOrWhiteSpace(entity) ? null : entity!.Trim().ToUpperInvariant();
            if (entityCode != null && !ImportContract.PlanOrder.Contains(entityCode))
                return GarageErrors.Validation("ENTITY_UNKNOWN", ImportReasons.Text("ENTITY_UNKNOWN"));
            var act = string.IsNullOrWhiteSpace(action) ? null : action!.Trim().ToUpperInvariant();
            if (act != null && !ImportPlanner.Actions.Contains(act))
                return GarageErrors.Validation("ACTION_UNKNOWN", ImportReasons.Text("ACTION_UNKNOWN"));

            // Rows default to 50 per page and are capped at 200.
            var (p, s, paging) = GarageAccess.Paging(page, size, defaultSize: 50, maxSize: 200);
            if (paging != null) return paging;

            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The batch is read only so that the lookup happens for this company before any rows
            // are paged.
            await GarageImportStore.GetBatchAsync(conn, null, companyId, id, ct, forUpdate: false);
            var rowsPage = await GarageImportStore.RowsPageAsync(conn, id, entityCode, act,
                string.IsNullOrWhiteSpace(reason) ? null : reason!.Trim(),
                string.IsNullOrWhiteSpace(status) ? null : status!.Trim().ToUpperInvariant(), p, s, ct);
            return Results.Ok(rowsPage);
        });
    }

    public static async Task<IResult> DecisionsAsync(
        Guid id, ImportDecisionRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, SecuritySchema schema, IAuditWriter audit, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            // A request needs at least one item or a bulk instruction. An empty item list with no
            // bulk is rejected.
            if (req == null || ((req.Items == null || req.Items.Count == 0) && req.Bulk == null))
                return GarageErrors.Validation("DECISION_INVALID", ImportReasons.Text("DECISION_INVALID"));

            var actor = await ImportActor.CreateAsync(ent, db, scope, users, schema, audit, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            // The batch row stays locked until commit, so concurrent decisions or applies on it
            // are serialized.
            var batch = await GarageImportStore.GetBatchAsync(conn, tx, actor.CompanyId, id, ct, forUpdate: true);
            if (batch.Status != "CHECKED")
                throw ImportException.State("Decisions are made on a checked import, before it runs.");

            // All rows of the batch are loaded once, and both items and bulk are checked against
            // this snapshot.
            var rows = await GarageImportStore.LoadRowsAsync(conn, tx, id, null, ct);
            var byId = rows.ToDictionary(r => r.Id);

            var changed = 0;
            foreach (var item in req.Items ?? [])
            {
                var decision = item.Decision?.Trim().ToUpperInvariant() ?? "";
                // An item is valid only if its row exists in this batch, still needs a decision,
                // and is offered the decision given its reason, match and merge row. The first
                // invalid item returns without committing, so decisions already set in this
                // request are rolled back.
                if (!byId.TryGetValue(item.RowId, out var row) || row.Action != "NEEDS_DECISION"
                    || !ImportPlanner.Offers(row.ReasonCode, row.MatchId, row.MergeRowNo, decision))
                    return GarageErrors.Validation("DECISION_INVALID", ImportReasons.Text("DECISION_INVALID"));
                // The store's return value is added to the count of changed rows.
                changed += await GarageImportStore.SetDecisionAsync(conn, tx, id, row.Id, decision, actor.UserId, ct);
            }

            if (req.Bulk is { } bulk)
            {
                var entity = bulk.Entity?.Trim().ToUpperInvariant() ?? "";
                var decision = bulk.Decision?.Trim().ToUpperInvariant() ?? "";
                // Unlike item decisions, a bulk decision must also appear in
                // ImportPlanner.Decisions.
                if (!ImportContract.PlanOrder.Contains(entity))
                    return GarageErrors.Validation("ENTITY_UNKNOWN", ImportReasons.Text("ENTITY_UNKNOWN"));
                if (!ImportPlanner.Decisions.Contains(decision))
                    return GarageErrors.Validation("DECISION_INVALID", ImportReasons.Text("DECISION_INVALID"));

                // A bulk decision only touches rows of that entity that still need a decision and
                // are offered it. Other rows are skipped without an error.
                foreach (var row in rows.Where(r => r.Entity == entity && r.Action == "NEEDS_DECISION"
                                                    && ImportPlanner.Offers(r.ReasonCode, r.MatchId, r.MergeRowNo, decision)))
                    changed += await GarageImportStore.SetDecisionAsync(conn, tx, id, row.Id, decision, actor.UserId, ct);
            }

            await tx.CommitAsync(ct);
            await audit.WriteAsync("garage.import.decided", "garage_import_batch", id, new { changed });
            // The check runs after commit, through the actor's own connection, so it sees the
            // newly set decisions.
            return Results.Ok(await GarageImportApplier.CheckAsync(actor, id, ct)); // the decisions may change the summary
        });
    }

    // ------------------------------------------------------------- apply etc

    public static Task<IResult> ApplyAsync(
        Guid id, ImportApplyRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, SecuritySchema schema, IAuditWriter audit, CancellationToken ct)
        => ApplyCoreAsync(id, req, ent, db, scope, users, schema, audit, ImportRunOptions.Default, ct);

    /// <summary>Apply, with run <paramref name="options"/>; the public route passes the default ones.</summary>
    internal static async Task<IResult> ApplyCoreAsync(
        Guid id, ImportApplyRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, SecuritySchema schema, IAuditWriter audit,
        ImportRunOptions options, CancellationToken ct)
    {
        // The gate is checked here rather than in the public wrapper, so callers that pass their
        // own options go through it as well.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            // A missing body or Confirm set to false is rejected before the actor is built.
            if (req == null || !req.Confirm) return GarageErrors.Validation("CONFIRM_REQUIRED", ImportReasons.Text("CONFIRM_REQUIRED"));
            var actor = await ImportActor.CreateAsync(ent, db, scope, users, schema, audit, ct);
            var result = await GarageImportApplier.ApplyAsync(actor, id, options, ct);
            return Results.Ok(result);
        });
    }

    public static Task<IResult> RollbackAsync(
        Guid id, ImportRollbackRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, SecuritySchema schema, IAuditWriter audit, CancellationToken ct)
        => RollbackCoreAsync(id, req, ent, db, scope, users, schema, audit, ImportRunOptions.Default, ct);

    /// <summary>Rollback, with run <paramref name="options"/> (see <see cref="ApplyCoreAsync"/>).</summary>
    internal static async Task<IResult> RollbackCoreAsync(
        Guid id, ImportRollbackRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, SecuritySchema schema, IAuditWriter audit,
        ImportRunOptions options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            if (req == null || !req.Confirm) return GarageErrors.Validation("CONFIRM_REQUIRED", ImportReasons.Text("CONFIRM_REQUIRED"));
            var reason = req.Reason?.Trim() ?? "";
            // The reason is measured after trimming and must be 5 to 300 characters, so "oops",
            // with 4 characters, is rejected.
            if (reason.Length is < 5 or > 300) return GarageErrors.Validation("REASON_REQUIRED", ImportReasons.Text("REASON_REQUIRED"));
            var actor = await ImportActor.CreateAsync(ent, db, scope, users, schema, audit, ct);
            var result = await GarageImportApplier.RollbackAsync(actor, id, reason, options, ct);
            return Results.Ok(result);
        });
    }

    public static async Task<IResult> FinishAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            var userId = await scope.UserIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            var batch = await GarageImportStore.GetBatchAsync(conn, tx, companyId, id, ct, forUpdate: true);
            // Only an import that ran (or was undone) can be finished; finishing drops the kept payload.
            if (batch.Status is not ("APPLIED" or "ROLLED_BACK"))
                throw ImportException.State("An import can be finished after it ran (or was undone).");
            // The count is taken inside the transaction before ClearPayloadAsync runs, so it
            // records how many rows still held a payload at the moment they were cleared.
            var rows = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT count(*)::int FROM garage_import_row WHERE batch_id = @B AND payload IS NOT NULL",
                new { B = id }, tx, cancellationToken: ct)); // how many rows still held a payload
            await GarageImportStore.ClearPayloadAsync(conn, tx, id, userId, ct);
            await tx.CommitAsync(ct);

            await audit.WriteAsync("garage.import.finished", "garage_import_batch", id, new { rows });
            // This reads on the same connection after commit, without a transaction.
            return Results.Ok(await BatchDtoAsync(conn, companyId, id, ct));
        });
    }

    // -------------------------------------------------------------- readers

    public static async Task<IResult> OpenJobsAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var companyId = await scope.CompanyIdAsync(ct);
            var user = await scope.UserAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The batch is read only so that the lookup for this company happens before the jobs
            // are read.
            await GarageImportStore.GetBatchAsync(conn, null, companyId, id, ct, forUpdate: false);
            // Whether prices are included depends on the current user's permission.
            return Results.Ok(await LegacyHistoryReader.OpenJobsAsync(conn, companyId, id, GarageAccess.CanSeePrices(user), ct));
        });
    }

    public static async Task<IResult> LegacyHistoryAsync(
        Guid id, int? page, int? size, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // History defaults to 20 entries per page and is capped at 100.
        var (p, s, paging) = GarageAccess.Paging(page, size, defaultSize: 20, maxSize: 100);
        if (paging != null) return paging;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This handler is not wrapped in GuardedAsync. Its missing-vehicle case answers 404 from
        // this existence check, which only matches a vehicle of this company that is not deleted.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_vehicle WHERE id = @Id AND company_id = @C AND NOT is_deleted)",
            new { Id = id, C = companyId }, cancellationToken: ct));
        if (!exists) return ApiErrors.NotFound($"Vehicle {id} not found.");

        // Prices and owner details are shown only to users allowed to see them.
        var history = await LegacyHistoryReader.LoadForVehicleAsync(conn, null, companyId, id,
            GarageAccess.CanSeePrices(user), p, s, ct,
            canSeeInsurance: GarageAccess.CanSeeInsurance(user));
        return Results.Ok(history);
    }
}
