/*
 * Computes three launch-readiness gates for one company (offline sync, cache/performance and
 * master reference integrity) by running a single aggregate SQL query per gate through Dapper on
 * the caller's open Npgsql connection. Each async gate method reads one row of counts, builds a
 * list of human-readable missing items, and then picks RED, AMBER or GREEN from a fixed set of
 * blocking checks followed by the non-blocking ones. Each gate hands its status, notes and next
 * action to a matching factory method, which fills in the gate's fixed catalogue fields. The
 * methods share no state, so they can be called in any order.
 */
using Dapper;
using Npgsql;
using System.Text.Json;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Returns the offline sync gate item for companyId. The result is RED when there is no device,
    /// no posted receipt, or any open conflict; AMBER when any other evidence count is zero; GREEN
    /// only when every check passes.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> OfflineSyncGateAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Every column is a scalar subquery scoped to the company and to rows that are not
        // soft-deleted, so one round trip yields the whole row. Conflicts carry no company column,
        // so they are matched by comparing the winner or loser JSON company_id text against
        // CompanyIdText; Guid.ToString() gives the lowercase hyphenated form, and the stored JSON
        // must use that same form to match. PosTerminalReplayDocs counts distinct POS docs whose
        // non-blank clientRef equals the receipt's idempotency key either as-is or with a "pos."
        // prefix. For example, clientRef "abc" matches key "abc" or "pos.abc". LastEvidenceAt
        // substitutes '-infinity' for any table with no rows so GREATEST can compare all three,
        // and NULLIF turns an all-empty result back into NULL.
        var row = await conn.QuerySingleAsync<OfflineSyncGateRow>(new CommandDefinition(@"SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_device
    WHERE company_id = @CompanyId AND NOT is_deleted
  ), 0) AS DeviceCount,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_device
    WHERE company_id = @CompanyId
      AND last_seen_at >= now() - interval '1 day'
      AND NOT is_deleted
  ), 0) AS RecentlySeenDevices,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_device
    WHERE company_id = @CompanyId
      AND last_pull_version > 0
      AND NOT is_deleted
  ), 0) AS CheckpointedDevices,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_outbox_receipt
    WHERE company_id = @CompanyId
      AND status = 'POSTED'
      AND completed_at IS NOT NULL
      AND result_entity_id IS NOT NULL
      AND NOT is_deleted
  ), 0) AS PostedReceipts,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_outbox_receipt
    WHERE company_id = @CompanyId
      AND status = 'POSTED'
      AND length(trim(COALESCE(payload_hash, ''))) >= 12
      AND NOT is_deleted
  ), 0) AS PayloadHashedReceipts,
  COALESCE((
    SELECT COUNT(DISTINCT d.id)::int
    FROM sync_outbox_receipt r
    JOIN doc d
      ON d.id = r.result_entity_id
     AND d.company_id = r.company_id
     AND d.doc_type = 'POS'
     AND d.status IN ('SUBMITTED','AMENDED')
     AND NOT d.is_deleted
    WHERE r.company_id = @CompanyId
      AND r.endpoint = '/api/v1/pos/sales'
      AND r.status = 'POSTED'
      AND r.result_entity = 'doc'
      AND r.completed_at IS NOT NULL
      AND length(trim(COALESCE(d.extra->>'terminal', ''))) > 0
      AND length(trim(COALESCE(d.extra->>'clientRef', ''))) > 0
      AND (
        d.extra->>'clientRef' = r.idempotency_key
        OR ('pos.' || (d.extra->>'clientRef')) = r.idempotency_key
      )
      AND NOT r.is_deleted
  ), 0) AS PosTerminalReplayDocs,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_outbox_receipt
    WHERE company_id = @CompanyId
      AND attempt_count > 0
      AND last_attempt_at IS NOT NULL
      AND NOT is_deleted
  ), 0) AS RetryTelemetryRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_outbox_receipt
    WHERE company_id = @CompanyId
      AND status = 'REJECTED'
      AND length(trim(last_error)) > 0
      AND NOT is_deleted
  ), 0) AS RejectedReceipts,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_conflict
    WHERE NOT resolved AND NOT is_deleted
      AND (winner->>'company_id' = @CompanyIdText OR loser->>'company_id' = @CompanyIdText)
  ), 0) AS OpenConflicts,
  COALESCE((
    SELECT COUNT(*)::int
    FROM sync_conflict
    WHERE resolved AND resolved_at IS NOT NULL AND NOT is_deleted
      AND (winner->>'company_id' = @CompanyIdText OR loser->>'company_id' = @CompanyIdText)
  ), 0) AS ResolvedConflicts,
  NULLIF(GREATEST(
      COALESCE((
        SELECT MAX(updated_at)
        FROM sync_device
        WHERE company_id = @CompanyId AND NOT is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(updated_at)
        FROM sync_outbox_receipt
        WHERE company_id = @CompanyId AND NOT is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(updated_at)
        FROM sync_conflict
        WHERE NOT is_deleted
          AND (winner->>'company_id' = @CompanyIdText OR loser->>'company_id' = @CompanyIdText)
      ), '-infinity'::timestamptz)
    ), '-infinity'::timestamptz) AS LastEvidenceAt", new { CompanyId = companyId, CompanyIdText = companyId.ToString() }, cancellationToken: ct));

        // Collects every failed check in a fixed order. The RED and AMBER notes both reuse this
        // list, so a single evidence gap shows up in whichever branch fires.
        var missing = new List<string>();
        // The checks below treat zero as missing. The count columns are never negative, so "<= 0"
        // only fires on zero.
        if (row.DeviceCount <= 0) missing.Add("registered sync device");
        if (row.RecentlySeenDevices <= 0) missing.Add("recent device heartbeat");
        if (row.CheckpointedDevices <= 0) missing.Add("pull checkpoint/ack");
        if (row.PostedReceipts <= 0) missing.Add("posted outbox receipt");
        // Counts only posted receipts whose trimmed payload_hash has at least 12 characters. Blank
        // or shorter hashes do not count as evidence.
        if (row.PayloadHashedReceipts <= 0) missing.Add("payload-hash idempotency evidence");
        if (row.PosTerminalReplayDocs <= 0) missing.Add("POS terminal replay document metadata");
        if (row.RetryTelemetryRows <= 0) missing.Add("retry telemetry");
        // A rejected receipt with a non-blank last_error is required evidence here. A company that
        // has never rejected a replay cannot reach GREEN.
        if (row.RejectedReceipts <= 0) missing.Add("rejected replay evidence");
        // A resolved conflict also needs a resolved_at timestamp to count.
        if (row.ResolvedConflicts <= 0) missing.Add("conflict resolution evidence");
        // This is the only check that fails on a positive count, and the count goes into the
        // message. For example, 3 open conflicts adds "3 open sync conflict(s)".
        if (row.OpenConflicts > 0) missing.Add($"{row.OpenConflicts} open sync conflict(s)");

        // Uses the newest updated_at across devices, receipts and conflicts. This is null when
        // none exist, and it is converted to the nullable offset type the DTO takes.
        var verifiedAt = ToOffset(row.LastEvidenceAt);
        // These three conditions are blocking. Any one of them gives RED even if the other checks
        // pass, and the note still lists every missing item. On RED and AMBER only updatedAt is
        // set, so verifiedAt stays null unless the gate is GREEN.
        if (row.DeviceCount <= 0 || row.PostedReceipts <= 0 || row.OpenConflicts > 0)
            return OfflineSyncGate(
                "RED",
                "Derived from sync evidence: missing/blocking " + string.Join(", ", missing) + ".",
                "Register a device, pull/ack changes, post an idempotent outbox receipt and resolve all sync conflicts.",
                updatedAt: verifiedAt);

        // At this point a device and a posted receipt exist and there are no open conflicts, so
        // any remaining gap (heartbeat, checkpoint, hash, POS replay, retry, rejection or
        // resolution) makes the gate AMBER.
        if (missing.Count > 0)
            return OfflineSyncGate(
                "AMBER",
                $"Derived from sync evidence: {row.DeviceCount} device(s), {row.PostedReceipts} posted receipt(s); missing {string.Join(", ", missing)}.",
                "Complete offline sync launch evidence: " + string.Join(", ", missing) + ".",
                updatedAt: verifiedAt);

        // Every check passed. The latest evidence time becomes both verifiedAt and updatedAt.
        return OfflineSyncGate(
            "GREEN",
            $"Derived from sync evidence: {row.RecentlySeenDevices} active device(s), checkpointed pull, POS terminal replay doc metadata, idempotent posted receipt with payload hash, retry/rejection telemetry and resolved conflict evidence.",
            "Keep device, outbox, retry and conflict dashboards monitored during pilot LAN/mobile usage.",
            verifiedAt,
            verifiedAt);
    }

    /// <summary>
    /// Builds the offline sync gate DTO with its fixed key, titles, area, route and description,
    /// plus a priority value of 1. Only status, notes, next action and the two timestamps vary
    /// between calls. The arguments are positional, so their order must match
    /// ProjectReadinessItemDto's constructor.
    /// </summary>
    private static ProjectReadinessItemDto OfflineSyncGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt = null,
        DateTimeOffset? updatedAt = null)
        => new(
            CrossOfflineSyncKey,
            "Cross-cutting offline sync",
            "Platform",
            "Offline",
            "Online/offline sync contract",
            "/admin/sync-monitor",
            "DB",
            status,
            1,
            "Offline drafts and POS queue use sync metadata, conflict handling, idempotency keys, payload hashes and replay without duplicate postings.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Returns the cache/performance gate item for companyId, combining index presence in the
    /// schema with the measurement and policy events recorded in audit_log.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> CachePerformanceGateAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // to_regclass yields NULL for a relation name it cannot resolve, so LookupIndexesPresent
        // is true only when all five named indexes exist. The budget subqueries count audit_log
        // events whose JSON data meets the thresholds: at least 10000 rows, and for lookups a
        // p80Ms of 150 or less on one of the two listed surfaces. A missing p80Ms defaults to
        // 999999, so an event without it never counts. For example, rowCount 12000 with p80Ms 140
        // counts, while p80Ms 160 does not. Missing booleans default to false, so the policy flags
        // must be present and true. LastEvidenceAt is the newest event time among the four event
        // names.
        var row = await conn.QuerySingleAsync<CachePerformanceGateRow>(new CommandDefinition(@"SELECT
  (to_regclass('ix_search_item_code_ltrgm') IS NOT NULL
   AND to_regclass('ix_search_item_barcode_ltrgm') IS NOT NULL
   AND to_regclass('ix_search_party_code_ltrgm') IS NOT NULL
   AND to_regclass('ix_lookup_party_tin_ltrgm') IS NOT NULL
   AND to_regclass('ix_lookup_party_phone_ltrgm') IS NOT NULL) AS LookupIndexesPresent,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.lookup-performance'
      AND COALESCE((data->>'rowCount')::int, 0) >= 10000
      AND COALESCE((data->>'p80Ms')::numeric, 999999) <= 150
      AND COALESCE(data->>'surface', '') IN ('item-party-picker', 'global-search')
      AND NOT is_deleted
  ), 0) AS LookupBudgetRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.cache-policy'
      AND COALESCE((data->>'stableReferenceCache')::bool, false)
      AND COALESCE((data->>'moneyEndpointsExcluded')::bool, false)
      AND COALESCE((data->>'stockEndpointsExcluded')::bool, false)
      AND NOT is_deleted
  ), 0) AS CachePolicyRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.report-cache-policy'
      AND COALESCE((data->>'reportsUseExplicitRefresh')::bool, false)
      AND COALESCE((data->>'drillUsesLiveSource')::bool, false)
      AND NOT is_deleted
  ), 0) AS ReportPolicyRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.grid-performance'
      AND COALESCE((data->>'rows')::int, 0) >= 10000
      AND COALESCE((data->>'layoutStable')::bool, false)
      AND NOT is_deleted
  ), 0) AS GridBudgetRows,
  COALESCE((
    SELECT MAX(at)
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event IN (
        'admin.readiness.lookup-performance',
        'admin.readiness.cache-policy',
        'admin.readiness.report-cache-policy',
        'admin.readiness.grid-performance')
      AND NOT is_deleted
  ), NULL) AS LastEvidenceAt", new { CompanyId = companyId }, cancellationToken: ct));

        // Collects the gaps in display order for the RED and AMBER notes.
        var missing = new List<string>();
        if (!row.LookupIndexesPresent) missing.Add("lookup/search indexes");
        if (row.LookupBudgetRows <= 0) missing.Add("10k lookup <=150 ms evidence");
        // Counts only when all three flags are true: stable reference caching, money endpoints
        // excluded and stock endpoints excluded.
        if (row.CachePolicyRows <= 0) missing.Add("stable-cache stale money/stock safeguard");
        if (row.ReportPolicyRows <= 0) missing.Add("report cache/drillback policy evidence");
        // Needs a grid event with at least 10000 rows and layoutStable set to true.
        if (row.GridBudgetRows <= 0) missing.Add("10k grid layout performance evidence");

        // Uses the newest of the four readiness events, or null if none were logged.
        var verifiedAt = ToOffset(row.LastEvidenceAt);
        // Missing indexes or a missing lookup budget event are the blocking conditions here. The
        // cache, report and grid policies alone can only make the gate AMBER.
        if (!row.LookupIndexesPresent || row.LookupBudgetRows <= 0)
            return CachePerformanceGate(
                "RED",
                "Derived from cache/performance evidence: missing " + string.Join(", ", missing) + ".",
                "Run lookup/search performance harness on 10k item/party data and confirm required indexes are present.",
                updatedAt: verifiedAt);

        // Indexes and the lookup budget are proven at this point, so any remaining policy or grid
        // gap makes the gate AMBER.
        if (missing.Count > 0)
            return CachePerformanceGate(
                "AMBER",
                "Derived from cache/performance evidence: lookup budget exists, but missing " + string.Join(", ", missing) + ".",
                "Complete performance launch evidence: " + string.Join(", ", missing) + ".",
                updatedAt: verifiedAt);

        // All five checks passed. The newest audit event time becomes both verifiedAt and
        // updatedAt.
        return CachePerformanceGate(
            "GREEN",
            "Derived from cache/performance evidence: lookup indexes, 10k lookup budget, grid budget, stable-reference cache and report/drillback safeguards are present.",
            "Keep lookup/report/grid budgets in CI and rerun before broad production rollout.",
            verifiedAt,
            verifiedAt);
    }

    /// <summary>
    /// Builds the performance gate DTO from fixed catalogue values, with its own key, route and
    /// description. The fields are passed positionally in the same order as the other two gate
    /// factories.
    /// </summary>
    private static ProjectReadinessItemDto CachePerformanceGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt = null,
        DateTimeOffset? updatedAt = null)
        => new(
            CrossCachePerformanceKey,
            "Cross-cutting performance",
            "Platform",
            "Caching",
            "UI and server performance budget",
            "/admin/readiness",
            "BACKEND",
            status,
            1,
            "Lookups, reports and nav-heavy screens use measured cache strategy without stale money, stock or report values; 10k item/party lookups stay under 150 ms.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Returns the reference integrity gate item for companyId. It checks that expected foreign
    /// keys exist in the catalog, that references stay within one company, and that submitted
    /// documents resolve their master IDs.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> ReferenceIntegrityGateAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // expected_fk lists 29 (child table, column, parent table) triples. fk_present keeps a
        // triple when pg_constraint has a foreign key from that child to that parent whose key
        // columns include the named column. It matches tables by name alone, so a same-named table
        // in another schema would also satisfy it. mismatches uses UNION ALL, so a doc with both a
        // foreign-company party and a foreign-company branch is counted twice. The SI and PI
        // counts include a document if any one of its live lines resolves party, item, unit, tax
        // code and header warehouse, with a null line warehouse allowed.
        // LedgerDocsWithResolvedRefs needs GL, VAT and stock rows that all join back to their
        // masters.
        var row = await conn.QuerySingleAsync<ReferenceIntegrityGateRow>(new CommandDefinition(@"WITH expected_fk(child_table, column_name, parent_table) AS (
  VALUES
    ('doc', 'company_id', 'company'),
    ('doc', 'branch_id', 'branch'),
    ('doc', 'party_id', 'party'),
    ('doc', 'warehouse_id', 'warehouse'),
    ('doc', 'price_list_id', 'price_list'),
    ('doc', 'ref_doc_id', 'doc'),
    ('doc_line', 'doc_id', 'doc'),
    ('doc_line', 'item_id', 'item'),
    ('doc_line', 'uom_id', 'uom'),
    ('doc_line', 'tax_code_id', 'tax_code'),
    ('doc_line', 'warehouse_id', 'warehouse'),
    ('doc_line', 'rack_id', 'rack'),
    ('doc_line', 'ref_line_id', 'doc_line'),
    ('doc_payment', 'doc_id', 'doc'),
    ('doc_payment', 'bank_account_id', 'bank_account'),
    ('doc_payment', 'mode_id', 'payment_mode'),
    ('gl_entry', 'doc_id', 'doc'),
    ('gl_entry', 'account_id', 'account'),
    ('gl_entry', 'party_id', 'party'),
    ('gl_entry', 'cost_center_id', 'cost_center'),
    ('gl_entry', 'against_doc_id', 'doc'),
    ('stock_ledger', 'doc_id', 'doc'),
    ('stock_ledger', 'doc_line_id', 'doc_line'),
    ('stock_ledger', 'item_id', 'item'),
    ('stock_ledger', 'warehouse_id', 'warehouse'),
    ('stock_ledger', 'rack_id', 'rack'),
    ('vat_entry', 'doc_id', 'doc'),
    ('vat_entry', 'tax_code_id', 'tax_code'),
    ('pdc', 'party_id', 'party')
),
fk_present AS (
  SELECT e.*
  FROM expected_fk e
  WHERE EXISTS (
    SELECT 1
    FROM pg_constraint c
    JOIN pg_class child ON child.oid = c.conrelid
    JOIN pg_class parent ON parent.oid = c.confrelid
    WHERE c.contype = 'f'
      AND child.relname = e.child_table
      AND parent.relname = e.parent_table
      AND EXISTS (
        SELECT 1
        FROM unnest(c.conkey) AS k(attnum)
        JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = k.attnum
        WHERE a.attname = e.column_name
      )
  )
),
mismatches AS (
  SELECT d.id
  FROM doc d JOIN party p ON p.id = d.party_id
  WHERE d.company_id = @CompanyId AND p.company_id <> d.company_id AND NOT d.is_deleted
  UNION ALL
  SELECT d.id
  FROM doc d JOIN branch b ON b.id = d.branch_id
  WHERE d.company_id = @CompanyId AND b.company_id <> d.company_id AND NOT d.is_deleted
  UNION ALL
  SELECT d.id
  FROM doc d JOIN warehouse w ON w.id = d.warehouse_id
  WHERE d.company_id = @CompanyId AND w.company_id <> d.company_id AND NOT d.is_deleted
  UNION ALL
  SELECT d.id
  FROM doc d JOIN price_list pl ON pl.id = d.price_list_id
  WHERE d.company_id = @CompanyId AND pl.company_id <> d.company_id AND NOT d.is_deleted
  UNION ALL
  SELECT l.id
  FROM doc_line l
  JOIN doc d ON d.id = l.doc_id
  JOIN item i ON i.id = l.item_id
  WHERE d.company_id = @CompanyId AND i.company_id <> d.company_id AND NOT d.is_deleted AND NOT l.is_deleted
  UNION ALL
  SELECT l.id
  FROM doc_line l
  JOIN doc d ON d.id = l.doc_id
  JOIN warehouse w ON w.id = l.warehouse_id
  WHERE d.company_id = @CompanyId AND w.company_id <> d.company_id AND NOT d.is_deleted AND NOT l.is_deleted
  UNION ALL
  SELECT l.id
  FROM doc_line l
  JOIN doc d ON d.id = l.doc_id
  JOIN rack r ON r.id = l.rack_id
  WHERE d.company_id = @CompanyId AND r.company_id <> d.company_id AND NOT d.is_deleted AND NOT l.is_deleted
  UNION ALL
  SELECT p.id
  FROM doc_payment p
  JOIN doc d ON d.id = p.doc_id
  JOIN payment_mode pm ON pm.id = p.mode_id
  WHERE d.company_id = @CompanyId AND pm.company_id <> d.company_id AND NOT d.is_deleted AND NOT p.is_deleted
  UNION ALL
  SELECT g.id
  FROM gl_entry g
  JOIN account a ON a.id = g.account_id
  WHERE g.company_id = @CompanyId AND a.company_id <> g.company_id AND NOT g.is_deleted
  UNION ALL
  SELECT g.id
  FROM gl_entry g
  JOIN party p ON p.id = g.party_id
  WHERE g.company_id = @CompanyId AND p.company_id <> g.company_id AND NOT g.is_deleted
  UNION ALL
  SELECT s.id
  FROM stock_ledger s
  JOIN item i ON i.id = s.item_id
  WHERE s.company_id = @CompanyId AND i.company_id <> s.company_id AND NOT s.is_deleted
  UNION ALL
  SELECT s.id
  FROM stock_ledger s
  JOIN warehouse w ON w.id = s.warehouse_id
  WHERE s.company_id = @CompanyId AND w.company_id <> s.company_id AND NOT s.is_deleted
)
SELECT
  (SELECT COUNT(*)::int FROM expected_fk) AS ExpectedFkRows,
  (SELECT COUNT(*)::int FROM fk_present) AS PresentFkRows,
  (SELECT COUNT(*)::int FROM mismatches) AS CompanyMismatchRows,
  COALESCE((
    SELECT COUNT(DISTINCT d.id)::int
    FROM doc d
    JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
    JOIN party p ON p.id = d.party_id AND p.company_id = d.company_id
    JOIN item i ON i.id = l.item_id AND i.company_id = d.company_id
    JOIN uom u ON u.id = l.uom_id
    JOIN tax_code t ON t.id = l.tax_code_id
    JOIN warehouse hw ON hw.id = d.warehouse_id AND hw.company_id = d.company_id
    LEFT JOIN warehouse lw ON lw.id = l.warehouse_id AND lw.company_id = d.company_id
    WHERE d.company_id = @CompanyId
      AND d.doc_type = 'SI'
      AND d.status = 'SUBMITTED'
      AND (l.warehouse_id IS NULL OR lw.id IS NOT NULL)
      AND NOT d.is_deleted
  ), 0) AS SubmittedSalesDocsWithResolvedRefs,
  COALESCE((
    SELECT COUNT(DISTINCT d.id)::int
    FROM doc d
    JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
    JOIN party p ON p.id = d.party_id AND p.company_id = d.company_id
    JOIN item i ON i.id = l.item_id AND i.company_id = d.company_id
    JOIN uom u ON u.id = l.uom_id
    JOIN tax_code t ON t.id = l.tax_code_id
    JOIN warehouse hw ON hw.id = d.warehouse_id AND hw.company_id = d.company_id
    LEFT JOIN warehouse lw ON lw.id = l.warehouse_id AND lw.company_id = d.company_id
    WHERE d.company_id = @CompanyId
      AND d.doc_type = 'PI'
      AND d.status = 'SUBMITTED'
      AND (l.warehouse_id IS NULL OR lw.id IS NOT NULL)
      AND NOT d.is_deleted
  ), 0) AS SubmittedPurchaseDocsWithResolvedRefs,
  COALESCE((
    SELECT COUNT(DISTINCT d.id)::int
    FROM doc d
    JOIN doc_payment p ON p.doc_id = d.id AND NOT p.is_deleted
    JOIN payment_mode pm ON pm.id = p.mode_id AND pm.company_id = d.company_id
    WHERE d.company_id = @CompanyId
      AND d.status = 'SUBMITTED'
      AND d.doc_type IN ('SI','PI','POS','SR','RV','PV')
      AND NOT d.is_deleted
  ), 0) AS PaymentModeDocsWithResolvedRefs,
  COALESCE((
    SELECT COUNT(DISTINCT d.id)::int
    FROM doc d
    WHERE d.company_id = @CompanyId
      AND d.status = 'SUBMITTED'
      AND d.doc_type IN ('SI','PI')
      AND NOT d.is_deleted
      AND EXISTS (
        SELECT 1
        FROM gl_entry g
        JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id
        WHERE g.doc_id = d.id AND g.company_id = d.company_id AND NOT g.is_deleted
      )
      AND EXISTS (
        SELECT 1
        FROM vat_entry v
        JOIN tax_code t ON t.id = v.tax_code_id
        WHERE v.doc_id = d.id AND v.company_id = d.company_id AND NOT v.is_deleted
      )
      AND EXISTS (
        SELECT 1
        FROM stock_ledger s
        JOIN item i ON i.id = s.item_id AND i.company_id = s.company_id
        JOIN warehouse w ON w.id = s.warehouse_id AND w.company_id = s.company_id
        WHERE s.doc_id = d.id AND s.company_id = d.company_id AND NOT s.is_deleted
      )
  ), 0) AS LedgerDocsWithResolvedRefs,
  COALESCE((
    SELECT MAX(d.posted_at)
    FROM doc d
    WHERE d.company_id = @CompanyId
      AND d.status = 'SUBMITTED'
      AND d.doc_type IN ('SI','PI','POS','SR','RV','PV')
      AND NOT d.is_deleted
  ), NULL) AS LastEvidenceAt", new { CompanyId = companyId }, cancellationToken: ct));

        // Lists integrity gaps. Unlike the other gates, two of these messages carry counts because
        // they report defects, not missing evidence.
        var missing = new List<string>();
        // The number of missing foreign keys is the difference between the two counts. For
        // example, 29 expected and 27 present adds "2 missing FK-backed reference column(s)".
        if (row.PresentFkRows < row.ExpectedFkRows) missing.Add($"{row.ExpectedFkRows - row.PresentFkRows} missing FK-backed reference column(s)");
        // Any cross-company reference at all is reported. The count may include duplicates because
        // the query uses UNION ALL.
        if (row.CompanyMismatchRows > 0) missing.Add($"{row.CompanyMismatchRows} cross-company reference mismatch(es)");
        // Needs at least one submitted 'SI' document. The matching 'PI' check follows.
        if (row.SubmittedSalesDocsWithResolvedRefs <= 0) missing.Add("submitted SI with resolved party/item/unit/tax/warehouse IDs");
        if (row.SubmittedPurchaseDocsWithResolvedRefs <= 0) missing.Add("submitted PI with resolved party/item/unit/tax/warehouse IDs");
        // Counts submitted documents of the six listed types that have a payment row whose mode
        // belongs to the same company.
        if (row.PaymentModeDocsWithResolvedRefs <= 0) missing.Add("split/payment mode rows bound by mode_id");
        // This is the only check with a threshold above one. At least two submitted SI or PI
        // documents must have GL, VAT and stock rows joined to masters, but the query does not
        // require one of each type.
        if (row.LedgerDocsWithResolvedRefs < 2) missing.Add("GL/VAT/stock ledger rows joined to master IDs");

        // Uses the latest posted_at among submitted documents of the listed types. This is null
        // when there are none.
        var verifiedAt = ToOffset(row.LastEvidenceAt);
        // Schema gaps, cross-company references, and the absence of either a submitted SI or a
        // submitted PI are blocking. The payment and ledger checks alone only give AMBER.
        if (row.PresentFkRows < row.ExpectedFkRows || row.CompanyMismatchRows > 0 || row.SubmittedSalesDocsWithResolvedRefs <= 0 || row.SubmittedPurchaseDocsWithResolvedRefs <= 0)
            return ReferenceIntegrityGate(
                "RED",
                "Derived from reference integrity evidence: missing " + string.Join(", ", missing) + ".",
                "Submit representative SI and PI through the API and fix any schema/company reference gaps before pilot data entry.",
                updatedAt: verifiedAt);

        // Foreign keys, company scoping and the SI/PI evidence are in place at this point, so only
        // the payment or ledger gaps can remain. Either one makes the gate AMBER.
        if (missing.Count > 0)
            return ReferenceIntegrityGate(
                "AMBER",
                "Derived from reference integrity evidence: sales/purchase documents store master IDs, but missing " + string.Join(", ", missing) + ".",
                "Complete reference-integrity evidence: " + string.Join(", ", missing) + ".",
                updatedAt: verifiedAt);

        // All six checks passed. The latest posting time becomes both verifiedAt and updatedAt.
        return ReferenceIntegrityGate(
            "GREEN",
            "Derived from reference integrity evidence: core document, payment and ledger references are FK-backed, same-company and proven by submitted SI/PI postings with UUID master joins.",
            "Keep reference-integrity tests in CI for every new transaction/import endpoint.",
            verifiedAt,
            verifiedAt);
    }

    /// <summary>
    /// Builds the reference integrity gate DTO with its fixed key, category, route and description.
    /// Only status, notes, next action and the timestamps vary, passed positionally as in the other
    /// two factories.
    /// </summary>
    private static ProjectReadinessItemDto ReferenceIntegrityGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt = null,
        DateTimeOffset? updatedAt = null)
        => new(
            CrossReferenceIntegrityKey,
            "Cross-cutting data integrity",
            "Platform",
            "References",
            "Master reference integrity",
            "/admin/readiness",
            "DB",
            status,
            1,
            "Sales, purchase, payment and ledger records store UUID master references with FK and same-company integrity; display codes/names remain presentation-only.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);
}
