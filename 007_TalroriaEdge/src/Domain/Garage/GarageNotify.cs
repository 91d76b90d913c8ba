using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Workshop job notifications. A notification row is addressed to one user, and a
/// workshop event has no one user of its own, so it fans out to the salesman on
/// the job plus any user holding garage.workshop.manage, excluding the actor.
/// </summary>
public static class GarageNotify
{
    public const string WorkFinished = "garage.work_finished";
    public const string TechNote = "garage.tech_note";
    public const string NeedsApproval = "garage.needs_approval";
    public const string OnHold = "garage.on_hold";
    public const string CustomerApproved = "garage.customer_approved";

    /// <summary>Every garage kind, for the preference screen.</summary>
    public static readonly string[] Kinds =
    {
        WorkFinished, TechNote, NeedsApproval, OnHold, CustomerApproved,
    };

    /// <summary>
    /// Who the event concerns, deduplicated: the user behind the job's salesman
    /// and every active workshop manager of the company, minus the actor.
    /// </summary>
    private static async Task<Guid[]> RecipientsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        Guid? actor, CancellationToken ct)
    {
        const string sql = """
SELECT DISTINCT u.id
FROM app_user u
WHERE u.is_active AND NOT u.is_deleted AND (@Actor::uuid IS NULL OR u.id <> @Actor)
  AND (
        u.id = (SELECT e.app_user_id FROM doc j JOIN employee e ON e.id = j.salesman_id AND NOT e.is_deleted
                WHERE j.id = @JobId AND j.company_id = @CompanyId)
     OR EXISTS (SELECT 1 FROM user_role ur
                JOIN role_permission rp ON rp.role_id = ur.role_id AND rp.perm_key = 'garage.workshop.manage'
                                       AND rp.allowed AND NOT rp.is_deleted
                WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted)
  )
""";
        var ids = await conn.QueryAsync<Guid>(new CommandDefinition(sql,
            new { CompanyId = companyId, JobId = jobId, Actor = actor }, tx, cancellationToken: ct));
        return ids.ToArray();
    }

    public static string Sentence(string kind, string job, string car, string who, string text) =>
        kind switch
        {
            WorkFinished  => $"Work finished on {job} - {car}",
            TechNote      => $"{(string.IsNullOrWhiteSpace(who) ? "A technician" : who)} wrote a note on {job} - {car}",
            NeedsApproval => $"{job} - {car}: needs the customer's approval",
            OnHold        => $"{job} - {car} is on hold: {text}",
            CustomerApproved => $"Customer approved {job} - {car}",
            _ => $"{job} - {car}",
        };

    public static async Task RaiseAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        Guid? actor, string kind, string? who, string? text, CancellationToken ct)
    {
        // The vehicle facts are written into the notification at raise time.
        const string jobSql = """
SELECT j.doc_no AS JobNo, v.plate_display AS Plate, v.make AS Make, v.model AS Model
FROM doc j LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
WHERE j.id = @JobId AND j.company_id = @CompanyId AND j.doc_type = 'JC'
""";
        var j = await conn.QuerySingleOrDefaultAsync<JobFacts>(
            new CommandDefinition(jobSql, new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing job, one in another company, or a document that is not a JC raises nothing.
        if (j is null) return;

        var recipients = await RecipientsAsync(conn, tx, companyId, jobId, actor, ct);
        // When the actor is the only one concerned, nothing is written at all.
        if (recipients.Length == 0) return;

        if (actor is { } a)
        {
            // Name order is the actor's employee name, preferring an active employee, then a
            // non-blank full name, then the username.
            const string nameSql = "SELECT COALESCE((SELECT e.name FROM employee e WHERE e.app_user_id = u.id AND NOT e.is_deleted ORDER BY e.is_active DESC LIMIT 1),\r\n                NULLIF(btrim(u.full_name), ''), u.username)\r\nFROM app_user u WHERE u.id = @Id";
            var name = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(nameSql, new { Id = a }, tx, cancellationToken: ct));
            // The actor's stored name wins over the caller's who; when the actor has no user row
            // the caller's value is kept.
            who = name ?? who;
        }

        var no = Talroria.Edge.Data.Garage.GarageWorkReader.BaseNo(j.JobNo ?? "");
        // Plate first, then make and model joined by one space, with blank parts dropped, so a job
        // with plate "AB 12" and only make "Ford" gives "AB 12 Ford", and no vehicle at all gives
        // "".
        var car = string.Join(" ", new[] { j.Plate, string.Join(" ", new[] { j.Make, j.Model }.Where(s => !string.IsNullOrWhiteSpace(s))) }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Only the first 200 characters of the note go into the title and body, so a long note
        // cannot blow up the row; a null note stays null in the body and becomes "" in the title.
        var snippet = text is { Length: > 200 } ? text[..200] : text;
        var title = Sentence(kind, no, car, who ?? "", snippet ?? "");
        // The body keeps the unformatted facts, so the title can be rebuilt without parsing it.
        var body = System.Text.Json.JsonSerializer.Serialize(new { jobNo = no, car, who, snippet });

        // Collapse a same-kind repeat so the bell does not stack one row per
        // save: an already-read row of the same kind and title on this job is
        // retired before the new one is written.
        //
        // Scoped by doc_id as well as kind and title.
        const string retract = """
UPDATE notification SET is_deleted = true
WHERE company_id = @CompanyId AND doc_id = @JobId AND kind = @Kind AND title = @Title AND is_read AND NOT is_deleted
  AND user_id = ANY(@Users)
""";
        // The retract has to run before the insert; done afterwards, the new row could match its
        // own title and be deleted. Unread rows are never retired.
        await conn.ExecuteAsync(new CommandDefinition(retract,
            new { CompanyId = companyId, JobId = jobId, Kind = kind, Title = title, Users = recipients }, tx, cancellationToken: ct));

        await Notifier.NotifyAsync(conn, tx, companyId, recipients, kind, title, body, $"/garage/jobs/{jobId}", jobId, ct);
    }

    private sealed class JobFacts
    {
        public string? JobNo { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
    }
}

public sealed record OverviewMonth(DateOnly Month, decimal Revenue, decimal Costs, decimal Profit);
