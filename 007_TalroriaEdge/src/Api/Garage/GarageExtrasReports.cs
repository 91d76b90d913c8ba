using System.Security.Claims;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

// Two read-only reports: estimate movement on job cards (supplement variance) and a service due
// register. Both are plain GETs and write nothing; each opens a report context, reads, and
// commits without changes.
//
// SupplementVarianceAsync — the operator's date range, without which it reads the month to date;
// payer; branch; a free-text q; and includeAll, to list the cards without extras as well.
public static class GarageExtrasReports
{
    // Both handlers' head — the query binding and the delegation; the logic is the Core of each
    // below, which also takes ReportOptions.
    public static Task<IResult> SupplementVarianceAsync(
        string? from, string? to, string? payer, string? branch, string? q,
        string? includeAll, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        SupplementVarianceCoreAsync(
            new SupplementQuery(from, to, payer, branch, q, includeAll, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// The logic behind both entry points. The public handler always passes null options, so
    /// MaxRows falls back to 5000. Other callers in the assembly may pass their own.
    /// </summary>
    internal static async Task<IResult> SupplementVarianceCoreAsync(
        SupplementQuery query,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        // The entitlement gate runs before any parameter is parsed. A caller without the grant is
        // refused without learning which parameters were malformed.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var (fromDay, fromErr) = GarageReportParams.Date(query.From, "from");
        if (fromErr is not null) return fromErr;
        var (toDay, toErr) = GarageReportParams.Date(query.To, "to");
        if (toErr is not null) return toErr;
        // The range is checked only when both ends are given. A lone from or to passes through as
        // an open-ended bound.
        if (fromDay is { } f && toDay is { } t && GarageReportParams.Range(f, t) is { } rangeErr)
            return rangeErr;
        var (asOf, asOfErr) = GarageReportParams.AsOf(query.AsOf);
        if (asOfErr is not null) return asOfErr;
        var (payer, payerErr) = GarageReportParams.Payer(query.Payer);
        if (payerErr is not null) return payerErr;

        var (ctx, denial) = await GarageReportsApi.OpenAsync("M", null, query.Branch, asOf, db, scope, options, ct);
        // OpenAsync returns either a context or a denial, never neither, so the null-forgiving
        // operator holds.
        if (ctx is null) return denial!;
        // Disposing the context ends the connection and transaction on every return path below.
        await using var _ = ctx;

        // Without a date range the report reads the month to date.
        (DateOnly? from, DateOnly? through) =
            fromDay is null && toDay is null
                ? (ctx.Scope.FirstOfMonth, ctx.Scope.Today)
                : (fromDay, toDay);
        // The board is capped at MaxRows. Its Truncated flag is handed to the envelope so the
        // caller knows rows were cut.
        var board = await GarageJobBoard.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            new JobBoardFilter(
                From: from,
                To: through,
                false,
                null,
                false,
                Payer: payer,
                null,
                null,
                Q: GarageReportParams.Q(query.Q),
                false,
                options?.MaxRows ?? 5000,
                false,
                true),
            ctx.AllBranches, ctx.AllowedBranchIds, ctx.Scope, ct);

        // Cancelled and foreign-currency jobs are left out; the foreign ones are counted in the notes.
        var jobs = board.Rows.Where(r => r.Stage != "CANCELLED" && !r.IsForeignCurrency).ToList();
        // The approval states for every remaining job are read in one call. A job with no recorded
        // state composes from an empty list rather than failing.
        var states = await ServiceApprovalReader.LoadManyAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            jobs.Select(j => j.JobId).ToArray(), ct);

        // Without includeAll, cards with no extras are dropped. The TOTAL row then covers only
        // cards that had extras.
        var includeAllCards = GarageReportParams.Flag(query.IncludeAll);

        var variance = jobs
            .Select(j => (Job: j, V: GarageExtrasVariance.Compose(states.GetValueOrDefault(j.JobId) ?? [])))
            .Where(x => includeAllCards || x.V.HasExtras)
            .ToList();

        // A caller without the price grant reads the report still, with every money column null.
        var canSee = ctx.CanSeePrices;

        // The insurer is nulled without the insurance grant, separately from price masking. The
        // ExtraQuotes count is never masked.
        var rows = variance.Select(x => Row(x.Job.JobId, "JC", x.Job.DocNo, x.Job.PartyName, x.Job.Plate,
            ctx.CanSeeInsurance ? x.Job.InsurerName : null, x.Job.Estimated, x.V, canSee)).ToList();

        // The total row is the variance over all the rows listed.
        var total = Row(null, "TOTAL", null, null, null, null, null,
            GarageExtrasVariance.Total(variance.Select(x => x.V)), canSee);

        // Read-only: commit and change nothing.
        await ctx.Tx.CommitAsync(ct);
        // Foreign-currency documents excluded above are reported through the notes by their count
        // from the board.
        return Results.Ok(ctx.Envelope(rows, board.Truncated,
            ctx.Notes(board.ForeignDocumentCount, true), total));
    }

    // One report row: every money and percent column is masked when the caller cannot see prices.
    private static SupplementRowDto Row(Guid? jobId, string docType, string? docNo, string? party,
        string? plate, string? insurer, decimal? estimated, ExtrasVariance v, bool canSee) =>
        new(jobId, docType, docNo, party, plate, insurer,
            v.ExtraQuotes,
            GarageReportsApi.Mask(estimated, canSee), GarageReportsApi.Mask(v.OriginalApproved, canSee),
            GarageReportsApi.Mask(v.SupplementsQuoted, canSee), GarageReportsApi.Mask(v.ApprovedSupplements, canSee),
            GarageReportsApi.Mask(v.DeclinedSupplements, canSee), GarageReportsApi.Mask(v.PendingSupplements, canSee),
            GarageReportsApi.Mask(v.DirectAdditions, canSee), GarageReportsApi.Mask(v.VariancePct, canSee));

    public static Task<IResult> ServiceDueAsync(
        string? withinDays, string? notSeenDays, string? kmWindow, string? q, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        ServiceDueCoreAsync(
            new ServiceDueQuery(withinDays, notSeenDays, kmWindow, q, branch, asOf), ent, db, scope, null, ct);

    // The queries a service due call could make: how many days ahead to look, how long since the
    // last visit a vehicle counts as due, the kilometre window around its next due reading;
    // branch; and a free-text q.
    internal static async Task<IResult> ServiceDueCoreAsync(
        ServiceDueQuery query,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        // As in the supplement report, access is checked before the inputs are validated.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var (asOf, asOfErr) = GarageReportParams.AsOf(query.AsOf);
        if (asOfErr is not null) return asOfErr;

        // Whole days and whole kilometres. A malformed value is refused rather than read as the default.
        if (!Whole(query.WithinDays, 30, 0, 3650, out var within))
            return GarageErrors.Validation("WITHIN_DAYS_INVALID",
                "withinDays must be a whole number of days (0 … 3650).");
        // The minimum is 1, not 0, unlike withinDays. A zero threshold is refused.
        if (!Whole(query.NotSeenDays, 180, 1, 3650, out var notSeen))
            return GarageErrors.Validation("NOT_SEEN_DAYS_INVALID",
                "notSeenDays must be a whole number of days (1 … 3650).");
        // Example: "1500" gives 1500 km; "1.5", "-1" and "2000000" are all refused.
        if (!Whole(query.KmWindow, 1000, 0, 1_000_000, out var km))
            return GarageErrors.Validation("KM_WINDOW_INVALID",
                "kmWindow must be a whole number of kilometres (0 … 1,000,000).");

        // Scoped to the caller's branches.
        var (ctx, denial) = await GarageReportsApi.OpenAsync("O", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return denial!;
        await using var _ = ctx;

        // "Today" comes from the report scope, which takes asOf into account when one was given,
        // not from the server clock.
        var rows = await GarageServiceDue.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.Scope.Today,
            within, notSeen, km, GarageReportParams.Q(query.Q), ctx.AllBranches, ctx.AllowedBranchIds, ct);

        // A caller without the contacts grant reads every row and its owner's name with the phone null.
        var contacts = GarageAccess.CanSeeContacts(ctx.User);
        // The dates pass through GarageReportScope.Day. A vehicle with no recorded visit or due
        // date keeps null there.
        var dto = rows.Select(i => new ServiceDueRowDto(
            i.Vehicle.AssetId, i.Vehicle.Plate,
            GarageReportMath.VehicleText(i.Vehicle.Make, i.Vehicle.Model, i.Vehicle.Year),
            i.Vehicle.OwnerName, contacts ? i.Vehicle.OwnerPhone : null,
            i.Vehicle.LastVisitOn is { } v ? GarageReportScope.Day(v) : null, i.Vehicle.LastOdometer,
            i.Vehicle.NextDueOn is { } d ? GarageReportScope.Day(d) : null, i.Vehicle.NextDueReading,
            i.DaysSinceVisit, i.Reason)).ToList();

        await ctx.Tx.CommitAsync(ct);
        // This report has no row cap here, so truncated is always false and the foreign-document
        // count is 0.
        return Results.Ok(ctx.Envelope(dto, false, ctx.Notes(0, false)));
    }

    // A query-string number the caller may leave out entirely (the default) but that must otherwise
    // parse as a whole number inside [min, max]. Returns false when it does not.
    private static bool Whole(string? text, int @default, int min, int max, out int value)
    {
        // The default is set first so that an absent value returns true with it. On a parse
        // failure TryParse overwrites value, but the method then returns false and the caller
        // refuses the request.
        value = @default;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // Invariant culture and the Integer style allow an optional sign and surrounding spaces,
        // but no thousands separators or decimals. "45" parses; "4,500" does not.
        return int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               && value >= min && value <= max;
    }
}
