/*
 * Maps the garage dashboard, performance and targets endpoints and implements their handlers. The
 * view and performance handlers check the entitlement gate first and validate dates, the as-of
 * moment and the advisor id. They then open a report context through GarageReportsApi.OpenAsync,
 * which supplies the connection, transaction, scope and visibility flags. Inside that context each
 * handler resolves the period, loads currency decimals and targets, bundles them into a
 * DashContext, runs one loader and commits before replying. Targets are read and saved on a plain
 * connection outside any report context, and saving needs settings.amend when a user is known.
 */
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The dashboard views: owner overview, workshop desk, cash view and the others,
/// plus the performance report and the targets.
/// </summary>
public static class GarageDashboardsApi
{
    /// <summary>
    /// Registers two GETs for the views, one GET for performance, and a GET and a PUT on the same
    /// targets path.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        // -------- views themselves

        api.MapGet("/garage/dashboards", ViewsAsync);
        // The {id} segment is trimmed and lower-cased in ViewCoreAsync, so Owner and owner reach
        // the same view.
        api.MapGet("/garage/dashboards/{id}", ViewAsync);
        api.MapGet("/garage/performance", PerformanceAsync);

        // -------- targets

        api.MapGet("/garage/targets", TargetsAsync);
        // Both dashboard cores load targets on each request, so a PUT here shows up on the next
        // dashboard or performance call.
        api.MapPut("/garage/targets", SaveTargetsAsync);
    }

    /// <summary>A permission check for a user; with no user every permission holds.</summary>
    private static Func<string, bool> Has(TalroriaUser? user)
        => key => user is null || user.Has(key);

    /// <summary>The views the caller may open, and the one shown first.</summary>
    public static async Task<IResult> ViewsAsync(IEntitlements ent, RequestScope scope, CancellationToken ct)
    {
        // Any result from Gate is returned as is; only a null result lets the handler continue.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var user = await scope.UserAsync(ct);
        // With no signed-in user Has grants every key, so Allowed and Default are computed as if
        // all permissions were held.
        var has = Has(user);
        return Results.Ok(new DashboardViewsDto(
            GarageDashboardViews.Allowed(has),
            GarageDashboardViews.Default(has)));
    }

    /// <param name="period">today, 7d, month, quarter, year or range.</param>
    /// <param name="from">First day of a range.</param>
    /// <param name="to">Last day of a range.</param>
    /// <param name="branch">Branch filter.</param>
    /// <param name="advisor">
    /// An advisor's employee id. A manager may name any; others get their own.
    /// </param>
    /// <param name="asOf">"2026-08-28T09:15:00" (garage's time) reconstructs as at that moment.</param>
    public static Task<IResult> ViewAsync(string id, string? period, string? from,
        string? to, string? branch, string? advisor, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => ViewCoreAsync(id, period, from, to, branch, advisor, asOf, ent, db, scope, null, ct);

    /// <summary>
    /// Shared body of ViewAsync, where options is null. The view id, dates, as-of moment and
    /// advisor id are all checked before OpenAsync is called.
    /// </summary>
    internal static async Task<IResult> ViewCoreAsync(
        string id, string? period, string? from, string? to, string? branch, string? advisor,
        string? asOf, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        // A null id becomes empty. From here on the normalised key is used, while the not-found
        // message echoes the caller's raw id.
        var key = (id ?? "").Trim().ToLowerInvariant();
        if (!GarageDashboardViews.Exists(key))
            return ApiErrors.NotFound($"There is no dashboard view '{id}'.");

        // Each parser returns a value or a ready error result, and the first error found is
        // returned unchanged.
        var (fromDay, bad1) = GarageReportParams.Date(from, "from");
        if (bad1 is not null) return bad1;
        var (toDay, bad2) = GarageReportParams.Date(to, "to");
        if (bad2 is not null) return bad2;

        var (snapshot, bad3) = GarageReportParams.AsOf(asOf);
        if (bad3 is not null) return bad3;

        Guid? advisorId = null;
        if (!string.IsNullOrWhiteSpace(advisor))
        {
            // Only a GUID is accepted, so "abc" yields ADVISOR_INVALID; whether the caller may use
            // that id is decided later by AdvisorAsync.
            if (!Guid.TryParse(advisor.Trim(), out var parsed))
                return GarageErrors.Validation("ADVISOR_INVALID", "advisor must be an employee id.");
            advisorId = parsed;
        }

        var (ctx, failed) = await GarageReportsApi.OpenAsync("O", null, branch, snapshot, db, scope, options, ct);
        // On failure ctx is null and failed carries the error, which the null-forgiving operator
        // relies on.
        if (ctx is null) return failed!;

        // Early returns inside this block, for a forbidden view or a bad period, leave without
        // reaching CommitAsync.
        await using (ctx)
        {
            var has = Has(ctx.User);
            // The role check uses the user held by the report context, not one fetched from scope
            // as in ViewsAsync.
            if (!GarageDashboardViews.MayOpen(key, has))
                return ApiErrors.Forbidden("This view is not open to your role. Ask the owner.");
            // Resolve returns either a period or an error code, which PeriodMessage turns into
            // text.
            var (p, code) = GarageDashboardPeriods.Resolve(period, ctx.Scope.Today, fromDay, toDay);
            if (p is null)
                return GarageErrors.Validation(code, PeriodMessage(code));

            // The money view shows prices to whoever holds accounting.view.
            var prices = ctx.CanSeePrices || (key == "money" && has("accounting.view"));
            // Cost needs prices: when prices is false, cost is false whatever CanSeeCost says.
            var cost = prices && ctx.CanSeeCost;

            var decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(
                ctx.Conn, ctx.Tx, ctx.Scope.Currency, ct);

            // Targets are read through the same connection and transaction as the view data.
            var targets = await GarageTargets.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ct);

            // Resolved for every view, though its note is attached only on the advisor view.
            var (advisorFilter, advisorFiltered, advisorNote) = await AdvisorAsync(ctx, advisorId, ct);

            var dash = new DashContext(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope, p, prices, cost,
                ctx.CanSeeInsurance, ctx.AllBranches, ctx.AllowedBranchIds, decimals, targets,
                advisorFilter, advisorFiltered);

            // Exists and this switch must list the same keys; a key Exists accepts but this switch
            // lacks throws instead of returning an error.
            var view = key switch
            {
                "owner" => await GarageDashboardOwner.LoadAsync(dash, ct),
                "workshop" => await GarageDashboardWorkshop.LoadAsync(dash, ct),
                "money" => await GarageDashboardMoney.LoadAsync(dash, ct),
                "advisor" => await GarageDashboardAdvisor.LoadAsync(dash, ct),
                "parts" => await GarageDashboardParts.LoadAsync(dash, ct),
                "customers" => await GarageDashboardCustomers.LoadAsync(dash, ct),
                _ => throw new InvalidOperationException($"No reader for the dashboard view '{key}'."),
            };

            // Commit comes after the loader has run and before the response is built.
            await ctx.Tx.CommitAsync(ct);

            var notes = view.Notes.ToList();
            // A manager with no linked employee gets ADVISOR_ALL on the advisor view, but the same
            // caller gets no such note on the owner view.
            if (advisorNote is not null && key == "advisor") notes.Add(advisorNote);

            // AmountsHidden and CostHidden invert the flags computed above, telling the client why
            // figures are missing.
            return Results.Ok(new GarageDashboardViewDto(
                key,
                GarageDashboardKit.PeriodDto(p),
                ctx.Scope.Currency,
                AmountsHidden: !prices,
                CostHidden: !cost,
                ctx.Scope.AsAtIso,
                notes,
                view.Health,
                view.Kpis,
                view.Trends,
                view.Lists));
        }
    }

    /// <summary>The staff performance report over the chosen period.</summary>
    public static Task<IResult> PerformanceAsync(string? period, string? from, string? to,
        string? branch, string? asOf, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
        => PerformanceCoreAsync(period, from, to, branch, asOf, ent, db, scope, null, ct);

    /// <summary>
    /// Same shape as ViewCoreAsync but with no view id, no advisor and no per-view role check,
    /// opening with "M" instead of "O".
    /// </summary>
    internal static async Task<IResult> PerformanceCoreAsync(
        string? period, string? from, string? to, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var (fromDay, bad1) = GarageReportParams.Date(from, "from");
        if (bad1 is not null) return bad1;
        var (toDay, bad2) = GarageReportParams.Date(to, "to");
        if (bad2 is not null) return bad2;
        var (snapshot, bad3) = GarageReportParams.AsOf(asOf);
        if (bad3 is not null) return bad3;

        var (ctx, failed) = await GarageReportsApi.OpenAsync("M", null, branch, snapshot, db, scope, options, ct);
        if (ctx is null) return failed!;

        await using (ctx)
        {
            var (p, code) = GarageDashboardPeriods.Resolve(period, ctx.Scope.Today, fromDay, toDay);
            if (p is null)
                return GarageErrors.Validation(code, PeriodMessage(code));
            var decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(
                ctx.Conn, ctx.Tx, ctx.Scope.Currency, ct);
            var targets = await GarageTargets.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ct);
            // No advisor filter on this report.
            var dash = new DashContext(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope, p,
                ctx.CanSeePrices, ctx.CanSeePrices && ctx.CanSeeCost, ctx.CanSeeInsurance,
                ctx.AllBranches, ctx.AllowedBranchIds, decimals, targets, null, true);

            // The context passed here has a null advisor with Filtered true, and takes prices from
            // CanSeePrices alone, without the money view's accounting.view allowance.
            var dto = await GarageDashboardPerformance.LoadAsync(dash, ct);
            await ctx.Tx.CommitAsync(ct);
            return Results.Ok(dto);
        }
    }

    /// <summary>The company's targets.</summary>
    public static async Task<IResult> TargetsAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        // No report context is used here: a fresh connection with no transaction, hence the null
        // passed to LoadAsync.
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await GarageTargets.LoadAsync(conn, null, companyId, ct));
    }

    /// <summary>Sets the targets; only a holder of settings.amend may.</summary>
    public static async Task<IResult> SaveTargetsAsync(GarageTargetsDto body, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var user = await scope.UserAsync(ct);
        // A null user passes, as in Has. A known user without settings.amend is refused before the
        // body is validated.
        if (user is not null && !user.Has("settings.amend"))
            return ApiErrors.Forbidden("Missing permission settings.amend: the targets are set by the owner.");

        // Validate returns either targets or a code and message, and the non-null assertions below
        // rely on that pairing.
        var (targets, code, message) = GarageTargets.Validate(body);
        if (targets is null) return GarageErrors.Validation(code!, message!);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // user?.UserId is null when no user is known. The validated targets are echoed back, not
        // the raw body.
        await GarageTargets.SaveAsync(conn, companyId, user?.UserId, targets, ct);
        return Results.Ok(targets);
    }

    /// <summary>The message for a period validation code.</summary>
    private static string PeriodMessage(string code) => code switch
    {
        "PERIOD_CUSTOM_NEEDS_DAYS" => "A custom period needs both from and to (yyyy-MM-dd).",
        "PERIOD_INVERTED" => "from must be on or before to.",
        "PERIOD_TOO_LONG" => "A custom period is at most 731 days.",
        _ => "period must be today, 7d, month, quarter, year or range.",
    };

    // ------------------------------------------------------------- advisor set

    /// <summary>
    /// The advisor a caller's dashboards cover, and whether the view is filtered.
    /// A caller is limited to their own linked employee; one with settings.amend may
    /// name any advisor, or see all when not linked.
    /// </summary>
    private static async Task<(Guid? One, bool Filtered, string? Note)> AdvisorAsync(
        GarageReportsApi.ReportContext ctx, Guid? asked, CancellationToken ct)
    {
        // With no user the asked advisor is used unchecked and Filtered is true, even when asked
        // is null.
        if (ctx.User is null) return (asked, Filtered: true, null);
        var managerial = ctx.User.Has("settings.amend");

        // A manager naming an advisor gets exactly that one. A non-manager's asked id is ignored
        // and falls through to their own link.
        if (asked is { } chosen && managerial) return (chosen, true, null);

        // Picks one linked, non-deleted employee, active ones first, then the lowest code. For
        // example, an inactive E01 and an active E07 give E07.
        var own = await ctx.Conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM employee WHERE company_id = @C AND app_user_id = @U AND NOT is_deleted "
            + "ORDER BY is_active DESC, code LIMIT 1",
            new { C = ctx.CompanyId, U = ctx.User.UserId }, ctx.Tx, cancellationToken: ct));

        if (own is { } id) return (id, true, null);
        // A manager with neither a named advisor nor a link gets a null advisor, Filtered true and
        // the ADVISOR_ALL note.
        if (managerial) return (null, true, "ADVISOR_ALL");
        // Any other caller without a link gets Filtered false and the ADVISOR_NOT_LINKED note.
        return (null, false, "ADVISOR_NOT_LINKED");
    }
}
