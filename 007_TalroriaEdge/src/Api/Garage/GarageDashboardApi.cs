/*
 * Serves one read-only GET endpoint that builds the whole garage dashboard in a single response.
 * DashboardAsync only packs the raw query strings into a DashboardQuery. DashboardCoreAsync checks
 * entitlements, validates every parameter, then opens a report context whose connection and
 * transaction every later load shares. The job, productivity, overview, stock, comeback and
 * consistency figures are read through that context and mapped to DTOs, with amounts masked by the
 * viewer's price and cost rights. The transaction is committed just before the 200 response, and
 * any failed check returns its problem early instead of a partial dashboard.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Garage > Dashboard — the workshop's working picture. One read-only screen over the
/// reports' figures plus the job board and the stock signal. Gated on the garage
/// entitlements, money masked by what the viewer can see.
/// </summary>
public static class GarageDashboardApi
{
    /// <summary>
    /// Registers the dashboard route on the given builder; the query-string parameters bind by name
    /// to DashboardAsync's string arguments.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/dashboard", DashboardAsync);
    }

    /// <summary>
    /// GET /garage/dashboard — the screen's figures:
    ///   • from — the revenue headline's start (optional; the first of last month).
    ///   • productivityFrom — the team table's start (optional; the first of the month).
    ///   • branch — one garage inside the company.
    ///   • payer — the payer filter.
    ///   • asOf — the cutoff for ageing and stock measures (optional).
    ///   • extrasDays — the variance report's window.
    ///   • boardSize — the size of the waiting board.
    /// </summary>
    public static Task<IResult> DashboardAsync(
        string? from,
        string? productivityFrom,
        string? branch,
        string? payer,
        string? asOf,
        string? extrasDays,
        string? boardSize,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // Passes null report options, so this route always runs OpenAsync with no options
        // supplied.
        return DashboardCoreAsync(
            new DashboardQuery(from, productivityFrom, branch, payer, asOf, extrasDays, boardSize),
            ent, db, scope, null, ct);
    }

    internal static async Task<IResult> DashboardCoreAsync(
        DashboardQuery query,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        GarageReportsApi.ReportOptions? options,
        CancellationToken ct)
    {
        // Entitlements are checked before any parsing, so a caller without garage access gets the
        // gate's result even when the parameters are malformed; a null result means access is
        // allowed.
        var denied = GarageAccess.Gate(ent);
        if (denied is not null)
        {
            return denied;
        }

        // Every parameter is validated before OpenAsync, so bad input returns its problem without
        // opening the database. A null date means "not given" and is resolved to a scope default
        // once the context is open.
        var fromParsed = GarageReportParams.Date(query.From, "from");
        if (fromParsed.Problem is not null)
        {
            return fromParsed.Problem;
        }
        var fromDay = fromParsed.Value;

        var productivityFromParsed = GarageReportParams.Date(query.ProductivityFrom, "productivityFrom");
        if (productivityFromParsed.Problem is not null)
        {
            return productivityFromParsed.Problem;
        }
        var productivityFromDay = productivityFromParsed.Value;

        var asOfParsed = GarageReportParams.AsOf(query.AsOf);
        if (asOfParsed.Problem is not null)
        {
            return asOfParsed.Problem;
        }
        var payerParsed = GarageReportParams.Payer(query.Payer);
        if (payerParsed.Problem is not null)
        {
            return payerParsed.Problem;
        }
        var payer = payerParsed.Value;

        // Whole applies the default when the text is blank: no extrasDays means a 30-day window,
        // while "400" or "abc" return EXTRAS_DAYS_INVALID.
        if (!Whole(query.ExtrasDays, 30, 1, 366, out var extras))
        {
            return GarageErrors.Validation("EXTRAS_DAYS_INVALID",
                "extrasDays must be a whole number of days (1 … 366).");
        }
        // The board defaults to 7 rows. The bounds are inclusive, so "25" passes and "26" is
        // rejected.
        if (!Whole(query.BoardSize, 7, 1, 25, out var size))
        {
            return GarageErrors.Validation("BOARD_SIZE_INVALID", "boardSize must be a whole number (1 … 25).");
        }

        // When Context is null, the code relies on Error being set and returns it as the response.
        var opened = await GarageReportsApi.OpenAsync("O", null, query.Branch, asOfParsed.Value, db, scope, options, ct);
        if (opened.Context is null)
        {
            return opened.Error!;
        }
        // await using disposes the context on every exit. Only the success path commits, so an
        // exception after this point leaves the transaction uncommitted.
        await using var c = opened.Context;

        // The default revenue start is the first day of last month, taken from the context's scope
        // rather than the server clock.
        var from = fromDay ?? c.Scope.FirstOfLastMonth;
        // Cost visibility also requires price visibility. A viewer with cost rights but no price
        // rights gets neither, so profit, costs and stock value stay hidden for them.
        var prices = c.CanSeePrices;
        var cost = c.CanSeePrices && c.CanSeeCost;
        // One call loads the tiles, board, ageing, insurance, extras and other job figures. The
        // request carries the visibility flags, so the query layer also knows what the viewer may
        // see.
        var d = await GarageDashboardQueries.LoadAsync(
            c.Conn, c.Tx, c.CompanyId, c.Scope,
            new DashboardRequest(from, payer, extras, size, prices, cost, c.CanSeeInsurance),
            c.AllBranches,
            c.AllowedBranchIds,
            ct);

        // The notes list is seeded from the context using the load's foreign-document figure.
        // Later steps append codes to this same list, which goes into the DTO as it stands.
        var notes = c.Notes(d.ForeignDocuments, true);
        // Any payer filter other than ALL adds COLLECTED_ALL_PAYERS to the notes.
        if (payer != "ALL")
        {
            notes.Add("COLLECTED_ALL_PAYERS");
        }

        DashboardProductivityDto? productivity = null;
        // Productivity needs the clock module. Without it the section stays null and
        // PRODUCTIVITY_NOT_AVAILABLE is noted instead.
        if (c.Scope.ClockInstalled)
        {
            // The default period runs from the first of the current month to today. For example, a
            // request on the 14th with no productivityFrom covers days 1 to 14.
            var pFrom = productivityFromDay ?? c.Scope.FirstOfMonth;
            var p = await GarageProductivity.LoadAsync(
                c.Conn, c.Tx, c.CompanyId, c.Scope.Clock, pFrom, c.Scope.Today,
                c.AllBranches, c.AllowedBranchIds, ct);
            // Technician rows and totals are copied as loaded, and the period's bounds are echoed
            // as formatted days.
            productivity = new DashboardProductivityDto(
                p.Technicians.Select(r => new DashboardTechnicianDto(
                    r.TechnicianId, r.Name, r.Skill, r.Presence, r.SoldHours, r.ClockedHours,
                    r.EfficiencyPct, r.Jobs)).ToList(),
                p.TotalSoldHours, p.TotalClockedHours, p.TotalEfficiencyPct, p.TotalJobs,
                GarageReportScope.Day(pFrom), GarageReportScope.Day(c.Scope.Today));
        }
        else
        {
            notes.Add("PRODUCTIVITY_NOT_AVAILABLE");
        }

        // The load's Truncated flag is surfaced to the client as the TRUNCATED note.
        if (d.Truncated)
        {
            notes.Add("TRUNCATED");
        }

        // The overview is read for today through the same connection, transaction and branch
        // restriction as the job figures.
        var overview = await GarageOverview.LoadAsync(
            c.Conn,
            c.Tx,
            c.CompanyId,
            c.Scope.Today,
            c.AllBranches,
            c.AllowedBranchIds,
            ct);

        // Throughout, money amounts are masked by prices, while profit, costs and stock value are
        // masked by cost. The branch is echoed trimmed and upper-cased, or null when blank. In the
        // insurance section, the list's last entry supplies the headline total and buckets, and
        // the entries before it become per-insurer rows with their claim counts. An insurer
        // missing from that lookup gets the dictionary default. Stock warnings keep the five
        // shortfalls with the lowest Available. Party phones appear only when the user can see
        // contacts, and insurer names in the ageing rows only with insurance rights.
        var dto = new GarageDashboardDto(
            c.Scope.AsAtIso,
            GarageReportScope.Day(c.Scope.Today),
            GarageReportScope.Day(from),
            c.Scope.Currency,
            string.IsNullOrWhiteSpace(query.Branch) ? null : query.Branch.Trim().ToUpperInvariant(),
            payer,
            AmountsHidden: !prices,
            CostHidden: !cost,
            InsuranceAvailable: c.Scope.InsuranceInstalled,
            ClockAvailable: c.Scope.ClockInstalled,
            d.Tiles.Select(t => new DashboardTileDto(
                t.Key, GarageDashboardQueries.TileName(t.Key), t.Count, GarageReportsApi.Mask(t.Amount, prices),
                t.TodayCount)).ToList(),
            d.InGarageCount,
            d.Segments.Select(s => new DashboardSegmentDto(s.Segment, s.Count)).ToList(),
            new DashboardKpisDto(
                d.JobsIn, d.JobsOut,
                GarageReportsApi.Mask(d.Today.Net, prices),
                GarageReportsApi.Mask(d.Today.Vat, prices),
                GarageReportsApi.Mask(d.Today.Total, prices),
                GarageReportsApi.Mask(d.Today.Collected, prices),
                d.Today.ByMode.Select(m => new DashboardModeDto(m.Mode, GarageReportsApi.Mask(m.Amount, prices))).ToList(),
                d.AwaitingJobs,
                GarageReportsApi.Mask(d.AwaitingQuoted, prices),
                GarageReportsApi.Mask(d.WipValue, prices),
                d.AvgDaysInGarage),
            new DashboardBoardDto(
                d.BoardTotal, d.BoardOverdue, d.BoardDueToday,
                d.BoardRows.Select(r => new InGarageRowDto(
                    r.JobId, "JC", r.DocNo, r.AdvisorName,
                    r.Plate, r.VehicleText, r.PartyName,
                    GarageAccess.CanSeeContacts(c.User) ? r.PartyPhone : null,
                    r.StateCode, r.StateName,
                    GarageReportScope.Day(r.ReceivedOn), r.Days,
                    r.PromisedOn is { } promised ? GarageReportScope.Day(promised) : null,
                    r.OverdueDays, r.Flag.Text, r.Flag.Note,
                    GarageReportsApi.Mask(r.JobValue, prices),
                    GarageReportsApi.Mask(r.CustomerOutstanding, prices))).ToList()),
            new DashboardAgeingDto(
                d.NotInvoiced.Jobs, GarageReportsApi.Mask(d.NotInvoiced.Total, prices),
                d.NotInvoiced.Buckets.Select(b => new DashboardBucketDto(
                    b.Bucket, b.Count, GarageReportsApi.Mask(b.Amount, prices))).ToList(),
                d.NotInvoicedOldest.Select(i => new NotInvoicedRowDto(
                    i.Job.JobId, "JC", i.Job.DocNo,
                    i.Job.PartyName, i.Job.Plate, i.Job.VehicleText, c.CanSeeInsurance ? i.Job.InsurerName : null,
                    GarageReportScope.Day(i.CompletedOn), i.DaysWaiting, i.Bucket,
                    GarageReportsApi.Mask(i.Amount, prices), i.Flag)).ToList()),
            productivity,
            d.JobPnl?.Select(j => new DashboardJobPnlDto(
                j.JobId, j.DocNo, j.PartyName, j.IsInsurance, j.InvoicedOn,
                j.Pnl.Revenue, j.Pnl.TotalCost, j.Pnl.Profit, j.Pnl.MarginPct, j.Pnl.IsLowMargin,
                j.Pnl.Basis)).ToList(),
            d.Insurance is null
                ? null
                : new DashboardInsuranceDto(
                    d.OpenClaims,
                    GarageReportsApi.Mask(d.Insurance[^1].Total, prices),
                    d.Insurance
                        .Take(d.Insurance.Count - 1)
                        .Select(i => new DashboardInsurerDto(
                            i.InsurerId!.Value, i.InsurerName ?? "",
                            d.ClaimsByInsurer.GetValueOrDefault(i.InsurerId.Value),
                            GarageReportsApi.Mask(i.Total, prices), Buckets(i.Buckets, prices)))
                        .ToList(),
                    Buckets(d.Insurance[^1].Buckets, prices)),
            d.Extras is null
                ? null
                : new DashboardExtrasDto(
                    extras,
                    GarageReportsApi.Mask(d.Extras.OriginalApproved, prices),
                    GarageReportsApi.Mask(d.Extras.SupplementsQuoted, prices),
                    GarageReportsApi.Mask(d.Extras.ApprovedSupplements, prices),
                    GarageReportsApi.Mask(d.Extras.DeclinedSupplements, prices),
                    GarageReportsApi.Mask(d.Extras.PendingSupplements, prices),
                    GarageReportsApi.Mask(d.Extras.DirectAdditions, prices),
                    GarageReportsApi.Mask(d.Extras.VariancePct, prices)),
            d.Released is null
                ? null
                : new DashboardReleasedDto(d.Released.Jobs, GarageReportsApi.Mask(d.Released.Total, prices)),
            notes,
            new DashboardOverviewDto(
                GarageReportsApi.Mask(overview.RevenueMonth, prices),
                GarageReportsApi.Mask(overview.ProfitMonth, cost),
                GarageReportsApi.Mask(overview.CashBank, prices),
                GarageReportsApi.Mask(overview.Receivables, prices),
                GarageReportsApi.Mask(overview.Payables, prices),
                GarageReportsApi.Mask(overview.StockValue, cost),
                overview.Months.Select(m => new DashboardMonthDto(
                    m.Month.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    GarageReportsApi.Mask(m.Revenue, prices),
                    GarageReportsApi.Mask(m.Costs, cost),
                    GarageReportsApi.Mask(m.Profit, cost))).ToList(),
                overview.Ageing.Select(a => new DashboardBucketDto(
                    a.Bucket, a.Count, GarageReportsApi.Mask(a.Amount, prices))).ToList(),
                overview.Parties90,
                overview.LowStockItems,
                overview.WaitingEstimate,
                overview.AwaitingApproval,
                overview.Ready.Select(r => new DashboardReadyDto(
                    r.JobId, GarageWorkReaderNo(r.DocNo), r.Plate, r.PartyName, r.StateCode ?? "")).ToList(),
                GarageReportsApi.Mask(overview.ChequesInHand, prices)),
            d.LateCars?.Select(r => new DashboardLateCarDto(
                r.JobId, r.DocNo, r.Plate, r.VehicleText, r.PartyName,
                r.OverdueDays ?? 0)).ToList(),
            d.WaitingAnswer?.Select(r => new DashboardWaitingCarDto(
                r.JobId, r.DocNo, r.Plate, r.PartyName,
                GarageReportsApi.Mask(r.PendingAmount, prices), r.Days)).ToList(),
            d.Yesterday is null
                ? null
                : new DashboardYesterdayDto(
                    GarageReportScope.Day(c.Scope.Today.AddDays(-1)),
                    GarageReportsApi.Mask(d.Yesterday.Collected, prices),
                    d.Yesterday.ByMode.Select(m => new DashboardModeDto(
                        m.Mode, GarageReportsApi.Mask(m.Amount, prices))).ToList()),
            (await GarageStockReservation.ShortfallsAsync(c.Conn, c.Tx, c.CompanyId, ct))
                .OrderBy(w => w.Available)
                .Take(5)
                .Select(w => new DashboardStockWarningDto(
                    w.ItemId, w.ItemCode, w.ItemName,
                    GarageStockReservation.Text(w.Needed),
                    GarageStockReservation.Text(w.OnHand),
                    w.Negative))
                .ToList(),
            await GarageComebacks.CountAsync(
                c.Conn, c.Tx, c.CompanyId, c.Scope.FirstOfMonth, c.Scope.Today,
                c.AllBranches, c.AllowedBranchIds, ct),
            (await JobConsistency.ProblemJobIdsAsync(
                    c.Conn, c.Tx, c.CompanyId, c.Scope.Clock.FirstOfLastMonth,
                    c.AllBranches, c.AllowedBranchIds, ct))
                .Count);

        // The commit follows every read, including the awaits inside the DTO construction, so it
        // runs only once the whole dashboard has been built.
        await c.Tx.CommitAsync(ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Maps age buckets to their DTOs, masking the amounts when prices are hidden.
    /// </summary>
    private static List<DashboardBucketDto>? Buckets(IEnumerable<AgeBucketTotal> buckets, bool prices)
    {
        // Used for the insurance section's per-insurer and total buckets, with the same mapping
        // and masking as the other bucket lists. It always returns a list.
        return buckets.Select(b => new DashboardBucketDto(
            b.Bucket, b.Count, GarageReportsApi.Mask(b.Amount, prices))).ToList();
    }

    /// <summary>
    /// A whole number with a default. With no text it is the default; given text it
    /// must be an integer inside the bounds.
    /// </summary>
    private static bool Whole(string? text, int @default, int min, int max, out int value)
    {
        // The value is set first so that blank input yields the default. When text is given,
        // TryParse overwrites it and leaves 0 on a failed parse, which callers ignore because the
        // method then returns false.
        value = @default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // Only integer syntax in the invariant culture passes, after trimming. " 12 " gives 12,
        // "12.5" fails to parse, and "0" parses but fails the lower bound for both callers.
        return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
               && value >= min && value <= max;
    }

    /// <summary>
    /// The document number's base form, as the job reader gives it.
    /// </summary>
    private static string GarageWorkReaderNo(string docNo)
    {
        // Used for the ready list's document numbers, reducing each to the base form that the job
        // reader's BaseNo gives.
        return Data.Garage.GarageWorkReader.BaseNo(docNo);
    }
}
