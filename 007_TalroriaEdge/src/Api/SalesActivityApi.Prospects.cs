/*
 * Serves the sales-activity endpoints for manager teams, the salesman list, prospects and the
 * visit roster. Each public endpoint first runs Gate and stops on any response it returns, then
 * takes the company from RequestScope and opens its own connection. Most of them also call
 * VisAsync, whose All flag and Ids list limit rows to the salesmen the caller may see, and
 * CanActFor decides whose records the caller may change. Team members are soft deleted and
 * re-added through an upsert. Linking a prospect to a customer moves its enquiries, plan lines,
 * visits and roster rows to the customer inside one transaction. ValidateCycleAsync returns null
 * when a roster request passes and an error response otherwise.
 */
namespace Talroria.Edge.Api;

using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

public static partial class SalesActivityApi
{
	// ---------- salesmen ----------

	/// <summary>Add an employee to a manager's team (idempotent while live).</summary>
	public static async Task<IResult> AddTeamAsync(
		SaTeamRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		var companyId = await scope.CompanyIdAsync(ct);
		var userId = await scope.UserIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);

		// The employee must belong to this company and not be soft deleted. A salesman from
		// another company is therefore reported as a validation error rather than as not found.
		var inCompany = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
			"SELECT EXISTS (SELECT 1 FROM employee WHERE id = @S AND company_id = @C AND NOT is_deleted)",
			new { S = req.SalesmanId, C = companyId }, cancellationToken: ct));
		if (!inCompany) return ApiErrors.Validation("salesman not found.");

		// The ON CONFLICT target carries WHERE NOT is_deleted, so only a live membership counts as
		// a duplicate. Adding a live pair again only touches updated_by and returns the existing
		// id. A pair that was removed earlier gets a new row.
		var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
			"INSERT INTO sa_team (company_id, manager_user_id, salesman_id, updated_by) VALUES (@C, @M, @S, @U)\r\n"
			+ "ON CONFLICT (company_id, manager_user_id, salesman_id) WHERE NOT is_deleted DO UPDATE SET updated_by = EXCLUDED.updated_by\r\n"
			+ "RETURNING id",
			new { C = companyId, M = req.ManagerUserId, S = req.SalesmanId, U = userId }, cancellationToken: ct));
		return TypedResults.Ok(new { id });
	}

	/// <summary>Remove a team member (soft delete).</summary>
	public static async Task<IResult> RemoveTeamAsync(
		Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		var companyId = await scope.CompanyIdAsync(ct);
		var userId = await scope.UserIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		// Rows are matched by both id and company. An unknown id, or one from another company,
		// changes nothing and still gets the same OK response.
		await conn.ExecuteAsync(new CommandDefinition(
			"UPDATE sa_team SET is_deleted = true, updated_by = @U WHERE id = @Id AND company_id = @C",
			new { Id = id, C = companyId, U = userId }, cancellationToken: ct));
		return TypedResults.Ok(new { id });
	}

	/// <summary>
	/// Salesmen the caller can see. Each row carries hasLogin (app access) and isMe.
	/// </summary>
	public static async Task<IResult> SalesmenAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		var companyId = await scope.CompanyIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		var (v, err) = await VisAsync(conn, companyId, users, ct);
		if (err is not null) return err;

		// Only active, non-deleted employees are listed. When All is false, the list is limited to
		// Ids. If the caller has no employee record, Me is null, and in SQL e.id = NULL gives
		// null, so is_me comes back null rather than false.
		var rows = await RowsAsync(conn,
			"SELECT e.id, e.code, e.name, (e.app_user_id IS NOT NULL) AS has_login, (e.id = @Me) AS is_me\r\n"
			+ "FROM employee e WHERE e.company_id = @C AND NOT e.is_deleted AND e.is_active AND (@All OR e.id = ANY(@Ids))\r\n"
			+ "ORDER BY e.name",
			new { C = companyId, v.All, v.Ids, Me = v.MyEmployeeId }, ct);
		// canAssign only reports whether the caller holds salesact.assign. It does not change
		// which rows are returned.
		return TypedResults.Ok(new
		{
			v.MyEmployeeId,
			canAssign = v.User.Has("salesact.assign"),
			salesmen = rows
		});
	}

	// ---------- prospects ----------

	/// <summary>Prospects, filtered to the caller's scope.</summary>
	public static async Task<IResult> ProspectsAsync(string? q, bool? active, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		var companyId = await scope.CompanyIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		var (v, err) = await VisAsync(conn, companyId, users, ct);
		if (err is not null) return err;

		// The search text becomes parameters prefixed with W and a predicate over the haystack
		// columns. DynamicParameters is used because that parameter set is only known at run time,
		// and the fixed parameters are added to the same bag.
		var w = WordQuery.Parse(q, "W");
		var p = new DynamicParameters();
		w.Bind(p);
		p.Add("C", companyId); p.Add("All", v.All); p.Add("Ids", v.Ids); p.Add("Active", active);
		var haystack = WordQuery.Haystack("p.code", "p.name", "p.contact_person", "p.phone", "p.email", "p.area", "p.address", "e.name", "c.name");

		// Prospects with no salesman pass the visibility filter for every caller. Assigned ones
		// need All or a salesman in Ids. A null active filter returns both active and inactive
		// prospects, and at most 500 rows come back, sorted by name.
		var rows = await RowsAsync(conn,
			"SELECT p.id, p.code, p.name, p.contact_person, p.phone, p.email, p.area, p.address, p.territory_id, p.salesman_id, e.name AS salesman_name,\r\n"
			+ "       p.party_id, c.code AS customer_code, c.name AS customer_name, p.notes, p.is_active\r\n"
			+ "FROM sa_prospect p LEFT JOIN employee e ON e.id = p.salesman_id LEFT JOIN party c ON c.id = p.party_id\r\n"
			+ "WHERE p.company_id = @C AND NOT p.is_deleted AND (@Active::boolean IS NULL OR p.is_active = @Active::boolean)\r\n"
			+ "  AND (@All OR p.salesman_id IS NULL OR p.salesman_id = ANY(@Ids)) AND " + w.Predicate(haystack) + "\r\n"
			+ "ORDER BY p.name LIMIT 500",
			p, ct);
		return TypedResults.Ok(rows);
	}

	public static async Task<IResult> CreateProspectAsync(
		SaProspectRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IAuditWriter audit, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		// Blank returning null rejects a missing or blank name before any database work.
		if (Blank(req.Name) is not { } name) return ApiErrors.Validation("name is required.");
		var companyId = await scope.CompanyIdAsync(ct);
		var userId = await scope.UserIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		var (v, err) = await VisAsync(conn, companyId, users, ct);
		if (err is not null) return err;

		// Default the salesman to the caller; others only for a manager.
		var salesman = req.SalesmanId ?? v.MyEmployeeId;
		// When neither the request nor the caller has an employee id, salesman stays null. The
		// prospect is then saved unassigned and the CanActFor check is skipped.
		if (salesman is { } sid && !v.CanActFor(sid))
			return ApiErrors.Forbidden("You can only add a prospect for yourself.");

		// The code is upper-cased so the upper(code) comparisons below treat codes that differ
		// only in letter case as the same.
		var code = Blank(req.Code)?.ToUpperInvariant();
		if (code is null)
		{
			// Generation starts from the count of all prospects in the company, deleted ones
			// included, and counts up until a code is unused. For example, 42 rows gives a first
			// try of PRO-00043, then PRO-00044 if that one is taken. PadLeft only pads, so numbers
			// past 99999 produce longer codes.
			var seq = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
				"SELECT COUNT(*) FROM sa_prospect WHERE company_id = @C", new { C = companyId }, cancellationToken: ct));
			do
			{
				code = "PRO-" + (++seq).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(5, '0');
			}
			while (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
				"SELECT EXISTS (SELECT 1 FROM sa_prospect WHERE company_id = @C AND upper(code) = @Code AND NOT is_deleted)", new { C = companyId, Code = code }, cancellationToken: ct)));
		}
		else if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
			"SELECT EXISTS (SELECT 1 FROM sa_prospect WHERE company_id = @C AND upper(code) = @Code AND NOT is_deleted)", new { C = companyId, Code = code }, cancellationToken: ct)))
		{
			// Only a client-supplied code can hit this conflict, because generated codes loop
			// until they are free.
			return ApiErrors.Conflict("DUPLICATE", $"prospect code '{code}' already exists.");
		}

		// Blank turns empty optional fields into null, and Sales may be null for an unassigned
		// prospect.
		var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
			"INSERT INTO sa_prospect (company_id, code, name, contact_person, phone, email, area, address, territory_id, salesman_id, notes, updated_by)\r\n"
			+ "VALUES (@C, @Code, @Name, @Contact, @Phone, @Email, @Area, @Address, @Terr, @Sales, @Notes, @U) RETURNING id",
			new
			{
				C = companyId, Code = code, Name = name, Contact = Blank(req.ContactPerson), Phone = Blank(req.Phone), Email = Blank(req.Email),
				Area = Blank(req.Area), Address = Blank(req.Address), Terr = req.TerritoryId, Sales = salesman, Notes = Blank(req.Notes), U = userId
			}, cancellationToken: ct));
		// The audit entry is written after the insert has already been stored, with no shared
		// transaction.
		await audit.WriteAsync("sales-activity.prospect.create", "sales-activity", id, new { code, name }, ct);
		return TypedResults.Ok(new { id, code });
	}

	public static async Task<IResult> UpdateProspectAsync(
		Guid id, SaProspectRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		var companyId = await scope.CompanyIdAsync(ct);
		var userId = await scope.UserIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		var (v, err) = await VisAsync(conn, companyId, users, ct);
		if (err is not null) return err;

		// The constant true column is there so that a null tuple means no row was found, while a
		// found row with no salesman still gives a value whose Salesman is null.
		var owner = await conn.QuerySingleOrDefaultAsync<(Guid? Salesman, bool Found)?>(new CommandDefinition(
			"SELECT salesman_id, true FROM sa_prospect WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
		if (owner is null) return ApiErrors.NotFound("prospect not found.");
		// The ownership check applies only to an assigned prospect. An unassigned one can be
		// edited by any caller who passes VisAsync.
		if (owner.Value.Salesman is { } oldSalesman && !v.CanActFor(oldSalesman))
			return ApiErrors.Forbidden("This prospect belongs to another salesman.");
		if (req.SalesmanId is { } newSalesman && !v.CanActFor(newSalesman))
			return ApiErrors.Forbidden("You can only assign a prospect to yourself.");
		// A name that is left out keeps the stored one, but a name that is sent blank is refused.
		if (req.Name is not null && Blank(req.Name) is null) return ApiErrors.Validation("name cannot be empty.");

		// Every optional field goes through COALESCE, so an empty string, which Blank makes null,
		// leaves the stored value unchanged, the same as leaving the field out. No company filter
		// is needed because the lookup above already tied this id to the company.
		await conn.ExecuteAsync(new CommandDefinition(
			"UPDATE sa_prospect SET name = COALESCE(@Name, name), contact_person = COALESCE(@Contact, contact_person), phone = COALESCE(@Phone, phone),\r\n"
			+ "  email = COALESCE(@Email, email), area = COALESCE(@Area, area), address = COALESCE(@Address, address), territory_id = COALESCE(@Terr, territory_id),\r\n"
			+ "  salesman_id = COALESCE(@Sales, salesman_id), notes = COALESCE(@Notes, notes), is_active = COALESCE(@Active, is_active), updated_by = @U\r\n"
			+ "WHERE id = @Id",
			new
			{
				Id = id, Name = Blank(req.Name), Contact = Blank(req.ContactPerson), Phone = Blank(req.Phone), Email = Blank(req.Email),
				Area = Blank(req.Area), Address = Blank(req.Address), Terr = req.TerritoryId, Sales = req.SalesmanId, Notes = Blank(req.Notes),
				Active = req.IsActive, U = userId
			}, cancellationToken: ct));
		return TypedResults.Ok(new { id });
	}

	/// <summary>
	/// Link an existing customer to a prospect, carrying its history along: the visits
	/// and enquiries that ran against it are pointed at the customer instead.
	/// </summary>
	public static async Task<IResult> LinkProspectAsync(
		Guid id, SaLinkCustomerRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		var companyId = await scope.CompanyIdAsync(ct);
		var userId = await scope.UserIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		// Only a live party of kind CUSTOMER or BOTH in this company can be linked.
		if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
			"SELECT EXISTS (SELECT 1 FROM party WHERE id = @P AND company_id = @C AND NOT is_deleted AND kind IN ('CUSTOMER','BOTH'))",
			new { P = req.PartyId, C = companyId }, cancellationToken: ct)))
			return ApiErrors.Validation("customer not found.");
		// The prospect update and the history moves run in one transaction, so they are stored
		// together or not at all.
		await using var tx = await conn.BeginTransactionAsync(ct);
		var n = await conn.ExecuteAsync(new CommandDefinition("UPDATE sa_prospect SET party_id = @P, updated_by = @U WHERE id = @Id AND company_id = @C AND NOT is_deleted",
			new { Id = id, P = req.PartyId, C = companyId, U = userId }, tx, cancellationToken: ct));
		// This return happens before the commit, so disposing the transaction rolls back an update
		// that matched no row.
		if (n == 0) return ApiErrors.NotFound("prospect not found.");
		// The table names come from a fixed array and are spliced into the SQL only because names
		// cannot be parameters. Only rows with no party are moved, and their prospect_id is
		// cleared. Rows already tied to a customer are left as they are.
		foreach (var table in new[] { "sa_enquiry", "sa_plan_line", "sa_visit", "sa_visit_cycle" })
			await conn.ExecuteAsync(new CommandDefinition(
				$"UPDATE {table} SET party_id = @P, prospect_id = NULL, updated_by = @U WHERE prospect_id = @Id AND company_id = @C AND party_id IS NULL",
				new { Id = id, P = req.PartyId, C = companyId, U = userId }, tx, cancellationToken: ct));
		await tx.CommitAsync(ct);
		return TypedResults.Ok(new { id, partyId = req.PartyId });
	}

	/// <summary>The visit roster the caller can see.</summary>
	public static async Task<IResult> CyclesAsync(Guid? salesmanId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
	{
		var bad = Gate(ent);
		if (bad is not null) return bad;
		var companyId = await scope.CompanyIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		var (v, err) = await VisAsync(conn, companyId, users, ct);
		if (err is not null) return err;
		// Rows are filtered by visibility and by an optional salesman. The purpose lookup matches
		// codes regardless of letter case, and purpose_name is null when no live lookup row
		// matches.
		var rows = await RowsAsync(conn,
			  "SELECT y.id, y.salesman_id, e.name AS salesman_name, y.party_id, y.prospect_id, COALESCE(p.name, pr.name) AS customer_name,\r\n"
			+ "       CASE WHEN y.party_id IS NOT NULL THEN 'Customer' ELSE 'Prospect' END AS customer_kind,\r\n"
			+ "       y.every_days, y.weekday, y.purpose_code, l.name AS purpose_name, y.intended_time::text AS intended_time, y.area, y.is_active\r\n"
			+ "FROM sa_visit_cycle y JOIN employee e ON e.id = y.salesman_id LEFT JOIN party p ON p.id = y.party_id LEFT JOIN sa_prospect pr ON pr.id = y.prospect_id\r\n"
			+ "LEFT JOIN sa_lookup l ON l.company_id = y.company_id AND l.kind = 'PURPOSE' AND upper(l.code) = upper(y.purpose_code) AND NOT l.is_deleted\r\n"
			+ "WHERE y.company_id = @C AND NOT y.is_deleted AND (@All OR y.salesman_id = ANY(@Ids)) AND (@S::uuid IS NULL OR y.salesman_id = @S)\r\n"
			+ "ORDER BY e.name, customer_name",
			new { C = companyId, v.All, v.Ids, S = salesmanId }, ct);
		return TypedResults.Ok(rows);
	}

	/// <summary>Shared validation for a roster line (create/update).</summary>
	private static async Task<IResult?> ValidateCycleAsync(NpgsqlConnection conn, Guid companyId, SaCycleRequest req, bool creating, CancellationToken ct)
	{
		// A customer or prospect and everyDays are required only when creating. On an update, a
		// null field passes the check.
		if (creating && req.PartyId is null && req.ProspectId is null)
			return ApiErrors.Validation("Choose a customer or a prospect.");
		if (creating && req.EveryDays is null)
			return ApiErrors.Validation("everyDays is required (visit every this many days).");
		// A supplied everyDays must lie between 1 and 366, and a supplied weekday between 0
		// (Sunday) and 6. For example, weekday 7 is rejected.
		if (req.EveryDays is { } d && (d < 1 || d > 366)) return ApiErrors.Validation("everyDays must be between 1 and 366.");
		if (req.Weekday is { } wd && (wd < 0 || wd > 6)) return ApiErrors.Validation("weekday must be 0 (Sunday) to 6 (Saturday).");
		// TryTime decides whether the time is valid, and the parsed value is discarded here.
		if (req.IntendedTime is not null && !TryTime(req.IntendedTime, out _)) return ApiErrors.Validation("intendedTime must be HH:mm.");
		if (req.PurposeCode is not null && !await LookupOkAsync(conn, companyId, "PURPOSE", req.PurposeCode, ct)) return ApiErrors.Validation("purposeCode is not in the purpose list.");
		return null;
	}
}
