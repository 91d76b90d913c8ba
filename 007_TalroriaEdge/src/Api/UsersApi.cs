/*
 * Serves the admin endpoints that list, create and update users and roles, and that unlock a user,
 * over PostgreSQL through Dapper. The write handlers run in a fixed order: check the feature gate,
 * clean and validate input that needs no database, resolve role names and branch codes to ids on
 * one open connection, then do the write and the link replacement inside one transaction. After
 * that they re-read the saved row through the same list queries ListAsync uses. User-role,
 * user-branch and role-permission links are replaced by soft-deleting the live set and upserting
 * the new one.
 */
using System.Collections;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Api;

/// <summary>
/// Admin master data for security: users, roles, permissions and branch access.
/// All reads are company-scoped; writes stay inside one database transaction
/// and delegate auth-sensitive PIN validation to the existing password/policy
/// helpers.
/// </summary>
internal static class UsersApi
{
    /// <summary>
    /// Returns users, roles, the permission catalog and branches in one response. The status value
    /// is parsed once and applied to users, roles and branches, while the permission catalog
    /// ignores it.
    /// </summary>
    public static async Task<IResult> ListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? status = null)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.UsersRolesAccess);
        if (gate != null) return gate;
        // A status value that can't be parsed returns its error before any database work starts.
        var (statusFilter, bad) = Garage.MasterActive.ParseStatus(status);
        if (bad != null) return bad;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // All four loads share this one connection and are awaited in turn.
        var users = await LoadUsersAsync(conn, companyId, ct, statusFilter);
        var roles = await LoadRolesAsync(conn, companyId, ct, statusFilter);
        var permissions = await LoadPermissionsAsync(conn, ct);
        var branches = await LoadBranchesAsync(conn, companyId, ct, statusFilter);
        return Results.Ok(new SecurityMastersDto(users, roles, permissions, branches));
    }

    /// <summary>
    /// Returns only the catalog, with no company scope; it is an empty list when the perm_catalog
    /// table is absent (see LoadPermissionsAsync).
    /// </summary>
    public static async Task<IResult> PermissionCatalogAsync(
        IEntitlements ent, NpgsqlDataSource db, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.UsersRolesAccess);
        if (gate != null) return gate;
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await LoadPermissionsAsync(conn, ct));
    }

    /// <summary>
    /// Every check that needs no database runs first: username, password, role list, PIN format
    /// against the auth policy, and discount range. Roles and branches are resolved next, and only
    /// then is a transaction opened, so a rejected request never starts one.
    /// </summary>
    public static async Task<IResult> CreateUserAsync(
        CreateUserRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IAuthPolicyStore policies, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.UsersRolesAccess);
        if (gate != null) return gate;

        var username = NormalizeUsername(req.Username);
        if (username == null) return ApiErrors.Validation("username is required.");
        if (string.IsNullOrWhiteSpace(req.Password))
            return ApiErrors.Validation("password is required.");

        // Names are trimmed, blanks are dropped and case-insensitive duplicates are removed, so ["
        // Admin", "admin", ""] becomes ["Admin"]; a list holding only blanks fails here.
        var roleNames = CleanNames(req.RoleNames);
        if (roleNames.Count == 0)
            return ApiErrors.Validation("at least one role is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        // The policy is read once and used for both PINs; a blank or missing PIN skips its policy
        // check and is stored as unset.
        var policy = await policies.GetAsync(ct);
        var pinInvalid = ValidatePin(req.PosPin, policy);
        if (pinInvalid != null) return pinInvalid;
        // The field name is passed so a failure message names approvalPin rather than the default
        // posPin.
        var approvalInvalid = ValidatePin(req.ApprovalPin, policy, "approvalPin");
        if (approvalInvalid != null) return approvalInvalid;
        // A null discount passes, 0 and 100 are accepted, and values such as -1 or 100.5 are
        // refused.
        var discountInvalid = ValidateDiscount(req.MaxDiscountPct);
        if (discountInvalid != null) return discountInvalid;

        await using var conn = await db.OpenConnectionAsync(ct);
        // No existingUserId is passed, so any inactive role named in the request is refused.
        var roleResult = await ResolveRolesAsync(conn, roleNames, ct);
        if (roleResult.Error != null) return roleResult.Error;

        // Codes are trimmed, upper-cased and de-duplicated, so ["b1", "B1 "] becomes ["B1"]; an
        // empty list is allowed and leaves the user with no branch links.
        var branchCodes = CleanNames(req.BranchCodes)
            .Select(c => c.ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var branchResult = await ResolveBranchesAsync(conn, companyId, branchCodes, ct);
        if (branchResult.Error != null) return branchResult.Error;

        // The insert and both link replacements share this transaction; if any step throws,
        // disposing the uncommitted transaction rolls all of them back.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // The acting user's id is stamped into updated_by on every row written below.
            var updatedBy = await scope.UserIdAsync(ct);
            // The password and PINs are stored only as PasswordHasher hashes, and a blank PIN or
            // email becomes NULL. RETURNING id supplies the key used for the links.
            var target = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"
INSERT INTO app_user (username, password_hash, full_name, is_active,
                      pos_pin_hash, approval_pin_hash, max_discount_pct,
                      can_see_cost, can_edit_price, credit_override,
                      updated_by, email)
VALUES (@Username, @PasswordHash, @FullName, @IsActive,
        @PosPinHash, @ApprovalPinHash, @MaxDiscountPct,
        @CanSeeCost, @CanEditPrice, @CreditOverride,
        @UpdatedBy, @Email)
RETURNING id",
                new
                {
                    Username = username,
                    PasswordHash = PasswordHasher.Hash(req.Password),
                    FullName = NormalizeName(req.FullName),
                    IsActive = req.IsActive,
                    PosPinHash = string.IsNullOrWhiteSpace(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin!),
                    ApprovalPinHash = string.IsNullOrWhiteSpace(req.ApprovalPin) ? null : PasswordHasher.Hash(req.ApprovalPin!),
                    req.MaxDiscountPct,
                    req.CanSeeCost,
                    req.CanEditPrice,
                    req.CreditOverride,
                    UpdatedBy = updatedBy,
                    Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim(),
                }, transaction: tx, cancellationToken: ct));
            // Roles and Branches are non-null here because both resolvers return a list alongside
            // a null Error.
            await ReplaceUserRolesAsync(conn, tx, companyId, target, roleResult.Roles!, updatedBy, ct);
            await ReplaceUserBranchesAsync(conn, tx, companyId, target, branchResult.Branches!, updatedBy, ct);
            await tx.CommitAsync(ct);
            // The reply is read after commit through LoadUsersAsync with status ALL. That query
            // returns only users with a live role link in this company, so the links written above
            // are what let Single find the new user.
            return Results.Ok(await LoadUserAsync(conn, companyId, target, ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A unique violation raised anywhere in the block is reported as a username conflict,
            // and the transaction is disposed without commit.
            return ApiErrors.Conflict($"Username {username} is already used.");
        }
    }

    /// <summary>
    /// Uses the same validation and resolution steps as CreateUserAsync, except that the password
    /// is optional and inactive roles the user already holds may be kept.
    /// </summary>
    public static async Task<IResult> UpdateUserAsync(
        Guid id, UpdateUserRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IAuthPolicyStore policies, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.UsersRolesAccess);
        if (gate != null) return gate;

        var username = NormalizeUsername(req.Username);
        if (username == null) return ApiErrors.Validation("username is required.");

        var roleNames = CleanNames(req.RoleNames);
        if (roleNames.Count == 0)
            return ApiErrors.Validation("at least one role is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var policy = await policies.GetAsync(ct);
        var pinInvalid = ValidatePin(req.PosPin, policy);
        if (pinInvalid != null) return pinInvalid;
        var approvalInvalid = ValidatePin(req.ApprovalPin, policy, "approvalPin");
        if (approvalInvalid != null) return approvalInvalid;
        var discountInvalid = ValidateDiscount(req.MaxDiscountPct);
        if (discountInvalid != null) return discountInvalid;

        await using var conn = await db.OpenConnectionAsync(ct);
        // Passing the user's id lets inactive roles the user already holds pass the inactive
        // check.
        var roleResult = await ResolveRolesAsync(conn, roleNames, ct, existingUserId: id);
        if (roleResult.Error != null) return roleResult.Error;

        var branchCodes = CleanNames(req.BranchCodes)
            .Select(c => c.ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var branchResult = await ResolveBranchesAsync(conn, companyId, branchCodes, ct);
        if (branchResult.Error != null) return branchResult.Error;

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var updatedBy = await scope.UserIdAsync(ct);
            // Each PIN CASE has three outcomes: a clear flag sets NULL and wins over a supplied
            // PIN, a blank PIN keeps the stored hash, and otherwise the new hash replaces it.
            // Email is not written here. The EXISTS clause limits the update to users holding a
            // live role link in the caller's company, so other users count as not found.
            var rows = await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE app_user
SET username = @Username,
    full_name = @FullName,
    is_active = @IsActive,
    pos_pin_hash = CASE
        WHEN @ClearPosPin THEN NULL
        WHEN @PosPinHash IS NULL THEN pos_pin_hash
        ELSE @PosPinHash
    END,
    approval_pin_hash = CASE
        WHEN @ClearApprovalPin THEN NULL
        WHEN @ApprovalPinHash IS NULL THEN approval_pin_hash
        ELSE @ApprovalPinHash
    END,
    max_discount_pct = @MaxDiscountPct,
    can_see_cost = @CanSeeCost,
    can_edit_price = @CanEditPrice,
    credit_override = @CreditOverride,
    updated_by = @UpdatedBy
WHERE id = @Id AND NOT is_deleted
  AND EXISTS (
    SELECT 1
    FROM user_role ux
    WHERE ux.user_id = app_user.id AND ux.company_id = @CompanyId AND NOT ux.is_deleted
  )",
                new
                {
                    Id = id,
                    CompanyId = companyId,
                    Username = username,
                    FullName = NormalizeName(req.FullName),
                    IsActive = req.IsActive,
                    req.ClearPosPin,
                    req.ClearApprovalPin,
                    PosPinHash = string.IsNullOrWhiteSpace(req.PosPin) ? null : PasswordHasher.Hash(req.PosPin!),
                    ApprovalPinHash = string.IsNullOrWhiteSpace(req.ApprovalPin) ? null : PasswordHasher.Hash(req.ApprovalPin!),
                    req.MaxDiscountPct,
                    req.CanSeeCost,
                    req.CanEditPrice,
                    req.CreditOverride,
                    UpdatedBy = updatedBy,
                }, transaction: tx, cancellationToken: ct));
            // Returning here leaves the transaction uncommitted, so disposing it discards the
            // attempt.
            if (rows == 0) return ApiErrors.NotFound($"User {id} not found.");

            // A blank password keeps the current hash; otherwise a second update in the same
            // transaction replaces it.
            if (!string.IsNullOrWhiteSpace(req.Password))
            {
                await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE app_user SET password_hash = @PasswordHash, updated_by = @UpdatedBy
WHERE id = @Id AND NOT is_deleted",
                    new { Id = id, PasswordHash = PasswordHasher.Hash(req.Password), UpdatedBy = updatedBy },
                    transaction: tx, cancellationToken: ct));
            }

            // roleResult holds at least one role (empty lists and unknown names were refused
            // earlier), so the user still has a live company role link after the replacement.
            await ReplaceUserRolesAsync(conn, tx, companyId, id, roleResult.Roles!, updatedBy, ct);
            await ReplaceUserBranchesAsync(conn, tx, companyId, id, branchResult.Branches!, updatedBy, ct);
            await tx.CommitAsync(ct);
            return Results.Ok(await LoadUserAsync(conn, companyId, id, ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Conflict($"Username {username} is already used.");
        }
    }

    /// <summary>
    /// Looks up the username of a non-deleted user by id and passes it to throttle.ClearUser. An
    /// unknown or deleted id gives not found and leaves the throttle untouched.
    /// </summary>
    public static async Task<IResult> UnlockUserAsync(
        Guid id, NpgsqlDataSource db, LoginThrottle throttle, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var username = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT username FROM app_user WHERE id = @Id AND NOT is_deleted", new { Id = id }, cancellationToken: ct));
        if (username == null) return ApiErrors.NotFound($"User {id} not found.");
        throttle.ClearUser(username);
        return Results.Ok(new OkDto(true));
    }

    /// <summary>
    /// Creates a role that is never a system role, together with its permission set. Permission
    /// keys are checked against the catalog before the transaction starts.
    /// </summary>
    public static async Task<IResult> CreateRoleAsync(
        CreateRoleRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.UsersRolesAccess);
        if (gate != null) return gate;

        var name = NormalizeName(req.Name);
        if (name == null) return ApiErrors.Validation("name is required.");
        // Keys are trimmed, de-duplicated case-sensitively and sorted, so ["b", "a", "a", " "]
        // becomes ["a", "b"].
        var permissions = CleanPermissions(req.Permissions);
        if (permissions.Count == 0)
            return ApiErrors.Validation("at least one permission is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Returns the alphabetically first key that is not '*' and has no live perm_catalog row,
        // or null when all keys pass. The wildcard '*' is accepted without a catalog row.
        var invalid = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT perm_key
FROM unnest(@PermKeys) AS x(perm_key)
WHERE perm_key <> '' AND perm_key <> '' AND perm_key <> '*'
  AND NOT EXISTS (
      SELECT 1 FROM perm_catalog p
      WHERE p.perm_key = x.perm_key AND NOT p.is_deleted
  )
ORDER BY perm_key
LIMIT 1", new { PermKeys = permissions.ToArray() }, cancellationToken: ct));
        if (invalid != null) return ApiErrors.Validation($"unknown permission: {invalid}.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var updatedBy = await scope.UserIdAsync(ct);
            // is_system is fixed to false for roles created here.
            var roleId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"
INSERT INTO role (name, is_system, is_active, updated_by)
VALUES (@Name, false, @IsActive, @UpdatedBy)
RETURNING id",
                new { Name = name, IsActive = req.IsActive, UpdatedBy = updatedBy },
                transaction: tx, cancellationToken: ct));
            await ReplacePermissionsAsync(conn, tx, roleId, permissions, updatedBy, ct);
            await tx.CommitAsync(ct);
            // The reply comes from the same role list query as ListAsync, read with status ALL
            // after commit.
            return Results.Ok(await LoadRoleAsync(conn, companyId, roleId, ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Conflict($"Role {name} already exists.");
        }
    }

    /// <summary>
    /// Renames a role, sets its active flag and replaces its permission set. System roles may
    /// change permissions and active flag but keep their name. The name comparison is ordinal, so
    /// changing only the capitalisation of a system role's name is refused too.
    /// </summary>
    public static async Task<IResult> UpdateRoleAsync(
        Guid id, UpdateRoleRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.UsersRolesAccess);
        if (gate != null) return gate;

        var newName = NormalizeName(req.Name);
        if (newName == null) return ApiErrors.Validation("name is required.");
        var permissions = CleanPermissions(req.Permissions);
        if (permissions.Count == 0)
            return ApiErrors.Validation("at least one permission is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The existence and system-role checks read outside the transaction that does the write.
        var existing = await conn.QuerySingleOrDefaultAsync<RoleState>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, is_system AS IsSystem FROM role WHERE id = @Id AND NOT is_deleted",
            new { Id = id }, cancellationToken: ct));
        if (existing == null) return ApiErrors.NotFound($"Role {id} not found.");
        if (existing.IsSystem && !string.Equals(existing.Name, newName, StringComparison.Ordinal))
            return ApiErrors.Forbidden("System roles cannot be renamed.");
        // Uses the same catalog check as CreateRoleAsync: first unknown key, with '*' allowed.
        var invalid = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT perm_key
FROM unnest(@PermKeys) AS x(perm_key)
WHERE perm_key <> '' AND perm_key <> '' AND perm_key <> '*'
  AND NOT EXISTS (
      SELECT 1 FROM perm_catalog p
      WHERE p.perm_key = x.perm_key AND NOT p.is_deleted
  )
ORDER BY perm_key
LIMIT 1", new { PermKeys = permissions.ToArray() }, cancellationToken: ct));
        if (invalid != null) return ApiErrors.Validation($"unknown permission: {invalid}.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var updatedBy = await scope.UserIdAsync(ct);
            // The role's active flag follows the form, system roles included;
            // a form that leaves it out keeps the role's current state.
            await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE role SET name = @Name, is_active = COALESCE(@IsActive, is_active), updated_by = @UpdatedBy
WHERE id = @Id AND NOT is_deleted",
                new { Id = id, Name = newName, IsActive = req.IsActive, UpdatedBy = updatedBy },
                transaction: tx, cancellationToken: ct));
            // The role's permissions are replaced in full, so a key left out of the request ends
            // soft-deleted.
            await ReplacePermissionsAsync(conn, tx, id, permissions, updatedBy, ct);
            await tx.CommitAsync(ct);
            return Results.Ok(await LoadRoleAsync(conn, companyId, id, ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.Conflict($"Role {newName} already exists.");
        }
    }

    /// <summary>
    /// Builds one row per user, with role names and branch codes aggregated into sorted arrays. The
    /// LEFT JOINs multiply rows (two roles and two branches give four), so DISTINCT inside
    /// array_agg removes repeats. FILTER plus COALESCE turns a user with no branches into an empty
    /// array rather than {NULL}. Only users holding a live role link in the company are listed, and
    /// PIN hashes appear only as set/not-set flags.
    /// </summary>
    private static async Task<List<UserMasterDto>> LoadUsersAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct, string status = "ALL")
    {
        var rows = await conn.QueryAsync<UserRow>(new CommandDefinition(@"
SELECT u.id AS Id,
       u.username AS Username,
       u.full_name AS FullName,
       u.is_active AS IsActive,
       (u.pos_pin_hash IS NOT NULL) AS PosPinSet,
       (u.approval_pin_hash IS NOT NULL) AS ApprovalPinSet,
       u.max_discount_pct AS MaxDiscountPct,
       u.can_see_cost AS CanSeeCost,
       u.can_edit_price AS CanEditPrice,
       u.credit_override AS CreditOverride,
       u.last_login_at AS LastLoginAt,
       COALESCE(array_agg(DISTINCT r.name ORDER BY r.name)
         FILTER (WHERE r.id IS NOT NULL), ARRAY[]::text[]) AS Roles,
       COALESCE(array_agg(DISTINCT b.code ORDER BY b.code)
         FILTER (WHERE b.id IS NOT NULL), ARRAY[]::text[]) AS BranchCodes
FROM app_user u
LEFT JOIN user_role ur ON ur.user_id = u.id
  AND ur.company_id = @CompanyId AND NOT ur.is_deleted
LEFT JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
LEFT JOIN user_branch ub ON ub.user_id = u.id
  AND ub.company_id = @CompanyId AND NOT ub.is_deleted
LEFT JOIN branch b ON b.id = ub.branch_id AND b.company_id = @CompanyId AND NOT b.is_deleted
WHERE NOT u.is_deleted AND " + Garage.MasterActive.Clause("u.is_active") + @"
  AND EXISTS (
    SELECT 1
    FROM user_role ux
    WHERE ux.user_id = u.id AND ux.company_id = @CompanyId AND NOT ux.is_deleted
  )
GROUP BY u.id, u.username, u.full_name, u.is_active, u.pos_pin_hash, u.approval_pin_hash,
         u.max_discount_pct, u.can_see_cost, u.can_edit_price,
         u.credit_override, u.last_login_at
ORDER BY u.is_active DESC, u.username",
            new { CompanyId = companyId, Status = status }, cancellationToken: ct));
        // Postgres text arrays arrive as string[] and are copied into lists for the DTO.
        return rows.Select(r => new UserMasterDto
        {
            Id = r.Id,
            Username = r.Username,
            FullName = r.FullName,
            Roles = r.Roles.ToList(),
            IsActive = r.IsActive,
            PosPinSet = r.PosPinSet,
            ApprovalPinSet = r.ApprovalPinSet,
            MaxDiscountPct = r.MaxDiscountPct,
            CanSeeCost = r.CanSeeCost,
            CanEditPrice = r.CanEditPrice,
            CreditOverride = r.CreditOverride,
            LastLoginAt = r.LastLoginAt,
            BranchCodes = r.BranchCodes.ToList(),
        }).ToList();
    }

    /// <summary>
    /// Lists non-deleted roles, with no company filter on the role rows, plus a user count limited
    /// to this company and the allowed permissions. Both joins multiply rows: a role with 3 users
    /// and 2 permissions yields 6 rows. COUNT(DISTINCT ur.id) still gives 3, but array_agg keeps
    /// each key three times, so ToRoleDto removes the repeats.
    /// </summary>
    private static async Task<List<RoleMasterDto>> LoadRolesAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct, string status = "ALL")
    {
        var rows = await conn.QueryAsync<RoleRow>(new CommandDefinition(@"
SELECT r.id AS Id,
       r.name AS Name,
       r.is_system AS IsSystem,
       r.is_active AS IsActive,
       (COUNT(DISTINCT ur.id) FILTER (WHERE ur.company_id = @CompanyId AND NOT ur.is_deleted))::int AS UserCount,
       COALESCE(array_agg(rp.perm_key ORDER BY rp.perm_key)
         FILTER (WHERE rp.id IS NOT NULL AND rp.allowed AND NOT rp.is_deleted),
         ARRAY[]::text[]) AS Permissions
FROM role r
LEFT JOIN user_role ur ON ur.role_id = r.id
LEFT JOIN role_permission rp ON rp.role_id = r.id
WHERE NOT r.is_deleted AND " + Garage.MasterActive.Clause("r.is_active") + @"
GROUP BY r.id, r.name, r.is_system, r.is_active
ORDER BY r.is_system DESC, r.name",
            new { CompanyId = companyId, Status = status }, cancellationToken: ct));
        // ToRoleDto de-duplicates the permission arrays built above.
        return rows.Select(ToRoleDto).ToList();
    }

    /// <summary>
    /// Lists this company's non-deleted branches, with active ones first and then ordered by code.
    /// </summary>
    private static async Task<List<SecurityBranchDto>> LoadBranchesAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct, string status = "ALL")
        => (await conn.QueryAsync<SecurityBranchDto>(new CommandDefinition(@"
SELECT id AS Id, code AS Code, name AS Name, is_active AS IsActive
FROM branch
WHERE company_id = @CompanyId AND NOT is_deleted AND " + Garage.MasterActive.Clause("is_active") + @"
ORDER BY is_active DESC, code",
            new { CompanyId = companyId, Status = status }, cancellationToken: ct))).AsList();

    /// <summary>
    /// to_regclass yields NULL for a relation that doesn't exist, so an installation without
    /// perm_catalog gets an empty list instead of a query error.
    /// </summary>
    private static async Task<List<PermissionCatalogDto>> LoadPermissionsAsync(
        NpgsqlConnection conn, CancellationToken ct)
    {
        var catalogExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT to_regclass('perm_catalog') IS NOT NULL", cancellationToken: ct));
        if (!catalogExists) return new List<PermissionCatalogDto>();

        var rows = await conn.QueryAsync<PermissionCatalogDto>(new CommandDefinition(@"
SELECT perm_key AS PermKey, module AS Module, action AS Action,
       label AS Label, sort_order AS SortOrder
FROM perm_catalog
WHERE NOT is_deleted
ORDER BY sort_order, module, action", cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Reloads the whole list and picks one entry. Single throws if the id is absent, for example a
    /// user with no live role link in this company.
    /// </summary>
    private static async Task<UserMasterDto> LoadUserAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => (await LoadUsersAsync(conn, companyId, ct, "ALL")).Single(u => u.Id == id);

    /// <summary>
    /// Reloads the whole role list and picks one entry; Single throws if the id is not in it.
    /// </summary>
    private static async Task<RoleMasterDto> LoadRoleAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => (await LoadRolesAsync(conn, companyId, ct, "ALL")).Single(r => r.Id == id);

    /// <summary>
    /// Ordinal Distinct collapses the repeated keys produced by the role query joins while keeping
    /// their sorted order.
    /// </summary>
    private static RoleMasterDto ToRoleDto(RoleRow r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        IsSystem = r.IsSystem,
        IsActive = r.IsActive,
        UserCount = r.UserCount,
        Permissions = r.Permissions.Distinct(StringComparer.Ordinal).ToList(),
    };

    /// <summary>
    /// Maps cleaned role names to role rows, ignoring case, and has three outcomes. An inactive
    /// role not already held by existingUserId gives a refusal. Any name without a row gives a
    /// validation error listing those names. Otherwise every matched row is returned with a null
    /// error. An empty name list is refused.
    /// </summary>
    private static async Task<(List<RoleRef>? Roles, IResult? Error)> ResolveRolesAsync(
        NpgsqlConnection conn, List<string> names, CancellationToken ct,
        Guid? existingUserId = null)
    {
        if (names.Count == 0)
            return (new List<RoleRef>(), ApiErrors.Validation("at least one role is required."));

        // One query; compare lower-cased so "Manager" finds the "manager"
        // row regardless of how the UI capitalises it.
        var lookup = names.Select(n => n.ToLowerInvariant()).ToArray();
        // Role rows are not filtered by company, so the match covers every non-deleted role.
        var rows = (await conn.QueryAsync<RoleRef>(new CommandDefinition(@"
SELECT id AS Id, name AS Name
FROM role
WHERE lower(name) = ANY(@Names) AND NOT is_deleted
ORDER BY name",
            new { Names = lookup }, cancellationToken: ct))).AsList();
        // Inactive roles can't be newly assigned; a role the user already
        // holds may stay. We refuse with a clear message rather than
        // silently dropping them — admin needs to see + activate the
        // role first.
        var inactive = (await conn.QueryAsync<string>(new CommandDefinition(@"
SELECT r.name FROM role r
WHERE lower(r.name) = ANY(@Names) AND NOT r.is_deleted AND NOT r.is_active
  AND NOT EXISTS (SELECT 1 FROM user_role ur WHERE ur.role_id = r.id AND ur.user_id = @UserId AND NOT ur.is_deleted)
ORDER BY r.name",
            new { Names = lookup, UserId = existingUserId }, cancellationToken: ct))).FirstOrDefault();
        // The first inactive name alphabetically is reported. When existingUserId is null,
        // ur.user_id = NULL never matches, so NOT EXISTS is true and every inactive named role is
        // caught.
        if (inactive != null)
            return (new List<RoleRef>(), Garage.GarageInactiveRefusal.Refuse("Role", inactive));

        // Missing names are found ignoring case: a request for ["Manager", "Ghost"] with only a
        // "manager" row reports "unknown role(s): Ghost.".
        var found = rows.Select(r => r.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = names.Where(n => !found.Contains(n)).ToList();
        return missing.Count == 0
            ? (rows, null)
            : (new List<RoleRef>(), ApiErrors.Validation(
                "unknown role(s): " + string.Join(", ", missing) + "."));
    }

    /// <summary>
    /// An empty code list is accepted with no error. Lookups are confined to the caller's company,
    /// so another company's code is reported as unknown. Inactive branches are still matched.
    /// </summary>
    private static async Task<(List<BranchRef>? Branches, IResult? Error)> ResolveBranchesAsync(
        NpgsqlConnection conn, Guid companyId, List<string> codes, CancellationToken ct)
    {
        if (codes.Count == 0)
            return (new List<BranchRef>(), null);
        var lookup = codes.Select(c => c.ToUpperInvariant()).ToArray();
        var rows = (await conn.QueryAsync<BranchRef>(new CommandDefinition(@"
SELECT id AS Id, code AS Code
FROM branch
WHERE company_id = @CompanyId
  AND upper(code) = ANY(@Codes)
  AND NOT is_deleted
ORDER BY code",
            new { CompanyId = companyId, Codes = lookup }, cancellationToken: ct))).AsList();
        // Missing codes are found ignoring case and reported together, in request order.
        var found = rows.Select(r => r.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = codes.Where(c => !found.Contains(c)).ToList();
        return missing.Count == 0
            ? (rows, null)
            : (new List<BranchRef>(), ApiErrors.Validation(
                "unknown branch code(s): " + string.Join(", ", missing) + "."));
    }

    /// <summary>
    /// Soft-deletes every live role link the user has in this company, then upserts one row per
    /// role. ON CONFLICT revives a previously soft-deleted row instead of adding a duplicate, so a
    /// role kept across an update ends up live. The caller's transaction makes the delete and
    /// re-insert visible together.
    /// </summary>
    private static async Task ReplaceUserRolesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid targetUserId, List<RoleRef> roles, Guid updatedBy, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE user_role
SET is_deleted = true, updated_by = @UpdatedBy
WHERE user_id = @TargetUserId AND company_id = @CompanyId AND NOT is_deleted",
            new { TargetUserId = targetUserId, CompanyId = companyId, UpdatedBy = updatedBy },
            transaction: tx, cancellationToken: ct));
        foreach (var role in roles)
        {
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO user_role (user_id, role_id, company_id, updated_by)
VALUES (@TargetUserId, @RoleId, @CompanyId, @UpdatedBy)
ON CONFLICT (user_id, role_id, company_id)
DO UPDATE SET is_deleted = false, updated_by = EXCLUDED.updated_by",
                new { TargetUserId = targetUserId, RoleId = role.Id, CompanyId = companyId, UpdatedBy = updatedBy },
                transaction: tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Follows the same soft-delete-then-upsert pattern as ReplaceUserRolesAsync. The conflict key
    /// is (user_id, branch_id) without the company, and a revived row takes the current company id.
    /// </summary>
    private static async Task ReplaceUserBranchesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid targetUserId, List<BranchRef> branches, Guid updatedBy, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE user_branch
SET is_deleted = true, updated_by = @UpdatedBy
WHERE user_id = @TargetUserId AND company_id = @CompanyId AND NOT is_deleted",
            new { TargetUserId = targetUserId, CompanyId = companyId, UpdatedBy = updatedBy },
            transaction: tx, cancellationToken: ct));
        foreach (var branch in branches)
        {
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO user_branch (user_id, branch_id, company_id, updated_by)
VALUES (@TargetUserId, @BranchId, @CompanyId, @UpdatedBy)
ON CONFLICT (user_id, branch_id)
DO UPDATE SET is_deleted = false, company_id = EXCLUDED.company_id, updated_by = EXCLUDED.updated_by",
                new { TargetUserId = targetUserId, BranchId = branch.Id, CompanyId = companyId, UpdatedBy = updatedBy },
                transaction: tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Soft-deletes a role's live permission rows, then inserts or revives one row per key, always
    /// with allowed = true.
    /// </summary>
    private static async Task ReplacePermissionsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid roleId,
        List<string> permissions, Guid updatedBy, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE role_permission
SET is_deleted = true, updated_by = @UpdatedBy
WHERE role_id = @RoleId AND NOT is_deleted",
            new { RoleId = roleId, UpdatedBy = updatedBy }, transaction: tx, cancellationToken: ct));
        foreach (var permKey in permissions)
        {
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO role_permission (role_id, perm_key, allowed, updated_by)
VALUES (@RoleId, @PermKey, true, @UpdatedBy)
ON CONFLICT (role_id, perm_key)
DO UPDATE SET allowed = true, is_deleted = false, updated_by = EXCLUDED.updated_by",
                new { RoleId = roleId, PermKey = permKey, UpdatedBy = updatedBy },
                transaction: tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Trims the value and maps null or whitespace to null, which callers treat as a missing
    /// username.
    /// </summary>
    private static string? NormalizeUsername(string? value)
    {
        var s = value?.Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Trims the value and maps blank to null; role names treat null as missing, while a user's
    /// full name is simply stored as NULL.
    /// </summary>
    private static string? NormalizeName(string? value)
    {
        var s = value?.Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// A null input gives an empty list. Case-insensitive Distinct keeps the first spelling seen,
    /// and Cast only restores the non-null element type after the Where.
    /// </summary>
    private static List<string> CleanNames(IEnumerable<string>? names)
        => names == null
            ? new()
            : names
                .Select(n => n?.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

    /// <summary>
    /// Unlike CleanNames, duplicates are compared case-sensitively and the result is sorted, so
    /// "Sales.View" and "sales.view" both survive.
    /// </summary>
    private static List<string> CleanPermissions(IEnumerable<string>? permissions)
        => permissions == null
            ? new()
            : permissions
                .Select(p => p?.Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Cast<string>()
                .Distinct(StringComparer.Ordinal)
                .OrderBy(p => p)
                .ToList();

    /// <summary>
    /// A blank PIN is not an error because it means keep or leave unset. Otherwise
    /// policy.DescribePinFailure returns a message, which becomes a validation error, or null when
    /// the PIN passes.
    /// </summary>
    private static IResult? ValidatePin(string? pin, AuthPolicySettingsDto policy, string field = "posPin")
    {
        if (string.IsNullOrWhiteSpace(pin)) return null;
        var reason = policy.DescribePinFailure(pin!, field);
        return reason == null ? null : ApiErrors.Validation(reason);
    }

    /// <summary>
    /// The range 0 to 100 is inclusive, and a null value skips the check.
    /// </summary>
    private static IResult? ValidateDiscount(decimal? value)
        => value.HasValue && (value.Value < 0 || value.Value > 100)
            ? ApiErrors.Validation("maxDiscountPct must be between 0 and 100.")
            : null;

    /// <summary>
    /// Dapper fills this from the LoadUsersAsync column aliases; the two arrays come from the
    /// array_agg columns.
    /// </summary>
    private sealed class UserRow
    {
        public Guid Id { get; init; }
        public string Username { get; init; } = "";
        public string FullName { get; init; } = "";
        public string[] Roles { get; init; } = Array.Empty<string>();
        public bool IsActive { get; init; }
        public bool PosPinSet { get; init; }
        public bool ApprovalPinSet { get; init; }
        public decimal? MaxDiscountPct { get; init; }
        public bool CanSeeCost { get; init; }
        public bool CanEditPrice { get; init; }
        public bool CreditOverride { get; init; }
        public DateTime? LastLoginAt { get; init; }
        public string[] BranchCodes { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// IsActive defaults to true if the column is absent from a result; the role query always
    /// selects it.
    /// </summary>
    private sealed class RoleRow
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public bool IsSystem { get; init; }
        public bool IsActive { get; init; } = true;
        public int UserCount { get; init; }
        public string[] Permissions { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Resolved role id and its stored name; ResolveRolesAsync compares Name against the request
    /// ignoring case.
    /// </summary>
    private sealed class RoleRef
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
    }

    /// <summary>
    /// Resolved branch id and its stored code, compared against the requested codes ignoring case.
    /// </summary>
    private sealed class BranchRef
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
    }

    /// <summary>
    /// The minimal role state UpdateRoleAsync needs to enforce the system-role rename rule.
    /// </summary>
    private sealed class RoleState
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public bool IsSystem { get; init; }
    }
}
