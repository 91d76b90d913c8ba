/*
 * Serves three garage job reports: the job register, the jobs currently in the garage, and the
 * gate passes issued on vehicle release. Each public endpoint packs its query-string values into a
 * query record and hands it to an internal core method, which can also take report options. Each
 * core method checks entitlement, then validates parameters, then opens a report context through
 * GarageReportsApi.OpenAsync and disposes that context on exit. The register and in-garage reports
 * read rows through GarageJobBoard, while gate passes run their own SQL. Each core method projects
 * the rows to DTOs, masking prices, contacts and insurance data per caller, then commits and wraps
 * the rows in the context's envelope.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

public static class GarageJobReports
{
    // ---- register --------------------------------------------------------
    // One row per job in the date window; status / payer / party / advisor
    // narrow it.

    public static Task<IResult> JobRegisterAsync(
        string? from, string? to, string? status, string? payer, string? branch,
        string? party, string? advisor, string? q, string? waiting, string? view,
        string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => JobRegisterCoreAsync(new JobRegisterQuery(from, to, status, payer,
            branch, party, advisor, q, waiting, view, asOf),
            ent, db, scope, null, ct);

    /// <summary>Options-carrying core for the portfolio controller.</summary>
    internal static async Task<IResult> JobRegisterCoreAsync(
        JobRegisterQuery query,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        // The entitlement gate runs before any parameter is read, so a caller without access gets
        // the denial rather than a validation error.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        // Each parser returns a value and an error result, and the first error found is returned
        // as the response.
        var (fromDay, fromBad) = GarageReportParams.Date(query.From, "from");
        if (fromBad is not null) return fromBad;
        var (toDay, toBad) = GarageReportParams.Date(query.To, "to");
        if (toBad is not null) return toBad;
        // The range check runs only when both ends are given; a single end leaves the window open
        // on the other side.
        if (fromDay is { } fd && toDay is { } td
            && GarageReportParams.Range(fd, td) is { } rangeBad) return rangeBad;
        var (asOf, asBad) = GarageReportParams.AsOf(query.AsOf);
        if (asBad is not null) return asBad;

        var (status, statusBad) = GarageReportParams.Status(query.Status, @default: "ALL");
        if (statusBad is not null) return statusBad;
        var (payer, payerBad) = GarageReportParams.Payer(query.Payer);
        if (payerBad is not null) return payerBad;
        // Only the validation error from View is used here, so an unknown view is still rejected.
        if (GarageReportParams.View(query.View) is var (_, viewBad) && viewBad is not null) return viewBad;

        // OpenAsync yields either a context or an early result, never both, which is why early is
        // dereferenced only when ctx is null.
        var (ctx, early) = await GarageReportsApi.OpenAsync("P", status, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return early!;

        // Disposing the context on every exit, including exceptions and early returns below,
        // releases its connection and transaction.
        await using var _ = ctx;

        // Nothing in hand: the current month in the company day.
        var hasRange = fromDay is not null || toDay is not null;
        // Example: with no from or to, the window is the first of the current month through today.
        // With only from given, toDay stays null and the board gets no end bound.
        var startDay = hasRange ? fromDay : ctx.Scope.FirstOfMonth;
        var endDay = hasRange ? toDay : ctx.Scope.Today;

        // Expand turns the status word into state codes plus a flag that the filter receives as
        // OpenOnly.
        var (statusIds, withHistory) = GarageReportParams.Expand(status);
        // MaxRows falls back to 5000 when no options are passed, and the board reports through
        // Truncated whether rows were cut off.
        var board = await GarageJobBoard.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            new JobBoardFilter(startDay, endDay,
                KeepOpen: false,
                StateCodes: statusIds, OpenOnly: withHistory,
                Payer: payer,
                Party: query.Party, Advisor: query.Advisor,
                Q: GarageReportParams.Q(query.Q), WaitingOnly: GarageReportParams.Flag(query.Waiting),
                MaxRows: options?.MaxRows ?? 5000,
                OldestFirst: false,
                ClaimSearch: ctx.CanSeeInsurance),
            ctx.AllBranches, ctx.AllowedBranchIds, ctx.Scope, ct);

        var canSee = ctx.CanSeePrices;
        // The phone is a contact, so gated on being one to see them.
        var contacts = GarageAccess.CanSeeContacts(ctx.User);
        // Rows are projected into a list before the commit, so no board data is read after the
        // transaction ends.
        var rows = board.Rows.Select(r => ToRegisterRow(r, canSee, ctx.CanSeeInsurance, contacts)).ToList();
        await ctx.Tx.CommitAsync(ct);
        // payerReport: true and the board's foreign-document count feed the notes attached to the
        // envelope.
        return Results.Ok(ctx.Envelope(rows, board.Truncated, ctx.Notes(board.ForeignDocumentCount, payerReport: true)));
    }

    // `contacts` gates the customer's PHONE. Names and estimates stay
    // visible; only the contact is closed.
    // `canSeeInsurance` gates the insurer and the claim / LPO numbers.
    private static JobRegisterRowDto ToRegisterRow(JobBoardRow r, bool canSee, bool canSeeInsurance, bool contacts)
        => new(r.JobId, "JC", r.DocNo, GarageReportScope.Day(r.Date), GarageReportScope.Day(r.ReceivedOn), Day(r.PromisedOn),
            r.StateCode, r.StateName, r.Stage,
            r.PartyId, r.PartyCode, r.PartyName, contacts ? r.PartyPhone : null,
            r.AssetId, r.Plate, r.VehicleText, r.Vin, r.AdvisorName,
            canSeeInsurance ? r.InsurerName : null,
            canSeeInsurance ? r.ClaimNo : null,
            canSeeInsurance ? r.LpoNo : null,
            r.Days, Day(r.CompletedOn), Day(r.InvoicedOn), Day(r.DeliveredOn), r.PendingLineCount,
            GarageReportsApi.Mask(r.Estimated, canSee),
            GarageReportsApi.Mask(r.Approved, canSee),
            GarageReportsApi.Mask(r.JobValue, canSee),
            GarageReportsApi.Mask(r.Invoiced, canSee),
            GarageReportsApi.Mask(r.Outstanding, canSee),
            GarageReportsApi.MaskWord(r.MoneyStatus, canSee));

    // ---- in garage -------------------------------------------------------
    // Every OPEN job resting in the garage, one row each with how long it
    // has been there and why. OPEN is the default; naming a status expands
    // it as its stages.

    public static Task<IResult> InGarageAsync(
        string? status, string? payer, string? branch, string? q, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => InGarageCoreAsync(new InGarageQuery(status, payer, branch, q, asOf),
            ent, db, scope, null, ct);

    /// <summary>
    /// Differs from the register in several ways: there is no date window, the status defaults to
    /// OPEN, party, advisor and waiting filters are fixed off, claim search is always on, and rows
    /// are sorted oldest first both in the board query and again by OldestFirst before projection.
    /// </summary>
    internal static async Task<IResult> InGarageCoreAsync(
        InGarageQuery query,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var (asOf, asBad) = GarageReportParams.AsOf(query.AsOf);
        if (asBad is not null) return asBad;

        // OPEN is the default here, where the register uses ALL.
        var (status, statusBad) = GarageReportParams.Status(query.Status, @default: "OPEN");
        if (statusBad is not null) return statusBad;
        var (payer, payerBad) = GarageReportParams.Payer(query.Payer);
        if (payerBad is not null) return payerBad;

        var (ctx, early) = await GarageReportsApi.OpenAsync("P", status, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return early!;

        await using var _ = ctx;

        var (statusIds, withHistory) = GarageReportParams.Expand(status);
        var board = await GarageJobBoard.LoadAsync(ctx.Conn, ctx.Tx, ctx.CompanyId,
            new JobBoardFilter(From: null, To: null, KeepOpen: false,
                StateCodes: statusIds, OpenOnly: withHistory, Payer: payer,
                Party: null, Advisor: null, Q: GarageReportParams.Q(query.Q), WaitingOnly: false,
                MaxRows: options?.MaxRows ?? 5000,
                OldestFirst: true,
                ClaimSearch: true),
            ctx.AllBranches, ctx.AllowedBranchIds, ctx.Scope, ct);

        var canSee = ctx.CanSeePrices;
        // Contacts are gated on the user, separately from the price flag, so a caller may see
        // phones without amounts or the other way round.
        var contacts = GarageAccess.CanSeeContacts(ctx.User);
        // Oldest first.
        var rows = GarageJobBoard.OldestFirst(board.Rows).Select(r => new InGarageRowDto(
                r.JobId, "JC", r.DocNo, r.AdvisorName, r.Plate, r.VehicleText,
                r.PartyName, contacts ? r.PartyPhone : null,
                r.StateCode, r.StateName, GarageReportScope.Day(r.ReceivedOn), r.Days,
                Day(r.PromisedOn), r.OverdueDays, r.Flag.Text, r.Flag.Note,
                GarageReportsApi.Mask(r.JobValue, canSee),
                GarageReportsApi.Mask(r.CustomerOutstanding, canSee)))
            .ToList();
        // The commit follows the projection, as in the register.
        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, board.Truncated, ctx.Notes(board.ForeignDocumentCount, payerReport: true)));
    }

    // ---- gate passes -----------------------------------------------------
    // The register of every release that actually went out the gate: one
    // row per RELEASE - who it went to, when, the odometer, the fuel and the
    // checklist, and whether it was an override and why.

    public static Task<IResult> GatePassesAsync(
        string? from, string? to, string? @override, string? branch, string? q, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => GatePassesCoreAsync(new GatePassQuery(from, to, @override, branch, q, asOf),
            ent, db, scope, null, ct);

    /// <summary>
    /// Reads releases with GatePassSql instead of the job board, so this method does the truncation
    /// itself. It uses the same default of the current month when no dates are given.
    /// </summary>
    internal static async Task<IResult> GatePassesCoreAsync(
        GatePassQuery query,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var (fromDay, fromBad) = GarageReportParams.Date(query.From, "from");
        if (fromBad is not null) return fromBad;
        var (toDay, toBad) = GarageReportParams.Date(query.To, "to");
        if (toBad is not null) return toBad;
        if (fromDay is { } fd && toDay is { } td
            && GarageReportParams.Range(fd, td) is { } rangeBad) return rangeBad;
        var (asOf, asBad) = GarageReportParams.AsOf(query.AsOf);
        if (asBad is not null) return asBad;

        // No status is passed, because releases are filtered by kind and override only.
        var (ctx, early) = await GarageReportsApi.OpenAsync("P", null, query.Branch, asOf, db, scope, options, ct);
        if (ctx is null) return early!;

        await using var _ = ctx;

        var hasRange = fromDay is not null || toDay is not null;
        var startDay = hasRange ? fromDay : ctx.Scope.FirstOfMonth;
        var endDay = hasRange ? toDay : ctx.Scope.Today;
        var qt = GarageReportParams.Q(query.Q);
        // Terms split the search text into the name pattern and phone-digit pattern the SQL
        // matches alongside the upper-cased document, gate pass, plate and secondary reference.
        var terms = qt is null ? null : GarageLookupApi.Terms.From(qt);
        var max = options?.MaxRows ?? 5000;

        // StartUtc is the start of the local from-day and EndUtc the end of the local to-day, and
        // the SQL compares released_at as inclusive start and exclusive end. The override filter
        // applies only to callers who can see prices. The query asks for one row over max, and the
        // SQL orders releases newest first.
        var rows = (await ctx.Conn.QueryAsync<GatePassRow>(new CommandDefinition(GatePassSql, new
            {
                CompanyId = ctx.CompanyId,
                AllBranches = ctx.AllBranches,
                AllowedBranchIds = ctx.AllowedBranchIds,
                StartUtc = startDay is { } d ? ctx.Scope.DayBoundsUtc(d).Start.UtcDateTime : (DateTime?)null,
                EndUtc = endDay is { } d2 ? ctx.Scope.DayBoundsUtc(d2).End.UtcDateTime : (DateTime?)null,
                OverrideOnly = GarageReportParams.Flag(query.Override) && ctx.CanSeePrices,
                Q = qt,
                QUpper = qt is null ? null : "%" + GarageAccess.LikeEscape(qt.ToUpperInvariant()) + "%",
                Name = terms?.Name,
                NsnLike = terms?.NsnLike,
                Limit = max + 1,
            }, ctx.Tx, cancellationToken: ct))).AsList();
        // Example: with max 5000 and 5001 rows back, truncated is true and the single extra row is
        // removed, so 5000 are returned.
        var truncated = rows.Count > max;
        if (truncated) rows.RemoveRange(max, rows.Count - max);

        var canSee = ctx.CanSeePrices;
        var contacts = GarageAccess.CanSeeContacts(ctx.User);
        // When the release's job has no live centre code, the code is derived from the job
        // document number. ReleasedAt is marked UTC before conversion so that the local day and
        // time come from a UTC instant.
        var outRows = rows.Select(r => new GatePassRowDto(
                r.ReleaseId, r.JobId,
                "JC",
                string.IsNullOrWhiteSpace(r.CentreCode)
                    ? ServiceOrders.JobCenterCodeFor(r.JobDocNo) : r.CentreCode,
                r.GatePassNo, ctx.Scope.LocalDay(new DateTimeOffset(DateTime.SpecifyKind(r.ReleasedAt, DateTimeKind.Utc))),
                ctx.Scope.LocalTime(new DateTimeOffset(DateTime.SpecifyKind(r.ReleasedAt, DateTimeKind.Utc))),
                r.Plate, GarageReportMath.VehicleText(r.Make, r.Model, r.Year),
                r.PartyName, r.ReleasedToName, contacts ? r.ReleasedToPhone : null, r.ReleasedBy,
                r.OdometerOut, GarageReportMath.FuelText(r.FuelLevel), ItemsReturned(r.Checklist),
                canSee ? r.IsOverride : null,
                canSee ? GarageReportMath.OverrideReasonText(r.OverrideCode, r.OverrideReason) : null,
                GarageReportsApi.Mask(r.OwedAtRelease, canSee), r.UnbilledLines))
            .ToList();
        await ctx.Tx.CommitAsync(ct);
        // Gate passes pass no foreign count and payerReport: false to the notes.
        return Results.Ok(ctx.Envelope(outRows, truncated,
            ctx.Notes(0, payerReport: false)));
    }

    // The recorded checklist, flattened to the words the printed gate pass
    // carried ("Spare wheel, Jack, Phone charger").
    private static string? ItemsReturned(string? checklistJson)
    {
        // Blank or missing checklists produce no text instead of an empty string.
        if (string.IsNullOrWhiteSpace(checklistJson)) return null;
        try
        {
            // Blank entries are dropped and the rest trimmed. Example: ["Spare wheel", " ", " Jack
            // "] becomes "Spare wheel, Jack". A JSON null deserializes to null and yields null.
            var items = JsonSerializer.Deserialize<List<string>>(checklistJson)
                ?.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).ToList();
            // A list with nothing left after filtering also yields null.
            return items is { Count: > 0 } ? string.Join(", ", items) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Passes null through, so optional dates such as promised, completed, invoiced and delivered
    /// stay null in the DTOs.
    /// </summary>
    private static string? Day(DateOnly? day) => day is { } d ? GarageReportScope.Day(d) : null;

    // ---- SQL -------------------------------------------------------------

    private static readonly string GatePassSql = $"""
SELECT r.id AS ReleaseId, r.garage_job_id AS JobId, jc.doc_no AS JobDocNo, cc.code AS CentreCode, r.gate_pass_no AS GatePassNo,
       r.released_at AS ReleasedAt, v.plate_display AS Plate, v.make AS Make, v.model AS Model, v.model_year::int AS Year,
       p.name AS PartyName, r.released_to_name AS ReleasedToName, r.released_to_phone AS ReleasedToPhone,
       COALESCE(NULLIF(ru.full_name, ''), ru.username) AS ReleasedBy,
       rd.reading_value AS OdometerOut, r.fuel_level AS FuelLevel, r.checklist::text AS Checklist,
       r.is_override AS IsOverride, r.override_reason_code AS OverrideCode, r.override_reason AS OverrideReason,
       r.outstanding_amount AS OwedAtRelease, r.unbilled_line_count AS UnbilledLines
FROM garage_release r
JOIN doc jc ON jc.id = r.garage_job_id AND jc.company_id = r.company_id AND NOT jc.is_deleted
LEFT JOIN garage_vehicle v ON v.id = r.garage_vehicle_id
LEFT JOIN party p ON p.id = jc.party_id
LEFT JOIN app_user ru ON ru.id = r.released_by
LEFT JOIN garage_vehicle_reading rd ON rd.id = r.reading_id AND {GarageSql.LiveReading("rd")}
LEFT JOIN LATERAL (SELECT c.code FROM job_center c
                   WHERE c.garage_job_id = jc.id AND c.company_id = jc.company_id
                   ORDER BY c.is_deleted, c.code LIMIT 1) cc ON true
WHERE r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted
  AND (@StartUtc::timestamptz IS NULL OR r.released_at >= @StartUtc::timestamptz)
  AND (@EndUtc::timestamptz IS NULL OR r.released_at < @EndUtc::timestamptz)
  AND (@AllBranches OR COALESCE(r.branch_id, jc.branch_id) = ANY(@AllowedBranchIds))
  AND (NOT @OverrideOnly OR r.is_override)
  AND (@Q::text IS NULL
       OR upper(COALESCE(r.gate_pass_no, '')) LIKE @QUpper ESCAPE '\'
       OR upper(jc.doc_no) LIKE @QUpper ESCAPE '\'
       OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper ESCAPE '\'
       OR upper(COALESCE(v.secondary_ref, '')) LIKE @QUpper ESCAPE '\'
       OR (@Name::text IS NOT NULL AND (lower(COALESCE(p.name, '')) LIKE @Name ESCAPE '\'
                                        OR lower(r.released_to_name) LIKE @Name ESCAPE '\'))
       OR (@NsnLike::text IS NOT NULL
           AND regexp_replace(COALESCE(r.released_to_phone, ''), '\D', '', 'g') LIKE @NsnLike))
ORDER BY r.released_at DESC, r.gate_pass_no DESC, r.id DESC
LIMIT @Limit
""";

    /// <summary>
    /// Dapper fills this row from GatePassSql by matching each column alias to a property name. It
    /// stays private because only the DTO leaves this class.
    /// </summary>
    private sealed class GatePassRow
    {
        public Guid ReleaseId { get; set; }
        public Guid JobId { get; set; }
        public string JobDocNo { get; set; } = "";
        /// <summary>
        /// Comes from the lateral lookup, which prefers a non-deleted centre and then the lowest
        /// code. It is null when the job has no centre.
        /// </summary>
        public string? CentreCode { get; set; }
        public string GatePassNo { get; set; } = "";
        /// <summary>
        /// Read as a DateTime from timestamptz and then treated as UTC when the DTO is built.
        /// </summary>
        public DateTime ReleasedAt { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        /// <summary>
        /// The SQL casts model_year to int so that it maps to this nullable int.
        /// </summary>
        public int? Year { get; set; }
        public string? PartyName { get; set; }
        public string ReleasedToName { get; set; } = "";
        public string? ReleasedToPhone { get; set; }
        /// <summary>
        /// The releasing user's full name, or the username when the full name is empty.
        /// </summary>
        public string? ReleasedBy { get; set; }
        /// <summary>
        /// Null when the release has no reading or the reading fails the LiveReading condition in
        /// the join.
        /// </summary>
        public decimal? OdometerOut { get; set; }
        public string? FuelLevel { get; set; }
        /// <summary>
        /// The checklist column is cast to text in SQL and parsed later by ItemsReturned.
        /// </summary>
        public string? Checklist { get; set; }
        /// <summary>
        /// Sent to the client only when the caller can see prices, and otherwise replaced with
        /// null.
        /// </summary>
        public bool IsOverride { get; set; }
        public string? OverrideCode { get; set; }
        public string? OverrideReason { get; set; }
        /// <summary>
        /// Non-nullable, so the SQL column must always have a value. It is masked by the price flag
        /// before output.
        /// </summary>
        public decimal OwedAtRelease { get; set; }
        public int UnbilledLines { get; set; }
    }
}
