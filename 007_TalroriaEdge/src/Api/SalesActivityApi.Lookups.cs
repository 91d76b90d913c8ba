/*
 * Serves the sales-activity settings, lookup-list and team-mapping endpoints, plus helpers that
 * the other sales-activity handlers call. Each public handler first returns the Gate(ent) result
 * if there is one, then resolves the company from the request scope and opens a connection. Before
 * reading or writing lookups or settings, it calls EnsureSeededAsync so that a company's first
 * request copies in the default lookup rows. VisAsync builds a Vis from the caller's own employee
 * record and, for team viewers, the salesmen they manage; ActingSalesman checks a requested
 * salesman against that Vis. NextNoAsync must run inside the caller's transaction, because the
 * sa_numbering row it updates stays locked until that transaction ends.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Sales Activity 360° — the field-sales command centre: settings, the small
/// fixed lookup lists and the team mapping.
/// </summary>
public static partial class SalesActivityApi
{
    // ---------------- shared helpers ----------------

    internal static bool TryTime(string? s, out TimeOnly t) =>
        TimeOnly.TryParseExact(s?.Trim(), ["HH:mm", "HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out t);

    /// <summary>
    /// Text without an offset is read as UTC because of AssumeUniversal; text with an offset is
    /// converted, so 10:00+02:00 becomes 08:00 UTC.
    /// </summary>
    internal static bool TryInstant(string s, out DateTime utc)
    {
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            utc = parsed.UtcDateTime;
            return true;
        }
        utc = default;
        return false;
    }

    /// <summary>
    /// Uses the server's local clock, not UTC, so the date rolls over at the host's midnight.
    /// </summary>
    internal static DateOnly Today() => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Returns either a Vis or an error result, never both; a missing user gives Forbidden before
    /// any query runs.
    /// </summary>
    internal static async Task<(Vis? Vis, IResult? Error)> VisAsync(NpgsqlConnection conn, Guid companyId,
        IUserContextAccessor users, CancellationToken ct)
    {
        var user = await users.GetAsync(ct);
        if (user is null) return (null, ApiErrors.Forbidden("Sign in again."));

        // Null when the login is not linked to an employee; if several rows match, LIMIT 1 keeps
        // just one of them.
        var mine = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM employee WHERE company_id = @C AND app_user_id = @U AND NOT is_deleted LIMIT 1",
            new { C = companyId, U = user.UserId }, cancellationToken: ct));

        // Admins and holders of salesact.view.all skip the team query, so ids then holds at most
        // their own employee id.
        var all = user.IsAdmin || user.Has("salesact.view.all");
        // A set, so an own id that also appears in the caller's team is stored once.
        var ids = new HashSet<Guid>();
        if (mine is { } m) ids.Add(m);
        // Team mappings are read only when the user lacks full visibility but has team view.
        if (!all && user.Has("salesact.view.team"))
        {
            var team = await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT salesman_id FROM sa_team WHERE company_id = @C AND manager_user_id = @U AND NOT is_deleted",
                new { C = companyId, U = user.UserId }, cancellationToken: ct));
            foreach (var t in team) ids.Add(t);
        }
        return (new Vis(user, user.UserId, mine, all, ids.ToArray()), null);
    }

    /// <summary>The salesman an action is for: the stated one if it is allowed,
    /// else your own employee record.</summary>
    internal static (Guid? Id, IResult? Error) ActingSalesman(Vis v, Guid? requested)
    {
        // An explicit salesman wins over the caller's own record; Validation is returned only when
        // neither is known.
        var id = requested ?? v.MyEmployeeId;
        if (id is null)
            return (null, ApiErrors.Validation("Choose the salesman. Your login is not linked to an employee."));
        if (!v.CanActFor(id.Value))
            return (null, ApiErrors.Forbidden("You can only record this for yourself."));
        return (id, null);
    }

    /// <summary>A lookup entry is "valid" when it exists, is active and is not
    /// deleted — inactive entries never feed the forms but stay on old rows.</summary>
    internal static async Task<bool> LookupOkAsync(NpgsqlConnection conn, Guid companyId, string kind, string code,
        CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        // A blank code fails without a query; otherwise the match is trimmed and case-insensitive,
        // so " src " matches "SRC".
        if (string.IsNullOrWhiteSpace(code)) return false;
        // The optional transaction lets callers check a code inside their own transaction.
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM sa_lookup WHERE company_id = @C AND kind = @K AND upper(code) = upper(@Code) AND is_active AND NOT is_deleted)",
            new { C = companyId, K = kind, Code = code.Trim() }, tx, cancellationToken: ct));
    }

    /// <summary>First use of the module for a company: copy the built-in
    /// defaults into sa_lookup. Skipped once there are status rows.</summary>
    internal static async Task EnsureSeededAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Only STATUS rows are tested, so any non-deleted status row counts as "seeded" whatever
        // the other kinds hold.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM sa_lookup WHERE company_id = @C AND kind = 'STATUS' AND NOT is_deleted)",
            new { C = companyId }, cancellationToken: ct));
        if (exists) return;
        await conn.ExecuteAsync(new CommandDefinition(SeedSql, new { C = companyId }, cancellationToken: ct));
    }

    /// <summary>Next number in prefix+zero-padded sequence, advanced through the
    /// sa_numbering row lock so two desks cannot be handed the same one.</summary>
    internal static async Task<string> NextNoAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string kind, Guid userId, CancellationToken ct)
    {
        // bootstrap the series if it does not exist yet
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO sa_numbering (company_id, kind, prefix, updated_by) VALUES (@C, @K, @P, @U)
            ON CONFLICT (company_id, kind) WHERE NOT is_deleted DO NOTHING
            """, new { C = companyId, K = kind, P = kind == "ENQUIRY" ? "ENQ-" : "MPL-", U = userId },
            tx, cancellationToken: ct));

        // Every pass consumes a number even when it turns out to be taken, so a skipped hand-typed
        // number is never handed out again.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            // the UPDATE locks the one row, so concurrent allocations queue up
            var row = await conn.QuerySingleAsync<(string Prefix, int Pad, long No)>(new CommandDefinition("""
                UPDATE sa_numbering SET next_no = next_no + 1, updated_by = @U
                WHERE company_id = @C AND kind = @K AND NOT is_deleted
                RETURNING prefix, pad, next_no - 1
                """, new { C = companyId, K = kind, U = userId }, tx, cancellationToken: ct));
            // With prefix "ENQ-", pad 5 and number 42 this gives "ENQ-00042"; PadLeft never
            // truncates, so pad 3 and number 1234 give "MPL-1234".
            var no = row.Prefix + row.No.ToString(CultureInfo.InvariantCulture).PadLeft(row.Pad, '0');

            // step over a number that was typed in by hand earlier
            var table = kind == "ENQUIRY" ? "sa_enquiry" : "sa_month_plan";
            // Any kind other than "ENQUIRY" is checked against sa_month_plan, matching the "MPL-"
            // default prefix given above.
            var column = kind == "ENQUIRY" ? "enquiry_no" : "plan_no";
            // Table and column are interpolated, but each comes from one of the fixed literals
            // chosen above.
            var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                $"SELECT EXISTS (SELECT 1 FROM {table} WHERE company_id = @C AND {column} = @No AND NOT is_deleted)",
                new { C = companyId, No = no }, tx, cancellationToken: ct));
            if (!taken) return no;
        }
        // Reached after 50 taken numbers in a row; the counter has still moved on by 50 inside the
        // caller's transaction.
        throw new InvalidOperationException("Could not find a free number in the series.");
    }

    // ---------------- lookups ----------------

    public static async Task<IResult> LookupsAsync(string? kind, bool? all, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result, such as a missing entitlement, ends the request unchanged.
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);
        // The ::text cast lets the NULL test work when kind is blank; all=true also returns
        // inactive entries.
        return Results.Ok(await RowsAsync(conn, """
            SELECT id, kind, code, name, sort_order, is_active, is_system FROM sa_lookup
            WHERE company_id = @C AND NOT is_deleted AND (@K::text IS NULL OR kind = @K) AND (@All OR is_active)
            ORDER BY kind, sort_order, name
            """, new { C = companyId, K = Blank(kind)?.ToUpperInvariant(), All = all == true }, ct));
    }

    public static async Task<IResult> CreateLookupAsync(SaLookupRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var kind = Blank(req.Kind)?.ToUpperInvariant() ?? "";
        // STATUS is left out, so statuses can only be renamed through UpdateLookupAsync, never
        // added.
        if (kind is not ("SOURCE" or "PURPOSE" or "LOST_REASON" or "MISS_REASON" or "ACTIVITY_TYPE"))
            return ApiErrors.Validation("kind must be SOURCE, PURPOSE, LOST_REASON, MISS_REASON or ACTIVITY_TYPE (statuses are fixed; only their names change).");
        var name = Blank(req.Name);
        if (name is null) return ApiErrors.Validation("name is required.");
        // Without a code, the name becomes one: "Trade Fair" gives "TRADE_FAIR". Only spaces are
        // replaced.
        var code = (Blank(req.Code) ?? name).ToUpperInvariant().Replace(' ', '_');
        // The length limit applies after derivation, so a long name with no code can fail here.
        if (code.Length > 40) return ApiErrors.Validation("code is too long.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);

        // Inactive entries count as duplicates too; the stored code is upper-cased, while the code
        // argument is already upper case.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM sa_lookup WHERE company_id = @C AND kind = @K AND upper(code) = @Code AND NOT is_deleted)",
            new { C = companyId, K = kind, Code = code }, cancellationToken: ct));
        if (exists) return ApiErrors.Conflict("DUPLICATE", $"'{code}' already exists in this list.");

        // Sort order defaults to 100 and is_active defaults to true through COALESCE.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO sa_lookup (company_id, kind, code, name, sort_order, is_active, updated_by)
            VALUES (@C, @K, @Code, @Name, @Sort, COALESCE(@Active, true), @U) RETURNING id
            """, new { C = companyId, K = kind, Code = code, Name = name, Sort = req.SortOrder ?? 100, Active = req.IsActive, U = userId }, cancellationToken: ct));
        // Written after the insert and outside any transaction, with the derived code rather than
        // the raw request value.
        await audit.WriteAsync("sales-activity.lookup.create", "sales-activity", id, new { kind, code, name }, ct);
        return Results.Ok(new { id });
    }

    public static async Task<IResult> UpdateLookupAsync(Guid id, SaLookupRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Scoped to the caller's company, so another company's id is reported as not found.
        var current = await conn.QuerySingleOrDefaultAsync<(bool IsSystem, string Kind)?>(new CommandDefinition(
            "SELECT is_system, kind FROM sa_lookup WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId }, cancellationToken: ct));
        if (current is null) return ApiErrors.NotFound("list entry not found.");
        // Built-in entries may be renamed or reordered; only IsActive == false is refused, and
        // true is accepted.
        if (current.Value.IsSystem && req.IsActive == false)
            return ApiErrors.Validation("This entry is built in; you can rename it but not switch it off.");
        // A null Name means "keep the name", but a present, all-blank name is rejected.
        if (req.Name is not null && Blank(req.Name) is null) return ApiErrors.Validation("name cannot be empty.");

        // Each COALESCE keeps the stored value when the field is null; kind and code never change.
        // WHERE uses the id alone because the company check was done above.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE sa_lookup SET name = COALESCE(@Name, name), sort_order = COALESCE(@Sort, sort_order), is_active = COALESCE(@Active, is_active), updated_by = @U
            WHERE id = @Id
            """, new { Id = id, Name = Blank(req.Name), Sort = req.SortOrder, Active = req.IsActive, U = userId }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    // ---------------- settings ----------------

    // settings live as one JSON value: weekendDays (0=Sun..6=Sat),
    // planApprovalRequired, staleEnquiryDays

    internal static async Task<(int[] WeekendDays, bool PlanApproval, int StaleDays)>
        ConfigAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = ConfigKey }, cancellationToken: ct));
        // Defaults apply when the row or a property is missing: Sunday and Saturday off, plan
        // approval on, 14 stale days.
        var weekend = new[] { 0, 6 };
        var approval = true;
        var stale = 14;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // Out-of-range values are dropped and repeats merged, so [6,7,6,0] becomes [6,0];
                // an empty array means no weekend days.
                if (root.TryGetProperty("weekendDays", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.Array)
                    weekend = w.EnumerateArray().Select(x => x.GetInt32()).Where(x => x is >= 0 and <= 6).Distinct().ToArray();
                // Only a JSON true or false is used; strings such as "true" leave the default.
                if (root.TryGetProperty("planApprovalRequired", out var p) && p.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                    approval = p.GetBoolean();
                // Zero, negative or non-integer values keep the 14-day default.
                if (root.TryGetProperty("staleEnquiryDays", out var s) && s.TryGetInt32(out var days) && days > 0)
                    stale = days;
            }
            catch (System.Text.Json.JsonException) { /* malformed: keep the defaults */ }
        }
        return (weekend, approval, stale);
    }

    public static async Task<IResult> GetSettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);
        // next_no is the number that the next allocation will hand out, because NextNoAsync
        // returns next_no - 1 after incrementing.
        var numbering = await RowsAsync(conn,
            "SELECT kind, prefix, pad, next_no FROM sa_numbering WHERE company_id = @C AND NOT is_deleted ORDER BY kind",
            new { C = companyId }, ct);
        var (weekend, approval, stale) = await ConfigAsync(conn, companyId, ct);
        return Results.Ok(new { numbering, weekendDays = weekend, planApprovalRequired = approval, staleEnquiryDays = stale });
    }

    public static async Task<IResult> SaveSettingsAsync(SaSettingsRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // All checks run before any database work; a null field means "leave unchanged" and
        // passes.
        foreach (var prefix in new[] { req.EnquiryPrefix, req.PlanPrefix })
            if (prefix is not null && (prefix.Length > 12 || prefix.Any(char.IsWhiteSpace)))
                return ApiErrors.Validation("A number prefix is up to 12 characters, without spaces.");
        // A null pad passes, because a null never matches the relational pattern.
        foreach (var pad in new[] { req.EnquiryPad, req.PlanPad })
            if (pad is < 3 or > 10) return ApiErrors.Validation("The number length must be between 3 and 10 digits.");
        foreach (var next in new long?[] { req.EnquiryNext, req.PlanNext })
            if (next is < 1) return ApiErrors.Validation("The next number must be 1 or more.");

        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);
        // One transaction, so the numbering changes and the JSON value commit or fail together.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Only rows that already exist are updated; no series is created here. A lowered next_no
        // is tolerated because NextNoAsync steps over numbers already in use.
        foreach (var (kind, prefix, pad, next) in new[]
                 { ("ENQUIRY", req.EnquiryPrefix, req.EnquiryPad, req.EnquiryNext),
                   ("PLAN", req.PlanPrefix, req.PlanPad, req.PlanNext) })
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE sa_numbering SET prefix = COALESCE(@Prefix, prefix), pad = COALESCE(@Pad, pad), next_no = COALESCE(@Next, next_no), updated_by = @U
                WHERE company_id = @C AND kind = @K AND NOT is_deleted
                """, new { C = companyId, K = kind, Prefix = prefix, Pad = pad, Next = next, U = userId }, tx, cancellationToken: ct));

        // Stored values fill the gaps, so a request that sets only staleEnquiryDays keeps the
        // existing weekend and approval values.
        var (weekend, approval, stale) = await ConfigAsync(conn, companyId, ct);
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            weekendDays = req.WeekendDays ?? weekend,
            planApprovalRequired = req.PlanApprovalRequired ?? approval,
            staleEnquiryDays = req.StaleEnquiryDays ?? stale,
        });
        // The upsert also revives a soft-deleted settings row by resetting is_deleted.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by) VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """, new { C = companyId, K = ConfigKey, V = json, U = userId }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        return Results.Ok(new { saved = true });
    }

    // ---------------- team mapping ----------------

    public static async Task<IResult> TeamsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The inner joins leave out mappings whose user or employee row is missing; manager_name
        // falls back to username when full_name is empty or null.
        return Results.Ok(await RowsAsync(conn, """
            SELECT t.id, t.manager_user_id, COALESCE(NULLIF(u.full_name, ''), u.username::text) AS manager_name,
                   t.salesman_id, e.code AS salesman_code, e.name AS salesman_name
            FROM sa_team t JOIN app_user u ON u.id = t.manager_user_id JOIN employee e ON e.id = t.salesman_id
            WHERE t.company_id = @C AND NOT t.is_deleted ORDER BY manager_name, e.name
            """, new { C = companyId }, ct));
    }
}
