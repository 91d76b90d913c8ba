using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Materials (spares) pulled from the store for a job card - the same stock
/// ADJ documents the store's “Issue” button posts, tagged with the job so the
/// job card shows what the job took.
/// </summary>
public static class GarageMaterialsApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{jobId:guid}/materials", ListAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/materials", IssueAsync);
    }

    public static async Task<IResult> ListAsync(
        Guid jobId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (job, fail) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (fail is not null) return fail;
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        return Results.Ok(await DtoAsync(conn, companyId, job!, user, allBranches, allowed, false, ct));
    }

    internal static async Task<JobMaterialsDto> DtoAsync(NpgsqlConnection conn, Guid companyId,
        GarageEstimatesApi.JobRow job, TalroriaUser user, bool allBranches, IReadOnlyCollection<Guid> allowed,
        bool consumables, CancellationToken ct)
    {
        // Materials are the ADJ documents carrying the MATERIALS flag (one per
        // store visit); the lines keep the item's name and current cost.
        var docs = (await JobDocumentsReader.LoadAsync(conn, null, companyId, job.Id, allBranches, allowed, ct))
            .Of("MATERIALS");
        var ids = docs.Select(d => d.DocId).ToArray();
        // With no documents at all, the query is skipped and an empty list is used.
        var heads = ids.Length == 0
            ? new List<DocRow>()
            : (await conn.QueryAsync<DocRow>(new CommandDefinition(
                """
                SELECT d.id AS Id, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.status AS Status,
                       COALESCE(NULLIF(btrim(d.extra->>'notes'), ''), NULLIF(btrim(d.notes), '')) AS Note,
                       COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS IssuedBy, d.extra->>'garageKind' AS Kind
                FROM doc d LEFT JOIN app_user u ON u.id = d.updated_by
                WHERE d.id = ANY(@Ids)
                ORDER BY d.doc_date DESC, d.doc_no DESC
                """, new { Ids = ids }, cancellationToken: ct))).AsList();
        // Consumables stay on their own tab.
        heads = heads.Where(h => string.Equals(h.Kind, "CONSUMABLE", StringComparison.Ordinal) == consumables).ToList();
        ids = heads.Select(h => h.Id).ToArray();
        var lines = ids.Length == 0
            ? new List<LineRow>()
            : (await conn.QueryAsync<LineRow>(new CommandDefinition(
                """
                SELECT l.doc_id AS DocId, l.line_no AS LineNo, i.code AS ItemCode, COALESCE(NULLIF(btrim(l.description), ''), i.name) AS Description,
                       l.qty AS Qty, u.code AS Uom, sl.rate AS Rate, abs(sl.value) AS Value,
                       NULLIF(btrim(l.extra->>'remarks'), '') AS Remarks, upper(l.extra->>'direction') AS Direction
                FROM doc_line l
                JOIN item i ON i.id = l.item_id
                LEFT JOIN uom u ON u.id = l.uom_id
                LEFT JOIN LATERAL (SELECT max(s.rate) AS rate, sum(s.value_delta) AS value FROM stock_ledger s
                                   WHERE s.doc_line_id = l.id AND NOT s.is_deleted) sl ON TRUE
                WHERE l.doc_id = ANY(@Ids) AND NOT l.is_deleted
                ORDER BY l.doc_id, l.line_no
                """, new { Ids = ids }, cancellationToken: ct))).AsList();

        // Rates and values are shown only to users who may see both prices and cost. Otherwise
        // they are null and the hidden flag is set on the result.
        var show = GarageAccess.CanSeePrices(user) && GarageAccess.CanSeeCost(user);
        var settings = await GarageWorkshopSettings.GetAsync(conn, null, companyId, ct);
        var warehouse = await DefaultWarehouseAsync(conn, companyId, job.Id, ct);
        var result = heads.Select(h =>
        {
            var mine = lines.Where(l => l.DocId == h.Id).ToList();
            return new JobMaterialDocDto(
                h.Id, h.DocNo, h.Date, h.Status, mine.FirstOrDefault()?.Direction ?? "OUT", h.Note, h.IssuedBy,
                mine.Select(l => new JobMaterialLineDto(
                    l.ItemCode, l.Description, l.Qty.ToString("0.####", CultureInfo.InvariantCulture), l.Uom,
                    show ? l.Rate : null, show ? l.Value : null, l.Remarks)).ToList(),
                show ? JobCostView.MaterialsDocValue(mine.Select(l => l.Value)) : null);
        }).ToList();

        // The parts tab also lists the parts billed on the job's lines.
        // Consumable rows never count as parts, so the Consumables tab has none.
        List<JobBilledPartDto>? billed = null;
        // Billed parts are listed only on the parts tab.
        var parts = consumables
            ? null
            : (await JobPartsIssue.LoadAsync(conn, null, companyId, [job.Id], ct)).GetValueOrDefault(job.Id);
        if (parts?.Items is { Count: > 0 })
            billed = parts.Items.Select(i => new JobBilledPartDto(
                i.ItemCode, i.Description, GarageStockReservation.Text(i.Qty), i.Uom,
                show ? i.Cost : null, i.InvoiceNos, i.FirstInvoiceId, i.FirstInvoiceDate)).ToList();

        return new JobMaterialsDto(job.Id, GarageWorkReader.BaseNo(job.DocNo), settings.MaterialsAccountCode,
            warehouse, result, !show, null, billed);
    }

    /// <summary>Where this job's materials go / come from by default: its own store,
    /// else its branch's, else the company's first. Purely a suggestion.</summary>
    private static Task<string?> DefaultWarehouseAsync(NpgsqlConnection conn, Guid companyId, Guid jobId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT COALESCE(
              (SELECT w.code FROM doc d JOIN warehouse w ON w.id = d.warehouse_id AND w.is_active AND NOT w.is_deleted WHERE d.id = @JobId),
              (SELECT w.code FROM branch b JOIN doc d ON d.branch_id = b.id JOIN warehouse w ON w.id = b.default_warehouse_id
               WHERE d.id = @JobId AND w.is_active AND NOT w.is_deleted),
              (SELECT code FROM warehouse WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1))
            """, new { JobId = jobId, CompanyId = companyId }, cancellationToken: ct));

    public static Task<IResult> IssueAsync(Guid jobId, JobMaterialsRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, IAuditWriter audit,
        CancellationToken ct) =>
        IssueCoreAsync(jobId, req, ent, db, scope, posting, audit, consumables: false, ct);

    /// <summary>
    /// Issues (or returns) against a job card. The two tabs of the SERVICE page
    /// share this path but keep their own ledgers: parts (<paramref name="consumables"/>
    /// false) take from the store, while consumables (true) only record what the
    /// shop physically used - they go to their own doc kind.
    /// </summary>
    internal static async Task<IResult> IssueCoreAsync(Guid jobId, JobMaterialsRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, IAuditWriter audit, bool consumables,
        CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        if (ApiErrors.FeatureGate(ent, Feature.Garage) is { } feature) return feature;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Both ADJ create and submit are needed, because a materials visit is posted straight
        // through. A null user skips these checks.
        foreach (var verb in new[] { "create", "submit" })
        {
            var perm = PermissionCatalog.DocPermission("ADJ", verb);
            if (user is not null && !user.Has(perm)) return ApiErrors.Forbidden($"Missing permission {perm}.");
        }

        // OUT = taken from the store (issue); IN = brought back (return).
        var direction = (req.Direction ?? "").Trim().ToUpperInvariant();
        // Direction is trimmed and upper-cased above, so " in " is accepted.
        if (direction is not ("OUT" or "IN"))
            return GarageErrors.Validation("DIRECTION_INVALID", "Direction must be OUT (issue) or IN (return).");
        if (req.Lines is null || req.Lines.Count == 0)
            return GarageErrors.Validation("LINES_REQUIRED", "Add at least one item.");
        // A blank key is treated as no key at all. A key that is given must match KeyPattern, or
        // the call is refused.
        var idempotencyKey = string.IsNullOrWhiteSpace(req.IdempotencyKey) ? null : req.IdempotencyKey.Trim();
        if (idempotencyKey is not null && !KeyPattern.IsMatch(idempotencyKey))
            return GarageErrors.Validation("IDEMPOTENCY_KEY_INVALID",
                "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var (job, fail) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (fail is not null) return fail;
        var no = GarageWorkReader.BaseNo(job!.DocNo);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);

        // Serialise every issue/return on the job: the on-hand check below and the
        // posting must not interleave with another store visit, or two issues read
        // the same stock and both pass, driving it negative.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_lock(hashtextextended('talroria-garage-materials:' || @Id::text, 0))", new { Id = jobId }, cancellationToken: ct));
        // The lock is session-level, so it belongs to this open connection and is released in the
        // finally block. Every return inside the try, including validation failures, still reaches
        // that unlock, and a failing posting does too.
        try
        {
        // A same-key retry must return the saved doc even after the job closed.
        if (idempotencyKey is not null && await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT id FROM doc WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'ADJ' AND NOT is_deleted
                  AND status IN ('SUBMITTED','AMENDED') AND extra->>'idempotencyKey' = @Key LIMIT 1
                """, new { CompanyId = companyId, JobId = jobId, Key = idempotencyKey }, cancellationToken: ct)) is Guid)
            return Results.Ok(await DtoAsync(conn, companyId, job!, user!, allBranches, allowed, consumables, ct));

        if (job!.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Conflict("JOB_NOT_OPEN", job.Status == "CANCELLED"
                ? $"Job card {no} is cancelled, so nothing can be issued to it."
                : $"Job card {no} is not submitted yet. Submit the job first.");
        if (job.WorkflowTerminal)
            return ApiErrors.Conflict("JOB_CLOSED", $"Job {no} is {job.WorkflowStateName ?? job.WorkflowState}, so nothing can be issued to it.");

        // An issue is refused while the job's rules lock this tab.
        if (direction == "OUT" && await GarageJobRules.CheckAsync(conn, null, companyId, jobId, consumables ? "CONSUMABLES" : "MATERIALS", ct, true) is { } locked)
            return locked;

        var stored = await GarageWorkshopSettings.ReadAsync(conn, null, companyId, ct);
        // Priority order is the saved materials account, then the default materials account, then,
        // on warranty jobs only, the warranty expense account, which replaces either when it is
        // set.
        var account = stored.MaterialsAccountCode ?? (await GarageWorkshopSettings.DefaultMaterialsAccountAsync(conn, null, companyId, ct))?.Item1;
        var warrantyJob = await JobComeback.IsWarrantyAsync(conn, null, companyId, jobId, ct);
        if (warrantyJob)
        {
            var warranty = await GarageWorkshopSettings.WarrantyExpenseAccountAsync(conn, null, companyId, ct);
            if (warranty is not null) account = warranty;
        }
        if (account is null)
            return GarageErrors.Validation("MATERIALS_ACCOUNT_MISSING", "Add an expense account first, then choose it on the Technicians page.");

        // The job's own lines: a part used under a line must be booked to that line.
        var workLines = await GarageWorkReader.WorkLinesAsync(conn, null, companyId, jobId, ct);
        var jobLines = await JobLineStates.LoadAsync(conn, null, companyId, jobId, ct);
        var adjLines = new List<InventoryAdjustmentLineRequest>();
        var returnedBase = new Dictionary<Guid, decimal>();
        for (var i = 0; i < req.Lines.Count; i++)
        {
            var line = req.Lines[i];
            if (line.Qty <= 0) return GarageErrors.Validation("QTY_INVALID", $"lines[{i}]: the quantity must be more than 0.");
            // The item code is matched without regard to case, and the unit joined here is the
            // item's base unit.
            var item = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string Name, string Type, string Uom, bool Consumable)?>(new CommandDefinition(
                """
                SELECT i.id, i.code, i.name, i.item_type, u.code, COALESCE(i.extra->'garage'->>'consumable' = 'true', false)
                FROM item i LEFT JOIN uom u ON u.id = i.base_uom
                WHERE i.company_id = @CompanyId AND upper(i.code) = upper(@Code) AND NOT i.is_deleted
                """, new { CompanyId = companyId, Code = (line.ItemCode ?? "").Trim() }, cancellationToken: ct));
            // An item that does not exist, or is deleted, stops the whole batch. Any error on any
            // line means nothing from the batch is posted.
            if (item is not var (itemId, itemCode, itemName, itemType, itemUom, itemConsumable)) return GarageErrors.Validation("ITEM_UNKNOWN", $"Item {line.ItemCode} is not in the item list.");
            if (itemType != "STOCK") return GarageErrors.Validation("MATERIAL_NOT_STOCK", "Only stock items can be issued.");
            // The TAB decides the ledger, and a mismatch is refused rather than
            // silently moved. The flag is set on the item master, where every
            // entry path sees it.
            if (consumables && !itemConsumable)
                return GarageErrors.Validation("ITEM_NOT_CONSUMABLE", $"{itemName} is not a shop supply. Tick \"Consumable (shop supply)\" on the item, or issue it as a part.");
            if (!consumables && itemConsumable)
                return GarageErrors.Validation("ITEM_IS_CONSUMABLE", $"{itemName} is a shop supply. Add it under Consumables, not as a part.");
            var remarks = string.IsNullOrWhiteSpace(line.Remarks) ? null : line.Remarks.Trim();

            // A line tied to a work line must name a line of this job; without
            // remarks of its own it is noted as being for that line.
            if (line.ForLineKey is { } forKey)
            {
                var target = workLines.FirstOrDefault(w => w.LineKey == forKey);
                if (target is null)
                    return GarageErrors.Validation("WORK_LINE_UNKNOWN", "That line is not on this job's work order.");
                // Text the user entered as remarks is kept as it is; only empty remarks get the
                // line reference.
                if (string.IsNullOrWhiteSpace(remarks)) remarks = $"For line #{target.LineNo}";
            }

            // A part that is sold as an open line of this job leaves the store
            // with the invoice, not through this issue.
            if (direction == "OUT")
            {
                // Warranty jobs and the consumables tab skip this check, so the same item can be
                // issued here even while it is an open billable line.
                if (!warrantyJob && !consumables && jobLines.Any(s =>
                        s.Billable && s.ItemId == itemId && s.OpenQty > 0))
                    return GarageErrors.Validation("MATERIAL_IS_JOB_LINE", $"{itemName} is a part on this job's lines. It leaves the store when you make the invoice. Issue only materials that are not sold as a line; use the Parts taken tick to show it was taken.");
            }

            // Give-back cap: a return can come back at most what was issued to
            // this job and not already returned.
            if (direction == "IN")
            {
                // A unit with no item_uom row falls back to a factor of 1, so the quantity is then
                // read as base units.
                var factor = await FactorAsync(conn, item!.Value.Id, item.Value.Uom, line.UomCode, ct);
                var (issued, returned) = await conn.QuerySingleAsync<(decimal Issued, decimal Returned)>(new CommandDefinition(
                    """
                    SELECT COALESCE(sum(s.qty_out), 0), COALESCE(sum(s.qty_in), 0)
                    FROM stock_ledger s JOIN doc d ON d.id = s.doc_id
                    WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND d.doc_type = 'ADJ'
                      AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT s.is_deleted AND s.item_id = @ItemId
                    """, new { CompanyId = companyId, JobId = jobId, ItemId = item.Value.Id }, cancellationToken: ct));
                // Example: 2 boxes with a factor of 10 gives 20 base units.
                var returning = line.Qty * factor;
                // Earlier lines of THIS batch that hit the same item reduce what
                // is left: by the time they post, they will have been returned
                // as well. Two identical lines must not pass on the same figure.
                var earlier = returnedBase.GetValueOrDefault(item.Value.Id);
                // Both sides are in base units: issued and returned come from the ledger, and
                // returning is converted by the factor. Example: 3 issued and 1 returned leaves 2,
                // so a return of 2 passes but 2.5 is refused.
                if (returning + earlier > issued - returned)
                    return GarageErrors.Validation("RETURN_EXCEEDS_ISSUED",
                        $"You can return at most {Fmt(issued - returned)} of {item.Value.Name} (issued {Fmt(issued)}, returned {Fmt(returned)}).");
                returnedBase[item.Value.Id] = earlier + returning;
            }

            adjLines.Add(new InventoryAdjustmentLineRequest(item.Value.Code, line.Qty, direction, line.UomCode,
                null, remarks, account, line.BatchNo, line.ExpiryDate, line.SerialNos));
        }

        // A warehouse given in the request is used as typed. Otherwise the same default shown by
        // the list is used.
        var warehouse = string.IsNullOrWhiteSpace(req.WarehouseCode)
            ? await DefaultWarehouseAsync(conn, companyId, jobId, ct)
            : req.WarehouseCode.Trim();
        if (warehouse is null) return GarageErrors.Validation("WAREHOUSE_REQUIRED", "Add a store first.");

        var inner = new InventoryAdjustmentRequest(warehouse, adjLines, null,
            direction == "OUT" ? $"Issued to job {no}" : $"Returned from job {no}",
            string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim(), account, null, jobId);

        // The adjustment carries the job id and is posted under the visit's key,
        // so a retry with the same key finds the same document.
        var docKey = idempotencyKey ?? $"mat-{Guid.NewGuid():N}";
        // The posting opens its own connection from the data source. This connection only holds
        // the lock and the follow-up queries.
        var posted = await InventoryTransactionsApi.AdjustmentCoreAsync(inner, ent, db, scope, posting, ct, docKey,
            consumables ? "CONSUMABLE" : null);
        // Any status of 400 or more counts as a failed posting. Success results are not inspected
        // further here.
        if (posted is IStatusCodeHttpResult { StatusCode: >= 400 })
        {
            // The posting failed: drop any draft document this visit left
            // under its key, so no half-made document stays tagged to the job.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc SET is_deleted = true, updated_by = @UserId
                WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'ADJ' AND status = 'DRAFT' AND NOT is_deleted
                  AND extra->>'idempotencyKey' = @Key
                """,
                new { CompanyId = companyId, JobId = jobId, Key = docKey, UserId = await scope.UserIdAsync(ct) },
                cancellationToken: CancellationToken.None));
            // Rewrite the stock error into a short message with the on-hand figure.
            if (posted is IValueHttpResult { Value: ApiError { Code: "NEGATIVE_STOCK" } err })
            {
                // Pulls the signed figure out of text such as "(12.5 on hand". If the message
                // carries no such figure, the shorter message without a number is returned
                // instead.
                var m = OnHand.Match(err.Message);
                return GarageErrors.Validation("NEGATIVE_STOCK",
                    m.Success ? $"Not enough in the store ({Fmt(decimal.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture))} on hand)." : "Not enough in the store.");
            }
            return posted;
        }

        // The chosen account is stored as the workshop default only after the first successful
        // posting, and only when it came from the fallback rather than from saved settings. A
        // warranty job never stores one, since its account may be the warranty expense account.
        if (stored.MaterialsAccountCode is null && !warrantyJob)
        {
            await GarageWorkshopSettings.StoreMaterialsAccountAsync(conn, null, companyId, await scope.UserIdAsync(ct), account, ct);
            await audit.WriteAsync("garage.workshop.settings", "app_setting", null,
                new { Key = "garage.workshop", Account = account, Reason = "first materials issue", JobNo = no }, ct);
        }

        var dto = await DtoAsync(conn, companyId, job!, user!, allBranches, allowed, consumables, ct);
        // Stock warnings are only looked for on issues, since a return cannot lower stock. The
        // document is found again by its key because the posting result is not read for its id.
        var issuedId = direction == "OUT"
            ? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM doc WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type = 'ADJ' AND NOT is_deleted\n  AND extra->>'idempotencyKey' = @Key",
                new { CompanyId = companyId, JobId = jobId, Key = docKey }, cancellationToken: ct))
            : null;
        if (issuedId is Guid issuedDocId)
        {
            var warnings = await GarageStockGuard.WarningsAsync(db, companyId, issuedDocId, true, ct);
            if (warnings is { Count: > 0 }) dto = dto with { StockWarnings = warnings };
        }
        return Results.Created($"/api/v1/garage/jobs/{jobId}/materials", dto);
        }
        finally
        {
            // CancellationToken.None so a cancelled request still releases the job's lock.
            // Otherwise the lock would stay held on the connection while it sits in the pool, and
            // later issues to the same job would block.
            await conn.ExecuteAsync(new CommandDefinition(
                "SELECT pg_advisory_unlock(hashtextextended('talroria-garage-materials:' || @Id::text, 0))", new { Id = jobId }, cancellationToken: CancellationToken.None));
        }
    }

    private static string Fmt(decimal qty) => qty.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Base-unit factor for a chosen selling unit; no unit means base.</summary>
    private static async Task<decimal> FactorAsync(NpgsqlConnection conn, Guid itemId, string baseUom,
        string? uomCode, CancellationToken ct)
    {
        // Blank or base units give 1 without a query.
        if (string.IsNullOrWhiteSpace(uomCode) || string.Equals(uomCode.Trim(), baseUom, StringComparison.OrdinalIgnoreCase))
            return 1m;
        return await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            """
            SELECT iu.factor FROM item_uom iu JOIN uom u ON u.id = iu.uom_id
            WHERE iu.item_id = @ItemId AND upper(u.code) = upper(@Code) AND NOT iu.is_deleted LIMIT 1
            """, new { ItemId = itemId, Code = uomCode.Trim() }, cancellationToken: ct)) ?? 1m;
    }

    /// <summary>
    /// Allows 12 to 120 characters from the set of letters, digits, '_', '.', ':' and '-'.
    /// </summary>
    private static readonly Regex KeyPattern = new("^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);

    private static readonly Regex OnHand = new(@"\((?<n>-?[0-9.]+) on hand", RegexOptions.CultureInvariant);

    private sealed class LineRow
    {
        public Guid DocId { get; set; }
        public int LineNo { get; set; }
        public string ItemCode { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public string? Uom { get; set; }
        public decimal? Rate { get; set; }
        public decimal? Value { get; set; }
        public string? Remarks { get; set; }
        public string? Direction { get; set; }
    }

    private sealed class DocRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Note { get; set; }
        public string? IssuedBy { get; set; }
        public string? Kind { get; set; }
    }
}
