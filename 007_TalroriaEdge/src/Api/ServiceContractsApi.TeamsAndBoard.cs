/*
 * Manages service crews and the field views built on them. Crew create and update write the
 * sc_team row and rebuild its membership inside one transaction, with SetMembersAsync doing the
 * membership diff. MyDayAsync finds the caller's linked employee and the active crews they lead or
 * belong to. It returns that day's visits for those crews plus older unresolved ones. BoardAsync
 * returns every visit of a day, grouped under each active crew with an Unassigned bucket, and
 * VisitAttachmentsAsync lists a visit's attachment metadata. Every query is scoped to the company
 * id taken from RequestScope.
 */
using System.Text.Json;
using Npgsql;
using Dapper;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// Service Contracts — the field team's day.
/// The backend enforces branch scope, team membership and monotone sequences; the field app
/// only ever tells the truth about arrivals and completions (honest data).
public static partial class ServiceContractsApi
{
    #region Crews

    // Teams are the unit the visit board assigns to. A false team — a visit credited to
    // whoever happens to be logged in — corrupts both payroll and the SLA report.
    public static async Task<IResult> CreateTeamAsync(ScTeamRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Each endpoint here starts the same way: a non-null result from Gate is returned as-is,
        // before any scope lookup or database work.
        if (Gate(ent) is { } pre) return pre;
        // A code or name that Blank maps to null counts as missing, so both fields are needed for
        // a new crew.
        if (Blank(req.Code) is null || Blank(req.Name) is null)
            return ApiErrors.Validation("The crew needs a code and a name.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The leader check runs on the plain connection before the transaction opens, so a
        // rejected leader never starts a write.
        if (!await OwnedAsync(conn, "employee", req.LeaderId, companyId, ct))
            return ApiErrors.Validation("The leader must be an employee of this company.");

        // The code is normalised before the duplicate check and the insert. For example, " ab-1 "
        // is stored as "AB-1", and since the check compares upper(code), an older mixed-case
        // "Ab-1" also collides.
        var code = req.Code!.Trim().ToUpperInvariant();
        // Only crews that are not soft-deleted count, so the code of a deleted crew can be used
        // again.
        var dup = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM sc_team WHERE company_id = @C AND upper(code) = @Code AND NOT is_deleted)",
            new { C = companyId, Code = code }, cancellationToken: ct));
        // The duplicate check is a separate query before the insert.
        if (dup) return ApiErrors.Conflict("DUPLICATE_CODE", $"Crew code {code} is already used.");

        // The team insert and its membership share this transaction. If SetMembersAsync throws,
        // the transaction is disposed without commit, which rolls it back, so no team row is left
        // behind.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var teamId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO sc_team (company_id, code, name, leader_id, updated_by) VALUES (@C, @Code, @Name, @L, @U) RETURNING id",
            new { C = companyId, Code = code, Name = req.Name!.Trim(), L = req.LeaderId, U = userId }, tx, cancellationToken: ct));
        // On create, null MemberIds becomes an empty list inside SetMembersAsync, so the crew
        // starts with no members.
        await SetMembersAsync(conn, tx, companyId, teamId, req.MemberIds, userId, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id = teamId });
    }

    /// <summary>
    /// Partial update: any field left null keeps its stored value through COALESCE. The crew code
    /// is never changed here.
    /// </summary>
    public static async Task<IResult> UpdateTeamAsync(Guid id, ScTeamRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } pre) return pre;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // This is the same leader rule as on create, checked before the transaction.
        if (!await OwnedAsync(conn, "employee", req.LeaderId, companyId, ct))
            return ApiErrors.Validation("The leader must be an employee of this company.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        // Name goes through Blank, so an empty or blank name keeps the current one instead of
        // overwriting it. IsActive null leaves the active flag as it is.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE sc_team SET name = COALESCE(@Name, name), leader_id = COALESCE(@L, leader_id), is_active = COALESCE(@Active, is_active), updated_by = @U
            WHERE id = @Id AND company_id = @C AND NOT is_deleted
            """,
            new { Id = id, C = companyId, Name = Blank(req.Name), L = req.LeaderId, Active = req.IsActive, U = userId }, tx, cancellationToken: ct));
        // Zero rows means the id is unknown, belongs to another company, or is soft-deleted.
        // Returning here skips the commit, and the disposed transaction rolls back.
        if (n == 0) return ApiErrors.NotFound("crew not found.");
        // Null MemberIds leaves membership untouched. An empty list is not null, so it goes to
        // SetMembersAsync and removes every member.
        if (req.MemberIds is not null)
            await SetMembersAsync(conn, tx, companyId, id, req.MemberIds, userId, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id });
    }

    /// Replaces the active membership list. Removed members are soft-deleted rather than
    /// deleted — last month's report still needs to know who was billable to that crew.
    /// The unique index is partial on NOT is_deleted, so re-adding a removed employee just
    /// inserts a fresh row.
    private static async Task SetMembersAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid teamId, List<Guid>? ids, Guid userId, CancellationToken ct)
    {
        // Duplicates in the request are dropped, so each employee is processed once, and null
        // becomes an empty array.
        var wanted = (ids ?? new()).Distinct().ToArray();
        // Active members not in the wanted list are soft-deleted first. In PostgreSQL, <> ALL of
        // an empty array is true, so an empty list retires everyone. Example: current members {A,
        // B} and wanted {B, C}: A is soft-deleted, B's insert hits the conflict and is skipped,
        // and C gets a new row.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_team_member SET is_deleted = true, updated_by = @U WHERE team_id = @T AND NOT is_deleted AND employee_id <> ALL(@Keep)",
            new { T = teamId, U = userId, Keep = wanted }, tx, cancellationToken: ct));
        // Each insert selects the employee from this company, skipping soft-deleted ones. An id
        // that matches no such employee inserts nothing and raises no error. ON CONFLICT names the
        // partial index predicate so that only an existing active membership stops the insert.
        foreach (var memberId in wanted)
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO sc_team_member (company_id, team_id, employee_id, updated_by)
                SELECT @C, @T, e.id, @U FROM employee e WHERE e.id = @E AND e.company_id = @C AND NOT e.is_deleted
                ON CONFLICT (team_id, employee_id) WHERE NOT is_deleted DO NOTHING
                """,
                new { C = companyId, T = teamId, E = memberId, U = userId }, tx, cancellationToken: ct));
    }

    #endregion

    #region Field team's day

    // Who is calling, and which crews are theirs? We look up the employee linked to their
    // user account.
    public static async Task<IResult> MyDayAsync(string? date, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The gate runs before the date is parsed or the caller is looked up.
        if (Gate(ent) is { } pre) return pre;
        // Today is the default. A non-blank date string replaces it through TryDate's out
        // parameter, and a string TryDate rejects returns a validation error.
        var day = Today();
        if (Blank(date) is { } ds && !TryDate(ds, out day)) return ApiErrors.Validation("date must be yyyy-MM-dd.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The caller is matched to an employee through app_user_id. If several employees are
        // linked to the same user, LIMIT 1 picks one of them.
        var emp = await RowAsync(conn,
            "SELECT id, code, name FROM employee WHERE company_id = @C AND app_user_id = @U AND NOT is_deleted LIMIT 1",
            new { C = companyId, U = userId }, ct);
        // An unlinked login gets a 200 with empty lists and an explanatory note rather than an
        // error, so the app can show the note.
        if (emp is null)
            return Results.Ok(new
            {
                date = Iso(day), employee = (object?)null, teams = new List<object>(),
                visits = new List<object>(), overdue = new List<object>(),
                note = "Your login is not linked to an employee. Link it in the employee master to see your crew's visits.",
            });

        // A crew qualifies when the caller leads it or is an active member of it. For a leader,
        // the left join yields one row per member, and DISTINCT collapses these to one row per
        // crew. Inactive and deleted crews are left out.
        var teams = await RowsAsync(conn,
            """
            SELECT DISTINCT t.id, t.code, t.name FROM sc_team t
            LEFT JOIN sc_team_member m ON m.team_id = t.id AND NOT m.is_deleted
            WHERE t.company_id = @C AND NOT t.is_deleted AND t.is_active AND (t.leader_id = @E OR m.employee_id = @E)
            ORDER BY t.name
            """,
            new { C = companyId, E = emp["id"] }, ct);
        // These crew ids are bound as the array for v.team_id = ANY(@T) in both visit queries
        // below.
        var ids = teams.Select(t => (Guid)t["id"]!).ToArray();
        // The branch list becomes an extra filter on the contract's branch, added to both visit
        // queries through the interpolated inBranches fragment.
        var branches = await ReadBranchesAsync(scope, ct);
        // Visit branch is the contract's. Site-credit coverage (branch-less visits on a branched
        // contract) is tracked.
        var inBranches = BranchIn(branches, "c.branch_id");

        // With no crews, the query is skipped and the list is empty. Otherwise it returns only
        // visits on the chosen day in the four listed statuses, with timed visits first, then
        // untimed ones, each ordered by party name.
        var visits = ids.Length == 0 ? new List<Dictionary<string, object?>>() : await RowsAsync(conn,
            $"""
            SELECT v.id, v.contract_id, c.contract_no, v.party_id, p.code AS party_code, p.name AS party_name, p.phone AS party_phone,
                   v.site_id, st.name AS site_name, st.address AS site_address, st.area AS site_area, st.contact_person AS site_contact, st.contact_phone AS site_phone, st.access_notes AS site_access,
                   v.service_id, s.description AS service_description, i.name AS item_name, v.visit_no,
                   v.scheduled_date::text AS scheduled_date, to_char(v.scheduled_time, 'HH24:MI') AS scheduled_time, v.duration_minutes,
                   v.team_id, t.name AS team_name, v.origin, v.status, v.reason_code,
                   COALESCE(rl.name, CASE v.reason_code WHEN 'SKIPPED' THEN 'Skipped' WHEN 'HOLD' THEN 'Contract on hold' ELSE v.reason_code END) AS reason_name, v.reason_note, v.rescheduled_from_id, v.rescheduled_to_id,
                   v.check_in_at, v.check_out_at, v.completed_at, v.checklist::text AS checklist, v.remarks, v.customer_signed_by, v.customer_rating, v.billing_id,
                   (v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @Today::date) AS is_overdue
            FROM sc_visit v
            JOIN sc_contract c ON c.id = v.contract_id
            JOIN party p ON p.id = v.party_id
            JOIN sc_contract_service s ON s.id = v.service_id
            JOIN item i ON i.id = s.item_id
            LEFT JOIN sc_site st ON st.id = v.site_id
            LEFT JOIN sc_team t ON t.id = v.team_id
            LEFT JOIN sc_lookup rl ON rl.company_id = v.company_id AND rl.kind = 'MISS_REASON' AND upper(rl.code) = v.reason_code AND NOT rl.is_deleted
            WHERE v.company_id = @C AND NOT v.is_deleted AND v.team_id = ANY(@T) AND v.scheduled_date = @D AND v.status IN ('PLANNED','IN_PROGRESS','DONE','MISSED'){inBranches}
            ORDER BY v.scheduled_time NULLS LAST, p.name
            """,
            new { C = companyId, T = ids, D = day }, ct);

        // Older visits never actioned — still the team's problem until resolved.
        var overdue = ids.Length == 0 ? new List<Dictionary<string, object?>>() : await RowsAsync(conn,
            $"""
            SELECT v.id, v.contract_id, c.contract_no, v.party_id, p.code AS party_code, p.name AS party_name, p.phone AS party_phone,
                   v.site_id, st.name AS site_name, st.address AS site_address, st.area AS site_area, st.contact_person AS site_contact, st.contact_phone AS site_phone, st.access_notes AS site_access,
                   v.service_id, s.description AS service_description, i.name AS item_name, v.visit_no,
                   v.scheduled_date::text AS scheduled_date, to_char(v.scheduled_time, 'HH24:MI') AS scheduled_time, v.duration_minutes,
                   v.team_id, t.name AS team_name, v.origin, v.status, v.reason_code,
                   COALESCE(rl.name, CASE v.reason_code WHEN 'SKIPPED' THEN 'Skipped' WHEN 'HOLD' THEN 'Contract on hold' ELSE v.reason_code END) AS reason_name, v.reason_note, v.rescheduled_from_id, v.rescheduled_to_id,
                   v.check_in_at, v.check_out_at, v.completed_at, v.checklist::text AS checklist, v.remarks, v.customer_signed_by, v.customer_rating, v.billing_id,
                   (v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @Today::date) AS is_overdue
            FROM sc_visit v
            JOIN sc_contract c ON c.id = v.contract_id
            JOIN party p ON p.id = v.party_id
            JOIN sc_contract_service s ON s.id = v.service_id
            JOIN item i ON i.id = s.item_id
            LEFT JOIN sc_site st ON st.id = v.site_id
            LEFT JOIN sc_team t ON t.id = v.team_id
            LEFT JOIN sc_lookup rl ON rl.company_id = v.company_id AND rl.kind = 'MISS_REASON' AND upper(rl.code) = v.reason_code AND NOT rl.is_deleted
            WHERE v.company_id = @C AND NOT v.is_deleted AND v.team_id = ANY(@T) AND v.scheduled_date < @D AND v.scheduled_date >= @D - 30 AND v.status IN ('PLANNED','IN_PROGRESS'){inBranches}
            ORDER BY v.scheduled_date, v.scheduled_time NULLS LAST LIMIT 100
            """,
            new { C = companyId, T = ids, D = day }, ct);

        // ParseVisit's return value is unused, so it works on each row in place before the rows
        // are serialised.
        foreach (var x in visits.Concat(overdue)) ParseVisit(x);
        // The status counts cover only the chosen day's visits. The overdue count is the length of
        // the overdue list, which the query caps at 100 rows from the 30 days before the chosen
        // day.
        return Results.Ok(new
        {
            date = Iso(day), employee = emp, teams, visits, overdue,
            summary = new
            {
                planned = visits.Count(v => (string)v["status"]! == "PLANNED"),
                inProgress = visits.Count(v => (string)v["status"]! == "IN_PROGRESS"),
                done = visits.Count(v => (string)v["status"]! == "DONE"),
                missed = visits.Count(v => (string)v["status"]! == "MISSED"),
                overdue = overdue.Count,
            },
        });
    }

    // Dispatcher's live board: today's visits grouped by crew, plus a pool for unassigned.
    public static async Task<IResult> BoardAsync(string? date, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Unlike MyDayAsync, the board is not limited to the caller's crews: it reads every visit
        // of the company for the day.
        if (Gate(ent) is { } pre) return pre;
        var day = Today();
        if (Blank(date) is { } ds && !TryDate(ds, out day)) return ApiErrors.Validation("date must be yyyy-MM-dd.");
        var companyId = await scope.CompanyIdAsync(ct);
        // The branch scope is read before the connection opens and is applied inline through
        // BranchIn on the contract's branch.
        var branches = await ReadBranchesAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Rows come back ordered by crew name, with unassigned visits last, then by time and party
        // name. Each group below therefore keeps that order.
        var visits = await RowsAsync(conn,
            $"""
            SELECT v.id, v.contract_id, c.contract_no, v.party_id, p.code AS party_code, p.name AS party_name, p.phone AS party_phone,
                   v.site_id, st.name AS site_name, st.address AS site_address, st.area AS site_area, st.contact_person AS site_contact, st.contact_phone AS site_phone, st.access_notes AS site_access,
                   v.service_id, s.description AS service_description, i.name AS item_name, v.visit_no,
                   v.scheduled_date::text AS scheduled_date, to_char(v.scheduled_time, 'HH24:MI') AS scheduled_time, v.duration_minutes,
                   v.team_id, t.name AS team_name, v.origin, v.status, v.reason_code,
                   COALESCE(rl.name, CASE v.reason_code WHEN 'SKIPPED' THEN 'Skipped' WHEN 'HOLD' THEN 'Contract on hold' ELSE v.reason_code END) AS reason_name, v.reason_note, v.rescheduled_from_id, v.rescheduled_to_id,
                   v.check_in_at, v.check_out_at, v.completed_at, v.checklist::text AS checklist, v.remarks, v.customer_signed_by, v.customer_rating, v.billing_id,
                   (v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @Today::date) AS is_overdue
            FROM sc_visit v
            JOIN sc_contract c ON c.id = v.contract_id
            JOIN party p ON p.id = v.party_id
            JOIN sc_contract_service s ON s.id = v.service_id
            JOIN item i ON i.id = s.item_id
            LEFT JOIN sc_site st ON st.id = v.site_id
            LEFT JOIN sc_team t ON t.id = v.team_id
            LEFT JOIN sc_lookup rl ON rl.company_id = v.company_id AND rl.kind = 'MISS_REASON' AND upper(rl.code) = v.reason_code AND NOT rl.is_deleted
            WHERE v.company_id = @C AND NOT v.is_deleted AND v.scheduled_date = @D AND v.status IN ('PLANNED','IN_PROGRESS','DONE','MISSED'){BranchIn(branches, "c.branch_id")}
            ORDER BY t.name NULLS LAST, v.scheduled_time NULLS LAST, p.name
            """,
            new { C = companyId, D = day }, ct);

        // Rows are shaped in place by ParseVisit before they are grouped, and the grouping reads
        // the "teamId" key from each row.
        foreach (var v in visits) ParseVisit(v);

        // Only active, non-deleted crews get a column on the board. Every such crew appears even
        // when it has no visits that day.
        var teams = await RowsAsync(conn,
            "SELECT id, code, name FROM sc_team WHERE company_id = @C AND NOT is_deleted AND is_active ORDER BY name",
            new { C = companyId }, ct);

        // An extra entry with a null id and the name Unassigned is appended, and it collects rows
        // whose teamId equals null. The Where keeps every real crew but drops Unassigned when it
        // is empty. A visit whose crew is not among the active crews matches no entry.
        var board = teams.Select(t => ((Guid?)t["id"], (string)t["name"]!))
            .Append((null, "Unassigned"))
            .Select(t => (teamId: t.Item1, name: t.Item2, visits: visits.Where(v => Equals(v["teamId"], t.Item1)).ToList()))
            .Where(r => r.teamId.HasValue || r.visits.Count > 0)
            .Select(r => new
            {
                teamId = r.teamId, name = r.name,
                planned = r.visits.Count(v => (string)v["status"]! == "PLANNED"),
                inProgress = r.visits.Count(v => (string)v["status"]! == "IN_PROGRESS"),
                done = r.visits.Count(v => (string)v["status"]! == "DONE"),
                missed = r.visits.Count(v => (string)v["status"]! == "MISSED"),
                visits = r.visits,
            })
            .ToList();

        // total counts every visit read, so it can be larger than the sum of the grouped visits
        // when some visit's crew has no board entry.
        return Results.Ok(new { date = Iso(day), teams = board, total = visits.Count });
    }

    #endregion

    #region Findings & photos

    // Findings first — the smallest useful shape. The same table serves contracts and service requests:
    // one owner kind, one storage policy, one place a photo lives. Listing is metadata only.

    private static Task<List<Dictionary<string, object?>>> ListAttachmentsAsync(NpgsqlConnection conn, Guid companyId, string ownerKind, Guid ownerId, CancellationToken ct) =>
        RowsAsync(conn,
            """
            SELECT a.id, a.kind, a.file_name, a.mime, a.size_bytes, a.caption, a.uploaded_at, u.full_name AS uploaded_by_name
            FROM sc_attachment a LEFT JOIN app_user u ON u.id = a.uploaded_by
            WHERE a.company_id = @C AND a.owner_kind = @K AND a.owner_id = @O AND NOT a.is_deleted ORDER BY a.uploaded_at
            """,
            new { C = companyId, K = ownerKind, O = ownerId }, ct);

    /// <summary>
    /// Only metadata is returned: the query selects no file content.
    /// </summary>
    public static async Task<IResult> VisitAttachmentsAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } pre) return pre;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The visit is loaded first, so an unknown or foreign visit id gives a 404 rather than an
        // empty list.
        if (await LoadVisitAsync(conn, companyId, id, null, ct) is null) return ApiErrors.NotFound("visit not found.");
        // Attachments are read with owner kind "VISIT" for this visit id and come back oldest
        // first by upload time, excluding soft-deleted ones.
        return Results.Ok(await ListAttachmentsAsync(conn, companyId, "VISIT", id, ct));
    }

    #endregion
}
