using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// Writes a job's workshop work: the technician list, who is assigned to the job's lines, who is
/// clocked in on which line, the markers on lines and parts, manual time, voids and sublet marks.
/// Each write is an event; a retried request with the same idempotency key is recognised and not
/// written twice.
///
/// A worker can reach these calls, so the rules are checked on the server, not the button: the
/// job is open, the lines chosen all belong to it, only a manager acts for another technician.
///
/// Advisory xact locks are taken technician first, then job.
/// </summary>
internal static class GarageWorkStore
{
    internal const string TechnicianTable = "garage_technician";
    private const string IdempotencyIndex = "ux_garage_work_event_idempotency";
    internal const int MaxLinesPerCall = 200;
    internal const int MaxTechniciansPerCall = 20;

    private static readonly Regex KeyPattern = new(
        "^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);

    // A timestamp that carries its own time zone.
    private static readonly Regex ExplicitOffset = new(
        @"(Z|z|[+-]\d{2}(:?\d{2})?)$", RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>The longest a manual entry may be: 16 hours.</summary>
    internal static readonly decimal MaxManualHours = 16m;

    private static string? Trimmed(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? CheckKey(string? key)
    {
        var k = Trimmed(key);
        if (k is not null && !KeyPattern.IsMatch(k))
            throw WorkshopException.Invalid("IDEMPOTENCY_KEY_INVALID",
                "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'.");
        return k;
    }

    /// <summary>
    /// The hash compared against the one already stored for the same key, so a key used again for a
    /// different request is told apart from a replay of the same one.
    /// </summary>
    private static string PayloadHash(string route, Guid scopeId, object request)
    {
        // Route and job id are in the hash, so the same key sent with the same body to another
        // route or job is a conflict rather than a replay. Callers clear the key before hashing,
        // so the key itself never changes the hash.
        var text = $"{route}|{scopeId:D}|{JsonSerializer.Serialize(request, request.GetType(), WebJson)}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    private static string Note(string? note)
    {
        var n = Trimmed(note) ?? "";
        if (n.Length > 300)
            throw WorkshopException.Invalid("NOTE_TOO_LONG", "The note can be at most 300 characters.");
        return n;
    }

    /// <summary>Why a manual entry or a void is made. Required, because these are the entries a manager corrects after the fact.</summary>
    private static string Reason(string? reason)
    {
        var r = Trimmed(reason);
        if (r is null || r.Length < 3 || r.Length > 300)
            throw WorkshopException.Invalid("REASON_REQUIRED", "Type why, in 3 to 300 characters.");
        return r;
    }

    /// <summary>
    /// A point in time from the page, with its time zone. Unreadable is null, never silently today.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        // Requires a date-time (with a 'T') that ends in Z or an offset such as +05:30, -0800 or
        // +05; anything else is null, never read as server local time.
        if (!s.Contains('T') || !ExplicitOffset.IsMatch(s)) return null;
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var when) ? when : null;
    }

    private static Task TechnicianLockAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid technicianId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
            SELECT pg_advisory_xact_lock(hashtextextended('talroria-garage-technician:' || @Id::text, 0))
            """, new { Id = technicianId }, tx, cancellationToken: ct));

    private static Task JobLockAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid jobId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
            SELECT pg_advisory_xact_lock(hashtextextended('talroria-garage-workshop:' || @Id::text, 0))
            """, new { Id = jobId }, tx, cancellationToken: ct));

    /// <summary>The job card itself, with branch and workflow, or a not-found the page can show.</summary>
    internal static async Task<GarageEstimatesApi.JobRow> JobAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, WorkCaller who, Guid jobId, CancellationToken ct)
    {
        var (job, refusal) = await GarageEstimatesApi.LoadJobAsync(
            conn, tx, who.CompanyId, jobId, who.User, false, ct);
        if (refusal is not null) throw new WorkshopException(refusal);
        return job;
    }

    /// <summary>
    /// The job is still open for work. A closed one says why; a cancelled one accepts nothing.
    /// Where allowed, a delivered job still accepts the entry.
    /// </summary>
    internal static void RequireOpen(GarageEstimatesApi.JobRow job, bool allowDelivered = false)
    {
        // The display number, used only in the refusal messages.
        var no = GarageWorkReader.BaseNo(job.DocNo);
        // Only SUBMITTED and AMENDED are open; every other status falls into the second message,
        // including statuses other than a cancelled one.
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
            throw WorkshopException.Conflict("JOB_NOT_OPEN",
                job.Status == "DRAFT" ? $"Job card {no} is a draft. Submit the job first."
                                      : $"Job card {no} is cancelled; nothing can be recorded on it.");
        // A terminal workflow state closes the job, except DELIVERED when the caller allows it;
        // only manual time, voids and sublet marks allow it.
        if (job.WorkflowTerminal && !(allowDelivered && job.WorkflowState == "DELIVERED"))
            throw WorkshopException.Conflict("JOB_CLOSED",
                $"Job card {no} is {job.WorkflowStateName ?? job.WorkflowState}; the workshop is closed for it.");
    }

    /// <summary>The rules' verdict for a work action, turned into the one refusal the page shows.</summary>
    internal static void RequireAllowed(GarageEstimatesApi.JobRow job, string action,
        IReadOnlyList<WorkLine> lines)
    {
        // Only status, workflow state and whether any line is billable come from the job; every
        // other fact is a fixed value, so the rules judge the workflow alone.
        var verdict = JobActionRules.Evaluate(new JobRuleFacts(
            DocStatus: job.Status,
            State: job.WorkflowState,
            ApprovedWork: lines.Any(l => l.Billable)),
            action);
        if (!verdict.Allowed) throw new WorkshopException(GarageJobRules.Refusal(verdict));
    }

    /// <summary>
    /// The lines chosen, each one of this job. This is what stops a call being pointed at someone
    /// else's job through the line ids.
    /// </summary>
    private static WorkLine LineOf(IReadOnlyList<WorkLine> lines, Guid key)
        => lines.FirstOrDefault(l => l.LineKey == key)
           ?? throw WorkshopException.Invalid("WORK_LINE_UNKNOWN",
               "That line is not on this job's work order.");

    private static async Task<GarageWorkReader.TechnicianRow> TechnicianAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, WorkCaller who, Guid id,
        bool requireActive, CancellationToken ct)
    {
        // The technician is looked up by id within the caller's company, on board or not; an id
        // from another company is reported as unknown.
        var all = await GarageWorkReader.TechniciansAsync(conn, tx, who.CompanyId, active: null, ct, id);
        var t = all.FirstOrDefault() ?? throw WorkshopException.Invalid("TECHNICIAN_UNKNOWN",
                    "That person is not on the technician list.");
        if (requireActive && !t.OnBoard)
            throw WorkshopException.Invalid("TECHNICIAN_INACTIVE",
                GarageInactiveRefusal.Words("Technician", t.Name));
        return t;
    }

    /// <summary>
    /// The one technician a login user may act for: the employee that names that login user, if
    /// there is one.
    /// </summary>
    internal static Task<Guid?> OwnTechnicianAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        WorkCaller who, CancellationToken ct)
        => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT t.id FROM garage_technician t JOIN employee e ON e.id = t.employee_id
            WHERE t.company_id = @CompanyId AND NOT t.is_deleted AND NOT e.is_deleted AND e.app_user_id = @UserId
            ORDER BY (t.is_active AND e.is_active) DESC, e.code
            LIMIT 1
            """, new { CompanyId = who.CompanyId, UserId = who.UserId }, tx, cancellationToken: ct));

    private static string? Skill(string? skill)
    {
        var s = Trimmed(skill);
        if (s is not null && s.Length > 40)
            throw WorkshopException.Invalid("SKILL_INVALID", "The skill can be at most 40 characters.");
        return s;
    }

    private static decimal? CostRate(decimal? rate)
    {
        // Example: 12.5 and 0 pass; 12.34567 (five decimals) or -1 is refused.
        if (rate is < 0 or > 99_999_999 || decimal.Round(rate.Value, 4) != rate)
            throw WorkshopException.Invalid("COST_RATE_INVALID",
                "The cost rate must be 0 or more, with at most 4 decimals.");
        return rate;
    }

    /// <summary>Only the rate needs the gate the page hides it behind; the rest is the plain manage permission.</summary>
    private static void RequireRateRight(WorkCaller who)
    {
        if (!who.CanSeeRate)
            throw WorkshopException.Forbidden(
                "Missing permission garage.prices.view and the right to see costs (both are needed for a cost rate).");
    }

    internal static async Task<Guid> CreateTechnicianAsync(
        NpgsqlConnection conn, WorkCaller who, CreateTechnicianRequest req, CancellationToken ct)
    {
        // The permission is checked before any other validation, so a caller without it never
        // learns whether the rate was valid.
        if (req.CostRate is not null) RequireRateRight(who);
        var skill = Skill(req.Skill);
        var rate = req.CostRate is null ? (decimal?)null : CostRate(req.CostRate);

        var employeeId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM employee WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = req.EmployeeId, CompanyId = who.CompanyId }, cancellationToken: ct));
        if (employeeId is null)
            throw WorkshopException.Invalid("EMPLOYEE_UNKNOWN", "Choose an employee of this company.");

        if (req.AppUserId is { } linkedUser)
            await CheckLoginLinkAsync(conn, who, req.EmployeeId, linkedUser, ct);

        // The error IS the answer: two tabs creating the same technician at once, the loser is
        // told which one is already there, never shown a 500.
        var already = await AlreadyAsync();
        // Checked before the transaction so the usual case answers with the existing id without
        // attempting the insert.
        if (already is not null) throw already;

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO garage_technician (company_id, employee_id, skill, cost_rate, updated_by)
                VALUES (@CompanyId, @EmployeeId, @Skill, @Rate, @UserId)
                RETURNING id
                """, new { CompanyId = who.CompanyId, EmployeeId = req.EmployeeId,
                          Skill = skill, Rate = rate, UserId = who.UserId }, tx, cancellationToken: ct));
            // The login named here becomes the employee's sign-in, if the employee has none yet.
            if (req.AppUserId is { } loginId)
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE employee SET app_user_id = @LoginId, updated_by = @UserId
                    WHERE id = @EmployeeId AND company_id = @CompanyId AND app_user_id IS NULL AND NOT is_deleted
                    """, new { LoginId = loginId, EmployeeId = req.EmployeeId,
                               CompanyId = who.CompanyId, UserId = who.UserId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return id;
        }
        catch (PostgresException e) when (e.SqlState == "23505")
        {
            await tx.RollbackAsync(ct);
            var another = await AlreadyAsync();
            // Reached only when the insert broke a unique rule but no technician row for this
            // employee is found afterwards; the violation came from a different rule, so it is
            // rethrown wrapped rather than shown as an existing technician.
            throw another ?? throw new InvalidOperationException("garage_technician unique violation without a row", e);
        }

        async Task<WorkshopException?> AlreadyAsync()
        {
            var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM garage_technician WHERE company_id = @CompanyId AND employee_id = @EmployeeId
                """, new { CompanyId = who.CompanyId, EmployeeId = req.EmployeeId }, cancellationToken: ct));
            return existing is { } found
                ? new WorkshopException(409, "TECHNICIAN_EXISTS", "This employee is already a technician.", found)
                : null;
        }
    }

    /// <summary>
    /// Quick add from the staff page: an employee the company already has is matched by name and
    /// made a technician; a stranger is created as an employee first, with the next EMP code. One
    /// transaction: nobody is left behind as an employee nobody set up.
    /// </summary>
    internal static async Task<Guid> CreateQuickTechnicianAsync(
        NpgsqlConnection conn, WorkCaller who, QuickTechnicianRequest req, CancellationToken ct)
    {
        var name = Trimmed(req.Name);
        if (name is null || name.Length < 2 || name.Length > 120)
            throw WorkshopException.Invalid("NAME_REQUIRED", "Type the technician's name (2 to 120 characters).");
        var mobile = Trimmed(req.Mobile);
        if (mobile is not null && mobile.Length > 30)
            throw WorkshopException.Invalid("MOBILE_INVALID", "The mobile number can be at most 30 characters.");
        if (req.CostRate is not null) RequireRateRight(who);
        var rate = req.CostRate is null ? (decimal?)null : CostRate(req.CostRate);
        var skill = Skill(req.Skill);
        var photo = Trimmed(req.Photo);
        // Only an inline image data URL is accepted, capped at 300,000 characters.
        if (photo is not null && (!photo.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || photo.Length > 300_000))
            throw WorkshopException.Invalid("PHOTO_INVALID", "The photo must be a small picture.");

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

        // The next EMP number of this company: serialised per company, so two people on the same
        // staff page do not meet the same number.
        await conn.ExecuteAsync(new CommandDefinition("""
            SELECT pg_advisory_xact_lock(hashtextextended('talroria-garage-employee-code:' || @C::text, 0))
            """, new { C = who.CompanyId }, tx, cancellationToken: ct));

        // Matched by trimmed name, ignoring case; with several matches the active one with the
        // lowest code is taken.
        var employeeId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM employee WHERE company_id = @CompanyId AND NOT is_deleted AND lower(btrim(name)) = lower(@Name)
            ORDER BY is_active DESC, code LIMIT 1
            """, new { CompanyId = who.CompanyId, Name = name }, tx, cancellationToken: ct));
        if (employeeId is not null)
        {
            // A person the company already has. One technician per employee.
            var already = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM garage_technician WHERE company_id = @CompanyId AND employee_id = @EmployeeId
                """, new { CompanyId = who.CompanyId, EmployeeId = employeeId }, tx, cancellationToken: ct));
            if (already is not null)
                throw new WorkshopException(409, "TECHNICIAN_EXISTS",
                    $"{name} is already a technician.", already);
        }
        else
        {
            // A stranger: the next EMP code, counted from the codes already there (not the row
            // count, so a deleted employee does not hand its code out again).
            var number = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
                SELECT COALESCE(MAX(substring(code from '^EMP-(\d+)$')::int), 0) + 1 FROM employee
                WHERE company_id = @CompanyId AND code ~ '^EMP-\d+$'
                """, new { CompanyId = who.CompanyId }, tx, cancellationToken: ct));
            employeeId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO employee (company_id, code, name, is_active, updated_by) VALUES (@CompanyId, @Code, @Name, true, @UserId)
                RETURNING id
                """, new { CompanyId = who.CompanyId, Code = $"EMP-{number:000}", Name = name, UserId = who.UserId }, tx, cancellationToken: ct));
        }

        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO garage_technician (company_id, employee_id, skill, cost_rate, mobile, photo, updated_by)
            VALUES (@CompanyId, @EmployeeId, @Skill, @Rate, @Mobile, @Photo, @UserId)
            RETURNING id
            """, new { CompanyId = who.CompanyId, EmployeeId = employeeId, Skill = skill,
                       Rate = rate, Mobile = mobile, Photo = photo, UserId = who.UserId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// The technician's employee must be unlinked OR already linked to this login, and the login
    /// must not already answer for someone else — one login, one employee.
    /// </summary>
    private static async Task CheckLoginLinkAsync(NpgsqlConnection conn, WorkCaller who,
        Guid employeeId, Guid loginId, CancellationToken ct)
    {
        // Either permission suffices; linking is refused before the login or the employee is even
        // looked up.
        if (!who.Has("employees.amend") && !who.Has("security.amend"))
            throw WorkshopException.Forbidden(
                "Missing permission employees.amend or security.amend (linking a login to an employee).");
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (SELECT 1 FROM app_user WHERE id = @Id AND is_active AND NOT is_deleted)
            """, new { Id = loginId }, cancellationToken: ct));
        if (!exists)
            throw WorkshopException.Invalid("USER_UNKNOWN", "Choose an active login user.");

        var current = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT app_user_id FROM employee WHERE id = @Id AND company_id = @CompanyId
            """, new { Id = employeeId, CompanyId = who.CompanyId }, cancellationToken: ct));
        if (current.HasValue && current.Value != loginId)
            throw WorkshopException.Conflict("USER_LINKED",
                "This employee already signs in with another login. Change it on the employee card.");

        var takenBy = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT name FROM employee
            WHERE company_id = @CompanyId AND app_user_id = @LoginId AND id <> @EmployeeId AND NOT is_deleted
            LIMIT 1
            """, new { CompanyId = who.CompanyId, LoginId = loginId, EmployeeId = employeeId }, cancellationToken: ct));
        if (takenBy is not null)
            throw WorkshopException.Conflict("USER_LINKED",
                $"This login is already linked to {takenBy}.");
    }

    internal static async Task UpdateTechnicianAsync(NpgsqlConnection conn, WorkCaller who,
        Guid id, UpdateTechnicianRequest req, CancellationToken ct)
    {
        if (req.CostRate is not null || req.ClearCostRate) RequireRateRight(who);
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

        await TechnicianLockAsync(conn, tx, id, ct);
        // Locked with FOR UPDATE, so the row version compared below cannot change before the
        // update.
        var cur = await conn.QuerySingleOrDefaultAsync<(string? Skill, decimal? CostRate, bool IsActive, long RowVersion)?>(new CommandDefinition("""
            SELECT skill, cost_rate, is_active, row_version FROM garage_technician
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            FOR UPDATE
            """, new { Id = id, CompanyId = who.CompanyId }, tx, cancellationToken: ct))
         ?? throw WorkshopException.NotFound("NOT_FOUND", $"Technician {id} not found.");
        if (cur.RowVersion != req.RowVersion)
            throw WorkshopException.Conflict("ROW_VERSION_CONFLICT",
                "This technician was changed by someone else. Reload and try again.");

        // Clear wins over a new value, and a field left out keeps what is stored.
        var skill = req.ClearSkill ? null : req.Skill is not null ? Skill(req.Skill) : cur.Skill;
        var rate = req.ClearCostRate ? null : req.CostRate is not null ? CostRate(req.CostRate) : cur.CostRate;
        var active = req.IsActive ?? cur.IsActive;

        // Deactivating a technician who is still clocked in would leave a clock that never stops;
        // one still in use elsewhere is refused too.
        if (cur.IsActive && active == false)
        {
            // Clock events are read for the moment the change is made, under the technician lock,
            // so a clock-in cannot start between this check and the update.
            var still = WorkTime.Replay(id, await GarageWorkReader.ClockEventsAsync(
                conn, tx, who.CompanyId, new[] { id }, DateTimeOffset.UtcNow, ct), DateTimeOffset.UtcNow);
            if (still.Running)
            {
                var jobNo = await JobNoAsync(conn, tx, still.JobId, ct);
                throw WorkshopException.Conflict("CLOCK_STILL_RUNNING",
                    $"This technician is still clocked in on {jobNo}. Clock out first.");
            }
            // Other uses of the technician are checked only when it is being deactivated; editing
            // skill or rate never runs this check.
            var blocker = await MasterActive.BlockerAsync(conn, tx, who.CompanyId, who.UserId, "technician", id, false, ct);
            if (blocker is not null) throw WorkshopException.Conflict("MASTER_IN_USE", blocker);
        }

        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE garage_technician SET skill = @Skill, cost_rate = @Rate, is_active = @Active, updated_by = @UserId
            WHERE id = @Id
            """, new { Id = id, Skill = skill, Rate = rate, Active = active, UserId = who.UserId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    private static async Task<string> JobNoAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid? jobId, CancellationToken ct)
    {
        var no = jobId is null ? null : await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT doc_no FROM doc WHERE id = @Id
            """, new { Id = jobId.Value }, tx, cancellationToken: ct));
        return GarageWorkReader.BaseNo(no);
    }

    /// <summary>
    /// Writes one event and returns its timestamp (the database clock unless the caller gave the
    /// time it actually happened). One INSERT, so the idempotency constraint on the table is the
    /// single place a retried request is recognised.
    /// </summary>
    private static async Task<DateTimeOffset> InsertAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        WorkCaller who, Guid jobId, Guid? branchId, NewEvent e, string? key, string hash,
        CancellationToken ct)
    {
        var at = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition("""
            INSERT INTO garage_work_event (company_id, branch_id, garage_job_id, kind, garage_technician_id, garage_line_key, ref_doc_id,
                                           voids_id, est_hours, occurred_at, is_manual, note, recorded_by, idempotency_key, payload_hash,
                                           updated_by)
            VALUES (@CompanyId, @BranchId::uuid, @JobId, @Kind, @TechnicianId::uuid, @LineKey::uuid, @RefDocId::uuid, @VoidsId::uuid,
                    @EstHours::numeric, COALESCE(@OccurredAt::timestamptz, clock_timestamp()), @IsManual, @Note, @UserId, @Key::text, @Hash,
                    @UserId)
            RETURNING occurred_at
            """, new
        {
            CompanyId = who.CompanyId, BranchId = branchId, JobId = jobId, e.Kind, e.TechnicianId,
            e.LineKey, e.RefDocId, e.VoidsId, e.EstHours, OccurredAt = e.OccurredAt?.ToUniversalTime(), e.IsManual,
            e.Note, UserId = who.UserId, Key = key, Hash = hash
        }, tx, cancellationToken: ct));
        // The database value is read as a DateTime with no kind; it is taken as UTC because
        // timestamptz is returned in UTC.
        return new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc));
    }

    /// <summary>
    /// Has this key already written an event for the same request? If the request differs,
    /// that is a conflict, not a replay. Reading inside the same transaction keeps the lookup
    /// and the write together.
    /// </summary>
    private static async Task<bool> SeenAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, string? key, string hash, CancellationToken ct)
    {
        if (key is null) return false;
        // The oldest row with this key gives the hash; every row one call writes shares the same
        // key and hash.
        var prior = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT payload_hash FROM garage_work_event WHERE company_id = @CompanyId AND idempotency_key = @Key
            ORDER BY recorded_at LIMIT 1
            """, new { CompanyId = companyId, Key = key }, tx, cancellationToken: ct));
        if (prior is null) return false;
        if (prior != hash)
            throw WorkshopException.Conflict("IDEMPOTENCY_CONFLICT",
                "This request key was already used for a different request.");
        return true;
    }

    /// <summary>
    /// Two tabs saving at once both pass the "is this open?" check under READ COMMITTED. A unique
    /// violation carrying the same request's key IS the answer: that is the winner saying what
    /// happened, and the loser is replayed instead of failing.
    /// </summary>
    private static async Task<T> KeyedAsync<T>(NpgsqlConnection conn, Guid companyId,
        string? key, string hash, Func<Task<T>> body, Func<Task<T>> replay, CancellationToken ct)
    {
        try
        {
            return await body();
        }
        catch (PostgresException e) when (key is not null && e.SqlState == "23505"
                                          && e.ConstraintName == IdempotencyIndex)
        {
            // Outside the failed transaction, so the lookup uses no transaction. A key whose
            // stored hash differs throws a conflict; a key with no stored row means the violation
            // was not this request's, and the original error is rethrown.
            if (!await SeenAsync(conn, null, companyId, key, hash, ct)) throw;
            return await replay();
        }
    }

    private static (List<Guid> LineKeys, List<Guid> TechnicianIds) Targets(
        List<Guid>? lineKeys, List<Guid>? technicianIds)
    {
        // Duplicates are dropped before the limits, so a repeated id counts once. Example: 201 ids
        // with one duplicate pass as 200.
        var lk = (lineKeys ?? new List<Guid>()).Distinct().ToList();
        var tc = (technicianIds ?? new List<Guid>()).Distinct().ToList();
        if (lk.Count == 0) throw WorkshopException.Invalid("LINE_KEYS_REQUIRED", "Choose at least one line.");
        if (lk.Count > MaxLinesPerCall)
            throw WorkshopException.Invalid("LINE_KEYS_REQUIRED", $"Choose at most {MaxLinesPerCall} lines at once.");
        if (tc.Count == 0) throw WorkshopException.Invalid("TECHNICIANS_REQUIRED", "Choose at least one technician.");
        if (tc.Count > MaxTechniciansPerCall)
            throw WorkshopException.Invalid("TECHNICIANS_REQUIRED",
                $"Choose at most {MaxTechniciansPerCall} technicians at once.");
        return (lk, tc);
    }

    internal static async Task<int> AssignAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkAssignRequest req, CancellationToken ct)
    {
        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("assign", jobId, req with { IdempotencyKey = null });
        var (lineKeys, technicianIds) = Targets(req.LineKeys, req.TechnicianIds);
        // Example: 1.25 passes; 0, 1000 or 1.255 is refused.
        if (req.EstHours is { } h && (h <= 0 || h > 999 || decimal.Round(h, 2) != h))
            throw WorkshopException.Invalid("EST_HOURS_INVALID", "Planned hours must be more than 0 and at most 999, with at most 2 decimals.");

        return await KeyedAsync(conn, who.CompanyId, key, hash, async () =>
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            await JobLockAsync(conn, tx, jobId, ct);
            var job = await JobAsync(conn, tx, who, jobId, ct);
            // Checked after the job lock, so a second copy of the same request waiting on that
            // lock sees the first one's events once it gets the lock, and returns 0 instead of
            // writing the same rows again.
            if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct)) return 0;
            RequireOpen(job);
            var lines = await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct);
            RequireAllowed(job, "ASSIGN", lines);
            foreach (var line in lineKeys) LineOf(lines, line);
            foreach (var tid in technicianIds) await TechnicianAsync(conn, tx, who, tid, requireActive: true, ct);

            // A pair already assigned writes nothing, unless the manager names an estimate that
            // is different from the one it has (then it is written again, as a correction).
            // Under the job lock, so the read and the write cannot be split by another save.
            var latest = WorkTime.LatestAssignments(WorkTime.Live(
                await GarageWorkReader.JobEventsAsync(conn, tx, who.CompanyId, new[] { jobId }, ct)));
            var written = 0;
            foreach (var line in lineKeys)
                foreach (var tid in technicianIds)
                {
                    // The latest live ASSIGN or UNASSIGN for each (line, technician) pair; null
                    // means the pair was never assigned.
                    var existing = latest.GetValueOrDefault((line, tid));
                    if (existing?.Kind == "ASSIGN"
                        && (req.EstHours is null || existing.EstHours == req.EstHours)) continue;
                    await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                        "ASSIGN", tid, line,
                        EstHours: req.EstHours ?? (existing?.Kind == "ASSIGN" ? existing.EstHours : null)), key, hash, ct);
                    written++;
                }
            await tx.CommitAsync(ct);
            return written;
        }, () => Task.FromResult(0), ct);
    }

    internal static async Task<int> UnassignAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkUnassignRequest req, CancellationToken ct)
    {
        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("unassign", jobId, req with { IdempotencyKey = null });
        var (lineKeys, technicianIds) = Targets(req.LineKeys, req.TechnicianIds);

        return await KeyedAsync(conn, who.CompanyId, key, hash, async () =>
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            await JobLockAsync(conn, tx, jobId, ct);
            var job = await JobAsync(conn, tx, who, jobId, ct);
            if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct)) return 0;
            RequireOpen(job);
            var lines = await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct);
            var current = WorkTime.CurrentAssignments(WorkTime.Live(
                await GarageWorkReader.JobEventsAsync(conn, tx, who.CompanyId, new[] { jobId }, ct)));
            // A line that still has a live assignment is accepted without checking it against the
            // job's lines, so a pair assigned to a line since taken off the work order can still
            // be unassigned.
            foreach (var line in lineKeys.Where(k => !current.Keys.Any(c => c.Item1 == k))) LineOf(lines, line);
            foreach (var tid in technicianIds) await TechnicianAsync(conn, tx, who, tid, requireActive: false, ct);

            // Only a pair that is assigned now writes: a retried or overlapping call finds its
            // own earlier pass done and asks for nothing more.
            var written = 0;
            foreach (var line in lineKeys)
                foreach (var tid in technicianIds)
                    if (current.ContainsKey((line, tid)))
                    {
                        await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                            "UNASSIGN", tid, line), key, hash, ct);
                        written++;
                    }
            await tx.CommitAsync(ct);
            return written;
        }, () => Task.FromResult(0), ct);
    }

    // ---- the clock ------------------------------------------------------------------------------

    /// <summary>
    /// Clock in on this job, take a break, resume, or clock out. A second IN on a different line is
    /// a switch (out there, in here); an IN for a line not approved is still taken, with a warning
    /// back; an approved job becomes in progress by itself.
    /// </summary>
    internal static async Task<WorkClockResult> ClockAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkClockRequest req, CancellationToken ct)
    {
        // A missing action becomes an empty string, which the check below refuses.
        var action = (req.Action ?? "").Trim().ToUpperInvariant();
        if (action is not ("IN" or "BREAK" or "RESUME" or "OUT"))
            throw WorkshopException.Invalid("CLOCK_ACTION_INVALID", "Action must be IN, BREAK, RESUME or OUT.");

        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("clock", jobId, req with { IdempotencyKey = null });
        var note = Note(req.Note);

        // A technician's own clock follows THAT technician, whoever the login user is. A login user
        // with no technician cannot use the workshop at all; a manager may name another one.
        var own = await OwnTechnicianAsync(conn, null, who, ct);
        Guid technicianId;
        if (req.TechnicianId is { } asked)
        {
            // When the login has no technician, own is null, so any asked id differs from it and
            // only a manager gets through.
            if (asked != own && !who.Has("garage.workshop.manage"))
                throw WorkshopException.Forbidden("Only a manager can clock another person.");
            technicianId = asked;
        }
        else
        {
            technicianId = own ?? throw WorkshopException.Invalid(
                "NO_TECHNICIAN_FOR_USER",
                "Your user is not set up as a technician. Ask your manager.");
        }

        return await KeyedAsync(conn, who.CompanyId, key, hash,
            () => ClockCoreAsync(conn, who, jobId, technicianId, action, req, note, key, hash, ct),
            () => ReplayClockAsync(conn, who, jobId, technicianId, key, ct), ct);
    }

    private static async Task<WorkClockResult> ClockCoreAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, Guid technicianId, string action,
        WorkClockRequest req, string note, string key, string hash, CancellationToken ct)
    {
        // The technician first, then the job: the order every call in this module takes, so two
        // calls the other way round cannot wait on each other.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The job is read only after the technician's lock, so the job state seen is the one at
        // the time the lock is held.
        await TechnicianLockAsync(conn, tx, technicianId, ct);
        var job = await JobAsync(conn, tx, who, jobId, ct);
        if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct))
        {
            // A retry of a call already written: answered from the stored entry and the clock as
            // it stands now.
            await tx.RollbackAsync(ct);
            return await ReplayClockAsync(conn, who, jobId, technicianId, key, ct);
        }
        // Only IN needs an active technician; an inactive technician can still take a break,
        // resume or clock out of a running session.
        var technician = await TechnicianAsync(conn, tx, who, technicianId, requireActive: action == "IN", ct);

        var now = DateTimeOffset.UtcNow;
        var clock = WorkTime.Replay(technicianId, await GarageWorkReader.ClockEventsAsync(
            conn, tx, who.CompanyId, new[] { technicianId }, now, ct), now);
        var warnings = new List<string>();
        var moved = false;
        DateTimeOffset at;

        // Looked up once, before the switch, because both the IN refusal and RequireClock put this
        // number in their messages.
        var sessionJobNo = clock.JobId is { } onJobId ? await JobNoAsync(conn, tx, onJobId, ct) : "";

        void RequireClock(string? wanted)
        {
            // The order of the checks decides which message is shown: the wrong job first, then no
            // session at all, then the wrong state for the action asked.
            if (clock.Running && clock.JobId != jobId)
                throw WorkshopException.Conflict("CLOCK_NOT_RUNNING",
                    $"{technician.Name} is clocked in on {sessionJobNo}, not on this job.");
            if (!clock.Running)
                throw WorkshopException.Conflict("CLOCK_NOT_RUNNING",
                    $"{technician.Name} is not clocked in on this job.");
            if (wanted == "IN" && clock.State != "IN")
                throw WorkshopException.Conflict("CLOCK_NOT_RUNNING", $"{technician.Name} is already on a break.");
            if (wanted == "BREAK" && clock.State != "BREAK")
                throw WorkshopException.Conflict("CLOCK_NOT_RUNNING", $"{technician.Name} is not on a break.");
        }

        switch (action)
        {
            case "IN":
                RequireOpen(job);
                var lines = await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct);
                RequireAllowed(job, "CLOCK_IN", lines);
                // A session on another job is refused, not switched; only a second IN on this same
                // job writes the CLOCK_OUT of the switch below.
                if (clock.Running && clock.JobId != jobId)
                    throw WorkshopException.Conflict("CLOCK_ALREADY_RUNNING",
                        $"{technician.Name} is already clocked in on {sessionJobNo}. Clock out there first.");
                // Compared with the raw line asked for, so clocking in again with no line while
                // running with no line also writes nothing.
                if (clock.Running && clock.State == "IN" && clock.LineKey == req.LineKey)
                {
                    // The same line again writes nothing: pressing the button again to "be sure"
                    // must not slice the clock into nothing.
                    await tx.CommitAsync(ct);
                    return new WorkClockResult("IN", GarageWorkReader.Iso(clock.SessionStart ?? now),
                        false, job.WorkflowState, new List<string>());
                }
                if (clock.Running)
                {
                    // The switch writes the CLOCK_OUT on the old line under the same key and hash
                    // as the new CLOCK_IN, so a retry finds the key and is replayed as a whole.
                    await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                        "CLOCK_OUT", technicianId, clock.LineKey, Note: "Switched to another line"),
                        key, hash, ct);
                    clock = clock with { State = "OUT" };
                    warnings.Add("LINE_SWITCHED");
                }
                if (req.LineKey is { } lk)
                {
                    // Reads the lines again rather than using the list above, so the
                    // LINE_NOT_APPROVED warning comes from the same read as the check that the
                    // line is on this job.
                    var work = LineOf(await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct), lk);
                    if (!work.Billable) warnings.Add("LINE_NOT_APPROVED");
                }
                at = await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                    "CLOCK_IN", technicianId, req.LineKey, Note: note), key, hash, ct);
                clock = clock with { State = "IN" };
                // Uses the workflow state read at the start of the call; StartWorkAsync checks the
                // state again itself and does nothing unless the job is still approved.
                if (job.WorkflowState == "APPROVED")
                    moved = await StartWorkAsync(conn, tx, who, jobId, ct, "Work started (first clock-in)");
                break;

            case "BREAK":
                RequireOpen(job);
                RequireClock("IN");
                at = await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                    "BREAK", technicianId, clock.LineKey, Note: note), key, hash, ct);
                clock = clock with { State = "BREAK" };
                break;

            case "RESUME":
                RequireOpen(job);
                RequireClock("BREAK");
                at = await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                    "RESUME", technicianId, clock.LineKey, Note: note), key, hash, ct);
                clock = clock with { State = "IN" };
                break;

            default: // OUT
                // OUT has no RequireOpen: a technician can always leave a job that was closed
                // while the clock was running.
                RequireClock(null);
                // A line ticked done here must be a line of this job while the job is open; on a
                // closed job the clock-out still goes through, with a warning.
                Guid? doneLine = null;
                // The same rule as RequireOpen, written out so a closed job gives a warning here
                // instead of a refusal.
                var jobOpen = job.Status is "SUBMITTED" or "AMENDED" && !job.WorkflowTerminal;
                if (req.LineDone)
                {
                    // The line asked for first, then the line the clock runs on; with neither,
                    // nothing can be marked done and the call is refused before anything is
                    // written.
                    var line = req.LineKey ?? clock.LineKey
                               ?? throw WorkshopException.Invalid("WORK_LINE_REQUIRED", "Choose the line that is done.");
                    doneLine = line;
                    if (jobOpen)
                        LineOf(await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct), line);
                }
                at = await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                    "CLOCK_OUT", technicianId, clock.LineKey, Note: note), key, hash, ct);
                if (doneLine is { } h)
                {
                    if (!jobOpen)
                    {
                        warnings.Add("JOB_CLOSED");
                    }
                    else
                    {
                        // The job lock is only taken here, after the technician lock, keeping the
                        // technician-then-job order; the done flags are read under it so a
                        // LINE_DONE from another call is not written twice.
                        await JobLockAsync(conn, tx, jobId, ct);
                        var done = WorkTime.DoneLines(WorkTime.Live(
                            await GarageWorkReader.JobEventsAsync(conn, tx, who.CompanyId, new[] { jobId }, ct)));
                        if (!done.GetValueOrDefault(h))
                            await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                                "LINE_DONE", technicianId, h), key, hash, ct);
                    }
                }
                clock = clock with { State = "OUT" };
                break;
        }

        // Read again after the writes, because StartWorkAsync may have moved the job out of
        // approved in this transaction.
        var workflowState = await conn.ExecuteScalarAsync<string>(new CommandDefinition("""
            SELECT workflow_state FROM doc WHERE id = @Id
            """, new { Id = jobId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return new WorkClockResult(clock.State, GarageWorkReader.Iso(at), moved, workflowState, warnings);
    }

    /// <summary>
    /// Moves an approved job to in progress the first time work is recorded on it. The move is
    /// found by where it leads to, preferring the start-work action.
    /// </summary>
    private static async Task<bool> StartWorkAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, WorkCaller who, Guid jobId, CancellationToken ct,
        string why = "Work started (first clock-in)")
    {
        var position = await WorkflowEngine.PositionAsync(conn, tx, who.CompanyId, jobId, who.User, ct);
        if (position.StateCode != "APPROVED") return false;
        // The START_WORK move is preferred; otherwise any move that leads to IN_PROGRESS is used,
        // and with none the job stays approved.
        var move = position.Moves.FirstOrDefault(m => m.Code == "START_WORK" && m.ToStateCode == "IN_PROGRESS")
                   ?? position.Moves.FirstOrDefault(m => m.ToStateCode == "IN_PROGRESS");
        if (move is null) return false;

        // System-initiated: the refusal check is skipped, so work already recorded does not leave
        // the job stuck on approved.
        var (ok, _, _) = await WorkflowEngine.ApplyAsync(
            conn, tx, who.CompanyId, jobId, move.TransitionId, null,
            why, ct, systemMove: true);
        if (ok)
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc SET updated_by = @UserId WHERE id = @JobId AND company_id = @CompanyId
                """, new { UserId = who.UserId, JobId = jobId, CompanyId = who.CompanyId }, tx, cancellationToken: ct));
        return ok;
    }

    /// <summary>
    /// A replayed clock answers what the technician is doing NOW, with the time the first attempt
    /// stored, and no warnings.
    /// </summary>
    private static async Task<WorkClockResult> ReplayClockAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, Guid technicianId, string key, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var clock = WorkTime.Replay(technicianId, await GarageWorkReader.ClockEventsAsync(
            conn, null, who.CompanyId, new[] { technicianId }, now, ct), now);
        // The oldest row under this key; a switch or a clock-out with a line done stores several
        // rows, and the first one gives the time.
        var stored = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition("""
            SELECT occurred_at FROM garage_work_event WHERE company_id = @CompanyId AND idempotency_key = @Key
            ORDER BY recorded_at LIMIT 1
            """, new { CompanyId = who.CompanyId, Key = key }, cancellationToken: ct));
        var workflowState = await conn.ExecuteScalarAsync<string>(new CommandDefinition("""
            SELECT workflow_state FROM doc WHERE id = @Id
            """, new { Id = jobId }, cancellationToken: ct));
        return new WorkClockResult(clock.State,
            GarageWorkReader.Iso(new DateTimeOffset(DateTime.SpecifyKind(stored, DateTimeKind.Utc))),
            false, workflowState, new List<string>());
    }

    // ---- the marker on a part and on a line ------------------------------------------------------

    /// <summary>
    /// The person whose part or line this is: the technician in the request when given, otherwise
    /// the login user's own technician. A manager may pass anyone.
    /// </summary>
    private static async Task<Guid?> MarkerAsync(NpgsqlConnection conn, WorkCaller who,
        Guid? requested, string sentence, CancellationToken ct)
    {
        var own = await OwnTechnicianAsync(conn, null, who, ct);
        if (requested is { } asked && asked != own && !who.Has("garage.workshop.manage"))
            throw WorkshopException.Forbidden(sentence);
        return requested ?? own;
    }

    internal static async Task<int> LineDoneAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkLineDoneRequest req, CancellationToken ct)
    {
        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("line-done", jobId, req with { IdempotencyKey = null });
        var marker = await MarkerAsync(conn, who, req.TechnicianId, "Only a manager can mark another person's work.", ct);

        return await KeyedAsync(conn, who.CompanyId, key, hash, async () =>
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            // Taken only when there is a marker, and always before the job lock, in the module's
            // lock order.
            if (marker is { } t) await TechnicianLockAsync(conn, tx, t, ct);
            await JobLockAsync(conn, tx, jobId, ct);
            var job = await JobAsync(conn, tx, who, jobId, ct);
            if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct)) return 0;
            RequireOpen(job);
            var lines = await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct);
            RequireAllowed(job, "LINE_DONE", lines);
            LineOf(lines, req.LineKey);
            if (marker is { } m) await TechnicianAsync(conn, tx, who, m, false, ct);

            var written = 0;
            // Closing the line with your own clock still running on it stops it: a forgotten
            // clock-out is the most common reason a job clock never stops.
            if (req.Done && marker is { } stopping && await StopClockOnLineAsync(
                    conn, tx, who, job, stopping, req.LineKey, key, hash, ct))
                written++;
            // Done or not, against LIVE events: ticking and then un-ticking must land on
            // "not done", not on whatever the snapshot last saw.
            var done = WorkTime.DoneLines(WorkTime.Live(
                await GarageWorkReader.JobEventsAsync(conn, tx, who.CompanyId, new[] { jobId }, ct)));
            if (done.GetValueOrDefault(req.LineKey) != req.Done)
            {
                await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                    req.Done ? "LINE_DONE" : "LINE_REOPEN", marker, req.LineKey), key, hash, ct);
                written++;
                // Only when a LINE_DONE was actually written; a line already done does not try the
                // workflow move again.
                if (req.Done) await StartWorkAsync(conn, tx, who, jobId, ct, "Work started (a line was marked done)");
            }
            await tx.CommitAsync(ct);
            return written;
        }, () => Task.FromResult(0), ct);
    }

    internal static async Task<int> PartTakenAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkPartTakenRequest req, CancellationToken ct)
    {
        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("part-taken", jobId, req with { IdempotencyKey = null });
        var note = Note(req.Note);
        var marker = await MarkerAsync(conn, who, req.TechnicianId, "Only a manager can tick a part for another person.", ct);

        return await KeyedAsync(conn, who.CompanyId, key, hash, async () =>
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            await JobLockAsync(conn, tx, jobId, ct);
            var job = await JobAsync(conn, tx, who, jobId, ct);
            if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct)) return 0;
            RequireOpen(job);
            var line = LineOf(await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct), req.LineKey);
            if (!line.IsStock)
                throw WorkshopException.Invalid("WORK_LINE_NOT_STOCK", "Only stock parts can be ticked.");
            if (marker is { } t) await TechnicianAsync(conn, tx, who, t, false, ct);

            // Whether it is still out, read under the job lock so this save and the invoice
            // issue/cancel cannot be split.
            var taken = WorkTime.PartsTaken(WorkTime.Live(
                await GarageWorkReader.JobEventsAsync(conn, tx, who.CompanyId, new[] { jobId }, ct)));
            // A part already issued on an invoice cannot be put back here; the proper return is a
            // credit note.
            var invoiced = (await JobPartsIssue.LoadAsync(conn, tx, who.CompanyId,
                    [jobId], ct)).GetValueOrDefault(jobId)?.Of(req.LineKey);
            // Once an invoice has issued any quantity of the part, ticking it as taken again
            // writes nothing and returns 0, while putting it back is refused.
            if (invoiced is { IssuedQty: > 0 })
            {
                if (req.Taken) return 0;
                throw WorkshopException.Conflict("PART_ALREADY_BILLED",
                    $"Invoice {invoiced.InvoiceNos} already took this part out of the store, so it cannot be put back here. Cancel the invoice or make a credit note that returns the part.");
            }
            // The wanted state is already the live state, so a retry or a double tick writes
            // nothing.
            if (taken.GetValueOrDefault(req.LineKey) == req.Taken) return 0;

            await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                req.Taken ? "PART_TAKEN" : "PART_RETURNED", marker, req.LineKey, Note: note), key, hash, ct);
            await tx.CommitAsync(ct);
            return 1;
        }, () => Task.FromResult(0), ct);
    }

    /// <summary>
    /// Closes this technician's clock on this job, if it is running on the line being closed (or on
    /// any line, when the whole job is being finished).
    /// </summary>
    private static async Task<bool> StopClockOnLineAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        WorkCaller who, GarageEstimatesApi.JobRow job, Guid technicianId, Guid? lineKey,
        string key, string hash, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var clock = WorkTime.Replay(technicianId, await GarageWorkReader.ClockEventsAsync(
            conn, tx, who.CompanyId, new[] { technicianId }, now, ct), now);
        // A null lineKey matches a session on any line of this job, which is how FinishAsync stops
        // the clock; a session on another job is never closed here.
        if (!clock.Running || clock.JobId != job.Id || (lineKey is not null && clock.LineKey != lineKey.Value))
            return false;
        await InsertAsync(conn, tx, who, job.Id, job.BranchId, new NewEvent(
            "CLOCK_OUT", technicianId, clock.LineKey, Note: "Stopped by the line being closed"), key, hash, ct);
        return true;
    }

    /// <summary>
    /// Finishing the work: every billable line still not done is answered in the same call — done,
    /// not needed, or carried to the next visit — and a job under a workflow then moves to work
    /// completed. A line left out of the list is refused, so nobody finishes a line they did not see.
    /// </summary>
    internal static async Task<int> FinishAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkFinishRequest req, CancellationToken ct)
    {
        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("finish", jobId, req with { IdempotencyKey = null });
        var userNote = Note(req.Note);
        // No technician id is passed, so the marker is always the caller's own technician, or null
        // when the login has none; the events are then written without a technician and no clock
        // is stopped.
        var marker = await MarkerAsync(conn, who, null, "Only a manager can finish work for another person.", ct);

        return await KeyedAsync(conn, who.CompanyId, key, hash, async () =>
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            if (marker is { } t) await TechnicianLockAsync(conn, tx, t, ct);
            await JobLockAsync(conn, tx, jobId, ct);
            var job = await JobAsync(conn, tx, who, jobId, ct);
            if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct)) return 0;
            RequireOpen(job);
            var workLines = await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct);
            RequireAllowed(job, "LINE_DONE", workLines);
            var live = WorkTime.Live(await GarageWorkReader.JobEventsAsync(conn, tx, who.CompanyId, new[] { jobId }, ct));
            var done = WorkTime.DoneLines(live);
            // The lines that must be answered: only the billable ones.
            var billable = workLines.Where(l => l.Billable).ToList();
            // Lines already done need no answer; an answer given for them, or for a line not in
            // the list, is accepted above but never written.
            var open = billable.Where(l => !done.GetValueOrDefault(l.LineKey)).ToList();

            var chosen = new Dictionary<Guid, string>();
            foreach (var line in req.Lines ?? new List<WorkFinishLine>())
            {
                var o = (line.Outcome ?? "").Trim().ToUpperInvariant();
                if (o is not ("DONE" or "NOT_NEEDED" or "CARRIED"))
                    throw WorkshopException.Invalid("OUTCOME_INVALID", "Choose for each line: done, not needed, or carry to the next visit.");
                chosen[line.LineKey] = o;
            }
            // Every open billable line must have an outcome; with none open, the call still goes
            // on and moves the workflow.
            var missing = open.Where(l => !chosen.ContainsKey(l.LineKey)).ToList();
            if (missing.Count > 0)
                throw WorkshopException.Invalid("LINES_OPEN",
                    $"{open.Count} of {billable.Count} lines are not done: " +
                    $"{string.Join(", ", missing.Take(5).Select(l => l.Description))}" +
                    $"{(missing.Count > 5 ? $" and {missing.Count - 5} more" : "")}. Choose for each: done, not needed, or carry to the next visit.");

            var notNeeded = new List<string>();
            var carried = new List<string>();
            foreach (var line in open)
            {
                var outcome = chosen[line.LineKey];
                var kind = outcome switch
                {
                    "NOT_NEEDED" => "LINE_NOT_NEEDED",
                    "CARRIED" => "LINE_CARRIED",
                    _ => "LINE_DONE"
                };
                await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                    kind, marker, line.LineKey), key, hash, ct);
                if (outcome == "NOT_NEEDED") notNeeded.Add(line.Description);
                else if (outcome == "CARRIED") carried.Add(line.Description);
            }

            if (marker is { } stopping)
                await StopClockOnLineAsync(conn, tx, who, job, stopping, null, key, hash, ct);

            var position = await WorkflowEngine.PositionAsync(conn, tx, who.CompanyId, jobId, who.User, ct);
            if (position.HasWorkflow)
            {
                // A job still on approved is first moved to in progress, so the work-completed move
                // is offered.
                if (position.StateCode == "APPROVED")
                {
                    await StartWorkAsync(conn, tx, who, jobId, ct,
                        "Work started (work finished)");
                    // Read again because the move to in progress changes which moves are offered;
                    // the old position would still list approved's moves.
                    position = await WorkflowEngine.PositionAsync(
                        conn, tx, who.CompanyId, jobId, who.User, ct);
                }
                var move = position.Moves.FirstOrDefault(m => m.Code == "WORK_COMPLETED")
                           ?? throw WorkshopException.Conflict("JOB_ACTION_NOT_ALLOWED", "The work cannot be completed now.");
                if (!move.Allowed)
                    throw WorkshopException.Conflict("JOB_ACTION_NOT_ALLOWED",
                        move.BlockedBecause ?? "The work cannot be completed now.");
                // The refusal check runs on the move itself.
                var refusal = await GarageJobRules.MoveRefusalAsync(
                    conn, tx, who.CompanyId, jobId, move.TransitionId, who.User, ct, false);
                if (refusal is not null) throw new WorkshopException(refusal);
                var parts = new List<string>();
                if (notNeeded.Count > 0) parts.Add("Not needed: " + string.Join(", ", notNeeded));
                if (carried.Count > 0) parts.Add("Carry to the next visit: " + string.Join(", ", carried));
                if (userNote.Length > 0) parts.Add(userNote);
                var (ok, why, code) = await WorkflowEngine.ApplyAsync(
                    conn, tx, who.CompanyId, jobId, move.TransitionId, who.User, string.Join(". ", parts), ct, false);
                if (!ok)
                    throw WorkshopException.Conflict(code ?? "JOB_ACTION_NOT_ALLOWED", why ?? "The work cannot be completed now.");
            }

            await tx.CommitAsync(ct);
            // The count of lines answered; 0 on a replay, and also when nothing was open.
            return open.Count;
        }, () => Task.FromResult(0), ct);
    }

    // ---- manual time and the correction ---------------------------------------------------------

    /// <summary>
    /// A manager writes the time the clock forgot: a session by its start and end, at most 16 hours,
    /// not in the future, and not overlapping clock time the technician already has. It is written
    /// as the same clock-in and clock-out pair the clock writes, marked as manual.
    /// </summary>
    internal static async Task<int> ManualTimeAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkManualTimeRequest req, CancellationToken ct)
    {
        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("time", jobId, req with { IdempotencyKey = null });
        var reason = Reason(req.Reason);
        var from = ParseInstant(req.From);
        var to = ParseInstant(req.To);
        var now = DateTimeOffset.UtcNow;
        // Both ends need their time zone, so a local time from the page is refused rather than
        // taken as server time. The minute of slack lets an end equal to "now" on the page through
        // despite clock drift. Example: 08:00 to 17:30 is 9.5 hours and passes; 06:00 to 23:00 is
        // 17 and is refused.
        if (!(from is not null && to is not null && to > from
              && WorkTime.Hours(from.Value, to.Value) <= MaxManualHours && to <= now.AddMinutes(1)))
            throw WorkshopException.Invalid("TIME_RANGE_INVALID",
                "Enter a start and an end with their time zone; the end must be after the start, at most 16 hours later and not in the future.");

        return await KeyedAsync(conn, who.CompanyId, key, hash, async () =>
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            await TechnicianLockAsync(conn, tx, req.TechnicianId, ct);
            await JobLockAsync(conn, tx, jobId, ct);
            var job = await JobAsync(conn, tx, who, jobId, ct);
            if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct)) return 0;
            RequireOpen(job, allowDelivered: true);
            var technician = await TechnicianAsync(conn, tx, who, req.TechnicianId, requireActive: false, ct);
            if (req.LineKey is { } lineKey)
                LineOf(await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct), lineKey);

            // Only events from the entry's start on are read; a session that began earlier and is
            // still open when the entry starts is rebuilt by Replay and checked below.
            var events = await GarageWorkReader.ClockEventsAsync(conn, tx, who.CompanyId,
                new[] { req.TechnicianId }, from!.Value, ct);
            var clock = WorkTime.Replay(req.TechnicianId, events, now);
            // An open session counts as running up to now. The second check also catches a single
            // event, such as a break, that falls inside the range without making a session of its
            // own.
            if (clock.Sessions.Any(s => s.Start < to && (s.End ?? now) > from)
                || events.Any(e => e.OccurredAt > from && e.OccurredAt < to))
                throw WorkshopException.Conflict("TIME_OVERLAP",
                    $"{technician.Name} already has clock time inside these hours. Void that entry first or choose other times.");

            await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                "CLOCK_IN", req.TechnicianId, req.LineKey, OccurredAt: from, IsManual: true, Note: reason),
                key, hash, ct);
            await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                "CLOCK_OUT", req.TechnicianId, req.LineKey, OccurredAt: to, IsManual: true, Note: reason),
                key, hash, ct);
            // Time entered for a job that is still approved moves it on; StartWorkAsync leaves it
            // alone in any other state.
            await StartWorkAsync(conn, tx, who, jobId, ct, "Work started (time entered for the job)");
            await tx.CommitAsync(ct);
            // Always two rows, the manual clock-in and clock-out.
            return 2;
        }, () => Task.FromResult(0), ct);
    }

    /// <summary>
    /// Voids one workshop entry by writing a VOID for it, and returns the job it belongs to.
    /// </summary>
    internal static async Task<Guid> VoidAsync(
        NpgsqlConnection conn, WorkCaller who, Guid eventId, WorkVoidRequest req, CancellationToken ct)
    {
        var reason = Reason(req.Reason);
        // Read before any lock, and outside the transaction, so the lock order can be chosen from
        // the entry's kind and technician.
        var target = await conn.QuerySingleOrDefaultAsync<(string Kind, Guid JobId, Guid? TechnicianId)?>(new CommandDefinition("""
            SELECT kind, garage_job_id, garage_technician_id FROM garage_work_event
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = eventId, CompanyId = who.CompanyId }, cancellationToken: ct))
            ?? throw WorkshopException.NotFound("WORK_EVENT_NOT_FOUND", "That workshop entry was not found.");
        if (target.Kind == "VOID")
            throw WorkshopException.Invalid("WORK_EVENT_NOT_VOIDABLE", "A void cannot be voided.");

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // A clock entry takes the technician's lock first, then the job's: the order every call in
        // this module uses.
        if (target.TechnicianId is { } vt && WorkKinds.IsClock(target.Kind))
            await TechnicianLockAsync(conn, tx, vt, ct);
        await JobLockAsync(conn, tx, target.JobId, ct);
        // The job is read after the locks, so it cannot move or close while the lock is waited for.
        var job = await JobAsync(conn, tx, who, target.JobId, ct);
        RequireOpen(job, allowDelivered: true);
        // Checked under the job lock, so two voids of the same entry cannot both pass.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (SELECT 1 FROM garage_work_event WHERE voids_id = @Id AND kind = 'VOID' AND NOT is_deleted)
            """, new { Id = eventId }, tx, cancellationToken: ct)))
            throw WorkshopException.Conflict("ALREADY_VOID", "This entry is already void.");

        // No key and an empty hash: a void is not recognised as a retry; a second attempt is
        // refused by the ALREADY_VOID check above.
        await InsertAsync(conn, tx, who, target.JobId, job.BranchId,
            new NewEvent("VOID", VoidsId: eventId, Note: reason), null, "", ct);
        await tx.CommitAsync(ct);
        return target.JobId;
    }

    // ---- sublet work ----------------------------------------------------------------------------

    /// <summary>
    /// The workshop marking that sublet work on a posted purchase invoice of this job was sent out
    /// or has come back.
    /// </summary>
    internal static async Task<int> SubworkAsync(
        NpgsqlConnection conn, WorkCaller who, Guid jobId, WorkSubworkMarkRequest req, CancellationToken ct)
    {
        var key = CheckKey(req.IdempotencyKey);
        var hash = PayloadHash("subwork", jobId, req with { IdempotencyKey = null });
        // Any other mark, including none, is refused before the database is touched.
        var kind = (req.Mark ?? "").Trim().ToUpperInvariant() switch
        {
            "SENT" => "SUBWORK_SENT",
            "BACK" => "SUBWORK_BACK",
            _ => throw WorkshopException.Invalid("MARK_INVALID", "Mark must be SENT or BACK.")
        };
        var note = Note(req.Note);
        DateTimeOffset? occurredAt = null;
        // A blank time is left null, and the database clock is then used when the row is written.
        if (!string.IsNullOrWhiteSpace(req.OccurredAt))
        {
            occurredAt = ParseInstant(req.OccurredAt);
            // Five minutes of slack for the page's clock running ahead; a time without its time
            // zone comes back null and is refused.
            if (occurredAt is null || occurredAt > DateTimeOffset.UtcNow.AddMinutes(5))
                throw WorkshopException.Invalid("OCCURRED_AT_INVALID", "occurredAt must be a date-time with its time zone, not in the future.");
        }

        return await KeyedAsync(conn, who.CompanyId, key, hash, async () =>
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            await JobLockAsync(conn, tx, jobId, ct);
            var job = await JobAsync(conn, tx, who, jobId, ct);
            if (await SeenAsync(conn, tx, who.CompanyId, key, hash, ct)) return 0;
            RequireOpen(job, allowDelivered: true);
            // The line must be one of THIS job's.
            if (req.LineKey is { } subworkLine)
                LineOf(await GarageWorkReader.WorkLinesAsync(conn, tx, who.CompanyId, jobId, ct), subworkLine);

            // The purchase invoice belongs to THIS job: the id is never trusted on its own.
            var docs = await JobDocumentsReader.LoadAsync(conn, tx, who.CompanyId, jobId,
                allBranches: true, allowedBranchIds: Array.Empty<Guid>(), ct);
            // Only a posted purchase invoice of this job is accepted; a draft, or a document of
            // another type, is refused even though drafts are loaded.
            if (!docs.Documents.Any(d => d.DocId == req.DocId && d.DocType == "PI" && !d.IsDraft))
                throw WorkshopException.Invalid("SUBWORK_DOC_NOT_OF_JOB", "That purchase invoice is not posted against this job.");

            // Reads the LIVE events: the last mark for this document and line, under the same job
            // lock every write here takes.
            var live = WorkTime.Live(await GarageWorkReader.JobEventsAsync(
                conn, tx, who.CompanyId, new[] { jobId }, ct));
            // The last SENT or BACK for this exact document and line, where a null line is its own
            // slot; repeating the current mark writes nothing.
            var current = live.LastOrDefault(e =>
                e.Kind is "SUBWORK_SENT" or "SUBWORK_BACK"
                && e.RefDocId == req.DocId && e.LineKey == req.LineKey);
            if (current?.Kind == kind) return 0;

            await InsertAsync(conn, tx, who, jobId, job.BranchId, new NewEvent(
                kind, LineKey: req.LineKey, RefDocId: req.DocId, OccurredAt: occurredAt, Note: note),
                key, hash, ct);
            await tx.CommitAsync(ct);
            return 1;
        }, () => Task.FromResult(0), ct);
    }

    private sealed record NewEvent(string Kind, Guid? TechnicianId = null, Guid? LineKey = null,
        Guid? RefDocId = null, Guid? VoidsId = null, decimal? EstHours = null,
        DateTimeOffset? OccurredAt = null, bool IsManual = false, string Note = "");
}
