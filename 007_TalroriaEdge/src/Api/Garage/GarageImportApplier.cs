/*
 * Checks, applies and undoes a batch of staged garage import rows against PostgreSQL through
 * Dapper. Check runs in one transaction. It loads the batch, company settings, staged rows and
 * existing masters, runs the planner and file checks, and stores the per-row plan plus a summary
 * whose CanApply gates Apply. Apply and Rollback each hold a session advisory lock on the batch
 * for the whole call. Apply walks the phases in fixed order, and each row commits its own outcome
 * and source-to-target map entry, so a call that runs out of its time budget returns early and the
 * next call resumes. Rollback walks finished rows in reverse dependency order, voids the readings
 * they wrote, and soft-deletes created records that nothing references, or leaves them as KEPT.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage.Import;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>Check, apply and undo of an import batch.</summary>
internal static class GarageImportApplier
{
    /// <summary>
    /// Apply order: parties first, because vehicles find their owner and jobs find their customer
    /// and insurer through the PARTY map; vehicles come before history, because a job fails without
    /// a mapped vehicle. The batch's apply_phase stores one of these names, and resume finds it
    /// with Array.IndexOf, so renaming or reordering entries changes where an interrupted run picks
    /// up.
    /// </summary>
    private static readonly string[] Phases = ["PARTIES", "ITEMS", "VEHICLES", "HISTORY"];

    #region Check

    /// <summary>
    /// Dapper target for CompanyAsync. The query COALESCEs base_currency to 'AED', so BaseCurrency
    /// is filled even when the column is null. The two flags say whether a non-deleted numbering
    /// series exists for PARTY_CUS and PARTY_SUP.
    /// </summary>
    private sealed class CompanyRow
    {
        public string? EmirateCode { get; set; }
        public string? Country { get; set; }
        public string BaseCurrency { get; set; } = "AED";
        public bool SeriesCustomer { get; set; }
        public bool SeriesSupplier { get; set; }
    }

    /// <summary>
    /// Uses QuerySingleAsync, so an unknown company id throws rather than yielding null. When tx is
    /// given, the read joins that transaction.
    /// </summary>
    private static Task<CompanyRow> CompanyAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, CancellationToken ct) =>
        conn.QuerySingleAsync<CompanyRow>(new CommandDefinition("""
            SELECT c.emirate_code AS EmirateCode, c.country AS Country, COALESCE(c.base_currency, 'AED') AS BaseCurrency,
                   EXISTS (SELECT 1 FROM numbering_series s WHERE s.company_id = c.id AND s.doc_type = 'PARTY_CUS' AND NOT s.is_deleted) AS SeriesCustomer,
                   EXISTS (SELECT 1 FROM numbering_series s WHERE s.company_id = c.id AND s.doc_type = 'PARTY_SUP' AND NOT s.is_deleted) AS SeriesSupplier
            FROM company c WHERE c.id = @C
            """, new { C = companyId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Returns the company's base currency trimmed of spaces, and the plate region PlateParser
    /// derives from the company's emirate code; a batch that sets neither of its own values falls
    /// back to these.
    /// </summary>
    internal static async Task<(string Currency, string Region)> ManifestDefaultsAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        var company = await CompanyAsync(conn, tx, companyId, ct);
        return (company.BaseCurrency.Trim(), PlateParser.DefaultRegionFrom(company.EmirateCode));
    }

    /// <summary>
    /// The whole check runs in one transaction on a batch row read forUpdate, so two checks of the
    /// same batch wait for each other instead of interleaving their plan writes. The audit entry is
    /// written only after commit, with CancellationToken.None so a cancelled request does not drop
    /// it.
    /// </summary>
    internal static async Task<ImportSummaryDto> CheckAsync(ImportActor actor, Guid batchId, CancellationToken ct)
    {
        await using var conn = await actor.Db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Batch and company rows first.
        var batch = await GarageImportStore.GetBatchAsync(conn, tx, actor.CompanyId, batchId, ct, forUpdate: true);
        // Re-checking a CHECKED batch is allowed and overwrites the earlier plan and summary; any
        // later status is refused.
        if (batch.Status != "DRAFT" && batch.Status != "CHECKED")
            throw ImportException.State("Only an import that has not run yet can be checked.");
        var company = await CompanyAsync(conn, tx, actor.CompanyId, ct);
        // Rows are loaded once and feed three things: the planner input, the per-file statistics
        // and the check hash.
        var rows = await GarageImportStore.LoadRowsAsync(conn, tx, batchId, ct: ct);
        var manifest = batch.ManifestCells;
        // MaxYear is the current UTC year plus one, so next year's model year passes the planner.
        // DefaultPlateRegion falls back to the company emirate exactly as ManifestDefaultsAsync
        // does. Rows are grouped by entity with ordinal keys, matching the keys the planner looks
        // up.
        var input = new ImportPlanInput
        {
            Settings = new ImportSettings(
                DialCode: GaragePhone.DialCodeFor(company.Country),
                DefaultPlateRegion: batch.DefaultPlateRegion ?? PlateParser.DefaultRegionFrom(company.EmirateCode),
                Cutover: batch.Cutover, Currency: batch.Currency,
                SeriesCustomer: company.SeriesCustomer, SeriesSupplier: company.SeriesSupplier,
                MaxYear: DateTime.UtcNow.Year + 1),
            Rows = rows.GroupBy(r => r.Entity).ToDictionary(
                g => g.Key, g => (IReadOnlyList<StagedRow>)g.Select(r => r.ToStaged()).ToList(), StringComparer.Ordinal),
            Parties = await GarageImportStore.LoadPartiesAsync(conn, tx, actor.CompanyId, ct),
            Items = await GarageImportStore.LoadItemsAsync(conn, tx, actor.CompanyId, ct),
            Vehicles = await GarageImportStore.LoadVehiclesAsync(conn, tx, actor.CompanyId, ct),
            Map = await GarageImportStore.LoadMapAsync(conn, tx, actor.CompanyId, batch.SourceScope, ct),
        };
        // One StagedFile per entity: its contract, its row count, and the column names of its
        // lowest-numbered row. Only that one row's cell keys stand for the file's header.
        var files = rows.GroupBy(r => r.Entity).Select(g => new ImportChecks.StagedFile(
            ImportContract.ByEntity(g.Key), g.Count(),
            g.OrderBy(r => r.RowNo).First().Cells.Keys.ToHashSet(StringComparer.Ordinal))).ToList();
        // When the batch has no currency of its own, the company base currency is what the
        // currency blocker compares against.
        var blockers = ImportChecks.FileBlockers(manifest, files, batch.Cutover, batch.CurrencyConfirmed,
            batch.Currency ?? company.BaseCurrency, batch.AcceptCountMismatch);
        // Not knowing the scope of a manifest that has rows is itself a blocker.
        if (manifest.Count > 0 && batch.SourceScope is null &&
            blockers.All(b => b.Code != "MANIFEST_INVALID"))
            blockers.Add(new ImportBlocker("MANIFEST_INVALID", ImportReasons.Text("MANIFEST_INVALID"), "manifest"));
        // PlanAll decides an action for each row from the staged rows and the existing parties,
        // items, vehicles and map entries. Its blockers are added to the file blockers.
        var plan = ImportPlanner.PlanAll(input);
        blockers.AddRange(plan.Blockers);
        // Licence and rights gaps are found here as blockers, so Apply does not meet them row by
        // row.
        blockers.AddRange(await RightsBlockersAsync(actor, input, ct));
        var controls = ImportTotals.Controls(manifest, input);

        // The plan goes into garage_import_row inside the same transaction as the summary, so a
        // failure leaves neither the plan nor the CHECKED status behind.
        await GarageImportStore.WritePlanAsync(conn, tx, batchId, plan.Rows, actor.UserId, ct);
        // Counts are built from the fresh plan with every row shown as PLANNED, because nothing
        // has run yet.
        var entities = ImportChecks.Entities(plan.Rows.Select(p => new RowOutcome(
            p.Entity, p.Action, p.Decision, p.ReasonCode, p.Warnings, "PLANNED")).ToList());
        // DecisionBlockers works from those per-entity counts, so it must run after they are built
        // and before CanApply is decided.
        blockers.AddRange(ImportChecks.DecisionBlockers(entities));
        // CanApply is true only when no blocker of any source remains.
        var summary = new ImportSummaryDto(entities, blockers.Select(ImportChecks.ToDto).ToList(), controls, blockers.Count == 0);
        // The hash covers each row's entity, number and content hash plus a JSON snapshot of the
        // batch settings the check depended on. Any change to a row or to one of these settings
        // yields a different value.
        var hash = ImportChecks.CheckHash(rows.Select(r => (r.Entity, r.RowNo, r.ContentHash)), System.Text.Json.JsonSerializer.Serialize(
            new { batch.CutoverDate, batch.DefaultPlateRegion, batch.Currency, batch.CurrencyConfirmed,
                batch.AcceptCountMismatch, batch.TargetWarehouseId, batch.SourceScope, batch.Manifest }));
        // The status becomes CHECKED even when blockers exist; it is the stored summary's CanApply
        // that Apply tests.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE garage_import_batch SET summary = @Summary::jsonb, check_hash = @Hash, checked_at = now(), checked_by = @U,
                   status = 'CHECKED', updated_by = @U
            WHERE id = @Id
            """, new { Id = batchId, Summary = ImportJson.Serialize(summary), Hash = hash, U = actor.UserId }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // Records each entity's planned counts and the blocker codes, not the blocker texts.
        await actor.Audit.WriteAsync("garage.import.checked", "garage_import_batch", batchId,
            new { batch.BatchNo, summary.CanApply, Blockers = summary.Blockers.Select(b => b.Code).ToList(),
                Entities = entities.Select(e => new { e.Entity, e.Total, e.Create, e.Link, e.Merge, e.Unchanged, e.NeedsDecision, e.Reject, e.Skip }) },
            CancellationToken.None);
        return summary;
    }

    /// <summary>
    /// Features and rights the planned creations need, as blockers rather than a refusal in the middle of a run.
    /// </summary>
    private static async Task<List<ImportBlocker>> RightsBlockersAsync(ImportActor actor,
        ImportPlanInput input, CancellationToken ct)
    {
        // For each kind of creation the plan contains, at most one blocker is added.
        // LICENSE_FEATURE is added when the feature is missing. The right is asked only when the
        // feature is present, giving PERMISSION_DENIED.
        var blockers = new List<ImportBlocker>();
        // The indexer below throws if a planned party has no staged row with that id.
        var partyRows = input.RowsOf("PARTY").ToDictionary(r => r.Id);
        // Only parties planned for CREATE count; linking or merging an existing party needs no
        // create right.
        var creatingKinds = input.PlannedOf("PARTY").Where(p => p.Effective == "CREATE")
            .Select(p => PartyPlanner.TalroriaKind(ImportCells.Get(partyRows[p.RowId].Cells, "kind"))).ToList();
        // Items and services share one feature and one right, so one blocker covers both.
        List<(bool Needed, Feature Feature, string Right, string What)> needed =
        [
            (creatingKinds.Contains("CUSTOMER"), Feature.ParCustomer, "sales.create", "customers"),
            (creatingKinds.Contains("SUPPLIER"), Feature.ParSupplier, "purchase.create", "suppliers"),
            (input.PlannedOf("ITEM").Concat(input.PlannedOf("SERVICE"))
                .Any(p => p.Effective == "CREATE"), Feature.ItSheet, "inventory.create", "parts and services"),
            (input.PlannedOf("VEHICLE").Any(p => p.Effective == "CREATE"),
                Feature.GarageVehicle, "garage.vehicles.create", "cars"),
        ];
        // Entries whose Needed flag is false are not checked at all.
        foreach (var (Needed, Feature, Right, What) in needed.Where(n => n.Needed))
        {
            if (!actor.Ent.Has(Feature)) blockers.Add(new ImportBlocker("LICENSE_FEATURE",
                ImportReasons.Text("LICENSE_FEATURE", [("feature", Feature.ToString())])));
            else if (!await actor.MayAsync(Right, ct)) blockers.Add(new ImportBlocker("PERMISSION_DENIED",
                ImportReasons.Text("PERMISSION_DENIED", [("what", What)])));
        }
        return blockers;
    }

    #endregion

    #region Apply

    /// <summary>The entities applied in a phase.</summary>
    private static string[] EntitiesOf(string phase) => phase switch
    {
        "PARTIES" => ["PARTY"],
        "ITEMS" => ["ITEM", "SERVICE"],
        "VEHICLES" => ["VEHICLE"],
        _ => ["JOB"],
    };

    /// <summary>Session lock on the batch so two requests cannot apply it twice.</summary>
    private static long RunLockKey(Guid batchId) => BitConverter.ToInt64(batchId.ToByteArray(), 8);

    /// <summary>Only one run per batch: a second request fails with BATCH_ACTIVE rather than waiting.</summary>
    private static async Task<NpgsqlConnection> LockRunAsync(ImportActor actor, Guid batchId, CancellationToken ct)
    {
        // On success the caller owns this connection and must release it through UnlockRunAsync;
        // the advisory lock belongs to this session and can only be unlocked on it.
        var conn = await actor.Db.OpenConnectionAsync(ct);
        bool locked;
        try
        {
            // pg_try_advisory_lock returns false at once when another session holds the key,
            // instead of waiting. The key is the batch id's last eight bytes read as an Int64.
            locked = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT pg_try_advisory_lock(@K)",
                new { K = RunLockKey(batchId) }, cancellationToken: ct));
        }
        catch
        {
            // The connection is disposed before rethrowing, because the caller never receives it
            // on this path.
            await conn.DisposeAsync();
            throw;
        }
        // 409 BATCH_ACTIVE tells the caller that an apply or rollback of this batch is already
        // running.
        if (!locked) { await conn.DisposeAsync(); throw new ImportException(409, "BATCH_ACTIVE"); }
        return conn;
    }

    /// <summary>
    /// Takes no cancellation token, so the unlock is still attempted after the request was
    /// cancelled. The connection is disposed even if the unlock throws.
    /// </summary>
    private static async Task UnlockRunAsync(NpgsqlConnection conn, Guid batchId)
    {
        try { await conn.ExecuteAsync("SELECT pg_advisory_unlock(@K)", new { K = RunLockKey(batchId) }); }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// No transaction spans the run. Each row commits on its own, either through plain statements
    /// or a per-row transaction, so finished work survives a stop, and the returned progress has
    /// inProgress true when the time budget ended the call.
    /// </summary>
    internal static async Task<ImportProgressDto> ApplyAsync(ImportActor actor, Guid batchId, ImportRunOptions options, CancellationToken ct)
    {
        var conn = await LockRunAsync(actor, batchId, ct);
        try
        {
            // Read without a transaction or row lock; the advisory lock taken above is what keeps
            // a second run of this batch out.
            var batch = await GarageImportStore.GetBatchAsync(conn, null, actor.CompanyId, batchId, ct);
            // APPLYING means an earlier call stopped part way, and the run resumes. APPLIED allows
            // another pass, which retries rows left PLANNED or ERROR. A DRAFT batch that was once
            // checked gets CHECK_STALE, so the caller checks again.
            switch (batch.Status)
            {
                case "CHECKED": break;
                case "APPLYING": break;          // resume: each row knows its own outcome
                case "APPLIED": break;
                case "DRAFT" when batch.CheckedAt is not null: throw new ImportException(409, "CHECK_STALE");
                default: throw ImportException.State("This import cannot be applied at this step.");
            }
            // Only a fresh start from CHECKED or APPLIED re-reads the summary and moves the
            // status; a resumed APPLYING batch skips straight to the run.
            if (batch.Status != "APPLYING")
            {
                var summary = ImportJson.Deserialize<ImportSummaryDto>(batch.Summary);
                if (summary is null || !summary.CanApply)
                    throw ImportException.Invalid("BLOCKERS_REMAIN");
                // GarageImportStore.ActiveBatchAsync is asked for another active batch of the same
                // company; one found blocks this start.
                if (await GarageImportStore.ActiveBatchAsync(conn, null, actor.CompanyId, batchId, ct) is not null)
                    throw new ImportException(409, "BATCH_ACTIVE");
                // A unique violation (23505) from the status change is reported as BATCH_ACTIVE as
                // well. This covers the case where another batch became active between the check
                // above and this update.
                try
                {
                    // The update only moves a batch from CHECKED or APPLIED. COALESCE keeps the
                    // first apply_started_at across repeated passes, and HealPartyAsync uses that
                    // time to bound its search.
                    await GarageImportStore.SetStatusAsync(conn, null, actor.CompanyId, batchId,
                        ["CHECKED", "APPLIED"], "APPLYING", actor.UserId, ct,
                        extraSet: "apply_started_at = COALESCE(apply_started_at, now())");
                }
                catch (PostgresException ex) when (ex.SqlState == "23505")
                {
                    throw new ImportException(409, "BATCH_ACTIVE");
                }
            }
            // Reloaded so the run sees APPLYING, apply_started_at and any stored apply_phase.
            batch = await GarageImportStore.GetBatchAsync(conn, null, actor.CompanyId, batchId, ct);
            var run = new ApplyRun(conn, actor, batch, options);
            // False means the time budget ran out with rows still pending.
            var finished = await run.RunAsync(ct);
            if (finished)
            {
                // has_errors is set when any row of the batch, from this or an earlier pass, is
                // still ERROR.
                var hasErrors = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM garage_import_row WHERE batch_id = @B AND status = 'ERROR')", new { B = batchId },
                    cancellationToken: ct));
                // Clearing apply_phase makes a later pass over an APPLIED batch start again at the
                // first phase.
                await GarageImportStore.SetStatusAsync(conn, null, actor.CompanyId, batchId, ["APPLYING"],
                    "APPLIED", actor.UserId, ct, extraSet: "applied_at = now(), applied_by = @U, apply_phase = NULL, has_errors = @HasErrors",
                    extra: new { HasErrors = hasErrors });
                var results = await OutcomesAsync(conn, batchId, ct);
                await actor.Audit.WriteAsync("garage.import.applied", "garage_import_batch", batchId,
                    new { batch.BatchNo, Entities = ImportChecks.Entities(results).Select(e => new { e.Entity, e.Total, e.Done, e.Error, e.Skip }),
                        Warnings = results.Count(o => o.Warnings.Count > 0) },
                    CancellationToken.None);
            }
            return await ProgressAsync(conn, actor.CompanyId, batchId, !finished, ct);
        }
        finally
        {
            // Runs on every path, including exceptions and early returns, so the batch never stays
            // locked by this session.
            await UnlockRunAsync(conn, batchId);
        }
    }

    /// <summary>Outcomes as a run left them.</summary>
    internal static async Task<List<RowOutcome>> OutcomesAsync(NpgsqlConnection conn, Guid batchId, CancellationToken ct)
    {
        // Warnings are joined with '|' in SQL and split back here; an empty or null join gives an
        // empty list. Soft-deleted rows are left out.
        var rows = await conn.QueryAsync<(string Entity, string Action, string? Decision, string? Reason, string Warnings, string Status)>(new CommandDefinition("""
            SELECT entity_type, action, decision, reason_code, array_to_string(warnings, '|'), status
            FROM garage_import_row WHERE batch_id = @B AND NOT is_deleted
            """, new { B = batchId }, cancellationToken: ct));
        // A warning text that itself contains '|' would come back as two entries.
        return rows.Select(r => new RowOutcome(r.Entity, r.Action, r.Decision, r.Reason,
            string.IsNullOrEmpty(r.Warnings) ? [] : r.Warnings.Split('|'), r.Status)).ToList();
    }

    /// <summary>
    /// Summary for the caller. Warning and error totals are summed over the per-entity counts from
    /// OutcomesAsync.
    /// </summary>
    private static async Task<ImportProgressDto> ProgressAsync(NpgsqlConnection conn, Guid companyId, Guid batchId,
        bool inProgress, CancellationToken ct)
    {
        var batch = await GarageImportStore.GetBatchAsync(conn, null, companyId, batchId, ct);
        var outcomes = await OutcomesAsync(conn, batchId, ct);
        var entities = ImportChecks.Entities(outcomes);
        return new ImportProgressDto(batch.Status, batch.ApplyPhase, inProgress, entities,
            entities.Sum(e => e.Warnings), entities.Sum(e => e.Error));
    }

    /// <summary>One run over the pending rows, phase by phase, until done or out of time.</summary>
    private sealed class ApplyRun
    {
        /// <summary>
        /// Every statement of the run goes through this one connection, which also holds the
        /// advisory lock.
        /// </summary>
        private readonly NpgsqlConnection _conn;
        private readonly ImportActor _a;
        private readonly ImportBatchRow _batch;
        private readonly ImportRunOptions _options;
        private readonly string _scope;
        /// <summary>
        /// The company's country from RunAsync. It feeds the phone dial code and the party create
        /// request.
        /// </summary>
        private string? _countryIso;
        /// <summary>
        /// Rows handled in this call. It lets TimeUp always allow the first row, so each call makes
        /// progress however small the budget.
        /// </summary>
        private int _done;
        /// <summary>
        /// Built lazily from the JOB rows: the vehicle keys whose odometer will come from a job
        /// reading.
        /// </summary>
        private HashSet<string>? _jobOdometers;
        /// <summary>
        /// Built lazily: JOB_LINE rows grouped by their job key.
        /// </summary>
        private Dictionary<string, List<StagedRow>>? _lines;
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Per entity, in RowNo order. These are the same record objects that ApplyRowAsync and its
        /// helpers change as rows finish, so MergeTarget and Pending see outcomes from earlier in
        /// the same call.
        /// </summary>
        private Dictionary<string, List<ImportRowRecord>> _rows = new();
        /// <summary>
        /// Stop keys (party kind, ITEMS, VEHICLES) whose create was refused for a right or licence.
        /// Later CREATE rows with that key return without touching the database.
        /// </summary>
        private readonly HashSet<string> _stopped = new(StringComparer.Ordinal);
        /// <summary>
        /// Per run, whether a numbering series exists for each party document type; filled on first
        /// use by SeriesAsync.
        /// </summary>
        private readonly Dictionary<string, bool> _series = new(StringComparer.Ordinal);

        /// <summary>
        /// A batch without a source scope cannot be applied, because every map lookup and write is
        /// keyed by scope.
        /// </summary>
        public ApplyRun(NpgsqlConnection conn, ImportActor actor, ImportBatchRow batch, ImportRunOptions options)
        {
            _conn = conn;
            _a = actor;
            _batch = batch;
            _options = options;
            _scope = batch.SourceScope ?? throw ImportException.Invalid("MANIFEST_INVALID");
        }

        /// <summary>
        /// For example, with a 20-second budget, a first row that takes 30 seconds still finishes,
        /// and the check before the second row then ends the call.
        /// </summary>
        private bool TimeUp => _done > 0 && _clock.Elapsed >= _options.Budget;

        /// <summary>
        /// Returns true once every phase has been walked, and false when time ran out.
        /// </summary>
        public async Task<bool> RunAsync(CancellationToken ct)
        {
            var rows = await GarageImportStore.LoadRowsAsync(_conn, null, _batch.Id, ct: ct);
            _rows = rows.GroupBy(r => r.Entity)
                .ToDictionary(g => g.Key, g => g.OrderBy(r => r.RowNo).ToList(), StringComparer.Ordinal);
            _countryIso = await _conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT country FROM company WHERE id = @C", new { C = _a.CompanyId }, cancellationToken: ct));
            // Resumes at the stored phase. An unknown name gives -1 from IndexOf, which Math.Max
            // turns into the first phase. Earlier phases are not revisited in this call, and DONE
            // rows are never pending, so starting over repeats no finished work.
            var start = _batch.ApplyPhase is { } current ? Array.IndexOf(Phases, current) : 0;
            for (var i = Math.Max(0, start); i < Phases.Length; i++)
            {
                var phase = Phases[i];
                // The phase is saved before its rows run, so a call that stops here resumes in the
                // same phase.
                await _conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE garage_import_batch SET apply_phase = @P, updated_by = @U WHERE id = @Id",
                    new { P = phase, U = _a.UserId, Id = _batch.Id }, cancellationToken: ct));
                foreach (var entity in EntitiesOf(phase))
                {
                    // The pending list is taken once per entity, so rows marked stopped during the
                    // loop are still visited. CREATE rows among them return early through
                    // _stopped.
                    var pending = Pending(entity);
                    if (entity == "JOB") pending = OrderJobs(pending);
                    foreach (var row in pending)
                    {
                        // Checked before each row, so a stop never leaves a row half processed by
                        // this loop.
                        if (TimeUp) return false;
                        await ApplyRowAsync(row, ct);
                        _done++;
                    }
                }
            }
            return true;
        }

        private List<ImportRowRecord> Rows(string entity) =>
            _rows.TryGetValue(entity, out var list) ? list : [];

        /// <summary>
        /// A row is pending when its status is PLANNED or ERROR, its effective action is one of the
        /// four listed, and its planned Action is not SKIP. So ERROR rows are retried on every
        /// pass, and rows whose effective action is REJECT never run.
        /// </summary>
        private List<ImportRowRecord> Pending(string entity) =>
            Rows(entity).Where(r => r.Status is "PLANNED" or "ERROR"
                                    && Effective(r) is "CREATE" or "LINK" or "MERGE" or "SKIP"
                                    && r.Action != "SKIP").ToList();

        /// <summary>
        /// A null planned action is handed to the planner as SKIP; the decision, match and merge
        /// row can still change the effective result.
        /// </summary>
        private static string Effective(ImportRowRecord r) =>
            ImportPlanner.Effective(r.Action ?? "SKIP", r.ReasonCode, r.Decision, r.MatchId, r.MergeRowNo);

        /// <summary>Jobs per car, oldest first, so odometer readings follow their dates.</summary>
        private static List<ImportRowRecord> OrderJobs(List<ImportRowRecord> rows) =>
            rows.OrderBy(r => ImportCells.Get(r.Cells, "old_vehicle_id") ?? "", StringComparer.Ordinal)
                .ThenBy(r => ImportCells.ParseDate(ImportCells.Get(r.Cells, "job_date")) ?? DateOnly.MinValue)
                .ThenBy(r => r.RowNo)
                .ToList();

        /// <summary>
        /// The effective action is computed once here and passed to the entity handler. An
        /// effective SKIP is recorded as SKIPPED without any write to masters.
        /// </summary>
        private async Task ApplyRowAsync(ImportRowRecord row, CancellationToken ct)
        {
            var effective = Effective(row);
            if (effective == "SKIP")
            {
                await GarageImportStore.MarkRowAsync(_conn, null, row.Id, "SKIPPED", _a.UserId, ct);
                row.Status = "SKIPPED";
                return;
            }
            switch (row.Entity)
            {
                case "PARTY":
                    await PartyAsync(row, effective, ct);
                    break;
                case "ITEM":
                case "SERVICE":
                    await ItemAsync(row, effective, ct);
                    break;
                case "VEHICLE":
                    await VehicleAsync(row, effective, ct);
                    break;
                case "JOB":
                    await JobAsync(row, effective, ct);
                    break;
            }
        }

        /// <summary>
        /// Writes the map entry before marking the row DONE. If a stop falls between the two,
        /// MappedTargetAsync finds the entry on the next pass and only the row mark is repeated.
        /// The in-memory record is updated to match, clearing any earlier error code.
        /// </summary>
        private async Task DoneAsync(ImportRowRecord row, string mapEntity, Guid targetId, string outcome, string mapHash,
            CancellationToken ct, NpgsqlTransaction? tx = null, IReadOnlyList<string>? warnings = null, string? createdRefs = null)
        {
            await GarageImportStore.UpsertMapAsync(_conn, tx, _a.CompanyId, _scope, mapEntity, row.SourceKey, targetId,
                outcome, _batch.Id, mapHash, _a.UserId, ct);
            await GarageImportStore.MarkRowAsync(_conn, tx, row.Id, "DONE", _a.UserId, ct, targetId,
                GarageImportStore.TargetTableOf(mapEntity), null, null, warnings, createdRefs);
            row.Status = "DONE";
            row.TargetId = targetId;
            row.ErrorCode = null;
        }

        /// <summary>
        /// Without a text, the stored message is the standard reason text for the code. The row
        /// stays pending, so the next pass tries it again.
        /// </summary>
        private async Task ErrorAsync(ImportRowRecord row, string code, string? text, CancellationToken ct)
        {
            await GarageImportStore.MarkRowAsync(_conn, null, row.Id, "ERROR", _a.UserId, ct, null, null,
                code, text ?? ImportReasons.Text(code));
            row.Status = "ERROR";
            row.ErrorCode = code;
        }

        /// <summary>Left planned for a later run, with the reason it could not go now.</summary>
        private async Task StoppedAsync(ImportRowRecord row, string code, string text, CancellationToken ct)
        {
            // The row goes back to PLANNED carrying the refusal code and text, so a later pass,
            // for example after the right is granted, picks it up again.
            await GarageImportStore.MarkRowAsync(_conn, null, row.Id, "PLANNED", _a.UserId, ct, null, null, code, text);
            row.Status = "PLANNED";
            row.ErrorCode = code;
        }

        /// <summary>
        /// The switch maps the argument to a fixed literal, so only one of three known table names
        /// is concatenated into the SQL; anything else throws. A match counts as alive only if it
        /// is in this company and not soft-deleted.
        /// </summary>
        private async Task<bool> AliveAsync(string table, Guid id, CancellationToken ct)
        {
            var safeTable = table switch
            {
                "party" => "party",
                "item" => "item",
                "garage_vehicle" => "garage_vehicle",
                _ => throw new ArgumentOutOfRangeException(nameof(table)),
            };
            return await _conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM " + safeTable + " WHERE id = @Id AND company_id = @C AND NOT is_deleted)",
                new { Id = id, C = _a.CompanyId }, cancellationToken: ct));
        }

        /// <summary>The record the merge row's target became, or whether that row can never give one.</summary>
        private (Guid? Target, bool Failed) MergeTarget(ImportRowRecord row)
        {
            // Looks up the merge source among rows of the same entity by row number. Cases: no
            // such row means failed. DONE with a target gives that target. ERROR, SKIPPED, or an
            // effective SKIP or REJECT means failed. Anything else, such as a stopped or not yet
            // reached row, gives no target and not failed, so the caller waits.
            var source = Rows(row.Entity).FirstOrDefault(r => r.RowNo == row.MergeRowNo);
            if (source is null) return (null, true);
            if (source.Status == "DONE" && source.TargetId is { } target) return (target, false);
            if (source.Status is "ERROR" or "SKIPPED" || Effective(source) is "SKIP" or "REJECT") return (null, true);
            return (null, false);
        }

        /// <summary>
        /// Returns the record to link to, or null. Null means the row was marked ERROR, or that it
        /// is still waiting on its merge source and keeps its status for a later pass.
        /// </summary>
        private async Task<Guid?> LinkTargetAsync(ImportRowRecord row, string effective, string table, CancellationToken ct)
        {
            if (effective == "MERGE")
            {
                var (target, failed) = MergeTarget(row);
                if (failed)
                {
                    await ErrorAsync(row, "MERGE_TARGET_FAILED", null, ct);
                    return null;
                }
                return target;
            }
            // A LINK row needs its planned match to still exist, in this company and not
            // soft-deleted.
            if (row.MatchId is not { } id || !await AliveAsync(table, id, ct))
            {
                await ErrorAsync(row, "MATCH_GONE", null, ct);
                return null;
            }
            return id;
        }

        /// <summary>
        /// Links or merges an existing party, or creates one. Before creating, it tries to recover
        /// a party an interrupted pass already made: first through the map entry, then by matching
        /// on content when the row carries the CREATING marker.
        /// </summary>
        private async Task PartyAsync(ImportRowRecord row, string effective, CancellationToken ct)
        {
            // A missing or unrecognised kind is treated as CUSTOMER, and that value is also the
            // stop key used on refusal.
            var kind = PartyPlanner.TalroriaKind(ImportCells.Get(row.Cells, "kind")) ?? "CUSTOMER";
            if (effective is "LINK" or "MERGE")
            {
                if (await LinkTargetAsync(row, effective, "party", ct) is { } linked)
                    await DoneAsync(row, "PARTY", linked, "LINKED", row.ContentHash, ct);
                return;
            }
            // Rights were refused for this kind earlier in the call; the row keeps the stopped
            // status RefusedAsync gave it.
            if (_stopped.Contains(kind)) return;
            // A map entry without a DONE row means an earlier pass stopped between DoneAsync's two
            // writes; only the row mark is completed.
            if (await GarageImportStore.MappedTargetAsync(_conn, null, _a.CompanyId, _scope, "PARTY", row.SourceKey, ct) is { } mapped)
            {
                await DoneAsync(row, "PARTY", mapped, "CREATED", row.ContentHash, ct);
                return;
            }
            // A run that stopped between creating the party and recording it.
            if (row.ErrorCode == "CREATING" && await HealPartyAsync(row, kind, ct) is { } healed)
            {
                await DoneAsync(row, "PARTY", healed, "CREATED", row.ContentHash, ct,
                    warnings: row.WarningList.Append("LINKED_BY_RERUN").ToList());
                return;
            }
            // The empty code is sent when the company has a numbering series for this kind.
            // Otherwise an explicit code is built from the kind and the source key.
            var code = "";
            if (!await SeriesAsync(kind, ct))
            {
                code = PartyPlanner.ExplicitCode(kind, row.SourceKey);
                // The check has no is_deleted filter, so a soft-deleted party holding the code
                // also counts as taken.
                var taken = await _conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM party WHERE company_id = @C AND code = @Code)",
                    new { C = _a.CompanyId, Code = code }, cancellationToken: ct));
                if (taken)
                {
                    await ErrorAsync(row, "CODE_EXISTS", ImportReasons.Text("CODE_EXISTS") + " (" + code + ")", ct);
                    return;
                }
            }
            // The CREATING marker is stored before the create call. If the process stops after
            // PartiesApi has saved the party but before DoneAsync, the next pass knows to look for
            // it.
            await GarageImportStore.MarkRowAsync(_conn, null, row.Id, "PLANNED", _a.UserId, ct, null, null, "CREATING");
            row.ErrorCode = "CREATING";
            // Goes through the regular party API with the actor's entitlements, scope and users,
            // so its own validation and rights checks apply; the result is an IResult.
            var result = await PartiesApi.CreateAsync(PartyPlanner.BuildRequest(row.Cells, code, _countryIso).ToContract(),
                _a.Ent, _a.Db, _a.Scope, _a.Users, _a.Schema, ct);
            if (CreatedId(result) is not { } id)
            {
                await RefusedAsync(row, result, kind, ct);
                return;
            }
            // The optional hook runs after the create succeeds and before the row is marked DONE.
            if (_options.AfterMasterCreated is { } after)
                await after(row.ToStaged(), id);
            await DoneAsync(row, "PARTY", id, "CREATED", row.ContentHash, ct);
        }

        /// <summary>
        /// Asks MasterCodes once per document type per run and caches the answer in _series.
        /// </summary>
        private async Task<bool> SeriesAsync(string kind, CancellationToken ct)
        {
            var docType = MasterCodes.DocTypeForPartyKind(kind);
            if (!_series.TryGetValue(docType, out var exists))
                _series[docType] = exists = await MasterCodes.SeriesExistsAsync(_conn, _a.CompanyId, docType, ct);
            return exists;
        }

        /// <summary>An unmapped party of this kind written since the run began that matches the row.</summary>
        private async Task<Guid?> HealPartyAsync(ImportRowRecord row, string kind, CancellationToken ct)
        {
            // The row's TRN, phone set and name key are normalised the same way as each
            // candidate's below, so the comparisons line up.
            var dial = GaragePhone.DialCodeFor(_countryIso);
            var trn = PartyKeys.Trn(ImportCells.Get(row.Cells, "trn"));
            var phones = PartyKeys.PhoneSet(ImportCells.Get(row.Cells, "mobile"), ImportCells.Get(row.Cells, "phone"), dial);
            var name = NameKey.Of(ImportCells.Get(row.Cells, "name"));
            // Candidates are parties of the same company and kind, not deleted, updated since the
            // apply began, and with no active map entry, oldest update first. Without an apply
            // start time the window is the last day.
            var candidates = await _conn.QueryAsync<PartySnap>(new CommandDefinition("""
                SELECT p.id AS Id, p.code AS Code, p.name AS Name, p.kind AS Kind, p.trn AS Trn, p.phone AS Phone, p.mobile AS Mobile,
                       p.is_active AS IsActive
                FROM party p
                WHERE p.company_id = @C AND NOT p.is_deleted AND p.kind = @Kind AND p.updated_at >= @Since
                  AND NOT EXISTS (SELECT 1 FROM garage_import_map m WHERE m.target_id = p.id AND m.status = 'ACTIVE')
                ORDER BY p.updated_at
                """, new { C = _a.CompanyId, Kind = kind, Since = _batch.ApplyStartedAt ?? DateTime.UtcNow.AddDays(-1) },
                cancellationToken: ct));
            foreach (var party in candidates)
            {
                var sameName = NameKey.Of(party.Name) == name;
                // A match needs the same TRN, or the same name with a shared phone, or the same name
                // alone when the row has neither a TRN nor a phone; candidates are checked oldest
                // update first, so the earliest matching party is returned.
                if ((trn != null && PartyKeys.Trn(party.Trn) == trn)
                    || (sameName && phones.Count > 0 && PartyKeys.PhoneSet(party.Mobile, party.Phone, dial).Overlaps(phones))
                    || (sameName && trn == null && phones.Count == 0))
                    return party.Id;
            }
            return null;
        }

        /// <summary>
        /// A refused create: a missing right or feature stops every pending row of the same kind,
        /// anything else is an error on this row.
        /// </summary>
        private async Task RefusedAsync(ImportRowRecord row, IResult result, string stopKey, CancellationToken ct)
        {
            // Anything that is not an ApiError value is treated as CREATE_FAILED.
            var error = (result as IValueHttpResult)?.Value as ApiError;
            var code = error?.Code ?? "CREATE_FAILED";
            // A missing right or licence is recorded as a stop rather than an error, and every
            // later create with the same stop key in this call is skipped.
            if (code is "PERMISSION_DENIED" or "LICENSE_FEATURE")
            {
                _stopped.Add(stopKey);
                // ITEMS reads as parts and services; every key other than the party kinds and
                // ITEMS reads as cars.
                var what = stopKey switch
                {
                    "CUSTOMER" => "customers",
                    "SUPPLIER" => "suppliers",
                    "ITEMS" => "parts and services",
                    _ => "cars",
                };
                var text = code == "PERMISSION_DENIED"
                    ? ImportReasons.Text("PERMISSION_DENIED", [("what", what)])
                    : ImportReasons.Text("LICENSE_FEATURE", [("feature", error?.Feature ?? what)]);
                await StoppedAsync(row, code, text, ct);
                // Only pending rows of the same entity are marked. Rows of another entity sharing
                // the key, such as SERVICE after an ITEM refusal, are skipped through _stopped and
                // keep their stored status.
                foreach (var other in Pending(row.Entity).Where(r => r.Id != row.Id && StopKeyOf(r) == stopKey))
                    await StoppedAsync(other, code, text, ct);
                return;
            }
            var message = error?.Message;
            // A VALIDATION error whose message says the record already exists is recorded as
            // CODE_EXISTS.
            if (code == "VALIDATION" && message != null && message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                code = "CODE_EXISTS";
            // VALIDATION messages are wrapped in the standard reason text. Other codes keep the
            // API message, and when that is null ErrorAsync falls back to the standard text.
            await ErrorAsync(row, code,
                code == "VALIDATION" ? ImportReasons.Text("VALIDATION", [("message", message ?? "")]) : message, ct);
        }

        /// <summary>
        /// Must give the same keys that PartyAsync, ItemAsync and VehicleAsync pass to
        /// RefusedAsync, or stopped rows would not be found.
        /// </summary>
        private static string StopKeyOf(ImportRowRecord r) => r.Entity switch
        {
            "PARTY" => PartyPlanner.TalroriaKind(ImportCells.Get(r.Cells, "kind")) ?? "CUSTOMER",
            "ITEM" or "SERVICE" => "ITEMS",
            _ => "VEHICLES",
        };

        /// <summary>
        /// A status code outside 200–299 means no record was made. Otherwise the Id property of the
        /// returned value is read by reflection, and a missing or non-Guid Id also gives null.
        /// </summary>
        private static Guid? CreatedId(IResult result)
        {
            if (result is IStatusCodeHttpResult { StatusCode: { } status } && (status < 200 || status > 299))
                return null;
            var value = (result as IValueHttpResult)?.Value;
            return value?.GetType().GetProperty("Id")?.GetValue(value) as Guid?;
        }

        /// <summary>
        /// Unlike parties, the create right is checked here before every item create. A missing
        /// right is fed to RefusedAsync as a synthetic 403 ApiError, so all items and services stop
        /// together.
        /// </summary>
        private async Task ItemAsync(ImportRowRecord row, string effective, CancellationToken ct)
        {
            if (effective is "LINK" or "MERGE")
            {
                if (await LinkTargetAsync(row, effective, "item", ct) is { } linked)
                    await DoneAsync(row, row.Entity, linked, "LINKED", row.ContentHash, ct);
                return;
            }
            if (_stopped.Contains("ITEMS")) return;
            if (!await _a.MayAsync("inventory.create", ct))
            {
                await RefusedAsync(row, Results.Json(new ApiError("PERMISSION_DENIED", "inventory.create", null, null), statusCode: 403),
                    "ITEMS", ct);
                return;
            }
            // A map entry left by an interrupted pass is reused instead of creating a second item.
            if (await GarageImportStore.MappedTargetAsync(_conn, null, _a.CompanyId, _scope, row.Entity, row.SourceKey, ct) is { } mapped)
            {
                await DoneAsync(row, row.Entity, mapped, "CREATED", row.ContentHash, ct);
                return;
            }
            var planner = new ItemPlanner(row.Entity);
            var request = planner.BuildRequest(row.ToStaged());
            // Item codes are compared case-insensitively among non-deleted items of the company.
            var existing = await _conn.QuerySingleOrDefaultAsync<ItemSnap>(new CommandDefinition("""
                SELECT id AS Id, code AS Code, name AS Name, item_type AS ItemType FROM item
                WHERE company_id = @C AND upper(code) = upper(@Code) AND NOT is_deleted LIMIT 1
                """, new { C = _a.CompanyId, Code = request.Code }, cancellationToken: ct));
            if (existing is not null)
            {
                // An existing item with the same code and item type is taken as this row's own
                // earlier create only when the CREATING marker is set. Any other clash is
                // CODE_EXISTS.
                if (existing.ItemType == request.ItemKind && row.ErrorCode == "CREATING")
                    await DoneAsync(row, row.Entity, existing.Id, "CREATED", row.ContentHash, ct,
                        warnings: row.WarningList.Append("LINKED_BY_RERUN").ToList());
                else
                    await ErrorAsync(row, "CODE_EXISTS", ImportReasons.Text("CODE_EXISTS") + " (" + request.Code + ")", ct);
                return;
            }
            await GarageImportStore.MarkRowAsync(_conn, null, row.Id, "PLANNED", _a.UserId, ct, null, null, "CREATING");
            row.ErrorCode = "CREATING";
            // Goes through the regular item API; the result is read the same way as for parties.
            var result = await ItemsApi.CreateAsync(_a.Ent, request.ToContract(), _a.Scope, _a.Db, null, ct);
            if (CreatedId(result) is not { } id)
            {
                await RefusedAsync(row, result, "ITEMS", ct);
                return;
            }
            if (_options.AfterMasterCreated is { } after)
                await after(row.ToStaged(), id);
            await DoneAsync(row, row.Entity, id, "CREATED", row.ContentHash, ct);
        }

        /// <summary>
        /// The vehicle insert, its odometer reading, the map entry and the DONE mark commit in one
        /// transaction. Refusals roll back first and then record the ERROR outside it.
        /// </summary>
        private async Task VehicleAsync(ImportRowRecord row, string effective, CancellationToken ct)
        {
            // The stop and the right apply only to creates; linking an existing car goes ahead.
            if (effective == "CREATE" && _stopped.Contains("VEHICLES")) return;
            if (effective == "CREATE" && !await _a.MayAsync("garage.vehicles.create", ct))
            {
                await RefusedAsync(row, Results.Json(new ApiError("PERMISSION_DENIED", "garage.vehicles.create", null, null), statusCode: 403),
                    "VEHICLES", ct);
                return;
            }
            // Replaced either by the linked car's id or by the newly inserted one.
            var targetId = Guid.Empty;
            var outcome = "LINKED";
            if (effective is "LINK" or "MERGE")
            {
                // Returns when the link failed or is still waiting on its merge source.
                if (await LinkTargetAsync(row, effective, "garage_vehicle", ct) is not { } linked) return;
                targetId = linked;
            }
            await using var tx = await _conn.BeginTransactionAsync(ct);
            if (effective == "CREATE")
            {
                var plateText = ImportCells.Get(row.Cells, "plate_text");
                // The batch's own plate region wins; otherwise it is derived from the company
                // emirate, read inside the transaction.
                var region = _batch.DefaultPlateRegion ?? PlateParser.DefaultRegionFrom(
                    await _conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT emirate_code FROM company WHERE id = @C",
                        new { C = _a.CompanyId }, tx, cancellationToken: ct)));
                var plate = VehiclePlanner.ParsePlate(plateText, region);
                // A plate the parser cannot read fails the row with the parser's own code.
                if (plate.Error is not null)
                {
                    await tx.RollbackAsync(ct);
                    await ErrorAsync(row, plate.Error, null, ct);
                    return;
                }
                var owner = await OwnerAsync(tx, ImportCells.Get(row.Cells, "old_owner_id"), ct);
                // Text fields are cut to fixed lengths (60 for make and model, 40 for colour and
                // engine number), and years up to next year are accepted. The per-field warnings
                // from these helpers are discarded.
                var request = new CreateVehicleRequest(null, plate.Region, plate.Code, plate.Number,
                    VehiclePlanner.VinOf(ImportCells.Get(row.Cells, "vin"), out _),
                    ImportCells.Clean(ImportCells.Get(row.Cells, "make"), 60, out _),
                    ImportCells.Clean(ImportCells.Get(row.Cells, "model"), 60, out _),
                    VehiclePlanner.YearOf(ImportCells.Get(row.Cells, "year"), DateTime.UtcNow.Year + 1, out _),
                    ImportCells.Clean(ImportCells.Get(row.Cells, "colour"), 40, out _),
                    ImportCells.Clean(ImportCells.Get(row.Cells, "engine_no"), 40, out _),
                    null, owner, null, null, null, null, true);
                // NormalizeAsync either returns a write to insert or a refusal result explaining
                // why not.
                var (write, refused) = await VehicleRegister.NormalizeAsync(_conn, tx, _a.CompanyId, request, null, ct);
                if (write is null)
                {
                    await tx.RollbackAsync(ct);
                    var value = (refused as IValueHttpResult)?.Value;
                    // A duplicate plate is recorded as PLATE_TAKEN_SINCE_CHECK with the standard
                    // text rather than the conflict message. Other conflicts and API errors keep
                    // their own code and message.
                    var code = value switch
                    {
                        VehicleConflictResponse { Code: "VEHICLE_DUPLICATE_PLATE" } => "PLATE_TAKEN_SINCE_CHECK",
                        VehicleConflictResponse conflict => conflict.Code,
                        ApiError error => error.Code,
                        _ => "CREATE_FAILED",
                    };
                    var message = value switch
                    {
                        VehicleConflictResponse conflict => conflict.Message,
                        ApiError error => error.Message,
                        _ => null,
                    };
                    await ErrorAsync(row, code, code == "PLATE_TAKEN_SINCE_CHECK" ? null : message, ct);
                    return;
                }
                // The odometer goes in as a reading below, not on the car itself.
                targetId = await VehicleRegister.InsertAsync(_conn, tx, _a.CompanyId, _a.BranchId, _a.UserId,
                    write with { OdometerKm = null }, ct);
                outcome = "CREATED";
            }
            var warnings = row.WarningList.ToList();
            var refs = new List<object>();
            // A vehicle's own last odometer is recorded only when no JOB row carries an odometer
            // for it, so the same car does not get both kinds of reading.
            _jobOdometers ??= VehiclePlanner.JobOdometerVehicles(Rows("JOB").Select(r => r.Cells));
            if (!_jobOdometers.Contains(row.SourceKey)
                && ImportCells.ParseOdometer(ImportCells.Get(row.Cells, "last_odometer_text")) is { } km)
            {
                // The reading's date is last_odometer_date if it parses, otherwise the batch
                // cutover, otherwise today in UTC.
                var date = ImportCells.ParseDate(ImportCells.Get(row.Cells, "last_odometer_date"))
                           ?? _batch.Cutover ?? DateOnly.FromDateTime(DateTime.UtcNow);
                await ReadingAsync(tx, targetId, km, date, "Imported from old app", "VEHICLE", row.SourceKey, warnings, refs, ct);
            }
            // Created readings are stored as a JSON list of {t, id}; ReadingRefs reads this list
            // back during rollback to void them.
            await DoneAsync(row, "VEHICLE", targetId, outcome, row.ContentHash, ct, tx, warnings,
                refs.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(refs) : null);
            // The hook runs inside the transaction before commit; if it throws, the transaction is
            // disposed uncommitted and the car is not saved.
            if (_options.AfterMasterCreated is { } after)
                await after(row.ToStaged(), targetId);
            await tx.CommitAsync(ct);
        }

        /// <summary>The imported owner, when it is still an active customer.</summary>
        private async Task<Guid?> OwnerAsync(NpgsqlTransaction tx, string? oldOwnerId, CancellationToken ct)
        {
            // A blank owner id or the value "1" gives no owner.
            var key = oldOwnerId?.Trim();
            if (string.IsNullOrEmpty(key) || key == "1") return null;
            // The owner is found only through the PARTY map of this scope, and must be an active,
            // non-deleted CUSTOMER or BOTH party. Otherwise the car is created without an owner.
            if (await GarageImportStore.MappedTargetAsync(_conn, tx, _a.CompanyId, _scope, "PARTY", key, ct) is not { } party)
                return null;
            var usable = await _conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM party WHERE id = @Id AND company_id = @C AND NOT is_deleted AND is_active AND kind IN ('CUSTOMER','BOTH'))",
                new { Id = party, C = _a.CompanyId }, tx, cancellationToken: ct));
            return usable ? party : null;
        }

        /// <summary>
        /// The idempotency key is "imp." plus the first 32 hex characters of a hash over batch,
        /// scope, entity and source key, so a rerun of the same row sends the same key. The
        /// fingerprint hashes vehicle, value in invariant culture and ISO date. The reading is
        /// timed at midnight UTC of its date.
        /// </summary>
        private async Task ReadingAsync(NpgsqlTransaction tx, Guid vehicleId, decimal value, DateOnly date, string note,
            string entity, string key, List<string> warnings, List<object> refs, CancellationToken ct)
        {
            var idempotencyKey = "imp." + ImportRowHash.Hex($"{_batch.Id}|{_scope}|{entity}|{key}").Substring(0, 32);
            var fingerprint = ImportRowHash.Hex(
                $"{vehicleId}|{value.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{ImportCells.Iso(date)}");
            var written = await VehicleReadingStore.RecordAsync(_conn, tx, _a.CompanyId, _a.UserId,
                new ReadingWrite(vehicleId, "ODO_KM", value, new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
                    null, "MANUAL", note, true, idempotencyKey, fingerprint), ct);
            // A refused reading adds nothing; the vehicle or job still completes.
            if (written.ErrorCode != null) return;
            // A reading below the last known one is kept and flagged on the row as
            // ODO_LOWER_THAN_PREVIOUS.
            if (written.Warnings.Contains("READING_BELOW_LAST"))
                warnings.Add("ODO_LOWER_THAN_PREVIOUS");
            if (written.ReadingId is { } readingId)
                refs.Add(new { t = "garage_vehicle_reading", id = readingId });
        }

        /// <summary>
        /// Only CREATE writes history. A job whose effective action is LINK or MERGE returns
        /// without any mark and stays pending.
        /// </summary>
        private async Task JobAsync(ImportRowRecord row, string effective, CancellationToken ct)
        {
            if (effective != "CREATE") return;
            // All JOB_LINE rows are grouped once per run; a job with no lines gets an empty list.
            _lines ??= JobPlanner.LinesByJob(Rows("JOB_LINE").Select(r => r.ToStaged()));
            var lines = _lines.TryGetValue(row.SourceKey, out var found) ? found : [];
            // The map hash covers the job row and its lines, so any line change gives a different
            // hash.
            var mapHash = JobPlanner.MapHashOf(row.ToStaged(), lines);
            await using var tx = await _conn.BeginTransactionAsync(ct);
            // A map entry from an interrupted pass is completed instead of writing the job twice.
            if (await GarageImportStore.MappedTargetAsync(_conn, tx, _a.CompanyId, _scope, "JOB", row.SourceKey, ct) is { } mapped)
            {
                await DoneAsync(row, "JOB", mapped, "CREATED", mapHash, ct, tx);
                await tx.CommitAsync(ct);
                return;
            }
            // The job's car must already be imported in this scope; otherwise the row fails with
            // VEHICLE_NOT_IMPORTED.
            if (await GarageImportStore.MappedTargetAsync(_conn, tx, _a.CompanyId, _scope, "VEHICLE",
                    ImportCells.Get(row.Cells, "old_vehicle_id")?.Trim() ?? "", ct) is not { } vehicleId)
            {
                await tx.RollbackAsync(ct);
                await ErrorAsync(row, "VEHICLE_NOT_IMPORTED", null, ct);
                return;
            }
            // The customer and insurer are optional and resolved only through the map.
            var party = await MappedPartyAsync(tx, ImportCells.Get(row.Cells, "old_customer_id"), ct);
            var insurer = await MappedPartyAsync(tx, ImportCells.Get(row.Cells, "insurer_old_id"), ct);
            // The build warnings are discarded; the row keeps the warnings it already had.
            var write = JobPlanner.Build(row.Cells, lines, _batch.Cutover, out _);
            var plate = await LegacyHistoryStore.PlateOfAsync(_conn, tx, _a.CompanyId, vehicleId, ct);
            // The history entry records the car's plate at the time of import. Its currency is the
            // batch currency, or the company base currency when the batch has none.
            var historyId = await LegacyHistoryStore.InsertAsync(_conn, tx, _a.CompanyId, _batch.Id, _scope, row.SourceKey,
                vehicleId, plate, party, insurer,
                _batch.Currency ?? (await CompanyAsync(_conn, tx, _a.CompanyId, ct)).BaseCurrency.Trim(), write, _a.UserId, ct);
            var warnings = row.WarningList.ToList();
            var refs = new List<object>();
            // A job odometer becomes a reading dated on the visit date. Jobs run oldest first per
            // car, so readings arrive in date order.
            if (write.Odometer is { } km)
                await ReadingAsync(tx, vehicleId, km, write.VisitDate, "Imported: old job " + write.LegacyNo, "JOB",
                    row.SourceKey, warnings, refs, ct);
            await DoneAsync(row, "JOB", historyId, "CREATED", mapHash, ct, tx, warnings,
                refs.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(refs) : null);
            if (_options.AfterMasterCreated is { } after)
                await after(row.ToStaged(), historyId);
            await tx.CommitAsync(ct);
        }

        /// <summary>
        /// Same blank and "1" rule as OwnerAsync, but without checking that the party is active or
        /// of a customer kind.
        /// </summary>
        private async Task<Guid?> MappedPartyAsync(NpgsqlTransaction tx, string? oldId, CancellationToken ct)
        {
            var key = oldId?.Trim();
            if (string.IsNullOrEmpty(key) || key == "1") return null;
            return await GarageImportStore.MappedTargetAsync(_conn, tx, _a.CompanyId, _scope, "PARTY", key, ct);
        }
    }

    #endregion

    #region Rollback

    /// <summary>
    /// Uses the same per-batch lock as Apply, and the same budget rule: each call undoes at least
    /// one row and then stops once the budget is spent, leaving the batch ROLLING_BACK for the next
    /// call.
    /// </summary>
    internal static async Task<ImportRollbackResultDto> RollbackAsync(ImportActor actor, Guid batchId, string reason,
        ImportRunOptions options, CancellationToken ct)
    {
        var conn = await LockRunAsync(actor, batchId, ct);
        try
        {
            var batch = await GarageImportStore.GetBatchAsync(conn, null, actor.CompanyId, batchId, ct);
            // ROLLING_BACK resumes an interrupted undo. ROLLED_BACK allows a further pass over
            // rows left KEPT.
            if (batch.Status is not ("APPLIED" or "ROLLING_BACK" or "ROLLED_BACK"))
                throw ImportException.State("Only an import that ran can be undone.");
            if (batch.Status != "ROLLING_BACK")
            {
                if (await GarageImportStore.ActiveBatchAsync(conn, null, actor.CompanyId, batchId, ct) is not null)
                    throw new ImportException(409, "BATCH_ACTIVE");
                // rolled_back_at marks when this undo pass began, and rollback_reason records the
                // caller's reason. Both are set only when entering ROLLING_BACK, not on resume.
                await GarageImportStore.SetStatusAsync(conn, null, actor.CompanyId, batchId,
                    ["APPLIED", "ROLLED_BACK"], "ROLLING_BACK", actor.UserId, ct,
                    extraSet: "rollback_reason = @Reason, rolled_back_at = now()",
                    extra: new { Reason = reason });
                batch = await GarageImportStore.GetBatchAsync(conn, null, actor.CompanyId, batchId, ct);
            }

            var clock = System.Diagnostics.Stopwatch.StartNew();
            // KEPT rows are retried only if they were kept before this pass began, so a resumed
            // call does not retry rows it kept minutes ago. With no start time, no KEPT row is
            // retried.
            var runStart = batch.RolledBackAt ?? DateTime.MinValue;
            var rows = await GarageImportStore.LoadRowsAsync(conn, null, batchId, ct: ct);
            // Undo in reverse dependency order, newest row first.
            var order = new[] { "JOB", "VEHICLE", "SERVICE", "ITEM", "PARTY" };
            // Rows that ended as ERROR, SKIPPED or PLANNED made nothing and are not visited.
            var toRollback = rows.Where(r => r.Status == "DONE" || (r.Status == "KEPT" && r.UpdatedAt < runStart)).ToList();
            var inProgress = false;
            var done = 0;
            foreach (var entity in order)
            {
                foreach (var row in toRollback.Where(r => r.Entity == entity).OrderByDescending(r => r.RowNo))
                {
                    // Ends both loops once the budget is spent after at least one row.
                    if (done > 0 && clock.Elapsed >= options.Budget) { inProgress = true; break; }
                    await RollbackRowAsync(conn, actor, batch, row, ct);
                    done++;
                }
                if (inProgress) break;
            }
            // The status becomes ROLLED_BACK only after every eligible row was visited;
            // rolled_back_at is then moved to the finish time.
            if (!inProgress)
                await GarageImportStore.SetStatusAsync(conn, null, actor.CompanyId, batchId, ["ROLLING_BACK"],
                    "ROLLED_BACK", actor.UserId, ct, extraSet: "rolled_back_at = now(), rolled_back_by = @U");
            var result = await RollbackResultAsync(conn, actor.CompanyId, batchId, inProgress, ct);
            // The audit entry is written once, when the undo finishes, not for each partial call.
            if (!inProgress)
                await actor.Audit.WriteAsync("garage.import.rolledback", "garage_import_batch", batchId,
                    new { batch.BatchNo, Reason = reason, result.RolledBack, result.Linked, result.KeptInUse }, CancellationToken.None);
            return result;
        }
        finally
        {
            await UnlockRunAsync(conn, batchId);
        }
    }

    /// <summary>
    /// Each row is undone in its own transaction. A row with no target id is left exactly as it is.
    /// </summary>
    private static async Task RollbackRowAsync(NpgsqlConnection conn, ImportActor actor, ImportBatchRow batch,
        ImportRowRecord row, CancellationToken ct)
    {
        if (row.TargetId is not { } target) return;
        // A batch that applied always had a scope, since ApplyRun refuses a batch without one.
        var scope = batch.SourceScope!;
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Readings the row wrote are voided first, for linked rows as well as created ones.
        foreach (var reading in ReadingRefs(row.CreatedRefs))
            await VehicleReadingStore.VoidAsync(conn, tx, actor.CompanyId, actor.UserId, reading,
                $"Import #{batch.BatchNo} rolled back", ct);
        // Only an ACTIVE map entry written by this batch counts; an entry from another batch for
        // the same source key is left alone.
        var outcome = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT outcome FROM garage_import_map
            WHERE company_id = @C AND source_system = @Sys AND source_scope = @Scope AND entity_type = @E AND source_key = @K
              AND batch_id = @B AND status = 'ACTIVE'
            """, new { C = actor.CompanyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = scope, E = row.Entity, K = row.SourceKey, B = batch.Id },
            transaction: tx, cancellationToken: ct));
        if (outcome is null)
        {
            // No active map entry from this batch: nothing left to undo.
            await GarageImportStore.MarkRowAsync(conn, tx, row.Id, "ROLLED_BACK", actor.UserId, ct);
            await tx.CommitAsync(ct);
            return;
        }
        var table = GarageImportStore.TargetTableOf(row.Entity);
        // A created job is undone through LegacyHistoryStore rather than a soft delete of the
        // history row.
        if (outcome == "CREATED" && row.Entity == "JOB")
            await LegacyHistoryStore.RollBackAsync(conn, tx, actor.CompanyId, target, actor.UserId, ct);
        else if (outcome == "CREATED")
        {
            // Removed only when nothing points at it now.
            var owned = table == "item" ? batch.AppliedAt : null;
            // For items, the batch's AppliedAt is passed to the reference check. When it is set,
            // it also bounds the rates soft-deleted with the item.
            if (await GarageImportStore.ReferencesAsync(conn, tx, table, target, ct, owned) is { } refs)
            {
                // The record stays with a note naming what refers to it, and the map entry stays
                // ACTIVE, so a later pass can try again.
                await GarageImportStore.MarkRowAsync(conn, tx, row.Id, "KEPT", actor.UserId, ct, rollbackNote: $"{refs.Table}: {refs.Label}");
                await tx.CommitAsync(ct);
                return;
            }
            if (owned is { } started)
                await GarageImportStore.SoftDeleteImportRatesAsync(conn, tx, target, actor.CompanyId, actor.UserId, started, ct);
            await GarageImportStore.SoftDeleteAsync(conn, tx, table, target, actor.CompanyId, actor.UserId, ct);
        }
        // A LINKED outcome only retires the map entry; the existing record it pointed to is not
        // touched.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE garage_import_map SET status = 'ROLLED_BACK', rolled_back_at = now(), rolled_back_by = @U, updated_by = @U
            WHERE company_id = @C AND source_system = @Sys AND source_scope = @Scope AND entity_type = @E AND source_key = @K AND batch_id = @B
            """, new { C = actor.CompanyId, Sys = "SELMETIX_GARAGE_WINFORMS", Scope = scope, E = row.Entity, K = row.SourceKey, B = batch.Id, U = actor.UserId },
            transaction: tx, cancellationToken: ct));
        // The note CREATED or LINKED is what RollbackResultAsync counts.
        await GarageImportStore.MarkRowAsync(conn, tx, row.Id, "ROLLED_BACK", actor.UserId, ct,
            rollbackNote: outcome == "LINKED" ? "LINKED" : "CREATED");
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Null or blank input gives no readings. Entries without both a matching t and an id that
    /// parses as a Guid are skipped. Text that is not a JSON array throws.
    /// </summary>
    private static IEnumerable<Guid> ReadingRefs(string? createdRefs)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(createdRefs) ? "[]" : createdRefs);
        var readings = new List<Guid>();
        foreach (var element in doc.RootElement.EnumerateArray())
            if (element.TryGetProperty("t", out var t) && t.GetString() == "garage_vehicle_reading"
                && element.TryGetProperty("id", out var id) && Guid.TryParse(id.GetString(), out var guid)) readings.Add(guid);
        return readings;
    }

    /// <summary>
    /// Counts rows undone as created, undone as linked, and kept, and lists each kept row with a
    /// label for the record that blocked it.
    /// </summary>
    internal static async Task<ImportRollbackResultDto> RollbackResultAsync(NpgsqlConnection conn, Guid companyId,
        Guid batchId, bool inProgress, CancellationToken ct)
    {
        var batch = await GarageImportStore.GetBatchAsync(conn, null, companyId, batchId, ct);
        var counts = await conn.QuerySingleAsync<(int Rolled, int Linked, int Kept)>(new CommandDefinition("""
            SELECT count(*) FILTER (WHERE status = 'ROLLED_BACK' AND rollback_note = 'CREATED')::int,
                   count(*) FILTER (WHERE status = 'ROLLED_BACK' AND rollback_note = 'LINKED')::int,
                   count(*) FILTER (WHERE status = 'KEPT')::int
            FROM garage_import_row WHERE batch_id = @B
            """, new { B = batchId }, cancellationToken: ct));
        // Parties and items are labelled code · name, and vehicles by plate display or code. Any
        // other target table gives an empty label.
        var kept = await conn.QueryAsync<KeptRow>(new CommandDefinition("""
            SELECT r.entity_type AS Entity, r.rollback_note AS Note,
                   CASE r.target_table
                     WHEN 'party' THEN (SELECT p.code || ' · ' || p.name FROM party p WHERE p.id = r.target_id)
                     WHEN 'item' THEN (SELECT i.code || ' · ' || i.name FROM item i WHERE i.id = r.target_id)
                     WHEN 'garage_vehicle' THEN (SELECT COALESCE(v.plate_display, v.code) FROM garage_vehicle v WHERE v.id = r.target_id)
                   END AS Label
            FROM garage_import_row r WHERE r.batch_id = @B AND r.status = 'KEPT' ORDER BY r.entity_type, r.row_no
            """, new { B = batchId }, cancellationToken: ct));
        return new ImportRollbackResultDto(batch.Status, inProgress, counts.Rolled, counts.Linked, counts.Kept,
            kept.Select(k => new ImportKeptDto(k.Entity, k.Label ?? "", k.Note ?? "")).ToList());
    }

    /// <summary>
    /// Dapper target for the kept-row query; Label and Note may be null and become empty strings in
    /// the result.
    /// </summary>
    private sealed class KeptRow
    {
        public string Entity { get; set; } = "";
        public string? Label { get; set; }
        public string? Note { get; set; }
    }

    #endregion
}
