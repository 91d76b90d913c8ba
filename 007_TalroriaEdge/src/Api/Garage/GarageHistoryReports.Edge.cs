/*
 * Answers the workshop's staff and parts report requests, turning loosely typed query strings into
 * JSON rows. Each handler runs the same steps in order: it checks the garage entitlement,
 * validates the period and its own options with Period and Whole, and opens a report context
 * through GarageReportsApi.OpenAsync. It then loads data through the Garage data classes, maps it
 * to DTOs with money masked through GarageReportsApi.Mask, commits the context's transaction and
 * wraps the rows in the context's envelope with its notes. The context is disposed by await using
 * on every path out, including the validation returns that come after it opens.
 */
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>The workshop's staff & parts reports: bay history, bay utilisation, technician &
/// advisor performance, items and parts moving, and parts by vehicle.
///
/// Every one sits behind the garage entitlement and a report key. Money is masked per-row —
/// a user without the price right gets the rows but not the figures. The movement reports
/// are stricter: their cost leg stays behind the cost right too.</summary>
public static class GarageHistoryReports
{
    /// <summary>Longest period plotted at once.</summary>
    public const int MaxRangeDays = 366;

    /// <summary>A whole number from <paramref name="text"/>, or <paramref name="default"/>
    /// when blank; false when it is malformed or outside <paramref name="min"/>..<paramref name="max"/>.</summary>
    internal static bool Whole(string? text, int @default, int min, int max, out int value)
    {
        // The default is set first so a blank value returns true with it. A failed int.TryParse
        // overwrites value with 0, but the caller then gets false and is expected to ignore value.
        // Example with default 8, range 0..23: " 12 " gives 12 and true; "" gives 8 and true;
        // "8.5" and "24" both give false.
        value = @default;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // Invariant culture with NumberStyles.Integer takes an optional sign and surrounding
        // whitespace but no thousands separators or decimals. The range test only runs after a
        // successful parse.
        return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
               && value >= min && value <= max;
    }

    /// <summary>
    /// The instant is converted to UTC before formatting, so every timestamp in these reports
    /// carries a zero offset in the round-trip "o" format, whatever offset it was read with.
    /// </summary>
    private static string Iso(DateTimeOffset at) => at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>The period and the as-of instant every report reads; null when nothing is wrong
    /// with it. A period longer than a year is refused where the report plots or lists by day.</summary>
    internal static (DateOnly? From, DateOnly? To, ReportAsOf? AsOf, IResult? Error) Period(
        string? from, string? to, string? asOf, bool capped = false)
    {
        // from is parsed and reported before to, so a request with both dates malformed gets only
        // the from error.
        var (f, fe) = GarageReportParams.Date(from, nameof(from));
        if (fe is not null) return (null, null, null, fe);
        var (t, te) = GarageReportParams.Date(to, nameof(to));
        if (te is not null) return (null, null, null, te);
        // The order and length checks need both ends. When either is missing, the handlers default
        // it from the scope and repeat the length test after OpenAsync.
        if (f is { } a && t is { } b)
        {
            if (GarageReportParams.Range(a, b) is { } range) return (null, null, null, range);
            // The test is on the day-number difference, so the inclusive span may be at most 366
            // days. From day N, an end of N+365 is accepted and N+366 is refused.
            if (capped && b.DayNumber - a.DayNumber >= MaxRangeDays)
                return (null, null, null, GarageErrors.Validation(
                           "RANGE_TOO_LONG", $"Choose a period of at most {MaxRangeDays} days."));
        }

        // asOf is parsed last, so a date error takes precedence over an as-of error. On success
        // the parsed dates go back unchanged, with null for any bound the caller left blank.
        var (instant, ie) = GarageReportParams.AsOf(asOf);
        return ie is not null ? (null, null, null, ie) : (f, t, instant, null);
    }

    /// <summary>Bay history — what ran on every bay in the period, and what is on one now.</summary>
    public static async Task<IResult> BayHistoryAsync(
        string? from, string? to, string? bay, string? q, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result is the refusal itself and is returned as is, before any parameter
        // is read.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var (fromDay, toDay, instant, e) = Period(from, to, asOf, capped: false);
        if (e is not null) return e;

        // A null context means OpenAsync produced the response itself, which is returned through
        // early. Nothing after this point runs without a context.
        var (ctx, early) = await GarageReportsApi.OpenAsync(
            "O", null, branch, instant, db, scope, null, ct);
        if (ctx is null) return early!;
        await using var _ = ctx;

        // Every stay the company's permitted branches have is loaded, and the period, bay and
        // search filters are applied in memory afterwards.
        var all = await GarageBayHistory.LoadAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.Clock, ctx.AllBranches, ctx.AllowedBranchIds, ct: ct);
        // A missing from falls back to the first of the scope's month, and a missing to falls back
        // to the scope's today. This report is not length-capped.
        var inside = GarageBayHistory.Within(
            all, ctx.Scope.Clock, fromDay ?? ctx.Scope.FirstOfMonth, toDay ?? ctx.Scope.Today);
        // The bay filter is trimmed and compared ordinal-ignore-case, so "bay 2" matches a bay
        // recorded as "Bay 2".
        var wantedBay = string.IsNullOrWhiteSpace(bay) ? null : bay.Trim();
        var term = GarageReportParams.Q(q);
        // Newest check-in comes first. A stay with no Out instant is still open and gets a null
        // out time rather than a formatted one.
        var rows = inside
                   .Where(s => wantedBay is null || string.Equals(s.Bay, wantedBay, StringComparison.OrdinalIgnoreCase))
                   .Where(s => term is null || Matches(term, s.DocNo, s.Plate, s.PartyName, s.Bay))
                   .OrderByDescending(s => s.In)
                   .Select(s => new BayStayRowDto(
                               s.Bay, s.JobId, "JC", s.DocNo, s.Plate, s.VehicleText, s.PartyName,
                               Iso(s.In), s.Out is { } o ? Iso(o) : null, s.OutReason, s.Current, s.Recorded,
                               s.MovedBy, s.Hours))
                   .ToList();

        // The transaction is committed only once the rows are built. The early returns above leave
        // it to the context's disposal.
        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: ctx.Notes()));
    }

    /// <summary>Whether any of <paramref name="fields"/> contains the term the desk typed.</summary>
    private static bool Matches(string term, params string?[] fields)
        => fields.Any(f => f is not null && f.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>Bay utilisation — occupied hours over the hours the bay traded.</summary>
    public static async Task<IResult> BayUtilisationAsync(
        string? from, string? to, string? group, string? dayStart, string? dayHours,
        string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var (fromDay, toDay, instant, e) = Period(from, to, asOf, capped: true);
        if (e is not null) return e;
        // The group value is lower-cased before the check, so "WEEK" is accepted. A blank value
        // means day.
        var grouping = string.IsNullOrWhiteSpace(group) ? "day" : group.Trim().ToLowerInvariant();
        if (grouping is not ("day" or "week")) return GarageErrors.Validation("GROUP_INVALID", "group must be day or week.");
        // Defaults are a day starting at hour 8 that stays open 10 hours. Both are whole hours,
        // and the start must lie in 0..23 and the length in 1..24.
        if (!Whole(dayStart, 8, 0, 23, out var startHour))
            return GarageErrors.Validation("DAY_START_INVALID", "dayStart must be a whole hour from 0 to 23.");
        if (!Whole(dayHours, 10, 1, 24, out var openHours))
            return GarageErrors.Validation("DAY_HOURS_INVALID", "dayHours must be a whole number of hours from 1 to 24.");

        var (ctx, early) = await GarageReportsApi.OpenAsync(
            "O", null, branch, instant, db, scope, null, ct);
        if (ctx is null) return early!;
        await using var _ = ctx;

        var first = fromDay ?? ctx.Scope.FirstOfMonth;
        var until = toDay ?? ctx.Scope.Today;
        // This repeats the length test on the defaulted bounds, which Period could not see. For
        // example, a to far in the future with no from spans from the first of the current month
        // and is refused here.
        if (until.DayNumber - first.DayNumber >= MaxRangeDays)
            return GarageErrors.Validation("RANGE_TOO_LONG", $"Choose a period of at most {MaxRangeDays} days.");
        var stays = await GarageBayHistory.LoadAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.Clock, ctx.AllBranches, ctx.AllowedBranchIds, ct: ct);

        // A bay with no job in the period reads 0 % — the configured bays are listed as well as the used ones.
        var settings = await GarageWorkshopSettings.ReadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ct);
        // Configured bays come first and bays seen only in stays are appended. Distinct keeps
        // first occurrences and compares ordinally, so names differing only in case stay separate
        // rows.
        var bays = settings.Bays.Concat(stays.Select(s => s.Bay)).Distinct(StringComparer.Ordinal).ToList();

        // The scope's as-of instant is passed alongside the period, the trading day and the
        // grouping. The rows come back per bay and per day or week period.
        var utilisation = GarageBayHistory.Utilisation(
            stays, bays, ctx.Scope.Clock, first, until, grouping, startHour, openHours, ctx.Scope.AsOf);
        var rows = utilisation.Select(u => new BayUtilisationRowDto(
            u.Bay, GarageReportScope.Day(u.PeriodStart), GarageReportScope.Day(u.PeriodEnd),
            u.OccupiedHours, u.OpenHours, u.UtilisationPct, u.Jobs)).ToList();

        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: ctx.Notes()));
    }

    /// <summary>Technician performance — hours sold against clocked, on live jobs.</summary>
    public static async Task<IResult> TechnicianPerformanceAsync(
        string? from, string? to, string? comebackDays, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var (fromDay, toDay, instant, e) = Period(from, to, asOf, capped: true);
        if (e is not null) return e;
        // A comeback window defaults to 30 days and must be between 1 and 365 days.
        if (!Whole(comebackDays, 30, 1, 365, out var days))
            return GarageErrors.Validation("COMEBACK_DAYS_INVALID", "comebackDays must be a whole number of days from 1 to 365.");

        var (ctx, early) = await GarageReportsApi.OpenAsync(
            "O", null, branch, instant, db, scope, null, ct);
        if (ctx is null) return early!;
        await using var _ = ctx;
        // The notes list is taken once and kept so a note can be added to it before the envelope
        // is built.
        var notes = ctx.Notes();
        // This is the same post-default length test as bay utilisation, run after the context
        // opens because the defaults come from its scope.
        if ((toDay ?? ctx.Scope.Today).DayNumber - (fromDay ?? ctx.Scope.FirstOfMonth).DayNumber >= MaxRangeDays)
            return GarageErrors.Validation("RANGE_TOO_LONG", $"Choose a period of at most {MaxRangeDays} days.");

        // Without the clock installed there is nothing to measure. The report returns an empty
        // list carrying the CLOCK_NOT_INSTALLED note and skips both the query and the commit.
        if (!ctx.Scope.ClockInstalled)
        {
            notes.Add("CLOCK_NOT_INSTALLED");
            return Results.Ok(ctx.Envelope(new List<TechnicianPerformanceRowDto>(), notes: notes));
        }

        // The comeback window in days goes to the query with the defaulted period. The query's
        // figures pass through to the DTO unchanged and unmasked, because hours and percentages
        // are not money.
        var rows = (await GarageStaffPerformance.TechniciansAsync(
                        ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.Clock, fromDay ?? ctx.Scope.FirstOfMonth,
                        toDay ?? ctx.Scope.Today, days, ctx.AllBranches, ctx.AllowedBranchIds, ct))
            .Select(p => new TechnicianPerformanceRowDto(
                        p.TechnicianId, p.Name, p.Skill, p.SoldHours, p.ClockedHours, p.EfficiencyPct,
                        p.JobsWorked, p.JobsFinished, p.LinesDone, p.AvgHoursPerJob, p.Comebacks,
                        p.PresentHours, p.WorkingHours, p.IdleHours, p.WorkingPct))
            .ToList();

        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: notes));
    }

    /// <summary>Advisor performance — estimates written, sent, approved; job value and upsell.
    /// Jobs no advisor worked are counted rather than lumped in unnamed.</summary>
    public static async Task<IResult> AdvisorPerformanceAsync(
        string? from, string? to, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var (fromDay, toDay, instant, e) = Period(from, to, asOf, capped: true);
        if (e is not null) return e;

        var (ctx, early) = await GarageReportsApi.OpenAsync(
            "P", null, branch, instant, db, scope, null, ct);
        if (ctx is null) return early!;
        await using var _ = ctx;
        // Advisors get the same post-default length test as the other capped reports.
        if ((toDay ?? ctx.Scope.Today).DayNumber - (fromDay ?? ctx.Scope.FirstOfMonth).DayNumber >= MaxRangeDays)
            return GarageErrors.Validation("RANGE_TOO_LONG", $"Choose a period of at most {MaxRangeDays} days.");
        // The decimal places of the scope's currency are read first and passed into AdvisorsAsync
        // with the period.
        var decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(
            ctx.Conn, ctx.Tx, ctx.Scope.Currency, ct);

        var advisors = await GarageStaffPerformance.AdvisorsAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope, fromDay ?? ctx.Scope.FirstOfMonth,
            toDay ?? ctx.Scope.Today, decimals, ctx.AllBranches, ctx.AllowedBranchIds, ct);
        // Only the six money fields are masked by the price right. Counts, the approval rate and
        // ForeignJobs stay visible to every caller who passed the gate.
        var canSee = ctx.CanSeePrices;
        var rows = advisors.Select(p => new AdvisorPerformanceRowDto(
                                       p.AdvisorId, p.Name, p.CheckIns, p.EstimatesIssued, p.EstimatesSent,
                                       p.LinesApproved, p.LinesDeclined, p.ApprovalRatePct,
                                       GarageReportsApi.Mask(p.EstimatedValue, canSee), GarageReportsApi.Mask(p.ApprovedValue, canSee),
                                       GarageReportsApi.Mask(p.JobValue, canSee), GarageReportsApi.Mask(p.AvgJobValue, canSee),
                                       GarageReportsApi.Mask(p.Invoiced, canSee), GarageReportsApi.Mask(p.Upsell, canSee), p.ForeignJobs))
                           .ToList();

        // The foreign-job total is computed from the unmasked advisor list and sent as the
        // foreignInvoices note.
        var foreign = GarageStaffPerformance.ForeignJobs(advisors);
        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: ctx.Notes(foreignInvoices: foreign)));
    }

    /// <summary>Items & parts moving; <c>truncated</c> is set when more movements matched than
    /// fit in the limit, so the file can say so rather than read as complete.</summary>
    public static async Task<IResult> ItemMovementsAsync(
        string? from, string? to, string? item, string? q, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var (fromDay, toDay, instant, e) = Period(from, to, asOf, capped: false);
        if (e is not null) return e;

        var (ctx, early) = await GarageReportsApi.OpenAsync(
            "P", null, branch, instant, db, scope, null, ct);
        if (ctx is null) return early!;
        await using var _ = ctx;

        // A null item id means every item. An item given but not resolvable to an id or code fails
        // with ITEM_INVALID before any movement is read.
        Guid? wanted = null;
        if (!string.IsNullOrWhiteSpace(item))
        {
            wanted = await GarageItemMovements.ItemIdAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, item.Trim(), ct);
            if (wanted is null) return GarageErrors.Validation("ITEM_INVALID", "item must be an item's id or code.");
        }

        // A single item's file may look back to the start of the company's life; the whole
        // yard's may not — it would run to years of movements.
        var first = fromDay ?? (wanted is not null ? new DateOnly(2000, 1, 1) : ctx.Scope.FirstOfMonth);
        // One more row than the limit is requested, so an overflow can be detected without a
        // separate count. If 5001 rows come back, truncated is set and rows past the first 5000
        // are dropped.
        const int max = 5000;
        var all = await GarageItemMovements.MovementsAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, first, toDay ?? ctx.Scope.Today,
            wanted, GarageReportParams.Q(q), ctx.AllBranches, ctx.AllowedBranchIds,
            max + 1, ct);
        // RemoveRange starts at index max and removes the remainder, which leaves exactly max
        // rows.
        var truncated = all.Count > max;
        if (truncated) all.RemoveRange(max, all.Count - max);

        // The ledger's cost leg needs both the price and the cost right.
        var canCost = ctx.CanSeePrices && ctx.CanSeeCost;
        var rows = all.Select(m => new ItemMovementRowDto(
                                 m.LedgerId, GarageReportScope.Day(m.Date), Iso(m.PostedAt),
                                 m.ItemId, m.ItemCode, m.ItemName, m.Warehouse,
                                 m.DocId, m.DocType, m.DocNo, m.PartyName,
                                 m.QtyIn, m.QtyOut, m.QtyBalance, GarageReportsApi.Mask(m.CostRate, canCost), GarageReportsApi.Mask(m.CostValue, canCost),
                                 m.IsReversal, m.JobId, m.JobNo, m.Plate))
                      .ToList();

        await ctx.Tx.CommitAsync(ct);
        // AmountsHidden is set on the envelope with a with-expression, reflecting the combined
        // cost right rather than the price right alone.
        return Results.Ok(ctx.Envelope(rows, truncated, notes: ctx.Notes()) with {AmountsHidden = !canCost});
    }

    /// <summary>Parts movers and dead stock: every item ranked fast, moving, slow or dead, where
    /// dead means nothing moved in <paramref name="deadDays"/>.</summary>
    public static async Task<IResult> PartsMoversAsync(
        string? from, string? to, string? deadDays, string? @class, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var (fromDay, toDay, instant, e) = Period(from, to, asOf, capped: false);
        if (e is not null) return e;
        // The dead threshold defaults to 90 days and must be between 7 and 3650 days.
        if (!Whole(deadDays, 90, 7, 3650, out var dead))
            return GarageErrors.Validation("DEAD_DAYS_INVALID", "deadDays must be a whole number of days from 7 to 3650.");

        // A blank class or "ALL" in any case means no filter. Any other value is trimmed and
        // upper-cased, so "slow" is accepted as SLOW.
        var wanted = string.IsNullOrWhiteSpace(@class) || @class.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase)
                         ? null
                         : @class.Trim().ToUpperInvariant();
        if (wanted is not null and not ("FAST" or "MOVING" or "SLOW" or "DEAD"))
            return GarageErrors.Validation("CLASS_INVALID", "class must be ALL, FAST, MOVING, SLOW or DEAD.");

        var (ctx, early) = await GarageReportsApi.OpenAsync(
            "P", null, branch, instant, db, scope, null, ct);
        if (ctx is null) return early!;
        await using var _ = ctx;

        // Movers are loaded for the whole period and filtered by class afterwards, so each row
        // keeps the Rank the query gave it within the full list.
        var all = await GarageItemMovements.MoversAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, fromDay ?? ctx.Scope.FirstOfMonth, toDay ?? ctx.Scope.Today,
            dead, ctx.AllBranches, ctx.AllowedBranchIds, ct);
        // As in the movements report, value on hand needs both the price and the cost right, and
        // the result is flagged on the envelope.
        var canCost = ctx.CanSeePrices && ctx.CanSeeCost;
        var rows = all.Where(m => wanted is null || m.MoverClass == wanted)
                      .Select(m => new ItemMoverRowDto(
                                  m.ItemId, m.ItemCode, m.ItemName, m.Brand, m.QtyUsed, m.Jobs,
                                  m.LastUsedOn is { } u ? GarageReportScope.Day(u) : null,
                                  m.LastMovedOn is { } mv ? GarageReportScope.Day(mv) : null,
                                  m.QtyOnHand, GarageReportsApi.Mask(m.ValueOnHand, canCost), m.MoverClass, m.Rank))
                      .ToList();

        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: ctx.Notes()) with {AmountsHidden = !canCost});
    }

    /// <summary>Parts by vehicle — the parts each make and model consumed in the period, top N
    /// per model.</summary>
    public static async Task<IResult> PartsByVehicleAsync(
        string? from, string? to, string? make, string? top, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        // A year by default — a single quiet week rarely leaves a model with a part consumed.
        var (fromDay, toDay, instant, e) = Period(from, to, asOf, capped: false);
        if (e is not null) return e;
        // The top count defaults to 10 and must be a whole number between 1 and 100.
        if (!Whole(top, 10, 1, 100, out var topN))
            return GarageErrors.Validation("TOP_INVALID", "top must be a whole number from 1 to 100.");

        var (ctx, early) = await GarageReportsApi.OpenAsync(
            "O", null, branch, instant, db, scope, null, ct);
        if (ctx is null) return early!;
        await using var _ = ctx;
        // Going back eleven months from the first of the current month covers twelve calendar
        // months, including the current one. The span is not length-capped.
        var first = fromDay ?? ctx.Scope.FirstOfMonth.AddMonths(-11);

        // A blank make means all makes. topN is passed to the query, which returns the ranked rows
        // per make and model.
        var rows = (await GarageItemMovements.ByVehicleAsync(
                        ctx.Conn, ctx.Tx, ctx.CompanyId, first, toDay ?? ctx.Scope.Today,
                        string.IsNullOrWhiteSpace(make) ? null : make.Trim(), topN,
                        ctx.AllBranches, ctx.AllowedBranchIds, ct))
            .Select(p => new PartByVehicleRowDto(
                        p.Make, p.Model, p.Rank, p.ItemId, p.ItemCode, p.ItemName, p.QtyUsed, p.Jobs, p.Tagged))
            .ToList();

        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: ctx.Notes()));
    }
}
