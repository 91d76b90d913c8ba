using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Api;

/// <summary>
/// Service contracts and AMCs: the settings, and the visit register — which is where a team records what it did in the field.
///
/// A VISIT is a line of the contract's work plan that falls on a date. "What did the engineers do today" is a query over visits, not a report
/// to build. How a visit came to be — generated from the schedule, or planned once, on its own — is kept as its origin, and the visit
/// stands on its own afterwards.
/// </summary>
public static partial class ServiceContractsApi
{
    /// <summary>
    /// Each listed person, with the branches they may read in (null = all). They're checked one at a time.
    /// </summary>
    internal static async Task<Dictionary<Guid, Guid[]?>> ReadBranchesOfAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, IEnumerable<Guid> userIds, CancellationToken ct)
    {
        var result = new Dictionary<Guid, Guid[]?>();
        // Duplicates are dropped so each person is resolved once; every distinct id gets an entry,
        // which WhoMaySeeAsync relies on when it indexes the result.
        foreach (var userId in userIds.Distinct())
        {
            // is this one an admin here (and so sees, writes and may hear of everything)
            var admin = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
                SELECT EXISTS (SELECT 1 FROM user_role ur JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                               WHERE ur.user_id = @U AND ur.company_id = @C AND NOT ur.is_deleted AND r.name = @Admin)
                """,
                new { U = userId, C = companyId, Admin = "Admin" }, tx, cancellationToken: ct));
            // An admin maps to null, meaning every branch, and skips the branch lookup and scope
            // resolution.
            if (admin) { result[userId] = null; continue; }

            var branches = (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT branch_id FROM user_branch WHERE user_id = @U AND NOT is_deleted",
                new { U = userId }, tx, cancellationToken: ct))).AsList();
            // otherwise, the branches they may read in
            var scope = await DataScopeResolver.ResolveAsync(conn, userId, isAdmin: false, branches, ct);
            result[userId] = scope.Read.Branches;
        }
        return result;
    }

    /// <summary>Whether this person reads and writes in every branch — an administrator, or one whose scope has no branch subset.</summary>
    internal static async Task<bool> AllBranchesUserAsync(NpgsqlConnection conn, Guid companyId, Guid userId, CancellationToken ct)
    {
        var admin = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM user_role ur JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                           WHERE ur.user_id = @U AND ur.company_id = @C AND NOT ur.is_deleted AND r.name = @Admin)
            """,
            new { U = userId, C = companyId, Admin = "Admin" }, cancellationToken: ct));
        if (admin) return true;
        var branches = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT branch_id FROM user_branch WHERE user_id = @U AND NOT is_deleted",
            new { U = userId }, cancellationToken: ct))).AsList();
        var scope = await DataScopeResolver.ResolveAsync(conn, userId, isAdmin: false, branches, ct);
        // Both read and write must be unrestricted; a person who reads everywhere but writes in a
        // subset is not an all-branches user.
        return scope.Read.Branches == null && scope.Write.Branches == null;
    }

    /// <summary>Narrows a recipient list to who it falls inside. A contract with no branch is for the whole company — the list as is.</summary>
    internal static async Task<List<Guid>> WhoMaySeeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        IEnumerable<Guid> users, Guid? contractBranch, CancellationToken ct)
    {
        var list = users.Distinct().ToList();
        // A contract with no branch is company-wide, and an empty list has nothing to narrow, so
        // neither costs a query.
        if (contractBranch is null || list.Count == 0) return list;
        var of = await ReadBranchesOfAsync(conn, tx, companyId, list, ct);
        // The lookup is keyed by the distinct ids, so every u in list is present.
        return list.Where(u => Inside(of[u], contractBranch)).ToList();
    }

    /// <summary>The company's service-contract settings, off the one settings record — or, if that record is missing or damaged, the defaults.</summary>
    internal static async Task<ScSettings> LoadSettingsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = SettingsKey }, tx, cancellationToken: ct));
        // The same positional defaults appear three times below: missing record, a null
        // deserialize result, and a JsonException. A change to one must be made to all three, or
        // the three fallbacks disagree.
        if (string.IsNullOrWhiteSpace(json)) return new ScSettings("AMC-", "YEAR", "MONTHLY", "ARREARS", "FIXED", "DRAFT", "SI", false, 7, null, "0,1,2,3,4,5,6", null, "IGNORE", false, 1, null, false, null, true, 30, false, false, false, false, 3072, 30, true, 7, true, true, true); // what any new record is seeded with
        try
        {
            var s = JsonSerializer.Deserialize<ScSettings>(json, Json);
            return s ?? new ScSettings("AMC-", "YEAR", "MONTHLY", "ARREARS", "FIXED", "DRAFT", "SI", false, 7, null, "0,1,2,3,4,5,6", null, "IGNORE", false, 1, null, false, null, true, 30, false, false, false, false, 3072, 30, true, 7, true, true, true);
        }
        catch (JsonException)
        {
            // A record that does not parse falls back to the defaults instead of failing the
            // request, so a damaged setting never blocks the settings page or billing.
            return new ScSettings("AMC-", "YEAR", "MONTHLY", "ARREARS", "FIXED", "DRAFT", "SI", false, 7, null, "0,1,2,3,4,5,6", null, "IGNORE", false, 1, null, false, null, true, 30, false, false, false, false, 3072, 30, true, 7, true, true, true);
        }
    }

    /// <summary>Whether this person may open the whole settings record: an administrator, or one who manages the settings or the invoicing.</summary>
    internal static async Task<bool> SeesAllSettingsAsync(IUserContextAccessor? users, CancellationToken ct)
    {
        // With no user context at all the whole record is shown; a context that yields no user is
        // treated the same way.
        if (users is null) return true;
        var user = await users.GetAsync(ct);
        return user is null || user.IsAdmin || user.Has("svc.settings") || user.Has("svc.bill");
    }

    // ------------------------------------------------------------- SETTINGS

    /// <summary>The settings. Someone who does not see the whole record gets only the fields the field work and the calendar need:
    /// the proof rules, the photo size, the working week and the holidays.</summary>
    public static async Task<IResult> GetSettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        IUserContextAccessor? users = null)
    {
        if (Gate(ent) is { } block) return block;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var s = await LoadSettingsAsync(conn, companyId, ct);
        var seesAll = await SeesAllSettingsAsync(users, ct);
        // The narrowed view is an anonymous object, so any field added to ScSettings stays out of
        // it until it is listed here too.
        if (!seesAll) return Results.Ok(new
        {
            RequireAllChecklist = s.RequireAllChecklist, RequirePhoto = s.RequirePhoto, RequireSignature = s.RequireSignature, RequireGps = s.RequireGps,
            s.MaxPhotoKb, s.WorkingWeekdays, Holidays = s.Holidays ?? new List<string>(), s.HolidayRule,
        });
        // a missing holiday list goes out as an empty one, never a null
        return Results.Ok(s with { Holidays = s.Holidays ?? new List<string>() });
    }

    // ------------------------------------------------------------- BILLING USERS

    /// <summary>
    /// Whether automatic billing is to run, and as whom. When it is on but the user it runs as cannot raise the invoices, the people
    /// who bill are told so, and the reason comes back in place of the user.
    /// </summary>
    internal static async Task<(Guid?, string?)> AutoBillingRefusalAsync(NpgsqlConnection conn, Guid companyId, DateOnly today, CancellationToken ct)
    {
        var s = await LoadSettingsAsync(conn, companyId, ct);
        if (!s.AutoBilling) return (null, null);

        string? reason;
        // Refusal reasons are checked in order: no user named, the named user no longer active
        // here, then whatever the billing-users query reports as the user's problem. Only when all
        // three are clear does the run go ahead as that user.
        if (s.AutoBillingUserId is not { } runAs)
        {
            reason = "No user is named to raise the invoices.";
        }
        else
        {
            var user = (await BillingUsersQueryAsync(conn, companyId, runAs, ct)).FirstOrDefault();
            reason = user is null ? "The user it runs as is no longer an active user of this company." : user.Problem;
            if (reason is null) return (runAs, null);
        }

        // The alert is sent outside any transaction. A database error while telling the billers is
        // swallowed so the caller still gets the reason; other exceptions still propagate.
        try
        {
            var billers = await UsersWithPermAsync(conn, null, companyId, "svc.bill", ct);
            await Notifier.NotifyAsync(conn, null, companyId, billers, KindAlert,
                "Automatic billing did not run (" + Dmy(today) + ")",
                reason + " Pick the user in Service Contracts > Settings, or raise the invoices from Invoices Due.",
                "/service/settings", null, ct);
        }
        catch (PostgresException)
        {
            // the alert is a courtesy; the refusal stands without it
        }
        // A refusal always returns a null user with a reason, and a run always returns a user with
        // a null reason; automatic billing switched off returns both null.
        return (null, reason);
    }

    /// <summary>
    /// The company's users, each with what, if anything, keeps them from raising the invoices — for picking the user automatic billing runs as.
    /// Only for those who see the whole settings record.
    /// </summary>
    public static async Task<IResult> BillingUsersAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        IUserContextAccessor? users = null)
    {
        if (Gate(ent) is { } block) return block;
        if (!await SeesAllSettingsAsync(users, ct)) return ApiErrors.Forbidden("Only the people who manage the service contract settings or invoicing see this list.");
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await BillingUsersQueryAsync(conn, companyId, null, ct);

        return Results.Ok(rows);
    }

    // ------------------------------------------------------------- CALENDAR

    /// <summary>The working week (every day when none is set), the holidays that parse as yyyy-MM-dd dates, and what to do when a visit falls on one.</summary>
    private static (int[] weekdays, HashSet<DateOnly> holidays, string holidayRule) CalendarOf(ScSettings s)
    {
        var holidays = new HashSet<DateOnly>();
        foreach (var day in s.Holidays ?? new List<string>())
        {
            // Entries that do not parse as yyyy-MM-dd are dropped silently, so a malformed holiday
            // just stops counting as one.
            if (DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                holidays.Add(date);
        }
        var weekdays = ServiceContractSchedule.ParseWeekdays(s.WorkingWeekdays);
        // An empty or unparsable working week is read as all seven days, 0 to 6, so scheduling
        // never has no day to land on.
        return (weekdays.Length == 0 ? new[] { 0, 1, 2, 3, 4, 5, 6 } : weekdays, holidays, s.HolidayRule);
    }

    /// <summary>A local date and time as the browser sends it, with or without the 'T' and the seconds.</summary>
    private static bool TryLocalDateTime(string? s, out DateTime value) =>
        DateTime.TryParseExact(s?.Trim(), new[] { "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    // ------------------------------------------------------------- VISITS

    /// <summary>The checklist column comes out as text; it goes back as a list, an empty one when it is missing or damaged.</summary>
    private static void ParseVisit(Dictionary<string, object?> r)
    {
        var checklist = r["checklist"] as string;
        if (string.IsNullOrWhiteSpace(checklist))
        {
            r["checklist"] = new List<object>();
            return;
        }
        try
        {
            // Each checklist entry is deserialized as a dictionary, so entries keep whatever keys
            // the field app stored.
            r["checklist"] = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(checklist, Json) ?? new List<Dictionary<string, object>>();
        }
        catch (JsonException)
        {
            // A damaged checklist becomes an empty list so one bad row does not fail the whole
            // register.
            r["checklist"] = new List<object>();
        }
    }

    /// <summary>The visit register, filtered by dates, team, contract, customer, site, status, overdue and a search text — within the branches this person reads.</summary>
    public static async Task<IResult> VisitsAsync(string? from, string? to, Guid? teamId, Guid? contractId, Guid? partyId, Guid? siteId,
        string? status, bool? overdue, string? q, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } block) return block;
        DateOnly? f = null;
        DateOnly? t = null;
        if (Blank(from) is { } fromText)
        {
            if (!TryDate(fromText, out var day)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
            f = day;
        }
        if (Blank(to) is { } toText)
        {
            if (!TryDate(toText, out var day)) return ApiErrors.Validation("to must be yyyy-MM-dd.");
            t = day;
        }
        // Either bound may be left open. Only when both are given are the order and the span
        // checked.
        if (f.HasValue && t.HasValue && t.Value < f.Value)
            return ApiErrors.Validation("to cannot be before from.");
        // The span limit is 400 days between the bounds; 2024-01-01 to 2025-02-04 is exactly 400
        // and passes. Open-ended ranges are bounded only by the row limit.
        if (f.HasValue && t.HasValue && t.Value.DayNumber - f.Value.DayNumber > 400)
            return ApiErrors.Validation("Ask for at most about a year of visits at a time.");

        var companyId = await scope.CompanyIdAsync(ct);
        var br = await ReadBranchesAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var text = Blank(q);
        // Cancelled visits never appear in the register, though VisitAsync still returns one by
        // id. The overdue filter and the is_overdue column use the same rule: planned or in
        // progress, and dated before today.
        var sql = """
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
            WHERE v.company_id = @C AND NOT v.is_deleted AND v.status <> 'CANCELLED'
              AND (@From::date IS NULL OR v.scheduled_date >= @From) AND (@To::date IS NULL OR v.scheduled_date <= @To)
              AND (@Team::uuid IS NULL OR v.team_id = @Team) AND (@K::uuid IS NULL OR v.contract_id = @K) AND (@P::uuid IS NULL OR v.party_id = @P) AND (@Site::uuid IS NULL OR v.site_id = @Site)
              AND (@Status::text IS NULL OR v.status = @Status) AND (NOT @Overdue OR (v.status IN ('PLANNED','IN_PROGRESS') AND v.scheduled_date < @Today::date))
              AND (@Q::text IS NULL OR c.contract_no ILIKE @Q OR p.name ILIKE @Q OR p.code ILIKE @Q OR st.name ILIKE @Q OR st.area ILIKE @Q OR s.description ILIKE @Q)
            """ + BranchIn(br, "c.branch_id") + "\nORDER BY v.scheduled_date, v.scheduled_time NULLS LAST, p.name LIMIT 2000";
        // The parameters carry no Today, so it must be supplied by RowsAsync.
        var rows = await RowsAsync(conn, sql, new
        {
            C = companyId, From = f, To = t, Team = teamId, K = contractId, P = partyId, Site = siteId,
            Status = Blank(status)?.ToUpperInvariant(), Overdue = overdue ?? false, Q = text != null ? "%" + text + "%" : null,
        }, ct);
        foreach (var row in rows) ParseVisit(row);
        return Results.Ok(rows);
    }

    /// <summary>One visit, with its contract, customer, site, service and team.</summary>
    public static async Task<IResult> VisitAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } block) return block;
        var companyId = await scope.CompanyIdAsync(ct);
        var br = await ReadBranchesAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await RowAsync(conn, """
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
            WHERE v.id = @Id AND v.company_id = @C AND NOT v.is_deleted
            """ + BranchIn(br, "c.branch_id"), new { Id = id, C = companyId }, ct);
        if (row is null) return ApiErrors.NotFound("visit not found.");
        ParseVisit(row);
        return Results.Ok(row);
    }

    /// <summary>Work is recorded against a contract that is past its draft, and on a visit that falls no later than its end.</summary>
    private static IResult? ContractAllowsRecording(VisitHead v)
    {
        if (v.ContractStatus == "DRAFT") return ApiErrors.Conflict("NOT_ACTIVE", "The contract is still a draft.");
        // Recording is allowed on any contract past draft, including expired or held ones, as long
        // as the visit date is not after the contract end. A visit dated on the end day itself
        // passes.
        if (v.Date > v.ContractEnd) return ApiErrors.Conflict("NOT_ACTIVE", "This visit is after the end of the contract.");
        return null;
    }

    /// <summary>New visits are planned on an active contract only.</summary>
    private static IResult? ContractAllowsPlanning(VisitHead v)
    {
        // Planning is stricter than recording: only ACTIVE contracts take new visits.
        if (v.ContractStatus != "ACTIVE")
            return ApiErrors.Conflict("NOT_ACTIVE", "The contract is " + v.ContractStatus + "; new visits are planned on an active contract only.");
        return null;
    }

    /// <summary>The head of one visit, with its contract's status and dates.</summary>
    private static Task<VisitHead?> LoadVisitAsync(NpgsqlConnection conn, Guid companyId, Guid id, NpgsqlTransaction? tx, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<VisitHead>(new CommandDefinition(
            """
            SELECT v.id AS Id, v.contract_id AS ContractId, v.service_id AS ServiceId, v.party_id AS PartyId, v.site_id AS SiteId, v.branch_id AS BranchId, v.status AS Status,
                   v.origin AS Origin, v.scheduled_date AS Date, v.scheduled_time AS Time, v.duration_minutes AS Duration, v.team_id AS TeamId, c.status AS ContractStatus,
                   c.start_date AS ContractStart, c.end_date AS ContractEnd
            FROM sc_visit v JOIN sc_contract c ON c.id = v.contract_id
            WHERE v.id = @Id AND v.company_id = @C AND NOT v.is_deleted
            """,
            new { Id = id, C = companyId }, tx, cancellationToken: ct));
}
