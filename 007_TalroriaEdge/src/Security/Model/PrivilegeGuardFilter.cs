using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Security.Model;

/// <summary>
/// Privilege-escalation guard for the role and user endpoints.
///
/// The route policies guarantee a caller holds <c>users.write</c> / <c>roles.write</c>;
/// this filter closes the escalation hole on those endpoints, which can describe any
/// role and any user account:
///
///   - the reserved name "Admin" may only be held or granted by an Admin, and the
///     Admin role itself may only be changed by an Admin;
///   - a non-Admin may not change the permission set of a role they hold — that
///     would be a way to grant themselves new powers;
///   - a non-Admin may only grant permission keys they hold themselves, and — more
///     indirectly — may only assign to an account roles whose permission set is a
///     subset of their own;
///   - a non-Admin may not change their own roles, branches or limits (that would
///     be a way to lift their own discount ceiling, or reach stock they may not
///     see).
///
/// Finally a non-Admin cannot lift a per-head limit above their own effective value:
/// cost visibility, price editing, credit override, and the discount ceiling.
///
/// Pass-throughs: non-mutating requests, paths outside <c>users</c>, requests
/// without a known user, and arguments that carry no role or grant at all.
/// </summary>
public sealed class PrivilegeGuardFilter : IEndpointFilter
{
	public const string Code = "PRIVILEGE_ESCALATION";

	private readonly IUserContextAccessor _users;
	private readonly NpgsqlDataSource _db;

	public PrivilegeGuardFilter(IUserContextAccessor users, NpgsqlDataSource db)
	{
		_users = users;
		_db = db;
	}

	public async ValueTask<object> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
	{
		HttpContext http = ctx.HttpContext;
		if (!FilterSupport.IsMutating(http.Request.Method))
			return await next(ctx);

		string[] segments = PermissionCatalog.NormalizedSegments(http.Request.Path.Value ?? "/");
		if (segments.Length == 0 || segments[0] != "users")
			return await next(ctx);

		System.Threading.CancellationToken ct = http.RequestAborted;
		TalroriaUser? actor = await _users.GetAsync(ct);
		if (actor is null)
			return await next(ctx);

		string? refusal = null;
		await using NpgsqlConnection conn = await _db.OpenConnectionAsync(ct);
		var createRole = ctx.Arguments.OfType<CreateRoleRequest>().FirstOrDefault();
		UpdateRoleRequest? updateRole = ctx.Arguments.OfType<UpdateRoleRequest>().FirstOrDefault();
		CreateUserRequest? createUser = ctx.Arguments.OfType<CreateUserRequest>().FirstOrDefault();
		UpdateUserRequest? updateUser = ctx.Arguments.OfType<UpdateUserRequest>().FirstOrDefault();
		// A missing or unparsable id leaves routeId as Guid.Empty. A role update is then not
		// checked below, and user flags are compared with no stored account.
		_ = System.Guid.TryParse(http.Request.RouteValues["id"]?.ToString(), out System.Guid routeId);

		var roleName = createRole?.Name ?? updateRole?.Name;
		// Every caller is held to this, Admins included. A name that trims to "Admin" in any
		// casing other than the exact "Admin" is refused, so no look-alike can sit next to the
		// real role. The exact spelling passes here.
		if (roleName is not null
			&& roleName.Trim().Equals("Admin", System.StringComparison.OrdinalIgnoreCase)
			&& !roleName.Trim().Equals("Admin", System.StringComparison.Ordinal))
			refusal = "The role name 'Admin' is reserved for the system administrator role.";

		// Creating a role named "Admin" in any casing is refused for every caller, so the
		// administrator role cannot be duplicated through creation.
		if (refusal is null
			&& createRole is not null
			&& createRole.Name.Trim().Equals("Admin", System.StringComparison.OrdinalIgnoreCase))
			refusal = "The role name 'Admin' is reserved for the system administrator role.";

		if (refusal is null && !actor.IsAdmin)
		{
			if (createRole is not null)
				refusal = await CheckGrantAsync(actor, createRole.Permissions, null, conn, ct);

			if (refusal is null && updateRole?.Name is string newRoleName
				&& newRoleName.Trim().Equals("Admin", System.StringComparison.OrdinalIgnoreCase))
				refusal = "Only an Admin may give a role the name 'Admin'.";

			if (refusal is null && updateRole is not null && routeId != System.Guid.Empty)
			{
				string? currentName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
					"SELECT name FROM role WHERE id = @Id", new { Id = routeId }, cancellationToken: ct));
				// A role id with no row gives a null name, which skips both name checks and goes
				// straight to the grant check.
				if (string.Equals(currentName, "Admin", System.StringComparison.OrdinalIgnoreCase))
					refusal = "Only an Admin may change the Admin role.";
				else if (currentName is not null && actor.Roles.Contains(currentName))
					refusal = "You cannot change the permissions of a role you hold yourself.";
				else
					refusal = await CheckGrantAsync(actor, updateRole.Permissions, routeId, conn, ct);
			}

			if (refusal is null && (createUser is not null || updateUser is not null))
			{
				// Null RoleNames is treated as no roles. An empty array matches nothing in the
				// query below, so it can never refuse.
				var roleNames = (createUser is not null ? createUser.RoleNames : updateUser!.RoleNames) ?? [];
				if (roleNames.Any(r => r.Trim().Equals("Admin", System.StringComparison.OrdinalIgnoreCase)))
					refusal = "Only an Admin may give the Admin role.";

				if (refusal is null && updateUser is not null && routeId == actor.UserId)
					refusal = "You cannot change your own roles, branches or limits. Ask another administrator.";

				if (refusal is null)
				{
					// Roles are matched by trimmed, lower-cased name and only allowed, non-deleted
					// keys count. A named role that does not exist adds no keys.
					var roleKeys = (await conn.QueryAsync<string>(new CommandDefinition(
						@"SELECT DISTINCT rp.perm_key FROM role r JOIN role_permission rp ON rp.role_id = r.id
WHERE NOT r.is_deleted AND NOT rp.is_deleted AND rp.allowed AND lower(r.name) = ANY(@Names)",
						new { Names = roleNames.Select(r => r.Trim().ToLowerInvariant()).ToArray() },
						cancellationToken: ct))).ToList();
					var notHeld = roleKeys.Where(p => !actor.Permissions.Contains(p)).ToList();
					if (notHeld.Count > 0)
						refusal = "You can only give roles whose permissions you hold yourself (missing: " + string.Join(", ", notHeld.Take(3)) + ").";
				}

				if (refusal is null)
				{
					bool canCost = createUser?.CanSeeCost ?? updateUser!.CanSeeCost;
					bool canPrice = createUser?.CanEditPrice ?? updateUser!.CanEditPrice;
					bool credit = createUser?.CreditOverride ?? updateUser!.CreditOverride;
					decimal? requestedDiscount = createUser is not null ? createUser.MaxDiscountPct : updateUser!.MaxDiscountPct;

					// Capability flags are user-specific, so when editing an account they are
					// read from that account rather than invented — leaving the account where
					// it was must not be refused as an "escalation".
					(bool cost, bool price, bool credit, decimal? discount)? existing = routeId == System.Guid.Empty ? null
						: await conn.QuerySingleOrDefaultAsync<(bool, bool, bool, decimal?)?>(new CommandDefinition(
							"SELECT can_see_cost, can_edit_price, credit_override, max_discount_pct FROM app_user WHERE id = @Id",
							new { Id = routeId }, cancellationToken: ct));

					// A flag the edited account already has passes even if the actor lacks it.
					// Only turning a flag on is checked.
					if (canCost && !actor.EffectiveCanSeeCost && existing?.cost != true)
						refusal = "You cannot allow cost visibility you do not have yourself.";
					else if (canPrice && !actor.EffectiveCanEditPrice && existing?.price != true)
						refusal = "You cannot allow price editing you do not have yourself.";
					else if (credit && !actor.EffectiveCreditOverride && existing?.credit != true)
						refusal = "You cannot allow credit override you do not have yourself.";
					else if (actor.EffectiveMaxDiscountPct is decimal ceiling
						&& !(requestedDiscount <= ceiling)
						&& (existing is null || existing.Value.discount != requestedDiscount))
						refusal = $"You cannot allow a discount above your own limit ({ceiling}%).";
				}
			}
		}

		// Only the first refusal found is reported. Each check after it runs only while refusal is
		// still null.
		return refusal is null
			? await next(ctx)
			: FilterSupport.Deny(http, Code, refusal, "security.escalation");
	}

	private static async System.Threading.Tasks.Task<string?> CheckGrantAsync(TalroriaUser actor, System.Collections.Generic.List<string>? requested,
		System.Guid? roleId, NpgsqlConnection conn, System.Threading.CancellationToken ct)
	{
		// A null or empty permission list grants nothing and always passes.
		if (requested is null || requested.Count == 0)
			return null;

		// What the role already carries does not count as a grant (setting the same
		// set again is not an escalation). For an edit, this is the role as stored.
		System.Collections.Generic.HashSet<string> existing = roleId is null
			? new(System.StringComparer.OrdinalIgnoreCase)
			: new(await conn.QueryAsync<string>(new CommandDefinition(
				"SELECT perm_key FROM role_permission WHERE role_id = @R AND allowed AND NOT is_deleted",
				new { R = roleId }, cancellationToken: ct)), System.StringComparer.OrdinalIgnoreCase);

		// Example: the role has {a}, the actor holds {b}, and the request is {a,b,c}. Only c is
		// not held, so the call is refused naming c. At most three keys are listed.
		var notHeld = requested.Where(p => !existing.Contains(p) && !actor.Permissions.Contains(p)).ToList();
		return notHeld.Count == 0
			? null
			: "You can only grant permissions you hold yourself (not allowed: " + string.Join(", ", notHeld.Take(3)) + ").";
	}
}
