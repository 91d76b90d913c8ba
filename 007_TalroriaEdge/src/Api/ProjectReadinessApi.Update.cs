/*
 * Two admin-only readiness endpoints live here, plus the upsert and validation helpers used by the
 * second. RecordInstallerReleaseAsync accepts an installer release checklist and rejects it unless
 * every flag is true and the install time is in range. It then writes six audit entries, each
 * grouping related flags with the same machine name, evidence id and evidence file list.
 * UpdateAsync validates a readiness item and refuses GREEN for derived item keys until the
 * matching evidence gate, computed from the database for the caller's company, also reports GREEN.
 * It then upserts the row through UpsertAsync on one shared connection and audits the stored
 * values.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Checks run in a fixed order and return on the first failure, so a request with several false
    /// flags reports only the earliest one. Nothing is written to the readiness table; the only
    /// effect is the audit trail.
    /// </summary>
    public static async Task<IResult> RecordInstallerReleaseAsync(
        InstallerReleaseEvidenceRequest req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        // FeatureGate yields null when the caller holds Feature.Admin and is returned unchanged
        // otherwise. Because it runs before the null-body check, a caller without admin gets the
        // gate result even when no body is sent.
        var guard = ApiErrors.FeatureGate(ent, Feature.Admin);
        if (guard is not null) return guard;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (!req.InstallerCompiled) return ApiErrors.Validation("installerCompiled must be true.");
        if (!req.EdgeBundle) return ApiErrors.Validation("edgeBundle must be true.");
        if (!req.ShellBundle) return ApiErrors.Validation("shellBundle must be true.");
        if (!req.WebBundle) return ApiErrors.Validation("webBundle must be true.");
        if (!req.ScriptsPresent) return ApiErrors.Validation("scriptsPresent must be true.");
        if (!req.WebView2Bootstrapper) return ApiErrors.Validation("webView2Bootstrapper must be true.");
        if (!req.PrivatePostgresPayload) return ApiErrors.Validation("privatePostgresPayload must be true.");
        if (!req.CleanMachine) return ApiErrors.Validation("cleanMachine must be true.");
        if (!req.Installed) return ApiErrors.Validation("installed must be true.");
        if (!req.FirstRunSetup) return ApiErrors.Validation("firstRunSetup must be true.");
        // The range is exclusive at zero and inclusive at six: 0 and negative values fail, 6
        // passes and 7 fails.
        if (req.InstallMinutes <= 0 || req.InstallMinutes > 6) return ApiErrors.Validation("installMinutes must be greater than 0 and no more than 6.");
        if (!req.EdgeService) return ApiErrors.Validation("edgeService must be true.");
        if (!req.PostgresService) return ApiErrors.Validation("postgresService must be true.");
        if (!req.FirewallRule) return ApiErrors.Validation("firewallRule must be true.");
        if (!req.DesktopShortcut) return ApiErrors.Validation("desktopShortcut must be true.");
        if (!req.LanUrl) return ApiErrors.Validation("lanUrl must be true.");
        if (!req.QrUrl) return ApiErrors.Validation("qrUrl must be true.");
        if (!req.PhoneBrowserReachable) return ApiErrors.Validation("phoneBrowserReachable must be true.");
        if (!req.BackupBeforeUpgrade) return ApiErrors.Validation("backupBeforeUpgrade must be true.");
        if (!req.UpgradeSmoke) return ApiErrors.Validation("upgradeSmoke must be true.");
        if (!req.RollbackSmoke) return ApiErrors.Validation("rollbackSmoke must be true.");
        if (!req.RestartRecovery) return ApiErrors.Validation("restartRecovery must be true.");
        if (!req.UninstallClean) return ApiErrors.Validation("uninstallClean must be true.");
        if (!req.ServiceRemoved) return ApiErrors.Validation("serviceRemoved must be true.");
        if (!req.FirewallRemoved) return ApiErrors.Validation("firewallRemoved must be true.");
        if (!req.ClientInstallerCompiled) return ApiErrors.Validation("clientInstallerCompiled must be true.");
        if (!req.ClientCleanMachine) return ApiErrors.Validation("clientCleanMachine must be true.");
        if (!req.ClientConfiguredServer) return ApiErrors.Validation("clientConfiguredServer must be true.");
        if (!req.ClientHealth) return ApiErrors.Validation("clientHealth must be true.");
        if (!req.ClientVersionMatch) return ApiErrors.Validation("clientVersionMatch must be true.");
        if (!req.ClientShellLaunch) return ApiErrors.Validation("clientShellLaunch must be true.");
        if (!req.ClientLogin) return ApiErrors.Validation("clientLogin must be true.");
        if (!req.ClientDevTools) return ApiErrors.Validation("clientDevTools must be true.");
        if (!req.ClientUninstallClean) return ApiErrors.Validation("clientUninstallClean must be true.");

        // A null list becomes empty, and each entry goes through Trim with a limit of 220. Entries
        // that come back empty are dropped, and case-insensitive duplicates are removed, keeping
        // the first spelling. Only then are the first 20 kept, so 25 entries holding 5 duplicates
        // still yield 20 distinct files. For example, ["a.png", "A.PNG", "", "b.log"] becomes
        // ["a.png", "b.log"] when Trim leaves those values as they are.
        var evidenceFiles = (req.EvidenceFiles ?? Array.Empty<string>())
            .Select(f => Trim(f, 220))
            .Where(f => f.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
        // Both values pass through Trim with a limit of 80. They are computed once and repeated in
        // every audit entry below, so the six entries can be correlated.
        var machineName = Trim(req.MachineName, 80);
        var evidenceId = Trim(req.EvidenceId, 80);

        // Flags are written as literal true because the checks above have already proven them. The
        // six writes are awaited one after another, so an exception from one stops the later ones
        // while earlier entries stay as the writer left them.
        await audit.WriteAsync("admin.readiness.installer-assets", "installer", null, new
        {
            installerCompiled = true,
            edgeBundle = true,
            shellBundle = true,
            webBundle = true,
            scriptsPresent = true,
            webView2Bootstrapper = true,
            privatePostgresPayload = true,
            machineName,
            evidenceId,
            evidenceFiles,
        }, ct);

        // Install minutes is the only request value in the audit besides the machine name,
        // evidence id and file list.
        await audit.WriteAsync("admin.readiness.clean-install", "installer", null, new
        {
            cleanMachine = true,
            installed = true,
            firstRunSetup = true,
            installMinutes = req.InstallMinutes,
            machineName,
            evidenceId,
            evidenceFiles,
        }, ct);

        // Groups the service, firewall, shortcut and LAN/QR/phone reachability checks under one
        // event.
        await audit.WriteAsync("admin.readiness.lan-service", "installer", null, new
        {
            edgeService = true,
            postgresService = true,
            firewallRule = true,
            desktopShortcut = true,
            lanUrl = true,
            qrUrl = true,
            phoneBrowserReachable = true,
            machineName,
            evidenceId,
            evidenceFiles,
        }, ct);

        // Groups the backup, upgrade, rollback and restart recovery checks under one event.
        await audit.WriteAsync("admin.readiness.upgrade-rollback", "installer", null, new
        {
            backupBeforeUpgrade = true,
            upgradeSmoke = true,
            rollbackSmoke = true,
            restartRecovery = true,
            machineName,
            evidenceId,
            evidenceFiles,
        }, ct);

        // Groups the server-side uninstall cleanup checks; the client uninstall flag is recorded
        // with the client entry below.
        await audit.WriteAsync("admin.readiness.uninstall", "installer", null, new
        {
            uninstallClean = true,
            serviceRemoved = true,
            firewallRemoved = true,
            machineName,
            evidenceId,
            evidenceFiles,
        }, ct);

        // All nine client-machine flags share this single event, separate from the server
        // installer events above.
        await audit.WriteAsync("admin.readiness.client-install", "installer", null, new
        {
            clientInstallerCompiled = true,
            clientCleanMachine = true,
            clientConfiguredServer = true,
            clientHealth = true,
            clientVersionMatch = true,
            clientShellLaunch = true,
            clientLogin = true,
            clientDevTools = true,
            clientUninstallClean = true,
            machineName,
            evidenceId,
            evidenceFiles,
        }, ct);

        // Ok is returned only after all six audit writes have completed without throwing.
        return Results.Ok(new OkDto(true));
    }

    /// <summary>
    /// The order is admin gate, item key, body, field validation, derived-evidence gates, upsert
    /// and audit. Any early return happens before the row is touched.
    /// </summary>
    public static async Task<IResult> UpdateAsync(
        string itemKey,
        ProjectReadinessUpdateRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IAuditWriter audit,
        CancellationToken ct)
    {
        var guard = ApiErrors.FeatureGate(ent, Feature.Admin);
        if (guard is not null) return guard;

        // The normalized key is used for every later comparison, for the upsert and for the audit.
        // A key that normalizes to empty is rejected.
        itemKey = Normalize(itemKey);
        if (itemKey.Length == 0) return ApiErrors.Validation("itemKey is required.");
        if (req is null) return ApiErrors.Validation("body is required.");

        // Validate returns the first failing rule's message, or null when the body passes every
        // rule.
        var validation = Validate(req);
        if (validation is not null) return ApiErrors.Validation(validation);

        // The company id scopes every gate query and the upserted row. The user id is stored as
        // updated_by and, when verification applies, as verified_by.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // One connection serves every gate query and the upsert. await using disposes it on every
        // return path, including the validation returns below.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Each guard block below follows this pattern. It applies only when the key matches its
        // constant case-insensitively and the requested status normalizes to GREEN, so AMBER or
        // RED for a derived key goes straight to the upsert. The gate status is compared
        // ordinally, so only an exact "GREEN" from the gate lets the request through.
        if (string.Equals(itemKey, PilotItemsKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await ItemsGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-items is derived from item master evidence and cannot be marked GREEN until stock items have classification, UOM, barcode, tax and price/cost evidence.");
            }
        }

        // The purchase gate is evaluated fresh against the current company's data on each GREEN
        // request.
        if (string.Equals(itemKey, PilotPurchaseKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await PurchaseGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-purchase is derived from PO/GRN/PI posting evidence and cannot be marked GREEN until purchase chain, stock, GL, VAT and barcode-label print evidence exists.");
            }
        }

        // Same pattern for the sales/POS item, backed by SalesPosGateAsync.
        if (string.Equals(itemKey, PilotSalesPosKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await SalesPosGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-sales-pos is derived from SI/POS/SR posting evidence and cannot be marked GREEN until invoice, split tenders, POS return/refund, manager approval, stock, GL and VAT evidence exists.");
            }
        }

        // Same pattern for backup and security, backed by BackupSecurityGateAsync.
        if (string.Equals(itemKey, PilotBackupSecurityKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await BackupSecurityGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-backup-security is derived from backup and security evidence and cannot be marked GREEN until one backup has restore-verified and RBAC/RLS/FLS/audit evidence exists.");
            }
        }

        // The key constant is PilotBackupTransferKey, but the gate used is
        // BackupRestoreProofGateAsync, and the message names pilot-backup-restore-proof.
        if (string.Equals(itemKey, PilotBackupTransferKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await BackupRestoreProofGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-backup-restore-proof is derived from ERP-07 Machine A to Machine B restore evidence and cannot be marked GREEN until cross-machine live restore with TB/P&L/stock match is recorded.");
            }
        }

        // Same pattern for day end, backed by DayEndGateAsync.
        if (string.Equals(itemKey, PilotDayEndKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await DayEndGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-day-end is derived from POS day-close evidence and cannot be marked GREEN until a locked day close proves sales, denominations, cash arithmetic and DBS sharing evidence.");
            }
        }

        // Same pattern for reports and print, backed by ReportsPrintGateAsync.
        if (string.Equals(itemKey, PilotReportsPrintKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await ReportsPrintGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-reports-print is derived from report/export and print/template evidence and cannot be marked GREEN until report, export, document-template and label-template evidence exists.");
            }
        }

        if (string.Equals(itemKey, PilotSliceEvidenceKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            // This item has no dedicated gate. Its status is taken from the row with this key in
            // the full DerivedReadinessAsync result. Single throws InvalidOperationException if
            // that result holds no such row or more than one.
            var derivedRoot = (await DerivedReadinessAsync(conn, companyId, ct)).Single(r => string.Equals(r.ItemKey, PilotSliceEvidenceKey, StringComparison.OrdinalIgnoreCase));
            if (!string.Equals(derivedRoot.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-slice-evidence is derived from the controlled pilot prerequisites and cannot be marked GREEN until Items, Purchase, Sales/POS, Day End, Reports/Print, route/browser smoke, live API smoke and Backup/Security are all GREEN.");
            }
        }

        // Same pattern for the live API smoke item, backed by PilotApiSmokeGateAsync.
        if (string.Equals(itemKey, PilotApiSmokeKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await PilotApiSmokeGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("pilot-api-smoke is derived from live pilot API evidence and cannot be marked GREEN until the live Items -> Purchase -> Sales/POS -> Receipt/Payment -> Day End -> Reports -> Backup journey passes.");
            }
        }

        // Same pattern for offline sync, backed by OfflineSyncGateAsync.
        if (string.Equals(itemKey, CrossOfflineSyncKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await OfflineSyncGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("cross-offline-sync is derived from sync device, outbox and conflict evidence and cannot be marked GREEN until checkpoint, idempotency, retry and conflict-resolution evidence exists with no open conflicts.");
            }
        }

        // Same pattern for cache performance, backed by CachePerformanceGateAsync.
        if (string.Equals(itemKey, CrossCachePerformanceKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await CachePerformanceGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("cross-cache-performance is derived from lookup-index, benchmark and cache-policy evidence and cannot be marked GREEN until 10k lookup budget and stale-money/report cache safeguards are proven.");
            }
        }

        // Same pattern for reference integrity, backed by ReferenceIntegrityGateAsync.
        if (string.Equals(itemKey, CrossReferenceIntegrityKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await ReferenceIntegrityGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("cross-reference-integrity is derived from FK/schema, same-company reference and posted document evidence and cannot be marked GREEN until sales/purchase documents and ledgers prove master references are stored as UUID IDs, not display text.");
            }
        }

        // Same pattern for the installer release gap item. Its gate reads the evidence that
        // RecordInstallerReleaseAsync above records.
        if (string.Equals(itemKey, GapInstallerReleaseQaKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await InstallerReleaseGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("gap-installer-release-qa is derived from installer release evidence and cannot be marked GREEN until asset smoke, clean install, LAN/service, upgrade/rollback and uninstall evidence exists.");
            }
        }

        // Same pattern for the template designer gap item, backed by TemplateDesignerGateAsync.
        if (string.Equals(itemKey, GapTemplateDesignerQaKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await TemplateDesignerGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("gap-template-designer-qa is derived from designer and thermal label evidence and cannot be marked GREEN until document template, thermal label template, designer interaction, preview, calibration, print count and protected secret-cost evidence exists.");
            }
        }

        // Same pattern for e-invoice production, backed by EInvoiceProductionGateAsync.
        if (string.Equals(itemKey, GapEInvoiceProductionKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await EInvoiceProductionGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("gap-einvoice-production is derived from UAE e-invoicing evidence and cannot be marked GREEN until transmit-ready settings, PINT-AE invoice/credit-note XML, ASP accept/reject artifacts, inbound supplier PI matching and immutable archive evidence exist.");
            }
        }

        // Same pattern for route smoke automation, the last derived key checked before the write.
        if (string.Equals(itemKey, GapRouteSmokeAutomationKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Normalize(req.Status), "GREEN", StringComparison.OrdinalIgnoreCase))
        {
            var gate = await RouteSmokeAutomationGateAsync(conn, companyId, ct);
            if (!string.Equals(gate.Status, "GREEN", StringComparison.Ordinal))
            {
                return ApiErrors.Validation("gap-route-smoke-automation is derived from route, workflow, report and browser/API smoke evidence and cannot be marked GREEN until nav route coverage, pilot workflow contracts, report catalog backing and critical visual/API smoke evidence exists.");
            }
        }

        // This line is reached only after every applicable gate has passed. A null transaction
        // makes the upsert a standalone statement, and req.Verify controls the verification stamp
        // for non-GREEN statuses.
        var item = await UpsertAsync(conn, null, companyId, userId, itemKey, req, req.Verify, ct);

        // The audit uses values from the returned row rather than the request, so it records the
        // trimmed and upper-cased text that was actually stored.
        await audit.WriteAsync("admin.readiness.update", "project_readiness_item", null, new
        {
            itemKey,
            status = item.Status,
            owner = item.Owner,
            notes = item.Notes,
            nextAction = item.NextAction,
        }, ct);

        // Returns the stored row mapped by UpsertAsync, including the verified_at and updated_at
        // values from the database.
        return Results.Ok(item);
    }

    /// <summary>
    /// Inserts or updates one row keyed by (company_id, item_key) and returns it as a DTO. The
    /// optional transaction lets a caller enlist the statement in its own unit of work, and the
    /// caller in this code passes null.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> UpsertAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        Guid userId,
        string itemKey,
        ProjectReadinessUpdateRequest req,
        bool verify,
        CancellationToken ct)
    {
        // Status and layer are upper-cased here, so the SQL comparison with 'GREEN' matches input
        // such as "green" that Validate accepted after Normalize.
        var status = Normalize(req.Status).ToUpperInvariant();
        var layer = Normalize(req.Layer).ToUpperInvariant();
        // The interpolated fragment is one of two fixed SQL literals; every request value travels
        // as a Dapper parameter. It sets verified_at on the insert path only, to now() when
        // verifying or GREEN and NULL otherwise.
        var verifiedSql = verify || status == "GREEN" ? "now()" : "NULL";
        // On conflict, the update path treats verified_at differently from the insert path. GREEN
        // keeps an existing timestamp through COALESCE, Verify without GREEN stamps now(), and
        // anything else clears it. For example, an item verified at T1 and saved GREEN again keeps
        // T1, while saving it AMBER without Verify sets both verified_at and verified_by to NULL.
        // is_deleted is forced false, so saving a soft-deleted key brings it back.
        var row = await conn.QuerySingleAsync<ProjectReadinessRow>(new CommandDefinition($@"INSERT INTO project_readiness_item (
  company_id, item_key, lane, module, section, label, route, layer, status,
  priority, acceptance, next_action, owner, notes, verified_at, verified_by, updated_by)
VALUES (
  @CompanyId, @ItemKey, @Lane, @Module, @Section, @Label, @Route, @Layer, @Status,
  @Priority, @Acceptance, @NextAction, @Owner, @Notes, {verifiedSql}, @VerifiedBy, @UserId)
ON CONFLICT (company_id, item_key) DO UPDATE
SET lane        = EXCLUDED.lane,
    module      = EXCLUDED.module,
    section     = EXCLUDED.section,
    label       = EXCLUDED.label,
    route       = EXCLUDED.route,
    layer       = EXCLUDED.layer,
    status      = EXCLUDED.status,
    priority    = EXCLUDED.priority,
    acceptance  = EXCLUDED.acceptance,
    next_action = EXCLUDED.next_action,
    owner       = EXCLUDED.owner,
    notes       = EXCLUDED.notes,
    verified_at = CASE
        WHEN EXCLUDED.status = 'GREEN' THEN COALESCE(project_readiness_item.verified_at, now())
        WHEN @Verify THEN now()
        ELSE NULL
    END,
    verified_by = CASE
        WHEN EXCLUDED.status = 'GREEN' OR @Verify THEN @UserId
        ELSE NULL
    END,
    updated_by  = EXCLUDED.updated_by,
    is_deleted  = false
RETURNING item_key AS ItemKey, lane AS Lane, module AS Module, section AS Section,
          label AS Label, route AS Route, layer AS Layer, status AS Status,
          priority AS Priority, acceptance AS Acceptance, next_action AS NextAction,
          owner AS Owner, notes AS Notes, verified_at AS VerifiedAt, updated_at AS UpdatedAt",
            new
            {
                CompanyId = companyId,
                ItemKey = itemKey,
                Lane = Trim(req.Lane, 80),
                Module = Trim(req.Module, 80),
                Section = Trim(req.Section, 80),
                Label = Trim(req.Label, 120),
                Route = Trim(req.Route, 160),
                Layer = layer,
                Status = status,
                Priority = req.Priority,
                Acceptance = Trim(req.Acceptance, 600),
                NextAction = Trim(req.NextAction, 600),
                Owner = Trim(req.Owner, 80),
                Notes = Trim(req.Notes, 1200),
                Verify = verify,
                VerifiedBy = verify || status == "GREEN" ? (Guid?)userId : null,
                UserId = userId,
            },
            transaction: tx,
            cancellationToken: ct));

        // ToDto maps the returned row, whose column aliases match ProjectReadinessRow's property
        // names for Dapper.
        return ToDto(row);
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when every rule passes; UpdateAsync wraps
    /// that message in a validation error.
    /// </summary>
    private static string? Validate(ProjectReadinessUpdateRequest req)
    {
        // Whitespace-only lane or label values count as missing.
        if (string.IsNullOrWhiteSpace(req.Lane)) return "lane is required.";
        if (string.IsNullOrWhiteSpace(req.Label)) return "label is required.";
        // Status and layer are checked after Normalize against the Statuses and Layers sets, and
        // UpsertAsync upper-cases them before storage.
        if (!Statuses.Contains(Normalize(req.Status))) return "status must be GREEN, AMBER or RED.";
        if (!Layers.Contains(Normalize(req.Layer))) return "layer must be UI, BACKEND, DB, TEST, DEPLOYMENT, COMPLIANCE or REPORTING.";
        // Both bounds are inclusive: 1 and 5 pass, while 0 and 6 fail.
        if (req.Priority is < 1 or > 5) return "priority must be between 1 and 5.";
        // These limits equal the Trim limits UpsertAsync applies to the same fields. Lane, module,
        // section, label and owner have no length rule here and rely only on Trim's limits there.
        // Lengths are measured on the raw text before Trim.
        if ((req.Route ?? "").Length > 160) return "route can contain at most 160 characters.";
        if ((req.Acceptance ?? "").Length > 600) return "acceptance can contain at most 600 characters.";
        if ((req.NextAction ?? "").Length > 600) return "nextAction can contain at most 600 characters.";
        if ((req.Notes ?? "").Length > 1200) return "notes can contain at most 1200 characters.";
        return null;
    }
}
