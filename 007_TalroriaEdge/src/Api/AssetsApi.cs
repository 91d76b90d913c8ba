/*
 * Serves the fixed-asset HTTP endpoints of a company: asset categories with their three control
 * accounts and depreciation defaults, the asset register with its detail schedule, depreciation
 * and disposal previews, disposal and opening-balance postings, and the list of DEP, ASD and AOB
 * documents. Every public handler first checks the DepSchedule feature gate, reads the company
 * from the request scope and runs Dapper queries on a fresh Npgsql connection, with most lookups
 * scoped by company id. The two update handlers validate and write inside one transaction, then
 * reload the result through the same loaders the read endpoints use. Postings share one path: a
 * DRAFT doc row carrying a JSON marker is inserted, submitted to the posting engine, and handed to
 * the discard routine if submission fails. Depreciation and disposal figures come from
 * AssetPlanner and Depreciation, while this class supplies money decimals, branch grouping and
 * display shaping.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Fixed assets · asset categories · depreciation · disposals · opening assets.
/// A draft asset stays editable. <see cref="OpeningPostAsync"/> posts one AOB voucher per asset branch,
/// and a disposal is posted as an ASD document through <see cref="DisposeAsync"/>.
/// </summary>
internal static partial class AssetsApi
{
    /// <summary>
    /// Web defaults give camel-case naming, so the marker objects serialized into doc.extra keep
    /// keys such as assetId, receiveAccountCode and settlement exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    // ---------------- Asset categories ----------------
    //
    // The category defines the depreciation defaults and the three control accounts.

    public static async Task<IResult> CategoriesAsync(bool? includeInactive, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null includeInactive counts as false, so only active categories are listed unless the
        // caller sends true.
        var rows = await LoadCategoriesAsync(conn, companyId, null, includeInactive == true, ct);
        return Results.Ok(rows);
    }

    /// <summary>
    /// Passes includeInactive as true so a single category can still be opened after it has been
    /// deactivated; a soft-deleted or foreign category yields 404.
    /// </summary>
    public static async Task<IResult> CategoryAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = (await LoadCategoriesAsync(conn, companyId, id, true, ct)).FirstOrDefault();
        return row is null ? ApiErrors.NotFound("Asset category not found.") : Results.Ok(row);
    }

    /// <summary>
    /// Updates a category in one transaction: existence check, validation, UPDATE, commit, then a
    /// reload outside the transaction. An early return before CommitAsync leaves the transaction
    /// uncommitted, and disposing it rolls back, so a failed validation changes nothing.
    /// </summary>
    public static async Task<IResult> CategoryUpdateAsync(Guid id, AssetCategorySaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The check excludes soft-deleted rows, so a deleted category cannot be revived through an
        // update.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM asset_category WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (!exists) return ApiErrors.NotFound("Asset category not found.");

        // Validation takes the code from the stored row rather than from the request, so a
        // category's code stays as it is once created.
        var (checkedReq, failure) = await ValidateCategoryAsync(conn, tx, companyId, id, req, ct);
        if (failure is not null) return failure;

        // COALESCE keeps the current is_active when the request leaves IsActive null. Every other
        // column is overwritten with the validated value, so an omitted optional field is reset to
        // its default (SL, 60 months, 0 residual, 0 rate) rather than keeping what was stored.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE asset_category SET\r\n  code = @Code, name = @Name, name_ar = @NameAr, asset_account_id = @AssetAccountId, accum_dep_account_id = @AccumAccountId,\r\n  dep_expense_account_id = @ExpenseAccountId, default_method = @Method, default_life_months = @Life,\r\n  default_residual_pct = @ResidualPct, default_rb_rate = @RbRate, is_active = COALESCE(@Active, is_active), updated_by = @UserId\r\nWHERE id = @Id AND company_id = @CompanyId",
            new
            {
                Id = id, CompanyId = companyId, checkedReq!.Code, checkedReq.Name, NameAr = checkedReq.NameAr,
                checkedReq.AssetAccountId, checkedReq.AccumAccountId, checkedReq.ExpenseAccountId, Method = checkedReq.Method,
                Life = checkedReq.Life, ResidualPct = checkedReq.ResidualPct, RbRate = checkedReq.RbRate,
                Active = req.IsActive, UserId = userId
            }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // The reload passes includeInactive true so the row is found even when this update just
        // deactivated it; Single expects exactly that one row.
        return Results.Ok((await LoadCategoriesAsync(conn, companyId, id, true, ct)).Single());
    }

    /// <summary>
    /// A category is refused deletion while any non-deleted asset points to it, and this check
    /// counts assets of every status, including the cancelled ones that AssetCount in the listing
    /// leaves out.
    /// </summary>
    public static async Task<IResult> CategoryDeleteAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var used = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM fixed_asset WHERE category_id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (used) return ApiErrors.Conflict("IN_USE", "This category has assets. Make it inactive instead of deleting it.");

        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE asset_category SET is_deleted = true, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        // Zero affected rows means the id is unknown, belongs to another company or was already
        // deleted; all three answer 404.
        return affected == 0 ? ApiErrors.NotFound("Asset category not found.") : Results.NoContent();
    }

    /// <summary>
    /// A category after validation, with defaults filled in and text trimmed, ready to bind into
    /// the UPDATE.
    /// </summary>
    private sealed record CategoryChecked(
        string Code, string Name, string NameAr, Guid AssetAccountId, Guid AccumAccountId, Guid ExpenseAccountId,
        string Method, int Life, decimal ResidualPct, decimal RbRate);

    /// <summary>
    /// Checks a category request in a fixed order and returns either the checked value or the first
    /// validation error, never both. The caller's transaction is passed to every lookup so they run
    /// inside the same transaction as the later write.
    /// </summary>
    private static async Task<(CategoryChecked? value, IResult? result)> ValidateCategoryAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid? id, AssetCategorySaveRequest req, CancellationToken ct, string? resolvedCode = null)
    {
        // The code comes from resolvedCode when given, otherwise from the stored row when id is
        // set; with neither, code is null and the next check reports it as required. This method
        // never reads a code from req.
        var code = resolvedCode ?? (id is { } existing
            ? await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT code FROM asset_category WHERE id = @Id AND company_id = @CompanyId",
                new { Id = existing, CompanyId = companyId }, transaction: tx, cancellationToken: ct))
            : null);
        if (string.IsNullOrEmpty(code)) return (null, ApiErrors.Validation("code is required."));
        if (code.Length > 20) return (null, ApiErrors.Validation("code can be at most 20 characters."));
        if (string.IsNullOrWhiteSpace(req.Name)) return (null, ApiErrors.Validation("name is required."));

        // Each control account is resolved by code in turn, stopping at the first failure: the
        // cost account must have type FixedAsset and the accumulated-depreciation account type
        // AccumDep.
        var (asset, assetFail) = await AccountAsync(conn, tx, companyId, req.AssetAccountCode, "assetAccountCode", "FixedAsset", null, ct);
        if (assetFail is not null) return (null, assetFail);
        var (accum, accumFail) = await AccountAsync(conn, tx, companyId, req.AccumDepAccountCode, "accumDepAccountCode", "AccumDep", null, ct);
        if (accumFail is not null) return (null, accumFail);
        // Any account under the EXPENSE root can be charged the depreciation, whatever its account type.
        var (expense, expenseFail) = await AccountAsync(conn, tx, companyId, req.DepExpenseAccountCode, "depExpenseAccountCode", null, "EXPENSE", ct);
        if (expenseFail is not null) return (null, expenseFail);
        // The resolved ids are compared rather than the codes, so two differently written codes
        // that reach the same account row are still caught.
        if (asset == accum || asset == expense || accum == expense)
            return (null, ApiErrors.Validation("The cost, accumulated depreciation and expense accounts must be three different accounts."));

        // A blank method defaults to straight line; other text is trimmed and upper-cased first,
        // so " rb " is accepted as RB.
        var method = string.IsNullOrWhiteSpace(req.DefaultMethod) ? "SL" : req.DefaultMethod!.Trim().ToUpperInvariant();
        if (method is not ("SL" or "RB")) return (null, ApiErrors.Validation("defaultMethod must be SL (straight line) or RB (reducing balance)."));
        // Omitted numbers default to 60 months of life, a 0 % residual and a 0 rate, and each
        // default then passes the same range check as a supplied value.
        var life = req.DefaultLifeMonths ?? 60;
        if (life is < 1 or > 1200) return (null, ApiErrors.Validation("defaultLifeMonths must be between 1 and 1200."));
        var residualPct = req.DefaultResidualPct ?? 0m;
        // The residual range is half-open: 99.99 passes, 100 is refused.
        if (residualPct is < 0m or >= 100m) return (null, ApiErrors.Validation("defaultResidualPct must be 0 or more and below 100."));
        var rbRate = req.DefaultRbRate ?? 0m;
        if (rbRate is < 0m or > 100m) return (null, ApiErrors.Validation("defaultRbRate must be between 0 and 100."));
        // The zero default rate passes the range check above, so an RB category must state its
        // rate explicitly to get past this one.
        if (method == "RB" && rbRate <= 0m)
            return (null, ApiErrors.Validation("A reducing-balance category needs a defaultRbRate above zero."));

        return (new CategoryChecked(code, req.Name.Trim(), NullIfBlank(req.NameAr), asset, accum, expense,
            method, life, residualPct, rbRate), null);
    }

    /// <summary>
    /// Resolves one account code to its id, limited to the company's active, non-group, non-deleted
    /// accounts. accountType and root are optional filters; the ::text casts let a null parameter
    /// switch its filter off. On failure the id is Guid.Empty and the result carries the message.
    /// </summary>
    private static async Task<(Guid account, IResult? result)> AccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string? code, string field, string? accountType, string? root, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (Guid.Empty, ApiErrors.Validation($"{field} is required."));
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM account\r\nWHERE company_id = @CompanyId AND code = @Code AND NOT is_group AND is_active AND NOT is_deleted\r\n  AND (@Type::text IS NULL OR account_type = @Type) AND (@Root::text IS NULL OR root = @Root)",
            new { CompanyId = companyId, Code = code.Trim(), Type = accountType, Root = root },
            transaction: tx, cancellationToken: ct));
        // The message names the type when one was given, otherwise the lower-cased root, so the
        // expense lookup reports "'6100' is not an active expense account in this company's
        // chart."
        return id is { } accountId
            ? (accountId, null)
            : (Guid.Empty, ApiErrors.Validation($"{field}: '{code}' is not an active {accountType ?? root!.ToLowerInvariant()} account in this company's chart."));
    }

    /// <summary>
    /// Returns categories with the codes and names of their three accounts; the inner joins leave
    /// out a category whose account row is missing. AssetCount ignores deleted and cancelled
    /// assets. A null id lists every category, and All set to true skips the active filter. Rows
    /// are ordered by code.
    /// </summary>
    private static async Task<List<AssetCategoryDto>> LoadCategoriesAsync(NpgsqlConnection conn, Guid companyId, Guid? id, bool includeInactive, CancellationToken ct) =>
        (await conn.QueryAsync<AssetCategoryDto>(new CommandDefinition(
            "SELECT k.id AS Id, k.code AS Code, k.name AS Name, k.name_ar AS NameAr,\r\n       aa.code AS AssetAccountCode, aa.name AS AssetAccountName,\r\n       ad.code AS AccumDepAccountCode, ad.name AS AccumDepAccountName,\r\n       ae.code AS DepExpenseAccountCode, ae.name AS DepExpenseAccountName,\r\n       k.default_method AS DefaultMethod, k.default_life_months AS DefaultLifeMonths,\r\n       k.default_residual_pct AS DefaultResidualPct, k.default_rb_rate AS DefaultRbRate, k.is_active AS IsActive,\r\n       (SELECT COUNT(*) FROM fixed_asset f WHERE f.category_id = k.id AND NOT f.is_deleted AND f.status <> 'CANCELLED')::int AS AssetCount\r\nFROM asset_category k\r\nJOIN account aa ON aa.id = k.asset_account_id\r\nJOIN account ad ON ad.id = k.accum_dep_account_id\r\nJOIN account ae ON ae.id = k.dep_expense_account_id\r\nWHERE k.company_id = @CompanyId AND NOT k.is_deleted\r\n  AND (@Id::uuid IS NULL OR k.id = @Id) AND (@All OR k.is_active)\r\nORDER BY k.code",
            new { CompanyId = companyId, Id = id, All = includeInactive }, cancellationToken: ct))).AsList();

    // ---------------- Fixed assets (master, opening-balance pattern) ----------------

    public static async Task<IResult> ListAsync(
        string? q, string? status, string? category, string? asOf, string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;
        // asOf defaults to today and bounds which ledger events are summed, so an earlier date
        // shows cost and accumulated depreciation as they stood at that date.
        if (!TryDate(asOf ?? Today(), out var date)) return ApiErrors.Validation("asOf must be YYYY-MM-DD.");
        // A blank status becomes null, which the query reads as every status except CANCELLED; ALL
        // brings cancelled assets in as well.
        var statusFilter = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        if (statusFilter is not (null or "DRAFT" or "ACTIVE" or "DISPOSED" or "CANCELLED" or "ALL"))
            return ApiErrors.Validation("status must be DRAFT, ACTIVE, DISPOSED, CANCELLED or ALL.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await LoadAssetRowsAsync(conn, companyId, null, date, statusFilter, category, q, ct);
        // The fully-depreciated filter runs in memory over the rows the query returned, using the
        // FullyDepreciated flag worked out in LoadAssetRowsAsync.
        if (string.Equals(kind, "fully-depreciated", StringComparison.OrdinalIgnoreCase))
            rows = rows.Where(r => r.FullyDepreciated).ToList();
        return Results.Ok(rows);
    }

    /// <summary>
    /// Returns the full detail, with ledger events and schedule, through LoadDetailAsync; a null
    /// there means the asset is missing, deleted or in another company.
    /// </summary>
    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await LoadDetailAsync(conn, companyId, id, ct);
        return row is null ? ApiErrors.NotFound("Asset not found.") : Results.Ok(row);
    }

    /// <summary>
    /// Edits an asset master inside one transaction, locking the asset row FOR UPDATE so another
    /// transaction locking or updating the same row waits until this one ends. What may change
    /// depends on state: DISPOSED and CANCELLED are refused, a draft can change everything, and an
    /// active asset keeps its cost, opening accumulation, purchase date and category.
    /// </summary>
    public static async Task<IResult> UpdateAsync(Guid id, FixedAssetSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // HasCharge is true once any non-deleted DEP or DISP ledger row exists for the asset;
        // ledger rows with other events do not count.
        var current = await conn.QuerySingleOrDefaultAsync<(string Status, string SourceKind, bool HasCharge, Guid? BranchId)?>(new CommandDefinition(
            "SELECT a.status, a.source_kind,\r\n       EXISTS (SELECT 1 FROM asset_ledger l WHERE l.asset_id = a.id AND l.event IN ('DEP', 'DISP') AND NOT l.is_deleted),\r\n       a.branch_id\r\nFROM fixed_asset a WHERE a.id = @Id AND a.company_id = @CompanyId AND NOT a.is_deleted\r\nFOR UPDATE OF a",
            new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (current is null) return ApiErrors.NotFound("Asset not found.");
        // Both the current branch and, further down, the requested branch are passed to
        // scope.RequireBranchAsync before anything is written.
        if (current.Value.BranchId is { } oldBranch) await scope.RequireBranchAsync(oldBranch, ct);
        if (current.Value.Status is "DISPOSED" or "CANCELLED") return ApiErrors.Conflict("ASSET_STATE", $"A {current.Value.Status.ToLowerInvariant()} asset cannot be edited.");
        var draft = current.Value.Status == "DRAFT";

        // The base currency's decimals drive the rounding of cost, opening accumulation and
        // residual during validation.
        var dp = await BaseDecimalsAsync(conn, tx, companyId, ct);
        // Passing id lets the duplicate-code check skip this asset's own row.
        var checkedAsset = await ValidateAssetAsync(conn, tx, companyId, id, req, dp, ct);
        if (checkedAsset.result is not null) return checkedAsset.result;
        var a = checkedAsset.value!;
        if (a.BranchId is { } newBranch) await scope.RequireBranchAsync(newBranch, ct);

        // A draft may still change its category, cost and dates; a posted asset's depreciation terms
        // are fixed once a charge references it.
        var termsOpen = draft || !current.Value.HasCharge;
        // Columns fall into three groups: descriptive fields always change, depreciation terms
        // change only while termsOpen, and cost, opening accumulation and purchase date only while
        // the asset is a draft. Example: an active asset with one posted DEP charge gets its new
        // name and location, but its life, method, rate, residual and start date stay as stored.
        // The code column is not touched here.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fixed_asset f SET\r\n  branch_id = @BranchId, name = @Name, name_ar = @NameAr, cost_center_id = @CostCenterId, location = @Location,\r\n  serial_no = @SerialNo, supplier_id = @SupplierId, notes = @Notes,\r\n  life_months   = CASE WHEN @TermsOpen THEN @Life   ELSE f.life_months END,\r\n  method        = CASE WHEN @TermsOpen THEN @Method ELSE f.method END,\r\n  rb_rate       = CASE WHEN @TermsOpen THEN @RbRate ELSE f.rb_rate END,\r\n  residual_value= CASE WHEN @TermsOpen THEN @Residual ELSE f.residual_value END,\r\n  dep_start_date= CASE WHEN @TermsOpen THEN @DepStart::date ELSE f.dep_start_date END,\r\n  cost          = CASE WHEN @Draft THEN @Cost ELSE f.cost END,\r\n  opening_accum_dep = CASE WHEN @Draft THEN @OpeningAccum ELSE f.opening_accum_dep END,\r\n  purchase_date = CASE WHEN @Draft THEN @PurchaseDate::date ELSE f.purchase_date END,\r\n  updated_by = @UserId\r\nWHERE f.id = @Id AND f.company_id = @CompanyId",
            new
            {
                Id = id, CompanyId = companyId, a.BranchId, a.Name, NameAr = a.NameAr, a.CostCenterId, a.Location,
                a.SerialNo, SupplierId = a.SupplierId, a.Notes, Life = a.Life, Method = a.Method, RbRate = a.RbRate,
                Residual = a.Residual, DepStart = a.DepStart, Cost = a.Cost, OpeningAccum = a.OpeningAccum,
                PurchaseDate = a.PurchaseDate, a.CategoryId, TermsOpen = termsOpen, Draft = draft, UserId = userId
            }, transaction: tx, cancellationToken: ct));
        // Only a draft changes category, and then its three control accounts are copied from the
        // new category; any other asset keeps the accounts stored on it.
        if (draft)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fixed_asset f SET category_id = k.id, asset_account_id = k.asset_account_id,\r\n       accum_dep_account_id = k.accum_dep_account_id, dep_expense_account_id = k.dep_expense_account_id\r\nFROM asset_category k WHERE k.id = @CategoryId AND f.id = @Id",
                new { a.CategoryId, Id = id }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);

        // The reload runs after commit so the response shows what was stored, including any terms
        // that termsOpen left unchanged.
        var row = await LoadDetailAsync(conn, companyId, id, ct);
        return Results.Ok(row);
    }

    /// <summary>Deletes a draft opening asset (posted assets are retired by cancelling their document).</summary>
    public static async Task<IResult> DeleteAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The draft and deletion checks sit in the WHERE clause, so one statement both tests and
        // deletes; zero rows covers unknown ids, other companies, already deleted and non-draft
        // assets alike, all answered with the same conflict.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fixed_asset SET is_deleted = true, updated_by = @UserId\r\nWHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND status = 'DRAFT'",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        return affected == 0
            ? ApiErrors.Conflict("ASSET_STATE", "Only a draft opening asset can be deleted. A posted asset is retired by cancelling its document or disposing of it.")
            : Results.NoContent();
    }

    /// <summary>
    /// The validated asset fields with category defaults filled in; dates are kept as YYYY-MM-DD
    /// text for the ::date casts in SQL.
    /// </summary>
    private sealed record AssetChecked(
        string Code, string Name, string? NameAr, Guid CategoryId, Guid? BranchId, Guid? CostCenterId, string? Location, string? SerialNo,
        Guid? SupplierId, string PurchaseDate, decimal Cost, decimal OpeningAccum, decimal Residual, int Life, string Method, decimal RbRate, string DepStart, string? Notes);

    /// <summary>
    /// Detail-only columns read beside the register row in LoadDetailAsync, including the cost and
    /// opening accumulation stored on the asset and whether any DEP or DISP charge exists.
    /// </summary>
    private sealed record AssetExtras(
        string? NameAr, string? SerialNo, string? Notes, string? BranchCode, string? SupplierCode, decimal OpeningAccumDep, decimal RbRate,
        string AssetAccountCode, string AccumDepAccountCode, string DepExpenseAccountCode, DateTime DepStartDate, decimal RegisteredCost, bool HasCharges);

    /// <summary>
    /// Dapper target for the register query; property names match the SQL aliases.
    /// </summary>
    private sealed class AssetRowRaw
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string CategoryCode { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string? CostCenterCode { get; set; }
        public string? Location { get; set; }
        public DateTime PurchaseDate { get; set; }
        public string SourceKind { get; set; } = "";
        public string? SourceDocNo { get; set; }
        public Guid? SourceDocId { get; set; }
        public string Status { get; set; } = "";
        public decimal ResidualValue { get; set; }
        public int LifeMonths { get; set; }
        public string Method { get; set; } = "";
        public DateTime DepStartDate { get; set; }
        public string? SupplierName { get; set; }
        /// <summary>
        /// RegisteredCost and RegisteredAccum come from the asset record, while LedgerCost and
        /// LedgerAccum are sums of ledger deltas up to the as-of date; LoadAssetRowsAsync picks
        /// between them by status.
        /// </summary>
        public decimal RegisteredCost { get; set; }
        public decimal RegisteredAccum { get; set; }
        public decimal LedgerCost { get; set; }
        public decimal LedgerAccum { get; set; }
    }

    // ---------------- Depreciation ----------------

    public static async Task<IResult> DepreciationPreviewAsync(string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // With no period given, the preview uses the month before the current one. The text must
        // parse as YYYY-MM, and the parsed parts themselves are not kept.
        var periodText = ! string.IsNullOrWhiteSpace(period) ? period.Trim() : Depreciation.PeriodOf(DateOnly.FromDateTime(DateTime.Today).AddMonths(-1));
        if (!Depreciation.TryParsePeriod(periodText, out _, out _)) return ApiErrors.Validation("period must be YYYY-MM.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var decimals = await BaseDecimalsAsync(conn, null, companyId, ct);
        List<DepPlanRow> plan;
        try
        {
            // An empty selection is passed; refusals from the planner arrive as
            // TalroriaPostingException and are mapped by ApiErrors.FromPosting instead of
            // escaping.
            plan = await AssetPlanner.PlanDepreciationAsync(conn, null, companyId, periodText, Array.Empty<Guid>(), decimals, ct);
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        // Categories are loaded in one query so the preview can show each row's category.
        var catByAsset = (await conn.QueryAsync<(Guid Id, string Code, string Name)>(new CommandDefinition(
                "SELECT a.id, k.code, k.name FROM fixed_asset a JOIN asset_category k ON k.id = a.category_id WHERE a.company_id = @CompanyId AND NOT a.is_deleted",
                new { CompanyId = companyId }, cancellationToken: ct)))
            .ToDictionary(r => r.Id, r => (r.Code, r.Name));
        // Rows the planner marks NotStarted are dropped. The closing written-down value takes this
        // month's charge off ledger cost minus ledger accumulation: cost 12000, accumulated 3000
        // and charge 200 give 8800. An asset missing from the category map gets an empty category
        // code and a null name.
        var rows = plan.Where(r => r.Outcome != DepOutcome.NotStarted).Select(r => new DepreciationPreviewRowDto(
            r.Asset.Id, r.Asset.Code, r.Asset.Name, catByAsset.GetValueOrDefault(r.Asset.Id).Code ?? "", r.MonthIndex, r.Charge,
            r.Asset.LedgerCost, r.Asset.LedgerAccum, r.Asset.LedgerCost - r.Asset.LedgerAccum - r.Charge,
            r.Outcome.ToString().ToUpperInvariant(), r.Message, catByAsset.GetValueOrDefault(r.Asset.Id).Name)).ToList();
        // The totals sum the charges of the rows shown, count the CHARGE rows, and count GAP and
        // OUTOFORDER rows together as a separate figure; the period end comes from
        // Depreciation.MonthEnd.
        return Results.Ok(new DepreciationPreviewDto(
            periodText, Iso(Depreciation.MonthEnd(periodText)), rows, rows.Sum(r => r.Charge),
            rows.Count(r => r.Outcome == "CHARGE"), rows.Count(r => r.Outcome is "GAP" or "OUTOFORDER")));
    }

    /// <summary>
    /// Splits a depreciation plan into one voucher per branch: the asset's branch books its charge,
    /// an unbranched asset goes with the caller's branch, and a caller limited to some branches
    /// books only assets in those branches.
    /// </summary>
    private static async Task<List<(Guid? BranchId, Guid[] AssetIds)>> DepreciationBranchGroupsAsync(
        NpgsqlConnection conn, RequestScope scope, Guid companyId, string period, Guid[] selected, int decimals, Guid? userBranch, CancellationToken ct)
    {
        // whole is a single group holding the caller's branch and the selection as given. It is
        // returned when the plan is empty, when a selected id has no plan row, or when no row has
        // a charging outcome, leaving the request ungrouped. Example: selected holds A and B but
        // the plan only has A, so whole comes back.
        var whole = new List<(Guid? BranchId, Guid[] AssetIds)> { (userBranch, selected) };
        var plan = await AssetPlanner.PlanDepreciationAsync(conn, null, companyId, period, selected, decimals, ct);
        if (plan.Count == 0 || (selected.Length > 0 && selected.Any(i => plan.All(r => r.Asset.Id != i))))
            return whole;

        // Branch limits apply only when the scope knows the user and that user is not granted all
        // branches.
        var user = await scope.UserAsync(ct);
        // An explicitly selected asset in a branch the caller may not use is refused; other assets
        // in such branches are left out.
        if (user is not null && !user.EffectiveAllBranches)
        {
            // Only explicitly selected assets are passed to RequireBranchAsync; the filter below
            // drops other assets in unusable branches without reporting them.
            foreach (var refused in plan.Where(r => r.Asset.BranchId is { } b && !user.CanUseBranch(b) && selected.Contains(r.Asset.Id)))
                await scope.RequireBranchAsync(refused.Asset.BranchId!.Value, ct);
            // Unbranched assets always pass this filter. If nothing is left, an empty list is
            // returned, not the whole fallback.
            plan = plan.Where(r => r.Asset.BranchId is not { } b || user.CanUseBranch(b)).ToList();
            if (plan.Count == 0) return new List<(Guid? BranchId, Guid[] AssetIds)>();
        }

        // Only rows with outcome Charge, Final or Completed become group members, and unbranched
        // rows fall under userBranch, so they merge with that branch's assets. Example: one asset
        // in branch X, one in Y and one unbranched, with caller branch X, give two groups: X with
        // two assets and Y with one.
        var byBranch = plan.Where(r => r.Outcome is DepOutcome.Charge or DepOutcome.Final or DepOutcome.Completed)
            .GroupBy(r => r.Asset.BranchId ?? userBranch).Select(g => (g.Key, g.Select(r => r.Asset.Id).ToArray())).ToList();
        return byBranch.Count == 0 ? whole : byBranch;
    }

    /// <summary>
    /// Returns null both for an unbranched asset and for an unknown or deleted id; DisposeAsync
    /// then falls back to the caller's branch in either case.
    /// </summary>
    private static async Task<Guid?> AssetBranchAsync(NpgsqlConnection conn, Guid companyId, Guid assetId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT branch_id FROM fixed_asset WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = assetId, CompanyId = companyId }, cancellationToken: ct));

    // ---------------- Disposals ----------------

    public static async Task<IResult> DisposalPreviewAsync(Guid id, string? date, decimal? proceeds, string? taxCode, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;
        // The date defaults to today and proceeds to zero; the tax code goes straight to the
        // planner, which also loads the asset.
        if (!TryDate(date ?? Today(), out var on)) return ApiErrors.Validation("date must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var dp = await BaseDecimalsAsync(conn, null, companyId, ct);
        try
        {
            var plan = await AssetPlanner.PlanDisposalAsync(conn, null, companyId, id, DateOnly.FromDateTime(on), proceeds ?? 0m, taxCode, dp, ct);
            // The gross receipt is proceeds plus VAT, so 1000 proceeds with 50 VAT give 1050; the
            // tax code is null when plan.Tax is null.
            return Results.Ok(new DisposalPreviewDto(plan.Asset.Id, plan.Asset.Code, plan.Asset.Name, Iso(on),
                plan.Cost, plan.Accum, plan.Wdv, plan.Proceeds, plan.Vat, plan.Proceeds + plan.Vat, plan.Gain, plan.Tax?.Code));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
    }

    /// <summary>
    /// Posts a disposal: checks input, resolves the customer, builds the ASD marker, inserts a
    /// draft doc in the asset's branch, submits it and returns the posted number with the doc's
    /// grand_total. A failure after the insert hands the draft to DiscardDraftAsync.
    /// </summary>
    public static async Task<IResult> DisposeAsync(Guid id, AssetDisposalRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;
        // Unlike the preview, the date has no default here, so a missing date fails the parse.
        // Negative proceeds are refused; zero is allowed.
        if (!TryDate(req.Date, out var on)) return ApiErrors.Validation("date must be YYYY-MM-DD.");
        var proceeds = req.Proceeds ?? 0m;
        if (proceeds < 0m) return ApiErrors.Validation("proceeds cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // A credit sale needs both a positive amount and a customer code; a cash sale may still
        // name a party, which is then attached to the doc.
        var onCredit = req.OnCredit == true;
        if (onCredit && proceeds <= 0m) return ApiErrors.Validation("A sale on credit needs the sale amount.");
        if (onCredit && string.IsNullOrWhiteSpace(req.PartyCode))
            return ApiErrors.Validation("Pick the customer the asset is sold to on credit.");

        // The party is found by code alone, with no kind filter, unlike the supplier lookup in
        // ValidateAssetAsync.
        Guid? partyId = null;
        if (!string.IsNullOrWhiteSpace(req.PartyCode))
        {
            partyId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = req.PartyCode!.Trim() }, cancellationToken: ct));
            if (partyId is null) return ApiErrors.Validation($"customer '{req.PartyCode}' was not found.");
        }
        // The posting marker also carries the receiving account and how the sale settles.
        var extra = JsonSerializer.Serialize(new
        {
            marker = "ASSET_DISPOSAL", assetId = id.ToString(), proceeds, taxCode = NullIfBlank(req.TaxCode),
            receiveAccountCode = onCredit ? null : NullIfBlank(req.ReceiveAccountCode),
            settlement = onCredit ? "CREDIT" : "CASH"
        }, WebJson);
        // The disposal is booked in the asset's own branch, which the caller must be allowed to use;
        // an unbranched asset goes with the caller's branch.
        var assetBranch = await AssetBranchAsync(conn, companyId, id, ct);
        // An unknown asset id also gives null here, so the draft falls to the caller's branch and
        // no branch check runs.
        if (assetBranch is { } ownBranch) await scope.RequireBranchAsync(ownBranch, ct);
        // The marker decides settlement: a credit sale carries settlement CREDIT and no receive
        // account even if one was sent, while a cash sale carries CASH and the given account code
        // or null.
        var docId = await InsertJournalDraftAsync(conn, companyId, assetBranch ?? branchId, userId, "ASD", Iso(on), extra, partyId, req.Notes, ct);
        // A TalroriaPostingException discards the draft and returns a mapped error. Any other
        // exception discards with CancellationToken.None so the cleanup is not cut short by the
        // request token, then rethrows; when the request was cancelled the filter is false and no
        // discard is attempted.
        try
        {
            // The draft was inserted with grand_total 0, so the total is read back after
            // submission to report what the posting left on the doc row.
            var result = await posting.SubmitAsync(docId, userId, ct);
            var total = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("SELECT grand_total FROM doc WHERE id = @Id", new { Id = docId }, cancellationToken: ct));
            return Results.Ok(new AssetDocPostedDto(result.DocId, result.DocNo, "ASD", Iso(on), total, null));
        }
        catch (TalroriaPostingException ex) { await DiscardDraftAsync(conn, docId, ct); return ApiErrors.FromPosting(ex); }
        catch when (!ct.IsCancellationRequested) { await DiscardDraftAsync(conn, docId, CancellationToken.None); throw; }
    }

    // ---------------- Opening assets ----------------

    public static async Task<IResult> OpeningPostAsync(AssetOpeningPostRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;
        // At least one id is required; duplicates are removed below, so an id sent twice is put in
        // the marker once.
        if (req.AssetIds is not { Count: > 0 }) return ApiErrors.Validation("Select at least one draft opening asset.");
        if (!TryDate(req.Date, out var on)) return ApiErrors.Validation("date must be YYYY-MM-DD.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // One voucher per asset branch; an asset without a branch goes with the caller's branch, and
        // the caller must be allowed to use every branch it posts for.
        var wanted = req.AssetIds.Distinct().ToArray();
        // Ids that are unknown, deleted or in another company are absent from branchOf and join
        // the caller's branch group, so they still go into that group's marker.
        var branchOf = (await conn.QueryAsync<(Guid Id, Guid? BranchId)>(new CommandDefinition(
            "SELECT id, branch_id FROM fixed_asset WHERE company_id = @CompanyId AND id = ANY(@Ids) AND NOT is_deleted",
            new { CompanyId = companyId, Ids = wanted }, cancellationToken: ct))).ToDictionary(r => r.Id, r => r.BranchId);
        // Example: A in branch X, B with no branch and C in branch Y, with caller branch X, give
        // two groups: X with A and B, then Y with C. Groups come in the order their first id
        // appears in wanted.
        var groups = wanted.GroupBy(i => branchOf.TryGetValue(i, out var b) ? b ?? branchId : branchId).ToList();

        // Vouchers are posted one group at a time, each with its own submit, and this method makes
        // no attempt to undo earlier vouchers when a later group fails.
        var docs = new List<AssetDocPostedDto>();
        foreach (var group in groups)
        {
            var docBranch = group.Key;
            var docIds = group.ToArray();
            // The branch check runs per group just before its voucher, so a check that fails for a
            // later group comes after earlier vouchers were posted.
            if (docBranch is { } b) await scope.RequireBranchAsync(b, ct);
            // The marker lists only this group's asset ids, as strings; the notes default to
            // "Opening fixed assets".
            var extra = JsonSerializer.Serialize(new { marker = "ASSET_OPENING", assetIds = docIds.Select(i => i.ToString()).ToArray() }, WebJson);
            var docId = await InsertJournalDraftAsync(conn, companyId, docBranch, userId, "AOB", Iso(on), extra, null, req.Notes ?? "Opening fixed assets", ct);
            try
            {
                var result = await posting.SubmitAsync(docId, userId, ct);
                var total = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("SELECT grand_total FROM doc WHERE id = @Id", new { Id = docId }, cancellationToken: ct));
                docs.Add(new AssetDocPostedDto(result.DocId, result.DocNo, "AOB", Iso(on), total, null));
            }
            catch (TalroriaPostingException ex)
            {
                // A first-group failure returns the engine's error unchanged. A later failure
                // keeps the engine's code but rewrites the message to list the numbers already
                // posted, followed by the engine's own message.
                await DiscardDraftAsync(conn, docId, ct);
                if (docs.Count == 0) return ApiErrors.FromPosting(ex);
                return ApiErrors.FromPosting(new TalroriaPostingException(ex.Code,
                    "Opening vouchers already posted: " + string.Join(", ", docs.Select(d => d.DocNo)) + ". The next branch could not be posted: " + ex.Message));
            }
            catch when (!ct.IsCancellationRequested) { await DiscardDraftAsync(conn, docId, CancellationToken.None); throw; }
        }

        // One voucher is returned as it is. Several come back as the first voucher's fields with
        // Total summed over all of them and Documents listing each; totals 5000 and 3000 give
        // Total 8000.
        if (docs.Count == 1) return Results.Ok(docs[0]);
        return Results.Ok(docs[0] with { Total = docs.Sum(d => d.Total), Documents = docs });
    }

    // ---------------- Documents (DEP / ASD / AOB) ----------------

    public static async Task<IResult> DocumentsAsync(string? type, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DepSchedule);
        if (gate is not null) return gate;

        // A blank type lists all three document types; other text is trimmed and upper-cased
        // before the check.
        var t = string.IsNullOrWhiteSpace(type) ? null : type.Trim().ToUpperInvariant();
        if (t is not (null or "DEP" or "ASD" or "AOB")) return ApiErrors.Validation("type must be DEP, ASD or AOB.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Drafts and deleted docs are excluded, ordered newest first by date then number, at most
        // 500 rows. Period is read from the doc's extra JSON. AssetCode is the smallest asset code
        // among the doc's ledger rows and AssetCount the number of distinct assets, so a voucher
        // covering many assets shows one code plus its count.
        var rows = await conn.QueryAsync<AssetDocRowDto>(new CommandDefinition(
            "SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS Type, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.status AS Status,\r\n       d.grand_total AS Total, d.extra->>'period' AS Period, (SELECT MIN(a.code) FROM asset_ledger l JOIN fixed_asset a ON a.id = l.asset_id WHERE l.doc_id = d.id) AS AssetCode, d.notes AS Notes,\r\n       (SELECT COUNT(DISTINCT l.asset_id)::int FROM asset_ledger l WHERE l.doc_id = d.id) AS AssetCount\r\nFROM doc d\r\nWHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type IN ('DEP', 'ASD', 'AOB')\r\n  AND (@Type::text IS NULL OR d.doc_type = @Type) AND d.status <> 'DRAFT'\r\nORDER BY d.doc_date DESC, d.doc_no DESC\r\nLIMIT 500",
            new { CompanyId = companyId, Type = t }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    // ---------------- Internals ----------------

    private static async Task<List<FixedAssetRowDto>> LoadAssetRowsAsync(NpgsqlConnection conn, Guid companyId, Guid? id, DateTime asOf, string? status, string? category, string? q, CancellationToken ct)
    {
        // LIKE metacharacters in the search text are escaped so '100%' matches as typed.
        string? pattern = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // The search text is wrapped in % for a contains match with backslash as the escape, so q
        // "100%" becomes "%100\%%" and needs a literal percent after 100. The ledger filters sit
        // in the LEFT JOIN's ON clause, so an asset without qualifying events still appears with
        // COALESCE zeros. The status test reads as (null and not cancelled) or ALL or an exact
        // match, since AND binds before OR. Category matches the trimmed, upper-cased code; rows
        // are ordered by code, capped at 2000.
        var raw = (await conn.QueryAsync<AssetRowRaw>(new CommandDefinition(
            "SELECT a.id AS Id, a.code AS Code, a.name AS Name, k.code AS CategoryCode, k.name AS CategoryName, cc.code AS CostCenterCode,\r\n       a.location AS Location, a.purchase_date AS PurchaseDate, a.source_kind AS SourceKind, d.doc_no AS SourceDocNo,\r\n       a.source_doc_id AS SourceDocId, a.status AS Status, a.residual_value AS ResidualValue, a.life_months AS LifeMonths,\r\n       a.method AS Method, a.dep_start_date AS DepStartDate, p.name AS SupplierName,\r\n       a.cost AS RegisteredCost, a.opening_accum_dep AS RegisteredAccum,\r\n       COALESCE(SUM(l.cost_delta), 0) AS LedgerCost, COALESCE(SUM(l.accum_delta), 0) AS LedgerAccum\r\nFROM fixed_asset a\r\nJOIN asset_category k ON k.id = a.category_id\r\nLEFT JOIN cost_center cc ON cc.id = a.cost_center_id\r\nLEFT JOIN doc d ON d.id = a.source_doc_id\r\nLEFT JOIN party p ON p.id = a.supplier_id\r\nLEFT JOIN asset_ledger l ON l.asset_id = a.id AND NOT l.is_deleted AND l.event_date <= @AsOf::date\r\nWHERE a.company_id = @CompanyId AND NOT a.is_deleted\r\n  AND (@Id::uuid IS NULL OR a.id = @Id)\r\n  AND (@Status::text IS NULL AND a.status <> 'CANCELLED' OR @Status = 'ALL' OR a.status = @Status)\r\n  AND (@Category::text IS NULL OR k.code = @Category)\r\n  AND (@Q::text IS NULL OR a.code ILIKE @Q ESCAPE '\\' OR a.name ILIKE @Q ESCAPE '\\' OR COALESCE(a.name_ar, '') ILIKE @Q ESCAPE '\\'\r\n       OR COALESCE(a.serial_no, '') ILIKE @Q ESCAPE '\\' OR COALESCE(a.location, '') ILIKE @Q ESCAPE '\\'\r\n       OR k.code ILIKE @Q ESCAPE '\\' OR k.name ILIKE @Q ESCAPE '\\' OR COALESCE(p.name, '') ILIKE @Q ESCAPE '\\'\r\n       OR COALESCE(cc.code, '') ILIKE @Q ESCAPE '\\')\r\nGROUP BY a.id, k.id, cc.id, d.id, p.id\r\nORDER BY a.code\r\nLIMIT 2000",
            new { CompanyId = companyId, Id = id, AsOf = asOf, Status = status, Category = category?.Trim().ToUpperInvariant(), Q = pattern },
            cancellationToken: ct))).ToList();
        return raw.Select(r =>
        {
            var draft = r.Status == "DRAFT";
            // A draft is shown with the cost and opening accumulation stored on the asset; every
            // other status uses the ledger sums up to asOf.
            var cost = draft ? r.RegisteredCost : r.LedgerCost;
            var accum = draft ? r.RegisteredAccum : r.LedgerAccum;
            // FullyDepreciated needs status ACTIVE, a positive cost and a written-down value at or
            // below the residual: cost 1000, accumulated 900 and residual 100 give WDV 100, which
            // counts, while accumulated 850 does not.
            return new FixedAssetRowDto(r.Id, r.Code, r.Name, r.CategoryCode, r.CategoryName, r.CostCenterCode, r.Location,
                Iso(r.PurchaseDate), r.SourceKind, r.SourceDocNo, r.SourceDocId, r.Status, cost, accum, cost - accum,
                r.ResidualValue, r.LifeMonths, r.Method, Iso(r.DepStartDate), r.Status == "ACTIVE" && cost > 0m && (cost - accum) <= r.ResidualValue, r.SupplierName);
        }).ToList();
    }

    /// <summary>
    /// Builds the detail from the register row, extra asset columns, the ledger events and a
    /// two-layer schedule; null when the register query finds no row.
    /// </summary>
    private static async Task<FixedAssetDetailDto?> LoadDetailAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        // asOf set a century ahead lets every ledger event count, and ALL lets a cancelled asset
        // still be opened.
        var row = (await LoadAssetRowsAsync(conn, companyId, id, DateTime.Today.AddYears(100), "ALL", null, null, ct)).FirstOrDefault();
        if (row is null) return null;

        // QuerySingleAsync expects exactly one row, looked up by the same id and company as the
        // register row found above.
        var extras = await conn.QuerySingleAsync<AssetExtras>(new CommandDefinition(
            "SELECT a.name_ar AS NameAr, a.serial_no AS SerialNo, a.notes AS Notes, b.code AS BranchCode, p.code AS SupplierCode,\r\n       a.opening_accum_dep AS OpeningAccumDep, a.rb_rate AS RbRate,\r\n       ac.code AS AssetAccountCode, ad.code AS AccumDepAccountCode, ae.code AS DepExpenseAccountCode,\r\n       a.dep_start_date AS DepStartDate, a.cost AS RegisteredCost,\r\n       EXISTS (SELECT 1 FROM asset_ledger l WHERE l.asset_id = a.id AND l.event IN ('DEP', 'DISP') AND NOT l.is_deleted) AS HasCharges\r\nFROM fixed_asset a\r\nJOIN account ac ON ac.id = a.asset_account_id\r\nJOIN account ad ON ad.id = a.accum_dep_account_id\r\nJOIN account ae ON ae.id = a.dep_expense_account_id\r\nLEFT JOIN branch b ON b.id = a.branch_id\r\nLEFT JOIN party p ON p.id = a.supplier_id\r\nWHERE a.id = @Id AND a.company_id = @CompanyId",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        var dp = await BaseDecimalsAsync(conn, null, companyId, ct);
        // Events come in posting order, with row_version breaking ties between rows posted at the
        // same time.
        var ledger = (await conn.QueryAsync<AssetEventDto>(new CommandDefinition(
            "SELECT l.event AS Event, l.period AS Period, to_char(l.event_date, 'YYYY-MM-DD') AS Date, d.doc_no AS DocNo, l.doc_id AS DocId,\r\n       l.cost_delta AS CostDelta, l.accum_delta AS AccumDelta, l.proceeds AS Proceeds, l.gain_loss AS GainLoss, l.is_reversal AS IsReversal\r\nFROM asset_ledger l JOIN doc d ON d.id = l.doc_id\r\nWHERE l.asset_id = @Id AND NOT l.is_deleted\r\nORDER BY l.posted_at, l.row_version",
            new { Id = id }, cancellationToken: ct))).AsList();

        // The schedule has two layers: posted charges, then the open plan beyond the last charge.
        var schedule = new List<AssetScheduleRowDto>();
        // Posted DEP rows are summed per period, so rows of the same period, such as a charge and
        // a reversal, net out; periods netting to zero are dropped. Ordinal order on YYYY-MM text
        // is calendar order.
        var charges = ledger.Where(e => e.Event == "DEP" && e.Period is not null)
            .GroupBy(e => e.Period!).Select(g => (Period: g.Key, Accum: g.Sum(e => e.AccumDelta))).Where(g => g.Accum != 0m)
            .OrderBy(g => g.Period, StringComparer.Ordinal).ToList();
        // A draft uses the stored cost and opening accumulation, other statuses the ledger figures
        // carried on the register row.
        var cost = row.Status == "DRAFT" ? extras.RegisteredCost : row.Cost;
        var openingAccum = row.Status == "DRAFT" ? extras.OpeningAccumDep : row.AccumulatedDepreciation;
        // For a disposed asset the terms, and the WDV column below, use the cost stored on the
        // asset instead of the ledger cost. The terms' opening accumulation always comes from the
        // asset record.
        var terms = new Depreciation.Terms(row.Status == "DISPOSED" ? extras.RegisteredCost : cost,
            extras.OpeningAccumDep, row.ResidualValue, row.LifeMonths, row.Method, extras.RbRate, DateOnly.FromDateTime(extras.DepStartDate));
        // The running total starts at the stored opening accumulation: opening 2000 followed by
        // charges of 100 and 100 gives rows at 2100 and 2200, each with WDV equal to cost minus
        // that running total.
        var accumRun = extras.OpeningAccumDep;
        foreach (var (period, delta) in charges)
        {
            accumRun += delta;
            schedule.Add(new AssetScheduleRowDto(period, Depreciation.MonthIndex(terms.DepStart, period), delta, accumRun,
                (row.Status == "DISPOSED" ? extras.RegisteredCost : cost) - accumRun, true));
        }
        // Only active and draft assets get projected rows; disposed and cancelled ones stop at
        // their posted charges.
        if (row.Status is "ACTIVE" or "DRAFT")
        {
            // The projection resumes one month after the last posted charge's index counted from
            // DepStart, or at month 1 with no charges: a last charge at index 14 starts it at 15.
            // It starts from openingAccum, which for an active asset is the ledger accumulation to
            // date.
            var firstOpen = charges.Count == 0 ? 1 : Depreciation.MonthIndex(terms.DepStart, charges[^1].Period) + 1;
            var remaining = Depreciation.Project(terms, dp, firstOpen, openingAccum, 600);
            foreach (var r in remaining)
                schedule.Add(new AssetScheduleRowDto(r.Period, r.Index, r.Charge, r.AccumEnd, r.WdvEnd, false));
        }

        // The first flag after the account codes is true for a draft or for an active asset
        // without DEP or DISP charges (&& binds before ||), which for active assets matches
        // termsOpen in UpdateAsync; the second flag is true only for drafts.
        return new FixedAssetDetailDto(row, extras.NameAr, extras.SerialNo, extras.Notes, extras.BranchCode, extras.SupplierCode,
            extras.OpeningAccumDep, extras.RbRate, extras.AssetAccountCode, extras.AccumDepAccountCode, extras.DepExpenseAccountCode,
            row.Status == "DRAFT" || row.Status == "ACTIVE" && !extras.HasCharges, row.Status == "DRAFT", ledger, schedule, extras.RegisteredCost);
    }

    /// <summary>
    /// Validates an asset request in order and returns the first error. The category must be
    /// active, and it supplies the defaults for method, life, residual and reducing-balance rate.
    /// </summary>
    private static async Task<(AssetChecked? value, IResult? result)> ValidateAssetAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid? id, FixedAssetSaveRequest req, int dp, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Name)) return (null, ApiErrors.Validation("name is required."));
        if (string.IsNullOrWhiteSpace(req.CategoryCode)) return (null, ApiErrors.Validation("categoryCode is required."));
        // The category code is trimmed and upper-cased before lookup, so "veh" finds category VEH.
        var cat = await conn.QuerySingleOrDefaultAsync<(Guid id, string method, int life, decimal residualPct, decimal rbRate)?>(new CommandDefinition(
            "SELECT id, default_method, default_life_months, default_residual_pct, default_rb_rate FROM asset_category\r\nWHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = req.CategoryCode!.Trim().ToUpperInvariant() }, transaction: tx, cancellationToken: ct));
        if (cat is null) return (null, ApiErrors.Validation($"asset category '{req.CategoryCode}' was not found or is inactive."));

        // An optional code is upper-cased and must be unique among non-deleted assets. IS DISTINCT
        // FROM treats a null id as unequal to every row, so a new asset is compared with all
        // others while an edit skips its own row.
        var code = NullIfBlank(req.Code)?.ToUpperInvariant();
        if (code is not null)
        {
            var dup = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM fixed_asset WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted AND id IS DISTINCT FROM @Id)",
                new { CompanyId = companyId, Code = code, Id = id }, transaction: tx, cancellationToken: ct));
            if (dup) return (null, ApiErrors.Validation($"An asset with code '{code}' already exists."));
        }
        // Dates parse strictly as YYYY-MM-DD; the depreciation start defaults to the purchase date
        // and may not come before it.
        if (!TryDate(req.PurchaseDate, out var purchase)) return (null, ApiErrors.Validation("purchaseDate must be YYYY-MM-DD."));
        var depStartText = NullIfBlank(req.DepStartDate) ?? req.PurchaseDate;
        if (!TryDate(depStartText, out var depStart)) return (null, ApiErrors.Validation("depStartDate must be YYYY-MM-DD."));
        if (depStart < purchase) return (null, ApiErrors.Validation("Depreciation cannot start before the purchase date."));

        // Amounts are rounded to the base-currency decimals before the checks, so the checks
        // compare the rounded figures.
        var cost = MoneyMath.Round(req.Cost ?? 0m, dp);
        if (cost <= 0m) return (null, ApiErrors.Validation("cost must be greater than zero."));
        var opening = MoneyMath.Round(req.OpeningAccumDep ?? 0m, dp);
        // Without a residual value, it is the cost times the category percentage: cost 10000 at 10
        // % gives 1000.
        var residual = MoneyMath.Round(req.ResidualValue ?? cost * cat.Value.residualPct / 100m, dp);
        if (opening < 0m || opening > cost) return (null, ApiErrors.Validation("openingAccumDep must be between zero and the cost."));
        if (residual < 0m || residual > cost) return (null, ApiErrors.Validation("residualValue must be between zero and the cost."));
        // Opening plus residual may equal the cost but not exceed it: cost 1000, opening 600 and
        // residual 500 fail, while residual 400 passes.
        if (opening + residual > cost) return (null, ApiErrors.Validation("Accumulated depreciation plus the residual value cannot exceed the cost."));

        // A blank method takes the category default; other text is trimmed and upper-cased.
        var method = string.IsNullOrWhiteSpace(req.Method) ? cat.Value.method : req.Method!.Trim().ToUpperInvariant();
        if (method is not ("SL" or "RB")) return (null, ApiErrors.Validation("method must be SL (straight line) or RB (reducing balance)."));
        var life = req.LifeMonths ?? cat.Value.life;
        if (life is < 1 or > 1200) return (null, ApiErrors.Validation("lifeMonths must be between 1 and 1200."));
        // The rate only matters for RB; for SL it is stored as 0 whatever was sent. For RB the
        // request's rate wins over the category default and must be above 0 and at most 100.
        var rbRate = method == "RB" ? req.RbRate ?? cat.Value.rbRate : 0m;
        if (method == "RB" && rbRate is <= 0m or > 100m)
            return (null, ApiErrors.Validation("A reducing-balance asset needs an annual rate above 0 and up to 100."));

        // Branch, cost center and supplier are optional; each given code must resolve within the
        // company, and the supplier must be a party of kind SUPPLIER.
        Guid? branchId = null, costCenterId = null, supplierId = null;
        if (!string.IsNullOrWhiteSpace(req.BranchCode))
        {
            branchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM branch WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = req.BranchCode!.Trim() }, transaction: tx, cancellationToken: ct));
            if (branchId is null) return (null, ApiErrors.Validation($"branch '{req.BranchCode}' was not found."));
        }
        if (!string.IsNullOrWhiteSpace(req.CostCenterCode))
        {
            costCenterId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM cost_center WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = req.CostCenterCode!.Trim() }, transaction: tx, cancellationToken: ct));
            if (costCenterId is null) return (null, ApiErrors.Validation($"cost center '{req.CostCenterCode}' was not found."));
        }
        if (!string.IsNullOrWhiteSpace(req.SupplierCode))
        {
            supplierId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM party WHERE company_id = @CompanyId AND code = @Code AND kind = 'SUPPLIER' AND NOT is_deleted",
                new { CompanyId = companyId, Code = req.SupplierCode!.Trim() }, transaction: tx, cancellationToken: ct));
            if (supplierId is null) return (null, ApiErrors.Validation($"supplier '{req.SupplierCode}' was not found."));
        }

        // Text fields are trimmed with blanks turned into null, and both dates leave in ISO form.
        return (new AssetChecked(code!, req.Name.Trim(), NullIfBlank(req.NameAr), cat.Value.id, branchId, costCenterId, NullIfBlank(req.Location), NullIfBlank(req.SerialNo),
            supplierId, Iso(purchase), cost, opening, residual, life, method, rbRate, Iso(depStart), NullIfBlank(req.Notes)), null);
    }

    /// <summary>
    /// Inserts the DRAFT doc row that the posting handlers submit, and returns its id. The row
    /// starts with fx_rate 1 and grand_total 0, and its number is "DRAFT-" plus a new GUID's 32 hex
    /// digits, so each draft gets a distinct number.
    /// </summary>
    private static async Task<Guid> InsertJournalDraftAsync(
        NpgsqlConnection conn, Guid companyId, Guid? branchId, Guid userId,
        string docType, string date, string extra, Guid? partyId, string? notes, CancellationToken ct)
    {
        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        // A base currency that is blank or not exactly three characters after trimming falls back
        // to AED; otherwise it is used upper-cased.
        var currency = string.IsNullOrWhiteSpace(baseCurrency) || baseCurrency.Trim().Length != 3 ? "AED" : baseCurrency.Trim().ToUpperInvariant();

        const string Sql =
            "INSERT INTO doc (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, grand_total, notes, extra, updated_by)\r\nVALUES (@CompanyId, @BranchId, @DocType, @DocNo, @Date::date, 'DRAFT', @PartyId, @Currency, 1, 0, @Notes, @Extra::jsonb, @UserId)\r\nRETURNING id";
        return await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(Sql,
            new { CompanyId = companyId, BranchId = branchId, DocType = docType, DocNo = $"DRAFT-{Guid.NewGuid():N}", Date = date,
                PartyId = partyId, Currency = currency, Notes = notes, Extra = extra, UserId = userId }, cancellationToken: ct));
    }

    /// <summary>
    /// Hands the cleanup of a refused draft to InventoryTransactionsApi.DiscardRefusedDraftAsync.
    /// </summary>
    private static Task DiscardDraftAsync(NpgsqlConnection conn, Guid docId, CancellationToken ct)
        => InventoryTransactionsApi.DiscardRefusedDraftAsync(conn, docId, ct);

    /// <summary>
    /// Reads the decimal places of the company's base currency, used to round money amounts.
    /// </summary>
    private static async Task<int> BaseDecimalsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        var d = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT cur.decimals::int FROM company c JOIN currency cur ON cur.code = c.base_currency WHERE c.id = @CompanyId",
            new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // Falls back to 2 when the company or its currency row is missing, or when decimals is
        // null.
        return d ?? 2;
    }

    /// <summary>
    /// Formats with the invariant culture so the text is always YYYY-MM-DD, whatever the server's
    /// culture.
    /// </summary>
    private static string Today() => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims, then accepts only the exact YYYY-MM-DD form; null text fails, and so does a one-digit
    /// month or day.
    /// </summary>
    private static bool TryDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims the rest, so optional fields are
    /// stored either trimmed or absent.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
