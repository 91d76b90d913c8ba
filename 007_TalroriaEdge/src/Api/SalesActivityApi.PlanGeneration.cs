using System.Globalization;

using Dapper;
using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Sales activity, the plan and the visits.
///
/// <c>VisAsync</c> decides who sees and who acts on which plan. Approving a plan takes
/// <c>salesact.approve</c>.
/// </summary>
public static partial class SalesActivityApi
{
    private static IResult TargetsInvalid(SaPlanRequest r)
    {
        // The 'is < 0' pattern is false for null, so a target that is left out passes the check
        // and is kept by the COALESCE in the update.
        if (r.DailyVisitTarget is < 0 || r.TargetVisits is < 0 || r.TargetSales is < 0
            || r.TargetCollection is < 0 || r.TargetNewCustomers is < 0)
            return ApiErrors.Validation("A target cannot be negative.");

        return null;
    }

    // -------------------------------------------------------------- the targets of a plan

    /// <summary>
    /// Change the targets and the plan notes. A field that is left out keeps its value.
    /// </summary>
    /// <remarks>
    /// Not on a plan that is in approval, unless the caller may approve plans himself. Once the plan is
    /// with the manager, the targets stay as they are until it is sent back or approved.
    /// </remarks>
    public static async Task<IResult> UpdatePlanAsync(Guid id, SaPlanRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } off) return off;
        if (TargetsInvalid(req) is { } bad) return bad;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId    = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        var (vis, fail) = await VisAsync(conn, companyId, users, ct);
        if (fail != null) return fail;

        var plan = await conn.QuerySingleOrDefaultAsync<(Guid SalesmanId, string Status)?>(new CommandDefinition(
            "SELECT salesman_id, status FROM sa_month_plan WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        // A plan the caller cannot see is reported as not found rather than forbidden, so the
        // response does not reveal that it exists.
        if (plan is null || !vis.CanSee(plan.Value.SalesmanId)) return ApiErrors.NotFound("plan not found.");

        bool approve = vis.User.Has("salesact.approve");
        // An approver may change another salesman's plan that he can see. Anyone else may change
        // only plans he can act for.
        if (!vis.CanActFor(plan.Value.SalesmanId) && !approve)
            return ApiErrors.Forbidden("This plan belongs to another salesman.");
        if (plan.Value.Status == "SUBMITTED" && !approve)
            return ApiErrors.Conflict("PLAN_LOCKED",
                "The plan is with the manager for approval. Ask for it to be sent back before changing the targets.");

        // COALESCE keeps the stored value for each null parameter, so a target cannot be cleared
        // through this call.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE sa_month_plan SET daily_visit_target = COALESCE(@Dv, daily_visit_target), target_visits = COALESCE(@Tv, target_visits), target_sales = COALESCE(@Ts, target_sales),
              target_collection = COALESCE(@Tc, target_collection), target_new_customers = COALESCE(@Tn, target_new_customers), notes = COALESCE(@Notes, notes), updated_by = @U WHERE id = @Id
            """,
            new { Id = id, Dv = req.DailyVisitTarget, Tv = req.TargetVisits, Ts = req.TargetSales, Tc = req.TargetCollection,
                  Tn = req.TargetNewCustomers, Notes = Blank(req.Notes), U = userId }, cancellationToken: ct));

        return Results.Ok(new { id });
    }

    // ----------------------------------------------------------- generating the plan

    /// <summary>
    /// A day the company does not work is not planned. It is skipped rather than rejected, so a generated
    /// line moves on to the next working day.
    /// </summary>
    private static bool IsWeekend(DateOnly d, int[] weekend) => weekend.Contains((int)d.DayOfWeek);

    /// <summary>
    /// Fill the month from the month before. Each line keeps its week of the month and its weekday, so a
    /// plan built around "Monday is the northern route" is still a Monday route.
    /// </summary>
    internal static async Task<int> GenerateFromPreviousAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid planId, Guid salesmanId, DateOnly from, DateOnly to, Guid userId, CancellationToken ct)
    {
        // One month back from the first of the month, formatted below as yyyy-MM with the
        // invariant culture so the text matches the stored period.
        var prev  = from.AddMonths(-1);

        var prevPlan = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM sa_month_plan WHERE company_id = @C AND salesman_id = @S AND period = @P AND NOT is_deleted",
            new { C = companyId, S = salesmanId, P = prev.ToString("yyyy-MM", CultureInfo.InvariantCulture) },
            tx, cancellationToken: ct));
        // With no plan for the previous month there is nothing to copy, so the call returns 0 and
        // the plan is left unchanged.
        if (prevPlan is null) return 0;

        // The plan records which plan it was copied from.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sa_month_plan SET copied_from_plan_id = @P, updated_by = @U WHERE id = @Id",
            new { Id = planId, P = prevPlan, U = userId }, tx, cancellationToken: ct));

        var (weekend, _, _) = await ConfigAsync(conn, companyId, ct);

        var source = (await conn.QueryAsync<(DateOnly PlanDate, Guid? PartyId, Guid? ProspectId, string Contact, string Area,
                string Location, TimeOnly? Time, string Purpose, string FollowUp)>(new CommandDefinition(
            """
            SELECT plan_date, party_id, prospect_id, contact_person, area, location, intended_time, purpose_code, planned_follow_up
            FROM sa_plan_line WHERE plan_id = @P AND NOT is_deleted AND status <> 'CANCELLED' ORDER BY plan_date
            """, new { P = prevPlan }, tx, cancellationToken: ct))).ToList();

        int added = 0;
        foreach (var l in source)
        {
            // Same week of the month, same weekday.
            int nth   = (l.PlanDate.Day - 1) / 7;
            var first = from;
            while (first.DayOfWeek != l.PlanDate.DayOfWeek) first = first.AddDays(1);
            // The first day of this month with the source line's weekday, plus nth whole weeks. If
            // the source is 30 March and a Monday, then nth is 4. With 1 April a Wednesday, the
            // first Monday is 6 April, so the date is 4 May, which is past the month and is
            // skipped.
            var when  = first.AddDays(nth * 7);

            // A date past the end of the month or on a day off is dropped. It is not moved, so it
            // cannot land on a weekday that differs from the source line.
            if (when > to || IsWeekend(when, weekend)) continue;

            if (await InsertGeneratedLineAsync(conn, tx, companyId, planId, salesmanId, when,
                    l.PartyId, l.ProspectId, l.Contact, l.Area, l.Location, l.Time, l.Purpose, l.FollowUp, "COPIED", userId, ct))
                added++;
        }
        return added;
    }

    /// <summary>
    /// Fill the month from the visit cycles. Each rule is walked from its last completed visit before this
    /// month, else from the first of the month, forward by its interval. A rule with a weekday moves each
    /// date to that weekday; any other rule moves it past the days the company does not work. The next
    /// date counts from the day that was planned. A cycle whose day falls before the first is started from
    /// that first day, which keeps an overdue shop visible.
    /// </summary>
    internal static async Task<int> GenerateFromFrequencyAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid planId, Guid salesmanId, DateOnly from, DateOnly to, Guid userId, CancellationToken ct)
    {
        var (weekend, _, _) = await ConfigAsync(conn, companyId, ct);

        var rules = (await conn.QueryAsync<(Guid? PartyId, Guid? ProspectId, int Every, int? Weekday, string Purpose,
                TimeOnly? Time, string Area, DateOnly? LastVisit)>(new CommandDefinition(
            """
            SELECT y.party_id, y.prospect_id, y.every_days, y.weekday, y.purpose_code, y.intended_time, y.area,
                   (SELECT MAX(v.visit_date) FROM sa_visit v WHERE v.company_id = y.company_id AND v.status = 'COMPLETED' AND NOT v.is_deleted AND v.visit_date < @From
                      AND ((y.party_id IS NOT NULL AND v.party_id = y.party_id) OR (y.prospect_id IS NOT NULL AND v.prospect_id = y.prospect_id)))
            FROM sa_visit_cycle y WHERE y.company_id = @C AND y.salesman_id = @S AND y.is_active AND NOT y.is_deleted
            """, new { C = companyId, S = salesmanId, From = from }, tx, cancellationToken: ct))).ToList();

        int added = 0;
        foreach (var r in rules)
        {
            // With no completed visit before the month, the cycle starts on the first. Otherwise
            // it is due Every days after the last visit. A visit on 20 March with Every 14 gives 3
            // April.
            var next = r.LastVisit is { } last ? last.AddDays(r.Every) : from;
            // An overdue cycle is pulled up to the first of the month instead of being dropped.
            if (next < from) next = from;

            while (next <= to)
            {
                var day = next;
                // A fixed weekday wins over the company's days off. The date moves forward to that
                // weekday even if the weekday is configured as a day off.
                if (r.Weekday is { } wd)
                    while ((int)day.DayOfWeek != wd) day = day.AddDays(1);
                else
                    while (IsWeekend(day, weekend)) day = day.AddDays(1);

                // Moving forward to a weekday or a working day can pass the end of the month, so
                // the check is repeated here before inserting.
                if (day <= to && await InsertGeneratedLineAsync(conn, tx, companyId, planId, salesmanId, day,
                        r.PartyId, r.ProspectId, null, r.Area, null, r.Time, r.Purpose ?? "CUSTOMER_SERVICE", null, "FREQUENCY", userId, ct))
                    added++;

                // The next date counts from the day actually planned, not the nominal due date, so
                // each move shifts the rest of the cycle. With Every of zero or less the date
                // would never pass the month's end.
                next = day.AddDays(r.Every);
            }
        }
        return added;
    }

    /// <summary>
    /// Inserted only when the same day and the same customer is not already on the plan and live, so
    /// generating twice is harmless, and a visit the salesman added by hand is never duplicated.
    /// </summary>
    private static async Task<bool> InsertGeneratedLineAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid planId, Guid salesmanId, DateOnly date, Guid? party, Guid? prospect, string contact,
        string area, string location, TimeOnly? time, string purpose, string follow, string origin,
        Guid userId, CancellationToken ct)
    {
        int n = await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO sa_plan_line (company_id, plan_id, salesman_id, plan_date, party_id, prospect_id, contact_person, area, location, intended_time, purpose_code, planned_follow_up, origin, updated_by)
            SELECT @C, @Plan, @S, @Date, @Party, @Prospect, @Contact, @Area, @Loc, @Time, @Purpose, @Follow, @Origin, @U
            WHERE NOT EXISTS (SELECT 1 FROM sa_plan_line x WHERE x.plan_id = @Plan AND x.plan_date = @Date AND NOT x.is_deleted AND x.status <> 'CANCELLED'
                              AND x.party_id IS NOT DISTINCT FROM @Party AND x.prospect_id IS NOT DISTINCT FROM @Prospect)
            """, new { C = companyId, Plan = planId, S = salesmanId, Date = date, Party = party, Prospect = prospect,
                       Contact = contact, Area = area, Loc = location, Time = time, Purpose = purpose, Follow = follow,
                       Origin = origin, U = userId },
            tx, cancellationToken: ct));
        // A row count of zero means the same day and customer is already on the plan, so the
        // counter is not increased.
        return n > 0;
    }

    /// <summary>
    /// Fill the plan from the previous month or from the visit cycles, in one transaction. Not on a plan
    /// that is in approval, unless the caller may approve plans.
    /// </summary>
    public static async Task<IResult> GeneratePlanAsync(Guid id, SaPlanRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } off) return off;

        // The mode is case-insensitive. A null or blank value fails the check below.
        string mode = Blank(req.GenerateFrom)?.ToUpperInvariant();
        if (mode is not ("PREVIOUS" or "FREQUENCY"))
            return ApiErrors.Validation("generateFrom must be PREVIOUS or FREQUENCY.");

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId    = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        var (vis, fail) = await VisAsync(conn, companyId, users, ct);
        if (fail != null) return fail;

        var plan = await conn.QuerySingleOrDefaultAsync<(Guid SalesmanId, string Status, string Period)?>(new CommandDefinition(
            "SELECT salesman_id, status, period FROM sa_month_plan WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        if (plan is null || !vis.CanSee(plan.Value.SalesmanId)) return ApiErrors.NotFound("plan not found.");
        // Whether the caller may act on the plan is checked before the lock, so a salesman without
        // approval rights cannot fill another salesman's plan.
        if (!vis.CanActFor(plan.Value.SalesmanId) && !vis.User.Has("salesact.approve"))
            return ApiErrors.Forbidden("This plan belongs to another salesman.");
        if (plan.Value.Status == "SUBMITTED" && !vis.User.Has("salesact.approve"))
            return ApiErrors.Conflict("PLAN_LOCKED", "The plan is with the manager for approval.");

        // The bool result is ignored. The month bounds come from the period stored on the plan.
        TryPeriod(plan.Value.Period, out var from, out var to);

        // Both generators run inside one transaction. Part of a fill, such as the copied-from link
        // without its lines, is never left behind if a step fails.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The returned count covers only lines actually inserted. Lines skipped as duplicates,
        // past the month's end or on days off are not counted.
        int added = mode == "PREVIOUS"
            ? await GenerateFromPreviousAsync(conn, tx, companyId, id, plan.Value.SalesmanId, from, to, userId, ct)
            : await GenerateFromFrequencyAsync(conn, tx, companyId, id, plan.Value.SalesmanId, from, to, userId, ct);
        await tx.CommitAsync(ct);

        return Results.Ok(new { planId = id, added });
    }

    // ----------------------------------------------------------- approval

    /// <summary>
    /// Load a plan for sending or deciding, together with the user account of its salesman. A plan outside
    /// the caller's branch is reported as not found.
    /// </summary>
    private static async Task<(IResult, Vis, (Guid SalesmanId, string Status, Guid? AppUserId)?)> LoadPlanForDecisionAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, IUserContextAccessor users, CancellationToken ct)
    {
        var (vis, fail) = await VisAsync(conn, companyId, users, ct);
        if (fail != null) return (fail, null, null);

        var plan = await conn.QuerySingleOrDefaultAsync<(Guid SalesmanId, string Status, Guid? AppUserId)?>(new CommandDefinition(
            "SELECT m.salesman_id, m.status, e.app_user_id FROM sa_month_plan m JOIN employee e ON e.id = m.salesman_id WHERE m.id = @Id AND m.company_id = @C AND NOT m.is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        if (plan is null || !vis.CanSee(plan.Value.SalesmanId))
            return (ApiErrors.NotFound("plan not found."), vis, null);

        return (null, vis, plan);
    }

    /// <summary>
    /// The salesman sends his own draft or returned plan for approval. When the company does not require
    /// approval, the plan is approved at once.
    /// </summary>
    public static async Task<IResult> SubmitPlanAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } off) return off;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId    = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        var (fail, vis, plan) = await LoadPlanForDecisionAsync(conn, companyId, id, users, ct);
        if (fail != null) return fail;
        // Only the salesman himself, and no approver, can send the plan. Approval rights do not
        // stand in for this.
        if (!vis.CanActFor(plan.Value.SalesmanId))
            return ApiErrors.Forbidden("Only the salesman sends his own plan for approval.");
        if (plan.Value.Status is not ("DRAFT" or "REJECTED"))
            return ApiErrors.Conflict("PLAN_STATE", "A " + plan.Value.Status + " plan cannot be sent for approval.");

        var (_, approval, _) = await ConfigAsync(conn, companyId, ct);

        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE sa_month_plan SET status = CASE WHEN @Approval THEN 'SUBMITTED' ELSE 'APPROVED' END, submitted_at = now(), decided_by = NULL, decided_at = CASE WHEN @Approval THEN NULL ELSE now() END,
              decision_note = NULL, updated_by = @U WHERE id = @Id
            """,
            new { Id = id, Approval = approval, U = userId }, cancellationToken: ct));

        return Results.Ok(new { id, status = approval ? "SUBMITTED" : "APPROVED" });
    }

    /// <summary>
    /// Approve a submitted plan or send it back. It takes <c>salesact.approve</c>, nobody but an
    /// administrator decides on his own plan, and sending back needs a note.
    /// </summary>
    private static async Task<IResult> DecideAsync(Guid id, string newStatus, string note, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        if (Gate(ent) is { } off) return off;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId    = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        var (fail, vis, plan) = await LoadPlanForDecisionAsync(conn, companyId, id, users, ct);
        if (fail != null) return fail;
        if (!vis.User.Has("salesact.approve"))
            return ApiErrors.Forbidden("You are not allowed to approve plans.");
        if (plan.Value.Status != "SUBMITTED")
            return ApiErrors.Conflict("PLAN_STATE", "Only a plan that was sent for approval can be approved or sent back.");
        // This compares the salesman's user account with the caller. A salesman with no linked
        // account has a null AppUserId, which never equals the caller.
        if (plan.Value.AppUserId == vis.UserId && !vis.User.IsAdmin)
            return ApiErrors.Conflict("SELF_APPROVAL", "You cannot approve your own plan.");
        // A note that is only whitespace counts as missing. For approval the note is optional and
        // is stored after Blank.
        if (newStatus == "REJECTED" && Blank(note) == null)
            return ApiErrors.Validation("Say what must change when sending a plan back.");

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sa_month_plan SET status = @S, decided_by = @U, decided_at = now(), decision_note = @Note, updated_by = @U WHERE id = @Id",
            new { Id = id, S = newStatus, U = userId, Note = Blank(note) }, cancellationToken: ct));

        return Results.Ok(new { id, status = newStatus });
    }
}
