/*
 * Serves dealer management settings: one call reads sales targets, exception-owner rules and
 * picker lists of salesmen and users, and two others save a single target or owner rule. Each
 * method checks the ManagementReports feature gate first, then takes the company from the request
 * scope, so every query and write is limited to that company. The save methods validate input
 * before opening a connection. They then upsert by natural key, which also clears a soft delete,
 * and write an audit entry only after the row is stored.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Dealer-facing management settings:
/// - sales targets per salesman per month
/// - exception alert owner mapping (+ salesman routing)
/// </summary>
static class ManagementSettingsApi
{
    /// <summary>
    /// Opens one connection and runs four queries on it in sequence, then returns all four arrays
    /// together as a single ManagementSettingsDto.
    /// </summary>
    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // FeatureGate yields a result only when the feature is not enabled, and that result is
        // returned before any database work.
        if (ApiErrors.FeatureGate(ent, Feature.ManagementReports) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Rows are ordered newest month first, then by salesman name, and capped at 200, so the
        // oldest months drop off first. The LEFT JOIN keeps a target whose salesman is missing or
        // soft-deleted and shows it as 'Unknown'.
        var targets = (await conn.QueryAsync<SalesTargetDto>(new CommandDefinition(
            """
            SELECT t.salesman_id::text AS SalesmanId,
                   COALESCE(e.name, 'Unknown') AS SalesmanName,
                   t.period_month AS PeriodMonth,
                   t.revenue_target AS RevenueTarget, t.gp_target AS GpTarget
            FROM sales_target t
            LEFT JOIN employee e ON e.id = t.salesman_id AND NOT e.is_deleted
            WHERE t.company_id = @CompanyId AND NOT t.is_deleted
            ORDER BY t.period_month DESC, e.name
            LIMIT 200
            """, new { CompanyId = companyId }, cancellationToken: ct))).ToArray();

        // The save upsert keys on company and category, so there is at most one live rule per
        // category. A routing-only rule has a null owner, so OwnerUserId comes back null and
        // OwnerName is empty.
        var owners = (await conn.QueryAsync<ExceptionOwnerDto>(new CommandDefinition(
            """
            SELECT o.category AS Category, o.owner_user_id::text AS OwnerUserId,
                   COALESCE(u.full_name, '') AS OwnerName, o.route_to_salesman AS RouteToSalesman
            FROM exception_owner_rule o
            LEFT JOIN app_user u ON u.id = o.owner_user_id
            WHERE o.company_id = @CompanyId AND NOT o.is_deleted
            ORDER BY o.category
            """, new { CompanyId = companyId }, cancellationToken: ct))).ToArray();

        // Salesman options for the target editor, sorted by name and capped at 200, matching the
        // salesman ids used in sales_target.
        var salesmen = (await conn.QueryAsync<SimpleOptionDto>(new CommandDefinition(
            """
            SELECT id::text AS Id, name AS Name FROM employee
            WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY name LIMIT 200
            """, new { CompanyId = companyId }, cancellationToken: ct))).ToArray();
        // Users are filtered by company, so the owner picker lists this company's active users;
        // the name falls back to username when full_name is empty.
        var users = (await conn.QueryAsync<SimpleOptionDto>(new CommandDefinition(
            """
            SELECT id::text AS Id, COALESCE(NULLIF(full_name, ''), username) AS Name
            FROM app_user u WHERE is_active AND NOT is_deleted
              AND EXISTS (SELECT 1 FROM user_role ur WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted)
            ORDER BY 2 LIMIT 200
            """, new { CompanyId = companyId }, cancellationToken: ct))).ToArray();

        return Results.Ok(new ManagementSettingsDto(targets, owners, salesmen, users));
    }

    /// <summary>
    /// Validates the request, then stores or replaces the target for one salesman and month, and
    /// audits the values that were saved.
    /// </summary>
    public static async Task<IResult> SaveTargetAsync(SalesTargetSaveRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ManagementReports) is { } g) return g;
        if (!Guid.TryParse(req.SalesmanId, out var salesmanId))
            return ApiErrors.Validation("salesmanId must be a valid id.");
        // The value must be a real 'YYYY-MM' month; it is stored as given.
        var month = (req.PeriodMonth ?? "").Trim();
        // The length and dash checks require a two-digit month. For example, '2024-3' fails on
        // length, and '2024-13' has the right shape but fails the exact parse.
        if (month.Length != 7 || month[4] != '-'
            || !DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return ApiErrors.Validation("periodMonth must be 'YYYY-MM'.");
        // Zero is accepted for either target; only values below zero are refused.
        if (req.RevenueTarget < 0 || req.GpTarget < 0)
            return ApiErrors.Validation("targets cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A second save for the same company, salesman and month overwrites both targets and sets
        // is_deleted to false, so a removed target is restored rather than duplicated.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO sales_target (company_id, salesman_id, period_month, revenue_target, gp_target, updated_by)
            VALUES (@CompanyId, @SalesmanId, @Month, @Revenue, @Gp, @UserId)
            ON CONFLICT (company_id, salesman_id, period_month) DO UPDATE
              SET revenue_target = EXCLUDED.revenue_target,
                  gp_target = EXCLUDED.gp_target,
                  is_deleted = false,
                  updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, SalesmanId = salesmanId, Month = month,
                  Revenue = req.RevenueTarget, Gp = req.GpTarget, UserId = userId },
            cancellationToken: ct));
        // The audit runs after the upsert, so a failed write leaves no audit entry.
        await audit.WriteAsync("settings.salesTarget", "sales_target", null,
            new { salesmanId, month, revenue = req.RevenueTarget, gp = req.GpTarget }, ct);
        return Results.Ok(new { ok = true });
    }

    public static async Task<IResult> SaveOwnerAsync(ExceptionOwnerSaveRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ManagementReports) is { } g) return g;
        // The category is trimmed and upper-cased before the check, so ' cash ' is stored as
        // 'CASH'.
        var category = (req.Category ?? "").Trim().ToUpperInvariant();
        if (category is not ("MARGIN" or "CASH" or "STOCK" or "COMPLIANCE" or "OPERATIONS"))
            return ApiErrors.Validation("category must be MARGIN, CASH, STOCK, COMPLIANCE or OPERATIONS.");
        // A missing or non-Guid OwnerUserId becomes null, so such a request passes only when
        // RouteToSalesman is true.
        Guid? ownerId = Guid.TryParse(req.OwnerUserId, out var o) ? o : null;
        if (ownerId is null && !req.RouteToSalesman)
            return ApiErrors.Validation("choose an owner or enable routing to the salesman.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only runs when an owner was given. The owner must be a non-deleted user holding a
        // non-deleted role in this company, otherwise the request is refused before anything is
        // written.
        if (ownerId is not null && !await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM app_user u JOIN user_role ur ON ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted WHERE u.id = @OwnerId AND NOT u.is_deleted)",
                new { OwnerId = ownerId, CompanyId = companyId }, cancellationToken: ct)))
            return ApiErrors.Validation("ownerUserId must be a user of this company.");
        // Upserts on company and category. A routing-only save stores a null owner, which replaces
        // any earlier owner for that category.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO exception_owner_rule (company_id, category, owner_user_id, route_to_salesman, updated_by)
            VALUES (@CompanyId, @Category, @OwnerId, @Route, @UserId)
            ON CONFLICT (company_id, category) DO UPDATE
              SET owner_user_id = EXCLUDED.owner_user_id,
                  route_to_salesman = EXCLUDED.route_to_salesman,
                  is_deleted = false,
                  updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Category = category, OwnerId = ownerId,
                  Route = req.RouteToSalesman, UserId = userId },
            cancellationToken: ct));
        await audit.WriteAsync("settings.exceptionOwner", "exception_owner_rule", null,
            new { category, owner = ownerId, route = req.RouteToSalesman }, ct);
        return Results.Ok(new { ok = true });
    }
}
