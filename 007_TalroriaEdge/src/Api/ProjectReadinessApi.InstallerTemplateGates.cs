/*
 * Turns stored evidence into two readiness items, one for installer and local deployment and one
 * for the template and label designer, each coloured RED, AMBER or GREEN. Each async gate runs a
 * single SQL statement that counts qualifying rows per proof area for one company and returns them
 * as a typed row through Dapper. The counts are then checked in a fixed order: missing foundations
 * give RED, any other gap gives AMBER, and a full set gives GREEN. Every result passes through a
 * builder that fixes the item's static fields and takes only status, notes, next action and
 * timestamps.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Reads six kinds of installer readiness event from audit_log for one company and grades them.
    /// Only RED and AMBER carry no verified time; GREEN stamps both verifiedAt and updatedAt with
    /// the latest evidence time.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> InstallerReleaseGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // Each sub-select counts non-deleted audit rows for one event name, and every listed flag
        // must be true within the same row, so flags spread across separate events never add up to
        // a pass. A missing key counts as false. installMinutes falls back to 999999, so a row
        // without it fails the six-minute limit: 5.5 passes, 7 or absent fails. LastEvidenceAt is
        // the newest time across all six event names, whether or not those rows passed their
        // checks, and it is NULL when there are none.
        var row = await conn.QuerySingleAsync<InstallerReleaseGateRow>(
            new CommandDefinition("""
                SELECT
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.installer-assets'
                      AND COALESCE((data->>'installerCompiled')::bool, false)
                      AND COALESCE((data->>'edgeBundle')::bool, false)
                      AND COALESCE((data->>'shellBundle')::bool, false)
                      AND COALESCE((data->>'webBundle')::bool, false)
                      AND COALESCE((data->>'scriptsPresent')::bool, false)
                      AND COALESCE((data->>'webView2Bootstrapper')::bool, false)
                      AND COALESCE((data->>'privatePostgresPayload')::bool, false)
                      AND NOT is_deleted
                  ), 0) AS AssetSmokeRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.clean-install'
                      AND COALESCE((data->>'cleanMachine')::bool, false)
                      AND COALESCE((data->>'installed')::bool, false)
                      AND COALESCE((data->>'firstRunSetup')::bool, false)
                      AND COALESCE((data->>'installMinutes')::numeric, 999999) <= 6
                      AND NOT is_deleted
                  ), 0) AS CleanInstallRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.lan-service'
                      AND COALESCE((data->>'edgeService')::bool, false)
                      AND COALESCE((data->>'postgresService')::bool, false)
                      AND COALESCE((data->>'firewallRule')::bool, false)
                      AND COALESCE((data->>'desktopShortcut')::bool, false)
                      AND COALESCE((data->>'lanUrl')::bool, false)
                      AND COALESCE((data->>'qrUrl')::bool, false)
                      AND COALESCE((data->>'phoneBrowserReachable')::bool, false)
                      AND NOT is_deleted
                  ), 0) AS LanServiceRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.upgrade-rollback'
                      AND COALESCE((data->>'backupBeforeUpgrade')::bool, false)
                      AND COALESCE((data->>'upgradeSmoke')::bool, false)
                      AND COALESCE((data->>'rollbackSmoke')::bool, false)
                      AND COALESCE((data->>'restartRecovery')::bool, false)
                      AND NOT is_deleted
                  ), 0) AS UpgradeRollbackRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.uninstall'
                      AND COALESCE((data->>'uninstallClean')::bool, false)
                      AND COALESCE((data->>'serviceRemoved')::bool, false)
                      AND COALESCE((data->>'firewallRemoved')::bool, false)
                      AND NOT is_deleted
                  ), 0) AS UninstallRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.client-install'
                      AND COALESCE((data->>'clientInstallerCompiled')::bool, false)
                      AND COALESCE((data->>'clientCleanMachine')::bool, false)
                      AND COALESCE((data->>'clientConfiguredServer')::bool, false)
                      AND COALESCE((data->>'clientHealth')::bool, false)
                      AND COALESCE((data->>'clientVersionMatch')::bool, false)
                      AND COALESCE((data->>'clientShellLaunch')::bool, false)
                      AND COALESCE((data->>'clientLogin')::bool, false)
                      AND COALESCE((data->>'clientDevTools')::bool, false)
                      AND COALESCE((data->>'clientUninstallClean')::bool, false)
                      AND NOT is_deleted
                  ), 0) AS ClientInstallRows,
                  COALESCE((
                    SELECT MAX(at)
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event IN (
                        'admin.readiness.installer-assets',
                        'admin.readiness.clean-install',
                        'admin.readiness.lan-service',
                        'admin.readiness.upgrade-rollback',
                        'admin.readiness.uninstall',
                        'admin.readiness.client-install')
                      AND NOT is_deleted
                  ), NULL) AS LastEvidenceAt
                """,
                new { CompanyId = companyId },
                cancellationToken: ct));

        // Collects a label for every area with no qualifying row. The list feeds the notes of both
        // RED and AMBER, so a RED result also names the areas that on their own would only have
        // made it AMBER.
        var missing = new List<string>();
        // The counts come from COUNT and cannot be negative, so "<= 0" means no qualifying row.
        // Any number of duplicate evidence rows still counts as a single pass.
        if (row.AssetSmokeRows <= 0)
            missing.Add("installer asset smoke");
        if (row.CleanInstallRows <= 0)
            missing.Add("clean-machine install <=6 minutes");
        // Needs one lan-service row where the services, firewall, shortcut, LAN URL, QR URL and
        // phone reachability flags are all true together.
        if (row.LanServiceRows <= 0)
            missing.Add("Edge/Postgres service, firewall, LAN URL and QR/phone access");
        // Backup, upgrade, rollback and restart recovery must all be flagged true in the same
        // upgrade-rollback event.
        if (row.UpgradeRollbackRows <= 0)
            missing.Add("backup-before-upgrade, upgrade, rollback and restart recovery");
        if (row.UninstallRows <= 0)
            missing.Add("clean uninstall/service/firewall removal");
        // The client event asks for nine flags at once, so one false or missing flag, such as
        // clientDevTools, keeps this label in the list.
        if (row.ClientInstallRows <= 0)
            missing.Add("client workstation install, remote login, version match and uninstall");

        // The same timestamp serves as updatedAt for every outcome, and as verifiedAt only in the
        // GREEN branch.
        var at = ToOffset(row.LastEvidenceAt);
        // Asset smoke, server clean install and client install are the blocking areas. If any of
        // them is missing the result is RED, whatever the other three show.
        if (row.AssetSmokeRows <= 0 || row.CleanInstallRows <= 0 || row.ClientInstallRows <= 0)
        {
            return InstallerReleaseGate(
                "RED",
                $"Derived from installer evidence: missing {string.Join(", ", missing)}.",
                "Run installer asset smoke plus server and client clean-machine proof before pilot deployment.",
                updatedAt: at);
        }
        // At this point the three blocking areas passed, so only LAN service, upgrade/rollback or
        // uninstall can be missing. For example, if only uninstall evidence is absent, the notes
        // end "missing clean uninstall/service/firewall removal".
        if (missing.Count > 0)
        {
            return InstallerReleaseGate(
                "AMBER",
                $"Derived from installer evidence: asset and clean-install evidence exist, but missing {string.Join(", ", missing)}.",
                $"Complete installer release evidence: {string.Join(", ", missing)}.",
                updatedAt: at);
        }

        // Reached only when all six counts are positive and the missing list is empty.
        return InstallerReleaseGate(
            "GREEN",
            "Derived from installer evidence: package assets, server clean install/service/LAN/upgrade/rollback/uninstall and client install/login/version/uninstall evidence are present.",
            "Keep server and client clean-machine installer evidence current for every release candidate.",
            verifiedAt: at,
            updatedAt: at);
    }

    /// <summary>
    /// Builds the installer item with fixed key, section, area, title, route, category and
    /// acceptance text. Owner stays empty, and verifiedAt and updatedAt default to null unless the
    /// caller supplies them.
    /// </summary>
    private static ProjectReadinessItemDto InstallerReleaseGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt = null,
        DateTimeOffset? updatedAt = null)
        => new(
            GapInstallerReleaseQaKey,
            "6. Installer/local deployment",
            "Deployment",
            "Installer",
            "Clean-machine installer verification",
            "/settings/backup",
            "DEPLOYMENT",
            status,
            2,
            Acceptance: "Server and client install/uninstall, upgrade, rollback, WebView2, private Postgres, firewall, LAN/QR URL, remote login and backup-before-upgrade are verified on clean Windows machines.",
            NextAction: nextAction,
            Owner: "",
            Notes: notes,
            VerifiedAt: verifiedAt,
            UpdatedAt: updatedAt);

    /// <summary>
    /// Counts template, setting, cipher and audit evidence for the designer gate, then hands the
    /// row to TemplateDesignerVerdict, which does the grading.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> TemplateDesignerGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // Template counts include rows whose company_id is NULL as well as the company's own, so
        // shared defaults satisfy every company. A thermal label template needs a pageSize object
        // in mm, with numeric w between 20 and 120 and h between 10 and 80: 50 by 30 passes, 210
        // by 297 fails. Numeric JSON fields are cast only after a regex guard, and text such as
        // "abc" becomes 0, which fails every lower bound. Booleans are compared as lower-case
        // text, so both JSON true and the string "TRUE" pass. Preview sizes allow up to 300 mm, so
        // an A4 page qualifies there. Calibration DPI must be exactly 203, 300 or 600.
        var row = await conn.QuerySingleAsync<TemplateDesignerGateRow>(
            new CommandDefinition("""
                SELECT
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM print_template
                    WHERE kind = 'DOCUMENT' AND doc_type = 'SI' AND is_default AND NOT is_deleted
                      AND (company_id IS NULL OR company_id = @CompanyId)
                  ), 0) AS DefaultDocumentTemplates,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM print_template
                    WHERE kind = 'LABEL' AND doc_type = 'ITEM' AND is_default AND NOT is_deleted
                      AND (company_id IS NULL OR company_id = @CompanyId)
                  ), 0) AS DefaultLabelTemplates,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM print_template
                    WHERE kind = 'LABEL' AND doc_type = 'ITEM' AND is_default AND NOT is_deleted
                      AND (company_id IS NULL OR company_id = @CompanyId)
                      AND jsonb_typeof(layout->'pageSize') = 'object'
                      AND COALESCE(layout->'pageSize'->>'unit', '') = 'mm'
                      AND COALESCE(layout->'pageSize'->>'w', '') ~ '^[0-9]+(\.[0-9]+)?$'
                      AND COALESCE(layout->'pageSize'->>'h', '') ~ '^[0-9]+(\.[0-9]+)?$'
                      AND (layout->'pageSize'->>'w')::numeric BETWEEN 20 AND 120
                      AND (layout->'pageSize'->>'h')::numeric BETWEEN 10 AND 80
                  ), 0) AS ThermalLabelTemplates,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM app_setting
                    WHERE company_id = @CompanyId AND key = @LabelPrintKey AND NOT is_deleted
                      AND COALESCE(value->>'defaultMode', '') IN ('THERMAL', 'A4')
                      AND lower(COALESCE(value->>'askCountBeforePrint', '')) = 'true'
                      AND CASE
                            WHEN COALESCE(value->>'defaultCopies', '') ~ '^[0-9]+$'
                            THEN (value->>'defaultCopies')::int
                            ELSE 0
                          END BETWEEN 1 AND 999
                  ), 0) AS LabelPrintSettingsRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM label_cost_cipher
                    WHERE company_id = @CompanyId
                      AND superseded_at IS NULL
                      AND method = 'LETTER_SUB'
                      AND key_material LIKE 'zdp1:%'
                      AND NOT is_deleted
                  ), 0) AS ProtectedCipherRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM app_setting
                    WHERE company_id = @CompanyId AND key = @LabelPrintKey AND NOT is_deleted
                      AND (lower(COALESCE(value->>'printSecretCost', '')) = 'true'
                           OR lower(COALESCE(value->'secretCost'->>'enabled', '')) = 'true')
                  ), 0) AS SecretCostPrintRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.designer-interaction'
                      AND lower(COALESCE(data->>'dragDrop', '')) = 'true'
                      AND lower(COALESCE(data->>'resizeHandles', '')) = 'true'
                      AND lower(COALESCE(data->>'guides', '')) = 'true'
                      AND lower(COALESCE(data->>'undoRedo', '')) = 'true'
                      AND lower(COALESCE(data->>'detailTableBinding', '')) = 'true'
                      AND CASE
                            WHEN COALESCE(data->>'fieldBindings', '') ~ '^[0-9]+$'
                            THEN (data->>'fieldBindings')::int
                            ELSE 0
                          END >= 6
                      AND NOT is_deleted
                  ), 0) AS InteractionRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.designer-preview'
                      AND lower(COALESCE(data->>'realDataPreview', '')) = 'true'
                      AND lower(COALESCE(data->>'fieldDictionary', '')) = 'true'
                      AND lower(COALESCE(data->>'a4ReceiptLabelPreview', '')) = 'true'
                      AND lower(COALESCE(data->>'dataBoundPreview', '')) = 'true'
                      AND CASE
                            WHEN COALESCE(data->>'boundFields', '') ~ '^[0-9]+$'
                            THEN (data->>'boundFields')::int
                            ELSE 0
                          END >= 6
                      AND CASE
                            WHEN COALESCE(data->>'pageWidthMm', '') ~ '^[0-9]+(\.[0-9]+)?$'
                            THEN (data->>'pageWidthMm')::numeric
                            ELSE 0
                          END BETWEEN 20 AND 300
                      AND CASE
                            WHEN COALESCE(data->>'pageHeightMm', '') ~ '^[0-9]+(\.[0-9]+)?$'
                            THEN (data->>'pageHeightMm')::numeric
                            ELSE 0
                          END BETWEEN 10 AND 300
                      AND NOT is_deleted
                  ), 0) AS PreviewRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.label-calibration'
                      AND lower(COALESCE(data->>'printerProfile', '')) = 'true'
                      AND lower(COALESCE(data->>'offsetsSaved', '')) = 'true'
                      AND CASE
                            WHEN COALESCE(data->>'thermalSizes', '') ~ '^[0-9]+$'
                            THEN (data->>'thermalSizes')::int
                            ELSE 0
                          END >= 3
                      AND CASE
                            WHEN COALESCE(data->>'dpi', '') ~ '^[0-9]+$'
                            THEN (data->>'dpi')::int
                            ELSE 0
                          END IN (203, 300, 600)
                      AND CASE
                            WHEN COALESCE(data->>'pageWidthMm', '') ~ '^[0-9]+(\.[0-9]+)?$'
                            THEN (data->>'pageWidthMm')::numeric
                            ELSE 0
                          END BETWEEN 20 AND 120
                      AND CASE
                            WHEN COALESCE(data->>'pageHeightMm', '') ~ '^[0-9]+(\.[0-9]+)?$'
                            THEN (data->>'pageHeightMm')::numeric
                            ELSE 0
                          END BETWEEN 10 AND 80
                      AND NOT is_deleted
                  ), 0) AS CalibrationRows,
                  COALESCE((
                    SELECT COUNT(*)::int
                    FROM audit_log
                    WHERE company_id = @CompanyId
                      AND event = 'admin.readiness.label-batch-print'
                      AND lower(COALESCE(data->>'printCount', '')) = 'true'
                      AND lower(COALESCE(data->>'batchLabels', '')) = 'true'
                      AND lower(COALESCE(data->>'thermalPrinter', '')) = 'true'
                      AND CASE
                            WHEN COALESCE(data->>'labelCount', '') ~ '^[0-9]+$'
                            THEN (data->>'labelCount')::int
                            ELSE 0
                          END BETWEEN 1 AND 999
                      AND CASE
                            WHEN COALESCE(data->>'copies', '') ~ '^[0-9]+$'
                            THEN (data->>'copies')::int
                            ELSE 0
                          END BETWEEN 1 AND 999
                      AND NOT is_deleted
                  ), 0) AS BatchPrintRows,
                  NULLIF(GREATEST(
                      COALESCE((
                        SELECT MAX(updated_at)
                        FROM print_template
                        WHERE NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)
                      ), '-infinity'::timestamptz),
                      COALESCE((
                        SELECT MAX(updated_at)
                        FROM app_setting
                        WHERE company_id = @CompanyId AND key = @LabelPrintKey AND NOT is_deleted
                      ), '-infinity'::timestamptz),
                      COALESCE((
                        SELECT MAX(updated_at)
                        FROM label_cost_cipher
                        WHERE company_id = @CompanyId AND NOT is_deleted
                      ), '-infinity'::timestamptz),
                      COALESCE((
                        SELECT MAX(at)
                        FROM audit_log
                        WHERE company_id = @CompanyId
                          AND event IN (
                            'admin.readiness.designer-interaction',
                            'admin.readiness.designer-preview',
                            'admin.readiness.label-calibration',
                            'admin.readiness.label-batch-print')
                          AND NOT is_deleted
                      ), '-infinity'::timestamptz)
                    ), '-infinity'::timestamptz) AS LastEvidenceAt
                """,
                new { CompanyId = companyId, LabelPrintKey = "labels.printing" },
                cancellationToken: ct));

        // Keeping the grading apart from the query lets the verdict rules run on any
        // TemplateDesignerGateRow, not only one read from the database.
        return TemplateDesignerVerdict(row);
    }

    /// <summary>
    /// Applies ten checks to the counts in a fixed order. The first two decide RED, and the other
    /// eight can only push the result down to AMBER.
    /// </summary>
    internal static ProjectReadinessItemDto TemplateDesignerVerdict(TemplateDesignerGateRow totals)
    {
        // Labels are appended in check order, so the notes always list gaps in that same sequence.
        var missing = new List<string>();
        if (totals.DefaultDocumentTemplates <= 0)
            missing.Add("default SI document template");
        if (totals.DefaultLabelTemplates <= 0)
            missing.Add("default ITEM label template");
        // Thermal templates are a subset of the default label templates. If this count is
        // positive, DefaultLabelTemplates is positive too.
        if (totals.ThermalLabelTemplates <= 0)
            missing.Add("thermal label page size");
        // One labels.printing setting must pass all three tests at once: mode THERMAL or A4,
        // askCountBeforePrint true, and defaultCopies between 1 and 999.
        if (totals.LabelPrintSettingsRows <= 0)
            missing.Add("label print settings with count prompt");
        if (totals.ProtectedCipherRows <= 0)
            missing.Add("protected secret-cost cipher");
        if (totals.SecretCostPrintRows <= 0)
            missing.Add("secret cost print binding");
        // Needs one designer-interaction event with all five control flags true and a
        // fieldBindings value of at least 6.
        if (totals.InteractionRows <= 0)
            missing.Add("drag/drop resize guides undo/redo evidence");
        if (totals.PreviewRows <= 0)
            missing.Add("real-data preview and field dictionary evidence");
        // Calibration evidence needs at least three thermal sizes, a listed DPI, and page
        // dimensions inside the same thermal range used for templates.
        if (totals.CalibrationRows <= 0)
            missing.Add("printer calibration across thermal sizes");
        // Needs a batch print event with labelCount and copies both between 1 and 999, so a value
        // of 0 or 1000 fails.
        if (totals.BatchPrintRows <= 0)
            missing.Add("batch label print-count evidence");

        // This is the same timestamp as in the installer gate. It comes back as NULL when no
        // template, setting, cipher or designer audit row exists.
        var at = ToOffset(totals.LastEvidenceAt);
        // Without a default SI document template or a default ITEM label template the result is
        // RED. For example, document templates 1 with label templates 0 gives RED even when every
        // other check passes.
        if (totals.DefaultDocumentTemplates <= 0 || totals.DefaultLabelTemplates <= 0)
        {
            return TemplateDesignerGate(
                "RED",
                $"Derived from designer/print evidence: missing {string.Join(", ", missing)}.",
                "Create and set default invoice and item-label templates before pilot print QA.",
                updatedAt: at);
        }
        // Both default templates exist here, so any remaining gap, such as missing calibration
        // evidence, gives AMBER and names each gap in the next action.
        if (missing.Count > 0)
        {
            return TemplateDesignerGate(
                "AMBER",
                $"Derived from designer/print evidence: default templates exist, but missing {string.Join(", ", missing)}.",
                $"Complete designer and thermal-label QA: {string.Join(", ", missing)}.",
                updatedAt: at);
        }

        // Only the GREEN branch sets verifiedAt, and that requires all ten counts to be positive.
        return TemplateDesignerGate(
            "GREEN",
            "Derived from designer/print evidence: default SI and ITEM templates, thermal label media, label count settings, protected secret-cost binding, interaction controls, preview, calibration and batch print evidence are present.",
            "Keep designer, calibration and thermal label evidence current before each pilot release candidate.",
            verifiedAt: at,
            updatedAt: at);
    }

    /// <summary>
    /// Builds the designer item with its own gap key, section, route and acceptance text. Apart
    /// from those it matches InstallerReleaseGate, with an empty owner and timestamps left null
    /// unless supplied.
    /// </summary>
    private static ProjectReadinessItemDto TemplateDesignerGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt = null,
        DateTimeOffset? updatedAt = null)
        => new(
            GapTemplateDesignerQaKey,
            "7. Templates/barcode designer",
            "Designers",
            "QA",
            "Designer production controls",
            "/designers/labels",
            "UI",
            status,
            2,
            Acceptance: "Resize handles, guides, undo/redo, real-data preview, printer calibration, page sizes, print count and protected secret cost code work across A4, receipt and thermal labels.",
            NextAction: nextAction,
            Owner: "",
            Notes: notes,
            VerifiedAt: verifiedAt,
            UpdatedAt: updatedAt);
}
