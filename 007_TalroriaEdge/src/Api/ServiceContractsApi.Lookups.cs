/*
 * Supplies the shared date and numbering helpers and the endpoints for the home tiles, reason
 * pick-lists, customer sites and teams. Every endpoint follows the same path: Gate may end the
 * request early, then the company (and for writes the user) comes from the request scope, a
 * connection is opened, and Dapper runs SQL that filters on company_id and on live rows (NOT
 * is_deleted). Updates use COALESCE so a null or blank field leaves the stored value alone.
 * Contract numbers come from a counter row in sc_numbering that must be claimed inside the
 * caller's transaction.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Service Contracts — recurring service agreements, the customer sites they cover, the visits
/// that deliver them and the teams that carry them out.
/// </summary>
public static partial class ServiceContractsApi
{
    /// <summary>Adds @Today to the parameters when the SQL uses it and the caller didn't pass one.</summary>
    private static object? WithToday(string sql, object? args)
    {
        // The match is ordinal and case-sensitive, so SQL that writes "@today" in lower case is
        // returned with its arguments unchanged.
        if (!sql.Contains("@Today", StringComparison.Ordinal)) return args;
        // A DynamicParameters object is passed through as it is, so a caller who builds one must
        // add Today to it if the SQL needs it.
        if (args is DynamicParameters) return args;
        // A caller-supplied Today property wins over the server date, which lets a query run
        // against a chosen day.
        if (args?.GetType().GetProperty("Today") != null) return args;
        // Copying args into DynamicParameters keeps every property the caller passed and adds
        // Today beside them.
        var p = args is null ? new DynamicParameters() : new DynamicParameters(args);
        p.Add("Today", Today());
        return p;
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted after trimming; null, blank or any other layout
    /// returns false with d left at its default.
    /// </summary>
    private static bool TryDate(string? s, out DateOnly d)
        => DateOnly.TryParseExact(s?.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out d);

    /// <summary>
    /// Both a minutes-only and a seconds-bearing 24-hour form are tried, so "14:30" and "14:30:00"
    /// both parse.
    /// </summary>
    private static bool TryTime(string? s, out TimeOnly t)
        => TimeOnly.TryParseExact(s?.Trim(), new[] { "HH:mm", "HH:mm:ss" }, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out t);

    /// <summary>
    /// The invariant culture keeps the digits and hyphens fixed whatever culture the server runs
    /// under.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Under the invariant culture the "/" in the format prints as a literal slash; a
    /// culture-specific date separator would otherwise replace it.
    /// </summary>
    private static string Dmy(DateOnly d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    // ---------- Codes / numbering ----------

    /// <summary>
    /// Next contract number. Update-then-select so two tabs minting at once can't
    /// both get the same value; grabbing a number and not using it leaves a small gap, which is
    /// deliberate (no number is ever reused).
    /// </summary>
    private static async Task<string> NextContractNoAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, CancellationToken ct)
    {
        // Creates the CONTRACT counter row on first use, with the settings prefix and a pad of 5;
        // once a live row exists, DO NOTHING keeps its prefix, so later changes to the settings
        // prefix do not alter an existing series.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO sc_numbering (company_id, kind, prefix, pad, updated_by) VALUES (@C, 'CONTRACT', @P, 5, @U)\r\n"
            + "ON CONFLICT (company_id, kind) WHERE NOT is_deleted DO NOTHING",
            new { C = companyId, U = userId, P = (await LoadSettingsAsync(conn, companyId, ct, tx)).ContractPrefix }, tx, cancellationToken: ct));

        // Each pass claims one number, so a run of up to 50 hand-typed numbers in a row can be
        // stepped past.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            // RETURNING sees the already-incremented value, so next_no - 1 is the number this call
            // just claimed: a row at 42 becomes 43 and 42 is returned. The updated row stays
            // locked until the transaction ends, so a second caller waits and then gets 43.
            var nr = await conn.QuerySingleAsync<(string prefix, int pad, long used)>(new CommandDefinition(
                "UPDATE sc_numbering SET next_no = next_no + 1, updated_by = @U\r\n"
                + "WHERE company_id = @C AND kind = 'CONTRACT' AND NOT is_deleted\r\n"
                + "RETURNING prefix, pad, next_no - 1", new { C = companyId, U = userId }, tx, cancellationToken: ct));
            // For example, prefix "SC-", pad 5 and used 42 give "SC-00042"; PadLeft never
            // truncates, so a number with more digits than pad is kept whole.
            var no = nr.prefix + nr.used.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(nr.pad, '0');
            // The check runs in the same transaction and ignores deleted contracts, so a number
            // held only by a deleted contract is handed out again.
            if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM sc_contract WHERE company_id = @C AND contract_no = @No AND NOT is_deleted)",
                    new { C = companyId, No = no }, tx, cancellationToken: ct))) return no;
            // taken by a number typed by hand — step past it
        }
        // All claimed increments belong to the caller's transaction, so whether they stick depends
        // on whether that transaction commits or rolls back.
        throw new InvalidOperationException("Could not find a free number in the series.");
    }

    /// <summary>Ensures the standard miss and cancel reasons once per company so a pick-list isn't empty.</summary>
    private static async Task EnsureSeededAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // NOT EXISTS is tested per kind, not per code: once a company has any live MISS_REASON
        // row, active or not, none of the standard miss reasons are added again, while a kind
        // whose rows were all deleted is seeded afresh. OTHER sits at 900 so it sorts last, and
        // reasons added without a sort order (100) land between the standard ones and Other.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO sc_lookup (company_id, kind, code, name, sort_order)\r\n"
            + "SELECT @C, v.kind, v.code, v.name, v.sort_order\r\n"
            + "FROM (VALUES\r\n"
            + "  ('MISS_REASON','CUSTOMER_NOT_AVAILABLE','Customer not available / site closed',10),('MISS_REASON','NO_ACCESS','No access to the site',20),\r\n"
            + "  ('MISS_REASON','CUSTOMER_REQUEST','Customer asked to move it',30),('MISS_REASON','STAFF_SHORTAGE','Crew not available',40),\r\n"
            + "  ('MISS_REASON','WEATHER','Weather',50),('MISS_REASON','OTHER','Other',900),\r\n"
            + "  ('CANCEL_REASON','NOT_RENEWED','Customer did not renew',10),('CANCEL_REASON','PRICE','Price',20),('CANCEL_REASON','SERVICE_QUALITY','Service quality',30),\r\n"
            + "  ('CANCEL_REASON','CLOSED_BUSINESS','Customer closed or moved',40),('CANCEL_REASON','OTHER','Other',900)\r\n"
            + ") AS v(kind, code, name, sort_order)\r\n"
            + "WHERE NOT EXISTS (SELECT 1 FROM sc_lookup l WHERE l.company_id = @C AND l.kind = v.kind AND NOT l.is_deleted)",
            new { C = companyId }, cancellationToken: ct));
    }

    // =====================================================================
    // GET overview — the home tiles
    // =====================================================================

    public static async Task<IResult> OverviewAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result is returned as the response and nothing else runs.
        var gate = Gate(ent); if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        // The branch list drives SQL fragments: BranchIn filters contracts by their branch_id, and
        // ContractIn filters visits through their contract_id.
        var branches = await ReadBranchesAsync(scope, ct);
        var inBranch = BranchIn(branches, "branch_id");
        var inBranchVisit = ContractIn(branches, "contract_id");
        await using var conn = await db.OpenConnectionAsync(ct);
        // One row of counts. The week tile covers today plus six days, seven dates inclusive;
        // missed counts look back 30 days; overdue counts only open visits whose contract is
        // ACTIVE or ON_HOLD and so filters on k.branch_id; ending_soon uses each contract's own
        // renewal_notice_days, and both ending tiles skip contracts already renewed.
        var r = await RowAsync(conn,
            "SELECT\r\n"
            + $"  (SELECT count(*) FROM sc_contract WHERE company_id = @C AND NOT is_deleted AND status = 'ACTIVE'{inBranch}) AS active_contracts,\r\n"
            + $"  (SELECT count(*) FROM sc_contract WHERE company_id = @C AND NOT is_deleted AND status = 'DRAFT'{inBranch}) AS draft_contracts,\r\n"
            + $"  (SELECT count(*) FROM sc_visit WHERE company_id = @C AND NOT is_deleted AND scheduled_date = @Today::date AND status IN ('PLANNED','IN_PROGRESS'){inBranchVisit}) AS visits_today_open,\r\n"
            + $"  (SELECT count(*) FROM sc_visit WHERE company_id = @C AND NOT is_deleted AND scheduled_date = @Today::date AND status = 'DONE'{inBranchVisit}) AS visits_today_done,\r\n"
            + $"  (SELECT count(*) FROM sc_visit WHERE company_id = @C AND NOT is_deleted AND scheduled_date BETWEEN @Today::date AND @Today::date + 6 AND status IN ('PLANNED','IN_PROGRESS'){inBranchVisit}) AS visits_week,\r\n"
            + $"  (SELECT count(*) FROM sc_visit v JOIN sc_contract k ON k.id = v.contract_id AND k.status IN ('ACTIVE','ON_HOLD') WHERE v.company_id = @C AND NOT v.is_deleted AND v.scheduled_date < @Today::date AND v.status IN ('PLANNED','IN_PROGRESS'){BranchIn(branches, "k.branch_id")}) AS visits_overdue,\r\n"
            + $"  (SELECT count(*) FROM sc_visit WHERE company_id = @C AND NOT is_deleted AND status = 'MISSED' AND scheduled_date >= @Today::date - 30{inBranchVisit}) AS visits_missed_30,\r\n"
            + $"  (SELECT count(*) FROM sc_contract WHERE company_id = @C AND NOT is_deleted AND status = 'ACTIVE' AND end_date BETWEEN @Today::date AND @Today::date + renewal_notice_days AND renewed_to_id IS NULL{inBranch}) AS ending_soon,\r\n"
            + $"  (SELECT count(*) FROM sc_contract WHERE company_id = @C AND NOT is_deleted AND status = 'ACTIVE' AND end_date < @Today::date AND renewed_to_id IS NULL{inBranch}) AS ended_not_renewed",
            new { C = companyId }, ct);
        // The invoices tile is the count of rows DueBillingsAsync returns for today, filtered by
        // the same branch list.
        var dueBillings = await DueBillingsAsync(conn, companyId, Today(), null, ct, branches);
        r["invoicesDue"] = dueBillings.Count;
        // The server's date is returned so the client labels the tiles with the day the counts
        // were taken on.
        r["today"] = Iso(Today());
        return Results.Ok(r);
    }

    // =====================================================================
    // LOOKUPS
    // =====================================================================

    public static async Task<IResult> LookupsAsync(string? kind, bool? all, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Seeding before the read means a company's first request already sees the standard
        // reasons.
        await EnsureSeededAsync(conn, companyId, ct);
        // A blank kind becomes null and lists every kind; all=true also returns inactive reasons
        // for the maintenance screen.
        var rows = await RowsAsync(conn,
            "SELECT id, kind, code, name, sort_order, is_active FROM sc_lookup\r\n"
            + "WHERE company_id = @C AND NOT is_deleted AND (@Kind IS NULL OR kind = @Kind) AND (@All OR is_active)\r\n"
            + "ORDER BY kind, sort_order, name",
            new { C = companyId, Kind = Blank(kind)?.ToUpperInvariant(), All = all == true }, ct);
        return Results.Ok(rows);
    }

    /// <summary>One reason. Only MISS_REASON and CANCEL_REASON can be added.</summary>
    public static async Task<IResult> CreateLookupAsync(ScLookupRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate != null) return gate;
        // The kind is upper-cased before the check, so "miss_reason" is accepted.
        var kind = Blank(req.Kind)?.ToUpperInvariant();
        if (kind != "MISS_REASON" && kind != "CANCEL_REASON")
            return ApiErrors.Validation("kind must be MISS_REASON or CANCEL_REASON.");
        // Codes are normalised, e.g. "no parking" becomes "NO_PARKING", so the duplicate check
        // below compares like with like.
        var code = Blank(req.Code)?.ToUpperInvariant().Replace(' ', '_');
        if (code is null || Blank(req.Name) is null) return ApiErrors.Validation("code and name are required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Uniqueness is per kind, so the same code (such as OTHER) may exist in both lists.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM sc_lookup WHERE company_id = @C AND kind = @K AND upper(code) = @Code AND NOT is_deleted)",
                new { C = companyId, K = kind, Code = code }, cancellationToken: ct)))
            return ApiErrors.Conflict("DUPLICATE_CODE", $"{code} already exists in this list.");
        // Without a sort order the reason gets 100 and lands between the standard entries and
        // Other.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO sc_lookup (company_id, kind, code, name, sort_order, updated_by) VALUES (@C, @K, @Code, @Name, @Sort, @U) RETURNING id",
            new { C = companyId, K = kind, Code = code, Name = req.Name.Trim(), Sort = req.SortOrder ?? 100, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    /// <summary>
    /// Kind and code cannot be changed here; a blank name counts as not given and keeps the old
    /// one. A row of another company or a deleted row updates nothing and gives NotFound.
    /// </summary>
    public static async Task<IResult> UpdateLookupAsync(Guid id, ScLookupRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_lookup SET name = COALESCE(@Name, name), sort_order = COALESCE(@Sort, sort_order), is_active = COALESCE(@Active, is_active), updated_by = @U\r\n"
            + "WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId, Name = Blank(req.Name), Sort = req.SortOrder, Active = req.IsActive, U = userId }, cancellationToken: ct));
        return n == 0 ? ApiErrors.NotFound("reason not found.") : Results.Ok(new { id });
    }

    // =====================================================================
    // SITES
    // =====================================================================

    public static async Task<IResult> SitesAsync(Guid? partyId, string? q, bool? all, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The search text is wrapped in % and matched with case-insensitive ILIKE across site and
        // customer fields; results stop at 500. The ::uuid and ::text casts let PostgreSQL type
        // the parameter when it is null.
        var rows = await RowsAsync(conn,
            "SELECT s.id, s.party_id, p.code AS party_code, p.name AS party_name, s.code, s.name, s.address, s.area, s.contact_person, s.contact_phone,\r\n"
            + "       s.access_notes, s.latitude, s.longitude, s.is_active\r\n"
            + "FROM sc_site s JOIN party p ON p.id = s.party_id\r\n"
            + "WHERE s.company_id = @C AND NOT s.is_deleted AND (@All OR s.is_active) AND (@P::uuid IS NULL OR s.party_id = @P)\r\n"
            + "  AND (@Q::text IS NULL OR s.code ILIKE @Q OR s.name ILIKE @Q OR s.address ILIKE @Q OR s.area ILIKE @Q OR p.name ILIKE @Q OR p.code ILIKE @Q)\r\n"
            + "ORDER BY p.name, s.name LIMIT 500",
            new { C = companyId, All = all == true, P = partyId, Q = Blank(q) is { } s ? "%" + s + "%" : null }, ct);
        return Results.Ok(rows);
    }

    public static async Task<IResult> CreateSiteAsync(ScSiteRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate != null) return gate;
        // Customer and name are the only required fields; the rest may be left empty.
        if (req.PartyId is null) return ApiErrors.Validation("Pick the customer this site belongs to.");
        if (Blank(req.Name) is null) return ApiErrors.Validation("The site needs a name.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The customer must be a live party of the same company.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM party WHERE id = @P AND company_id = @C AND NOT is_deleted)",
                new { P = req.PartyId, C = companyId }, cancellationToken: ct)))
            return ApiErrors.NotFound("customer not found.");
        // Site codes are only upper-cased; spaces are kept, unlike reason codes.
        var code = Blank(req.Code)?.ToUpperInvariant();
        if (code is null)
        {
            // No code given: number the site SITE-00001 … from the count of sites,
            // stepping past any code that is already in use.
            var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT count(*) FROM sc_site WHERE company_id = @C", new { C = companyId }, cancellationToken: ct));
            // n starts at the count of all sites, deleted ones included, and is incremented before
            // use, so with 12 sites the first candidate is SITE-00013 and a live SITE-00013 moves
            // it to SITE-00014. The candidate is assigned to code inside the parameter object, so
            // code holds the free value when the loop ends.
            while (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                       "SELECT EXISTS (SELECT 1 FROM sc_site WHERE company_id = @C AND upper(code) = @Code AND NOT is_deleted)",
                       new { C = companyId, Code = code = "SITE-" + (++n).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(5, '0') },
                       cancellationToken: ct)))
            { /* typed-in numbers can produce gaps — step past them */ }
        }
        else if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                     "SELECT EXISTS (SELECT 1 FROM sc_site WHERE company_id = @C AND upper(code) = @Code AND NOT is_deleted)",
                     new { C = companyId, Code = code }, cancellationToken: ct)))
            return ApiErrors.Conflict("DUPLICATE_CODE", $"Site code {code} is already used.");
        // Blank optional text fields are stored as null.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO sc_site (company_id, party_id, code, name, address, area, contact_person, contact_phone, access_notes, latitude, longitude, updated_by)\r\n"
            + "VALUES (@C, @P, @Code, @Name, @Address, @Area, @Person, @Phone, @Access, @Lat, @Lng, @U) RETURNING id",
            new { C = companyId, P = req.PartyId, Code = code, Name = req.Name.Trim(), Address = Blank(req.Address), Area = Blank(req.Area),
                Person = Blank(req.ContactPerson), Phone = Blank(req.ContactPhone), Access = Blank(req.AccessNotes),
                Lat = req.Latitude, Lng = req.Longitude, U = userId }, cancellationToken: ct));
        // The code is returned so the caller sees the one generated when none was typed.
        return Results.Ok(new { id, code });
    }

    /// <summary>
    /// The customer and the code cannot be changed here; blank text becomes null and COALESCE keeps
    /// the old value, so a field can be changed but never cleared this way.
    /// </summary>
    public static async Task<IResult> UpdateSiteAsync(Guid id, ScSiteRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_site SET name = COALESCE(@Name, name), address = COALESCE(@Address, address), area = COALESCE(@Area, area),\r\n"
            + "  contact_person = COALESCE(@Person, contact_person), contact_phone = COALESCE(@Phone, contact_phone), access_notes = COALESCE(@Access, access_notes),\r\n"
            + "  latitude = COALESCE(@Lat, latitude), longitude = COALESCE(@Lng, longitude), is_active = COALESCE(@Active, is_active), updated_by = @U\r\n"
            + "WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId, Name = Blank(req.Name), Address = Blank(req.Address), Area = Blank(req.Area),
                Person = Blank(req.ContactPerson), Phone = Blank(req.ContactPhone), Access = Blank(req.AccessNotes),
                Lat = req.Latitude, Lng = req.Longitude, Active = req.IsActive, U = userId }, cancellationToken: ct));
        return n == 0 ? ApiErrors.NotFound("site not found.") : Results.Ok(new { id });
    }

    // =====================================================================
    // TEAMS
    // =====================================================================

    public static async Task<IResult> TeamsAsync(bool? all, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // LEFT JOIN keeps teams that have no leader, with leader_name null.
        var teams = await RowsAsync(conn,
            "SELECT t.id, t.code, t.name, t.leader_id, l.name AS leader_name, t.is_active\r\n"
            + "FROM sc_team t LEFT JOIN employee l ON l.id = t.leader_id\r\n"
            + "WHERE t.company_id = @C AND NOT t.is_deleted AND (@All OR t.is_active) ORDER BY t.name",
            new { C = companyId, All = all == true }, ct);
        // Every live membership row of the company is read in one query and matched to teams in
        // memory, rather than querying once per team; rows of teams filtered out above simply
        // match nothing.
        var members = await RowsAsync(conn,
            "SELECT m.team_id, m.employee_id, e.code AS employee_code, e.name AS employee_name\r\n"
            + "FROM sc_team_member m JOIN employee e ON e.id = m.employee_id\r\n"
            + "WHERE m.company_id = @C AND NOT m.is_deleted ORDER BY e.name", new { C = companyId }, ct);
        // The row keys are read in camelCase here (teamId, employeeId). Equals compares the boxed
        // Guids by value, where == on object would compare references and never match.
        foreach (var t in teams)
            t["members"] = members.Where(m => Equals(m["teamId"], t["id"]))
                .Select(m => (object?)new { employeeId = m["employeeId"], code = m["employeeCode"], name = m["employeeName"] }).ToList();
        return Results.Ok(teams);
    }
}
