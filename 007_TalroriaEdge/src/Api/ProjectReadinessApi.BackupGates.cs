/*
 * Builds pilot readiness gate items for one company from aggregate SQL over print templates,
 * audit_log events, backup runs and role, user and setting tables, and turns the counts into a
 * GREEN, AMBER or RED status with next-action and notes text. Each async gate takes an open Npgsql
 * connection, reads one summary row through Dapper, collects what is missing, and returns a
 * ProjectReadinessItemDto. Stored DateTime values pass through ToOffset, which treats them as UTC.
 * Small string helpers, a row-to-DTO mapper and static lookup sets of statuses, layers and pilot
 * prerequisite keys sit alongside.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

// Backup encryption and restore proof gate.
internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Dapper fills this row by matching the backupSql column aliases to property names, so
    /// renaming a property or an alias alone breaks the mapping.
    /// </summary>
    private sealed class BackupGateRow
    {
        public int TotalRuns { get; init; }
        public int VerifiedRuns { get; init; }
        /// <summary>
        /// Null when the company has no completed (non-RUNNING) backup run, because MAX over no
        /// rows yields NULL.
        /// </summary>
        public DateTime? LastRunAt { get; init; }
        /// <summary>
        /// Null when no run passes the full verification filter, even if completed runs exist.
        /// </summary>
        public DateTime? LastVerifiedAt { get; init; }
    }

    /// <summary>
    /// Mapped by alias from the restore-proof query; EvidenceRows counts only fully passing proofs,
    /// while LastEvidenceAt covers every proof event.
    /// </summary>
    private sealed class BackupRestoreProofGateRow
    {
        public int EvidenceRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    public sealed partial record RouteSmokeEvidenceRequest(
        bool Passed,
        int NavRoutes,
        int ReadinessRoutes,
        int CriticalRoutes,
        int PilotRoutes,
        int ExplicitAppRoutes);

    /// <summary>
    /// Returns only GREEN or AMBER, never RED: GREEN needs all five evidence counts above zero.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> ReportsPrintGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // Each count is a scalar subquery wrapped in COALESCE under a FROM-less SELECT, so exactly
        // one row always comes back. Template counts include rows with no company_id as well as
        // the company's own. GET events for reports and templates count only when data status is
        // '200'. LastEvidenceAt uses a wider filter than the counts: any api.get.reports or
        // api.get.templates event regardless of status, and any admin.readiness.* event, moves it.
        const string sql = """
SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM print_template
    WHERE kind = 'DOCUMENT' AND doc_type = 'SI' AND is_default AND NOT is_deleted
      AND (company_id IS NULL OR company_id = @CompanyId)
  ), 0) AS DefaultSiTemplates,
  COALESCE((
    SELECT COUNT(*)::int
    FROM print_template
    WHERE kind = 'LABEL' AND doc_type = 'ITEM' AND is_default AND NOT is_deleted
      AND (company_id IS NULL OR company_id = @CompanyId)
  ), 0) AS DefaultItemLabelTemplates,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND ((event LIKE 'api.get.reports%'
            AND COALESCE(data->>'status', '') = '200')
           OR event IN ('report.run', 'report.view', 'admin.readiness.report-evidence'))
      AND NOT is_deleted
  ), 0) AS ReportEvidenceRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND (event LIKE 'export.%'
           OR event LIKE 'api.get.settings.export%'
           OR event = 'admin.readiness.export-evidence')
      AND NOT is_deleted
  ), 0) AS ExportEvidenceRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND ((event LIKE 'api.get.templates%'
            AND COALESCE(data->>'status', '') = '200')
           OR event LIKE 'api.post.templates%'
           OR event LIKE 'api.put.templates%'
           OR event LIKE 'print.%'
           OR event LIKE 'label.%'
           OR event = 'admin.readiness.print-evidence')
      AND NOT is_deleted
  ), 0) AS PrintEvidenceRows,
  COALESCE((
    SELECT MAX(at)
    FROM audit_log
    WHERE company_id = @CompanyId
      AND (event LIKE 'api.get.reports%'
           OR event LIKE 'export.%'
           OR event LIKE 'api.get.templates%'
           OR event LIKE 'print.%'
           OR event LIKE 'label.%'
           OR event LIKE 'admin.readiness.%')
      AND NOT is_deleted
  ), NULL) AS LastEvidenceAt
""";

        // QuerySingleAsync suits this query because the FROM-less SELECT always yields one row.
        var totals = await conn.QuerySingleAsync<ReportsPrintGateRow>(
            new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));

        var missing = new List<string>();
        // Each failing check adds a readable phrase. For example, with no default SI template and
        // no export rows, NextAction reads "Capture reports/print evidence before pilot: default
        // SI document template, export evidence."
        if (totals.DefaultSiTemplates <= 0) missing.Add("default SI document template");
        if (totals.DefaultItemLabelTemplates <= 0) missing.Add("default ITEM label template");
        if (totals.ReportEvidenceRows <= 0) missing.Add("report run/view evidence");
        if (totals.ExportEvidenceRows <= 0) missing.Add("export evidence");
        if (totals.PrintEvidenceRows <= 0) missing.Add("print/template evidence");

        var status = missing.Count == 0 ? "GREEN" : "AMBER";
        var nextAction = status == "GREEN"
            ? "Keep report drill/export and A4/thermal template evidence current during the pilot."
            : $"Capture reports/print evidence before pilot: {string.Join(", ", missing)}.";

        var notes = status == "GREEN"
            ? $"Derived from reports/print evidence: SI template, ITEM label, {totals.ReportEvidenceRows} report row(s), {totals.ExportEvidenceRows} export row(s), {totals.PrintEvidenceRows} print/template row(s)."
            : $"Derived from reports/print evidence: missing {string.Join(", ", missing)}.";

        // VerifiedAt is set only for GREEN, while UpdatedAt shows the latest evidence time even
        // when AMBER.
        return new ProjectReadinessItemDto(
            ItemKey: PilotReportsPrintKey,
            Lane: "0. Controlled pilot slice",
            Module: "Reports/Print",
            Section: "Evidence",
            Label: "Reports and print evidence",
            Route: "/reports/key",
            Layer: "REPORTING",
            Status: status,
            Priority: 1,
            Acceptance: "Daily business summary, stock, sales, purchase, outstanding, VAT and ledger reports export and drill to source documents; A4/receipt/label print templates render correctly.",
            NextAction: nextAction,
            Owner: "",
            Notes: notes,
            VerifiedAt: status == "GREEN" ? ToOffset(totals.LastEvidenceAt) : null,
            UpdatedAt: ToOffset(totals.LastEvidenceAt));
    }

    /// <summary>
    /// Returns only RED or GREEN. A single fully passing proof row is enough for GREEN; no AMBER
    /// state exists here.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> BackupRestoreProofGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // A proof row counts only when passed, restoreTestPassed, liveRestoreCompleted and
        // tbPlStockMatched are all true (missing flags read as false). Source and target machine
        // must be non-empty and differ ignoring case, backupFileName must be set, sha256 must be
        // exactly 64 hex characters, and trialBalanceDelta must be below 0.005 in absolute value.
        // A blank or missing delta becomes 999999 and fails. LastEvidenceAt takes the latest proof
        // event whether it passed or not.
        const string sql = """
SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.backup-restore-proof'
      AND COALESCE((data->>'passed')::bool, false)
      AND COALESCE((data->>'restoreTestPassed')::bool, false)
      AND COALESCE((data->>'liveRestoreCompleted')::bool, false)
      AND COALESCE((data->>'tbPlStockMatched')::bool, false)
      AND COALESCE(data->>'sourceMachine', '') <> ''
      AND COALESCE(data->>'targetMachine', '') <> ''
      AND lower(COALESCE(data->>'sourceMachine', '')) <> lower(COALESCE(data->>'targetMachine', ''))
      AND COALESCE(data->>'backupFileName', '') <> ''
      AND COALESCE(data->>'sha256', '') ~ '^[0-9a-fA-F]{64}$'
      AND ABS(COALESCE(NULLIF(data->>'trialBalanceDelta', '')::numeric, 999999)) < 0.005
      AND NOT is_deleted
  ), 0) AS EvidenceRows,
  COALESCE((
    SELECT MAX(at)
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.backup-restore-proof'
      AND NOT is_deleted
  ), NULL) AS LastEvidenceAt
""";

        var totals = await conn.QuerySingleAsync<BackupRestoreProofGateRow>(
            new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));

        // In the RED case UpdatedAt can still carry a time, from a failed proof event.
        if (totals.EvidenceRows <= 0)
        {
            return BackupRestoreProofGate(
                "RED",
                "Derived from ERP-07 evidence: no passing Machine A to Machine B live restore with TB/P&L/stock match has been recorded.",
                "Run prove-backup-restore.ps1 in Source mode on Machine A, copy the .zbk, run Target mode with live restore on Machine B, then post readiness evidence.",
                verifiedAt: null,
                updatedAt: ToOffset(totals.LastEvidenceAt));
        }

        // Both VerifiedAt and UpdatedAt use the latest proof event time, which may belong to a
        // later non-passing attempt rather than the passing one.
        return BackupRestoreProofGate(
            "GREEN",
            "Derived from ERP-07 evidence: cross-machine backup copy, restore-test, live restore and TB/P&L/stock comparison are recorded.",
            "Keep one current cross-machine restore proof for every release candidate and before pilot go-live.",
            ToOffset(totals.LastEvidenceAt),
            ToOffset(totals.LastEvidenceAt));
    }

    /// <summary>
    /// Builds the restore-proof item with fixed identity fields; only status, notes, next action
    /// and the two times vary between the RED and GREEN paths.
    /// </summary>
    private static ProjectReadinessItemDto BackupRestoreProofGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt)
        => new(
            ItemKey: PilotBackupTransferKey,
            Lane: "0. Controlled pilot slice",
            Module: "Platform",
            Section: "Backup/Restore",
            Label: "Machine A to B restore proof",
            Route: "/settings/backup",
            Layer: "DEPLOYMENT",
            Status: status,
            Priority: 1,
            Acceptance: "ERP-07 proves an encrypted backup created on one machine can be copied, restore-tested, restored on another machine, and still matches TB/P&L/stock.",
            NextAction: nextAction,
            Owner: "",
            Notes: notes,
            VerifiedAt: verifiedAt,
            UpdatedAt: updatedAt);

    /// <summary>
    /// Combines backup verification and security configuration into one item. Backup decides RED,
    /// and either backup or security can hold it at AMBER.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> BackupSecurityGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // An aggregate without GROUP BY always returns one row: counts are 0 and MAX is NULL when
        // no rows match. RUNNING runs are left out of TotalRuns and LastRunAt. A verified run
        // needs status VERIFIED, a restore_verified_at time, passed true,
        // restoredEvidence.available true, a liveEvidence key, and an absolute trialBalanceDelta
        // under 0.005 (blank or missing counts as 999999). LastVerifiedAt repeats the same filter
        // so it matches the counted runs.
        const string backupSql = """
SELECT
  COUNT(*) FILTER (WHERE status <> 'RUNNING')::int AS TotalRuns,
  COUNT(*) FILTER (
    WHERE status = 'VERIFIED'
      AND restore_verified_at IS NOT NULL
      AND COALESCE((restore_verify_detail->>'passed')::boolean, false)
      AND COALESCE((restore_verify_detail #>> '{restoredEvidence,available}')::boolean, false)
      AND restore_verify_detail #> '{liveEvidence}' IS NOT NULL
      AND ABS(COALESCE(NULLIF(restore_verify_detail #>> '{restoredEvidence,trialBalanceDelta}', '')::numeric, 999999)) < 0.005
  )::int AS VerifiedRuns,
  MAX(started_at) FILTER (WHERE status <> 'RUNNING') AS LastRunAt,
  MAX(restore_verified_at) FILTER (
    WHERE status = 'VERIFIED'
      AND restore_verified_at IS NOT NULL
      AND COALESCE((restore_verify_detail->>'passed')::boolean, false)
      AND COALESCE((restore_verify_detail #>> '{restoredEvidence,available}')::boolean, false)
      AND restore_verify_detail #> '{liveEvidence}' IS NOT NULL
      AND ABS(COALESCE(NULLIF(restore_verify_detail #>> '{restoredEvidence,trialBalanceDelta}', '')::numeric, 999999)) < 0.005
  ) AS LastVerifiedAt
FROM backup_run
WHERE company_id = @CompanyId AND NOT is_deleted
""";

        // User, branch and setting subqueries are limited to @CompanyId. The role, role_permission
        // and perm_catalog subqueries have no company filter. PilotPermissionModules counts
        // distinct first segments of perm_key among the five named modules, so its maximum is 5.
        // FieldPolicyRows is the fieldPolicies array length and is 0 when the value is not an
        // array. Sales and purchase counts match formKey case-insensitively, and 'ALL' counts
        // toward both.
        const string securitySql = """
SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM app_user u
    JOIN user_role ur ON ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
    JOIN role r ON r.id = ur.role_id AND r.name = 'Admin' AND NOT r.is_deleted
    WHERE u.is_active AND NOT u.is_deleted
  ), 0) AS ActiveAdminUsers,
  COALESCE((
    SELECT COUNT(DISTINCT r.id)::int
    FROM role r
    JOIN role_permission rp ON rp.role_id = r.id AND rp.allowed AND NOT rp.is_deleted
    WHERE r.name <> 'Admin' AND NOT r.is_deleted
  ), 0) AS NonAdminPermissionRoles,
  COALESCE((
    SELECT COUNT(*)::int
    FROM perm_catalog pc
    WHERE NOT pc.is_deleted
  ), 0) AS GrantablePermissionRows,
  COALESCE((
    SELECT COUNT(DISTINCT split_part(rp.perm_key, '.', 1))::int
    FROM role r
    JOIN role_permission rp ON rp.role_id = r.id AND rp.allowed AND NOT rp.is_deleted
    WHERE r.name <> 'Admin'
      AND NOT r.is_deleted
      AND split_part(rp.perm_key, '.', 1)
        IN ('inventory', 'purchase', 'sales', 'pos', 'reports')
  ), 0) AS PilotPermissionModules,
  COALESCE((
    SELECT COUNT(DISTINCT r.id)::int
    FROM role r
    WHERE r.name <> 'Admin'
      AND NOT r.is_deleted
      AND EXISTS (
        SELECT 1 FROM role_permission rp
        WHERE rp.role_id = r.id
          AND rp.perm_key = 'pos.refund'
          AND rp.allowed
          AND NOT rp.is_deleted
      )
      AND EXISTS (
        SELECT 1 FROM role_permission rp
        WHERE rp.role_id = r.id
          AND rp.perm_key = 'pos.cancel'
          AND rp.allowed
          AND NOT rp.is_deleted
      )
  ), 0) AS PosSupervisorRoles,
  COALESCE((
    SELECT COUNT(DISTINCT ub.user_id)::int
    FROM user_branch ub
    JOIN app_user u ON u.id = ub.user_id AND u.is_active AND NOT u.is_deleted
    WHERE ub.company_id = @CompanyId AND NOT ub.is_deleted
  ), 0) AS BranchScopedUsers,
  COALESCE((
    SELECT COUNT(DISTINCT ub.user_id)::int
    FROM user_branch ub
    JOIN app_user u ON u.id = ub.user_id AND u.is_active AND NOT u.is_deleted
    WHERE ub.company_id = @CompanyId
      AND NOT ub.is_deleted
      AND EXISTS (
        SELECT 1
        FROM user_role ur
        JOIN role r ON r.id = ur.role_id AND r.name <> 'Admin' AND NOT r.is_deleted
        WHERE ur.company_id = @CompanyId
          AND ur.user_id = ub.user_id
          AND NOT ur.is_deleted
      )
      AND NOT EXISTS (
        SELECT 1
        FROM user_role ur
        JOIN role r ON r.id = ur.role_id AND r.name = 'Admin' AND NOT r.is_deleted
        WHERE ur.company_id = @CompanyId
          AND ur.user_id = ub.user_id
          AND NOT ur.is_deleted
      )
  ), 0) AS BranchScopedNonAdminUsers,
  COALESCE((
    SELECT jsonb_array_length(
      CASE
        WHEN jsonb_typeof(s.value->'fieldPolicies') = 'array' THEN s.value->'fieldPolicies'
        ELSE '[]'::jsonb
      END
    )
    FROM app_setting s
    WHERE s.company_id = @CompanyId AND s.key = @SecurityPolicyKey AND NOT s.is_deleted
    LIMIT 1
  ), 0) AS FieldPolicyRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM app_setting s
    CROSS JOIN LATERAL jsonb_array_elements(
      CASE
        WHEN jsonb_typeof(s.value->'fieldPolicies') = 'array' THEN s.value->'fieldPolicies'
        ELSE '[]'::jsonb
      END
    ) p
    WHERE s.company_id = @CompanyId
      AND s.key = @SecurityPolicyKey
      AND NOT s.is_deleted
      AND upper(COALESCE(p->>'formKey', '')) IN
        ('ALL', 'SALES', 'SALES_DOC', 'SALES_DOCUMENT', 'SQ', 'SO', 'DN', 'PFI', 'SI', 'SR')
  ), 0) AS SalesFieldPolicyRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM app_setting s
    CROSS JOIN LATERAL jsonb_array_elements(
      CASE
        WHEN jsonb_typeof(s.value->'fieldPolicies') = 'array' THEN s.value->'fieldPolicies'
        ELSE '[]'::jsonb
      END
    ) p
    WHERE s.company_id = @CompanyId
      AND s.key = @SecurityPolicyKey
      AND NOT s.is_deleted
      AND upper(COALESCE(p->>'formKey', '')) IN
        ('ALL', 'PURCHASE', 'PURCHASE_DOC', 'PURCHASE_DOCUMENT', 'PO', 'GRN', 'PI', 'PR')
  ), 0) AS PurchaseFieldPolicyRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log a
    WHERE a.company_id = @CompanyId
      AND (a.event LIKE 'auth.%'
           OR a.event LIKE 'security.%'
           OR a.event LIKE 'admin.readiness.%'
           OR a.event LIKE 'perm.%')
      AND NOT a.is_deleted
  ), 0) AS SecurityAuditRows
""";

        // The two queries run one after the other, because an Npgsql connection does not run
        // concurrent commands.
        var totals = await conn.QuerySingleAsync<BackupGateRow>(
            new CommandDefinition(backupSql, new { CompanyId = companyId }, cancellationToken: ct));

        var security = await conn.QuerySingleAsync<SecurityGateRow>(
            new CommandDefinition(
                securitySql,
                new
                {
                    CompanyId = companyId,
                    SecurityPolicyKey = "security.policy"
                },
                cancellationToken: ct));

        // Only security gaps go into this list; backup state is judged separately from totals.
        var missing = new List<string>();
        if (security.ActiveAdminUsers <= 0) missing.Add("active Admin user");
        if (security.GrantablePermissionRows <= 0) missing.Add("grantable permission catalog");
        if (security.NonAdminPermissionRoles <= 0) missing.Add("non-admin role permissions");
        // All five pilot modules must be granted to some non-admin role. For example, grants only
        // under inventory, sales and pos give 3, which is below 5 and so missing.
        if (security.PilotPermissionModules < 5)
            missing.Add("pilot role coverage for inventory/purchase/sales/POS/reports");
        if (security.PosSupervisorRoles <= 0) missing.Add("POS manager approval role");
        if (security.BranchScopedNonAdminUsers <= 0) missing.Add("RLS branch-scoped non-admin user");
        if (security.FieldPolicyRows <= 0) missing.Add("FLS field policy");
        if (security.SalesFieldPolicyRows <= 0) missing.Add("sales form FLS policy");
        if (security.PurchaseFieldPolicyRows <= 0) missing.Add("purchase form FLS policy");
        if (security.SecurityAuditRows <= 0) missing.Add("security/audit evidence row");

        // No completed run gives RED whatever the security state. Otherwise it is AMBER if no run
        // is verified or any security item is missing. For example, 4 completed runs with 1
        // verified and nothing missing gives GREEN.
        var status = totals.TotalRuns == 0
            ? "RED"
            : totals.VerifiedRuns == 0 || missing.Count > 0 ? "AMBER" : "GREEN";

        // Arm order matters: when no run is verified, the backup message wins over the security
        // list even if security items are also missing.
        var nextAction = status switch
        {
            "RED" => "Run an encrypted backup, then restore-test it before entering pilot shop data.",
            "AMBER" when totals.VerifiedRuns == 0 =>
                "Restore-test one written backup with TB/P&L/stock evidence; written-only backup files are not launch evidence.",
            "AMBER" => $"Complete security evidence before pilot: {string.Join(", ", missing)}.",
            _ => "Keep scheduled backup and restore-test evidence current during the pilot.",
        };

        // The `_ when` arm comes before "AMBER" so a verified backup with security gaps lists the
        // gaps. AMBER with zero verified runs falls to the backup-only text, even if security
        // items are also missing.
        var notes = status switch
        {
            "RED" => "Derived from backup_run: no completed backup runs exist on this Edge.",
            _ when totals.VerifiedRuns > 0 && missing.Count > 0 =>
                $"Derived from backup/security: backup restore is verified, but missing {string.Join(", ", missing)}.",
            "AMBER" =>
                $"Derived from backup_run: {totals.TotalRuns} completed backup run(s), none restore-verified with TB/P&L/stock evidence.",
            _ =>
                $"Derived from backup/security: {totals.VerifiedRuns}/{totals.TotalRuns} completed backup run(s) restore-verified with TB/P&L/stock evidence; RBAC/RLS/FLS/POS approval/audit evidence present; last verified {Iso(ToOffset(totals.LastVerifiedAt))}.",
        };

        // VerifiedAt is the last verified restore time, shown only for GREEN. UpdatedAt is the
        // start of the latest completed run.
        return new ProjectReadinessItemDto(
            ItemKey: PilotBackupSecurityKey,
            Lane: "0. Controlled pilot slice",
            Module: "Platform",
            Section: "Backup/Security",
            Label: "Backup restore and security evidence",
            Route: "/settings/backup",
            Layer: "DEPLOYMENT",
            Status: status,
            Priority: 1,
            Acceptance: "Backup run restore-verifies successfully with TB/P&L/stock evidence; permission catalog, pilot RBAC, non-admin branch RLS, sales/purchase FLS, POS manager approval, audit log and local admin credentials are enabled before pilot data entry.",
            NextAction: nextAction,
            Owner: "",
            Notes: notes,
            VerifiedAt: status == "GREEN" ? ToOffset(totals.LastVerifiedAt) : null,
            UpdatedAt: ToOffset(totals.LastRunAt));
    }

    /// <summary>
    /// Uses the round-trip "O" format, such as 2000-01-01T00:00:00.0000000+00:00, and gives "never"
    /// for null.
    /// </summary>
    private static string Iso(DateTimeOffset? value)
        => value?.ToString("O") ?? "never";

    /// <summary>
    /// Maps null to empty and strips surrounding whitespace, so callers never see null.
    /// </summary>
    private static string Normalize(string? value) => (value ?? "").Trim();

    /// <summary>
    /// Normalizes first, then cuts to at most max characters. For example, "  abcdef " with max 3
    /// gives "abc". A negative max makes the range slice throw.
    /// </summary>
    private static string Trim(string? value, int max)
    {
        var normalized = Normalize(value);
        return normalized.Length > max ? normalized[..max] : normalized;
    }

    /// <summary>
    /// Copies a stored row field by field, converting its two times through ToOffset so they carry
    /// a zero offset.
    /// </summary>
    private static ProjectReadinessItemDto ToDto(ProjectReadinessRow row) => new(
        ItemKey: row.ItemKey,
        Lane: row.Lane,
        Module: row.Module,
        Section: row.Section,
        Label: row.Label,
        Route: row.Route,
        Layer: row.Layer,
        Status: row.Status,
        Priority: row.Priority,
        Acceptance: row.Acceptance,
        NextAction: row.NextAction,
        Owner: row.Owner,
        Notes: row.Notes,
        VerifiedAt: ToOffset(row.VerifiedAt),
        UpdatedAt: ToOffset(row.UpdatedAt));

    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting the clock, so 10:00 of any Kind
    /// becomes 10:00+00:00. Null stays null.
    /// </summary>
    private static DateTimeOffset? ToOffset(DateTime? value)
        => value is null ? null : new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc));

    /// <summary>
    /// Ordered list of prerequisite item keys, mixing literal keys with the three gate key
    /// constants used by the gates in this class.
    /// </summary>
    private static readonly string[] PilotSlicePrerequisiteKeys =
    [
        "pilot-items",
        "pilot-purchase",
        "pilot-sales-pos",
        "pilot-day-end",
        PilotReportsPrintKey,
        "gap-template-designer-qa",
        "cross-reference-integrity",
        "cross-offline-sync",
        "cross-cache-performance",
        "gap-route-smoke-automation",
        "pilot-api-smoke",
        PilotBackupSecurityKey,
        PilotBackupTransferKey,
    ];

    /// <summary>
    /// Case-insensitive, so "green" matches. The gates here always produce the uppercase forms.
    /// </summary>
    private static readonly HashSet<string> Statuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "GREEN",
        "AMBER",
        "RED",
    };

    /// <summary>
    /// Case-insensitive set of allowed layer names; the gates here use REPORTING and DEPLOYMENT.
    /// </summary>
    private static readonly HashSet<string> Layers = new(StringComparer.OrdinalIgnoreCase)
    {
        "UI",
        "BACKEND",
        "DB",
        "TEST",
        "DEPLOYMENT",
        "COMPLIANCE",
        "REPORTING",
    };
}
