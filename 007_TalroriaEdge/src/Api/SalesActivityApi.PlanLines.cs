/*
 * Serves the HTTP endpoints for monthly visit plans and their visit lines: a manager's approve,
 * reject or reopen, and a salesman's add, edit, remove or mark-missed of individual visits. Each
 * endpoint runs the same sequence: the entitlement gate, then company and user from the request
 * scope, then one opened connection, then a visibility check, and only after that a write. A line
 * always belongs to one sa_month_plan, and its plan_date must share that plan's yyyy-MM period.
 * Lines move from PLANNED to MISSED through a conditional update, and they are removed with a soft
 * delete rather than a physical delete.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// Sales Activity: the salesman's monthly visit plan, the manager's approve / reject / reopen, and the planned
// visit lines the salesman adds, edits, removes or marks missed.
//
// Storage shape: ONE sa_month_plan header per company+salesman+calendar month (period = yyyy-MM); the visit
// lines live in sa_plan_line with their own plan_date.
public static partial class SalesActivityApi
{
    // ── Approve / reject / reopen ───────────────────────────────────────────────────────────────────────────

    public static Task<IResult> ApprovePlanAsync(Guid id, SaDecisionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
        => DecideAsync(id, "APPROVED", req.Note, ent, db, scope, users, ct);

    /// <summary>
    /// Approve and reject differ only in the status string passed to DecideAsync, which also
    /// receives the request's note.
    /// </summary>
    public static Task<IResult> RejectPlanAsync(Guid id, SaDecisionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
        => DecideAsync(id, "REJECTED", req.Note, ent, db, scope, users, ct);

    /// <summary>
    /// Unlike approve and reject, a reopen takes no request body, so it records no note.
    /// </summary>
    public static async Task<IResult> ReopenPlanAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } notEntitled) return notEntitled;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // LoadPlanForDecisionAsync returns either a ready-made not-found result or the caller's
        // visibility plus the plan row, so vis and plan are non-null once notFound is null.
        var (notFound, vis, plan) = await LoadPlanForDecisionAsync(conn, companyId, id, users, ct);
        if (notFound is not null) return notFound;

        // An approver may reopen any plan; otherwise only the salesman's own side may reopen a plan that is
        // still SUBMITTED, to revise it.
        var approver = vis!.User.Has("salesact.approve");
        // A non-approver passes only if both conditions hold; for example, the salesman on his own
        // APPROVED plan is refused, but on his own SUBMITTED plan is allowed.
        if (!approver && !(vis.CanActFor(plan!.Value.SalesmanId) && plan.Value.Status == "SUBMITTED"))
            return ApiErrors.Forbidden("Only a manager can reopen an approved plan.");

        // A plan already in DRAFT returns the same response as a real reopen but writes nothing,
        // so updated_by is left unchanged.
        if (plan!.Value.Status == "DRAFT") return Results.Ok(new { id, status = "DRAFT" });   // nothing to clear

        // A reopen clears the decision and puts the plan back to DRAFT; its lines stay as they are.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sa_month_plan SET status = 'DRAFT', decided_by = NULL, decided_at = NULL, updated_by = @U WHERE id = @Id",
            new { Id = id, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id, status = "DRAFT" });
    }

    // ── Lines ───────────────────────────────────────────────────────────────────────────────────────────────

    private static async Task<IResult> InsertLineAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid planId, Guid salesmanId,
        SaPlanLineRequest r, string origin, Guid userId, CancellationToken ct)
    {
        // Both callers run ValidateLineAsync with creating: true before reaching here, and the
        // parse results are not checked again.
        TryDate(r.PlanDate, out var date);
        TryTime(r.IntendedTime, out var time);
        // When a party is given, the prospect is stored as null, so a new line never carries both.
        // An intended time is stored only if the request text is non-blank, and the purpose code
        // is trimmed and upper-cased before storing.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            @"INSERT INTO sa_plan_line (company_id, plan_id, salesman_id, plan_date, party_id, prospect_id, contact_person, area, location, intended_time, purpose_code, planned_follow_up, enquiry_id, origin, updated_by)
VALUES (@C, @Plan, @S, @Date, @Party, @Prospect, @Contact, @Area, @Loc, @Time, @Purpose, @Follow, @Enq, @Origin, @U) RETURNING id",
            new { C = companyId, Plan = planId, S = salesmanId, Date = date, Party = r.PartyId, Prospect = r.PartyId is not null ? null : r.ProspectId, Contact = Blank(r.ContactPerson),
                  Area = Blank(r.Area), Loc = Blank(r.Location), Time = Blank(r.IntendedTime) is null ? (TimeOnly?)null : time,
                  Purpose = r.PurposeCode.Trim().ToUpperInvariant(), Follow = Blank(r.PlannedFollowUp), Enq = r.EnquiryId, Origin = origin, U = userId }, transaction: tx, cancellationToken: ct));
        // The Location header points at the new line's id, which comes back from the RETURNING
        // clause.
        return Results.Created($"/api/v1/sales-activity/plan-lines/{id}", new { id });
    }

    // Add a visit to a given plan; its date must fall in the plan's month.
    public static async Task<IResult> AddPlanLineAsync(Guid id, SaPlanLineRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } notEntitled) return notEntitled;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);
        var (vis, access) = await VisAsync(conn, companyId, users, ct);
        if (access is not null) return access;
        // Validation runs before the plan is looked up, so a malformed line is reported even when
        // the plan id is wrong.
        if (await ValidateLineAsync(conn, companyId, req, creating: true, ct) is { } invalid) return invalid;

        TryDate(req.PlanDate, out var date);
        var plan = await conn.QuerySingleOrDefaultAsync<(Guid Sm, string Period)?>(new CommandDefinition(
            "SELECT salesman_id, period FROM sa_month_plan WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        // A plan outside the caller's view gets the same not-found response as a missing plan.
        if (plan is null || !vis!.CanSee(plan.Value.Sm)) return ApiErrors.NotFound("plan not found.");
        if (!vis.CanActFor(plan.Value.Sm) && !vis.User.Has("salesact.approve")) return ApiErrors.Forbidden("This plan belongs to another salesman.");
        // Both sides are compared as yyyy-MM text, and the date is formatted with the invariant
        // culture to match the stored period. For example, a plan with period month M rejects any
        // planDate in month M+1.
        if (plan.Value.Period != date.ToString("yyyy-MM", CultureInfo.InvariantCulture)) return ApiErrors.Validation($"planDate is outside the plan's month ({plan.Value.Period}).");

        // The line is inserted under the plan's own salesman, not the caller, so an approver
        // adding to someone else's plan files the line under that salesman.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var res = await InsertLineAsync(conn, tx, companyId, id, plan.Value.Sm, req, "MANUAL", userId, ct);
        await tx.CommitAsync(ct);
        return res;
    }

    // Add a visit straight onto a day: the acting salesman's plan for that month is found or created on the way.
    public static async Task<IResult> AddDayLineAsync(SaPlanLineRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } notEntitled) return notEntitled;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);
        var (vis, access) = await VisAsync(conn, companyId, users, ct);
        if (access is not null) return access;
        if (await ValidateLineAsync(conn, companyId, req, creating: true, ct) is { } invalid) return invalid;
        // ActingSalesman decides whose plan the visit goes into, based on the caller's visibility
        // and the optional salesmanId in the request; a refusal returns before any write.
        var (salesmanId, notActing) = ActingSalesman(vis!, req.SalesmanId);
        if (notActing is not null) return notActing;

        TryDate(req.PlanDate, out var date);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The plan is found or created inside the same transaction as the line. If the insert
        // throws, the uncommitted transaction is rolled back when disposed, so no empty plan is
        // left behind.
        var (planId, _) = await EnsurePlanAsync(conn, tx, companyId, salesmanId!.Value, date, userId, await scope.BranchIdAsync(ct), ct);
        var res = await InsertLineAsync(conn, tx, companyId, planId!.Value, salesmanId.Value, req, "MANUAL", userId, ct);
        await tx.CommitAsync(ct);
        return res;
    }

    // ── Lines: CRUD for the salesman ────────────────────────────────────────────────────────────────────────

    private static async Task<((Guid Sm, string Status, Guid Plan, string Date)? row, IResult? access, Vis? vis)> LineAccessAsync(NpgsqlConnection conn, Guid companyId, Guid id, bool write, IUserContextAccessor users, CancellationToken ct)
    {
        // This is shared by update, delete and miss. It returns either the line row or an error
        // result, together with the caller's visibility.
        var (vis, access) = await VisAsync(conn, companyId, users, ct);
        if (access is not null) return (null, access, null);
        // The plan date is read back as YYYY-MM-DD text, and soft-deleted lines are excluded, so a
        // removed line reads as not found.
        var row = await conn.QuerySingleOrDefaultAsync<(Guid Sm, string Status, Guid Plan, string Date)?>(new CommandDefinition(
            @"SELECT l.salesman_id, l.status, l.plan_id, to_char(l.plan_date, 'YYYY-MM-DD') FROM sa_plan_line l WHERE l.id = @Id AND l.company_id = @C AND NOT l.is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        if (row is null || !vis!.CanSee(row.Value.Sm)) return (null, ApiErrors.NotFound("planned visit not found."), vis);
        // Write access requires acting for the line's salesman or holding salesact.approve, the
        // same rule as for adding to a plan.
        if (write && !vis.CanActFor(row.Value.Sm) && !vis.User.Has("salesact.approve")) return (null, ApiErrors.Forbidden("This belongs to another salesman."), vis);
        return (row, null, vis);
    }

    public static async Task<IResult> UpdatePlanLineAsync(Guid id, SaPlanLineRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } notEntitled) return notEntitled;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (row, access, _) = await LineAccessAsync(conn, companyId, id, true, users, ct);
        if (access is not null) return access;
        // Only a visit still to come can be changed.
        if (row!.Value.Status != "PLANNED") return ApiErrors.Conflict("LINE_STATE", "Only a visit that is still planned can be changed.");
        // Validation runs with creating: false, so fields may be left out and are then kept
        // unchanged by the update below.
        if (await ValidateLineAsync(conn, companyId, req, creating: false, ct) is { } invalid) return invalid;

        // The month check runs only when a new planDate is sent; with no date, the line keeps its
        // current date and month.
        if (Blank(req.PlanDate) is not null)
        {
            // a date move stays inside the plan's month; another month goes through Reschedule.
            TryDate(req.PlanDate, out var nd);
            // The stored period is compared with the new date's yyyy-MM, so moving a line from the
            // 3rd to the 28th of the same month passes, but moving it into the next month is
            // rejected.
            var period = await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT period FROM sa_month_plan WHERE id = @P", new { P = row.Value.Plan }, cancellationToken: ct));
            if (period != nd.ToString("yyyy-MM", CultureInfo.InvariantCulture))
                return ApiErrors.Validation($"planDate is outside the plan's month ({period}). Use Reschedule to move it to another month.");
        }

        TryDate(req.PlanDate, out var date); TryTime(req.IntendedTime, out var time);
        // Every field uses COALESCE, so a null or blank value keeps the stored value and cannot
        // clear it. For the party and prospect pair, sending a party clears the prospect, sending
        // only a prospect clears the party, and sending neither keeps both as they are.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE sa_plan_line SET plan_date = COALESCE(@Date, plan_date), contact_person = COALESCE(@Contact, contact_person), area = COALESCE(@Area, area), location = COALESCE(@Loc, location),
  intended_time = COALESCE(@Time, intended_time), purpose_code = COALESCE(@Purpose, purpose_code), planned_follow_up = COALESCE(@Follow, planned_follow_up),
  enquiry_id = COALESCE(@Enq, enquiry_id), party_id = CASE WHEN @Party::uuid IS NOT NULL THEN @Party WHEN @Prospect::uuid IS NOT NULL THEN NULL ELSE party_id END,
  prospect_id = CASE WHEN @Party::uuid IS NOT NULL THEN NULL WHEN @Prospect::uuid IS NOT NULL THEN @Prospect ELSE prospect_id END, updated_by = @U WHERE id = @Id",
            new { Id = id, Date = Blank(req.PlanDate) is null ? (DateOnly?)null : date, Contact = Blank(req.ContactPerson), Area = Blank(req.Area), Loc = Blank(req.Location),
                  Time = Blank(req.IntendedTime) is null ? (TimeOnly?)null : time, Purpose = Blank(req.PurposeCode)?.ToUpperInvariant(),
                  Follow = Blank(req.PlannedFollowUp), Enq = req.EnquiryId, Party = req.PartyId, Prospect = req.ProspectId, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    /// <summary>
    /// Removing a visit applies only to PLANNED lines; the conflict message points other states to
    /// Cancel instead.
    /// </summary>
    public static async Task<IResult> DeletePlanLineAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } notEntitled) return notEntitled;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (row, access, _) = await LineAccessAsync(conn, companyId, id, true, users, ct);
        if (access is not null) return access;
        if (row!.Value.Status != "PLANNED") return ApiErrors.Conflict("LINE_STATE", "Only a visit that is still planned can be removed. Use Cancel for the rest.");

        // This is a soft delete. The row stays in place, but every lookup here filters on NOT
        // is_deleted.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE sa_plan_line SET is_deleted = true, updated_by = @U WHERE id = @Id", new { Id = id, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    // Marks a planned visit missed; the reason code must come from the MISS_REASON lookup.
    internal static async Task<IResult> MissCoreAsync(NpgsqlConnection conn, Guid companyId, Guid id, string reason, string? note, Guid userId, CancellationToken ct)
    {
        // The reason must exist in the MISS_REASON lookup for this company before anything is
        // written. This method does no visibility check of its own, so callers must run one first.
        if (!await LookupOkAsync(conn, companyId, "MISS_REASON", reason, ct, null))
            return ApiErrors.Validation("A missed visit needs a reason from the list.");
        // The status test sits in the WHERE clause, so checking the state and changing it happen
        // in one statement. A line that is no longer PLANNED, or has been deleted, matches no row.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sa_plan_line SET status = 'MISSED', reason_code = @R, reason_note = @N, updated_by = @U WHERE id = @Id AND status = 'PLANNED' AND NOT is_deleted",
            new { Id = id, R = reason.Trim().ToUpperInvariant(), N = Blank(note), U = userId }, cancellationToken: ct));
        // A zero row count covers both a non-planned line and a deleted line, and both are
        // reported as the same state conflict.
        return n == 0 ? ApiErrors.Conflict("LINE_STATE", "Only a planned visit can be marked missed.") : Results.Ok(new { id, status = "MISSED" });
    }

    public static async Task<IResult> MissPlanLineAsync(Guid id, SaMissRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } notEntitled) return notEntitled;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The row is discarded because MissCoreAsync's conditional update does the status check
        // itself; only the access result matters here.
        var (_, access, _) = await LineAccessAsync(conn, companyId, id, true, users, ct);
        if (access is not null) return access;
        return await MissCoreAsync(conn, companyId, id, req.ReasonCode, req.Note, userId, ct);
    }
}
