/*
 * Serves the inventory masters: branches, the warehouses under them and the racks inside
 * warehouses, all scoped to the caller's company. Each handler checks the InventoryMasters feature
 * gate and validates the request, then works on one pooled connection. It resolves codes to ids
 * within the company, runs the SQL and reloads the saved row through the same SELECT text that
 * listing uses, so responses match list rows. Codes are unique among non-deleted rows, and a
 * database unique violation is reported as a deleted-code conflict. Branch default-warehouse links
 * are set and cleared here as side effects of warehouse changes.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

// Warehouses & Branches: hierarchy Branch → Warehouse → Rack scoped by company_id.
// Deleted rows keep their codes, and branches can clear their default warehouse.
internal static class WarehousesApi
{
    /// <summary>
    /// Allowed warehouse types, in the order the validation message lists them; NormalizeType
    /// compares upper-cased input against these with ordinal matching.
    /// </summary>
    private static readonly string[] WarehouseTypes =
        ["MAIN", "VAN", "TRANSIT", "DAMAGED", "CONSIGNMENT"];
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so addresses are stored and
    /// parsed with the same JSON shape the API uses.
    /// </summary>
    private static readonly JsonSerializerOptions BranchAddressJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// LEFT JOIN keeps a branch even when its default warehouse is missing, deleted or in another
    /// company; DefaultWarehouseCode is then null. Callers append ORDER BY or an extra AND after
    /// the WHERE clause.
    /// </summary>
    private const string SelectBranches =
        """
        SELECT b.id AS Id,
               b.code AS Code,
               b.name AS Name,
               b.name_ar AS NameAr,
               b.phone AS Phone,
               b.trn_suffix AS TrnSuffix,
               b.series_prefix AS SeriesPrefix,
               w.code AS DefaultWarehouseCode,
               b.is_active AS IsActive,
               b.address::text AS AddressJson
        FROM branch b
        LEFT JOIN warehouse w ON w.id = b.default_warehouse_id AND w.company_id = b.company_id AND NOT w.is_deleted
        WHERE b.company_id = @CompanyId AND NOT b.is_deleted
        """;

    /// <summary>
    /// Must be followed by GroupWarehouses because of COUNT; any extra filter goes between the two.
    /// COALESCE turns the NULL from a missing branch or missing default into false. The rack join
    /// filters deleted racks in its ON clause, so RackCount counts only live racks and is 0 when
    /// there are none.
    /// </summary>
    private const string SelectWarehouses =
        """
        SELECT w.id AS Id,
               w.code AS Code,
               w.name AS Name,
               w.name_ar AS NameAr,
               w.type AS Type,
               b.code AS BranchCode,
               b.name AS BranchName,
               w.allow_negative AS AllowNegative,
               w.rack_enabled AS RackEnabled,
               COALESCE(b.default_warehouse_id = w.id, false) AS IsDefaultForBranch,
               w.is_active AS IsActive,
               COUNT(r.id)::int AS RackCount,
               w.row_version AS RowVersion
        FROM warehouse w
        LEFT JOIN branch b ON b.id = w.branch_id AND b.company_id = w.company_id AND NOT b.is_deleted
        LEFT JOIN rack r ON r.warehouse_id = w.id AND NOT r.is_deleted
        WHERE w.company_id = @CompanyId AND NOT w.is_deleted
        """;

    /// <summary>
    /// Lists every non-aggregated column the select uses, including b.default_warehouse_id for the
    /// IsDefaultForBranch expression; a column added to SelectWarehouses must be added here too.
    /// </summary>
    private const string GroupWarehouses =
        """
        GROUP BY w.id, w.code, w.name, w.name_ar, w.type, b.code, b.name,
                 w.allow_negative, w.rack_enabled, b.default_warehouse_id, w.is_active, w.row_version
        """;

    /// <summary>
    /// Inner JOIN, so racks whose warehouse is deleted or in another company drop out of lists and
    /// single loads.
    /// </summary>
    private const string SelectRacks =
        """
        SELECT r.id AS Id,
               w.code AS WarehouseCode,
               w.name AS WarehouseName,
               r.code AS Code,
               r.description AS Description,
               r.capacity_note AS CapacityNote,
               r.is_active AS IsActive
        FROM rack r
        JOIN warehouse w ON w.id = r.warehouse_id AND w.company_id = r.company_id AND NOT w.is_deleted
        WHERE r.company_id = @CompanyId AND NOT r.is_deleted
        """;

    /// <summary>
    /// Returns branches, warehouses and racks in one response, ordered by code, with inactive
    /// warehouses after active ones.
    /// </summary>
    public static async Task<IResult> ListAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct, string? status = null)
    {
        var gated = ApiErrors.FeatureGate(ent, Feature.InventoryMasters);
        if (gated is not null) return gated;
        // An invalid status value returns its error before any database work.
        var (statusFilter, bad) = MasterActive.ParseStatus(status);
        if (bad is not null) return bad;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Branch rows come back raw so that ToBranchDto can parse the stored address JSON.
        var branchRows = await conn.QueryAsync<BranchRow>(
            SelectBranches + "\nORDER BY b.code",
            new { CompanyId = companyId }, cancellationToken: ct);
        var branches = branchRows.Select(ToBranchDto).ToList();
        var warehouses = await conn.QueryAsync<WarehouseDto>(
            SelectWarehouses + "\n" + GroupWarehouses + "\nORDER BY w.is_active DESC, w.code",
            new { CompanyId = companyId }, cancellationToken: ct);
        var racks = await conn.QueryAsync<RackDto>(
            SelectRacks + "\nORDER BY w.code, r.code",
            new { CompanyId = companyId }, cancellationToken: ct);
        // The status filter runs in memory on each list; the queries themselves return active and
        // inactive rows alike.
        return Results.Ok(new WarehouseMastersDto(
            MasterActive.Filter(branches, statusFilter, b => b.IsActive).ToList(),
            MasterActive.Filter(warehouses, statusFilter, w => w.IsActive).ToList(),
            MasterActive.Filter(racks, statusFilter, r => r.IsActive).ToList()));
    }

    /// <summary>
    /// Creates an active branch with a normalized code and an optional default warehouse that must
    /// be active.
    /// </summary>
    public static async Task<IResult> CreateBranchAsync(CreateBranchRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.InventoryMasters);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var code = NormalizeCode(req.Code);

        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            // Checks only non-deleted branches; a code still held by a deleted row gets past this
            // check and fails on insert, which the catch below handles.
            if (await ExistsAsync(conn, "branch", companyId, code, ct))
                return ApiErrors.Validation($"branch code '{code}' already exists in this company.");
            // A blank DefaultWarehouseCode resolves to (null, null), so the branch is created with
            // no default.
            var resolved = await ResolveWarehouseIdAsync(conn, companyId, req.DefaultWarehouseCode, ct, requireActive: true);
            if (resolved.Error is not null) return resolved.Error;
            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO branch
                  (company_id, code, name, name_ar, address, phone, trn_suffix, series_prefix,
                   default_warehouse_id, is_active, updated_by)
                VALUES
                  (@CompanyId, @Code, @Name, @NameAr, @Address::jsonb, @Phone, @TrnSuffix, @SeriesPrefix,
                   @DefaultWarehouseId, true, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Code = code,
                    Name = req.Name.Trim(),
                    req.NameAr,
                    Address = BranchAddressValue(req.Address),
                    req.Phone,
                    req.TrnSuffix,
                    req.SeriesPrefix,
                    DefaultWarehouseId = resolved.Id,
                    UserId = userId,
                }, cancellationToken: ct);
            // Reloads through SelectBranches so the response carries the default warehouse code
            // and the parsed address, not just the id.
            var location = $"/api/v1/branches/{id}";
            var dto = await LoadBranchByIdAsync(conn, companyId, id, ct);
            return Results.Created(location, dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.DeletedCodeConflict("branch", code);
        }
    }

    /// <summary>
    /// Rewrites every editable branch field at once; the code is not editable, and no row-version
    /// check is made.
    /// </summary>
    public static async Task<IResult> UpdateBranchAsync(Guid id, UpdateBranchRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.InventoryMasters);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Checked first so that a missing branch is a 404 and not a later single-row failure.
        if (!await ExistsByIdAsync(conn, "branch", companyId, id, ct))
            return ApiErrors.NotFound($"Branch {id} not found.");
        // Runs before the write so that a rejected active-state change returns without touching
        // the row.
        var masterGuard = await MasterActive.GuardUpdateAsync(conn, null, companyId, userId, "branch", id, req.IsActive, ct);
        if (masterGuard is not null) return masterGuard;
        // A blank DefaultWarehouseCode clears the branch default, because DefaultWarehouseId is
        // then written as NULL.
        var resolved = await ResolveWarehouseIdAsync(conn, companyId, req.DefaultWarehouseCode, ct, requireActive: true);
        if (resolved.Error is not null) return resolved.Error;

        await conn.ExecuteAsync(
            """
            UPDATE branch
            SET name = @Name,
                name_ar = @NameAr,
                address = @Address::jsonb,
                phone = @Phone,
                trn_suffix = @TrnSuffix,
                series_prefix = @SeriesPrefix,
                default_warehouse_id = @DefaultWarehouseId,
                is_active = @IsActive,
                updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                Name = req.Name.Trim(),
                req.NameAr,
                Address = BranchAddressValue(req.Address),
                req.Phone,
                req.TrnSuffix,
                req.SeriesPrefix,
                DefaultWarehouseId = resolved.Id,
                req.IsActive,
                UserId = userId,
            }, cancellationToken: ct);

        // The row was confirmed to exist above, so the single-row reload is expected to find it.
        var dto = await LoadBranchByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Creates a warehouse, optionally under a branch, and can make it that branch's default in the
    /// same request.
    /// </summary>
    public static async Task<IResult> CreateWarehouseAsync(CreateWarehouseRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.InventoryMasters);
        if (gate is not null) return gate;
        // Validation runs on the raw request, before any code is normalized or the database is
        // opened.
        var validation = ValidateWarehouse(req.Code, req.Name, req.Type, req.DefaultForBranch, req.BranchCode);
        if (validation is not null) return validation;
        // The null-forgiving operator holds because ValidateWarehouse already rejected a type that
        // NormalizeType maps to null; a blank type becomes MAIN.
        var type = NormalizeType(req.Type)!;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var code = NormalizeCode(req.Code);

        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            if (await ExistsAsync(conn, "warehouse", companyId, code, ct))
                return ApiErrors.Validation($"warehouse code '{code}' already exists in this company.");
            // A blank BranchCode gives a warehouse with no branch; a code that is unknown or
            // inactive is an error.
            var branch = await ResolveBranchIdAsync(conn, companyId, req.BranchCode, ct);
            if (branch.Error is not null) return branch.Error;

            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO warehouse
                  (company_id, branch_id, code, name, name_ar, type, allow_negative,
                   rack_enabled, is_active, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @Code, @Name, @NameAr, @Type, @AllowNegative,
                   @RackEnabled, true, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    BranchId = branch.Id,
                    Code = code,
                    Name = req.Name.Trim(),
                    req.NameAr,
                    Type = type,
                    req.AllowNegative,
                    req.RackEnabled,
                    UserId = userId,
                }, cancellationToken: ct);

            // The default link needs the new id, so it is written after the insert; validation
            // guarantees a branch code when DefaultForBranch is true.
            if (req.DefaultForBranch && branch.Id is Guid branchId)
                await SetBranchDefaultAsync(conn, companyId, branchId, id, userId, ct);

            var location = $"/api/v1/warehouses/{id}";
            var dto = await LoadWarehouseByIdAsync(conn, companyId, id, ct);
            return Results.Created(location, dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.DeletedCodeConflict("warehouse", code);
        }
    }

    /// <summary>
    /// Updates a warehouse with an optional optimistic row-version check and keeps branch default
    /// links consistent when the warehouse changes branch.
    /// </summary>
    public static async Task<IResult> UpdateWarehouseAsync(Guid id, UpdateWarehouseRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.InventoryMasters);
        if (gate is not null) return gate;
        // The code cannot change on update, so a dummy non-blank code satisfies the code check in
        // ValidateWarehouse.
        var validation = ValidateWarehouse("x", req.Name, req.Type, req.DefaultForBranch, req.BranchCode);
        if (validation is not null) return validation;
        var type = NormalizeType(req.Type)!;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The current branch is read before the update so that a move away from it can clear that
        // branch's default afterwards.
        var current = await conn.QuerySingleOrDefaultAsync<WarehouseState>(
            """
            SELECT id AS Id, branch_id AS BranchId
            FROM warehouse
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        if (current is null) return ApiErrors.NotFound($"Warehouse {id} not found.");

        var masterGuard = await MasterActive.GuardUpdateAsync(conn, null, companyId, userId, "warehouse", id, req.IsActive, ct);
        if (masterGuard is not null) return masterGuard;
        var branch = await ResolveBranchIdAsync(conn, companyId, req.BranchCode, ct);
        if (branch.Error is not null) return branch.Error;

        // With ExpectedRowVersion null the version condition is skipped and the update is
        // last-writer-wins.
        var rows = await conn.ExecuteAsync(
            """
            UPDATE warehouse
            SET branch_id = @BranchId,
                name = @Name,
                name_ar = @NameAr,
                type = @Type,
                allow_negative = @AllowNegative,
                rack_enabled = @RackEnabled,
                is_active = @IsActive,
                updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
              AND (@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                BranchId = branch.Id,
                Name = req.Name.Trim(),
                req.NameAr,
                Type = type,
                req.AllowNegative,
                req.RackEnabled,
                req.IsActive,
                UserId = userId,
                req.ExpectedRowVersion,
            }, cancellationToken: ct);
        // The row existed moments ago, so zero affected rows is read as a row-version mismatch or
        // a delete made in between.
        if (rows == 0)
            return ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                "This warehouse was changed by someone else. Reload it and try again.");

        // Example: warehouse W, the default of branch A, moves to branch B. A's default is cleared
        // here. Clearing happens only if A still points at W, and also happens when BranchCode is
        // blank, because a null branch.Id differs from A.
        if (current.BranchId is Guid currentBranchId && currentBranchId != branch.Id)
            await ClearBranchDefaultAsync(conn, companyId, currentBranchId, id, userId, ct);
        // When not asked to be default, this clears the target branch's default only if it already
        // pointed at this warehouse; a different warehouse's default is left alone.
        if (req.DefaultForBranch && branch.Id is Guid nextBranchId)
            await SetBranchDefaultAsync(conn, companyId, nextBranchId, id, userId, ct);
        else if (branch.Id is Guid branchIdForClear)
            await ClearBranchDefaultAsync(conn, companyId, branchIdForClear, id, userId, ct);

        var dto = await LoadWarehouseByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Creates a rack in an active warehouse and marks that warehouse as rack-enabled.
    /// </summary>
    public static async Task<IResult> CreateRackAsync(CreateRackRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.InventoryMasters);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var code = NormalizeCode(req.Code);

        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            // The resolver returns (null, null) for a blank code, which is why a null id is
            // checked separately as a missing-field error.
            var warehouse = await ResolveWarehouseIdAsync(conn, companyId, req.WarehouseCode, ct, requireActive: true);
            if (warehouse.Error is not null) return warehouse.Error;
            if (warehouse.Id is null) return ApiErrors.Validation("warehouseCode is required.");
            // Rack codes are unique per warehouse, not per company, so the same code may repeat in
            // other warehouses.
            if (await RackExistsAsync(conn, warehouse.Id.Value, code, except: null, ct))
                return ApiErrors.Validation($"rack code '{code}' already exists in this warehouse.");
            var id = await conn.ExecuteScalarAsync<Guid>(
                """
                INSERT INTO rack
                  (company_id, warehouse_id, code, description, capacity_note, is_active, updated_by)
                VALUES
                  (@CompanyId, @WarehouseId, @Code, @Description, @CapacityNote, true, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    WarehouseId = warehouse.Id,
                    Code = code,
                    req.Description,
                    req.CapacityNote,
                    UserId = userId,
                }, cancellationToken: ct);
            // Any warehouse that gains a rack has rack_enabled set to true, even if the request
            // created it with racks disabled.
            await EnableRacksAsync(conn, companyId, warehouse.Id.Value, userId, ct);
            var location = $"/api/v1/warehouses/racks/{id}";
            var dto = await LoadRackByIdAsync(conn, companyId, id, ct);
            return Results.Created(location, dto);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.DeletedCodeConflict("rack", code);
        }
    }

    /// <summary>
    /// Updates a rack and can move it to another warehouse and rename its code, after checking the
    /// code is free in the target warehouse.
    /// </summary>
    public static async Task<IResult> UpdateRackAsync(Guid id, UpdateRackRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.InventoryMasters);
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var code = NormalizeCode(req.Code);

        await using var conn = await db.OpenConnectionAsync(ct);
        if (!await ExistsByIdAsync(conn, "rack", companyId, id, ct))
            return ApiErrors.NotFound($"Rack {id} not found.");
        var warehouse = await ResolveWarehouseIdAsync(conn, companyId, req.WarehouseCode, ct, requireActive: true);
        if (warehouse.Error is not null) return warehouse.Error;
        if (warehouse.Id is null) return ApiErrors.Validation("warehouseCode is required.");
        // Passing this rack's own id as except lets a rack keep its code without colliding with
        // itself.
        if (await RackExistsAsync(conn, warehouse.Id.Value, code, except: id, ct))
            return ApiErrors.Validation($"rack code '{code}' already exists in this warehouse.");

        // Only the write is guarded, since the checks above cannot see codes held by deleted
        // racks.
        try
        {
            await conn.ExecuteAsync(
                """
                UPDATE rack
                SET warehouse_id = @WarehouseId,
                    code = @Code,
                    description = @Description,
                    capacity_note = @CapacityNote,
                    is_active = @IsActive,
                    updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new
                {
                    Id = id,
                    CompanyId = companyId,
                    WarehouseId = warehouse.Id,
                    Code = code,
                    req.Description,
                    req.CapacityNote,
                    req.IsActive,
                    UserId = userId,
                }, cancellationToken: ct);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            return ApiErrors.DeletedCodeConflict("rack", code);
        }
        // The target warehouse becomes rack-enabled; the warehouse the rack left keeps its flag.
        await EnableRacksAsync(conn, companyId, warehouse.Id.Value, userId, ct);
        var dto = await LoadRackByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Returns the first failed rule as a validation result, or null when all pass; the checks run
    /// in order code, name, type, then branch requirement.
    /// </summary>
    private static IResult? ValidateWarehouse(string code, string name, string? typeRaw,
        bool defaultForBranch, string? branchCode)
    {
        if (string.IsNullOrWhiteSpace(code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(name)) return ApiErrors.Validation("name is required.");
        if (NormalizeType(typeRaw) is null)
            return ApiErrors.Validation("type must be one of: " + string.Join(", ", WarehouseTypes) + ".");
        if (defaultForBranch && string.IsNullOrWhiteSpace(branchCode))
            return ApiErrors.Validation("branchCode is required when defaultForBranch is true.");
        return null;
    }

    /// <summary>
    /// Maps an optional branch code to its id within the company: blank gives (null, null), and an
    /// unknown or inactive code gives (null, error).
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveBranchIdAsync(NpgsqlConnection conn,
        Guid companyId, string? branchCode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(branchCode)) return (null, null);
        var code = NormalizeCode(branchCode);
        var id = await conn.ExecuteScalarAsync<Guid?>(
            """
            SELECT id
            FROM branch
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = code }, cancellationToken: ct);
        // One message covers both the not-found and the inactive case, since the query cannot tell
        // them apart.
        return id is null
            ? (null, ApiErrors.Validation($"branchCode '{code}' was not found or is inactive."))
            : (id, null);
    }

    /// <summary>
    /// Same contract as ResolveBranchIdAsync; requireActive adds the is_active filter, and every
    /// caller here passes true.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveWarehouseIdAsync(NpgsqlConnection conn,
        Guid companyId, string? warehouseCode, CancellationToken ct, bool requireActive)
    {
        if (string.IsNullOrWhiteSpace(warehouseCode)) return (null, null);
        var code = NormalizeCode(warehouseCode);
        var sql = """
            SELECT id
            FROM warehouse
            WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted
            """ + (requireActive ? "\n  AND is_active" : "");
        var id = await conn.ExecuteScalarAsync<Guid?>(sql,
            new { CompanyId = companyId, Code = code }, cancellationToken: ct);
        return id is null
            ? (null, ApiErrors.Validation($"warehouseCode '{code}' was not found or is inactive."))
            : (id, null);
    }

    /// <summary>
    /// The table name is spliced into the SQL text, so callers pass only fixed names, here "branch"
    /// and "warehouse"; code and company go as parameters.
    /// </summary>
    private static Task<bool> ExistsAsync(NpgsqlConnection conn, string table, Guid companyId, string code,
        CancellationToken ct)
    {
        // Expects an already normalized code, since it compares with plain equality.
        return conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM " + table
            + " WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct);
    }

    /// <summary>
    /// Deleted rows count as absent, so updates to a soft-deleted branch or rack return 404.
    /// </summary>
    private static Task<bool> ExistsByIdAsync(NpgsqlConnection conn, string table, Guid companyId, Guid id,
        CancellationToken ct)
    {
        return conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM " + table
            + " WHERE company_id = @CompanyId AND id = @Id AND NOT is_deleted)",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct);
    }

    /// <summary>
    /// No company filter is applied because warehouseId was already resolved within the caller's
    /// company.
    /// </summary>
    private static Task<bool> RackExistsAsync(NpgsqlConnection conn, Guid warehouseId, string code,
        Guid? except, CancellationToken ct)
    {
        return conn.ExecuteScalarAsync<bool>(
            """
            SELECT EXISTS (
              SELECT 1
              FROM rack
              WHERE warehouse_id = @WarehouseId AND code = @Code AND NOT is_deleted
                AND (@ExceptId IS NULL OR id <> @ExceptId)
            )
            """,
            new { WarehouseId = warehouseId, Code = code, ExceptId = except }, cancellationToken: ct);
    }

    /// <summary>
    /// Overwrites the branch default unconditionally, replacing any earlier default warehouse.
    /// </summary>
    private static Task SetBranchDefaultAsync(NpgsqlConnection conn, Guid companyId, Guid branchId,
        Guid warehouseId, Guid userId, CancellationToken ct)
        => conn.ExecuteAsync(
            """
            UPDATE branch
            SET default_warehouse_id = @WarehouseId, updated_by = @UserId
            WHERE id = @BranchId AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { CompanyId = companyId, BranchId = branchId, WarehouseId = warehouseId, UserId = userId },
            cancellationToken: ct);

    /// <summary>
    /// The default_warehouse_id condition makes this a no-op when the branch's default is some
    /// other warehouse.
    /// </summary>
    private static Task ClearBranchDefaultAsync(NpgsqlConnection conn, Guid companyId, Guid branchId,
        Guid warehouseId, Guid userId, CancellationToken ct)
        => conn.ExecuteAsync(
            """
            UPDATE branch
            SET default_warehouse_id = NULL, updated_by = @UserId
            WHERE id = @BranchId AND company_id = @CompanyId AND default_warehouse_id = @WarehouseId AND NOT is_deleted
            """,
            new { CompanyId = companyId, BranchId = branchId, WarehouseId = warehouseId, UserId = userId },
            cancellationToken: ct);

    /// <summary>
    /// Idempotent: setting the flag on a warehouse that already has it only refreshes updated_by.
    /// </summary>
    private static Task EnableRacksAsync(NpgsqlConnection conn, Guid companyId, Guid warehouseId,
        Guid userId, CancellationToken ct)
        => conn.ExecuteAsync(
            """
            UPDATE warehouse
            SET rack_enabled = true, updated_by = @UserId
            WHERE id = @WarehouseId AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { CompanyId = companyId, WarehouseId = warehouseId, UserId = userId },
            cancellationToken: ct);

    /// <summary>
    /// Converts a raw branch row to the API shape, turning unparsable or empty address JSON into a
    /// null address.
    /// </summary>
    private static BranchDto ToBranchDto(BranchRow r)
    {
        BranchAddressDto? address = null;
        if (!string.IsNullOrWhiteSpace(r.AddressJson))
        {
            try
            {
                // Deserialize returns null for a JSON null literal, so the null-conditional call
                // skips Normalized in that case.
                address = JsonSerializer
                    .Deserialize<BranchAddressDto>(r.AddressJson, BranchAddressJson)
                    ?.Normalized();
                // An address whose fields all normalize to empty is reported as no address at all,
                // matching how BranchAddressValue stores it.
                if (address is { IsEmpty: true }) address = null;
            }
            catch (JsonException)
            {
                // Bad old/manual JSON should not break Masters; the client will simply see no address.
                address = null;
            }
        }

        return new BranchDto
        {
            Id = r.Id,
            Code = r.Code,
            Name = r.Name,
            NameAr = r.NameAr,
            Phone = r.Phone,
            TrnSuffix = r.TrnSuffix,
            SeriesPrefix = r.SeriesPrefix,
            DefaultWarehouseCode = r.DefaultWarehouseCode,
            IsActive = r.IsActive,
            Address = address,
        };
    }

    /// <summary>
    /// Produces the jsonb text to store; a null or all-empty address becomes SQL NULL so reads and
    /// writes agree on absence.
    /// </summary>
    private static string? BranchAddressValue(BranchAddressDto? address)
    {
        // A null request address is replaced by an eight-field all-null DTO so that normalization
        // and the emptiness test run along one path.
        var normalized = (address ?? new BranchAddressDto(null, null, null, null, null, null, null, null)).Normalized();
        return normalized.IsEmpty ? null : JsonSerializer.Serialize(normalized, BranchAddressJson);
    }

    /// <summary>
    /// QuerySingleAsync throws when no row matches, so this is called only after the branch is
    /// known to exist.
    /// </summary>
    private static async Task<BranchDto> LoadBranchByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id,
        CancellationToken ct)
    {
        var row = await conn.QuerySingleAsync<BranchRow>(
            SelectBranches + "\n  AND b.id = @Id",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct);
        return ToBranchDto(row);
    }

    /// <summary>
    /// The id filter goes before GroupWarehouses so that it lands in the WHERE clause and not after
    /// GROUP BY.
    /// </summary>
    private static Task<WarehouseDto> LoadWarehouseByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id,
        CancellationToken ct)
        => conn.QuerySingleAsync<WarehouseDto>(
            SelectWarehouses + "\n  AND w.id = @Id\n" + GroupWarehouses,
            new { CompanyId = companyId, Id = id }, cancellationToken: ct);

    private static Task<RackDto> LoadRackByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id,
        CancellationToken ct)
        => conn.QuerySingleAsync<RackDto>(
            SelectRacks + "\n  AND r.id = @Id",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct);

    // Codes are stored normalized: trimmed and upper-case.
    private static string NormalizeCode(string value) => value.Trim().ToUpperInvariant();

    /// <summary>
    /// Maps raw input to a stored type, or null when it is not allowed. Example: " van " becomes
    /// "VAN", blank becomes "MAIN", and "store" becomes null.
    /// </summary>
    private static string? NormalizeType(string? value)
    {
        var type = string.IsNullOrWhiteSpace(value) ? "MAIN" : value.Trim().ToUpperInvariant();
        return WarehouseTypes.Contains(type, StringComparer.Ordinal) ? type : null;
    }

    /// <summary>
    /// Dapper fills this by the column aliases in SelectBranches; AddressJson holds the jsonb
    /// address cast to text.
    /// </summary>
    private sealed class BranchRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string? NameAr { get; init; }
        public string? Phone { get; init; }
        public string? TrnSuffix { get; init; }
        public string? SeriesPrefix { get; init; }
        public string? DefaultWarehouseCode { get; init; }
        public bool IsActive { get; init; }
        public string? AddressJson { get; init; }
    }

    /// <summary>
    /// Holds just what UpdateWarehouseAsync needs before writing; BranchId is null for a warehouse
    /// without a branch.
    /// </summary>
    private sealed class WarehouseState
    {
        public Guid Id { get; init; }
        public Guid? BranchId { get; init; }
    }
}
