using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>Everything the dashboard needs, read from the books in one
/// round trip per query. The dashboard is the company's *state* - right
/// now - so the only date anywhere in it is the right edge of its ranges.
///
/// Money is gross, everywhere, with no branching on the VAT setting.
/// Reporting is written gross-only by rule, conversion is one
/// multiplication, and costing ignores VAT entirely - so a number that
/// quietly meant "ex-VAT" on a non-VAT company would be a bug that
/// surfaced only on a VAT company, which is the wrong direction to
/// discover.</summary>
public static class GarageDashboardQueries
{
    /// <summary>Rows behind each "last X" list. Five is a screenful, not
    /// a ranking.</summary>
    public const int ShortList = 5;

    /// <summary>Segment keys, in the order the tiles are drawn. Every one
    /// is always present, empty or not, so a state with no jobs in it
    /// shows a zero rather than a missing button.</summary>
    public static readonly IReadOnlyList<string> SegmentKeys =
        ["CHECK_IN", "NON_APPROVED", "APPROVED", "ON_HOLD", "WIP", "WORK_DONE", "INVOICED"];

    /// <summary>States that count a job as work in progress, as opposed to
    /// work proposed or work written. A job held at ON_HOLD or waiting on
    /// parts is still in progress; one in estimation is not.</summary>
    public static readonly IReadOnlySet<string> WipStates =
        new HashSet<string>(StringComparer.Ordinal) { "APPROVED", "ON_HOLD", "IN_PROGRESS", "WORK_DONE" };

    /// <summary>The same tile labels the job grid uses, so the button and
    /// the list it opens say the same thing. Mirrors web tileName().</summary>
    public static string TileName(string key) => key switch
    {
        "ALL" => "All",
        "CHECK_IN" => "Check-in",
        "NON_APPROVED" => "Non Approved",
        "APPROVED" => "Approved",
        "ON_HOLD" => "Approved Hold",
        "WIP" => "WIP",
        "WORK_DONE" => "Work Completed",
        "INVOICED" => "Invoiced",
        "DELIVERED" => "Delivered",
        "CANCELLED" => "Cancelled",
        _ => key,
    };

    public static async Task<GarageDashboard> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, GarageReportScope scope,
        DashboardRequest req, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds,
        CancellationToken ct)
    {
        // The single date the dashboard uses. Every range below ends on it or is counted back from
        // it.
        var today = scope.Today;

        // The board loads everything in scope *once*; every number the
        // screen shows except a handful of day totals is derived from it
        // below. Reading it again per panel is how a screen ends up
        // disagreeing with itself about its own open-job count.
        var board = await GarageJobBoard.LoadAsync(conn, tx, companyId,
            new JobBoardFilter(From: req.From, Payer: req.Payer),
            allBranches, allowedBranchIds, scope, ct);
        var rows = board.Rows;
        // Terminal jobs drop out here. Segments, awaiting, WIP, averages and the board all work
        // from this open set.
        var open = rows.Where(r => !r.Terminal).ToList();

        // What was logged today and what went out today, by the same
        // rules as the JOBS report.
        var insuranceJobs = await GarageSalesReports.InsuranceJobIdsAsync(conn, tx, companyId, scope.InsuranceInstalled, ct);
        var jobs = await GarageSalesReports.LoadJobsAsync(conn, tx, companyId, today, today, scope,
            allBranches, allowedBranchIds, req.Payer, insuranceJobs, ct);

        // Today and yesterday come off the same sales read. Two by-day
        // totals, both gross, in each job's own currency - see
        // GarageSalesReports for why none of this is converted.
        var sales = await GarageSalesReports.LoadAsync(conn, tx, companyId, today, today,
            scope.Currency, allBranches, allowedBranchIds, req.Payer, insuranceJobs, ct);
        var day = GarageSalesReports.DayTotals(sales, today);
        // Yesterday is read with the same scope, currency, branches and payer filter as today, so
        // the two day totals compare like for like.
        var before = today.AddDays(-1);
        var sales2 = await GarageSalesReports.LoadAsync(conn, tx, companyId, before, before,
            scope.Currency, allBranches, allowedBranchIds, req.Payer, insuranceJobs, ct);
        var yesterday = GarageSalesReports.DayTotals(sales2, before);

        // Who has not been billed, counted and aged - see GarageAgeing.
        var waiting = GarageAgeing.NotInvoicedItems(rows, today);
        // The waiting items are materialised once, so the count and total are taken over the same
        // list.
        var notInvoiced = GarageAgeing.NotInvoiced(waiting.ToList());

        // Tile counts. For ALL the server's tile counts are used; for
        // anything narrower the tile counts key on the rows we already
        // have.
        IReadOnlyList<(string Key, int Count)> tileCounts;
        // Only the unfiltered payer view can use the server's own tile sizes. A payer filter
        // narrows the rows, so counts must come from them, with ALL taken as every loaded row.
        if (req.Payer == "ALL")
        {
            var sizes = await GarageJobList.TilesAsync(conn, tx, companyId, req.From, null,
                allBranches, allowedBranchIds, ct);
            tileCounts = sizes.Select(t => (t.Key, t.Count)).ToList();
        }
        else
        {
            tileCounts = GarageJobTile.Keys
                .Select(k => (k, k == "ALL" ? rows.Count : rows.Count(r => r.TileKey == k)))
                .ToList();
        }

        var tiles = tileCounts.Select(t => new DashboardTile(
            Key: t.Key,
            Count: t.Count,
            // The two tiles that carry money show what they hold, because
            // a count of cars is not the same position as a sum of money
            // and the distinction is the point of having both.
            Amount: t.Key switch
            {
                "NON_APPROVED" => rows.Where(r => r.TileKey == "NON_APPROVED").Sum(r => r.PendingAmount ?? 0m),
                "WORK_DONE" => notInvoiced.Total,
                _ => (decimal?)null,
            },
            // Only the DELIVERED tile carries a today figure: the cars
            // delivered today.
            TodayCount: t.Key == "DELIVERED" ? jobs.Deliveries.Count : 0)).ToList();

        // Every segment key yields an entry, even with a count of zero, and only open jobs are
        // counted.
        var segments = SegmentKeys
            .Select(k => (Key: k, Count: open.Count(r => r.TileKey == k)))
            .ToList();

        var awaiting = open.Where(r => r.TileKey == "NON_APPROVED").ToList();
        // Only states in WipStates add to the WIP value, and a row with no unbilled figure adds
        // zero rather than breaking the sum.
        var wip = open.Where(r => WipStates.Contains(r.StateCode)).Sum(r => r.UnbilledGross ?? 0m);

        // Rows with no day count are left out of the average instead of pulling it down as zeros.
        var avgDays = GarageReportMath.AverageDays(
            open.Where(r => r.Days is not null).Select(r => r.Days!.Value).ToList());

        // Each list is its own fixed ordering, so say it again here: the
        // loaded rows are oldest-first and have never met bigger-first.
        var boardRows = GarageJobBoard.OldestFirst(open);
        // Only cars with an overdue figure qualify; longest overdue comes first, with the same
        // ordinal tie-break.
        var lateCars = open.Where(r => r.OverdueDays is not null)
            .OrderByDescending(r => r.OverdueDays)
            .ThenBy(r => r.DocNo, StringComparer.Ordinal)
            .Take(ShortList).ToList();
        // A row with no day count sorts as zero days, at the bottom. Ties break on document number
        // by ordinal comparison, so the five shown do not change between loads.
        var waitingAnswer = awaiting
            .OrderByDescending(r => r.Days ?? 0).ThenBy(r => r.DocNo, StringComparer.Ordinal)
            .Take(ShortList).ToList();

        IReadOnlyList<DashboardPnl>? pnl = null;
        // Both price and cost permissions are required. Without them pnl stays null, so the screen
        // can tell a hidden card from an empty one.
        if (req.CanSeePrices && req.CanSeeCost)
            pnl = await LastInvoicedPnlAsync(conn, tx, companyId, scope, req.Payer,
                insuranceJobs, allBranches, allowedBranchIds, ct);

        // Insurer ageing. Each claim is matched to its job's money facts
        // - see GarageInsuranceAgeing.
        IReadOnlyList<InsurerAgeingSummary>? insurance = null;
        // These stay zero and null unless the insurer section is both permitted and installed.
        int openClaims = 0;
        Dictionary<Guid, int>? claimsByInsurer = null;
        if (req.CanSeePrices && req.CanSeeInsurance && scope.InsuranceInstalled)
        {
            var claims = await GarageInsuranceAgeing.LoadClaimsAsync(conn, tx, companyId,
                null, null, null, null, allBranches, allowedBranchIds, ct);
            var money = await JobMoneyQueries.JobMoneyFactsManyAsync(conn, tx, companyId,
                claims.Select(c => c.JobId).Distinct().ToArray(), ct, allBranches, allowedBranchIds);
            var items = GarageInsuranceAgeing.Items(
                claims.Select(c => GarageInsuranceAgeing.Status(c, money[c.JobId])), today);
            insurance = GarageInsuranceAgeing.Summarise(items);
            // A claim can appear as several item rows, so the number that
            // means anything is the distinct claim, overall and per
            // insurer.
            openClaims = items.Select(i => i.Claim.ClaimId).Distinct().Count();
            // A claim that shows up as several items under one insurer counts once for that
            // insurer. The per-insurer figures and openClaims use the same distinct-claim rule, so
            // they agree.
            claimsByInsurer = items.GroupBy(i => i.InsurerId)
                .ToDictionary(g => g.Key, g => g.Select(i => i.Claim.ClaimId).Distinct().Count());
        }

        // Approved extras against the quote they grew from, over the jobs
        // touched in the last ExtrasDays days.
        ExtrasVariance? extras = null;
        // Extras are money, so they are computed only for users who can see prices.
        if (req.CanSeePrices)
        {
            // Foreign-currency rows sit out here for the same reason
            // they sit out of the boards: SUM would fold them straight
            // into the home-currency total, and nothing would say the
            // figure was wrong.
            var touched = await GarageJobBoard.LoadAsync(conn, tx, companyId,
                new JobBoardFilter(From: today.AddDays(-req.ExtrasDays), To: today, Payer: req.Payer),
                allBranches, allowedBranchIds, scope, ct);
            // Cancelled jobs are left out of the extras comparison along with foreign-currency
            // ones.
            var ids = touched.Rows.Where(r => r.Stage != "CANCELLED" && !r.IsForeignCurrency)
                .Select(r => r.JobId).ToArray();
            var states = await ServiceApprovalReader.LoadManyAsync(conn, tx, companyId, ids, ct);
            // A job with no approval state composes from an empty line list rather than being
            // dropped, so it still takes part in the total.
            extras = GarageExtrasVariance.Total(ids.Select(id =>
                GarageExtrasVariance.Compose(states.GetValueOrDefault(id) ?? Array.Empty<ServiceLineState>())));
        }

        // Released cars whose customer still owes, and how much. Same
        // fences as the board above, plus the release note's own branch
        // stamp where it has one.
        DashboardReleased? released = null;
        if (req.CanSeePrices)
        {
            // DISTINCT keeps a job with several release notes to one row. The branch fence prefers
            // the release note's own branch and falls back to the job's branch only when the note
            // has none.
            var matches = await conn.QueryAsync<Guid>(new CommandDefinition("""
                SELECT DISTINCT r.garage_job_id FROM garage_release r
                JOIN doc j ON j.id = r.garage_job_id AND NOT j.is_deleted
                WHERE r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted
                  AND (@AllBranches OR COALESCE(r.branch_id, j.branch_id) = ANY(@AllowedBranchIds))
                """, new { CompanyId = companyId, AllBranches = allBranches,
                        AllowedBranchIds = allowedBranchIds.ToArray() }, tx, cancellationToken: ct));
            var money = await JobMoneyQueries.JobMoneyFactsManyAsync(conn, tx, companyId,
                matches.ToArray(), ct, allBranches, allowedBranchIds);
            // Count and sum come from the same filtered list, so the number of cars and the amount
            // owed always describe the same set.
            var live = money.Values.Where(f => GarageAgeing.IsOwed(f.CustomerOutstanding)).ToList();
            released = new DashboardReleased(live.Count, live.Sum(f => f.CustomerOutstanding));
        }

        return new GarageDashboard(
            Tiles: tiles,
            InGarageCount: open.Count,
            Segments: segments,
            JobsIn: jobs.ReceivedDays.Count,
            JobsOut: jobs.Deliveries.Count,
            Today: day,
            AwaitingJobs: awaiting.Count,
            AwaitingQuoted: awaiting.Sum(r => r.PendingAmount ?? 0m),
            WipValue: wip,
            AvgDaysInGarage: avgDays,
            BoardRows: boardRows.Take(req.BoardSize).ToList(),
            BoardTotal: open.Count,
            BoardOverdue: open.Count(r => r.OverdueDays > 0),
            BoardDueToday: open.Count(r => r.DueToday),
            NotInvoiced: notInvoiced,
            NotInvoicedOldest: waiting.Take(4).ToList(),
            JobPnl: pnl,
            Insurance: insurance,
            OpenClaims: openClaims,
            ClaimsByInsurer: claimsByInsurer,
            Extras: extras,
            Released: released,
            Truncated: board.Truncated,
            // Documents left out for their currency are counted, so a job
            // is never silently left off the screen.
            ForeignDocuments: board.ForeignDocumentCount + sales.ForeignDocuments,
            LateCars: lateCars,
            WaitingAnswer: waitingAnswer,
            Yesterday: yesterday);
    }

    /// <summary>Profit and loss of the five jobs invoiced most recently,
    /// most profitable first.</summary>
    private static async Task<IReadOnlyList<DashboardPnl>> LastInvoicedPnlAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, GarageReportScope scope,
        string payer, IReadOnlyCollection<Guid> insuranceJobs, bool allBranches,
        IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // The card's centre is the *job's* main centre, a single pick -
        // never a per-line roll-up.
        var jobs = (await conn.QueryAsync<(Guid JobId, string DocNo, string CustomerName,
                Guid? MainCenterId, string? MainCenterCode, DateTime LastInvoice)>(new CommandDefinition("""
                SELECT j.id, j.doc_no, p.name, cc.id, cc.code, x.last_invoice
                FROM (SELECT s.garage_job_id AS job_id, max(s.doc_date) AS last_invoice FROM doc s
                      WHERE s.company_id = @CompanyId AND s.doc_type = 'SI' AND s.status IN ('SUBMITTED', 'AMENDED') AND NOT s.is_deleted
                        AND s.garage_job_id IS NOT NULL
                      GROUP BY s.garage_job_id) x
                JOIN doc j ON j.id = x.job_id AND NOT j.is_deleted AND j.status IN ('SUBMITTED', 'AMENDED')
                LEFT JOIN party p ON p.id = j.party_id
                LEFT JOIN LATERAL (SELECT c.id, c.code FROM job_center c WHERE c.garage_job_id = j.id ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true
                WHERE (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))
                  AND (@Payer = 'ALL' OR (@Payer = 'INSURANCE' AND j.id = ANY(@InsuranceJobs))
                       OR (@Payer = 'CASH' AND NOT j.id = ANY(@InsuranceJobs)))
                ORDER BY x.last_invoice DESC, j.doc_no DESC
                LIMIT 5
                """, new { CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray(),
                    Payer = payer, InsuranceJobs = insuranceJobs.ToArray() }, tx, cancellationToken: ct)))
            .AsList();
        // Only jobs that have a main centre are sent for P&L. The lookup below indexes this result
        // by MainCenterId only when that id is non-null, so a centre-less job never reaches the
        // indexer.
        var pnl = await GarageJobPnl.LoadAsync(conn, tx, companyId, jobs.Where(j => j.MainCenterId is not null).Select(j => j.MainCenterId!.Value).ToArray(), ct);
        var labour = await GarageLabourCostReader.LoadAsync(conn, tx, companyId,
            jobs.Select(j => j.JobId).ToArray(), scope.AsOf, ct, scope.ClockInstalled);
        // A set gives a constant-time insured check per job.
        var insured = insuranceJobs.ToHashSet();
        return jobs.Select(j =>
        {
            // A job without a centre scores an empty P&L, less its labour.
            var lab = labour.GetValueOrDefault(j.JobId) ?? JobLabourCost.None;
            // A blank or whitespace-only centre code falls back to a code derived from the job's
            // document number, so the card always shows some centre code.
            var code = string.IsNullOrWhiteSpace(j.MainCenterCode) ? ServiceOrders.JobCenterCodeFor(j.DocNo) : j.MainCenterCode;
            return new DashboardPnl(j.JobId, code, j.CustomerName,
                insured.Contains(j.JobId), GarageReportScope.Day(DateOnly.FromDateTime(j.LastInvoice)),
                GarageJobPnl.WithLabour(j.MainCenterId is not null ? pnl[j.MainCenterId.Value] : GarageJobPnl.Compose(Array.Empty<JobCentreSum>()), lab.Cost, lab.Basis));
        }).OrderByDescending(x => x.Pnl.Profit).ThenByDescending(x => x.DocNo, StringComparer.Ordinal).ToList();
    }
}
