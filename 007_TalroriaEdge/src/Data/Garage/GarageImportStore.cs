/*
 * Reads and writes every table of a staged legacy import with Dapper over Npgsql: the batch
 * header, one staged row per source record, the map that ties a source key to the record it
 * produced, and the target tables the data lands in. A batch moves through statuses. It is created
 * and staged while in DRAFT or CHECKED, and each row gets a plan. It then runs under APPLYING,
 * where rows are marked and map entries upserted, and can be undone under ROLLING_BACK. Most
 * methods run in the caller's transaction; CreateBatchAsync and UpdateSettingsAsync open their
 * own. The only state shared across calls is the process-wide cache of foreign-key children that
 * ReferencesAsync uses when deciding whether a created record may be soft-deleted.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain.Garage.Import;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// SQL side of the legacy import: the import_batch / import_row / import_map tables and the target tables the
/// data lands in. Callers pass the connection and, where one is open, the transaction.
/// </summary>
internal static class GarageImportStore
{
    /// <summary>
    /// Target table for JOB map entries. The live checks in LoadMapAsync and MappedTargetAsync
    /// spell the same table name inline, so a rename has to touch those queries too.
    /// </summary>
    internal const string HistoryTable = "garage_history_legacy";

    /// <summary>Backend table behind a map entity (ITEM and SERVICE share the item table).</summary>
    internal static string TargetTableOf(string mapEntity) => mapEntity switch
    {
        "PARTY" => "party",
        "ITEM" or "SERVICE" => "item",
        "VEHICLE" => "garage_vehicle",
        "JOB" => HistoryTable,
        _ => throw new ArgumentOutOfRangeException(nameof(mapEntity)),
    };

    /// <summary>
    /// Callers append their own WHERE. The cutover date comes back as YYYY-MM-DD text, and manifest
    /// and summary come back as JSON text. CreatedByName is the user on the earliest
    /// 'garage.import.created' audit entry, using full_name unless it is empty, otherwise username.
    /// The LEFT JOIN keeps batches with no warehouse, and their TargetWarehouseCode is null.
    /// </summary>
    private const string BatchSelect = """
        SELECT b.id AS Id, b.company_id AS CompanyId, b.batch_no AS BatchNo, b.status AS Status, b.source_scope AS SourceScope,
               to_char(b.cutover_date, 'YYYY-MM-DD') AS CutoverDate, b.fiscal_year_code AS FiscalYearCode,
               b.default_plate_region AS DefaultPlateRegion, b.target_warehouse_id AS TargetWarehouseId, w.code AS TargetWarehouseCode,
               b.currency AS Currency, b.currency_confirmed AS CurrencyConfirmed, b.accept_count_mismatch AS AcceptCountMismatch,
               b.note AS Note, b.manifest::text AS Manifest, b.summary::text AS Summary, b.check_hash AS CheckHash,
               b.checked_at AS CheckedAt, b.apply_started_at AS ApplyStartedAt, b.applied_at AS AppliedAt, b.apply_phase AS ApplyPhase,
               b.has_errors AS HasErrors, b.rolled_back_at AS RolledBackAt, b.rollback_reason AS RollbackReason,
               b.payload_cleared_at AS PayloadClearedAt, b.row_version AS RowVersion, b.created_at AS CreatedAt,
               (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM audit_log a JOIN app_user u ON u.id = a.user_id
                WHERE a.entity = 'garage_import_batch' AND a.entity_id = b.id AND a.event = 'garage.import.created'
                ORDER BY a.at LIMIT 1) AS CreatedByName
        FROM garage_import_batch b
        LEFT JOIN warehouse w ON w.id = b.target_warehouse_id
        """;

    /// <summary>
    /// The warnings array is joined with '|' into one string, so a warning code must never contain
    /// '|'. Callers append their own WHERE and ORDER BY.
    /// </summary>
    private const string RowSelect = """
        SELECT r.id AS Id, r.entity_type AS Entity, r.row_no AS RowNo, r.source_key AS SourceKey, r.payload::text AS Payload,
               r.content_hash AS ContentHash, r.action AS Action, r.reason_code AS ReasonCode, r.reason_text AS ReasonText,
               array_to_string(r.warnings, '|') AS Warnings, r.merge_row_no AS MergeRowNo, r.match_table AS MatchTable,
               r.match_id AS MatchId, r.match_basis AS MatchBasis, r.decision AS Decision, r.status AS Status, r.target_id AS TargetId,
               r.created_refs::text AS CreatedRefs, r.error_code AS ErrorCode, r.error_text AS ErrorText, r.updated_at AS UpdatedAt
        FROM garage_import_row r
        """;

    /// <summary>
    /// One parsed source record. RowNo, together with the batch and entity, is the unique key that
    /// the ON CONFLICT in StageRowsAsync targets, and PayloadJson must be valid JSON because it is
    /// cast to jsonb.
    /// </summary>
    internal sealed record StageInput(int RowNo, string SourceKey, string PayloadJson, string ContentHash);

    // --- Batch header ---

    internal static async Task<(Guid Id, bool Replay)> CreateBatchAsync(NpgsqlConnection conn, Guid companyId,
        Guid userId, string? note, string? idempotencyKey, CancellationToken ct)
    {
        // The method owns this transaction, so the connection must have none open. Disposing the
        // transaction without a commit, as on the BATCH_ACTIVE throw, rolls back and releases the
        // advisory lock.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // A per-company advisory lock serializes creation so the (batch_no) numbering and the one-active rule hold.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtext('garage_import_batch'), hashtext(@C::text))",
            new { C = companyId }, tx, cancellationToken: ct));
        // The key lookup runs inside the advisory lock. A second request with the same key
        // therefore waits for the first to commit and then finds its row, instead of inserting a
        // duplicate.
        if (idempotencyKey != null)
        {
            var dup = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM garage_import_batch WHERE company_id = @C AND idempotency_key = @K",
                new { C = companyId, K = idempotencyKey }, tx, cancellationToken: ct));
            // A replay returns the existing batch id with Replay = true whatever that batch's
            // status now is. The commit only ends the transaction and releases the lock, since
            // nothing was written.
            if (dup is { } replay)
            {
                await tx.CommitAsync(ct);
                return (replay, true);
            }
        }
        // Passing null for the exception means any batch of this company in APPLYING or
        // ROLLING_BACK blocks creation. Batches still in DRAFT or CHECKED do not block it.
        var active = await ActiveBatchAsync(conn, tx, companyId, null, ct);
        if (active != null) throw new ImportException(409, "BATCH_ACTIVE", null);

        // batch_no is the company's highest number plus one, counting soft-deleted batches as
        // well, so numbers are never reused. With batches 1 to 3 present, the new one gets 4; a
        // company with none gets 1. A null note is stored as an empty string.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO garage_import_batch (company_id, batch_no, note, idempotency_key, updated_by)
            VALUES (@C, (SELECT COALESCE(MAX(batch_no), 0) + 1 FROM garage_import_batch WHERE company_id = @C), @Note, @K, @U)
            RETURNING id
            """, new { C = companyId, Note = note ?? "", K = idempotencyKey, U = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return (id, false);
    }

    /// <summary>Another batch in APPLYING or ROLLING_BACK, or null. One runs at a time so two writers never meet the
    /// shared row cursor.</summary>
    internal static Task<Guid?> ActiveBatchAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? except,
        CancellationToken ct) => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
        """
        SELECT id FROM garage_import_batch
        WHERE company_id = @C AND status IN ('APPLYING','ROLLING_BACK') AND NOT is_deleted AND (@X::uuid IS NULL OR id <> @X)
        LIMIT 1
        """, new { C = companyId, X = except }, tx, cancellationToken: ct));

    /// <summary>
    /// The lookup is scoped to the company and ignores soft-deleted batches, so an id from another
    /// company also yields NotFound. With forUpdate, FOR UPDATE OF b locks only the batch row, not
    /// the joined warehouse, until the caller's transaction ends.
    /// </summary>
    internal static async Task<ImportBatchRow> GetBatchAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        Guid id, CancellationToken ct, bool forUpdate = false) =>
        await conn.QuerySingleOrDefaultAsync<ImportBatchRow>(new CommandDefinition(
            BatchSelect + " WHERE b.company_id = @C AND b.id = @Id AND NOT b.is_deleted" + (forUpdate ? " FOR UPDATE OF b" : ""),
            new { C = companyId, Id = id }, tx, cancellationToken: ct))
        ?? throw ImportException.NotFound($"Import {id}");

    /// <summary>
    /// Pages are 1-based: the offset is (page - 1) * size, so page 3 with size 20 skips 40 batches.
    /// The newest batch_no comes first. The total and the page come from two separate queries
    /// without a transaction.
    /// </summary>
    internal static async Task<(List<ImportBatchRow> Items, int Total)> ListBatchesAsync(NpgsqlConnection conn,
        Guid companyId, int page, int size, CancellationToken ct)
    {
        var total = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM garage_import_batch WHERE company_id = @C AND NOT is_deleted", new { C = companyId }, cancellationToken: ct));
        var rows = (await conn.QueryAsync<ImportBatchRow>(new CommandDefinition(
            BatchSelect + " WHERE b.company_id = @C AND NOT b.is_deleted ORDER BY b.batch_no DESC LIMIT @Size OFFSET @Skip",
            new { C = companyId, Size = size, Skip = (page - 1) * size }, cancellationToken: ct))).ToList();
        return (rows, total);
    }

    /// <summary>
    /// Null arguments keep the stored value through COALESCE, so a field cannot be cleared this
    /// way. The only exception is the warehouse, where clearWarehouse = true wins over warehouseId.
    /// Any successful call drops the batch back to DRAFT and nulls check_hash, so the check has to
    /// run again before the import.
    /// </summary>
    internal static async Task UpdateSettingsAsync(NpgsqlConnection conn, Guid companyId, Guid id, long rowVersion, Guid userId,
        DateOnly? cutover, string? fiscalYear, string? region, Guid? warehouseId, bool clearWarehouse,
        string? currency, bool? confirmed, bool? acceptMismatch, string? note, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The row lock keeps the version comparison and the UPDATE atomic with respect to other
        // writers on the same batch.
        var batch = await GetBatchAsync(conn, tx, companyId, id, ct, forUpdate: true);
        // Optimistic concurrency: a stale rowVersion from the client fails with 409 before any
        // status check.
        if (batch.RowVersion != rowVersion) throw new ImportException(409, "ROW_VERSION_CONFLICT", null);
        if (batch.Status is not ("DRAFT" or "CHECKED")) throw ImportException.State("Settings can be changed only before the import runs.");
        // The cutover is sent as an invariant yyyy-MM-dd string and cast to date in SQL, so the
        // server's culture cannot change how it is parsed.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE garage_import_batch
            SET cutover_date = COALESCE(@Cutover::date, cutover_date),
                fiscal_year_code = COALESCE(@Fy, fiscal_year_code),
                default_plate_region = COALESCE(@Region, default_plate_region),
                target_warehouse_id = CASE WHEN @ClearWh THEN NULL ELSE COALESCE(@Wh, target_warehouse_id) END,
                currency = COALESCE(@Currency, currency),
                currency_confirmed = COALESCE(@Confirmed, currency_confirmed),
                accept_count_mismatch = COALESCE(@Accept, accept_count_mismatch),
                note = COALESCE(@Note, note),
                status = 'DRAFT', check_hash = NULL, updated_by = @U
            WHERE id = @Id
            """, new { Id = id, U = userId, Cutover = cutover?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Fy = fiscalYear, Region = region,
                Wh = warehouseId, ClearWh = clearWarehouse, Currency = currency, Confirmed = confirmed, Accept = acceptMismatch, Note = note }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>The batch if files may still be added or removed; a manifest landing on CHECKED drops it back to DRAFT.</summary>
    internal static async Task<ImportBatchRow> LockForStagingAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid id, Guid userId, CancellationToken ct)
    {
        // The batch row stays locked until the caller commits, so two staging requests on the same
        // batch run one after the other.
        var batch = await GetBatchAsync(conn, tx, companyId, id, ct, forUpdate: true);
        if (batch.Status is not ("DRAFT" or "CHECKED"))
            throw ImportException.State("Files can be added or removed only before the import runs. Start a new import for a later export.");
        // Files change, so an earlier check no longer covers them. The status drops to DRAFT and
        // check_hash is cleared.
        if (batch.Status == "CHECKED")
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_import_batch SET status = 'DRAFT', check_hash = NULL, updated_by = @U WHERE id = @Id",
                new { Id = id, U = userId }, tx, cancellationToken: ct));
        // The returned object was read before the reset, so for a CHECKED batch it still reports
        // CHECKED.
        return batch;
    }

    /// <summary>
    /// The manifest JSON is replaced as a whole. For the cutover, fiscal year, currency and region,
    /// the stored value wins and the manifest only fills blanks. This is the reverse of
    /// UpdateSettingsAsync, where the new value wins. The fiscal year is derived as "FY" plus the
    /// cutover year's digits.
    /// </summary>
    internal static async Task SaveManifestAsync(NpgsqlConnection conn, NpgsqlTransaction tx, ImportBatchRow batch, Guid userId,
        IReadOnlyDictionary<string, string> cells, string? scope, string? baseCurrency, string? defaultRegion, CancellationToken ct)
    {
        // The check applies only when both the stored scope and the incoming scope are set, and it
        // compares them ordinally (case-sensitive). A batch without a scope accepts any scope, and
        // a null incoming scope keeps the stored one.
        if (scope != null && batch.SourceScope != null && !string.Equals(batch.SourceScope, scope, StringComparison.Ordinal))
            throw ImportException.Invalid("SCOPE_CHANGED", null);
        // When no cutover date results, the Cutover and Fy parameters are both null and the stored
        // values stay as they are.
        var cutover = ImportCells.ParseDate(ImportCells.Get(cells, "cutover_date"));
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE garage_import_batch
            SET manifest = @Manifest::jsonb,
                source_scope = COALESCE(@Scope, source_scope),
                cutover_date = COALESCE(cutover_date, @Cutover::date),
                fiscal_year_code = COALESCE(fiscal_year_code, @Fy),
                currency = COALESCE(currency, @Currency),
                default_plate_region = COALESCE(default_plate_region, @Region),
                updated_by = @U
            WHERE id = @Id
            """, new { Id = batch.Id, U = userId, Manifest = ImportJson.Serialize(cells), Scope = scope,
                Cutover = cutover == null ? null : ImportCells.Iso(cutover.Value),
                Fy = cutover == null ? null : "FY" + cutover.Value.Year.ToString(CultureInfo.InvariantCulture),
                Currency = baseCurrency, Region = defaultRegion },
            tx, cancellationToken: ct));
    }

    /// <summary>
    /// Nulling source_scope lets the next manifest set any scope without SCOPE_CHANGED. Cutover,
    /// fiscal year, currency and region filled by the earlier manifest stay.
    /// </summary>
    internal static Task ClearManifestAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid batchId, Guid userId,
        CancellationToken ct) => conn.ExecuteAsync(new CommandDefinition(
        "UPDATE garage_import_batch SET manifest = '{}'::jsonb, source_scope = NULL, updated_by = @U WHERE id = @Id",
        new { Id = batchId, U = userId }, tx, cancellationToken: ct));

    /// <summary>Status movement on the WHERE-guarded UPDATE: 0 rows affected means the batch was not in a legal source state.</summary>
    internal static async Task SetStatusAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid id, string[] from,
        string to, Guid userId, CancellationToken ct, string? extraSet = null, object? extra = null)
    {
        // Properties of extra become parameters for the raw SQL fragment in extraSet, which is
        // appended to the SET list. For example, extraSet "apply_phase = @Phase" with extra new {
        // Phase = ... } yields "SET status = @To, updated_by = @U, apply_phase = @Phase".
        var p = new DynamicParameters(extra);
        p.Add("Id", id);
        p.Add("C", companyId);
        // Bound as a text array for status = ANY(@From).
        p.Add("From", from);
        p.Add("To", to);
        p.Add("U", userId);
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_import_batch SET status = @To, updated_by = @U" + (extraSet == null ? "" : ", " + extraSet) +
            "\nWHERE id = @Id AND company_id = @C AND NOT is_deleted AND status = ANY(@From)",
            p, tx, cancellationToken: ct));
        // Zero rows covers a wrong status, another company's id, and a missing or deleted batch;
        // all of them surface as the same state error. With from {"DRAFT","CHECKED"} the message
        // reads "it must be DRAFT or CHECKED".
        if (affected == 0) throw ImportException.State($"This import is not at that step (it must be {string.Join(" or ", from)}).");
    }

    // --- Rows ---

    /// <summary>Stages a whole file. Re-saving a file is a replace, so the caller deletes the entity's rows first;
    /// the ON CONFLICT only keeps the database honest if two requests race.</summary>
    internal static Task StageRowsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid batchId,
        string entity, IReadOnlyList<StageInput> rows, Guid userId, CancellationToken ct) => conn.ExecuteAsync(new CommandDefinition(
        """
        INSERT INTO garage_import_row (company_id, batch_id, entity_type, row_no, source_key, payload, content_hash, status, updated_by)
        SELECT @C, @B, @E, r.n, r.k, r.p::jsonb, r.h, 'STAGED', @U
        FROM unnest(@RowNos::int[], @Keys::text[], @Payloads::text[], @Hashes::text[]) AS r(n, k, p, h)
        ON CONFLICT (batch_id, entity_type, row_no) DO UPDATE
        SET source_key = EXCLUDED.source_key, payload = EXCLUDED.payload, content_hash = EXCLUDED.content_hash,
            action = NULL, reason_code = NULL, reason_text = NULL, warnings = '{}', merge_row_no = NULL, match_table = NULL,
            match_id = NULL, match_basis = NULL, decision = NULL, status = 'STAGED', target_table = NULL, target_id = NULL,
            error_code = NULL, error_text = NULL, updated_by = EXCLUDED.updated_by
        """, new { C = companyId, B = batchId, E = entity, U = userId,
            RowNos = rows.Select(r => r.RowNo).ToArray(), Keys = rows.Select(r => r.SourceKey).ToArray(),
            Payloads = rows.Select(r => r.PayloadJson).ToArray(), Hashes = rows.Select(r => r.ContentHash).ToArray() },
        tx, cancellationToken: ct));

    /// <summary>
    /// This is a hard delete scoped to one entity of one batch. It returns the number of rows
    /// removed, and rows of other entities stay.
    /// </summary>
    internal static Task<int> DeleteEntityRowsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid batchId, string entity,
        CancellationToken ct) => conn.ExecuteAsync(new CommandDefinition(
        "DELETE FROM garage_import_row WHERE batch_id = @B AND entity_type = @E", new { B = batchId, E = entity }, tx, cancellationToken: ct));

    /// <summary>
    /// The first value counts the given entity's rows, and the second counts every row in the
    /// batch. With 120 PARTY and 30 ITEM rows, asking for PARTY returns (120, 150).
    /// </summary>
    internal static async Task<(int Rows, int Files)> CountsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid batchId,
        string entity, CancellationToken ct) => await conn.QuerySingleAsync<(int, int)>(new CommandDefinition(
        "SELECT count(*) FILTER (WHERE entity_type = @E)::int, count(*)::int FROM garage_import_row WHERE batch_id = @B",
        new { B = batchId, E = entity }, tx, cancellationToken: ct));

    /// <summary>The manifest keys (every key is a column, so they all count as accepted) plus one entry per non-empty file.</summary>
    internal static async Task<List<ImportFileStatusDto>> FileStatusesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        ImportBatchRow batch, CancellationToken ct)
    {
        // For each entity, this gets the row count and the lowest row_no. The sorted, comma-joined
        // keys of that first row's payload stand in for the file's column set. When payloads have
        // been cleared, jsonb_object_keys sees NULL and Keys comes back null, which the `?? ""`
        // below turns into no columns.
        var files = await conn.QueryAsync<FileRow>(new CommandDefinition(
            """
            SELECT e.entity_type AS Entity, e.n AS Rows,
                   (SELECT string_agg(k, ',' ORDER BY k) FROM jsonb_object_keys(f.payload) k) AS Keys
            FROM (SELECT entity_type, count(*)::int AS n, min(row_no) AS first_no
                  FROM garage_import_row WHERE batch_id = @B GROUP BY entity_type) e
            LEFT JOIN garage_import_row f ON f.batch_id = @B AND f.entity_type = e.entity_type AND f.row_no = e.first_no
            """, new { B = batch.Id }, tx, cancellationToken: ct));
        var result = new List<ImportFileStatusDto>();
        var manifestCells = batch.ManifestCells;
        // The manifest is reported as a single-row file, and only when it holds at least one key.
        if (manifestCells.Count > 0)
            result.Add(Status(ImportContract.ByEntity("MANIFEST")!, 1, manifestCells.Keys, []));
        foreach (var r in files)
        {
            // Entities the contract does not know are left out of the result.
            var spec = ImportContract.ByEntity(r.Entity);
            if (spec != null) result.Add(Status(spec, r.Rows, (r.Keys ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries), []));
        }
        // Files are ordered by their position in ImportContract.Files, so the listing follows the
        // contract's order rather than the staging order.
        return result.OrderBy(f => ImportContract.Files.ToList().FindIndex(s => s.File == f.File)).ToList();
    }

    /// <summary>
    /// Recognized columns are listed in the spec's order, and required columns absent from found
    /// are listed as missing. Found names outside the spec appear only if the caller passes them in
    /// ignored; FileStatusesAsync always passes an empty list.
    /// </summary>
    internal static ImportFileStatusDto Status(ImportContract.FileSpec spec, int rows, IEnumerable<string> found, IReadOnlyList<string> ignored)
    {
        var columns = found.ToHashSet(StringComparer.Ordinal);
        return new ImportFileStatusDto(spec.File, spec.Entity, rows,
            spec.Columns.Where(c => columns.Contains(c.Name)).Select(c => c.Name).ToList(),
            spec.RequiredColumns.Where(c => !columns.Contains(c.Name)).Select(c => c.Name).ToList(),
            ignored);
    }

    internal static async Task<List<ImportRowRecord>> LoadRowsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid batchId,
        string[]? entities = null, CancellationToken ct = default) => (await conn.QueryAsync<ImportRowRecord>(new CommandDefinition(
        RowSelect + " WHERE r.batch_id = @B AND NOT r.is_deleted AND (@All OR r.entity_type = ANY(@E)) ORDER BY r.entity_type, r.row_no",
        new { B = batchId, All = entities == null, E = entities ?? [] }, tx, cancellationToken: ct))).ToList();

    /// <summary>
    /// The row is selected by id alone, with no batch or deleted filter, and the result is null
    /// when no row has that id.
    /// </summary>
    internal static async Task<ImportRowRecord?> LoadRowAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid rowId,
        CancellationToken ct) => await conn.QuerySingleOrDefaultAsync<ImportRowRecord>(new CommandDefinition(
        RowSelect + " WHERE r.id = @Id", new { Id = rowId }, tx, cancellationToken: ct));

    /// <summary>
    /// Lower-case property names make the serialized JSON keys match the column list of
    /// jsonb_to_recordset in WritePlanAsync. Warnings travel as one '|'-joined string.
    /// </summary>
    private sealed record PlanJson(Guid id, string action, string? reason_code, string? reason_text, string warnings,
        int? merge_row_no, string? match_table, Guid? match_id, string? match_basis);

    /// <summary>
    /// All plans go in a single statement: serialized to a JSON array and expanded server-side.
    /// Reason text is resolved from the code at write time. The status is reset to PLANNED and
    /// errors are cleared, but decision is not touched, so an earlier decision survives
    /// re-planning. Warnings ["A","B"] become "A|B", then {A,B}, and an empty list becomes "",
    /// NULL, then '{}'.
    /// </summary>
    internal static Task WritePlanAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid batchId,
        IEnumerable<PlannedRow> plans, Guid userId, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(plans.Select(p => new PlanJson(p.RowId, p.Action, p.ReasonCode,
            p.ReasonCode == null ? null : ImportReasons.Text(p.ReasonCode), string.Join('|', p.Warnings), p.MergeRowNo,
            p.MatchTable, p.MatchId, p.MatchBasis)));
        return conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE garage_import_row r
            SET action = p.action, reason_code = p.reason_code, reason_text = p.reason_text,
                warnings = COALESCE(string_to_array(NULLIF(p.warnings, ''), '|'), '{}'), merge_row_no = p.merge_row_no,
                match_table = p.match_table, match_id = p.match_id, match_basis = p.match_basis,
                status = 'PLANNED', error_code = NULL, error_text = NULL, updated_by = @U
            FROM jsonb_to_recordset(@Plans::jsonb) AS p(id uuid, action text, reason_code text, reason_text text, warnings text,
                                                        merge_row_no int, match_table text, match_id uuid, match_basis text)
            WHERE r.id = p.id AND r.batch_id = @B
            """, new { B = batchId, Plans = json, U = userId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Target, table, created refs and rollback note keep their stored values when passed null. The
    /// error code and text are overwritten on every call, so marking without them clears an earlier
    /// error. Null warnings keep the stored array, while an empty list clears it. Duplicates are
    /// removed first, so [X, X, Y] is stored as {X, Y}.
    /// </summary>
    internal static Task MarkRowAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid rowId, string status, Guid userId,
        CancellationToken ct, Guid? targetId = null, string? targetTable = null, string? errorCode = null, string? errorText = null,
        IReadOnlyList<string>? warnings = null, string? createdRefs = null, string? rollbackNote = null) => conn.ExecuteAsync(new CommandDefinition(
        """
        UPDATE garage_import_row
        SET status = @Status, target_id = COALESCE(@Target, target_id), target_table = COALESCE(@Table, target_table),
            error_code = @Err, error_text = @ErrText,
            warnings = CASE WHEN @Warnings::text[] IS NULL THEN warnings ELSE @Warnings::text[] END,
            created_refs = COALESCE(@Refs::jsonb, created_refs), rollback_note = COALESCE(@Note, rollback_note), updated_by = @U
        WHERE id = @Id
        """, new { Id = rowId, Status = status, Target = targetId, Table = targetTable, Err = errorCode, ErrText = errorText,
            Warnings = warnings?.Distinct(StringComparer.Ordinal).ToArray(), Refs = createdRefs, Note = rollbackNote, U = userId },
        tx, cancellationToken: ct));

    /// <summary>
    /// Returns the rows affected. The result is 0 when the id does not belong to this batch, which
    /// lets the caller report not found.
    /// </summary>
    internal static Task<int> SetDecisionAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid batchId, Guid rowId,
        string decision, Guid userId, CancellationToken ct) => conn.ExecuteAsync(new CommandDefinition(
        "UPDATE garage_import_row SET decision = @D, updated_by = @U WHERE id = @Id AND batch_id = @B",
        new { Id = rowId, B = batchId, D = decision, U = userId }, tx, cancellationToken: ct));

    // --- Review ---

    private sealed class PageRow
    {
        public Guid Id { get; set; }
        public string Entity { get; set; } = "";
        public int RowNo { get; set; }
        public string SourceKey { get; set; } = "";
        public string? Action { get; set; }
        public string? ReasonCode { get; set; }
        public string? ReasonText { get; set; }
        /// <summary>
        /// The warnings array joined with '|', split back into a list when the DTO is built.
        /// </summary>
        public string? Warnings { get; set; }
        /// <summary>
        /// The label of the matched record, built in SQL; it is null when nothing is matched or the
        /// match is not a party, item or vehicle.
        /// </summary>
        public string? MatchLabel { get; set; }
        public string? MatchBasis { get; set; }
        public string? Decision { get; set; }
        public string Status { get; set; } = "";
        /// <summary>
        /// Null once ClearPayloadAsync has run; the DTO then carries no cells.
        /// </summary>
        public string? Payload { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorText { get; set; }
    }

    internal static async Task<PagedResult<ImportRowDto>> RowsPageAsync(NpgsqlConnection conn, Guid batchId, string? entity,
        string? action, string? reason, string? status, int page, int size, CancellationToken ct)
    {
        // Each null filter argument disables its condition. For the action filter, a
        // NEEDS_DECISION row with a decision counts under that decision and also under its raw
        // action. For example, action NEEDS_DECISION with decision SKIP matches both the SKIP and
        // the NEEDS_DECISION filters. The reason filter matches the reason code or any warning.
        const string filter = """
            WHERE r.batch_id = @B AND NOT r.is_deleted AND (@E::text IS NULL OR r.entity_type = @E)
              AND (@A::text IS NULL OR CASE WHEN r.action = 'NEEDS_DECISION' AND r.decision IS NOT NULL THEN r.decision ELSE r.action END = @A
                   OR r.action = @A)
              AND (@R::text IS NULL OR r.reason_code = @R OR @R = ANY(r.warnings)) AND (@S::text IS NULL OR r.status = @S)
            """;
        // The count and the page share one argument object and one filter, so the total counts
        // exactly the rows the pages walk through.
        var args = new { B = batchId, E = entity, A = action, R = reason, S = status, Size = size, Skip = (page - 1) * size };
        var total = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM garage_import_row r " + filter, args, cancellationToken: ct));
        // Parties and items are labeled "code · name" and vehicles by plate display, falling back
        // to their code. History matches and matches whose record is missing give a null label.
        var rows = await conn.QueryAsync<PageRow>(new CommandDefinition(
            """
            SELECT r.id AS Id, r.entity_type AS Entity, r.row_no AS RowNo, r.source_key AS SourceKey, r.action AS Action,
                   r.reason_code AS ReasonCode, r.reason_text AS ReasonText, array_to_string(r.warnings, '|') AS Warnings,
                   CASE r.match_table
                     WHEN 'party' THEN (SELECT p.code || ' · ' || p.name FROM party p WHERE p.id = r.match_id)
                     WHEN 'item' THEN (SELECT i.code || ' · ' || i.name FROM item i WHERE i.id = r.match_id)
                     WHEN 'garage_vehicle' THEN (SELECT COALESCE(v.plate_display, v.code) FROM garage_vehicle v WHERE v.id = r.match_id)
                   END AS MatchLabel,
                   r.match_basis AS MatchBasis, r.decision AS Decision, r.status AS Status, r.payload::text AS Payload,
                   r.error_code AS ErrorCode, r.error_text AS ErrorText
            FROM garage_import_row r
            """ + "\n" + filter + """

            ORDER BY r.entity_type, r.row_no
            LIMIT @Size OFFSET @Skip
            """, args, cancellationToken: ct));
        // A row not yet planned has a null action, shown as an empty string; an empty warnings
        // string becomes an empty list.
        var items = rows.Select(r => new ImportRowDto(r.Id, r.Entity, r.RowNo, r.SourceKey, r.Action ?? "", r.ReasonCode, r.ReasonText,
            string.IsNullOrEmpty(r.Warnings) ? [] : r.Warnings.Split('|'), r.MatchLabel, r.MatchBasis, r.Decision, r.Status,
            r.Payload == null ? null : ImportJson.Cells(r.Payload), r.ErrorCode, r.ErrorText)).ToList();
        return new PagedResult<ImportRowDto>(items, total, page, size);
    }

    /// <summary>
    /// Drops the raw source payloads of every row in the batch. Plans, statuses, targets and map
    /// entries are kept.
    /// </summary>
    internal static async Task ClearPayloadAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid batchId, Guid userId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_import_row SET payload = NULL, updated_by = @U WHERE batch_id = @B AND payload IS NOT NULL",
            new { B = batchId, U = userId }, tx, cancellationToken: ct));
        // COALESCE keeps the first clearing time, so repeating the call changes nothing but
        // updated_by.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_import_batch SET payload_cleared_at = COALESCE(payload_cleared_at, now()), updated_by = @U WHERE id = @B",
            new { B = batchId, U = userId }, tx, cancellationToken: ct));
    }

    // --- Targets and map ---

    internal static async Task<List<PartySnap>> LoadPartiesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, CancellationToken ct) => (await conn.QueryAsync<PartySnap>(new CommandDefinition(
        """
        SELECT id AS Id, code AS Code, name AS Name, kind AS Kind, trn AS Trn, phone AS Phone, mobile AS Mobile, is_active AS IsActive
        FROM party WHERE company_id = @C AND NOT is_deleted ORDER BY code
        """, new { C = companyId }, tx, cancellationToken: ct))).ToList();

    /// <summary>
    /// Services come back too, since they share the item table; ItemType tells them apart.
    /// </summary>
    internal static async Task<List<ItemSnap>> LoadItemsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, CancellationToken ct) => (await conn.QueryAsync<ItemSnap>(new CommandDefinition(
        """
        SELECT id AS Id, code AS Code, name AS Name, item_type AS ItemType
        FROM item WHERE company_id = @C AND NOT is_deleted ORDER BY code
        """, new { C = companyId }, tx, cancellationToken: ct))).ToList();

    /// <summary>
    /// Only records whose asset_class is VEHICLE are loaded. Inactive vehicles stay in the list
    /// with IsActive false, and the ref_* columns are renamed to plate terms.
    /// </summary>
    internal static async Task<List<VehicleSnap>> LoadVehiclesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, CancellationToken ct) => (await conn.QueryAsync<VehicleSnap>(new CommandDefinition(
        """
        SELECT id AS Id, ref_region AS Region, ref_code AS PlateCode, primary_ref AS Number, secondary_ref AS Vin, is_active AS IsActive,
               plate_display AS PlateDisplay, party_id AS PartyId
        FROM garage_vehicle WHERE company_id = @C AND asset_class = 'VEHICLE' AND NOT is_deleted ORDER BY code
        """, new { C = companyId }, tx, cancellationToken: ct))).ToList();

    private sealed class MapRow
    {
        public string Entity { get; set; } = "";
        public string SourceKey { get; set; } = "";
        public Guid TargetId { get; set; }
        public string ContentHash { get; set; } = "";
        /// <summary>
        /// True only when the entry is ACTIVE, not deleted, and its target record still exists
        /// undeleted.
        /// </summary>
        public bool Live { get; set; }
        public string Outcome { get; set; } = "";
    }

    /// <summary>Map entries for this system and scope, with a live flag: IMPORTED points at a row this batch
    /// inserted, which may have been softly deleted since.</summary>
    internal static async Task<Dictionary<(string, string), MapSnap>> LoadMapAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string? scope, CancellationToken ct)
    {
        // A batch with no source scope yet cannot match anything in the map, so no query is run.
        if (scope == null) return [];
        // Entries are filtered by company, the fixed source-system value and the scope. The ON
        // CONFLICT key in UpsertMapAsync makes (entity, source key) unique within that set, so
        // ToDictionary below meets no duplicate keys. An unknown target_table makes Live false.
        var rows = await conn.QueryAsync<MapRow>(new CommandDefinition(
            """
            SELECT m.entity_type AS Entity, m.source_key AS SourceKey, m.target_id AS TargetId, m.content_hash AS ContentHash, m.outcome AS Outcome,
                   (m.status = 'ACTIVE' AND NOT m.is_deleted AND CASE m.target_table
                      WHEN 'party' THEN EXISTS (SELECT 1 FROM party t WHERE t.id = m.target_id AND NOT t.is_deleted)
                      WHEN 'item' THEN EXISTS (SELECT 1 FROM item t WHERE t.id = m.target_id AND NOT t.is_deleted)
                      WHEN 'garage_vehicle' THEN EXISTS (SELECT 1 FROM garage_vehicle t WHERE t.id = m.target_id AND NOT t.is_deleted)
                      WHEN 'garage_history_legacy' THEN EXISTS (SELECT 1 FROM garage_history_legacy t WHERE t.id = m.target_id AND NOT t.is_deleted)
                      ELSE false END) AS Live
            FROM garage_import_map m
            WHERE m.company_id = @C AND m.source_system = @Sys AND m.source_scope = @Scope
            """, new { C = companyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = scope }, tx, cancellationToken: ct));
        return rows.ToDictionary(r => (r.Entity, r.SourceKey), r => new MapSnap(r.Entity, r.SourceKey, r.TargetId, r.ContentHash, r.Live, r.Outcome));
    }

    /// <summary>
    /// This inserts a new entry or revives an old one. On conflict, the target, outcome, hash and
    /// both batch columns are overwritten with this batch. The status goes back to ACTIVE, the
    /// rollback stamps are cleared and is_deleted is reset. target_table comes from TargetTableOf,
    /// so ITEM and SERVICE both point at the item table.
    /// </summary>
    internal static Task UpsertMapAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string scope,
        string entity, string key, Guid targetId, string outcome, Guid batchId, string contentHash, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
        """
        INSERT INTO garage_import_map (company_id, source_system, source_scope, entity_type, source_key, target_table, target_id, outcome,
                                       batch_id, last_batch_id, content_hash, status, updated_by)
        VALUES (@C, @Sys, @Scope, @E, @K, @T, @Target, @Outcome, @B, @B, @Hash, 'ACTIVE', @U)
        ON CONFLICT (company_id, source_system, source_scope, entity_type, source_key) DO UPDATE
        SET target_table = EXCLUDED.target_table, target_id = EXCLUDED.target_id, outcome = EXCLUDED.outcome,
            batch_id = EXCLUDED.batch_id, last_batch_id = EXCLUDED.last_batch_id, content_hash = EXCLUDED.content_hash,
            status = 'ACTIVE', rolled_back_at = NULL, rolled_back_by = NULL, is_deleted = false, updated_by = EXCLUDED.updated_by
        """, new { C = companyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = scope, E = entity, K = key,
            T = TargetTableOf(entity), Target = targetId, Outcome = outcome, B = batchId, Hash = contentHash, U = userId },
        tx, cancellationToken: ct));

    /// <summary>The target already holding this key, live; null when the import may create it fresh.</summary>
    internal static Task<Guid?> MappedTargetAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string scope,
        string entity, string key, CancellationToken ct) => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
        """
        SELECT m.target_id FROM garage_import_map m
        WHERE m.company_id = @C AND m.source_system = @Sys AND m.source_scope = @Scope AND m.entity_type = @E AND m.source_key = @K
          AND m.status = 'ACTIVE' AND NOT m.is_deleted
          AND CASE m.target_table
                WHEN 'party' THEN EXISTS (SELECT 1 FROM party t WHERE t.id = m.target_id AND NOT t.is_deleted)
                WHEN 'item' THEN EXISTS (SELECT 1 FROM item t WHERE t.id = m.target_id AND NOT t.is_deleted)
                WHEN 'garage_vehicle' THEN EXISTS (SELECT 1 FROM garage_vehicle t WHERE t.id = m.target_id AND NOT t.is_deleted)
                ELSE EXISTS (SELECT 1 FROM garage_history_legacy t WHERE t.id = m.target_id AND NOT t.is_deleted) END
        """, new { C = companyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = scope, E = entity, K = key }, tx, cancellationToken: ct));

    // --- Rollback: does a child row still point at this target? ---
    //
    // Child tables are discovered on the live catalog (every table with a column FK'ed straight to the target), so a
    // child added after this code was written still counts. Tables that hold only catalog data rather than user data
    // are excluded.

    private sealed class FkRef
    {
        /// <summary>
        /// The table and column names are passed through quote_ident, so they can be spliced
        /// directly into the probe query in ReferencesAsync.
        /// </summary>
        public string ChildTable { get; set; } = "";
        public string ChildColumn { get; set; } = "";
        /// <summary>
        /// Whether the child table has an is_deleted column; only then are soft-deleted children
        /// ignored.
        /// </summary>
        public bool HasDeleted { get; set; }
        /// <summary>
        /// The following flags decide the label expression, in order: doc_no, then the document
        /// number through doc_id, then code.
        /// </summary>
        public bool HasDocNo { get; set; }
        public bool HasDocId { get; set; }
        public bool HasCode { get; set; }
    }

    /// <summary>
    /// Child lists are cached per target table for the life of the process. Catalog changes made
    /// after a table's first lookup are therefore not seen until restart. Concurrent first lookups
    /// may both query, and the later write replaces an identical list.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<FkRef>> FkCache = new(StringComparer.Ordinal);

    /// <summary>Tables whose references do not count: the import's own tables, and the UOM, alternate code and barcode
    /// rows that belong to a catalog entry.</summary>
    private static readonly HashSet<string> IgnoredChildren = new(StringComparer.Ordinal)
    {
        "garage_import_batch", "garage_import_row", "garage_import_map",
        "item_uom", "item_barcode", "item_alt_code", "item_alt_product",
    };

    /// <summary>The first table still pointing at this row, with a short label for messages; null when the row is free
    /// to go. Vehicle readings count only while live; with an import cut-off, price list rates count only when
    /// updated after it.</summary>
    internal static async Task<(string Table, string Label)?> ReferencesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        string table, Guid id, CancellationToken ct, DateTime? importOwnedUntil = null)
    {
        // The catalog is only read on a cache miss.
        if (!FkCache.TryGetValue(table, out var refs))
        {
            // This finds single-column foreign keys whose referenced table is @T and skips
            // self-references. A name that to_regclass cannot resolve gives no rows, and so an
            // empty, cached list. The ignore list is compared with the quote_ident output, which
            // for plain lower-case names is the bare name.
            refs = (await conn.QueryAsync<FkRef>(new CommandDefinition(
                """
                SELECT quote_ident(cl.relname) AS ChildTable, quote_ident(a.attname) AS ChildColumn,
                       EXISTS (SELECT 1 FROM pg_attribute d WHERE d.attrelid = c.conrelid AND d.attname = 'is_deleted' AND NOT d.attisdropped) AS HasDeleted,
                       EXISTS (SELECT 1 FROM pg_attribute d WHERE d.attrelid = c.conrelid AND d.attname = 'doc_no' AND NOT d.attisdropped) AS HasDocNo,
                       EXISTS (SELECT 1 FROM pg_attribute d WHERE d.attrelid = c.conrelid AND d.attname = 'doc_id' AND NOT d.attisdropped) AS HasDocId,
                       EXISTS (SELECT 1 FROM pg_attribute d WHERE d.attrelid = c.conrelid AND d.attname = 'code' AND NOT d.attisdropped) AS HasCode
                FROM pg_constraint c
                JOIN pg_class cl ON cl.oid = c.conrelid
                JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = c.conkey[1]
                WHERE c.contype = 'f' AND c.confrelid = to_regclass(@T) AND array_length(c.conkey, 1) = 1 AND c.conrelid <> c.confrelid
                ORDER BY cl.relname, a.attname
                """, new { T = table }, tx, cancellationToken: ct))).Where(r => !IgnoredChildren.Contains(r.ChildTable)).ToList();
            FkCache[table] = refs;
        }
        // Children are probed in table-then-column order, and the first child with a match ends
        // the search.
        foreach (var r in refs)
        {
            var expr = r.HasDocNo ? "c.doc_no::text"
                : r.HasDocId ? "(SELECT d.doc_no FROM doc d WHERE d.id = c.doc_id)"
                : r.HasCode ? "c.code::text" : "NULL::text";
            // Vehicle readings use GarageSql.LiveReading rather than is_deleted. Other children
            // skip soft-deleted rows when they have the is_deleted column.
            var extra = r.ChildTable == "garage_vehicle_reading" ? " AND " + GarageSql.LiveReading("c")
                : r.HasDeleted ? " AND NOT c.is_deleted" : "";
            // With a cut-off, rates not updated since the import belong to the import and do not
            // block; SoftDeleteImportRatesAsync removes those.
            if (r.ChildTable == "price_list_rate" && importOwnedUntil != null)
                extra += " AND c.updated_at > @Owned";
            // COALESCE makes the value of any found row non-null, so null here means no
            // referencing row exists. @Owned is always bound but only used when the rate condition
            // was appended.
            var label = await conn.QueryFirstOrDefaultAsync<string>(new CommandDefinition(
                $"SELECT COALESCE({expr}, '') FROM {r.ChildTable} c WHERE c.{r.ChildColumn} = @Id{extra} LIMIT 1",
                new { Id = id, Owned = importOwnedUntil }, tx, cancellationToken: ct));
            // An empty label falls back to the table name: a child with no doc_no, doc_id or code
            // that still matches returns (table, table).
            if (label != null) return (r.ChildTable, label.Length > 0 ? label : r.ChildTable);
        }
        return null;
    }

    /// <summary>Soft-deletes the rate lines on one item that have not been updated since the import.</summary>
    internal static Task SoftDeleteImportRatesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid itemId,
        Guid companyId, Guid userId, DateTime ownedUntil, CancellationToken ct) => conn.ExecuteAsync(new CommandDefinition(
        """
        UPDATE price_list_rate r SET is_deleted = true, updated_by = @U
        FROM price_list pl
        WHERE r.item_id = @Id AND pl.id = r.price_list_id AND pl.company_id = @C AND NOT r.is_deleted AND r.updated_at <= @Owned
        """, new { Id = itemId, C = companyId, U = userId, Owned = ownedUntil }, tx, cancellationToken: ct));

    /// <summary>Soft-deletes one target row this batch created; the caller has already proved nothing references it.</summary>
    internal static Task SoftDeleteAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string table, Guid id, Guid companyId,
        Guid userId, CancellationToken ct)
    {
        // The table name is interpolated into SQL, so only the three listed names get through. A
        // history table or any other name throws before SQL is sent.
        var t = table switch { "party" => "party", "item" => "item", "garage_vehicle" => "garage_vehicle",
            _ => throw new ArgumentOutOfRangeException(nameof(table)) };
        // The company and NOT is_deleted guards make a repeat call, or an id from another company,
        // affect zero rows without an error.
        return conn.ExecuteAsync(new CommandDefinition(
            $"UPDATE {t} SET is_deleted = true, updated_by = @U WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId, U = userId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Result row of the query in FileStatusesAsync. Keys holds the sorted, comma-joined payload
    /// keys of the entity's first row, and is null when its payload has been cleared.
    /// </summary>
    private sealed class FileRow
    {
        public string Entity { get; set; } = "";
        public int Rows { get; set; }
        public string? Keys { get; set; }
    }
}
