/*
 * Serves the HTTP endpoints for company reminder rules and for each signed-in person's private
 * reminders, reading and writing PostgreSQL through Dapper on connections opened from the
 * NpgsqlDataSource. The rule endpoints get the company from RequestScope and merge
 * ReminderEngine's loaded rules with the kind definitions in ReminderKinds. After a save, they
 * re-read through GetRulesAsync so the response reflects what was stored. The personal endpoints
 * get the user from IUserContextAccessor and limit every query to that user and company.
 * RunNowAsync passes a run for today's local date to ReminderEngine.RunAsync and audits the
 * totals.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Reminders;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Reminders: which checks fire, who hears them, and when.
///
/// Two screens share this file: the company-wide rules, which an administrator configures, and a
/// signed-in person's own private reminders.
/// </summary>
internal static class RemindersApi
{
    /// <summary>
    /// One row of the rules screen: the current values, plus the kind's default days and repeat
    /// days so the screen can show or restore them, and Customised when a stored row exists for the
    /// kind.
    /// </summary>
    public sealed record ReminderRuleDto(
        string Kind, string Label, string Help, string DaysLabel, bool Enabled, int Days,
        int RepeatDays, string[] Roles, Guid[] UserIds, int DefaultDays, int DefaultRepeatDays,
        bool Customised);

    public sealed record PickUserDto(Guid Id, string Name);

    /// <summary>
    /// GetRulesAsync always fills MaxIndividualPerRun with the fixed value 10.
    /// </summary>
    public sealed record ReminderSettingsDto(
        ReminderRuleDto[] Rules, string[] Roles, PickUserDto[] Users, int MaxIndividualPerRun);

    public sealed record SaveRuleRequest(
        string Kind, bool Enabled, int Days, int RepeatDays, string[] Roles, Guid[] UserIds);

    public sealed record SaveRulesRequest(SaveRuleRequest[] Rules);

    public sealed record PersonalReminderDto(
        Guid Id, string RemindOn, string Note, bool IsDone, bool Told);

    public sealed record AddPersonalRequest(string RemindOn, string Note);

    /// <summary>
    /// The first three routes serve the company-wide rule screen and the last four serve the
    /// signed-in person's own reminders.
    /// </summary>
    public static void MapTalroriaReminders(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder api)
    {
        api.MapGet("settings/reminders", GetRulesAsync);
        api.MapPut("settings/reminders", SaveRulesAsync);
        api.MapPost("settings/reminders/run", RunNowAsync);

        api.MapGet("notifications/reminders", ListMineAsync);
        api.MapPost("notifications/reminders", AddMineAsync);
        // The guid constraint means a request whose id is not a GUID never matches these routes,
        // so ChangeMineAsync always receives a parsed Guid.
        api.MapPost("notifications/reminders/{id:guid}/done", DoneMineAsync);
        api.MapPost("notifications/reminders/{id:guid}/delete", DeleteMineAsync);
    }

    public static async Task<IResult> GetRulesAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var rules = await ReminderEngine.LoadRulesAsync(conn, companyId, ct);

        // Which kinds have a stored row, so the screen can mark a row as customised and offer a
        // reset to the shipped defaults.
        var customised = (await conn.QueryAsync<string>(
                "SELECT kind FROM reminder_rule WHERE company_id = @CompanyId AND NOT is_deleted",
                new { CompanyId = companyId }))
            .ToHashSet();

        // The boolean (name = 'Admin') sorts true first under DESC, so Admin leads and the rest
        // follow alphabetically; Staff, Admin, Manager come back as Admin, Manager, Staff.
        var roles = (await conn.QueryAsync<string>(
            "SELECT name FROM role WHERE NOT is_deleted ORDER BY (name = 'Admin') DESC, name")).ToArray();

        // Only people who hold a role in this company - someone with nothing to do here cannot
        // resolve a role either, so there is nobody to warn about.
        var users = (await conn.QueryAsync<PickUserDto>(
                """
                SELECT u.id AS Id, COALESCE(NULLIF(u.full_name, ''), u.username::text) AS Name
                FROM app_user u
                WHERE NOT u.is_deleted AND u.is_active
                  AND EXISTS (SELECT 1 FROM user_role ur WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted)
                ORDER BY 2
                """, new { CompanyId = companyId }))
            .ToArray();

        var dtos = rules.Select(r =>
        {
            // The null-forgiving operator relies on every kind returned by LoadRulesAsync having a
            // definition in ReminderKinds.
            var def = ReminderKinds.Find(r.Kind)!;
            return new ReminderRuleDto(r.Kind, def.Label, def.Help, def.DaysLabel, r.Enabled,
                r.Days, r.RepeatDays, r.Roles, r.UserIds, def.DefaultDays, def.DefaultRepeatDays,
                customised.Contains(r.Kind));
        }).ToArray();

        return Results.Ok(new ReminderSettingsDto(dtos, roles, users, 10));
    }

    /// <summary>Replaces the whole rule set in one go.</summary>
    public static async Task<IResult> SaveRulesAsync(
        SaveRulesRequest req, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit,
        CancellationToken ct)
    {
        // A null rule list is treated as empty, so nothing is written, the audit records empty On
        // and Off lists, and the current settings are returned.
        var rules = req.Rules ?? [];

        // This first pass needs no database and stops at the first bad rule, so one bad entry
        // rejects the whole request before anything is written.
        var seen = new HashSet<string>();
        foreach (var rule in rules)
        {
            if (ReminderKinds.Find(rule.Kind) is null)
                return ApiErrors.Validation($"Unknown reminder '{rule.Kind}'.");

            if (!seen.Add(rule.Kind))
                return ApiErrors.Validation($"Reminder '{rule.Kind}' appears twice.");

            // Both bounds are inclusive: 0 and 365 pass, while -1 and 366 fail.
            if (rule.Days is < 0 or > 365)
                return ApiErrors.Validation("days must be between 0 and 365.");

            if (rule.RepeatDays is < 0 or > 365)
                return ApiErrors.Validation("repeatDays must be between 0 and 365.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Roles are checked against every live role regardless of company, while users must pass
        // the same active-and-holds-a-role-here filter as the picker in GetRulesAsync, so a save
        // accepts exactly the people the screen offers.
        var knownRoles = (await conn.QueryAsync<string>(
            "SELECT name FROM role WHERE NOT is_deleted")).ToHashSet();
        var knownUsers = (await conn.QueryAsync<Guid>(
                """
                SELECT u.id FROM app_user u WHERE NOT u.is_deleted AND u.is_active
                  AND EXISTS (SELECT 1 FROM user_role ur WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted)
                """, new { CompanyId = companyId }))
            .ToHashSet();

        foreach (var rule in rules)
        {
            // A null Roles or UserIds list counts as empty here and in the insert below.
            var badRole = (rule.Roles ?? []).FirstOrDefault(x => !knownRoles.Contains(x));
            if (badRole is not null) return ApiErrors.Validation($"Unknown role '{badRole}'.");

            if ((rule.UserIds ?? []).Any(u => !knownUsers.Contains(u)))
                return ApiErrors.Validation("A selected user does not exist or is not active.");

            // A rule switched on with nobody to receive it is a mistake, not a setting.
            if (rule.Enabled && (rule.Roles ?? []).Length == 0 && (rule.UserIds ?? []).Length == 0)
                return ApiErrors.Validation(
                    $"'{ReminderKinds.Find(rule.Kind)!.Label}' is on but nobody is chosen to receive it. " +
                    "Pick a role or a person, or switch it off.");
        }

        // All validation has finished before the transaction opens. If any upsert throws, the
        // transaction is disposed uncommitted and none of the rules change.
        await using var tx = await conn.BeginTransactionAsync(ct);

        foreach (var rule in rules)
        {
            // The upsert is keyed on (company_id, kind) and sets is_deleted back to false, so a
            // soft-deleted row is revived rather than duplicated. Kinds left out of the request
            // keep whatever row they already have.
            await conn.ExecuteAsync(
                """
                INSERT INTO reminder_rule (company_id, kind, is_enabled, lead_days, repeat_days, notify_roles, notify_user_ids, updated_by)
                VALUES (@CompanyId, @Kind, @Enabled, @Days, @RepeatDays, @Roles, @Users, @Actor)
                ON CONFLICT (company_id, kind) DO UPDATE
                  SET is_enabled = EXCLUDED.is_enabled, lead_days = EXCLUDED.lead_days, repeat_days = EXCLUDED.repeat_days,
                      notify_roles = EXCLUDED.notify_roles, notify_user_ids = EXCLUDED.notify_user_ids,
                      is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new
                {
                    CompanyId = companyId,
                    rule.Kind,
                    Enabled = rule.Enabled,
                    Days = rule.Days,
                    RepeatDays = rule.RepeatDays,
                    Roles = (rule.Roles ?? []).Distinct().ToArray(),
                    Users = (rule.UserIds ?? []).Distinct().ToArray(),
                    Actor = actor,
                },
                transaction: tx);
        }

        await tx.CommitAsync(ct);

        // The audit entry is written only after the commit and lists only the kinds sent in this
        // request, split by their enabled flag.
        await audit.WriteAsync("settings.reminders.saved", "reminder_rule", null,
            new
            {
                On = rules.Where(r => r.Enabled).Select(r => r.Kind).ToArray(),
                Off = rules.Where(r => !r.Enabled).Select(r => r.Kind).ToArray(),
            }, ct);

        // Re-reading returns the merged view with fresh Customised flags instead of echoing the
        // request.
        return await GetRulesAsync(db, scope, ct);
    }

    /// <summary>Check now, without waiting for the nightly run.</summary>
    public static async Task<IResult> RunNowAsync(
        NpgsqlDataSource db, RequestScope scope, IAuditWriter audit,
        Microsoft.Extensions.Logging.ILogger<ReminderService> log, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);

        // DateTime.Now uses the server's local clock, so the run date is the server's calendar
        // day, not UTC.
        var result = await ReminderEngine.RunAsync(db, companyId, DateOnly.FromDateTime(DateTime.Now), log, ct);

        await audit.WriteAsync("settings.reminders.run", "reminder_rule", null,
            new { result.Ran, Told = result.Kinds.Sum(k => k.Told), Personal = result.PersonalDelivered }, ct);

        return Results.Ok(result);
    }

    /// <summary>The signed-in person's own reminders - every one of them, open and done.</summary>
    public static async Task<IResult> ListMineAsync(
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor? users, CancellationToken ct)
    {
        // When there is no accessor or no signed-in user, this returns an empty list. AddMineAsync
        // and ChangeMineAsync answer the same case with Forbidden instead.
        var actor = users is null ? null : await users.GetAsync(ct);
        if (actor is null) return Results.Ok(Array.Empty<PersonalReminderDto>());

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Booleans sort false first, so open reminders come before done ones, then by date, then
        // by creation time. Only the first 200 are returned, and Told becomes true once
        // notified_at has been set.
        var rows = await conn.QueryAsync<PersonalReminderDto>(
            """
            SELECT id AS Id, remind_on::text AS RemindOn, note AS Note, is_done AS IsDone, (notified_at IS NOT NULL) AS Told
            FROM personal_reminder
            WHERE company_id = @CompanyId AND user_id = @UserId AND NOT is_deleted
            ORDER BY is_done, remind_on, created_at
            LIMIT 200
            """, new { CompanyId = companyId, UserId = actor.UserId });

        return Results.Ok(rows.AsList());
    }

    public static async Task<IResult> AddMineAsync(
        AddPersonalRequest req, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor? users,
        CancellationToken ct)
    {
        var actor = users is null ? null : await users.GetAsync(ct);
        if (actor is null) return ApiErrors.Forbidden("A signed-in user is required.");

        // Trimming happens before both checks, so a note of only spaces is rejected and the
        // 500-character limit applies to the trimmed text.
        var note = req.Note?.Trim();
        if (string.IsNullOrEmpty(note)) return ApiErrors.Validation("note is required.");
        if (note.Length > 500) return ApiErrors.Validation("note must be 500 characters or fewer.");

        // The exact format rejects a null date and months or days written without a leading zero.
        if (!DateOnly.TryParseExact(req.RemindOn?.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var on))
            return ApiErrors.Validation("remindOn must be a date (yyyy-MM-dd).");

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // The date is sent as invariant yyyy-MM-dd text and cast to date in SQL. The user is
        // recorded as both owner and updated_by.
        var id = await conn.ExecuteScalarAsync<Guid>(
            """
            INSERT INTO personal_reminder (company_id, user_id, remind_on, note, updated_by)
            VALUES (@CompanyId, @UserId, @On::date, @Note, @UserId) RETURNING id
            """,
            new { CompanyId = companyId, UserId = actor.UserId, On = on.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Note = note });

        // The response is built from local values rather than re-read, with IsDone and Told both
        // false because the row was just created.
        return Results.Created($"/api/v1/notifications/reminders/{id}",
            new PersonalReminderDto(id, on.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), note, false, false));
    }

    /// <summary>Marking one done also closes the notification that raised it.</summary>
    public static Task<IResult> DoneMineAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor? users, CancellationToken ct) =>
        ChangeMineAsync(id, "is_done = true, done_at = now()", db, scope, users, ct);

    public static Task<IResult> DeleteMineAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor? users, CancellationToken ct) =>
        ChangeMineAsync(id, "is_deleted = true", db, scope, users, ct);

    /// <summary>
    /// The set fragment is spliced into the SQL text; the only callers pass the two fixed fragments
    /// from DoneMineAsync and DeleteMineAsync.
    /// </summary>
    private static async Task<IResult> ChangeMineAsync(
        Guid id, string set, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor? users,
        CancellationToken ct)
    {
        var actor = users is null ? null : await users.GetAsync(ct);
        if (actor is null) return ApiErrors.Forbidden("A signed-in user is required.");

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // Filtering on user, company and NOT is_deleted means someone else's reminder, a deleted
        // one, or a second delete matches no rows. is_done is not filtered, so marking done again
        // still updates and returns OK.
        var n = await conn.ExecuteAsync(
            $"UPDATE personal_reminder SET {set}, updated_by = @UserId " +
            "WHERE id = @Id AND company_id = @CompanyId AND user_id = @UserId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = actor.UserId });

        // No matching row gives NotFound; otherwise only the id is returned.
        return n == 0 ? ApiErrors.NotFound("Reminder not found.") : Results.Ok(new { Id = id });
    }
}
