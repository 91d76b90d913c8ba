using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Talroria.Edge.Data;

/// <summary>
/// Garage seed data that lives IN CODE: the JC / AWV / GP / vehicle-asset and
/// customer / supplier numbering series, the garage item groups + the items the
/// garage modules bind to (labour / diagnosis / sub-let / insurance excess / shop
/// supplies), the workshop supplies GL account, the garage insurance settings, the
/// job-card workflow and the garage checklists.
///
/// Runs on every Edge startup — idempotent: each INSERT's NOT EXISTS checks by the
/// row's key, so re-runs add nothing, and companies left without the rows get them
/// seeded in later.
/// </summary>
public static class GarageSeeder
{
    // Transaction-scoped advisory lock key, so a second Edge process BLOCKS until
    // the committed rows are visible.
    private const long AdvisoryLockKey = 6_504_703_455_314_137_665L;

    /// <summary>
    /// Counts of rows added, or for Settings also updated, by this single run. On a re-run with
    /// nothing missing, every field is 0.
    /// </summary>
    public sealed record Result(int Series, int ItemGroups, int Items, int Workflows, int Settings);

    /// <summary>
    /// Ensures the garage numbering series + item groups/items, the workshop supplies
    /// account, the insurance settings, the job-card workflow and the checklists exist
    /// for every active (non-deleted) company — or only the given company. Never opens
    /// its own transaction; the caller commits.
    /// </summary>
    public static async Task<Result> EnsureAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid? companyId, Guid? userId, CancellationToken ct, ILogger? log = null)
    {
        // The transaction-scoped advisory lock serializes concurrent seeders. The NOT EXISTS
        // guards below are only check-then-insert, so without the lock two processes could both
        // see "missing" and insert duplicates. The lock is held until the caller commits or rolls
        // back, so it must come before any other statement here.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(@Key)", new { Key = AdvisoryLockKey }, tx, cancellationToken: ct));

        // ---- Numbering series -----------------------------------------------
        // Companies that already have a branch-less series for a doc_type are left
        // alone.
        var args = new { CompanyId = companyId, UserId = userId };
        // Every series starts at next_no 1 with pad 5, with no fiscal reset and no branch. A
        // company that has a branch-specific series for the same doc_type still gets a branch-less
        // one, because the guard only looks at branch_id IS NULL.
        var series = await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, period_kind)
SELECT c.id, NULL, s.doc_type, s.prefix, 5, 1, false, 'NONE'
FROM company c
CROSS JOIN (VALUES ('JC','JC-'), ('AWV','AWV-'), ('GP','GP-'), ('ASSET_VEH','VH-')) AS s(doc_type, prefix)
WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
  AND NOT EXISTS (SELECT 1 FROM numbering_series n
                  WHERE n.company_id = c.id AND n.doc_type = s.doc_type AND n.branch_id IS NULL)",
            args, tx, cancellationToken: ct));
        // Customer / supplier party codes: the series starts AFTER the highest
        // existing C-/S- code per company, so existing codes are never re-issued.
        // Parties without a matching code are left out of the scan.
        series += await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, period_kind)
SELECT c.id, NULL, s.doc_type, s.prefix, 5,
       COALESCE((SELECT max(substring(p.code from '^' || s.prefix || '(\d{1,15})$')::bigint)
                 FROM party p WHERE p.company_id = c.id AND p.code ~ ('^' || s.prefix || '\d{1,15}$')), 0) + 1,
       false, 'NONE'
FROM company c
CROSS JOIN (VALUES ('PARTY_CUS', 'C-'), ('PARTY_SUP', 'S-')) AS s(doc_type, prefix)
WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
  AND NOT EXISTS (SELECT 1 FROM numbering_series n
                  WHERE n.company_id = c.id AND n.doc_type = s.doc_type AND n.branch_id IS NULL)",
            args, tx, cancellationToken: ct));

        // ---- Item groups + items --------------------------------------------
        // The garage tax code (5% standard-rated): SR5 if present, else the lowest
        // other SR 5% code. Null when there is no such code — the groups then seed
        // WITHOUT a VAT code, the items are skipped and a warning is logged;
        // NOTHING is auto-created in the VAT module.
        var taxId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(@"SELECT id FROM tax_code
WHERE kind = 'SR' AND rate = 5.000 AND is_active AND NOT is_deleted
ORDER BY (code = 'SR5') DESC, code
LIMIT 1", null, tx, cancellationToken: ct));

        // Groups seed even when taxId is null, leaving default_vat_code_id empty. They must run
        // before the items, which find their group by code. Re-runs never add the VAT code to a
        // group that was created without one.
        var groups = await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO item_group (company_id, code, name, name_ar, default_vat_code_id, is_active, updated_by)
SELECT c.id, v.code, v.name, v.name_ar, @TaxId, true, @UserId
FROM company c
CROSS JOIN (VALUES (@Code, 'Garage Services', 'خدمات الورشة'),
                   (@SubletGroup, 'Sub-work', 'أعمال خارجية')) AS v(code, name, name_ar)
WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
  AND NOT EXISTS (SELECT 1 FROM item_group g WHERE g.company_id = c.id AND g.code = v.code)",
            new { args.CompanyId, args.UserId, TaxId = taxId, Code = "GRP-GAR", SubletGroup = "GRP-GAR-SUBLET" }, tx, cancellationToken: ct));

        // Stays 0 when the items are skipped. Result then reports 0 items, which is not an error.
        var items = 0;
        // Without a tax code no items are created. The garage.insurance INSERT below joins
        // GAR-EXCESS, so it also adds nothing for those companies until a later run.
        if (taxId is null)
        {
            (log ?? NullLogger.Instance).LogWarning(
                "Garage seed: no active standard-rated 5% tax code (kind SR, rate 5) exists, so the garage items {Labour}/{Diag}/{Sublet}/{Excess} were not created. Add the tax code, then restart Edge.",
                "GAR-LABOUR", "GAR-DIAG", "GAR-SUBLET", "GAR-EXCESS");
        }
        else items = await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO item (company_id, code, name, name_ar, group_id, item_type, base_uom, cost_method,
                  standard_cost, vat_code_id, is_active, updated_by)
SELECT c.id, v.code, v.name, v.name_ar, g.id, 'SERVICE', u.id, 'MAVG', 0, @TaxId, true, @UserId
FROM company c
CROSS JOIN (VALUES (@Labour, 'Labour',           'أجور العمل',   'HR'),
                   (@Diag,   'Diagnosis',        'فحص وتشخيص',  'HR'),
                   (@Sublet, 'Sublet work',      'أعمال خارجية', 'PCS'),
                   (@Excess, 'Insurance excess', 'مبلغ التحمل',  'PCS'),
                   (@ShopSupplies, 'Shop supplies', 'مستلزمات الورشة', 'PCS')) AS v(code, name, name_ar, uom)
JOIN uom u ON u.code = v.uom AND NOT u.is_deleted
LEFT JOIN item_group g ON g.company_id = c.id AND NOT g.is_deleted
                      AND g.code = CASE WHEN v.code = @Sublet THEN @SubletGroup ELSE @Group END
WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
  AND NOT EXISTS (SELECT 1 FROM item i WHERE i.company_id = c.id AND i.code = v.code)",
                new { args.CompanyId, args.UserId, TaxId = taxId, Group = "GRP-GAR", SubletGroup = "GRP-GAR-SUBLET",
                    Labour = "GAR-LABOUR", Diag = "GAR-DIAG", Sublet = "GAR-SUBLET", Excess = "GAR-EXCESS",
                    ShopSupplies = "GAR-SHOP-SUPPLIES" }, tx, cancellationToken: ct));

        // ---- "Workshop supplies" GL account ----------------------------------
        // Seeded under the "6" account as a non-system expense account.
        // INSERT-only + guarded: it ships only for a company whose chart has the
        // 6900 account and never overwrites an existing row.
        const string shopSuppliesAcct = "6950";
        // Both guards keep this INSERT-only: it needs a 6900 row, and it skips any company that
        // already has 6950. Because the parent is a LEFT JOIN, a chart with 6900 but no '6'
        // account still gets the row, with a NULL parent_id. This count is not returned in Result.
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO account (company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_system, is_active, updated_by)
SELECT c.id, @Code, 'Workshop supplies', 'مستلزمات الورشة', p.id, 'EXPENSE', false, 'Expense', false, true, @UserId
FROM company c
LEFT JOIN account p ON p.company_id = c.id AND p.code = '6' AND NOT p.is_deleted
WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
  AND EXISTS (SELECT 1 FROM account m WHERE m.company_id = c.id AND m.code = '6900' AND NOT m.is_deleted)   -- a company that has a chart at all
  AND NOT EXISTS (SELECT 1 FROM account a WHERE a.company_id = c.id AND a.code = @Code)",
            new { args.CompanyId, args.UserId, Code = shopSuppliesAcct }, tx, cancellationToken: ct));

        // ---- Garage insurance settings: 'excessItemId' names the garage's
        //      insurance excess item (GAR-EXCESS). ----
        var settings = await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO app_setting (company_id, key, value, updated_by)
SELECT c.id, @Key,
       jsonb_build_object('excessItemId', i.id, 'defaultExcessVatMode', 'INCLUSIVE',
                          'insurerShareExemptFromRelease', true),
       @UserId
FROM company c
JOIN item i ON i.company_id = c.id AND i.code = @Excess AND NOT i.is_deleted
WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
  AND NOT EXISTS (SELECT 1 FROM app_setting s WHERE s.company_id = c.id AND s.key = @Key)",
            new { args.CompanyId, args.UserId, Key = "garage.insurance", Excess = "GAR-EXCESS" }, tx, cancellationToken: ct));
        // Repair: an existing row whose excessItemId no longer names an item of its
        // company is pointed at the garage excess item. Rows without an
        // excessItemId are left alone.
        settings += await conn.ExecuteAsync(new CommandDefinition(@"UPDATE app_setting s
SET value = jsonb_set(s.value, '{excessItemId}', to_jsonb(i.id)), updated_by = @UserId
FROM item i
WHERE s.key = @Key AND NOT s.is_deleted
  AND (@CompanyId::uuid IS NULL OR s.company_id = @CompanyId)
  AND i.company_id = s.company_id AND i.code = @Excess AND NOT i.is_deleted
  AND s.value->>'excessItemId' IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM item x
                  WHERE x.company_id = s.company_id AND x.id::text = s.value->>'excessItemId')",
            new { args.CompanyId, args.UserId, Key = "garage.insurance", Excess = "GAR-EXCESS" }, tx, cancellationToken: ct));

        // ---- The 9-state job-card workflow -----------------------------------
        var wf = await conn.QuerySingleAsync<WorkflowCounts>(new CommandDefinition(@"WITH target AS (
  SELECT c.id AS company_id
  FROM company c
  WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
    AND NOT EXISTS (SELECT 1 FROM workflow_definition w
                    WHERE w.company_id = c.id AND w.code = @Code)
    AND NOT EXISTS (SELECT 1 FROM workflow_definition w
                    WHERE w.company_id = c.id AND w.doc_type = 'JC' AND w.is_active AND NOT w.is_deleted)
),
defs AS (
  INSERT INTO workflow_definition (company_id, code, name, doc_type, is_active, updated_by)
  SELECT company_id, @Code, 'Job card', 'JC', true, @UserId FROM target
  RETURNING id, company_id
),
states AS (
  INSERT INTO workflow_state (company_id, definition_id, code, name, sort_order, is_initial, is_terminal, tone, updated_by)
  SELECT d.company_id, d.id, s.code, s.name, s.sort_order, s.is_initial, s.is_terminal, s.tone, @UserId
  FROM defs d
  CROSS JOIN (VALUES
    ('INTAKE',            'Intake',         0, true,  false, 'draft'),
    ('AWAITING_APPROVAL', 'Non Approved',   1, false, false, 'warn'),
    ('APPROVED',          'Approved',       2, false, false, 'info'),
    ('ON_HOLD',           'Approved Hold',  3, false, false, 'danger'),
    ('IN_PROGRESS',       'WIP',            4, false, false, 'info'),
    ('WORK_DONE',         'Work Completed', 5, false, false, 'success'),
    ('INVOICED',          'Invoiced',       6, false, false, 'success'),
    ('DELIVERED',         'Delivered',      7, false, true,  'success'),
    ('CANCELLED',         'Cancelled',      8, false, true,  'danger')
  ) AS s(code, name, sort_order, is_initial, is_terminal, tone)
  RETURNING id, definition_id, company_id, code
),
transitions AS (
  INSERT INTO workflow_transition (company_id, definition_id, code, name, from_state_id, to_state_id,
                                   permission_key, requires_note, sort_order, updated_by)
  SELECT f.company_id, f.definition_id, t.code, t.name, f.id, tt.id, t.permission_key, t.requires_note,
         t.sort_order, @UserId
  FROM (VALUES
    ('SEND_FOR_APPROVAL',    'Send for approval', 'INTAKE',            'AWAITING_APPROVAL', 'garage.job.progress',    false,  0),
    ('APPROVE_AT_INTAKE',    'Approve',           'INTAKE',            'APPROVED',          'garage.approval.record', false,  1),
    ('APPROVE',              'Approve',           'AWAITING_APPROVAL', 'APPROVED',          'garage.approval.record', false,  2),
    ('START_WORK',           'Start work',        'APPROVED',          'IN_PROGRESS',       'garage.job.progress',    false,  3),
    ('HOLD_APPROVED',        'Hold',              'APPROVED',          'ON_HOLD',           'garage.job.hold',        true,   4),
    ('HOLD_WIP',             'Hold',              'IN_PROGRESS',       'ON_HOLD',           'garage.job.hold',        true,   5),
    ('UNHOLD_TO_APPROVED',   'Release hold',      'ON_HOLD',           'APPROVED',          'garage.job.hold',        false,  6),
    ('UNHOLD_TO_WIP',        'Resume work',       'ON_HOLD',           'IN_PROGRESS',       'garage.job.hold',        false,  7),
    ('WORK_COMPLETED',       'Work completed',    'IN_PROGRESS',       'WORK_DONE',         'garage.job.progress',    false,  8),
    ('REOPEN_WORK',          'Reopen work',       'WORK_DONE',         'IN_PROGRESS',       'garage.job.progress',    true,   9),
    ('MARK_INVOICED',        'Mark invoiced',     'WORK_DONE',         'INVOICED',          'garage.job.progress',    false, 10),
    ('MARK_INVOICED_DIRECT', 'Mark invoiced',     'APPROVED',          'INVOICED',          'garage.job.progress',    false, 11),
    ('DELIVER',              'Deliver vehicle',   'INVOICED',          'DELIVERED',         'garage.job.deliver',     false, 12),
    ('DELIVER_FROM_DONE',    'Deliver vehicle',   'WORK_DONE',         'DELIVERED',         'garage.job.deliver',     false, 13),
    ('CANCEL_INTAKE',        'Cancel job',        'INTAKE',            'CANCELLED',         'garage.job.cancel',      true,  14),
    ('CANCEL_AWAITING',      'Cancel job',        'AWAITING_APPROVAL', 'CANCELLED',         'garage.job.cancel',      true,  15),
    ('CANCEL_APPROVED',      'Cancel job',        'APPROVED',          'CANCELLED',         'garage.job.cancel',      true,  16),
    ('CANCEL_HOLD',          'Cancel job',        'ON_HOLD',           'CANCELLED',         'garage.job.cancel',      true,  17),
    ('CANCEL_WIP',           'Cancel job',        'IN_PROGRESS',       'CANCELLED',         'garage.job.cancel',      true,  18),
    ('CANCEL_DONE',          'Cancel job',        'WORK_DONE',         'CANCELLED',         'garage.job.cancel',      true,  19)
  ) AS t(code, name, from_code, to_code, permission_key, requires_note, sort_order)
  JOIN states f  ON f.code = t.from_code
  JOIN states tt ON tt.definition_id = f.definition_id AND tt.code = t.to_code
  RETURNING id
)
SELECT (SELECT count(*) FROM defs)::int        AS Definitions,
       (SELECT count(*) FROM states)::int      AS States,
       (SELECT count(*) FROM transitions)::int AS Transitions",
            new { args.CompanyId, args.UserId, Code = "GARAGE_JOB" }, tx, cancellationToken: ct));

        // ---- Checklists + their numbering series — see GarageChecklistSeeder.
        var ck = await GarageChecklistSeeder.EnsureAsync(conn, tx, companyId, userId, ct);

        // This logs only when series or templates were added. Sections and items alone never
        // trigger the message. The checklist counts are not part of Result.
        if (ck.Series + ck.Templates > 0)
            (log ?? NullLogger.Instance).LogInformation(
                "Garage checklist seed: {Series} numbering series, {Templates} templates, {Sections} sections, {Items} items added.",
                ck.Series, ck.Templates, ck.Sections, ck.Items);

        // Workflows counts definitions only, so one per company seeded, while states and
        // transitions are dropped. Settings adds inserted rows and repaired rows together.
        return new Result(series, groups, items, wf.Definitions, settings);
    }

    /// <summary>Startup hook: seeds every active company inside ONE transaction on a
    /// connection of its own; a failure is logged and Edge keeps serving, and the
    /// next restart retries.</summary>
    public static IHost ApplyGarageSeed(this IHost app)
    {
        // The logger is optional. When no ILoggerFactory is registered, messages go to NullLogger
        // and are silently dropped, including the missing-tax-code warning.
        var log = app.Services.GetService<ILoggerFactory>()?.CreateLogger("Talroria.Edge.Data.GarageSeeder") ?? NullLogger.Instance;
        try
        {
            var ds = app.Services.GetRequiredService<NpgsqlDataSource>();
            // The connection is taken from the data source and disposed here, so the seed never
            // shares a connection or transaction with request handling.
            using var conn = ds.OpenConnection();
            using var tx = conn.BeginTransaction();
            // Runs synchronously because this is a startup hook with no async context. companyId
            // null seeds every non-deleted company. userId null leaves updated_by empty on every
            // seeded row.
            var r = EnsureAsync(conn, tx, null, null, CancellationToken.None, log).GetAwaiter().GetResult();
            // The commit makes the rows visible and releases the advisory lock that a second
            // process may be waiting on.
            tx.Commit();
            log.LogInformation(
                "Garage seed: {Series} numbering series, {Groups} item groups, {Items} items, {Workflows} workflows, {Settings} settings added.",
                r.Series, r.ItemGroups, r.Items, r.Workflows, r.Settings);
        }
        catch (Exception ex)
        {
            // If anything throws before the commit, the transaction is disposed uncommitted.
            // Nothing from this run persists, whether series, groups, items or workflow, so the
            // next start retries from the same state.
            log.LogError(ex, "Garage seed failed; Edge continues without it (retried on the next start).");
        }
        return app;
    }

    /// <summary>
    /// Dapper fills these properties from the column aliases Definitions, States and Transitions in
    /// the workflow query. Renaming one side without the other leaves the value at 0.
    /// </summary>
    private sealed class WorkflowCounts
    {
        /// <summary>
        /// This is 1 per company that had neither a GARAGE_JOB definition nor any active JC
        /// workflow. A company with its own active JC workflow gets none.
        /// </summary>
        public int Definitions { get; set; }
        /// <summary>
        /// 9 per seeded definition. For example, 2 companies seeded gives 18.
        /// </summary>
        public int States { get; set; }
        /// <summary>
        /// 20 per seeded definition. from_state is matched by code across all new definitions, and
        /// to_state is pinned to the same definition. Each transition therefore stays inside one
        /// company: 2 companies give 40, not 80.
        /// </summary>
        public int Transitions { get; set; }
    }
}
