/*
 * Creates asset categories and draft opening assets, and posts monthly depreciation vouchers; each
 * handler first checks the depreciation-schedule feature and resolves the company and user from
 * the request scope. The two create handlers validate and insert inside one transaction, commit,
 * then reload the new row on the same connection for a 201 answer. The depreciation run first
 * builds an ordered list of (month, assets) runs, adding earlier months for lagging assets when
 * catch-up is asked. Then, for each month, it splits the assets by branch, inserts one DEP journal
 * draft per branch and submits it to the posting engine. Each voucher is posted on its own, so a
 * failure part-way leaves earlier vouchers posted, and the answer names them.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The create handlers of asset categories and opening assets, and the depreciation run
/// (routes POST /accounting/asset-categories, /accounting/assets, /accounting/assets/depreciation-run).
/// </summary>
internal static partial class AssetsApi
{
    /// <summary>
    /// Validation, the code check and the insert share one transaction; any early return disposes
    /// it uncommitted, so Npgsql rolls it back and nothing is written.
    /// </summary>
    public static async Task<IResult> CategoryCreateAsync(AssetCategorySaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A null gate means the feature is allowed; otherwise the gate is itself the error answer.
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Codes are kept upper-case, as the asset screen looks categories up by the upper-cased code.
        var code = NullIfBlank(req.Code)?.ToUpperInvariant();
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The upper-cased code is handed to validation too; the insert below takes its values from
        // the checked request, not from req.
        var (checkedReq, failure) = await ValidateCategoryAsync(conn, tx, companyId, null, req, ct, code);
        if (failure is not null) return failure;

        // Only live categories of this company count, so a deleted category's code can be reused;
        // a null code never matches, since code = NULL is never true in SQL.
        var dup = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM asset_category WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code }, transaction: tx, cancellationToken: ct));
        if (dup) return ApiErrors.Conflict("DUPLICATE_CODE", $"An asset category with code '{code}' already exists.");

        // IsActive comes from the raw request, and COALESCE makes an omitted value true.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO asset_category (company_id, code, name, name_ar, asset_account_id, accum_dep_account_id, dep_expense_account_id,\r\n  default_method, default_life_months, default_residual_pct, default_rb_rate, is_active, updated_by)\r\nVALUES (@CompanyId, @Code, @Name, @NameAr, @AssetAccountId, @AccumAccountId, @ExpenseAccountId,\r\n  @Method, @Life, @ResidualPct, @RbRate, COALESCE(@Active, true), @UserId)\r\nRETURNING id",
            new
            {
                CompanyId = companyId, checkedReq!.Code, checkedReq.Name, NameAr = checkedReq.NameAr,
                checkedReq.AssetAccountId, checkedReq.AccumAccountId, checkedReq.ExpenseAccountId, Method = checkedReq.Method,
                Life = checkedReq.Life, ResidualPct = checkedReq.ResidualPct, RbRate = checkedReq.RbRate,
                Active = req.IsActive, UserId = userId
            }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // Read back after the commit, without the transaction, so the answer shows the row as
        // stored; Single throws unless exactly one row comes back.
        var row = (await LoadCategoriesAsync(conn, companyId, id, true, ct)).Single();
        return Results.Created($"/api/v1/accounting/asset-categories/{id}", row);
    }

    /// <summary>Registers a draft opening asset; <see cref="OpeningPostAsync"/> posts it later.</summary>
    public static async Task<IResult> CreateAsync(FixedAssetSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The company's decimal count is read inside the same transaction and handed to asset
        // validation.
        var dp = await BaseDecimalsAsync(conn, tx, companyId, ct);
        var (a, failure) = await ValidateAssetAsync(conn, tx, companyId, null, req, dp, ct);
        if (failure is not null) return failure;
        // An asset in a branch the caller may not use is refused.
        if (a!.BranchId is { } branch) await scope.RequireBranchAsync(branch, ct);
        // A blank code takes the next FA-number.
        var code = a.Code ?? await AssetCodes.NextAsync(conn, tx, companyId, ct);

        // INSERT ... SELECT copies the three account ids from the chosen category as it stands
        // now, and fixes the source kind to OPENING and the status to DRAFT; when no category row
        // has that id, the SELECT yields no row and nothing is inserted.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO fixed_asset\r\n  (company_id, branch_id, code, name, name_ar, category_id, cost_center_id, location, serial_no, supplier_id, purchase_date,\r\n   source_kind, notes, cost, opening_accum_dep, residual_value, life_months, method, rb_rate,\r\n   dep_start_date, asset_account_id, accum_dep_account_id, dep_expense_account_id, status, updated_by)\r\nSELECT @CompanyId, @BranchId, @Code, @Name, @NameAr, k.id, @CostCenterId, @Location, @SerialNo, @SupplierId, @PurchaseDate::date,\r\n   'OPENING', @Notes, @Cost, @OpeningAccum, @Residual, @Life, @Method, @RbRate,\r\n   @DepStart::date, k.asset_account_id, k.accum_dep_account_id, k.dep_expense_account_id, 'DRAFT', @UserId\r\nFROM asset_category k WHERE k.id = @CategoryId\r\nRETURNING id",
            new
            {
                CompanyId = companyId, a.BranchId, Code = code, a.Name, a.NameAr, a.CategoryId, a.CostCenterId, a.Location, a.SerialNo,
                a.SupplierId, a.PurchaseDate, a.Notes, a.Cost, OpeningAccum = a.OpeningAccum, a.Residual, a.Life, a.Method, a.RbRate,
                DepStart = a.DepStart, UserId = userId
            }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // Loaded after the commit, so the 201 answer carries the stored detail, including the
        // accounts taken from the category.
        var row = await LoadDetailAsync(conn, companyId, id, ct);
        return Results.Created($"/api/v1/accounting/assets/{id}", row);
    }

    /// <summary>
    /// Posts the month's depreciation: one DEP voucher per branch, dated the month's last day. With
    /// catchUp, the months an asset missed are posted first, oldest first, for the assets that missed them.
    /// </summary>
    public static async Task<IResult> DepreciationRunAsync(DepreciationRunRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;
        // Every member is optional, so an empty body runs last month for every asset.
        req ??= new DepreciationRunRequest();

        // Without a period the run is for the month before today, as the preview defaults.
        var period = !string.IsNullOrWhiteSpace(req.Period) ? req.Period.Trim() : Depreciation.PeriodOf(DateOnly.FromDateTime(DateTime.Today).AddMonths(-1));
        // Only the shape is checked here; the parsed year and month are discarded, and later code
        // works from the period text.
        if (!Depreciation.TryParsePeriod(period, out _, out _)) return ApiErrors.Validation("period must be YYYY-MM.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var userBranch = await scope.BranchIdAsync(ct);
        // Duplicate ids are dropped, and a missing list becomes an empty one.
        var selected = (req.AssetIds ?? new List<Guid>()).Distinct().ToArray();

        await using var conn = await db.OpenConnectionAsync(ct);
        // Read with no transaction, as the run opens none; each voucher is submitted separately.
        var decimals = await BaseDecimalsAsync(conn, null, companyId, ct);

        // The runs to post, oldest first: (period, assets; empty = every asset).
        var runs = new List<(string Period, Guid[] Ids)>();
        try
        {
            // CatchUp is nullable; only an explicit true plans earlier months.
            if (req.CatchUp == true)
            {
                var plan = await AssetPlanner.PlanDepreciationAsync(conn, null, companyId, period, selected, decimals, ct);
                // Assets whose plan for the requested month reports a Gap are the ones the
                // backward walk follows.
                var behind = plan.Where(r => r.Outcome == DepOutcome.Gap).Select(r => r.Asset.Id).ToArray();
                // Walk back month by month (at most 600) to the oldest month the lagging assets can take.
                var earlier = new List<(string Period, Guid[] Ids)>();
                var p = period;
                // Each pass steps p back one month (the month-end of p, less a month, turned into
                // a period) and plans only the lagging assets. For example, with Gap at M and M-1
                // and no stop outcome at M-2, the walk adds M-1, then M-2, and stops there because
                // M-2 has no Gap; after the reverse the runs are M-2, M-1, M.
                for (var i = 0; i < 600 && behind.Length > 0; i++)
                {
                    p = Depreciation.PeriodOf(Depreciation.MonthEnd(p).AddMonths(-1));
                    var back = await AssetPlanner.PlanDepreciationAsync(conn, null, companyId, p, behind, decimals, ct);
                    // A month in which every lagging asset is not started, already charged or
                    // fully depreciated has nothing to post, so the walk stops without adding it.
                    if (back.All(r => r.Outcome is DepOutcome.NotStarted or DepOutcome.AlreadyCharged or DepOutcome.FullyDepreciated)) break;
                    // The month takes every lagging asset, not only those with something due in
                    // it.
                    earlier.Add((p, back.Select(r => r.Asset.Id).ToArray()));
                    if (back.All(r => r.Outcome != DepOutcome.Gap)) break;
                }
                // The walk collected newest first; reversing puts the oldest month first, and the
                // requested month is appended last.
                earlier.Reverse();
                runs.AddRange(earlier);
            }
            runs.Add((period, selected));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }

        var posted = new List<DepreciationPostedDto>();
        foreach (var (runPeriod, ids) in runs)
        {
            var date = Iso(Depreciation.MonthEnd(runPeriod));
            List<(Guid? BranchId, Guid[] AssetIds)> groups;
            // One voucher is drafted per group returned here, keyed by branch id (null allowed); a
            // grouping failure in a later month still ends the request, leaving earlier vouchers
            // posted.
            try { groups = await DepreciationBranchGroupsAsync(conn, scope, companyId, runPeriod, ids, decimals, userBranch, ct); }
            catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
            // A catch-up month in which the caller may book nothing is skipped; the requested month still reports.
            if (groups.Count == 0)
            {
                // The error is given only when the requested month is empty and no catch-up month
                // posted anything; after a posted catch-up month, an empty requested month just
                // ends the loop, and the run answers OK.
                if (runPeriod == period && posted.Count == 0) return ApiErrors.Validation("No asset in a branch you may use has depreciation to post for " + period + ".");
                continue;
            }
            foreach (var (branchId, assetIds) in groups)
            {
                // The draft's extra JSON carries the marker, the month and the group's asset ids
                // as strings.
                var extra = JsonSerializer.Serialize(new { marker = "DEPRECIATION", period = runPeriod, assetIds = assetIds.Select(i => i.ToString()).ToArray() }, WebJson);
                // The voucher is dated the month's last day; without notes, its text is
                // "Depreciation" plus the month.
                var docId = await InsertJournalDraftAsync(conn, companyId, branchId, userId, "DEP", date, extra, null, req.Notes ?? "Depreciation " + runPeriod, ct);
                try
                {
                    // SubmitAsync posts the voucher; its grand total and the number of distinct
                    // assets charged are then read from doc and asset_ledger outside any
                    // transaction.
                    var result = await posting.SubmitAsync(docId, userId, ct);
                    var total = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("SELECT grand_total FROM doc WHERE id = @Id", new { Id = docId }, cancellationToken: ct));
                    var count = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                        "SELECT COUNT(DISTINCT asset_id)::int FROM asset_ledger WHERE doc_id = @Id AND NOT is_deleted", new { Id = docId }, cancellationToken: ct));
                    posted.Add(new DepreciationPostedDto(result.DocId, result.DocNo, runPeriod, date, total, count));
                }
                catch (TalroriaPostingException ex)
                {
                    // The draft of the failed voucher is removed before answering.
                    await DiscardDraftAsync(conn, docId, ct);
                    // Each voucher commits on its own: name the ones already posted.
                    if (posted.Count == 0) return ApiErrors.FromPosting(ex);
                    // The posting error's code is kept, and its message is prefixed with the
                    // numbers of the vouchers that stay posted.
                    return ApiErrors.FromPosting(new TalroriaPostingException(ex.Code,
                        "Depreciation vouchers already posted: " + string.Join(", ", posted.Select(d => d.DocNo)) + ". The next one could not be posted: " + ex.Message));
                }
                catch when (!ct.IsCancellationRequested) { await DiscardDraftAsync(conn, docId, CancellationToken.None); throw; }
            }
        }
        // The overall total is the sum of the grand totals of every voucher posted across all
        // months.
        return Results.Ok(new DepreciationRunResultDto(posted, posted.Sum(d => d.Total)));
    }
}
