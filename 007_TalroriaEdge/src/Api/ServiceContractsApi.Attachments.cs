// Service Contracts — attachments, and the visit reminder / renewal notice sweep.

using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    // ---- attachments ----------------------------------------------------------------------

    public static async Task<IResult> ContractAttachmentsAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null result from Gate is returned as the response straight away. Each endpoint
        // below repeats this before it resolves the company or opens a connection.
        if (Gate(ent) is { } denied)
            return denied;
        // The company id from the request scope goes into the header lookup and the listing, so a
        // contract belonging to another company reads as not found.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Checking the header first gives a 404 for an unknown contract, rather than an empty list
        // that looks like a contract with no files.
        if (await HeaderAsync(conn, companyId, id, null, ct) is null)
            return ApiErrors.NotFound("contract not found.");
        // "CONTRACT" is the same owner kind that AddContractAttachmentAsync saves under, so this
        // lists exactly the files uploaded through that endpoint.
        return Results.Ok(await ListAttachmentsAsync(conn, companyId, "CONTRACT", id, ct));
    }

    /// <summary>
    /// Cancelled or rescheduled visits refuse new files, and the error tells the user to attach to
    /// the replacement visit. Any other status passes this check and reaches the save.
    /// </summary>
    public static async Task<IResult> AddVisitAttachmentAsync(Guid id, ScAttachmentRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } denied)
            return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The visit is looked up within the caller's company; a null result is reported as not
        // found.
        var visit = await LoadVisitAsync(conn, companyId, id, null, ct);
        if (visit is null)
            return ApiErrors.NotFound("visit not found.");
        if (visit.Status is "CANCELLED" or "RESCHEDULED")
            return ApiErrors.Conflict("VISIT_LOCKED",
                "The visit is " + visit.Status + "; add the photos to the visit that replaced it.");
        // The user id is fetched only after the checks pass. It is stored as the uploader.
        return await SaveAttachmentAsync(conn, companyId, await scope.UserIdAsync(ct),
            "VISIT", id, req, ct);
    }

    public static async Task<IResult> AddContractAttachmentAsync(Guid id, ScAttachmentRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } denied)
            return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        if (await HeaderAsync(conn, companyId, id, null, ct) is null)
            return ApiErrors.NotFound("contract not found.");
        // Only a null Kind becomes DOCUMENT here; an empty or other value is passed on as sent and
        // judged by SaveAttachmentAsync. Visit uploads get no such default.
        return await SaveAttachmentAsync(conn, companyId, await scope.UserIdAsync(ct),
            "CONTRACT", id, req with { Kind = req.Kind ?? "DOCUMENT" }, ct);
    }

    /// <summary>
    /// Checks run in a fixed order: kind, mime type, base64 content, size, then the client-uuid
    /// replay lookup, and only then the insert. The first failure returns a validation error and
    /// nothing is written. Callers must already have confirmed that the owner exists.
    /// </summary>
    private static async Task<IResult> SaveAttachmentAsync(NpgsqlConnection conn, Guid companyId, Guid userId,
        string ownerKind, Guid ownerId, ScAttachmentRequest req, CancellationToken ct)
    {
        // Upper-casing lets "before" match BEFORE. A missing kind is stored as OTHER.
        var kind = Blank(req.Kind)?.ToUpperInvariant() ?? "OTHER";
        if (kind is not ("BEFORE" or "AFTER" or "SIGNATURE" or "DOCUMENT" or "OTHER"))
            return ApiErrors.Validation("kind must be BEFORE, AFTER, SIGNATURE, DOCUMENT or OTHER.");

        // The mime type is lower-cased before the AllowedMimes lookup, so "IMAGE/PNG" and
        // "image/png" are treated alike.
        var mime = Blank(req.MimeType)?.ToLowerInvariant();
        if (mime is null || !AllowedMimes.Contains(mime))
            return ApiErrors.Validation("Only JPEG, PNG, WEBP, HEIC pictures and PDF files can be attached.");

        var b64 = Blank(req.Base64);
        if (b64 is null)
            return ApiErrors.Validation("The file is empty.");
        // A data URL is cut down to the text after its first comma. For example,
        // "data:image/png;base64,AAAA" becomes "AAAA". Plain base64 has no "data:" prefix and is
        // left whole.
        var comma = b64.IndexOf(',');
        if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
            b64 = b64[(comma + 1)..];

        byte[] bytes;
        // Bad base64 throws FormatException, and this catch turns it into a validation error.
        try { bytes = Convert.FromBase64String(b64); }
        catch (FormatException) { return ApiErrors.Validation("The file is not valid base64."); }
        // A data URL with nothing after the comma decodes to zero bytes and is rejected here.
        if (bytes.Length == 0)
            return ApiErrors.Validation("The file is empty.");

        var settings = await LoadSettingsAsync(conn, companyId, ct);
        // The limit is MaxPhotoKb capped at 10,240 KB, converted to bytes in long arithmetic. A
        // setting of 2048 allows 2,097,152 bytes, and 50,000 is capped at 10,485,760. It applies
        // to PDFs as well. Integer division in the message makes a 2,100,000-byte file show as
        // 2050 KB.
        if (bytes.Length > Math.Min(settings.MaxPhotoKb, 10 * 1024) * 1024L)
            return ApiErrors.Validation($"The file is {bytes.Length / 1024} KB; the limit is {Math.Min(settings.MaxPhotoKb, 10 * 1024)} KB (Service Contracts settings).");

        // A client that re-sent a file it had already saved gets the one it saved.
        if (req.ClientUuid is { } cu)
        {
            // The replay lookup is per company and skips deleted rows. A file that was deleted and
            // then re-sent with the same uuid is inserted again. A replay answers with replayed =
            // true and without the byte count.
            var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM sc_attachment WHERE company_id = @C AND client_uuid = @U AND NOT is_deleted",
                new { C = companyId, U = cu }, cancellationToken: ct));
            if (existing is { } same)
                return Results.Ok(new { id = same, replayed = true });
        }

        // Signatures default to "signature.png"; any other kind defaults to "photo".
        var fileName = Blank(req.FileName) ?? (kind == "SIGNATURE" ? "signature.png" : "photo");
        // Longer names are cut to their first 200 characters.
        if (fileName.Length > 200) fileName = fileName[..200];

        // size_bytes is the decoded length, not the base64 length. The user id fills both
        // uploaded_by and updated_by, and RETURNING supplies the new id for the response.
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO sc_attachment (company_id, owner_kind, owner_id, kind, file_name, mime, size_bytes, bytes, caption, uploaded_by, client_uuid, updated_by)
            VALUES (@C, @OK, @O, @K, @N, @M, @S, @B, @Cap, @U, @Cu, @U) RETURNING id
            """, new
            {
                C = companyId, OK = ownerKind, O = ownerId, K = kind, N = fileName, M = mime,
                S = bytes.Length, B = bytes, Cap = Blank(req.Caption), U = userId, Cu = req.ClientUuid
            }, cancellationToken: ct));

        return Results.Ok(new { id = newId, bytes = bytes.Length });
    }

    public static async Task<IResult> AttachmentFileAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } denied)
            return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Reading into a nullable tuple makes a missing, deleted or other-company row come back as
        // null.
        var file = await conn.QuerySingleOrDefaultAsync<(string FileName, string Mime, byte[] Bytes)?>(
            new CommandDefinition("""
                SELECT file_name, mime, bytes FROM sc_attachment WHERE id = @Id AND company_id = @C AND NOT is_deleted
                """, new { Id = id, C = companyId }, cancellationToken: ct));
        // The stored file name is passed to Results.File as the download name.
        return file is not { } f ? ApiErrors.NotFound("attachment not found.")
            : Results.File(f.Bytes, f.Mime, f.FileName);
    }

    public static async Task<IResult> DeleteAttachmentAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } denied)
            return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A visit attachment is locked once its visit has a billing id. Contract attachments
        // cannot satisfy the join, so this check never blocks them.
        var locked = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM sc_attachment a JOIN sc_visit v ON a.owner_kind = 'VISIT' AND v.id = a.owner_id WHERE a.id = @Id AND v.billing_id IS NOT NULL)",
            new { Id = id }, cancellationToken: ct));
        if (locked)
            return ApiErrors.Conflict("ATTACHMENT_LOCKED", "This visit has been invoiced; its photos are kept as the evidence.");

        // Deletion only sets is_deleted, keeping the row. A second delete of the same id matches
        // no row, so n is 0 and the caller gets a 404.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_attachment SET is_deleted = true, updated_by = @U WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = companyId, U = userId }, cancellationToken: ct));
        return n == 0 ? ApiErrors.NotFound("attachment not found.") : Results.Ok(new { id });
    }

    // ---- reminders and renewal notices ----------------------------------------------------

    /// <summary>
    /// The daily sweep. Reminders go to the customer; a renewal notice goes to the people who
    /// approve a renewal.
    /// </summary>
    internal static async Task<ScMessageRunResult> RunMessagesCoreAsync(NpgsqlConnection conn, Guid companyId,
        SmtpSecretStore secrets, DateOnly today, CancellationToken ct)
    {
        // Settings are read once and drive both halves of the sweep.
        var s = await LoadSettingsAsync(conn, companyId, ct);
        // Each due visit adds one to reminders and exactly one to skipped, sent or failed, so
        // those three always add up to reminders.
        int reminders = 0, sent = 0, failed = 0, skipped = 0, notices = 0;
        var notes = new List<string>();

        // ---- the customer: a visit coming up -----------------------------------------
        if (s.VisitReminder)
        {
            // Reminders go out over WhatsApp: the CRM channel if it is set up, otherwise the API.
            var cfg = await SharingApi.LoadSharingSettingsAsync(conn, companyId, ct);
            // The CRM channel takes priority. The API is used only when the CRM is not usable, so
            // viaCrm and viaApi are never both true. Each needs an enabled config and a stored
            // secret.
            var viaCrm = cfg.WhatsAppCrm is { Enabled: true } && secrets.HasWhatsAppCrmKey(companyId);
            var viaApi = !viaCrm && cfg.WhatsApp is { Enabled: true } && secrets.HasWhatsAppToken(companyId);

            // The target day is today plus ReminderDaysBefore, so a run on day 10 with a setting
            // of 2 picks visits on day 12. The query prefers a trimmed, non-blank site contact
            // phone over the customer's phone. Visits with a SENT or HANDOFF reminder are excluded
            // for good; SKIPPED or FAILED ones are excluded only when logged on today's date in
            // the zone the query names. At most 500 are taken, timed visits first.
            var day = today.AddDays(s.ReminderDaysBefore);
            // Only planned visits; none already messaged, nor one skipped or failed earlier today.
            var due = (await conn.QueryAsync<(Guid Id, Guid ContractId, string CustomerName, string? Phone, string Service,
                    string? SiteName, string? Time, string? Crew)>(new CommandDefinition(
                """
                SELECT v.id, v.contract_id, p.name, COALESCE(NULLIF(trim(st.contact_phone), ''), NULLIF(trim(p.phone), '')), sv.description, st.name,
                       to_char(v.scheduled_time, 'HH24:MI'), t.name
                FROM sc_visit v
                JOIN sc_contract c ON c.id = v.contract_id AND c.status = 'ACTIVE'
                JOIN party p ON p.id = v.party_id
                JOIN sc_contract_service sv ON sv.id = v.service_id
                LEFT JOIN sc_site st ON st.id = v.site_id
                LEFT JOIN sc_team t ON t.id = v.team_id
                WHERE v.company_id = @C AND NOT v.is_deleted AND v.status = 'PLANNED' AND v.scheduled_date = @D
                  AND NOT EXISTS (SELECT 1 FROM sc_message m WHERE m.visit_id = v.id AND m.kind = 'VISIT_REMINDER' AND NOT m.is_deleted
                                  AND (m.status IN ('SENT','HANDOFF') OR (m.status IN ('SKIPPED','FAILED') AND (m.created_at AT TIME ZONE 'Asia/Dubai')::date = @Today)))
                ORDER BY v.scheduled_time NULLS LAST LIMIT 500
                """, new { C = companyId, D = day, Today = today }, cancellationToken: ct))).ToList();

            foreach (var r in due)
            {
                reminders++;
                if (r.Phone is null)
                {
                    skipped++;
                    // The skip is logged so that a rerun later today does not pick this visit
                    // again.
                    await LogMessageAsync(conn, companyId, r.Id, r.ContractId, "VISIT_REMINDER", null, null, "SKIPPED",
                        "no phone on the site or the customer", ct);
                    continue;
                }
                // Without a channel every visit that has a phone is still logged as SKIPPED, along
                // with the number it would have used.
                if (!viaCrm && !viaApi)
                {
                    skipped++;
                    await LogMessageAsync(conn, companyId, r.Id, r.ContractId, "VISIT_REMINDER", r.Phone, null, "SKIPPED",
                        "no WhatsApp channel set up", ct);
                    continue;
                }
                // The date filled in is the visit day, not today. With no custom text,
                // DefaultReminderText is used.
                var wrote = Fill(s.ReminderText ?? DefaultReminderText, r.CustomerName, r.Service, r.SiteName,
                    day, r.Time, r.Crew);
                // viaCrm picks the channel. The call returns success, a channel message id and a
                // reason, and all three are logged below.
                var (ok, channelId, reason) = await SendWhatsAppAsync(conn, companyId, secrets, viaCrm,
                    "SVC_VISIT_REMINDER", r.Phone, "Visit reminder", wrote, ct);
                var status = ok ? "SENT" : "FAILED";
                if (ok)
                    sent++;
                else
                {
                    failed++;
                    // Failures are also listed per customer in the result notes.
                    notes.Add(r.CustomerName + ": " + reason);
                }
                // SENT blocks any further reminder for this visit; FAILED blocks only further
                // attempts today.
                await LogMessageAsync(conn, companyId, r.Id, r.ContractId, "VISIT_REMINDER", r.Phone, channelId, status, reason, ct);
            }

            // One summary note is added in place of a separate note for each skipped visit.
            if (reminders > 0 && !viaCrm && !viaApi)
                notes.Add("Visit reminders are on but no WhatsApp channel is set up (Settings > Sharing): reminders were not sent.");
        }

        // ---- the office: a renewal falling due ---------------------------------------
        if (s.RenewalNotice)
        {
            // A contract qualifies when its end date is no more than its own renewal_notice_days
            // from today, including contracts already past their end. For example, with 30 notice
            // days, an end 30 days ahead qualifies. Renewed contracts are excluded, as are those
            // with an earlier SENT or HANDOFF notice, so each gets one notice unless that log row
            // is deleted.
            var ending = (await conn.QueryAsync<(Guid Id, string ContractNo, string CustomerName, DateOnly EndDate, Guid? BranchId)>(new CommandDefinition(
                """
                SELECT c.id, c.contract_no, p.name, c.end_date, c.branch_id FROM sc_contract c JOIN party p ON p.id = c.party_id
                WHERE c.company_id = @C AND NOT c.is_deleted AND c.status = 'ACTIVE' AND c.renewed_to_id IS NULL
                  AND c.end_date <= @T::date + c.renewal_notice_days
                  AND NOT EXISTS (SELECT 1 FROM sc_message m WHERE m.contract_id = c.id AND m.visit_id IS NULL AND m.kind = 'RENEWAL_NOTICE' AND m.status IN ('SENT','HANDOFF') AND NOT m.is_deleted)
                """, new { C = companyId, T = today }, cancellationToken: ct))).ToList();
            // Approvers are only queried when some contract is ending. The query keeps active
            // users whose role is named Admin or allows svc.approve, and DISTINCT lists a user
            // holding several such roles once.
            if (ending.Count > 0)
            {
                // Who approves a renewal: an Admin, or anyone holding the svc.approve permission.
                var users = (await conn.QueryAsync<Guid>(new CommandDefinition(
                    """
                    SELECT DISTINCT ur.user_id FROM user_role ur JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                    LEFT JOIN role_permission rp ON rp.role_id = r.id AND rp.perm_key = 'svc.approve' AND rp.allowed AND NOT rp.is_deleted
                    JOIN app_user u ON u.id = ur.user_id AND u.is_active
                    WHERE ur.company_id = @C AND NOT ur.is_deleted AND (r.name = 'Admin' OR rp.role_id IS NOT NULL)
                    """, new { C = companyId }, cancellationToken: ct))).ToList();

                foreach (var e in ending)
                {
                    // DayNumber subtraction gives whole days. An end 5 days ahead gives "ends in 5
                    // day(s)", an end 3 days past gives -3 and "ended 3 day(s) ago", and today
                    // gives "ends in 0 day(s)".
                    var daysLeft = e.EndDate.DayNumber - today.DayNumber;
                    var title = daysLeft >= 0 ? $"Contract {e.ContractNo} ends in {daysLeft} day(s)"
                                              : $"Contract {e.ContractNo} ended {-daysLeft} day(s) ago";
                    // The approver list is passed through WhoMaySeeAsync with the contract's
                    // branch, and each returned user gets one notification row linking to the
                    // contract.
                    foreach (var uid in await WhoMaySeeAsync(conn, null, companyId, users, e.BranchId, ct))
                        await conn.ExecuteAsync(new CommandDefinition(
                            "INSERT INTO notification (company_id, user_id, kind, title, body, route) VALUES (@C, @U, 'SVC_RENEWAL', @T, @B, @R)",
                            new { C = companyId, U = uid, T = title, B = e.CustomerName + " - ends " + Dmy(e.EndDate) + ". Renew it or let it end.",
                                  R = $"/service/contracts/{e.Id}" }, cancellationToken: ct));
                    // The notice is logged as SENT even if nobody was notified, so the contract is
                    // not raised again. The note records users.Count from the approver query.
                    await LogMessageAsync(conn, companyId, null, e.Id, "RENEWAL_NOTICE", null, null, "SENT",
                        (string?)$"{users.Count} user(s) told", ct);
                    notices++;
                }
            }
        }

        // The notes carry the per-customer failure reasons and the missing-channel warning back to
        // the caller.
        return new ScMessageRunResult(reminders, sent, failed, skipped, notices, notes);
    }

    /// <summary>Fills the reminder text. Unknown tokens are left alone, so a typo shows instead of vanishing.</summary>
    private static string Fill(string template, string customer, string service,
        string? site, DateOnly date, string? time, string? crew)
        => template.Replace("{customer}", customer)
                   .Replace("{service}", service)
                   .Replace("{site}", site ?? "your premises")
                   .Replace("{date}", Dmy(date))
                   .Replace("{time}", string.IsNullOrWhiteSpace(time) ? "" : " at " + time)
                   .Replace("{crew}", crew ?? "");
}
