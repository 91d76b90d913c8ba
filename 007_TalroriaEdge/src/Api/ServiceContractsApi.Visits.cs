/*
 * Runs the service-visit routes: editing, starting and cancelling a planned visit, and printing a
 * service report, a contract or a visit log as a PDF. It also holds helpers for completion rules,
 * crew freezing and follow-on visits. Each handler checks the entitlement gate, takes the company
 * and user from RequestScope and loads the visit first. It then writes with a WHERE status =
 * 'PLANNED' guard, so a visit changed in between updates zero rows and gets a VISIT_LOCKED
 * conflict. A write that also notifies runs in one transaction with that notification. The branch
 * filter runs ahead of handlers on contract and visit routes.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

// Route handlers and shared methods of the visits and the prints that the route map (ServiceContractsApi.Endpoints.cs)
// and the partial files name but no file declared, written from their callers.
public static partial class ServiceContractsApi
{
    /// <summary>The right an office user needs to record a visit's own start and finish times (change visits).</summary>
    private const string RecordTimesPermission = "svc.amend";

    /// <summary>Default WhatsApp texts ({customer} {service} {site} {date} {time} {crew} are filled by Fill).</summary>
    private const string DefaultReminderText =
        "Dear {customer}, this is a reminder of your {service} visit at {site} on {date}{time}.";
    private const string DefaultCompletionText =
        "Dear {customer}, the {service} visit at {site} on {date} was completed. Thank you.";

    /// <summary>Test hook: called with the visit id before a service report is rendered for sharing.</summary>
    internal static Action<Guid>? ShareRenderHookForTests;

    /// <summary>The crew names of a visit (v): its frozen crew, else whoever completed it, else its team (leader first).</summary>
    internal const string CrewNamesSql = """
        COALESCE(
          (SELECT string_agg(e.name, ', ' ORDER BY vc.is_leader DESC, e.name) FROM sc_visit_crew vc JOIN employee e ON e.id = vc.employee_id
           WHERE vc.visit_id = v.id AND NOT vc.is_deleted),
          CASE WHEN v.status = 'DONE' THEN (SELECT e.name FROM employee e WHERE e.app_user_id = v.completed_by AND e.company_id = v.company_id AND NOT e.is_deleted LIMIT 1) END,
          (SELECT string_agg(x.name, ', ' ORDER BY x.lead DESC, x.name) FROM (
             SELECT e.name, true AS lead FROM sc_team t JOIN employee e ON e.id = t.leader_id WHERE t.id = v.team_id
             UNION
             SELECT e.name, false FROM sc_team_member m JOIN employee e ON e.id = m.employee_id WHERE m.team_id = v.team_id AND NOT m.is_deleted
               AND m.employee_id IS DISTINCT FROM (SELECT leader_id FROM sc_team WHERE id = v.team_id)) x),
          '')
        """;

    /// <summary>
    /// Hands the same arguments to ScUpdateAsync, which takes the scope before the data source.
    /// </summary>
    private static Task<IResult> UpdateContractCoreAsync(Guid id, ScContractRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        ScUpdateAsync(id, req, ent, scope, db, ct);

    /// <summary>
    /// Reorders the arguments for ResolveContractValuesAsync, which takes the request first and the
    /// connection third, and returns its tuple unchanged.
    /// </summary>
    private static Task<(ContractValues? Values, IResult? Error)> ValidateContractAsync(NpgsqlConnection conn, Guid companyId,
        ScContractRequest req, ContractValues? existing, CancellationToken ct) =>
        ResolveContractValuesAsync(req, existing, conn, companyId, ct);

    /// <summary>
    /// Forwards to ResolveOfficeTimesAsync, which takes the cancellation token before the visit and
    /// the connection.
    /// </summary>
    private static Task<(DateTimeOffset? CheckIn, DateTimeOffset? CheckOut, IResult? Error)> RecordedTimesAsync(NpgsqlConnection conn,
        ScCompleteRequest req, VisitHead visit, RequestScope scope, CancellationToken ct) =>
        ResolveOfficeTimesAsync(req, scope, ct, visit, conn);

    /// <summary>
    /// Forwards to RenderVisitReportAsync with the same arguments and returns its path-and-note
    /// tuple as it is.
    /// </summary>
    private static Task<(string? Pdf, string? Note)> WriteServiceReportForShareAsync(NpgsqlConnection conn, Guid companyId, Guid visitId, CancellationToken ct) =>
        RenderVisitReportAsync(conn, companyId, visitId, ct);

    /// <summary>A file name for a shared service report, safe on every file system.</summary>
    private static string ShareFileName(string? docNo) => SafePdfName("Service report " + (Blank(docNo) ?? "visit"));

    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars reports for the running platform
    /// with '-', then appends ".pdf". For example, "Service report A/7" becomes "Service report
    /// A-7.pdf", because '/' is in that list.
    /// </summary>
    private static string SafePdfName(string name)
    {
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '-');
        return name + ".pdf";
    }

    /// <summary>What keeps a visit from being completed under the company's rules (every checklist item done, a photo,
    /// the customer's signature, a position), or null.</summary>
    private static async Task<string?> CompletionProblemAsync(NpgsqlConnection conn, Guid companyId, Guid visitId, ScCompleteRequest req, CancellationToken ct)
    {
        // The company settings decide which of the four rules apply. They are tested in a fixed
        // order (checklist, signature, photo, position), and only the first failing rule's message
        // is returned.
        var s = await LoadSettingsAsync(conn, companyId, ct);
        // A request without a checklist keeps the visit's stored one, so that is the list checked.
        if (s.RequireAllChecklist && (req.Checklist is { } items ? items.Any(c => Blank(c.Text) is not null && c.Done != true)
                : await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM sc_visit v, jsonb_array_elements(v.checklist) c WHERE v.id = @Id AND btrim(COALESCE(c->>'text', '')) <> '' AND c->>'done' IS DISTINCT FROM 'true')",
                    new { Id = visitId }, cancellationToken: ct))))
            return "Every checklist item must be done before the visit is completed.";
        // A name that Blank turns into null counts as no signature. The name must come in this
        // request; nothing stored on the visit is consulted.
        if (s.RequireSignature && Blank(req.SignedBy) is null)
            return "The customer's name (signature) is needed to complete the visit.";
        // The photo must already be stored as a non-deleted VISIT attachment of this company with
        // an image/ MIME type. A photo sent in the completion request itself does not count.
        if (s.RequirePhoto && !await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM sc_attachment WHERE company_id = @C AND owner_kind = 'VISIT' AND owner_id = @Id AND NOT is_deleted AND mime LIKE 'image/%')",
                new { C = companyId, Id = visitId }, cancellationToken: ct)))
            return "Attach at least one photo before the visit is completed.";
        // A position in the request is enough. Without one, the check-in coordinates saved when
        // the visit was started also satisfy the rule. For example, a visit started with GPS can
        // be completed from a request carrying no position.
        if (s.RequireGps && (req.Latitude is null || req.Longitude is null) && !await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT check_in_lat IS NOT NULL AND check_in_lng IS NOT NULL FROM sc_visit WHERE id = @Id", new { Id = visitId }, cancellationToken: ct)))
            return "The position (GPS) is needed to complete the visit.";
        // Null tells the caller that every rule enabled for the company is met.
        return null;
    }

    /// <summary>Keeps who did a completed visit: the team's leader and members at this moment become the visit's crew (once).</summary>
    private static Task FreezeVisitCrewAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid visitId, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO sc_visit_crew (company_id, visit_id, employee_id, is_leader, updated_by)
            SELECT @C, v.id, x.employee_id, bool_or(x.lead), @U FROM sc_visit v
            CROSS JOIN LATERAL (
              SELECT t.leader_id AS employee_id, true AS lead FROM sc_team t WHERE t.id = v.team_id AND t.leader_id IS NOT NULL
              UNION ALL
              SELECT m.employee_id, false FROM sc_team_member m WHERE m.team_id = v.team_id AND NOT m.is_deleted) x
            WHERE v.id = @Id AND NOT EXISTS (SELECT 1 FROM sc_visit_crew vc WHERE vc.visit_id = v.id AND NOT vc.is_deleted)
            GROUP BY v.id, x.employee_id
            """, new { C = companyId, Id = visitId, U = userId }, tx, cancellationToken: ct));

    /// <summary>A new planned visit following <paramref name="visit"/> (a make-up or a move) on the same line; returns its id.</summary>
    private static async Task<Guid> InsertFollowOnVisitAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, VisitHead visit,
        DateOnly date, TimeOnly? time, Guid? teamId, string origin, Guid userId, CancellationToken ct)
    {
        // Takes a transaction-scoped advisory lock keyed on the contract id. Concurrent follow-on
        // inserts for the same contract therefore run one after another, and the max(visit_no) + 1
        // below cannot hand two visits the same number. The lock is released when the transaction
        // ends.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtext('sc_visit:' || @K::text))",
            new { K = visit.ContractId }, tx, cancellationToken: ct));
        // The new visit number is one past the contract's highest: visits 1 to 7 give 8, and none
        // gives 1. The checklist is rebuilt from the service line's checklist texts with every
        // item unticked, or '[]' when it has none. A null time falls back to the source visit's
        // time. Duration and the branch, party and site fields are copied from the source visit.
        return await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO sc_visit (company_id, branch_id, contract_id, service_id, party_id, site_id, visit_no, scheduled_date, scheduled_time, duration_minutes, team_id, origin, status, checklist, created_by, updated_by)
            SELECT @C, @B, @K, @S, @P, @Site, (SELECT COALESCE(max(visit_no), 0) + 1 FROM sc_visit WHERE contract_id = @K), @Date, @Time, @Dur, @Team, @Origin, 'PLANNED',
              (SELECT COALESCE(jsonb_agg(jsonb_build_object('text', t, 'done', false)), '[]'::jsonb) FROM jsonb_array_elements_text((SELECT checklist FROM sc_contract_service WHERE id = @S)) AS t),
              @U, @U
            RETURNING id
            """, new
        {
            C = companyId, B = visit.BranchId, K = visit.ContractId, S = visit.ServiceId, P = visit.PartyId, Site = visit.SiteId, Date = date,
            Time = time ?? visit.Time, Dur = visit.Duration, Team = teamId, Origin = origin, U = userId,
        }, tx, cancellationToken: ct));
    }

    /// <summary>Endpoint filter: a route on one contract or visit ({id}) answers not-found when that record's branch lies outside
    /// the caller's reach (read reach for GET, write reach otherwise).</summary>
    private static async ValueTask<object?> BranchGuardFilterAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        var path = http.Request.Path.Value ?? "";
        // Only paths containing "/visits/" or "/contracts/" are checked; any other route goes
        // straight to next.
        var table = path.Contains("/visits/", StringComparison.Ordinal) ? "sc_visit"
            : path.Contains("/contracts/", StringComparison.Ordinal) ? "sc_contract" : null;
        // Without an "id" route value that parses as a Guid, no check is made and the handler
        // runs.
        if (table is not null && http.Request.RouteValues.TryGetValue("id", out var raw) && Guid.TryParse(raw?.ToString(), out var id))
        {
            var ct = http.RequestAborted;
            var scope = http.RequestServices.GetRequiredService<RequestScope>();
            // GET uses the read reach, and every other method uses the write reach. A null reach
            // skips the branch lookup entirely.
            var reach = HttpMethods.IsGet(http.Request.Method) ? await ReadBranchesAsync(scope, ct) : await WriteBranchesAsync(scope, ct);
            if (reach is not null)
            {
                await using var conn = await http.RequestServices.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync(ct);
                // The table name is one of the two fixed literals chosen above, never text from
                // the request. The company filter makes another company's record yield no branch.
                var branch = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    $"SELECT branch_id FROM {table} WHERE id = @Id AND company_id = @C",
                    new { Id = id, C = await scope.CompanyIdAsync(ct) }, cancellationToken: ct));
                // A record outside the caller's reach gets the same not-found answer as a missing
                // one, so its existence is not disclosed.
                if (!Inside(reach, branch))
                    return ApiErrors.NotFound(table == "sc_visit" ? "visit not found." : "contract not found.");
            }
        }
        // Reached when the route is not checked, the reach is null, or the branch lies inside the
        // reach.
        return await next(ctx);
    }

    /// <summary>PUT visits/{id}: moves or edits a planned visit (date inside the term, time, duration, crew, remarks).</summary>
    public static async Task<IResult> UpdateVisitAsync(Guid id, ScVisitRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;
        DateOnly? date = null;
        // An empty or blank date leaves date null, which the COALESCE in the update reads as "keep
        // the stored date".
        if (Blank(req.Date) is { } ds)
        {
            if (!TryDate(ds, out var d)) return ApiErrors.Validation("date must be yyyy-MM-dd.");
            date = d;
        }
        TimeOnly? time = null;
        if (Blank(req.Time) is { } ts)
        {
            if (!TryTime(ts, out var t)) return ApiErrors.Validation("time must be HH:mm.");
            time = t;
        }
        // DurationProblem hands back a message for an unacceptable duration and null otherwise.
        if (DurationProblem(req.DurationMinutes) is { } dur) return ApiErrors.Validation(dur);
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var visit = await LoadVisitAsync(conn, companyId, id, null, ct);
        if (visit is null) return ApiErrors.NotFound("visit not found.");
        // The load is unlocked, so the status is checked again by the update's WHERE clause.
        if (visit.Status != "PLANNED") return ApiErrors.Conflict("VISIT_LOCKED", $"The visit is {visit.Status}; only a planned visit can be changed.");
        if (ContractAllowsPlanning(visit) is { } blocked) return blocked;
        // Both ends of the term are inclusive: a date equal to ContractStart or ContractEnd is
        // accepted. A request without a date skips this check.
        if (date is { } nd && (nd < visit.ContractStart || nd > visit.ContractEnd))
            return ApiErrors.Validation($"The date is outside the contract term ({Dmy(visit.ContractStart)} to {Dmy(visit.ContractEnd)}).");
        // Only a false answer rejects; any other result, null included, lets the update go on.
        if (await OwnedAsync(conn, "sc_team", req.TeamId, companyId, ct) is false)
            return ApiErrors.Validation("That crew does not belong to this company.");
        // The transaction covers the update and the notification, so neither is kept without the
        // other.
        await using var tx = await conn.BeginTransactionAsync(ct);
        int n;
        try
        {
            // Each field uses COALESCE, so a null field keeps the stored value; this request
            // cannot clear the time, team or remarks.
            n = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE sc_visit SET scheduled_date = COALESCE(@Date, scheduled_date), scheduled_time = COALESCE(@Time, scheduled_time),
                  duration_minutes = COALESCE(@Dur, duration_minutes), team_id = COALESCE(@Team, team_id), remarks = COALESCE(@Remarks, remarks), updated_by = @U
                WHERE id = @Id AND status = 'PLANNED'
                """, new { Id = id, Date = date, Time = time, Dur = req.DurationMinutes, Team = req.TeamId, Remarks = Blank(req.Remarks), U = userId },
                tx, cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A unique-constraint violation from the update is answered as a duplicate date on the
            // line. Leaving here disposes the transaction without committing it.
            return ApiErrors.Conflict("VISIT_EXISTS", "This service line already has a visit on that date.");
        }
        // Zero rows means the visit left PLANNED between the load and the update.
        if (n == 0) return ApiErrors.Conflict("VISIT_LOCKED", "The visit changed meanwhile; open it again.");
        // The visit's previous team is passed only when the request names a different team.
        // Sending the same team, or no team, passes null.
        await NotifyVisitAsync(conn, tx, companyId, id, "Visit changed", req.TeamId is { } nt && nt != visit.TeamId ? visit.TeamId : null, ct);
        // The commit comes after the notification, so the change and its notice are stored
        // together.
        await tx.CommitAsync(ct);
        return Results.Ok(new { id });
    }

    /// <summary>POST visits/{id}/start: the crew checks in (time and position); the visit is in progress.</summary>
    public static async Task<IResult> StartVisitAsync(Guid id, ScStartRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var visit = await LoadVisitAsync(conn, companyId, id, null, ct);
        if (visit is null) return ApiErrors.NotFound("visit not found.");
        if (visit.Status != "PLANNED") return ApiErrors.Conflict("VISIT_LOCKED", $"The visit is {visit.Status}; only a planned visit can be started.");
        // ContractAllowsRecording returns a blocking result, or null when the contract allows
        // recording.
        if (ContractAllowsRecording(visit) is { } noRecording) return noRecording;
        // A visit dated today or earlier can be started; one dated after Today() cannot.
        if (visit.Date > Today()) return ApiErrors.Validation("This visit is scheduled for a later day; it cannot be started before then.");
        // When GPS is required, both coordinates must be present. A missing body counts as no
        // position, because req?.Latitude is then null and the check stops there.
        if ((await LoadSettingsAsync(conn, companyId, ct)).RequireGps && (req?.Latitude is null || req.Longitude is null))
            return ApiErrors.Validation("The position (GPS) is needed to start the visit.");
        // The check-in time is the database's now(), not a client value. The coordinates may be
        // null when GPS is not required. No transaction is needed for this single guarded
        // statement.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_visit SET status = 'IN_PROGRESS', check_in_at = now(), check_in_lat = @Lat, check_in_lng = @Lng, updated_by = @U WHERE id = @Id AND status = 'PLANNED'",
            new { Id = id, Lat = req?.Latitude, Lng = req?.Longitude, U = userId }, cancellationToken: ct));
        if (n == 0) return ApiErrors.Conflict("VISIT_LOCKED", "The visit changed meanwhile; open it again.");
        return Results.Ok(new { id, status = "IN_PROGRESS" });
    }

    /// <summary>POST visits/{id}/cancel: a planned visit is skipped (regeneration will not bring a skipped pattern date back).</summary>
    public static async Task<IResult> CancelVisitAsync(Guid id, ScCancelVisitRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var visit = await LoadVisitAsync(conn, companyId, id, null, ct);
        if (visit is null) return ApiErrors.NotFound("visit not found.");
        if (visit.Status != "PLANNED") return ApiErrors.Conflict("VISIT_LOCKED", $"The visit is {visit.Status}; only a planned visit can be cancelled.");
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The status becomes CANCELLED with reason code SKIPPED, and a blank note is stored as
        // null.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_visit SET status = 'CANCELLED', reason_code = 'SKIPPED', reason_note = @N, updated_by = @U WHERE id = @Id AND status = 'PLANNED'",
            new { Id = id, N = Blank(req?.Note), U = userId }, tx, cancellationToken: ct));
        // Returning before the commit disposes the transaction, so nothing is kept.
        if (n == 0) return ApiErrors.Conflict("VISIT_LOCKED", "The visit changed meanwhile; open it again.");
        // The change notice is sent inside the same transaction as the cancellation.
        await NotifyVisitAsync(conn, tx, companyId, id, "Visit cancelled", null, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = "CANCELLED" });
    }

    /// <summary>GET visits/{id}/report/pdf: the visit's service report.</summary>
    public static async Task<IResult> VisitReportPdfAsync(Guid id, string? format, string? lang, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null payload, meaning no such visit for this company, becomes a not-found answer.
        // "SVR" selects the service report layout and the file-name prefix.
        var data = await ServiceContractPayload.ServiceReportAsync(conn, companyId, id, await PrintedByAsync(scope, ct), ct);
        return data is null ? ApiErrors.NotFound("visit not found.") : await PdfFileAsync(conn, companyId, "SVR", data, format, lang, ct);
    }

    /// <summary>GET contracts/{id}/pdf: a copy of the contract.</summary>
    public static async Task<IResult> ContractPdfAsync(Guid id, string? format, string? lang, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // "SVC" selects the contract layout, and a null payload is answered as not-found.
        var data = await ServiceContractPayload.ContractAsync(conn, companyId, id, await PrintedByAsync(scope, ct), ct);
        return data is null ? ApiErrors.NotFound("contract not found.") : await PdfFileAsync(conn, companyId, "SVC", data, format, lang, ct);
    }

    /// <summary>GET contracts/{id}/visit-log/pdf: the contract's visits from..to (the whole term when not given).</summary>
    public static async Task<IResult> VisitLogPdfAsync(Guid id, string? from, string? to, string? format, string? lang, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The term is read only for a non-deleted contract of this company, and it supplies the
        // default range.
        var term = await conn.QuerySingleOrDefaultAsync<(DateTime Start, DateTime End)?>(new CommandDefinition(
            "SELECT start_date, end_date FROM sc_contract WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
        if (term is null) return ApiErrors.NotFound("contract not found.");
        var f = DateOnly.FromDateTime(term.Value.Start);
        var t = DateOnly.FromDateTime(term.Value.End);
        // TryDate overwrites the default only when a value is given. For example, with from set
        // and to omitted, the range ends at the contract's end date.
        if (Blank(from) is { } fs && !TryDate(fs, out f)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
        if (Blank(to) is { } tts && !TryDate(tts, out t)) return ApiErrors.Validation("to must be yyyy-MM-dd.");
        // A reversed range is refused; from equal to to is a valid one-day range.
        if (t < f) return ApiErrors.Validation("to cannot be before from.");
        var data = await ServiceContractPayload.VisitLogAsync(conn, companyId, id, f, t, await PrintedByAsync(scope, ct), ct);
        // The payload can still be null after the term read succeeded; that case is also answered
        // as not-found.
        return data is null ? ApiErrors.NotFound("contract not found.") : await PdfFileAsync(conn, companyId, "SVL", data, format, lang, ct);
    }

    /// <summary>
    /// The printed-by name is the current user's username, or an empty string when there is no
    /// user.
    /// </summary>
    private static async Task<string> PrintedByAsync(RequestScope scope, CancellationToken ct) => (await scope.UserAsync(ct))?.Username ?? "";

    /// <summary>The print through the company's layout for the document type; without one, a plain page of the document's fields.</summary>
    private static async Task<IResult> PdfFileAsync(NpgsqlConnection conn, Guid companyId, string docType, TemplateData data, string? format, string? lang, CancellationToken ct)
    {
        // A null from RenderScPdfAsync (no layout rendered) falls back to the plain text page.
        var pdf = await RenderScPdfAsync(conn, companyId, docType, data, format, lang, ct) ?? PlainPagePdf(docType, data);
        // SVC and SVL get their own prefixes, and SVR or any other type gets "Service report ".
        // For example, SVC with doc number C-12 downloads as "Contract C-12.pdf".
        var what = docType switch { "SVC" => "Contract ", "SVL" => "Visit log ", _ => "Service report " };
        return Results.File(pdf, "application/pdf", SafePdfName(what + data.Resolve("doc.docNo")));
    }

    /// <summary>A plain page of the document's fields, for a document type with no print layout.</summary>
    private static byte[] PlainPagePdf(string docType, TemplateData data)
    {
        // The first line is the document type and number, such as "SVL V-3".
        var lines = new List<string> { docType + " " + data.Resolve("doc.docNo") };
        // Fields are listed only when Root holds "doc" as a non-generic IDictionary; otherwise the
        // page has just the first line.
        if (data.Root.TryGetValue("doc", out var doc) && doc is System.Collections.IDictionary fields)
            foreach (System.Collections.DictionaryEntry e in fields)
                if (e.Value is string or ValueType) lines.Add($"{e.Key}: {e.Value}");
        return SimplePdf.BuildTextPage(lines);
    }
}
