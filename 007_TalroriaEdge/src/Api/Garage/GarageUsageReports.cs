/*
 * Serves the garage usage reports (consumed items, parts, services, sales breakdowns, technician
 * and customer sales, labour hours and an analytics pack) as HTTP results. Each handler follows
 * the same path: the garage gate, the period parse, any checks that need no database, opening a
 * report context, then the database reads inside that context's transaction, a commit, and mapping
 * to DTOs with money values passed through the permission masks. The item reports share ParseAsync
 * and read through a UsageFilter, while the service, technician and labour reports build on a
 * WorkSet. The only state is the per-request context (connection, transaction, scope, branch set,
 * permission flags), which `await using` disposes on every return.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The garage's usage reports: what was consumed and sold, to whom, with which car; labour hours;
/// how parts move; a combined analytics pack.
///
/// Every report passes the garage gate first. It is then opened through
/// <see cref="GarageReportsApi.OpenAsync"/>, so the period, the branch filter and the masking are the
/// same everywhere.
/// </summary>
public static class GarageUsageReports
{
    // ---- A. Consumed items ---------------------------------------------------------------------

    /// <summary>The items a company used in a period, grouped and filtered.</summary>
    public static async Task<IResult> ConsumedItemsAsync(
        string? from, string? to, string? groupBy, string? itemGroup, string? type, string? technician,
        string? party, string? make, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The gate result is returned unchanged whenever it is non-null, so a blocked caller never
        // reaches period parsing or the database.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        // The period error is returned before the context is opened, so a bad date costs no
        // connection; fromDay and toDay may still be null here and get their defaults in
        // ParseAsync.
        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf);
        if (periodError is not null) return periodError;

        // A null context means openError is the whole response; the branch filter and period are
        // applied by OpenAsync, not here.
        var (ctx, openError) = await GarageReportsApi.OpenAsync("M", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        // Disposing the context at the end of this block also covers the early badRequest return
        // below, so a failed parse still releases the connection and transaction.
        await using (ctx)
        {
            // Grouping defaults to "item" from the ConsumedGroups list, and the type parameter
            // becomes the kind filter; any invalid filter comes back as badRequest with p null.
            var (p, badRequest) = await ParseAsync(ctx, fromDay, toDay, groupBy,
                GarageUsage.ConsumedGroups, "item", itemGroup, type, party, make, technician, ct);
            if (p is null) return badRequest!;

            // A technician filter is turned into the set of job ids that technician worked on in
            // the period; null means the usage query is not narrowed by technician at all.
            IReadOnlyCollection<Guid>? jobIds = p.TechnicianId is { } tech
                ? await GarageUsage.TechnicianJobIdsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                    p.From, p.To, tech, ctx.AllBranches, ctx.AllowedBranchIds, ct)
                : null;

            // MaxRows caps the grouped rows at 5000; when the cap is hit, LoadAsync reports it
            // through the truncated flag that goes into the envelope.
            var filter = new UsageFilter(p.From, p.To, p.GroupBy, p.ItemGroup, p.Kind, p.PartyId, p.Make,
                jobIds, ctx.AllBranches, ctx.AllowedBranchIds, MaxRows: 5000);

            var (usage, truncated) = await GarageUsage.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, filter, ct);
            // The totals row comes from its own query over the same filter.
            UsageRow? total = await GarageUsage.TotalAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, filter, ct);
            // The unknown-cost note is added only in this report; the other item reports send
            // ctx.Notes() as they are.
            var notes = ctx.Notes();
            await GarageUnknownCostReport.AddNoteAsync(ctx, notes, p.From, p.To, ct);
            // The commit comes after every read and before mapping, so all figures (rows, total,
            // notes) come from one transaction's view of the data.
            await ctx.Tx.CommitAsync(ct);

            // Cost, margin and margin percent need both permissions, while sales needs only the
            // price permission; quantity and job count are never masked.
            var canCost = ctx.CanSeePrices && ctx.CanSeeCost;
            var rows = usage.Select(r => new ConsumedItemRowDto(
                r.Key, r.Label, r.ItemId, r.ItemCode, r.ItemName, r.Kind, r.GroupName, r.Uom,
                r.Qty, r.Jobs,
                GarageReportsApi.Mask(r.PartsCost, canCost),
                GarageReportsApi.Mask(r.Sales, ctx.CanSeePrices),
                GarageReportsApi.Mask(r.Margin, canCost),
                GarageReportsApi.Mask(r.MarginPct, canCost))).ToList();

            // Cost figures need both the price and the cost permission; AmountsHidden tells the
            // caller that prices are masked.
            return Results.Ok(ctx.Envelope(rows, truncated, notes,
                total is null ? null : new ConsumedItemRowDto(
                    total.Key, total.Label, total.ItemId, total.ItemCode, total.ItemName, total.Kind,
                    total.GroupName, total.Uom, total.Qty, total.Jobs,
                    GarageReportsApi.Mask(total.PartsCost, canCost),
                    GarageReportsApi.Mask(total.Sales, ctx.CanSeePrices),
                    GarageReportsApi.Mask(total.Margin, canCost),
                    GarageReportsApi.Mask(total.MarginPct, canCost))) with
                { AmountsHidden = !ctx.CanSeePrices });
        }
    }

    // ---- B. Parts ------------------------------------------------------------------------------

    /// <summary>Parts used in a period, with stock on hand and a mover class.</summary>
    public static async Task<IResult> PartsReportAsync(
        string? from, string? to, string? groupBy, string? itemGroup, string? @class, string? deadDays,
        string? technician, string? party, string? make, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same gate-then-period order as the consumed report, so access and date errors win over
        // parameter errors.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf);
        if (periodError is not null) return periodError;

        // deadDays is checked against the 7 to 3650 day range before any connection is opened; the
        // parsed value is used only by LoadPartsAsync.
        if (!GarageHistoryReports.Whole(deadDays, 90, 7, 3650, out var dead))
            return Fail("DEAD_DAYS_INVALID", "deadDays must be a whole number of days from 7 to 3650.");

        // Empty or "ALL" (any case) means no mover-class filter; anything else is trimmed and
        // upper-cased, so " slow " becomes "SLOW".
        string? wanted = string.IsNullOrWhiteSpace(@class) || @class.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase)
            ? null : @class.Trim().ToUpperInvariant();
        // Only the four mover classes are accepted once normalised, so "all" never reaches this
        // check as a class.
        if (wanted is not null && wanted is not ("FAST" or "MOVING" or "SLOW" or "DEAD"))
            return Fail("CLASS_INVALID", "class must be ALL, FAST, MOVING, SLOW or DEAD.");

        var (ctx, openError) = await GarageReportsApi.OpenAsync("M", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        await using (ctx)
        {
            // The kind is fixed to PART here, so a type parameter cannot widen this report to
            // services.
            var (p, badRequest) = await ParseAsync(ctx, fromDay, toDay, groupBy,
                GarageUsage.PartGroups, "item", itemGroup, "PART", party, make, technician, ct);
            if (p is null) return badRequest!;

            // Technician filtering works as in the consumed report: a set of job ids, or null for
            // no technician filter.
            IReadOnlyCollection<Guid>? jobIds = p.TechnicianId is { } tech
                ? await GarageUsage.TechnicianJobIdsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                    p.From, p.To, tech, ctx.AllBranches, ctx.AllowedBranchIds, ct)
                : null;

            // The filter repeats the fixed "PART" kind rather than p.Kind, so the part-only rule
            // holds in the query as well.
            var filter = new UsageFilter(p.From, p.To, p.GroupBy, p.ItemGroup, "PART", p.PartyId, p.Make,
                jobIds, ctx.AllBranches, ctx.AllowedBranchIds, MaxRows: 5000);

            // The dead-day threshold and the wanted class go to LoadPartsAsync only; they are not
            // part of the filter.
            var (parts, truncated) = await GarageUsage.LoadPartsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, filter,
                dead, wanted, ct);
            // TotalAsync receives only the filter, so the total row is computed without the class
            // and dead-day inputs.
            UsageRow? total = await GarageUsage.TotalAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, filter, ct);
            await ctx.Tx.CommitAsync(ct);

            var canCost = ctx.CanSeePrices && ctx.CanSeeCost;

            // One local mapper serves both the part rows and the total, so the masking rules
            // cannot drift between them.
            PartReportRowDto Row(GarageUsage.PartRow x) => new(
                x.Usage.Key, x.Usage.Label, x.Usage.ItemId, x.Usage.ItemCode, x.Usage.ItemName,
                x.Usage.GroupName, x.Usage.Supplier, x.Usage.Uom, x.Usage.Qty, x.Usage.QtyInvoiced,
                x.Usage.QtyIssued, x.Usage.Jobs,
                GarageReportsApi.Mask(x.Usage.PartsCost, canCost),
                GarageReportsApi.Mask(x.Usage.Sales, ctx.CanSeePrices),
                GarageReportsApi.Mask(x.Usage.Margin, canCost),
                GarageReportsApi.Mask(x.Usage.MarginPct, canCost),
                x.OnHand, x.Reserved, x.Available, x.LastSoldOn, x.DaysOfCover, x.MoverClass);

            var rows = parts.Select(Row).ToList();
            // The total has no stock position, so it is wrapped in a PartRow whose six stock and
            // mover fields are null and appear as null in the total DTO.
            var totalRow = total is null
                ? null
                : Row(new GarageUsage.PartRow(total, null, null, null, null, null, null));

            // AmountsHidden is set from the price permission alone, matching the sales column
            // mask.
            return Results.Ok(ctx.Envelope(rows, truncated, ctx.Notes(), totalRow) with
                { AmountsHidden = !ctx.CanSeePrices });
        }
    }

    // ---- C. Services ---------------------------------------------------------------------------

    /// <summary>Services sold in a period, with sold, standard and clocked hours.</summary>
    public static async Task<IResult> ServicesReportAsync(
        string? from, string? to, string? groupBy, string? technician, string? party, string? make,
        string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The gate is checked first, as in every report here.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf);
        if (periodError is not null) return periodError;

        // Grouping defaults to "service" and is lower-cased, so "Make" is checked as "make"; an
        // unknown group is rejected before the context is opened.
        string grouping = string.IsNullOrWhiteSpace(groupBy) ? "service" : groupBy.Trim().ToLowerInvariant();
        if (!GarageServices.Groups.Contains(grouping))
            return Fail("GROUP_INVALID",
                "groupBy must be one of " + string.Join(", ", GarageServices.Groups) + ".");

        // This report opens the context with "P" where the item reports use "M"; the rest of the
        // call is the same.
        var (ctx, openError) = await GarageReportsApi.OpenAsync("P", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        await using (ctx)
        {
            // ParseAsync checks the grouping a second time; item group and kind are passed as
            // null, so those two filters are skipped here.
            var (p, badRequest) = await ParseAsync(ctx, fromDay, toDay, grouping,
                GarageServices.Groups, "service", null, null, party, make, technician, ct);
            if (p is null) return badRequest!;

            var notes = ctx.Notes();
            // The currency's decimal count is read once and used when GarageServices.Build derives
            // its figures.
            int decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(ctx.Conn, ctx.Tx, ctx.Scope.Currency, ct);
            // The null in the bay position means the work set is not narrowed by bay; make, party
            // and technician come from the parsed filters.
            WorkSet set = await GarageWorkSetReader.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                p.From, p.To, p.Make, p.PartyId, null, p.TechnicianId, ctx.AllBranches, ctx.AllowedBranchIds, ct);
            await ctx.Tx.CommitAsync(ct);

            // This note is added whenever the clock feature is not installed, whatever the period
            // or filters.
            if (!ctx.Scope.ClockInstalled) notes.Add("CLOCK_NOT_INSTALLED");

            // Build returns the groups, a total and a count of lines whose hours could not be
            // placed by line; that count is reported only when grouping by service, for example
            // "SERVICE_HOURS_NOT_BY_LINE:3" for three lines.
            var (groups, total, notByLine) = GarageServices.Build(set, p.GroupBy, decimals);
            if (notByLine > 0 && p.GroupBy == "service")
                notes.Add($"SERVICE_HOURS_NOT_BY_LINE:{notByLine}");

            // Only lines not in the base currency are counted, and the note is added only when
            // ForeignCurrencyNote returns one for that count.
            if (GarageReportScope.ForeignCurrencyNote(set.Lines.Count(l => !l.InBase)) is { } foreign)
                notes.Add(foreign);

            // Hours and efficiency are never masked; revenue and average price follow the price
            // permission.
            ServiceReportRowDto Row(ServiceGroup g) => new(
                g.Key, g.Label, g.ItemId, g.ItemCode, g.Lines, g.Qty, g.Jobs, g.SoldHours, g.StandardHours,
                g.ClockedHours, g.EfficiencyPct,
                GarageReportsApi.Mask(g.Revenue, ctx.CanSeePrices),
                GarageReportsApi.Mask(g.AvgPrice, ctx.CanSeePrices));

            // The truncated flag is always false here, because no row cap is passed to the
            // work-set reader.
            return Results.Ok(ctx.Envelope(groups.Select(Row).ToList(), false, notes, Row(total)));
        }
    }

    // ---- D. Sales breakdowns -------------------------------------------------------------------

    /// <summary>Reads the optional top-N limit: empty means no limit, else a whole number from 1 to 500.</summary>
    private static bool TopOf(string? top, out int? value)
    {
        // The limit starts as null, so an empty value succeeds with no limit and a failure leaves
        // value null too.
        value = null;
        // Null, empty or whitespace means no limit and is accepted.
        if (string.IsNullOrWhiteSpace(top)) return true;
        // NumberStyles.None rejects signs, separators and exponents, so "+5", "1,000" and "1e2"
        // fail; an overflowing number also fails to parse, and "0" or "501" fail the range check.
        if (!int.TryParse(top.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > 500)
            return false;
        value = n;
        return true;
    }

    /// <summary>Sales of one kind of item (or of all, by car), grouped, with an optional top-N cut.</summary>
    private static async Task<IResult> SalesBreakdownAsync(
        string? kind, IReadOnlyList<string> groups,
        string? from, string? to, string? groupBy, string? itemGroup, string? item, string? technician,
        string? party, string? make, string? top, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate first, then period, then the top limit, all before a connection is opened.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf);
        if (periodError is not null) return periodError;

        // An invalid top is reported with its own code; a valid one is held in topN for use after
        // the totals are known.
        if (!TopOf(top, out var topN))
            return Fail("TOP_INVALID", "top must be a whole number from 1 to 500.");

        // Every sales breakdown opens the context with "M", whatever kind it covers.
        var (ctx, openError) = await GarageReportsApi.OpenAsync("M", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        await using (ctx)
        {
            // groups[0] serves as the default grouping, so each group list passed in must hold at
            // least one entry or the indexer throws.
            var (p, badRequest) = await ParseAsync(ctx, fromDay, toDay, groupBy,
                groups, groups[0], itemGroup, kind, party, make, technician, ct);
            if (p is null) return badRequest!;

            // Technician filtering again resolves to job ids, or null when no technician was
            // given.
            IReadOnlyCollection<Guid>? jobIds = p.TechnicianId is { } tech
                ? await GarageUsage.TechnicianJobIdsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                    p.From, p.To, tech, ctx.AllBranches, ctx.AllowedBranchIds, ct)
                : null;

            // The kind comes straight from the caller (null for car sales means every kind); the
            // item filter is trimmed, or null when blank.
            var filter = new UsageFilter(p.From, p.To, p.GroupBy, p.ItemGroup, kind, p.PartyId, p.Make,
                jobIds, ctx.AllBranches, ctx.AllowedBranchIds, 5000,
                string.IsNullOrWhiteSpace(item) ? null : item.Trim());

            var (usage, truncated) = await GarageUsage.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, filter, ct);
            UsageRow? total = await GarageUsage.TotalAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, filter, ct);
            int decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(ctx.Conn, ctx.Tx, ctx.Scope.Currency, ct);
            await ctx.Tx.CommitAsync(ct);

            var canCost = ctx.CanSeePrices && ctx.CanSeeCost;
            // A missing total counts as zero sales, so every share is computed against zero in
            // that case.
            decimal totalSales = total?.Sales ?? 0m;

            // The "by" text labels each row with its grouping; the total row gets "total" instead
            // of the grouping name.
            SalesBreakdownRowDto Row(UsageRow r, string by) => new(
                r.Key, r.Label, r.ItemId, r.ItemCode, r.Kind, r.GroupName, r.Supplier, r.Uom, r.Qty, r.Jobs,
                GarageReportsApi.Mask(r.Sales, ctx.CanSeePrices),
                GarageReportsApi.Mask(GarageUsage.AveragePrice(r.Sales, r.Qty, decimals), ctx.CanSeePrices),
                GarageReportsApi.Mask(r.PartsCost, canCost),
                GarageReportsApi.Mask(r.Margin, canCost),
                GarageReportsApi.Mask(r.MarginPct, canCost),
                GarageReportsApi.Mask(GarageUsage.ShareOfSales(r.Sales, totalSales), ctx.CanSeePrices),
                by);

            // The top-N cut is applied after loading, so it takes the first n rows in LoadAsync's
            // order while the total and each share still cover all loaded groups: with top=10 and
            // 40 groups, ten rows show and their shares need not add to 100%.
            IEnumerable<UsageRow> shown = topN is { } n ? usage.Take(n) : usage;
            var rows = shown.Select(r => Row(r, p.GroupBy)).ToList();

            // truncated reflects the 5000-row cap, not the top-N cut.
            return Results.Ok(ctx.Envelope(rows, truncated, ctx.Notes(),
                total is null ? null : Row(total, "total")) with
                { AmountsHidden = !ctx.CanSeePrices });
        }
    }

    /// <summary>Service sales in a period.</summary>
    public static Task<IResult> ServiceSalesAsync(
        string? from, string? to, string? groupBy, string? itemGroup, string? item, string? technician,
        string? party, string? make, string? top, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => SalesBreakdownAsync("SERVICE", GarageUsage.ServiceSalesGroups, from, to, groupBy, itemGroup, item,
            technician, party, make, top, branch, asOf, ent, db, scope, ct);

    /// <summary>Part sales in a period.</summary>
    public static Task<IResult> PartSalesAsync(
        string? from, string? to, string? groupBy, string? itemGroup, string? item, string? technician,
        string? party, string? make, string? top, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => SalesBreakdownAsync("PART", GarageUsage.PartSalesGroups, from, to, groupBy, itemGroup, item,
            technician, party, make, top, branch, asOf, ent, db, scope, ct);

    /// <summary>Sales of every kind, by car.</summary>
    public static Task<IResult> CarSalesAsync(
        string? from, string? to, string? groupBy, string? itemGroup, string? technician,
        string? party, string? make, string? top, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => SalesBreakdownAsync(null, GarageUsage.CarSalesGroups, from, to, groupBy, itemGroup, null,
            technician, party, make, top, branch, asOf, ent, db, scope, ct);

    // ---- E. Technicians and customers ----------------------------------------------------------

    /// <summary>Labour sold per technician in a period.</summary>
    public static async Task<IResult> TechnicianSalesAsync(
        string? from, string? to, string? technician, string? party, string? make, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Same opening sequence as the other reports: gate, period, then the context.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf);
        if (periodError is not null) return periodError;

        var (ctx, openError) = await GarageReportsApi.OpenAsync("M", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        await using (ctx)
        {
            // ParseAsync runs with a fixed "service" grouping only to reuse its party, make and
            // technician parsing and its period defaults; groupBy is not a parameter of this
            // report.
            var (p, badRequest) = await ParseAsync(ctx, fromDay, toDay, "service",
                GarageServices.Groups, "service", null, null, party, make, technician, ct);
            if (p is null) return badRequest!;

            var notes = ctx.Notes();
            // The decimals are read before the work set and passed to the technician build.
            int decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(ctx.Conn, ctx.Tx, ctx.Scope.Currency, ct);
            // The bay position is null, so the work set is filtered by make, party and technician
            // only.
            WorkSet set = await GarageWorkSetReader.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                p.From, p.To, p.Make, p.PartyId, null, p.TechnicianId, ctx.AllBranches, ctx.AllowedBranchIds, ct);
            await ctx.Tx.CommitAsync(ct);

            if (!ctx.Scope.ClockInstalled) notes.Add("CLOCK_NOT_INSTALLED");

            // The technician id is passed to Build as well as to the work-set reader.
            var (technicians, total) = GarageTechnicianSales.Build(set, p.TechnicianId, decimals);

            if (GarageReportScope.ForeignCurrencyNote(set.Lines.Count(l => !l.InBase)) is { } foreign)
                notes.Add(foreign);

            // Each technician's share of sales is taken against the total row's revenue.
            decimal totalRevenue = total.Revenue;

            // The total row is keyed "TOTAL", and a technician id of Guid.Empty is sent as null
            // rather than as an all-zero id.
            TechnicianSalesRowDto Row(TechnicianSalesRow r, bool isTotal = false) => new(
                isTotal ? "TOTAL" : r.TechnicianId.ToString(),
                r.TechnicianId == Guid.Empty ? null : r.TechnicianId,
                r.Name, r.Jobs, r.Lines, r.SoldHours,
                GarageReportsApi.Mask(r.Revenue, ctx.CanSeePrices),
                GarageReportsApi.Mask(r.RevenuePerHour, ctx.CanSeePrices),
                GarageReportsApi.Mask(GarageUsage.ShareOfSales(r.Revenue, totalRevenue), ctx.CanSeePrices));

            // Hours and job counts stay visible; money and shares follow the price permission.
            return Results.Ok(ctx.Envelope(technicians.Select(r => Row(r)).ToList(), false, notes, Row(total, true)) with
                { AmountsHidden = !ctx.CanSeePrices });
        }
    }

    /// <summary>Sales per customer in a period: all, repeat or lapsed.</summary>
    public static async Task<IResult> CustomerSalesAsync(
        string? from, string? to, string? view, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate first, then period, then the view check.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf);
        if (periodError is not null) return periodError;

        // View defaults to "all" and is lower-cased before it is checked against
        // GarageCustomerSales.Views.
        string shape = string.IsNullOrWhiteSpace(view) ? "all" : view.Trim().ToLowerInvariant();
        if (!GarageCustomerSales.Views.Contains(shape))
            return Fail("VIEW_INVALID", "view must be all, repeat or lapsed.");

        var (ctx, openError) = await GarageReportsApi.OpenAsync("M", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        await using (ctx)
        {
            // This report reads no shared filters, so it applies the month-start and today
            // defaults itself.
            var first = fromDay ?? ctx.Scope.FirstOfMonth;
            var last = toDay ?? ctx.Scope.Today;

            // Today is passed along with the period, and the loader is capped at 5000 rows, with
            // the cap reported through truncated.
            var (found, truncated) = await GarageCustomerSales.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
                first, last, ctx.Scope.Today, shape, ctx.AllBranches, ctx.AllowedBranchIds, 5000, ct);
            await ctx.Tx.CommitAsync(ct);

            // The total is summed in memory from the loaded rows, so when the 5000-row cap is
            // reached it covers only the rows that were loaded.
            CustomerSalesRow total = GarageCustomerSales.Total(found);

            // A row whose PartyId is Guid.Empty is keyed "TOTAL"; the last visit is formatted as a
            // day, and the days since it are counted up to the scope's today.
            CustomerSalesRowDto Row(CustomerSalesRow r) => new(
                r.PartyId == Guid.Empty ? "TOTAL" : r.PartyId.ToString(),
                r.PartyId, r.Name, r.Phone, r.Jobs, r.Invoices,
                GarageReportsApi.Mask(r.Sales, ctx.CanSeePrices),
                GarageReportsApi.Mask(r.Owes, ctx.CanSeePrices),
                r.LastVisit is { } visit ? GarageReportScope.Day(visit) : null,
                GarageCustomerSales.DaysSince(r.LastVisit, ctx.Scope.Today),
                GarageReportsApi.Mask(GarageUsage.ShareOfSales(r.Sales, total.Sales), ctx.CanSeePrices));

            return Results.Ok(ctx.Envelope(found.Select(Row).ToList(), truncated, ctx.Notes(), Row(total)) with
                { AmountsHidden = !ctx.CanSeePrices });
        }
    }

    // ---- F. Labour hours -----------------------------------------------------------------------

    /// <summary>Clocked, planned and sold hours by technician, job or day.</summary>
    public static async Task<IResult> LabourHoursAsync(
        string? from, string? to, string? view, string? technician, string? bay, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate first, as in every report here.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        // The extra true argument to Period is passed here and in the analytics report only.
        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf, true);
        if (periodError is not null) return periodError;

        // View defaults to "technician" and is lower-cased before the Views check.
        string shape = string.IsNullOrWhiteSpace(view) ? "technician" : view.Trim().ToLowerInvariant();
        if (!GarageLabourHours.Views.Contains(shape))
            return Fail("VIEW_INVALID", "view must be technician, job or day.");

        // Technician is parsed here instead of in ParseAsync, because this report uses none of the
        // other shared filters; a value that is not a Guid is rejected before the context is
        // opened.
        Guid? technicianId = null;
        if (!string.IsNullOrWhiteSpace(technician))
        {
            if (!Guid.TryParse(technician.Trim(), out var asked))
                return Fail("TECHNICIAN_INVALID", "technician must be the technician's id.");
            technicianId = asked;
        }

        // Opened with "P", like the services report.
        var (ctx, openError) = await GarageReportsApi.OpenAsync("P", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        await using (ctx)
        {
            // Period defaults as in the customer report: the first of the month to today.
            var first = fromDay ?? ctx.Scope.FirstOfMonth;
            var last = toDay ?? ctx.Scope.Today;

            var notes = ctx.Notes();
            // The clock note is added before any read, whichever view is chosen.
            if (!ctx.Scope.ClockInstalled) notes.Add("CLOCK_NOT_INSTALLED");

            int decimals = await GarageStaffPerformance.CurrencyDecimalsAsync(ctx.Conn, ctx.Tx, ctx.Scope.Currency, ct);
            // A blank bay becomes null, meaning no bay filter.
            string? bayText = string.IsNullOrWhiteSpace(bay) ? null : bay.Trim();

            // Only the job view narrows the work set by bay and technician; the technician and day
            // views load it unfiltered and apply those filters in ByClockAsync.
            WorkSet set = await GarageWorkSetReader.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                first, last, null, null,
                shape == "job" ? bayText : null,
                shape == "job" ? technicianId : null,
                ctx.AllBranches, ctx.AllowedBranchIds, ct);

            IReadOnlyList<LabourHoursRow> found;
            // The job view is built from the work set alone, with no clock query.
            if (shape == "job")
            {
                found = GarageLabourHours.ByJobRows(set, technicianId, decimals);
            }
            else
            {
                // The bay's job list is read even when bayText is null and is passed to the clock
                // query as its bay filter.
                var bayJobs = await GarageLabourHours.BayJobsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, bayText,
                    ctx.AllBranches, ctx.AllowedBranchIds, ct);
                found = await GarageLabourHours.ByClockAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                    first, last, shape, technicianId, bayJobs, set, ctx.AllBranches, ctx.AllowedBranchIds,
                    decimals, ct);
                // This note is added only for the technician and day views when a bay was given.
                if (bayText is not null) notes.Add("UTILISATION_NEEDS_NO_BAY");
            }
            // The commit comes after both branches, so the clock reads also happen inside the
            // transaction.
            await ctx.Tx.CommitAsync(ct);

            var canCost = ctx.CanSeePrices && ctx.CanSeeCost;

            // Display turns a row into the values shown; the "JC" marker is set only when the row
            // has a job id.
            LabourHoursRowDto Row(LabourHoursRow row)
            {
                var a = GarageLabourHours.Display(row);
                return new LabourHoursRowDto(
                    a.View,
                    a.Day is { } day ? GarageReportScope.Day(day) : null,
                    a.TechnicianId, a.TechnicianName, a.JobId,
                    a.JobId is null ? null : "JC",
                    a.JobNo, a.Plate, a.Bay,
                    a.CompletedOn is { } done ? GarageReportScope.Day(done) : null,
                    a.Clocked, a.Planned, a.Sold, a.Efficiency, a.Present, a.Utilisation, a.Jobs,
                    GarageReportsApi.Mask(a.Cost, canCost),
                    GarageReportsApi.MaskWord(a.CostBasis, canCost),
                    GarageReportsApi.Mask(a.Revenue, ctx.CanSeePrices),
                    GarageReportsApi.Mask(a.RevenuePerHour, ctx.CanSeePrices));
            }

            var rows = found.Select(Row).ToList();
            // The total comes from GarageLabourHours.Total over the rows found for this view, and
            // truncated is false since nothing here caps the rows.
            return Results.Ok(ctx.Envelope(rows, false, notes,
                Row(GarageLabourHours.Total(found, shape, decimals))));
        }
    }

    // ---- G. Analytics --------------------------------------------------------------------------

    /// <summary>The combined analytics pack for a period.</summary>
    public static async Task<IResult> AnalyticsAsync(
        string? from, string? to, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate first, then period with the same extra true argument as the labour report.
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var (fromDay, toDay, period, periodError) = GarageHistoryReports.Period(from, to, asOf, true);
        if (periodError is not null) return periodError;

        var (ctx, openError) = await GarageReportsApi.OpenAsync("M", null, branch, period!, db, scope, ct: ct);
        if (ctx is null) return openError!;

        await using (ctx)
        {
            // All loading and masking are left to GarageAnalytics.LoadAsync, which receives both
            // permission flags; the pack is returned as is rather than in an envelope.
            GarageAnalyticsDto pack = await GarageAnalytics.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope,
                fromDay ?? ctx.Scope.FirstOfMonth, toDay ?? ctx.Scope.Today,
                ctx.AllBranches, ctx.AllowedBranchIds, ctx.CanSeePrices, ctx.CanSeeCost, ct);
            await ctx.Tx.CommitAsync(ct);
            return Results.Ok(pack);
        }
    }

    /// <summary>
    /// Shared parsing for the item reports: the period, the grouping, the optional filters.
    /// Throws nothing; a 400 <see cref="IResult"/> when a parameter does not fit the server's own
    /// data (an unknown group, a party that is neither an id nor a code).
    /// </summary>
    private static async Task<(Parsed? Parsed, IResult? Bad)> ParseAsync(
        GarageReportsApi.ReportContext ctx, DateOnly? from, DateOnly? to, string? groupBy,
        IReadOnlyList<string> groups, string defaultGroup, string? itemGroup, string? kind, string? party,
        string? make, string? technician, CancellationToken ct)
    {
        // Grouping falls back to the caller's default and is lower-cased, so " Make " is checked
        // as "make"; the checks run in order, and the first failing one is the error returned.
        string grouping = string.IsNullOrWhiteSpace(groupBy) ? defaultGroup : groupBy.Trim().ToLowerInvariant();
        if (!groups.Contains(grouping))
            return (null, Fail("GROUP_INVALID",
                "groupBy must be one of " + string.Join(", ", groups) + "."));

        // Blank or "ALL" means no kind filter; anything else is upper-cased, so "service" becomes
        // "SERVICE", and must be in Kinds.
        string? enDash = null;
        if (!string.IsNullOrWhiteSpace(kind) && !kind.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            enDash = kind.Trim().ToUpperInvariant();
            if (!Kinds.Contains(enDash))
                return (null, Fail("KIND_INVALID", "type must be ALL, PART, SERVICE or OTHER."));
        }

        // The item group is trimmed but its case is kept, and then it must exist for this company
        // in the database.
        string? group = string.IsNullOrWhiteSpace(itemGroup) || itemGroup.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase)
            ? null : itemGroup.Trim();
        if (group is not null &&
            !await GarageUsage.ItemGroupExistsAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, group, ct))
            return (null, Fail("ITEM_GROUP_INVALID", "itemGroup must be the code of an item group."));

        // The party text goes to PartyIdAsync as given, and a null result (no match) is reported
        // as an invalid party.
        Guid? partyId = null;
        if (!string.IsNullOrWhiteSpace(party))
        {
            partyId = await GarageUsage.PartyIdAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, party, ct);
            if (partyId is null)
                return (null, Fail("PARTY_INVALID", "party must be a customer's id or code."));
        }

        // The technician only has to parse as a Guid; nothing here checks that the technician
        // exists.
        Guid? techId = null;
        if (!string.IsNullOrWhiteSpace(technician))
        {
            if (!Guid.TryParse(technician.Trim(), out var asked))
                return (null, Fail("TECHNICIAN_INVALID", "technician must be the technician's id."));
            techId = asked;
        }

        // Missing dates default to the first of the month and today in the scope, and make is
        // trimmed or null.
        var p = new Parsed(from ?? ctx.Scope.FirstOfMonth, to ?? ctx.Scope.Today, grouping, group, enDash,
            partyId, string.IsNullOrWhiteSpace(make) ? null : make.Trim(), techId);
        return (p, null);
    }

    /// <summary>
    /// The kinds a type filter may name; "ALL" is handled before this list is consulted.
    /// </summary>
    private static readonly string[] Kinds = ["PART", "SERVICE", "OTHER"];

    /// <summary>The parsed shape of the filters the item reports share.</summary>
    private sealed record Parsed(DateOnly From, DateOnly To, string GroupBy, string? ItemGroup, string? Kind,
        Guid? PartyId, string? Make, Guid? TechnicianId);

    /// <summary>
    /// All validation failures in this class go through this helper, so each carries a code and a
    /// message from GarageErrors.Validation.
    /// </summary>
    private static IResult Fail(string code, string message) => GarageErrors.Validation(code, message);
}
