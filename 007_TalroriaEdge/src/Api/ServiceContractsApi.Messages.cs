using System.Data;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Service contracts (visits, completion notes, the message log, notifications) and the daily run.
/// Handlers and IO only.
/// </summary>
public static partial class ServiceContractsApi
{
    /// <summary>Sends the completion note for one visit (site, then the customer's phone), and
    /// logs it on the visit.</summary>
    private static async Task<string?> SendCompletionMessageAsync(
        NpgsqlConnection conn, Guid companyId, Guid visitId,
        SmtpSecretStore secrets, CancellationToken ct)
    {
        var s = await LoadSettingsAsync(conn, companyId, ct);
        // When completion notes are off, nothing is sent and nothing is logged on the visit.
        if (!s.CompletionMessage) return null;

        // The delivery path: WhatsApp CRM first (it can attach the service report), then the
        // direct API.
        var sharing = await SharingApi.LoadSharingSettingsAsync(conn, companyId, ct);
        // The CRM path needs both the setting and a stored key. If the CRM is enabled but has no
        // key, the direct API may still be used.
        var viaCrm = sharing.WhatsAppCrm is { Enabled: true } && secrets.HasWhatsAppCrmKey(companyId);
        // The two paths never both hold: the direct API is considered only when the CRM path is
        // not taken.
        var viaApi = !viaCrm && sharing.WhatsApp is { Enabled: true } && secrets.HasWhatsAppToken(companyId);

        // The phone is the site's contact phone, else the customer's; blank or whitespace-only
        // values count as missing. The site and team may be absent.
        var v = await conn.QuerySingleOrDefaultAsync<(
            Guid ContractId, string Customer, string? Phone, string Service,
            string? Site, DateOnly Date, string? Team)?>(new CommandDefinition(
            """
            SELECT v.contract_id, p.name, COALESCE(NULLIF(trim(st.contact_phone), ''), NULLIF(trim(p.phone), '')), sv.description, st.name, v.scheduled_date, t.name
            FROM sc_visit v JOIN party p ON p.id = v.party_id JOIN sc_contract_service sv ON sv.id = v.service_id
            LEFT JOIN sc_site st ON st.id = v.site_id LEFT JOIN sc_team t ON t.id = v.team_id
            WHERE v.id = @Id
            """, new { Id = visitId }, cancellationToken: ct));
        // An unknown visit is neither sent nor logged.
        if (v is null) return null;
        if (v.Value.Phone is null)
        {
            // The skip is logged so the message log explains why no note went out.
            await LogMessageAsync(conn, companyId, visitId, v.Value.ContractId, "VISIT_DONE", null, null, "SKIPPED", "no phone", ct);
            return "No phone on the site or the customer: the completion note was not sent.";
        }
        if (!viaCrm && !viaApi)
        {
            await LogMessageAsync(conn, companyId, visitId, v.Value.ContractId, "VISIT_DONE", v.Value.Phone, null, "SKIPPED", "no WhatsApp channel", ct);
            return "No WhatsApp channel is set up: the completion note was not sent.";
        }

        // The company's own template is used when set, else the default. Time is passed as null,
        // so a time placeholder is not filled from this path.
        var text = Fill(s.CompletionText ?? DefaultCompletionText, v.Value.Customer, v.Value.Service, v.Value.Site, v.Value.Date, null, v.Value.Team);

        // The report rides on the same message (CRM only): one chat, not two notes.
        string? attachment = null, photoNote = null;
        // Only the CRM path carries a file, so on the direct API no report is built at all.
        if (viaCrm && s.AttachServiceReport)
        {
            (attachment, photoNote) = await WriteServiceReportForShareAsync(conn, companyId, visitId, ct);
        }

        // Set by the CRM dispatcher through the callback; it stays null on the direct API path.
        int? httpStatus = null;
        var (ok, logId, error) = await SendWhatsAppAsync(conn, companyId, secrets, viaCrm, "SVC_VISIT_DONE", v.Value.Phone, "Visit completed", text, ct, attachment, st => httpStatus = st);

        // The CRM may refuse the report file: the note must still reach the customer, as text.
        // A 4xx means nothing was accepted, so it is safe to send the text alone; a transport
        // failure or a 5xx is not, it may already be delivered.
        if (!ok && attachment is not null)
        {
            // Only a 4xx is taken as a refusal. A null status (no response, or a path that never
            // reports one) and a 5xx both fall into the not-refused branch, so nothing is sent
            // twice.
            var refused = httpStatus is >= 400 and < 500;
            if (!refused)
            {
                await LogMessageAsync(conn, companyId, visitId, v.Value.ContractId, "VISIT_DONE", v.Value.Phone, logId, "FAILED", $"service report and note not confirmed (not resent, it may have been delivered): {error}", ct);
                return $"The completion note with the service report was not confirmed by the WhatsApp CRM ({error}). It was not sent again, because it may have been delivered.";
            }
            // The refused attempt is logged first. The text-only retry then gets its own row with
            // its own share log id.
            await LogMessageAsync(conn, companyId, visitId, v.Value.ContractId, "VISIT_DONE", v.Value.Phone, logId, "FAILED", $"service report not accepted: {error}", ct);
            (ok, logId, error) = await SendWhatsAppAsync(conn, companyId, secrets, viaCrm, "SVC_VISIT_DONE", v.Value.Phone, "Visit completed", text, ct);
            await LogMessageAsync(conn, companyId, visitId, v.Value.ContractId, "VISIT_DONE", v.Value.Phone, logId, ok ? "SENT" : "FAILED", ok ? "sent as text (the report file was not accepted)" : error, ct);
            return ok ? "The service report could not be attached; the completion note was sent as text." : $"The completion note could not be sent: {error}";
        }

        // On success the note column carries the photo note, if any. On failure it carries the
        // send error and the photo note joined by "; ", with empty parts dropped so there is no
        // stray separator.
        await LogMessageAsync(conn, companyId, visitId, v.Value.ContractId, "VISIT_DONE", v.Value.Phone, logId, ok ? "SENT" : "FAILED", ok ? photoNote : string.Join("; ", new[] { error, photoNote }.Where(n => !string.IsNullOrEmpty(n))), ct);
        // Null means the note went out with nothing to tell the caller. Otherwise the string is
        // shown to the user as the outcome.
        return ok ? photoNote : $"The completion note could not be sent: {error}";
    }

    /// <summary>Sends one WhatsApp message over the chosen path, logs it, and returns the outcome.</summary>
    private static async Task<(bool Ok, Guid LogId, string? Error)> SendWhatsAppAsync(
        NpgsqlConnection conn, Guid companyId, SmtpSecretStore secrets, bool viaCrm,
        string eventType, string to, string subject, string body, CancellationToken ct,
        string? attachmentPath = null, Action<int?>? httpStatus = null)
    {
        // The share_log row is written as QUEUED before dispatch, so an attempt is recorded even
        // if dispatch throws.
        var logId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO share_log (company_id, event_type, channel, to_address, subject, body, attachment_path, status) VALUES (@C, @E, @Ch, @To, @S, @B, @A, 'QUEUED') RETURNING id
            """,
            new { C = companyId, E = eventType, Ch = viaCrm ? "WHATSAPP_CRM" : "WHATSAPP_API", To = to, S = subject, B = body, A = attachmentPath }, cancellationToken: ct));
        // It is read back as the DTO the dispatchers take, so they see the stored row, including
        // defaults such as attempts.
        var log = await conn.QuerySingleAsync<ShareLogDto>(new CommandDefinition(
            """
            SELECT id AS Id, event_type AS EventType, channel AS Channel, to_address AS To, status AS Status, subject AS Subject, body AS Body,
                   attachment_path AS AttachmentPath, provider_msg_id AS ProviderMsgId, error_text AS ErrorText, attempts AS Attempts, sent_at::text AS SentAt
            FROM share_log WHERE id = @Id
            """, new { Id = logId }, cancellationToken: ct));
        // No user here (a daily run), so the sender is passed as an empty id.
        var result = viaCrm
            ? await SharingApi.DispatchWhatsAppCrmAsync(conn, companyId, Guid.Empty, log, secrets, ct, httpStatus)
            : await SharingApi.DispatchWhatsAppApiAsync(conn, companyId, Guid.Empty, log, secrets, ct);
        // The dispatchers return an IResult; the outcome is read from its Value property. Anything
        // without a ShareDispatchResultDto there counts as not sent, with "not sent" as the error.
        var status = result.GetType().GetProperty("Value")?.GetValue(result) as ShareDispatchResultDto;
        return status?.Status == "SENT" ? (true, logId, null) : (false, logId, status?.ErrorText ?? "not sent");
    }

    /// <summary>One row of what was (or would have been) sent for a visit. A row that conflicts
    /// with one already logged is left out.</summary>
    private static Task LogMessageAsync(
        NpgsqlConnection conn, Guid companyId, Guid? visitId, Guid? contractId, string kind,
        string? to, Guid? logId, string status, string? note, CancellationToken ct)
    {
        // Without an explicit conflict target, any unique constraint on sc_message makes a repeat
        // insert a silent no-op. The row already logged wins.
        return conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO sc_message (company_id, visit_id, contract_id, kind, to_address, share_log_id, status, note) VALUES (@C, @V, @K, @Kind, @To, @L, @S, @N)
            ON CONFLICT DO NOTHING
            """,
            new { C = companyId, V = visitId, K = contractId, Kind = kind, To = to, L = logId, S = status, N = note }, cancellationToken: ct));
    }

    // ---- the daily run and the message log ---------------------------------

    /// <summary>POST /dispatch/messages: sends the reminders now, working off today's date as the
    /// daily run does. Admin-grade: a full company sweep, so the caller must see all branches.</summary>
    public static async Task<IResult> RunMessagesAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, SmtpSecretStore secrets, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        // Any branch restriction, whether on reading or writing, blocks the sweep, since it sends
        // for every branch.
        if (await ReadBranchesAsync(scope, ct) is not null || await WriteBranchesAsync(scope, ct) is not null)
            return ApiErrors.Forbidden(
                "Sending the reminders now covers every branch, so it needs a user who sees all branches. Ask an administrator.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Uses the same core and the same today as the daily run, so a manual run and the
        // scheduled one cover the same visits.
        var result = await RunMessagesCoreAsync(conn, companyId, secrets, Today(), ct);
        return Results.Ok(result);
    }

    /// <summary>GET /messages: what was sent (or why not), newest first, for a date range and an
    /// optional contract. Branch scope follows the contract.</summary>
    public static async Task<IResult> MessagesAsync(
        string? from, string? to, Guid? contractId,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        // Defaults to the last 30 days up to today; either bound can be overridden on its own.
        var dFrom = Today().AddDays(-30);
        var dTo = Today();
        // A blank value keeps the default. Only a non-blank value that does not parse is rejected.
        if (Blank(from) is { } f && !TryDate(f, out dFrom)) return ApiErrors.Validation("from must be yyyy-MM-dd.");
        if (Blank(to) is { } t && !TryDate(t, out dTo)) return ApiErrors.Validation("to must be yyyy-MM-dd.");

        var companyId = await scope.CompanyIdAsync(ct);
        var br = await ReadBranchesAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Dates are compared on the Asia/Dubai calendar day of created_at. A contract filter of
        // null matches every row, and results are capped at 1000. The branch filter is on the
        // contract, so rows without a contract drop out when the caller is branch-limited.
        var rows = await RowsAsync(conn,
            $"""
             SELECT m.id, m.kind, m.status, m.to_address, m.note, m.created_at, m.visit_id, v.scheduled_date::text AS visit_date, m.contract_id, c.contract_no, p.name AS party_name
             FROM sc_message m LEFT JOIN sc_visit v ON v.id = m.visit_id LEFT JOIN sc_contract c ON c.id = m.contract_id LEFT JOIN party p ON p.id = c.party_id
             WHERE m.company_id = @C AND NOT m.is_deleted AND (m.created_at AT TIME ZONE 'Asia/Dubai')::date BETWEEN @F AND @T AND (@K::uuid IS NULL OR m.contract_id = @K){BranchIn(br, "c.branch_id")}
             ORDER BY m.created_at DESC LIMIT 1000
             """,
            new { C = companyId, F = dFrom, T = dTo, K = contractId }, ct);
        return Results.Ok(rows);
    }

    // ---- notifications: the service desk bell -------------------------------

    /// <summary>The crew of one team: the leader and the members, mapped onto accounts
    /// (people with no account are left off).</summary>
    private static async Task<List<Guid>> CrewUsersAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid? teamId, CancellationToken ct)
    {
        // A visit with no team notifies no crew.
        if (teamId is null) return new List<Guid>();
        // Only crew who can log in: an inactive account is not reachable, so nothing is queued for it.
        var users = await conn.QueryAsync<Guid>(new CommandDefinition(
            @"SELECT DISTINCT e.app_user_id FROM sc_team t
JOIN employee e ON (e.id = t.leader_id OR e.id IN (SELECT m.employee_id FROM sc_team_member m WHERE m.team_id = t.id AND NOT m.is_deleted))
JOIN app_user u ON u.id = e.app_user_id AND u.is_active
WHERE t.id = @T AND t.company_id = @C AND NOT t.is_deleted AND NOT e.is_deleted AND e.app_user_id IS NOT NULL",
            new { T = teamId, C = companyId }, tx, cancellationToken: ct));
        return users.ToList();
    }

    /// <summary>The service desk: every active user in a role holding the permission (admins too:
    /// they bypass permissions).</summary>
    private static async Task<List<Guid>> UsersWithPermAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string perm, CancellationToken ct)
    {
        // Admin roles are matched by name, whatever their permission rows say. DISTINCT keeps a
        // user with several qualifying roles from appearing twice.
        var users = await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT DISTINCT ur.user_id FROM user_role ur JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
            LEFT JOIN role_permission rp ON rp.role_id = r.id AND rp.perm_key = @P AND rp.allowed AND NOT rp.is_deleted
            JOIN app_user u ON u.id = ur.user_id AND u.is_active
            WHERE ur.company_id = @C AND NOT ur.is_deleted AND (r.name = 'Admin' OR rp.role_id IS NOT NULL)
            """,
            new { C = companyId, P = perm }, tx, cancellationToken: ct));
        return users.ToList();
    }

    /// <summary>A one-line description of a visit for notifications: "Service - customer, site -
    /// date time (contract no)", and who owns it (team, branch) for the crew/desk/branch routing.</summary>
    private static async Task<(string Line, Guid? TeamId, Guid? BranchId)> VisitLineAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid visitId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<(string Cust, string? Site, DateOnly Date, string? Time, string Desc, Guid? TeamId, string ContractNo, Guid? BranchId)?>(new CommandDefinition(
            """
            SELECT p.name, st.name, v.scheduled_date, to_char(v.scheduled_time, 'HH24:MI'), s.description, v.team_id, c.contract_no, c.branch_id
            FROM sc_visit v JOIN party p ON p.id = v.party_id JOIN sc_contract_service s ON s.id = v.service_id JOIN sc_contract c ON c.id = v.contract_id
            LEFT JOIN sc_site st ON st.id = v.site_id WHERE v.id = @Id
            """, new { Id = visitId }, tx, cancellationToken: ct));
        // An empty line signals an unknown visit; callers test its length and send nothing.
        if (row is null) return ("", null, null);
        // For example: "Pest control - Acme, Tower A - 03/04 09:30 (SC-12)". The site and time are
        // omitted when null. The date format comes from Dmy.
        return ($"{row.Value.Desc} - {row.Value.Cust}{(row.Value.Site is null ? "" : ", " + row.Value.Site)} - {Dmy(row.Value.Date)}{(row.Value.Time is null ? "" : " " + row.Value.Time)} ({row.Value.ContractNo})", row.Value.TeamId, row.Value.BranchId);
    }

    /// <summary>Tells the crew of a visit's team (and of a second team when the edit moved it).</summary>
    private static async Task NotifyVisitAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid visitId, string what, Guid? otherTeamId, CancellationToken ct)
    {
        try
        {
            var (line, teamId, branch) = await VisitLineAsync(conn, tx, visitId, ct);
            if (line.Length == 0) return;
            var users = await CrewUsersAsync(conn, tx, companyId, teamId, ct);
            // The old team hears about a move too. When both ids are the same, the crew is not
            // added twice.
            if (otherTeamId is not null && otherTeamId != teamId) users.AddRange(await CrewUsersAsync(conn, tx, companyId, otherTeamId, ct));
            // The recipient list is narrowed by who may see the visit's branch.
            await Notifier.NotifyAsync(conn, tx, companyId, await WhoMaySeeAsync(conn, tx, companyId, users, branch, ct), KindVisit, $"{what}: {line}", "", $"/service/visits/{visitId}", null, ct);
        }
        catch (PostgresException) when (tx is null) { }
    }

    /// <summary>Tells the service desk (svc.approve) of an alert on a visit.</summary>
    private static async Task NotifySupervisorsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid visitId, string what, string body, CancellationToken ct)
    {
        try
        {
            var (line, _, branch) = await VisitLineAsync(conn, tx, visitId, ct);
            if (line.Length == 0) return;
            // The desk is everyone who holds svc.approve, narrowed to the visit's branch below.
            var users = await UsersWithPermAsync(conn, tx, companyId, "svc.approve", ct);
            await Notifier.NotifyAsync(conn, tx, companyId, await WhoMaySeeAsync(conn, tx, companyId, users, branch, ct), KindAlert, $"{what}: {line}", body, $"/service/visits/{visitId}", null, ct);
        }
        catch (PostgresException) when (tx is null) { }
    }
}
