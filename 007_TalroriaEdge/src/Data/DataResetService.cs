/*
 * Empties a company's business data in one PostgreSQL transaction, or counts what that would
 * remove, walking the ordered plan table rows under a chosen scope. PreviewAsync and ExecuteAsync
 * both filter the plan by Includes and by the tables PresentTablesAsync finds in the current
 * schema, and both build their WHERE clause with From, so a preview count and a delete cover the
 * same rows. ExecuteAsync locks the company row, switches off the listed append-only triggers,
 * deletes table by table, and switches the triggers back on. It then restarts numbering series,
 * re-seeds the garage masters, writes the audit, error-log and Admin notification rows, and
 * commits once at the end.
 */
using System.Diagnostics;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Data;

/// <summary>The host's destructive company-data reset (Settings → Data Reset). Wipes every business table in
/// FK-safe order in a single transaction, restarts numbering, re-seeds the Garage masters, and writes an
/// <c>admin.data-reset</c> audit row — atop the safety backup the caller takes and audit-verifies FIRST.
/// The preview and execute share one ordered, scope-tagged plan (<see cref="Plan"/>): a full reset takes every
/// table, a transactions-only reset just the ledgers / documents / queues. Company-scoped except the global sync
/// tables; the append-only ledger triggers are lifted for the deletes and re-armed even on a failed run.</summary>
public static class DataResetService
{
  /// <summary>
  /// Written as the event column of the audit_log row; the notification insert repeats the same
  /// text as its own literal kind, so changing one does not change the other.
  /// </summary>
  public const string AuditEvent = "admin.data-reset";

  /// <summary>The fixed, FK-respecting plan. Children before parents.</summary>
  public static IReadOnlyList<ResetTable> Plan => PlanRows;

  /// <summary>
  /// Order here is the delete order: a child comes before the parent its filter reads through. For
  /// example doc_line uses ViaDoc, which selects doc ids by company, so it must run while doc rows
  /// still exist; if doc went first the subquery would match nothing and the lines would stay.
  /// payslip before payroll_run, bom_line before bom_header, price_list_rate before price_list and
  /// party_address before party follow the same rule.
  /// </summary>
  private static readonly ResetTable[] PlanRows =
  [
    // ── Transactions & history — every full and transactions-only reset.
    new("bank_recon_entry", "Bank reconciliation marks", DataResetScope.Transactions, ResetFilter.Company),
    new("einvoice_archive", "E-invoice archive", DataResetScope.Transactions, ResetFilter.Company),
    new("einvoice_queue", "E-invoice queue", DataResetScope.Transactions, ResetFilter.Company),
    new("fact_sales_line", "Sales analysis facts", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_release", "Vehicle releases / gate passes", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_line_approval", "Job line approvals", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_estimate_revision_line", "Estimate revision lines", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_estimate_revision", "Estimate revisions", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_vehicle_reading", "Vehicle odometer readings", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_history_legacy_line", "Imported old-job lines (history)", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_history_legacy", "Imported old jobs (history)", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_job_checklist_photo", "Job checklist photos (links)", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_job_checklist_answer", "Job checklist answers", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_job_checklist_item", "Job checklist items", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_job_checklist", "Job checklists and QC", DataResetScope.Transactions, ResetFilter.Company),
    new("garage_work_event", "Workshop log (assign, clock, done, parts, sub-work)", DataResetScope.Transactions, ResetFilter.Company),
    new("notification", "In-app notifications", DataResetScope.Transactions, ResetFilter.Company),
    new("doc_workflow_history", "Workflow history", DataResetScope.Transactions, ResetFilter.Company),
    new("approval_action", "Approval decisions", DataResetScope.Transactions, ResetFilter.Company),
    new("approval_request", "Approval requests", DataResetScope.Transactions, ResetFilter.Company),
    new("doc_submit_idempotency", "Submit receipts", DataResetScope.Transactions, ResetFilter.Company),
    new("amortization_line", "Amortization postings", DataResetScope.Transactions, ResetFilter.Company),
    new("amortization_schedule", "Amortization schedules", DataResetScope.Transactions, ResetFilter.Company),
    new("petty_cash_count", "Petty cash counts", DataResetScope.Transactions, ResetFilter.Company),
    new("petty_cash_advance", "Petty cash advances", DataResetScope.Transactions, ResetFilter.Company),
    new("employee_advance", "Employee advances", DataResetScope.Transactions, ResetFilter.Company),
    new("payroll_deduction", "Payroll deductions", DataResetScope.Transactions, ResetFilter.Company),
    new("payslip", "Payslips", DataResetScope.Transactions, ResetFilter.ViaPayrollRun),
    new("payroll_run", "Payroll runs", DataResetScope.Transactions, ResetFilter.Company),
    new("ct_computation_line", "Corporate tax computation lines", DataResetScope.Transactions, ResetFilter.Company),
    new("ct_computation", "Corporate tax computations", DataResetScope.Transactions, ResetFilter.Company),
    new("ct_adjustment", "Corporate tax adjustments", DataResetScope.Transactions, ResetFilter.Company),
    new("pdc", "Post-dated cheques", DataResetScope.Transactions, ResetFilter.Company),
    new("serial_unit", "Serial / IMEI register", DataResetScope.Transactions, ResetFilter.Company),
    new("doc_line_consumption", "Document line consumption links", DataResetScope.Transactions, ResetFilter.Company),
    new("doc_source_link", "Document source links", DataResetScope.Transactions, ResetFilter.ViaDoc),
    new("vat_entry", "VAT ledger", DataResetScope.Transactions, ResetFilter.Company),
    new("vat_return", "VAT returns (filed periods)", DataResetScope.Transactions, ResetFilter.Company),
    new("gl_entry", "General ledger", DataResetScope.Transactions, ResetFilter.Company),
    new("stock_ledger", "Stock ledger", DataResetScope.Transactions, ResetFilter.Company),
    new("job_center", "Per-job job centres (garage)", DataResetScope.Transactions, ResetFilter.JobLinkedJobCenters),
    new("day_close", "POS day closes", DataResetScope.Transactions, ResetFilter.Company),
    new("share_log", "Sharing log (WhatsApp / email)", DataResetScope.Transactions, ResetFilter.Company),
    new("pos_shift", "POS shifts", DataResetScope.Transactions, ResetFilter.Company),
    new("exception_instance", "Exception engine findings", DataResetScope.Transactions, ResetFilter.Company),
    new("sync_outbox_receipt", "Sync outbox receipts", DataResetScope.Transactions, ResetFilter.Company),
    new("sync_conflict", "Sync conflicts", DataResetScope.Transactions, ResetFilter.Global),
    new("garage_insurance_claim", "Insurance claims", DataResetScope.Transactions, ResetFilter.Company),
    new("doc_attachment", "Document attachments", DataResetScope.Transactions, ResetFilter.ViaDoc),
    new("doc_payment", "Document payments / tenders", DataResetScope.Transactions, ResetFilter.ViaDoc),
    new("doc_line", "Document lines", DataResetScope.Transactions, ResetFilter.ViaDoc),
    new("doc", "Documents & vouchers", DataResetScope.Transactions, ResetFilter.Company),
    // ── Setup & masters — only the full reset touches these.
    new("party_rcm_declaration", "Party RCM declarations", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("item_alt_code", "Item alternative codes", DataResetScope.AllBusinessData, ResetFilter.ViaItem),
    new("garage_checklist_template_item", "Checklist template items", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_checklist_template_section", "Checklist template sections", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_checklist_template_version", "Checklist template versions", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_checklist_template", "Checklist templates", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_technician", "Technicians", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_import_row", "Import working rows (old app)", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_import_map", "Import old-id map (old app)", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_import_batch", "Imports from the old app", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("garage_vehicle", "Vehicles", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("party_address", "Party addresses", DataResetScope.AllBusinessData, ResetFilter.ViaParty),
    new("party", "Customers & suppliers", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("item_alt_product", "Item alternative products", DataResetScope.AllBusinessData, ResetFilter.ViaItemEitherSide),
    new("item_barcode", "Item barcodes", DataResetScope.AllBusinessData, ResetFilter.ViaItem),
    new("item_uom", "Item units", DataResetScope.AllBusinessData, ResetFilter.ViaItem),
    new("bom_line", "BOM lines", DataResetScope.AllBusinessData, ResetFilter.ViaBom),
    new("bom_header", "Bills of material", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("price_list_rate", "Price list rates", DataResetScope.AllBusinessData, ResetFilter.ViaPriceList),
    new("price_list", "Price lists", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("discount_rule", "Discount rules", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("item", "Items", DataResetScope.AllBusinessData, ResetFilter.Company),
    new("account", "Custom accounts (only those no setting still uses)", DataResetScope.AllBusinessData, ResetFilter.CustomAccounts),
    // Global, last — the whole sync change log.
    new("change_log", "Sync change log", DataResetScope.Transactions, ResetFilter.Global),
  ];

  /// <summary>
  /// Each pair names a table and the trigger to switch off before the sweep; a pair is skipped when
  /// its table is not among the present tables.
  /// </summary>
  private static readonly (string Table, string Trigger)[] AppendOnlyTriggers =
  [
    ("gl_entry", "talroria_append_only"), ("stock_ledger", "talroria_append_only"), ("vat_entry", "talroria_append_only"),
    ("approval_action", "trg_approval_action_append_only"), ("doc_workflow_history", "trg_doc_workflow_history_append_only"),
    ("garage_vehicle_reading", "trg_garage_vehicle_reading_append_only"),
    ("garage_estimate_revision", "trg_garage_estimate_revision_append_only"),
    ("garage_estimate_revision_line", "trg_garage_estimate_revision_line_append_only"),
    ("garage_line_approval", "trg_garage_line_approval_append_only"), ("garage_release", "trg_garage_release_append_only"),
    ("garage_checklist_template_version", "trg_garage_checklist_template_version_append_only"),
    ("garage_checklist_template_section", "trg_garage_checklist_template_section_append_only"),
    ("garage_checklist_template_item", "trg_garage_checklist_template_item_append_only"),
    ("garage_job_checklist_answer", "trg_garage_job_checklist_answer_append_only"),
    ("garage_work_event", "trg_garage_work_event_append_only"),
    ("garage_history_legacy", "trg_garage_history_legacy_guard"),
    ("garage_history_legacy_line", "trg_garage_history_legacy_line_guard"),
  ];

  /// <summary>What stays no matter which reset runs: locations, users, licence, settings, posting
  /// masters, the seeded chart, code masters, payment masters, templates, approval machinery and the history
  /// the reset itself writes.</summary>
  public static IReadOnlyList<string> AlwaysKept { get; } =
  [
    "Company profile, branches, warehouses and racks",
    "Users, roles, permissions and branch assignments",
    "Licence and activation",
    "Every setting (numbering formats, posting controls, POS, credit control, export defaults)",
    "The seeded chart of accounts, tax codes, currencies and exchange rates",
    "Item groups, brands, categories and units of measure",
    "Employees, departments, designations and payment terms",
    "Payment modes, bank accounts, cost centres, territories and petty-cash floats",
    "Print and label templates",
    "Approval rules, workflows and exception rules",
    "Backup history, the audit log and the error log",
  ];

  /// <summary>
  /// A full reset takes every plan row; any other requested scope takes only Transactions rows.
  /// Example: requested Transactions with a table tagged AllBusinessData gives false, so item or
  /// party are left alone.
  /// </summary>
  private static bool Includes(DataResetScope requested, DataResetScope tableScope) =>
    requested == DataResetScope.AllBusinessData || tableScope == DataResetScope.Transactions;

  /// <summary>Every business table's rows, for the company, in plan order, at the requested scope.</summary>
  public static async Task<List<DataResetTableDto>> PreviewAsync(
    NpgsqlConnection conn, Guid companyId, DataResetScope scope, CancellationToken ct)
  {
    // Plan tables missing from this database are skipped rather than making the count query fail.
    var present = await PresentTablesAsync(conn, ct);
    var rows = new List<DataResetTableDto>();
    // Rows come back in plan order, so the preview lists tables in the order they would be
    // deleted.
    foreach (var t in PlanRows)
    {
      // Same two filters as the delete loop, so the preview never shows a table the execute path
      // would not touch.
      if (!Includes(scope, t.Scope) || !present.Contains(t.Table)) continue;
      // Global filters yield a bare FROM, so their count is every row in the table whatever the
      // company; @C is passed anyway and simply goes unused there.
      long count = await conn.ExecuteScalarAsync<long>("SELECT count(*) " + From(t),
        new { C = companyId }, cancellationToken: ct);
      // Zero counts are kept, so every in-scope present table appears in the result.
      rows.Add(new DataResetTableDto(t.Table, t.Label, count));
    }
    // The list is empty when no in-scope plan table exists in the schema.
    return rows;
  }

  /// <summary>Run the reset inside one transaction. The caller has ALREADY taken and audit-verified a safety
  /// backup.</summary>
  public static async Task<DataResetOutcome> ExecuteAsync(
    NpgsqlConnection conn, Guid companyId, DataResetScope scope, DataResetActor actor,
    Guid? backupRunId, string? backupFileName, bool backupVerified, CancellationToken ct)
  {
    // Timed from the start, so durationMs in the audit data covers schema lookup, lock wait and
    // the whole sweep.
    var sw = Stopwatch.StartNew();
    // Read before the transaction begins; trigger toggling, deletes, the error-log insert and the
    // notification insert all consult this one set.
    var present = await PresentTablesAsync(conn, ct);
    // Filled with each processed table's removed-row count, zeros included; it feeds the total,
    // the audit JSON and the returned outcome.
    var deleted = new Dictionary<string, long>(StringComparer.Ordinal);

    // Everything up to CommitAsync shares this transaction; if any step throws first, disposing
    // the uncommitted transaction rolls back the deletes and the trigger changes together.
    await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);

    // Bound the wait for the company row lock instead of hanging behind a concurrent writer.
    await conn.ExecuteAsync("SET LOCAL lock_timeout = '30s'", transaction: tx, cancellationToken: ct);
    // FOR UPDATE holds the company row until commit, so a second reset of the same company waits
    // here (up to the 30-second lock_timeout set above) instead of running alongside. The
    // company's name is read into username and later written into the audit data as companyName.
    var username = await conn.ExecuteScalarAsync<string?>(
      "SELECT name FROM company WHERE id = @C AND NOT is_deleted FOR UPDATE",
      new { C = companyId }, transaction: tx, cancellationToken: ct);
    // A missing or soft-deleted company stops the reset before any trigger is touched or row
    // removed.
    if (username is null) throw new InvalidOperationException("The company no longer exists, so there is nothing to reset.");

    // Lift the append-only ledger triggers (the backup already safeguards that history) so the
    // FK-ordered DELETEs run; the finally block re-arms them after a full sweep, and a failed sweep
    // rolls the disable back with the transaction.
    foreach (var (table, trigger) in AppendOnlyTriggers)
      if (present.Contains(table))
        await conn.ExecuteAsync($"ALTER TABLE {table} DISABLE TRIGGER {trigger}", transaction: tx, cancellationToken: ct);

    // Set only once every plan row has been processed; the finally block reads it to decide
    // whether to run ENABLE TRIGGER.
    bool swept = false;
    // The finally block runs whether the sweep completes or throws.
    try
    {
      // Plan order is what keeps each child's delete ahead of its parent's.
      foreach (var t in PlanRows)
      {
        // Same scope and presence test as the preview, so the tables deleted match the tables
        // counted.
        if (!Includes(scope, t.Scope) || !present.Contains(t.Table)) continue;
        // Accounts go through the repeated-pass delete, which keeps accounts still referenced
        // elsewhere; every other row is one DELETE built from the same From clause the preview
        // counts with.
        long n = t.Filter == ResetFilter.CustomAccounts
          ? await DeleteCustomAccountsAsync(conn, tx, companyId, ct)
          : await conn.ExecuteAsync("DELETE " + From(t), new { C = companyId }, transaction: tx, cancellationToken: ct);
        // Indexer assignment, so a table name appearing twice in the plan would keep only its last
        // count.
        deleted[t.Table] = n;
      }
      // Reached only when no delete threw.
      swept = true;
    }
    finally
    {
      // CancellationToken.None keeps a cancelled request token from aborting the re-enable
      // statements once the sweep has succeeded.
      foreach (var (table, trigger) in AppendOnlyTriggers)
        if (swept && present.Contains(table))
          await conn.ExecuteAsync($"ALTER TABLE {table} ENABLE TRIGGER {trigger}", transaction: tx, cancellationToken: CancellationToken.None);
    }

    // Each live series goes back to its start_no with period_key cleared. In a transactions-only
    // reset, vehicles stay, so the ASSET_VEH series is skipped: KeepVehicles is true and the NOT
    // (...) clause excludes it. A full reset passes false and restarts that series too. The
    // returned row count is reported as numberingSeriesReset.
    int series = await conn.ExecuteAsync(
      "UPDATE numbering_series\r\n" +
      "SET next_no = start_no, period_key = NULL, updated_by = @U\r\n" +
      "WHERE company_id = @C AND NOT is_deleted\r\n" +
      "  AND NOT (@KeepVehicles AND doc_type = 'ASSET_VEH')",
      new { C = companyId, U = actor.UserId, KeepVehicles = scope == DataResetScope.Transactions }, transaction: tx, cancellationToken: ct);

    // Re-seed the garage masters so job cards open immediately.
    await GarageSeeder.EnsureAsync(conn, tx, companyId, actor.UserId, ct);

    // Sums every table's count, custom accounts included, e.g. 120 doc rows plus 480 doc_line rows
    // gives 600.
    long total = deleted.Values.Sum();
    // Serialized with the Web JSON defaults into the audit row; tables carries the per-table
    // counts keyed by table name.
    var data = new
    {
      scope = DataResetScopes.Wire(scope), companyName = username, actor = actor.Username,
      backupRunId, backupFile = backupFileName, backupVerified, tables = deleted, totalRemoved = total,
      numberingSeriesReset = series, durationMs = (long)sw.Elapsed.TotalMilliseconds,
    };
    // Inserted in the same transaction as the deletes, so the audit row exists only if the whole
    // reset commits; its generated id is returned to the caller.
    var auditRow = await conn.ExecuteScalarAsync<Guid>(
      "INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by)\r\n" +
      "VALUES (@C, @U, @Event, 'company', @C, @Data::jsonb, @U)\r\n" +
      "RETURNING id",
      new { C = companyId, U = actor.UserId, Event = AuditEvent, Data = JsonSerializer.Serialize(data, new JsonSerializerOptions(JsonSerializerDefaults.Web)) },
      transaction: tx, cancellationToken: ct);

    // Shared by the error-log entry and the notification body. For example, 1234 rows across 5
    // non-empty tables reads "1,234 rows removed across 5 tables" with the current culture's
    // separators, and tables with zero removed rows are not counted. Without a backup run id, the
    // undo sentence is replaced by "No safety backup was recorded."
    var message = $"Company data reset ({DataResetScopes.Wire(scope)}) by {actor.Username}: {total:N0} rows removed across " +
                  $"{deleted.Count(kv => kv.Value > 0)} tables; {series} numbering series restarted. " +
                  (backupRunId is { } br
                    ? $"Safety backup {backupFileName} (run {br}) was taken{(backupVerified ? " and restore-verified" : "")} first — restore it to undo."
                    : "No safety backup was recorded.");

    // Record the reset in the error log as well, when that table exists.
    bool errLogKept = present.Contains("error_log");
    // The row records a 200 POST to the data-reset route with kind BACKUP, and it is skipped
    // entirely in a schema without error_log.
    if (errLogKept)
      await conn.ExecuteAsync(
        "INSERT INTO error_log\r\n" +
        "  (company_id, user_id, http_method, path, status_code, kind, exception_type, message, updated_by)\r\n" +
        "VALUES\r\n" +
        "  (@C, @U, 'POST', '/api/v1/admin/data-reset', 200, 'BACKUP', 'DataReset', @Message, @U)",
        new
        {
          C = companyId, U = actor.UserId,
          Message = message,
        }, transaction: tx, cancellationToken: ct);

    // Notify every Admin of the reset.
    if (present.Contains("notification"))
      await conn.ExecuteAsync(
        "INSERT INTO notification (company_id, user_id, kind, title, body, route, updated_by)\r\n" +
        "SELECT @C, ur.user_id, 'admin.data-reset', 'Company data was reset', @Body, '/settings/data-reset', @U\r\n" +
        "FROM user_role ur\r\n" +
        "JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted\r\n" +
        "WHERE ur.company_id = @C AND NOT ur.is_deleted AND r.name = 'Admin'\r\n" +
        "GROUP BY ur.user_id",
        new
        {
          C = companyId, U = actor.UserId,
          Body = message,
        }, transaction: tx, cancellationToken: ct);

    // Single commit point: the deletes, trigger re-enable, numbering restart, garage re-seed,
    // audit, error-log and notification rows all become visible together.
    await tx.CommitAsync(ct);

    // Returns the same counts and total that went into the audit data, along with the elapsed time
    // measured after commit.
    return new DataResetOutcome(auditRow, deleted, total, series, sw.Elapsed);
  }

  /// <summary>The FROM / WHERE clause selecting a plan row's rows for the company — shared by the preview counts
  /// and the delete sweep so what is counted is exactly what would go.</summary>
  private static string From(ResetTable t) => t.Filter switch
  {
    ResetFilter.Company => "FROM " + t.Table + " WHERE company_id = @C",
    ResetFilter.ViaDoc => "FROM " + t.Table + " WHERE doc_id IN (SELECT id FROM doc WHERE company_id = @C)",
    ResetFilter.ViaItem => "FROM " + t.Table + " WHERE item_id IN (SELECT id FROM item WHERE company_id = @C)",
    ResetFilter.ViaItemEitherSide => "FROM " + t.Table + " WHERE item_id IN (SELECT id FROM item WHERE company_id = @C) OR alt_item_id IN (SELECT id FROM item WHERE company_id = @C)",
    ResetFilter.ViaParty => "FROM " + t.Table + " WHERE party_id IN (SELECT id FROM party WHERE company_id = @C)",
    ResetFilter.ViaPriceList => "FROM " + t.Table + " WHERE price_list_id IN (SELECT id FROM price_list WHERE company_id = @C)",
    ResetFilter.ViaPayrollRun => "FROM " + t.Table + " WHERE run_id IN (SELECT id FROM payroll_run WHERE company_id = @C)",
    ResetFilter.ViaBom => "FROM " + t.Table + " WHERE bom_id IN (SELECT id FROM bom_header WHERE company_id = @C)",
    ResetFilter.Global => "FROM " + t.Table,
    ResetFilter.CustomAccounts => "FROM account WHERE company_id = @C AND NOT COALESCE(is_system, false)",
    ResetFilter.JobLinkedJobCenters => "FROM job_center WHERE company_id = @C AND garage_job_id IS NOT NULL",
    _ => throw new ArgumentOutOfRangeException(nameof(t)),
  };

  /// <summary>Fixed-point sweep of the user-defined ledger accounts: each pass deletes those nothing still
  /// references and stops at a pass that removes nothing, so leaves freed by an earlier pass go in the next.
  /// Accounts still used as a parent, by a tax code, an item group, a bank account, a payment mode or a
  /// petty-cash float are kept.</summary>
  private static async Task<long> DeleteCustomAccountsAsync(
    NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
  {
    // Running total across passes, returned so the caller can store it as the account table's
    // deleted count.
    long total = 0;
    // At most 32 passes run. Each pass removes only accounts with no child account, so an
    // unreferenced chain of custom parents loses one level per pass. Example: a custom parent P
    // with one custom child C: pass 1 removes C, pass 2 removes P, pass 3 removes nothing and
    // stops, total 2.
    for (int pass = 0; pass < 32; pass++)
    {
      // System accounts (is_system true) are never deleted, and a NULL is_system counts as custom
      // through COALESCE.
      int n = await conn.ExecuteAsync(
        "DELETE FROM account a\r\n" +
        "WHERE a.company_id = @C AND NOT COALESCE(a.is_system, false)\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM account x WHERE x.parent_id = a.id)\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM tax_code t WHERE t.input_account = a.id OR t.output_account = a.id)\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM item_group g\r\n" +
        "                  WHERE g.default_cogs_account = a.id\r\n" +
        "                     OR g.default_inventory_account = a.id\r\n" +
        "                     OR g.default_sales_account = a.id)\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM bank_account b WHERE b.gl_account_id = a.id)\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM payment_mode p WHERE p.account_id = a.id)\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM petty_cash_float f WHERE f.account_id = a.id)",
        new { C = companyId }, transaction: tx, cancellationToken: ct);
      // The count is added before the zero check, so the last productive pass is included.
      total += n;
      // A pass that deletes nothing means no further account became free, so more passes would
      // change nothing.
      if (n == 0) break;
    }
    // Zero when the company has no deletable custom accounts.
    return total;
  }

  /// <summary>
  /// Lets every caller skip plan tables, trigger tables and the error_log or notification inserts
  /// that this database schema lacks.
  /// </summary>
  private static async Task<HashSet<string>> PresentTablesAsync(NpgsqlConnection conn, CancellationToken ct)
  {
    // Only base tables in the connection's current schema are listed, so views and tables in other
    // schemas do not count as present.
    var names = await conn.QueryAsync<string>(
      "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE'",
      cancellationToken: ct);
    // Ordinal comparison means a plan name matches only the exact stored table name, letter case
    // included.
    return new HashSet<string>(names, StringComparer.Ordinal);
  }
}
