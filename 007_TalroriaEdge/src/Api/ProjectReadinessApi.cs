/*
 * Exposes admin endpoints for a per-company readiness checklist and for recording release
 * smoke-test evidence. Listing reads the company's live project_readiness_item rows, maps each
 * with ToDto, then passes the whole array through ApplyDerivedGatesAsync before returning it. Sync
 * validates and upserts a batch of rows inside one transaction, audits the batch size and then
 * answers with a fresh listing. The Record* handlers shown here touch no table directly: they
 * check the request against fixed minimums and flags, then write an audit entry and return
 * OkDto(true). Every handler shown runs the Admin feature gate before any other work.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Readiness item keys, grouped by prefix into pilot, cross and gap items.
    /// </summary>
    private const string PilotSliceEvidenceKey = "pilot-slice-evidence";
    private const string PilotItemsKey = "pilot-items";
    private const string PilotPurchaseKey = "pilot-purchase";
    private const string PilotSalesPosKey = "pilot-sales-pos";
    private const string PilotDayEndKey = "pilot-day-end";
    private const string PilotReportsPrintKey = "pilot-reports-print";
    private const string PilotApiSmokeKey = "pilot-api-smoke";
    private const string PilotBackupSecurityKey = "pilot-backup-security";
    private const string PilotBackupTransferKey = "pilot-backup-restore-proof";
    private const string CrossCachePerformanceKey = "cross-cache-performance";
    private const string CrossOfflineSyncKey = "cross-offline-sync";
    private const string CrossReferenceIntegrityKey = "cross-reference-integrity";
    private const string GapInstallerReleaseQaKey = "gap-installer-release-qa";
    private const string GapTemplateDesignerQaKey = "gap-template-designer-qa";
    private const string GapEInvoiceProductionKey = "gap-einvoice-production";
    private const string GapRouteSmokeAutomationKey = "gap-route-smoke-automation";
    private const string GapRemoteBrowserAccessKey = "gap-remote-browser-access";
    /// <summary>
    /// Shared minimums: the route-smoke handler checks criticalRoutes and pilotRoutes against
    /// these, and the browser-api-smoke handler checks its render, form and text counts against
    /// them too. Raising either value tightens both endpoints at once.
    /// </summary>
    private const int CriticalBrowserRouteCount = 18;
    private const int PilotBrowserRouteCount = 13;

    /// <summary>
    /// Registers every readiness path relative to whatever route builder or group is passed in. The
    /// PUT takes the item key from the path, while the fixed POST paths sit beside it under the
    /// same prefix.
    /// </summary>
    public static void MapTalroriaProjectReadiness(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder api)
    {
        // Read-only listing. Sync also reuses the same handler to build its response.
        api.MapGet("admin/readiness", ListAsync);
        api.MapPost("admin/readiness/sync", SyncAsync);
        api.MapPost("admin/readiness/route-smoke", RecordRouteSmokeAsync);
        api.MapPost("admin/readiness/workflow-smoke", RecordWorkflowSmokeAsync);
        api.MapPost("admin/readiness/report-catalog-smoke", RecordReportCatalogSmokeAsync);
        api.MapPost("admin/readiness/browser-api-smoke", RecordBrowserApiSmokeAsync);
        api.MapPost("admin/readiness/web-gateway-smoke", RecordWebGatewaySmokeAsync);
        api.MapPost("admin/readiness/pilot-api-smoke", RecordPilotApiSmokeAsync);
        api.MapPost("admin/readiness/backup-restore-proof", RecordBackupRestoreProofAsync);
        api.MapPost("admin/readiness/installer-release", RecordInstallerReleaseAsync);
        api.MapPut("admin/readiness/{itemKey}", UpdateAsync);
    }

    /// <summary>
    /// Handler dependencies are supplied by minimal-API parameter binding. The company id comes
    /// from the request scope, so one company never sees another company's rows.
    /// </summary>
    public static async Task<IResult> ListAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // FeatureGate yields a result only when access is refused. The property pattern binds that
        // result and returns it before the scope or database is touched.
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Soft-deleted rows are excluded. Ordering by priority first keeps the most urgent items
        // at the top, with lane, module, section and label as stable tie-breakers.
        const string sql = """
            SELECT item_key AS ItemKey, lane AS Lane, module AS Module, section AS Section,
                   label AS Label, route AS Route, layer AS Layer, status AS Status,
                   priority AS Priority, acceptance AS Acceptance, next_action AS NextAction,
                   owner AS Owner, notes AS Notes, verified_at AS VerifiedAt, updated_at AS UpdatedAt
            FROM project_readiness_item
            WHERE company_id = @CompanyId AND NOT is_deleted
            ORDER BY priority, lane, module, section, label
            """;
        // Column aliases match ProjectReadinessRow property names, which is how Dapper maps each
        // column.
        var rows = await conn.QueryAsync<ProjectReadinessRow>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        var items = rows.Select(ToDto).ToArray();
        // Derived gates run after mapping and replace the array, so the response reflects their
        // output rather than the raw stored rows.
        items = await ApplyDerivedGatesAsync(conn, companyId, items, ct);
        return Results.Ok(new ProjectReadinessDto(items));
    }

    /// <summary>
    /// Bulk upsert of checklist rows, wrapped in one transaction so that a batch is applied as a
    /// whole or not at all.
    /// </summary>
    public static async Task<IResult> SyncAsync(
        ProjectReadinessSyncRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;

        // A null body or null Items becomes an empty array and is rejected. Batches must hold 1 to
        // 500 rows, so 501 rows fails before any connection is opened.
        var items = req?.Items ?? [];
        if (items.Length == 0) return ApiErrors.Validation("items must contain at least one readiness row.");
        if (items.Length > 500) return ApiErrors.Validation("items can contain at most 500 readiness rows.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Any validation return inside the loop leaves the transaction uncommitted. Disposing it
        // through await using rolls back upserts already made for earlier rows in the same batch.
        await using var tx = await conn.BeginTransactionAsync(ct);
        foreach (var incoming in items)
        {
            // The key is normalized before the emptiness check, so a key that normalizes to
            // nothing is rejected as missing.
            var key = Normalize(incoming.ItemKey);
            if (key.Length == 0) return ApiErrors.Validation("itemKey is required.");
            // The sync row is copied into the single-item update shape with false as its final
            // argument, and UpsertAsync is also called with verify: false, so syncing never marks
            // an item verified.
            var normalized = new ProjectReadinessUpdateRequest(
                incoming.Lane,
                incoming.Module,
                incoming.Section,
                incoming.Label,
                incoming.Route,
                incoming.Layer,
                incoming.Status,
                incoming.Priority,
                incoming.Acceptance,
                incoming.NextAction,
                incoming.Owner,
                incoming.Notes,
                false);
            var error = Validate(normalized);
            // Errors carry the normalized key as a prefix, for example "pilot-items: ..." for
            // whatever Validate reports, so the caller can tell which row failed.
            if (error is not null) return ApiErrors.Validation($"{key}: {error}");
            await UpsertAsync(conn, tx, companyId, userId, key, normalized, verify: false, ct);
        }
        await tx.CommitAsync(ct);

        // The audit entry is written only after the commit and records only the row count. If the
        // audit write throws, the rows stay committed.
        await audit.WriteAsync("admin.readiness.sync", "project_readiness_item", data: new { items = items.Length }, ct: ct);
        // Reusing ListAsync repeats the gate check and opens a fresh connection, so the reply
        // includes derived gates over the committed state.
        return await ListAsync(ent, db, scope, ct);
    }

    public static async Task<IResult> RecordRouteSmokeAsync(
        RouteSmokeEvidenceRequest? req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        // Each check returns on the first failure, so only one message is reported. For example,
        // criticalRoutes of 17 fails against the minimum of 18 even when every other value passes.
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (!req.Passed) return ApiErrors.Validation("passed must be true.");
        if (req.NavRoutes < 100) return ApiErrors.Validation("navRoutes must be at least 100.");
        if (req.ReadinessRoutes < 100) return ApiErrors.Validation("readinessRoutes must be at least 100.");
        if (req.CriticalRoutes < CriticalBrowserRouteCount) return ApiErrors.Validation($"criticalRoutes must be at least {CriticalBrowserRouteCount}.");
        if (req.PilotRoutes < PilotBrowserRouteCount) return ApiErrors.Validation($"pilotRoutes must be at least {PilotBrowserRouteCount}.");
        if (req.ExplicitAppRoutes < 120) return ApiErrors.Validation("explicitAppRoutes must be at least 120.");

        // Evidence goes only to the audit log under the release_smoke entity. Nothing is written
        // to project_readiness_item here.
        await audit.WriteAsync("admin.readiness.route-smoke", "release_smoke", data: new
        {
            req.Passed,
            req.NavRoutes,
            req.ReadinessRoutes,
            req.CriticalRoutes,
            req.PilotRoutes,
            req.ExplicitAppRoutes
        }, ct: ct);
        return Results.Ok(new OkDto(true));
    }

    public static async Task<IResult> RecordWorkflowSmokeAsync(
        WorkflowSmokeEvidenceRequest? req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        // The same gate, null-body and passed-flag checks as route smoke, followed by fixed
        // minimums of 7 workflow contracts, 120 explicit routes and 200 edge endpoints.
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (!req.Passed) return ApiErrors.Validation("passed must be true.");
        if (req.WorkflowContracts < 7) return ApiErrors.Validation("workflowContracts must be at least 7.");
        if (req.ExplicitRoutes < 120) return ApiErrors.Validation("explicitRoutes must be at least 120.");
        if (req.EdgeEndpoints < 200) return ApiErrors.Validation("edgeEndpoints must be at least 200.");

        await audit.WriteAsync("admin.readiness.workflow-smoke", "release_smoke", data: new
        {
            req.Passed,
            req.WorkflowContracts,
            req.ExplicitRoutes,
            req.EdgeEndpoints
        }, ct: ct);
        return Results.Ok(new OkDto(true));
    }

    public static async Task<IResult> RecordReportCatalogSmokeAsync(
        ReportCatalogSmokeEvidenceRequest? req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (!req.Passed) return ApiErrors.Validation("passed must be true.");
        if (req.Reports < 200) return ApiErrors.Validation("reports must be at least 200.");
        if (req.EndpointBacked < 200) return ApiErrors.Validation("endpointBacked must be at least 200.");
        // Pending must be exactly zero, so negative values are rejected as well as positive ones.
        if (req.Pending != 0) return ApiErrors.Validation("pending must be 0.");

        await audit.WriteAsync("admin.readiness.report-catalog-smoke", "release_smoke", data: new
        {
            req.Passed,
            req.Reports,
            req.EndpointBacked,
            req.Pending
        }, ct: ct);
        return Results.Ok(new OkDto(true));
    }

    public static async Task<IResult> RecordBrowserApiSmokeAsync(
        BrowserApiSmokeEvidenceRequest? req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;
        if (req is null) return ApiErrors.Validation("body is required.");
        // Every boolean render and health flag must be true, and the counts use the shared route
        // minimums, so a run covering 12 pilot forms fails.
        if (!req.LoginRender) return ApiErrors.Validation("loginRender must be true.");
        if (!req.DashboardRender) return ApiErrors.Validation("dashboardRender must be true.");
        if (req.CriticalRoutesRender < CriticalBrowserRouteCount) return ApiErrors.Validation($"criticalRoutesRender must be at least {CriticalBrowserRouteCount}.");
        if (req.PilotFormsOpen < PilotBrowserRouteCount) return ApiErrors.Validation($"pilotFormsOpen must be at least {PilotBrowserRouteCount}.");
        if (req.PilotTextChecks < PilotBrowserRouteCount) return ApiErrors.Validation($"pilotTextChecks must be at least {PilotBrowserRouteCount}.");
        if (!req.MobileViewport) return ApiErrors.Validation("mobileViewport must be true.");
        if (!req.ApiHealth) return ApiErrors.Validation("apiHealth must be true.");

        // Route names are passed through Trim with a limit of 120, and empty results are dropped.
        // Duplicates are then removed case-sensitively, and only the first 40 are kept in input
        // order. For example, ["/a", "/a", "/A"] becomes ["/a", "/A"].
        var routes = (req.Routes ?? [])
            .Select(r => Trim(r, 120))
            .Where(r => r.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(40)
            .ToArray();

        // Free-text fields are length-capped through Trim before auditing, so an oversized body
        // cannot inflate the audit record.
        await audit.WriteAsync("admin.readiness.browser-api-smoke", "release_smoke", data: new
        {
            req.LoginRender,
            req.DashboardRender,
            req.CriticalRoutesRender,
            req.PilotFormsOpen,
            req.PilotTextChecks,
            req.MobileViewport,
            req.ApiHealth,
            Username = Trim(req.Username, 80),
            BaseUrl = Trim(req.BaseUrl, 200),
            Browser = Trim(req.Browser, 80),
            DesktopViewport = Trim(req.DesktopViewport, 40),
            MobileViewportSize = Trim(req.MobileViewportSize, 40),
            Routes = routes
        }, ct: ct);
        return Results.Ok(new OkDto(true));
    }

    public static async Task<IResult> RecordWebGatewaySmokeAsync(
        WebGatewaySmokeEvidenceRequest? req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (!req.Passed) return ApiErrors.Validation("passed must be true.");
        // The range is inclusive, so redirects up to 399 count as a passing gateway response,
        // while 400 and above or anything below 200 are rejected.
        if (req.HttpStatus is < 200 or > 399) return ApiErrors.Validation("httpStatus must be between 200 and 399.");
        if (string.IsNullOrWhiteSpace(req.PlatformBaseUrl)) return ApiErrors.Validation("platformBaseUrl is required.");
        if (string.IsNullOrWhiteSpace(req.LicenceId)) return ApiErrors.Validation("licenceId is required.");
        if (string.IsNullOrWhiteSpace(req.ActivationId)) return ApiErrors.Validation("activationId is required.");
        if (string.IsNullOrWhiteSpace(req.EdgeDeviceId)) return ApiErrors.Validation("edgeDeviceId is required.");
        if (string.IsNullOrWhiteSpace(req.EdgePath)) return ApiErrors.Validation("edgePath is required.");
        // DateTimeOffset.TryParse uses the current culture and gives a value without an offset the
        // local offset. The check against UtcNow compares instants, so an expiry equal to now is
        // rejected.
        if (!DateTimeOffset.TryParse(req.SessionExpiresAt, out var sessionExpiresAt)) return ApiErrors.Validation("sessionExpiresAt must be a valid timestamp.");
        if (sessionExpiresAt <= DateTimeOffset.UtcNow) return ApiErrors.Validation("sessionExpiresAt must be in the future.");

        // Response keys are normalized like browser routes but capped at 20 entries of 80
        // characters.
        var responseKeys = (req.ResponseKeys ?? [])
            .Select(k => Trim(k, 80))
            .Where(k => k.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(20)
            .ToArray();

        // The parsed expiry is stored in the round-trip "O" format rather than the raw input
        // string, which keeps audit timestamps uniform.
        await audit.WriteAsync("admin.readiness.web-gateway-smoke", "release_smoke", data: new
        {
            req.Passed,
            PlatformBaseUrl = Trim(req.PlatformBaseUrl, 200),
            LicenceId = Trim(req.LicenceId, 80),
            ActivationId = Trim(req.ActivationId, 80),
            EdgeDeviceId = Trim(req.EdgeDeviceId, 160),
            EdgePath = Trim(req.EdgePath, 200),
            req.HttpStatus,
            SessionExpiresAt = sessionExpiresAt.ToString("O"),
            ResponseKeys = responseKeys,
            Stamp = Trim(req.Stamp, 80)
        }, ct: ct);
        return Results.Ok(new OkDto(true));
    }

    public static async Task<IResult> RecordPilotApiSmokeAsync(
        PilotApiSmokeEvidenceRequest? req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (!req.Passed) return ApiErrors.Validation("passed must be true.");
        // Zero failed steps and at least 20 passed steps are both required. Each pilot area flag
        // after this must also be true.
        if (req.FailedSteps != 0) return ApiErrors.Validation("failedSteps must be 0.");
        if (req.StepsPassed < 20) return ApiErrors.Validation("stepsPassed must be at least 20.");
        if (!req.Items) return ApiErrors.Validation("items must be true.");
        if (!req.Purchase) return ApiErrors.Validation("purchase must be true.");
        if (!req.SalesPos) return ApiErrors.Validation("salesPos must be true.");
        if (!req.Payments) return ApiErrors.Validation("payments must be true.");
        if (!req.DayEnd) return ApiErrors.Validation("dayEnd must be true.");
        if (!req.Reports) return ApiErrors.Validation("reports must be true.");
        if (!req.Templates) return ApiErrors.Validation("templates must be true.");
        if (!req.BackupRestoreVerified) return ApiErrors.Validation("backupRestoreVerified must be true.");
        if (!req.AuditLog) return ApiErrors.Validation("auditLog must be true.");

        // Step names use the same trim, drop-empty and ordinal-distinct pipeline, keeping up to 80
        // names.
        var stepNames = (req.StepNames ?? [])
            .Select(s => Trim(s, 120))
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(80)
            .ToArray();

        // FailedSteps is written as the constant 0, which matches the only value the earlier check
        // accepts.
        await audit.WriteAsync("admin.readiness.pilot-api-smoke", "release_smoke", data: new
        {
            req.Passed,
            req.StepsPassed,
            FailedSteps = 0,
            req.Items,
            req.Purchase,
            req.SalesPos,
            req.Payments,
            req.DayEnd,
            req.Reports,
            req.Templates,
            req.BackupRestoreVerified,
            req.AuditLog,
            Username = Trim(req.Username, 80),
            BaseUrl = Trim(req.BaseUrl, 200),
            PilotDate = Trim(req.PilotDate, 20),
            Stamp = Trim(req.Stamp, 60),
            StepNames = stepNames
        }, ct: ct);
        return Results.Ok(new OkDto(true));
    }

    public static async Task<IResult> RecordBackupRestoreProofAsync(
        BackupRestoreProofEvidenceRequest? req,
        IEntitlements ent,
        IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Admin) is { } forbidden) return forbidden;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (!req.Passed) return ApiErrors.Validation("passed must be true.");
        if (!req.RestoreTestPassed) return ApiErrors.Validation("restoreTestPassed must be true.");
        if (!req.LiveRestoreCompleted) return ApiErrors.Validation("liveRestoreCompleted must be true.");
        if (!req.TbPlStockMatched) return ApiErrors.Validation("tbPlStockMatched must be true.");
        // The tolerance is inclusive on both sides: a delta of 0.005 or -0.004 passes, while 0.006
        // fails.
        if (req.TrialBalanceDelta < -0.005m || req.TrialBalanceDelta > 0.005m) return ApiErrors.Validation("trialBalanceDelta must be within 0.005.");

        // Machine names are capped at 80 characters before the required and distinctness checks,
        // so those checks see the capped values.
        var sourceMachine = Trim(req.SourceMachine, 80);
        var targetMachine = Trim(req.TargetMachine, 80);
        if (sourceMachine.Length == 0) return ApiErrors.Validation("sourceMachine is required.");
        if (targetMachine.Length == 0) return ApiErrors.Validation("targetMachine is required.");
        // The comparison ignores case, so "HOST-A" and "host-a" count as the same machine and are
        // rejected.
        if (string.Equals(sourceMachine, targetMachine, StringComparison.OrdinalIgnoreCase)) return ApiErrors.Validation("sourceMachine and targetMachine must be different.");
        var backupFileName = Trim(req.BackupFileName, 180);
        if (backupFileName.Length == 0) return ApiErrors.Validation("backupFileName is required.");
        var sha256 = Trim(req.Sha256, 80);
        // The digest must be exactly 64 hexadecimal characters in either case. Any other length
        // after Trim(…, 80) fails, as does any non-hex character.
        if (sha256.Length != 64 || sha256.Any(c => !Uri.IsHexDigit(c))) return ApiErrors.Validation("sha256 must be a 64-character hex digest.");

        // The digest is lowercased for storage, so the same hash submitted in upper or lower case
        // is audited identically. The evidence id and paths are optional and only length-capped.
        await audit.WriteAsync("admin.readiness.backup-restore-proof", "backup_restore", data: new
        {
            req.Passed,
            req.RestoreTestPassed,
            req.LiveRestoreCompleted,
            req.TbPlStockMatched,
            req.TrialBalanceDelta,
            SourceMachine = sourceMachine,
            TargetMachine = targetMachine,
            BackupFileName = backupFileName,
            Sha256 = sha256.ToLowerInvariant(),
            EvidenceId = Trim(req.EvidenceId, 80),
            SourceEvidencePath = Trim(req.SourceEvidencePath, 220),
            TargetEvidencePath = Trim(req.TargetEvidencePath, 220)
        }, ct: ct);
        return Results.Ok(new OkDto(true));
    }
}
