/*
 * Builds a company's project readiness checklist by merging stored checklist rows with gate rows
 * derived from live data. DerivedReadinessAsync reads the stored rows and hands them to
 * ApplyDerivedGatesAsync. That method awaits each gate method in turn on the same connection and
 * replaces any stored row with the same key, or else appends the derived row. The pilot-slice gate
 * is computed last from the merged list, so it judges its prerequisites by their freshly derived
 * statuses. ItemsGateAsync shows the gate pattern: one aggregate query, then RED, AMBER or GREEN
 * picked from the counts.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Returns a new sorted array: for each derived gate, a stored row whose ItemKey matches the
    /// gate's key case-insensitively is overwritten by the derived row, keeping only the stored
    /// owner and a non-blank stored acceptance. Rows without a derived gate pass through unchanged.
    /// </summary>
    private static async Task<ProjectReadinessItemDto[]> ApplyDerivedGatesAsync(
        NpgsqlConnection conn,
        Guid companyId,
        ProjectReadinessItemDto[] rows,
        CancellationToken ct)
    {
        // Works on a list copy so rows can be replaced by index or appended; the caller's array is
        // not changed.
        var list = rows.ToList();

        // Gates are awaited one after another because they all share one NpgsqlConnection, which
        // cannot run overlapping commands.
        var itemsGate = await ItemsGateAsync(conn, companyId, ct);
        // FindIndex returns only the first case-insensitive match, so if two stored rows share
        // this key, only the first is replaced and the other stays in the result.
        var existingItemsIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotItemsKey, StringComparison.OrdinalIgnoreCase));
        if (existingItemsIndex >= 0)
        {
            var seeded = list[existingItemsIndex];
            // The derived status and evidence win; Owner always comes from the stored row, and
            // Acceptance comes from it unless it is null, empty or whitespace (for example "  "
            // falls back to the derived text).
            list[existingItemsIndex] = itemsGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? itemsGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            // With no stored row for this key, the derived row is added as-is, including its own
            // owner and acceptance values.
            list.Add(itemsGate);
        }

        var purchaseGate = await PurchaseGateAsync(conn, companyId, ct);
        var existingPurchaseIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotPurchaseKey, StringComparison.OrdinalIgnoreCase));
        if (existingPurchaseIndex >= 0)
        {
            var seeded = list[existingPurchaseIndex];
            list[existingPurchaseIndex] = purchaseGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? purchaseGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(purchaseGate);
        }

        var salesGate = await SalesPosGateAsync(conn, companyId, ct);
        var existingSalesIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotSalesPosKey, StringComparison.OrdinalIgnoreCase));
        if (existingSalesIndex >= 0)
        {
            var seeded = list[existingSalesIndex];
            list[existingSalesIndex] = salesGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? salesGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(salesGate);
        }

        var backupGate = await BackupSecurityGateAsync(conn, companyId, ct);
        var existingBackupIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotBackupSecurityKey, StringComparison.OrdinalIgnoreCase));
        if (existingBackupIndex >= 0)
        {
            var seeded = list[existingBackupIndex];
            list[existingBackupIndex] = backupGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? backupGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(backupGate);
        }

        // This step looks up the stored row by PilotBackupTransferKey, so the stored owner and
        // acceptance under that key are the ones kept here.
        var backupTransferGate = await BackupRestoreProofGateAsync(conn, companyId, ct);
        var existingBackupTransferIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotBackupTransferKey, StringComparison.OrdinalIgnoreCase));
        if (existingBackupTransferIndex >= 0)
        {
            var seeded = list[existingBackupTransferIndex];
            list[existingBackupTransferIndex] = backupTransferGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? backupTransferGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(backupTransferGate);
        }

        var dayEndGate = await DayEndGateAsync(conn, companyId, ct);
        var existingDayEndIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotDayEndKey, StringComparison.OrdinalIgnoreCase));
        if (existingDayEndIndex >= 0)
        {
            var seeded = list[existingDayEndIndex];
            list[existingDayEndIndex] = dayEndGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? dayEndGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(dayEndGate);
        }

        var offlineSyncGate = await OfflineSyncGateAsync(conn, companyId, ct);
        var existingOfflineSyncIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, CrossOfflineSyncKey, StringComparison.OrdinalIgnoreCase));
        if (existingOfflineSyncIndex >= 0)
        {
            var seeded = list[existingOfflineSyncIndex];
            list[existingOfflineSyncIndex] = offlineSyncGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? offlineSyncGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(offlineSyncGate);
        }

        var cachePerformanceGate = await CachePerformanceGateAsync(conn, companyId, ct);
        var existingCachePerformanceIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, CrossCachePerformanceKey, StringComparison.OrdinalIgnoreCase));
        if (existingCachePerformanceIndex >= 0)
        {
            var seeded = list[existingCachePerformanceIndex];
            list[existingCachePerformanceIndex] = cachePerformanceGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? cachePerformanceGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(cachePerformanceGate);
        }

        var referenceIntegrityGate = await ReferenceIntegrityGateAsync(conn, companyId, ct);
        var existingReferenceIntegrityIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, CrossReferenceIntegrityKey, StringComparison.OrdinalIgnoreCase));
        if (existingReferenceIntegrityIndex >= 0)
        {
            var seeded = list[existingReferenceIntegrityIndex];
            list[existingReferenceIntegrityIndex] = referenceIntegrityGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? referenceIntegrityGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(referenceIntegrityGate);
        }

        var installerGate = await InstallerReleaseGateAsync(conn, companyId, ct);
        var existingInstallerIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, GapInstallerReleaseQaKey, StringComparison.OrdinalIgnoreCase));
        if (existingInstallerIndex >= 0)
        {
            var seeded = list[existingInstallerIndex];
            list[existingInstallerIndex] = installerGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? installerGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(installerGate);
        }

        var templateGate = await TemplateDesignerGateAsync(conn, companyId, ct);
        var existingTemplateIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, GapTemplateDesignerQaKey, StringComparison.OrdinalIgnoreCase));
        if (existingTemplateIndex >= 0)
        {
            var seeded = list[existingTemplateIndex];
            list[existingTemplateIndex] = templateGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? templateGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(templateGate);
        }

        var einvoiceGate = await EInvoiceProductionGateAsync(conn, companyId, ct);
        var existingEInvoiceIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, GapEInvoiceProductionKey, StringComparison.OrdinalIgnoreCase));
        if (existingEInvoiceIndex >= 0)
        {
            var seeded = list[existingEInvoiceIndex];
            list[existingEInvoiceIndex] = einvoiceGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? einvoiceGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(einvoiceGate);
        }

        var routeSmokeGate = await RouteSmokeAutomationGateAsync(conn, companyId, ct);
        var existingRouteSmokeIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, GapRouteSmokeAutomationKey, StringComparison.OrdinalIgnoreCase));
        if (existingRouteSmokeIndex >= 0)
        {
            var seeded = list[existingRouteSmokeIndex];
            list[existingRouteSmokeIndex] = routeSmokeGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? routeSmokeGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(routeSmokeGate);
        }

        var remoteBrowserGate = await RemoteBrowserAccessGateAsync(conn, companyId, ct);
        var existingRemoteBrowserIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, GapRemoteBrowserAccessKey, StringComparison.OrdinalIgnoreCase));
        if (existingRemoteBrowserIndex >= 0)
        {
            var seeded = list[existingRemoteBrowserIndex];
            list[existingRemoteBrowserIndex] = remoteBrowserGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? remoteBrowserGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(remoteBrowserGate);
        }

        var reportsPrintGate = await ReportsPrintGateAsync(conn, companyId, ct);
        var existingReportsPrintIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotReportsPrintKey, StringComparison.OrdinalIgnoreCase));
        if (existingReportsPrintIndex >= 0)
        {
            var seeded = list[existingReportsPrintIndex];
            list[existingReportsPrintIndex] = reportsPrintGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? reportsPrintGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(reportsPrintGate);
        }

        // The smoke gate must be merged before the pilot-slice step below, so that step reads its
        // derived status rather than a stale stored one.
        var smokeGate = await PilotApiSmokeGateAsync(conn, companyId, ct);
        var existingSmokeIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotApiSmokeKey, StringComparison.OrdinalIgnoreCase));
        if (existingSmokeIndex >= 0)
        {
            var seeded = list[existingSmokeIndex];
            list[existingSmokeIndex] = smokeGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? smokeGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(smokeGate);
        }

        // Runs after every derived gate has been merged, so the pilot-slice status reflects the
        // newly computed prerequisite statuses. Moving it earlier would make it judge stored
        // statuses instead.
        var pilotGate = PilotSliceGate(list);
        var existingIndex = list.FindIndex(r =>
            string.Equals(r.ItemKey, PilotSliceEvidenceKey, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            var seeded = list[existingIndex];
            list[existingIndex] = pilotGate with
            {
                Owner = seeded.Owner,
                Acceptance = string.IsNullOrWhiteSpace(seeded.Acceptance)
                    ? pilotGate.Acceptance
                    : seeded.Acceptance,
            };
        }
        else
        {
            list.Add(pilotGate);
        }

        // Ascending Priority first, then Lane, Module, Section and Label as string tie-breakers,
        // giving a stable display order whether a row was stored or appended.
        return list
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.Lane)
            .ThenBy(r => r.Module)
            .ThenBy(r => r.Section)
            .ThenBy(r => r.Label)
            .ToArray();
    }

    /// <summary>
    /// Entry point for derived readiness: loads the company's non-deleted checklist rows, converts
    /// them with ToDto, and applies all derived gates. An empty table still yields one row per gate
    /// plus the pilot-slice row.
    /// </summary>
    private static async Task<ProjectReadinessItemDto[]> DerivedReadinessAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Buffered mode reads all rows before returning, so the connection is free for the gate
        // queries that follow on it.
        var rows = await conn.QueryAsync<ProjectReadinessRow>(
            new CommandDefinition(
                """
                SELECT item_key AS ItemKey, lane AS Lane, module AS Module, section AS Section,
                       label AS Label, route AS Route, layer AS Layer, status AS Status,
                       priority AS Priority, acceptance AS Acceptance, next_action AS NextAction,
                       owner AS Owner, notes AS Notes, verified_at AS VerifiedAt, updated_at AS UpdatedAt
                FROM project_readiness_item
                WHERE company_id = @CompanyId AND NOT is_deleted
                """,
                new { CompanyId = companyId },
                flags: CommandFlags.Buffered,
                cancellationToken: ct));

        var items = rows.Select(ToDto).ToArray();
        return await ApplyDerivedGatesAsync(conn, companyId, items, ct);
    }

    /// <summary>
    /// Summarises the pilot prerequisites, listed in PilotSlicePrerequisiteKeys, into one row. Any
    /// missing or RED prerequisite makes it RED, otherwise any AMBER makes it AMBER, otherwise
    /// GREEN.
    /// </summary>
    private static ProjectReadinessItemDto PilotSliceGate(List<ProjectReadinessItemDto> rows)
    {
        // Keys are matched case-insensitively, and ToDictionary throws if two rows share a key
        // under that comparison, so duplicate keys in the merged list make this method fail.
        var byKey = rows.ToDictionary(r => r.ItemKey, StringComparer.OrdinalIgnoreCase);
        // A prerequisite key absent from the list counts as a blocker, which covers checklists
        // whose default rows were never synced.
        var missing = PilotSlicePrerequisiteKeys.Where(k => !byKey.ContainsKey(k)).ToArray();
        // Labels are collected in prerequisite order, so the messages below list blockers in that
        // order too.
        var red = PilotSlicePrerequisiteKeys
            .Select(k => byKey.TryGetValue(k, out var r) ? r : null)
            .Where(r => r is not null && string.Equals(r.Status, "RED", StringComparison.OrdinalIgnoreCase))
            .Select(r => r!.Label)
            .ToArray();
        var amber = PilotSlicePrerequisiteKeys
            .Select(k => byKey.TryGetValue(k, out var r) ? r : null)
            .Where(r => r is not null && string.Equals(r.Status, "AMBER", StringComparison.OrdinalIgnoreCase))
            .Select(r => r!.Label)
            .ToArray();

        // Example: one RED and one AMBER prerequisite give RED. No RED but one missing key also
        // gives RED. Two AMBER and the rest GREEN give AMBER.
        var status = red.Length > 0 || missing.Length > 0
            ? "RED"
            : amber.Length > 0
                ? "AMBER"
                : "GREEN";

        // When rows are both RED and missing, only the red labels are named, because the first arm
        // takes precedence over the missing-rows message.
        var detail = status switch
        {
            "RED" when red.Length > 0 => $"Close red prerequisite(s): {string.Join(", ", red)}.",
            "RED" => $"Sync readiness defaults; missing prerequisite row(s): {string.Join(", ", missing)}.",
            "AMBER" => $"Verify amber prerequisite(s): {string.Join(", ", amber)}.",
            _ => "Controlled pilot vertical slice is ready for shop UAT; keep evidence attached and current.",
        };

        // Mirrors the precedence of the detail text, so the two messages always name the same set
        // of prerequisites.
        var observed = status switch
        {
            "RED" when red.Length > 0 =>
                $"Derived from pilot prerequisites: red blocker(s): {string.Join(", ", red)}.",
            "RED" =>
                $"Derived from pilot prerequisites: missing row(s): {string.Join(", ", missing)}.",
            "AMBER" =>
                $"Derived from pilot prerequisites: amber QA gate(s): {string.Join(", ", amber)}.",
            _ =>
                "Derived from pilot prerequisites: all controlled pilot gates are GREEN.",
        };

        // Only a GREEN slice gets a verification time: the earliest VerifiedAt among
        // prerequisites, so the slice counts as verified no earlier than its least recently
        // verified part. If none has a VerifiedAt, the current UTC time is used.
        var verified = status == "GREEN"
            ? PilotSlicePrerequisiteKeys.Select(k => byKey.TryGetValue(k, out var r) ? r.VerifiedAt : null)
                .Where(v => v.HasValue)
                .Min() ?? DateTimeOffset.UtcNow
            : (DateTimeOffset?)null;
        // Updated is the latest UpdatedAt of any prerequisite, falling back to the current UTC
        // time when none has one.
        var updated = PilotSlicePrerequisiteKeys.Select(k => byKey.TryGetValue(k, out var r) ? r.UpdatedAt : null)
            .Where(v => v.HasValue)
            .Max() ?? DateTimeOffset.UtcNow;

        // The fixed texts here are defaults. When a stored row with the pilot-slice key exists,
        // ApplyDerivedGatesAsync keeps that row's owner and non-blank acceptance instead.
        return new ProjectReadinessItemDto(
            PilotSliceEvidenceKey,
            "0. Controlled pilot slice",
            "Release",
            "Pilot",
            "Pilot vertical slice evidence",
            "/admin/readiness",
            "TEST",
            status,
            1,
            "One clean shop workflow is proven end-to-end: Items -> Purchase -> Sales/POS -> Day End -> Reports -> Print/Labels -> Backup, with security and audit active.",
            detail,
            "",
            observed,
            verified,
            updated);
    }

    /// <summary>
    /// Derives the items gate from the item master with a single aggregate query. Each check only
    /// needs at least one qualifying item, not the same item for every check.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> ItemsGateAsync(
        NpgsqlConnection conn,
        Guid companyId,
        CancellationToken ct)
    {
        // The active_stock CTE limits all counts to active, non-deleted STOCK items of the
        // company. Subqueries use COUNT(DISTINCT item_id), so an item with three barcodes counts
        // once, and COALESCE turns empty results into 0. LastEvidenceAt takes the latest
        // updated_at across items, UOM rows, barcodes and rates, using '-infinity' for empty
        // parts; NULLIF turns an all-empty result back into NULL. Its timestamp subqueries filter
        // only on is_deleted, unlike the count subqueries.
        const string sql = """
WITH active_stock AS (
  SELECT i.*
  FROM item i
  WHERE i.company_id = @CompanyId
    AND i.item_type = 'STOCK'
    AND i.is_active
    AND NOT i.is_deleted
)
SELECT
  COUNT(*)::int AS ActiveStockItems,
  COUNT(*) FILTER (
    WHERE group_id IS NOT NULL AND brand_id IS NOT NULL AND category_id IS NOT NULL
  )::int AS ClassifiedItems,
  COUNT(*) FILTER (
    WHERE vat_code_id IS NOT NULL
      AND EXISTS (
        SELECT 1 FROM tax_code tc
        WHERE tc.id = active_stock.vat_code_id AND tc.is_active AND NOT tc.is_deleted
      )
  )::int AS TaxedItems,
  COUNT(*) FILTER (
    WHERE standard_cost IS NOT NULL AND standard_cost > 0
  )::int AS CostedItems,
  COALESCE((
    SELECT COUNT(DISTINCT iu.item_id)::int
    FROM item_uom iu
    JOIN active_stock i ON i.id = iu.item_id
    WHERE iu.factor > 0 AND NOT iu.is_deleted
  ), 0) AS ItemsWithUomGrid,
  COALESCE((
    SELECT COUNT(DISTINCT ib.item_id)::int
    FROM item_barcode ib
    JOIN active_stock i ON i.id = ib.item_id
    WHERE length(trim(ib.barcode)) > 0 AND NOT ib.is_deleted
  ), 0) AS ItemsWithBarcode,
  COALESCE((
    SELECT COUNT(DISTINCT r.item_id)::int
    FROM price_list_rate r
    JOIN price_list pl ON pl.id = r.price_list_id
    JOIN active_stock i ON i.id = r.item_id
    WHERE pl.company_id = @CompanyId
      AND pl.kind = 'SALES'
      AND pl.is_default
      AND pl.is_active
      AND NOT pl.is_deleted
      AND r.rate > 0
      AND NOT r.is_deleted
  ), 0) AS ItemsWithSalesRate,
  COALESCE((
    SELECT COUNT(DISTINCT r.item_id)::int
    FROM price_list_rate r
    JOIN price_list pl ON pl.id = r.price_list_id
    JOIN active_stock i ON i.id = r.item_id
    WHERE pl.company_id = @CompanyId
      AND pl.kind = 'PURCHASE'
      AND pl.is_default
      AND pl.is_active
      AND NOT pl.is_deleted
      AND r.rate > 0
      AND NOT r.is_deleted
  ), 0) AS ItemsWithPurchaseRate,
  NULLIF(GREATEST(
      COALESCE(MAX(active_stock.updated_at), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(iu.updated_at)
        FROM item_uom iu JOIN active_stock i ON i.id = iu.item_id
        WHERE NOT iu.is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(ib.updated_at)
        FROM item_barcode ib JOIN active_stock i ON i.id = ib.item_id
        WHERE NOT ib.is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(r.updated_at)
        FROM price_list_rate r JOIN active_stock i ON i.id = r.item_id
        WHERE NOT r.is_deleted
      ), '-infinity'::timestamptz)
    ), '-infinity'::timestamptz) AS LastEvidenceAt
FROM active_stock
""";

        // An aggregate SELECT without GROUP BY returns exactly one row even when no stock items
        // exist, so QuerySingleAsync does not fail on an empty item master.
        var row = await conn.QuerySingleAsync<ItemsGateRow>(
            new CommandDefinition(sql, new { CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));

        // With no active stock items, no other check is meaningful, so the gate is RED. The
        // verification time is null, and the evidence time is normally null too because every
        // timestamp subquery joins active_stock.
        if (row.ActiveStockItems <= 0)
            return ItemsGate("RED", "Derived from item master: no active stock items exist for the pilot company.",
                "Create at least one active stock item with UOM, barcode, VAT and price/cost defaults.", null,
                ToOffset(row.LastEvidenceAt));

        // Each entry names one missing capability; the list is used both in the observed text and
        // in the next-step text below.
        var gaps = new List<string>();
        if (row.ClassifiedItems <= 0) gaps.Add("group/brand/category classification");
        if (row.ItemsWithUomGrid <= 0) gaps.Add("item UOM conversion grid");
        if (row.ItemsWithBarcode <= 0) gaps.Add("item barcode");
        if (row.TaxedItems <= 0) gaps.Add("active VAT/tax code");
        if (row.ItemsWithSalesRate <= 0) gaps.Add("default sales price-list rate");
        // Either purchase evidence is enough. Example: ItemsWithPurchaseRate 0 with CostedItems 3
        // adds no gap, but both 0 adds this one.
        if (row.ItemsWithPurchaseRate <= 0 && row.CostedItems <= 0) gaps.Add("purchase price or standard cost");

        // The same latest-evidence timestamp serves as the update time for AMBER and GREEN, and
        // also as the verification time for GREEN.
        var computedAt = ToOffset(row.LastEvidenceAt);

        // Any gap gives AMBER with no verification time. Example: 12 active items, none with a
        // barcode, reports "12 active stock item(s), but missing item barcode".
        if (gaps.Count > 0)
            return ItemsGate("AMBER",
                $"Derived from item master: {row.ActiveStockItems} active stock item(s), but missing {string.Join(", ", gaps)}.",
                $"Complete item pilot setup before purchase/sales testing: {string.Join(", ", gaps)}.",
                null,
                computedAt);

        // GREEN needs every check to have at least one qualifying item. For example, one item with
        // a barcode and a different item with a UOM grid still pass both checks.
        return ItemsGate("GREEN",
            $"Derived from item master: {row.ActiveStockItems} active stock item(s), barcode/UOM/tax evidence, {row.ItemsWithSalesRate} sales price item(s), purchase cost evidence ready.",
            "Keep item barcode, UOM, VAT and price-list evidence current during pilot item changes.",
            computedAt,
            computedAt);
    }
}
