/*
 * Serves the owner's daily report endpoints (preview, immediate send and settings read/write) and
 * builds the report itself from the company's ledger, sales, till, stock and exception tables.
 * PreviewAsync and SendNowAsync both check the REPORTS feature and owner-analytics access, parse
 * an optional date and call BuildAsync, which runs each section's queries one after another on a
 * single connection and records any section that throws in an "unavailable" list instead of
 * failing. ToPreview renders the built digest into subject, HTML, WhatsApp and plain-text forms.
 * SendAsync writes one share_log row per recipient and dispatches it through SharingApi. Settings
 * are stored as JSON under one app_setting key per company.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// The owner's daily narrative report, sent to an e-mail or WhatsApp number.
///
/// One date drives the whole report: today, plus yesterday, the same day last week and
/// month-to-date against last month's same period.
/// </summary>
internal static class OwnerDigestApi
{
    /// <summary>
    /// Registers the four routes relative to the builder passed in, so the final paths depend on
    /// the group the caller maps them under.
    /// </summary>
    public static void MapOwnerDigest(this IEndpointRouteBuilder api)
    {
        api.MapGet("reports/owner-digest/preview", PreviewAsync);
        api.MapPost("reports/owner-digest/send", SendNowAsync);
        api.MapGet("settings/owner-digest", GetSettingsAsync);
        api.MapPut("settings/owner-digest", SaveSettingsAsync);
    }

    /// <summary>The report for a date, as the owner would read it. No message is sent.</summary>
    public static async Task<IResult> PreviewAsync(
        string? date, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before the access check, so a company without REPORTS gets the
        // gate response even when the user has access.
        if (ApiErrors.FeatureGate(ent, Feature.REPORTS) is { } gate) return gate;
        if (await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Daily owner report", ct) is { } denied)
            return denied;
        // The default date is the server's local calendar day, used only when the query string has
        // no date.
        var dflt = DateOnly.FromDateTime(DateTime.Now);
        if (!TryDate(date, dflt, out var d)) return ApiErrors.Validation("date must be a YYYY-MM-DD date.");

        // The company comes from the request scope, never from the query, so a caller can only
        // preview their own company's figures.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var digest = await BuildAsync(conn, companyId, d, ct);
        return Results.Ok(ToPreview(digest));
    }

    /// <summary>Build the report now and send it to every configured address.</summary>
    public static async Task<IResult> SendNowAsync(
        string? date,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, SmtpSecretStore secrets, CancellationToken ct)
    {
        // Same gate, access check and date parsing as PreviewAsync, so a preview and a send for
        // the same date build the same report.
        if (ApiErrors.FeatureGate(ent, Feature.REPORTS) is { } gate) return gate;
        if (await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Daily owner report", ct) is { } denied)
            return denied;
        var dflt = DateOnly.FromDateTime(DateTime.Now);
        if (!TryDate(date, dflt, out var d)) return ApiErrors.Validation("date must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        // Recipients are checked before building, so a company with nothing configured gets a
        // validation error and no share_log rows are written.
        if (string.IsNullOrWhiteSpace(settings.EmailTo) && string.IsNullOrWhiteSpace(settings.WhatsAppTo))
            return ApiErrors.Validation("Add at least one e-mail address or WhatsApp number in Settings > Daily Owner Report first.");

        var result = await SendAsync(conn, companyId, settings, d, secrets, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// Unlike the other three endpoints, this read skips the owner-analytics check and only applies
    /// the feature gate; when nothing is stored it returns the disabled 21:00 default from
    /// LoadSettingsAsync.
    /// </summary>
    public static async Task<IResult> GetSettingsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.REPORTS) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var s = await LoadSettingsAsync(conn, companyId, ct);
        return Results.Ok(s);
    }

    public static async Task<IResult> SaveSettingsAsync(
        OwnerDigestSettingsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.REPORTS) is { } gate) return gate;
        if (await ReportSecurity.RequireOwnerAnalyticsAsync(scope, "Daily owner report", ct) is { } denied)
            return denied;

        // A null send time becomes an empty string and fails parsing, so sendTime is required; an
        // exact "HH:mm" format rejects "9:00" but accepts "09:00".
        if (!TimeOnly.TryParseExact((req.SendTime ?? "").Trim(), "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var at))
            return ApiErrors.Validation("sendTime must be a time like 21:00.");
        // A null days list passes, and so does an empty one; it is later stored as null, just as a
        // missing list is.
        if (req.Days is not null && req.Days.Any(x => x < 0 || x > 6))
            return ApiErrors.Validation("days must be 0 (Sunday) to 6 (Saturday).");

        // Validate while saving, so a typo is caught here and not silently at send time.
        var emails = Split(req.EmailTo).ToList();
        // Split has already trimmed each entry, so the space test only rejects spaces inside an
        // address, and the '@' test is the only structural check.
        foreach (var em in emails)
            if (!em.Contains('@') || em.Contains(' '))
                return ApiErrors.Validation($"'{em}' is not an e-mail address.");

        // Only the digit count is checked, so "12-34 56" gives "123456", six digits, and is
        // rejected, while any punctuation around eight or more digits passes.
        var phones = Split(req.WhatsAppTo).ToList();
        foreach (var ph in phones)
            if (Digits(ph).Length < 8)
                return ApiErrors.Validation($"'{ph}' is not a phone number (use the international format, e.g. +971501234567).");

        // The user id is nullable and is written as updated_by on the settings row.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // Only the last send date and last error are taken from the stored copy; every other field
        // comes from the request.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Keep the send bookkeeping across an edit, so saving the screen does not make the day re-send.
        var current = await LoadSettingsAsync(conn, companyId, ct);
        // The saved record is normalised: the time is re-printed as "HH:mm", days [3, 1, 3] become
        // [1, 3], and addresses are re-joined with ", " after trimming and case-insensitive
        // de-duplication.
        var clean = new OwnerDigestSettingsDto(
            req.Enabled, at.ToString("HH:mm"),
            req.Days is { Count: > 0 } ? req.Days.Distinct().OrderBy(x => x).ToList() : null,
            string.Join(", ", emails), string.Join(", ", phones),
            current.LastSentDate, current.LastError);

        // The normalised record is both saved and returned, so the client sees exactly what will
        // be read back later.
        await SaveAsync(conn, companyId, userId, clean, ct);
        return Results.Ok(clean);
    }

    // ---------------- settings ----------------

    internal static async Task<OwnerDigestSettingsDto> LoadSettingsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // value is jsonb, so it is cast to text for deserialising here; soft-deleted rows are
        // treated as absent.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = DigestKey }, cancellationToken: ct));

        // A missing or blank value yields the default: disabled, 21:00, no days, no recipients, no
        // send history.
        if (string.IsNullOrWhiteSpace(raw)) return new OwnerDigestSettingsDto(false, "21:00", null, null, null, null, null);
        // JSON "null" gives the same default via the null-coalesce, and malformed JSON is caught
        // and also gives the default, so a bad stored value never fails a request.
        try { return JsonSerializer.Deserialize<OwnerDigestSettingsDto>(raw, Json) ?? new OwnerDigestSettingsDto(false, "21:00", null, null, null, null, null); }
        catch (JsonException) { return new OwnerDigestSettingsDto(false, "21:00", null, null, null, null, null); }
    }

    /// <summary>
    /// Upsert on (company_id, key): a first save inserts, later saves replace the whole JSON value,
    /// and is_deleted is reset so a soft-deleted row comes back to life.
    /// </summary>
    internal static Task SaveAsync(NpgsqlConnection conn, Guid companyId, Guid? userId, OwnerDigestSettingsDto s, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            """,
            new { C = companyId, K = DigestKey, V = JsonSerializer.Serialize(s, Json), U = userId }, cancellationToken: ct));

    // ---------------- preview and send ----------------

    internal static OwnerDigestPreviewDto ToPreview(OwnerDigest d) => new(
        d.Date.ToString("yyyy-MM-dd"), d, OwnerDigestText.Assessment(d).ToList(),
        $"{d.Company} - daily report {d.Date:ddd d MMM yyyy}",
        OwnerDigestText.Html(d), OwnerDigestText.WhatsApp(d), OwnerDigestText.PlainText(d));

    /// <summary>
    /// Queue the report for every address and dispatch it straight away.
    /// </summary>
    internal static async Task<OwnerDigestSendResultDto> SendAsync(
        NpgsqlConnection conn, Guid companyId, OwnerDigestSettingsDto settings, DateOnly date,
        SmtpSecretStore secrets, CancellationToken ct)
    {
        // The report is built and rendered once, then the same subject and bodies go to every
        // recipient.
        var d = await BuildAsync(conn, companyId, date, ct);
        var p = ToPreview(d);

        // emails and whats count recipients; sent and failed count only dispatch outcomes, so
        // WhatsApp messages left on the desktop channel are in whats but in neither sent nor
        // failed.
        int emails = 0, whats = 0, sent = 0, failed = 0;
        var notes = new List<string>();

        // Split de-duplicates case-insensitively, so an address listed twice is queued and sent
        // once.
        foreach (var to in Split(settings.EmailTo))
        {
            emails++;
            // E-mail is queued with the plain-text body, and the HTML rendering is passed
            // separately to the dispatcher.
            var id = await QueueAsync(conn, companyId, "EMAIL", to, p.Subject, p.PlainText, date, ct);
            // The row is read back after insert so the dispatcher gets a full share log record,
            // including its new id and status.
            var log = await LoadLogAsync(conn, companyId, id, ct);
            var r = await SharingApi.DispatchEmailAsync(conn, companyId, Guid.Empty, log, secrets, ct, p.Html);
            // The dispatcher returns an IResult, and the outcome DTO is read from its "Value"
            // property by reflection; any result without one, or with a status other than "SENT",
            // counts as a failure with a note.
            var dto = r.GetType().GetProperty("Value")?.GetValue(r) as ShareDispatchResultDto;
            if (dto?.Status == "SENT") sent++; else { failed++; notes.Add($"{to}: {dto?.ErrorText ?? "not sent"}"); }
        }

        // WhatsApp goes through the connected API transport when there is one, and falls
        // back to the desktop channel otherwise.
        var sharing = await SharingApi.LoadSharingSettingsAsync(conn, companyId, ct);
        // The CRM transport needs both its enabled setting and a stored key; either missing drops
        // to the plain API check below.
        var crm = sharing.WhatsAppCrm;
        bool viaCrm = crm is { Enabled: true } && secrets.HasWhatsAppCrmKey(companyId);
        // viaApi is true whenever viaCrm is, so CRM takes precedence over the direct WhatsApp API
        // when both are set up.
        bool viaApi = viaCrm || (sharing.WhatsApp is { Enabled: true } && secrets.HasWhatsAppToken(companyId));
        foreach (var to in Split(settings.WhatsAppTo))
        {
            // Counted before the channel is chosen, so whats is the number of WhatsApp recipients
            // whatever the channel.
            whats++;
            if (!viaApi)
            {
                // No connected CRM or API: queue it on the desktop channel, where a human
                // reviews and sends it.
                await QueueAsync(conn, companyId, "WHATSAPP_DESKTOP", to, p.Subject, p.WhatsApp, date, ct);
                // Desktop rows are only queued, not dispatched, so they add no sent or failed
                // count and no note.
                continue;
            }
            // A connected WhatsApp is queued and sent as a real API message.
            var id = await QueueAsync(conn, companyId, viaCrm ? "WHATSAPP_CRM" : "WHATSAPP_API", to, p.Subject, p.WhatsApp, date, ct);
            // The channel name written on the row matches the dispatcher chosen next, CRM or
            // direct API.
            var log = await LoadLogAsync(conn, companyId, id, ct);
            var r = viaCrm
                ? await SharingApi.DispatchWhatsAppCrmAsync(conn, companyId, Guid.Empty, log, secrets, ct)
                : await SharingApi.DispatchWhatsAppApiAsync(conn, companyId, Guid.Empty, log, secrets, ct);
            // Reads the outcome the same way as for e-mail; notes are prefixed "WhatsApp" so they
            // can be told apart from e-mail failures.
            var dto = r.GetType().GetProperty("Value")?.GetValue(r) as ShareDispatchResultDto;
            if (dto?.Status == "SENT") sent++;
            else { failed++; notes.Add($"WhatsApp {to}: {dto?.ErrorText ?? "not sent"}"); }
        }

        // Notes hold one entry per failed recipient, in the order they were tried.
        return new OwnerDigestSendResultDto(emails, whats, sent, failed, notes);
    }

    /// <summary>
    /// Every row is written as QUEUED with a report key of "OWNER_DIGEST:" plus the report date, so
    /// all recipients of one day's report share that key.
    /// </summary>
    private static async Task<Guid> QueueAsync(NpgsqlConnection conn, Guid companyId, string channel,
        string to, string subject, string body, DateOnly date, CancellationToken ct)
        => await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO share_log (company_id, event_type, report_key, channel, to_address, subject, body, status)
            VALUES (@C, 'OWNER_DIGEST', @Key, @Channel, @To, @Subject, @Body, 'QUEUED')
            RETURNING id
            """,
            new { C = companyId, Key = "OWNER_DIGEST:" + date.ToString("yyyy-MM-dd"), Channel = channel, To = to, Subject = subject, Body = body },
            cancellationToken: ct));

    /// <summary>
    /// Filters by company as well as id, and uses QuerySingleAsync, which throws if the row is not
    /// found.
    /// </summary>
    private static Task<ShareLogDto> LoadLogAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => conn.QuerySingleAsync<ShareLogDto>(new CommandDefinition(
            """
            SELECT id AS Id, event_type AS EventType, channel AS Channel, to_address AS To, status AS Status, subject AS Subject, body AS Body,
                   attachment_path AS AttachmentPath, provider_msg_id AS ProviderMsgId, error_text AS ErrorText, attempts AS Attempts, sent_at::text AS SentAt
            FROM share_log WHERE id = @Id AND company_id = @C
            """,
            new { Id = id, C = companyId }, cancellationToken: ct));

    // ---------------- data gathering ----------------

    /// <summary>
    /// Build the report for a date.
    ///
    /// Each section reads its own tables, and one that fails (a table missing on an older
    /// tenant database, say) is skipped on its own rather than killing the whole report.
    /// </summary>
    internal static async Task<OwnerDigest> BuildAsync(NpgsqlConnection conn, Guid companyId, DateOnly date, CancellationToken ct)
    {
        // Company.
        var company = await conn.QuerySingleOrDefaultAsync<(string Name, string BaseCurrency)>(new CommandDefinition(
            "SELECT name, base_currency FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct));

        // The base currency's decimal places are matched case-insensitively; with no matching,
        // non-deleted currency the count is 2.
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = UPPER(@Cur) AND NOT is_deleted LIMIT 1",
            new { Cur = company.BaseCurrency }, cancellationToken: ct)) ?? 2;

        // Collects the names of sections whose queries threw; it ends up on the digest so the
        // report can say what is missing.
        var unavailable = new List<string>();
        // The date goes to the SQL as a yyyy-MM-dd string and each query casts it with ::date.
        var args = new { C = companyId, D = date.ToString("yyyy-MM-dd") };

        // Sales for the four comparison periods.
        const string salesSql = """
            WITH w AS (SELECT @D::date AS d,
                              date_trunc('month', @D::date)::date AS m0,
                              (date_trunc('month', @D::date) - interval '1 month')::date AS pm0)
            SELECT
              COALESCE(SUM(f.net_amount)    FILTER (WHERE f.doc_date = w.d), 0)      AS Net,
              COALESCE(SUM(f.gross_profit)  FILTER (WHERE f.doc_date = w.d), 0)      AS Gp,
              COUNT(DISTINCT f.doc_id)      FILTER (WHERE f.doc_date = w.d)          AS Docs,
              COALESCE(SUM(f.net_amount)    FILTER (WHERE f.doc_date = w.d - 1), 0)  AS NetY,
              COALESCE(SUM(f.gross_profit)  FILTER (WHERE f.doc_date = w.d - 1), 0)  AS GpY,
              COALESCE(SUM(f.net_amount)    FILTER (WHERE f.doc_date = w.d - 7), 0)  AS NetW,
              COALESCE(SUM(f.gross_profit)  FILTER (WHERE f.doc_date = w.d - 7), 0)  AS GpW,
              COALESCE(SUM(f.net_amount)    FILTER (WHERE f.doc_date BETWEEN w.m0 AND w.d), 0) AS Mtd,
              COALESCE(SUM(f.net_amount)    FILTER (WHERE f.doc_date BETWEEN w.pm0
                    AND LEAST(w.pm0 + (EXTRACT(day FROM w.d)::int - 1), w.m0 - 1)), 0) AS Lmtd,
              COUNT(*) FILTER (WHERE f.doc_date BETWEEN w.pm0 AND w.d)               AS Rows
            FROM w, fact_sales_line f
            WHERE f.company_id = @C AND NOT f.is_deleted AND f.doc_date BETWEEN w.pm0 AND w.d
            """;

        // The sales query scans from the first of last month to the date and splits it with
        // FILTER: the day, the day before, seven days before, month to date, and last month's same
        // span. That span ends on the same day-of-month, capped at last month's end: for the 10th
        // it covers the 1st to the 10th of last month, and for the 31st after a 30-day month it
        // stops on the 30th.
        var sales = await TryAsync(unavailable, "sales", async () =>
        {
            // QuerySingleAsync suits an aggregate without GROUP BY, which returns exactly one row
            // even when there are no sales, giving zeros.
            var s = await conn.QuerySingleAsync<SalesRow>(new CommandDefinition(salesSql, args, cancellationToken: ct));
            // A last-month-to-date total of zero or less becomes null, leaving no comparison base
            // rather than comparing against zero.
            return new DigestSales(
                new DigestPair(s.Net, s.NetY, s.NetW),
                new DigestPair(s.Gp, s.GpY, s.GpW),
                (int)s.Docs,
                s.Mtd, s.Lmtd > 0 ? s.Lmtd : null);
        });

        // Cash and expenses. Card sales clear into the processor's clearing account,
        // which is not cash until it settles to the bank.
        const string moneySql = """
            WITH card_clearing AS (SELECT ca.id
            FROM account ca
            WHERE ca.company_id = @CompanyId AND NOT ca.is_deleted
              AND ca.account_type IS DISTINCT FROM 'Cash'
              AND NOT EXISTS (SELECT 1 FROM bank_account ba WHERE ba.company_id = ca.company_id AND ba.gl_account_id = ca.id AND NOT ba.is_deleted)
              AND (
                    (EXISTS (SELECT 1 FROM payment_mode pm WHERE pm.company_id = ca.company_id AND pm.account_id = ca.id AND pm.kind = 'CARD' AND NOT pm.is_deleted)
                     AND NOT EXISTS (SELECT 1 FROM payment_mode om WHERE om.company_id = ca.company_id AND om.account_id = ca.id AND om.kind <> 'CARD' AND NOT om.is_deleted))
                 OR EXISTS (
                    SELECT 1 FROM app_setting cfs
                    CROSS JOIN LATERAL jsonb_array_elements(COALESCE(cfs.value->'profiles', '[]'::jsonb)) cpr
                    CROSS JOIN LATERAL jsonb_array_elements_text(COALESCE(cpr->'modeCodes', '[]'::jsonb)) cmc
                    JOIN payment_mode cpm ON cpm.company_id = cfs.company_id AND upper(cpm.code) = upper(cmc) AND NOT cpm.is_deleted
                    WHERE cfs.company_id = ca.company_id AND cfs.key = 'payments.merchantFees' AND NOT cfs.is_deleted AND (cfs.value->>'enabled') = 'true'
                      AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = ca.id)))
            SELECT COALESCE(SUM(g.debit)  FILTER (WHERE d.doc_date = @D::date), 0),
                   COALESCE(SUM(g.credit) FILTER (WHERE d.doc_date = @D::date), 0),
                   COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted
              AND a.account_type IN ('Cash','Bank') AND d.doc_date <= @D::date
              AND NOT EXISTS (SELECT 1 FROM card_clearing cc WHERE cc.id = g.account_id)
            """;
        // Cash in and out are the day's debits and credits on Cash and Bank accounts, and the
        // balance is debit minus credit over everything up to the date. Card clearing accounts are
        // left out: accounts not of type Cash, not linked to a bank account, and either used only
        // by CARD payment modes or named in an enabled merchant-fee profile set to clearing.
        var money = await TryAsync(unavailable, "cash and expenses", async () =>
        {
            // The money query uses both @C and @CompanyId, so both names are supplied with the
            // same company id.
            var m = await conn.QuerySingleAsync<(decimal In, decimal Out, decimal Balance)>(
                new CommandDefinition(moneySql,
                    new { args.C, args.D, CompanyId = companyId }, cancellationToken: ct));
            const string expSql = """
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @C AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_group
              AND a.root = 'EXPENSE' AND d.doc_type <> 'YEC' AND d.doc_date = @D::date
            """;
            // Expenses are the day's net debits on non-group EXPENSE accounts, leaving out
            // documents of type YEC.
            var expenses = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                expSql, args, cancellationToken: ct));
            return new Domain.DigestMoney(m.In, m.Out, m.Balance, expenses);
        });

        // Receivables and payables: what is still outstanding on submitted invoices up to
        // the date, and how much of it is past due.
        Task<DigestOpenItems?> Items(string name, string docType, bool receivable) =>
            TryAsync(unavailable, name, async () =>
            {
                // Receivable balances grow with debits and payables with credits, so the sign of
                // each expression flips with the side.
                var origDr = receivable ? "og.debit - og.credit" : "og.credit - og.debit";
                var linkCr = receivable ? "g.credit - g.debit" : "g.debit - g.credit";
                var accountType = receivable ? "Receivable" : "Payable";
                var sql = $"""
                    SELECT COALESCE(SUM(t.outstanding), 0),
                           COALESCE(SUM(t.outstanding) FILTER (WHERE t.age > 0), 0),
                           COUNT(*) FILTER (WHERE t.age > 0)
                    FROM (
                      SELECT (@D::date - COALESCE(d.due_date, d.doc_date)) AS age,
                             COALESCE((SELECT SUM({origDr}) FROM gl_entry og JOIN account oa ON oa.id = og.account_id
                                       WHERE og.doc_id = d.id AND oa.account_type = '{accountType}' AND NOT og.is_deleted), 0)
                             - COALESCE((SELECT SUM({linkCr}) FROM gl_entry g JOIN account a ON a.id = g.account_id
                                       WHERE g.against_doc_id = d.id AND a.account_type = '{accountType}' AND NOT g.is_deleted), 0) AS outstanding
                      FROM doc d
                      WHERE d.company_id = @C AND d.doc_type = '{docType}' AND d.party_id IS NOT NULL
                        AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date <= @D::date
                    ) t WHERE t.outstanding > 0
                    """;
                // Outstanding is what the invoice posted to the party account minus what later
                // entries posted against it; only positive balances count. Age is days since the
                // due date, or the document date when there is none, so an invoice due on the
                // report date has age 0 and is not overdue.
                var x = await conn.QuerySingleAsync<(decimal Total, decimal Overdue, long Cnt)>(
                    new CommandDefinition(sql, args, cancellationToken: ct));
                return new DigestOpenItems(x.Total, x.Overdue, (int)x.Cnt);
            });

        // Sales invoices (SI) give receivables and purchase invoices (PI) give payables; each is
        // skipped on its own if it fails.
        var ar = await Items("receivables", "SI", receivable: true);
        var ap = await Items("payables", "PI", receivable: false);

        // Point of sale.
        var pos = await TryAsync(unavailable, "tills", async () =>
        {
            // Till sales are submitted or amended POS documents dated that day, counted and summed
            // by grand total.
            var net = await conn.QuerySingleAsync<(long Cnt, decimal Total)>(new CommandDefinition(
                """
                SELECT COUNT(*), COALESCE(SUM(grand_total), 0) FROM doc
                WHERE company_id = @C AND doc_type = 'POS' AND doc_date = @D::date AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
                """, args, cancellationToken: ct));
            // Returns are SR documents whose extra JSON marks them as a POS return, so other sales
            // returns are not counted here.
            var ret = await conn.QuerySingleAsync<(long Cnt, decimal Total)>(new CommandDefinition(
                """
                SELECT COUNT(*), COALESCE(SUM(grand_total), 0) FROM doc
                WHERE company_id = @C AND doc_type = 'SR' AND extra->>'posAction' = 'RETURN' AND doc_date = @D::date
                  AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
                """, args, cancellationToken: ct));
            // Shifts are matched by closing time in the half-open range from midnight of the date
            // to midnight the next day; over_short is summed across them.
            var shifts = await conn.QuerySingleAsync<(long Cnt, decimal Diff)>(new CommandDefinition(
                """
                SELECT COUNT(*), COALESCE(SUM(over_short), 0) FROM pos_shift
                WHERE company_id = @C AND NOT is_deleted AND closed_at >= @D::date AND closed_at < @D::date + 1
                """, args, cancellationToken: ct));
            // COUNT comes back as a long and is narrowed to int for the DTO.
            return new DigestPos((int)net.Cnt, net.Total, (int)ret.Cnt, ret.Total, (int)shifts.Cnt, shifts.Diff);
        });

        // Stock at or under its reorder level.
        int? low = null;
        // Stock is a bare count, so it uses its own try and catches only NpgsqlException, adding
        // "stock" when it fails.
        try
        {
            // Stock on hand is all ledger movement ever, in minus out, with no date limit; an
            // active stock item counts as low when that is at or below a positive reorder level.
            low = (int)await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM item i
                WHERE i.company_id = @C AND i.is_active AND NOT i.is_deleted AND i.item_type = 'STOCK'
                  AND i.reorder_level IS NOT NULL AND i.reorder_level > 0
                  AND COALESCE((SELECT SUM(sl.qty_in - sl.qty_out) FROM stock_ledger sl WHERE sl.item_id = i.id AND NOT sl.is_deleted), 0) <= i.reorder_level
                """, args, cancellationToken: ct));
        }
        catch (NpgsqlException) { unavailable.Add("stock"); }

        // Exceptions.
        int? exCount = null; decimal? exStake = null;
        // Open exceptions are counted as of now, not as of the report date, along with the total
        // amount at stake.
        try
        {
            var e = await conn.QuerySingleAsync<(long Cnt, decimal Stake)>(new CommandDefinition(
                """
                SELECT COUNT(*), COALESCE(SUM(amount_at_stake), 0) FROM exception_instance
                WHERE company_id = @C AND status = 'OPEN' AND NOT is_deleted
                """, args, cancellationToken: ct));
            // Both values stay null when the query fails, so a failure can be told apart from zero
            // open exceptions.
            exCount = (int)e.Cnt; exStake = e.Stake;
        }
        catch (NpgsqlException) { unavailable.Add("exceptions"); }

        // Up to five items by the day's net sales; lines whose item is missing group under
        // "Unknown", and only positive totals are kept.
        var topItems = await TryAsync(unavailable, "top items", async () =>
        {
            var rows = await conn.QueryAsync<(string Name, decimal V)>(new CommandDefinition(
                """
                SELECT COALESCE(i.name, 'Unknown'), SUM(f.net_amount) AS v
                FROM fact_sales_line f LEFT JOIN item i ON i.id = f.item_id
                WHERE f.company_id = @C AND NOT f.is_deleted AND f.doc_date = @D::date
                GROUP BY i.name HAVING SUM(f.net_amount) > 0 ORDER BY v DESC LIMIT 5
                """, args, cancellationToken: ct));
            return rows.Select(r => new DigestRank(r.Name, r.V)).ToList();
        });

        // Up to three salespeople by the day's net sales; lines with no salesman group as "Counter
        // / unassigned".
        var topSales = await TryAsync(unavailable, "top salespeople", async () =>
        {
            var rows = await conn.QueryAsync<(string Name, decimal V)>(new CommandDefinition(
                """
                SELECT COALESCE(e.name, 'Counter / unassigned'), SUM(f.net_amount) AS v
                FROM fact_sales_line f LEFT JOIN employee e ON e.id = f.salesman_id
                WHERE f.company_id = @C AND NOT f.is_deleted AND f.doc_date = @D::date
                GROUP BY e.name HAVING SUM(f.net_amount) > 0 ORDER BY v DESC LIMIT 3
                """, args, cancellationToken: ct));
            return rows.Select(r => new DigestRank(r.Name, r.V)).ToList();
        });

        // Each branch's sales for the date beside the day before, highest first by the date's
        // total; lines with no branch group as "No branch".
        var branches = await TryAsync(unavailable, "branches", async () =>
        {
            var br = await conn.QueryAsync<(string Name, decimal V, decimal Y)>(new CommandDefinition(
                """
                SELECT COALESCE(b.name, 'No branch'),
                       COALESCE(SUM(f.net_amount) FILTER (WHERE f.doc_date = @D::date), 0),
                       COALESCE(SUM(f.net_amount) FILTER (WHERE f.doc_date = @D::date - 1), 0)
                FROM fact_sales_line f LEFT JOIN branch b ON b.id = f.branch_id
                WHERE f.company_id = @C AND NOT f.is_deleted AND f.doc_date BETWEEN @D::date - 1 AND @D::date
                GROUP BY b.name ORDER BY 2 DESC
                """, args, cancellationToken: ct));
            // A branch with sales only the day before still appears, with zero for the date.
            return br.Select(r => new DigestBranch(r.Name, r.V, r.Y)).ToList();
        });

        // A missing company row leaves the name and currency null, so "Company" and "AED" stand
        // in; empty lists replace failed list sections, while other failed sections stay null.
        return new OwnerDigest(date, company.Name ?? "Company", company.BaseCurrency ?? "AED", decimals,
            sales, money, ar, ap, pos, low, exCount, exStake,
            topItems ?? [], topSales ?? [], branches ?? [], unavailable);
    }

    /// <summary>
    /// List overload: catches only NpgsqlException, records the section name and returns null.
    /// </summary>
    private static async Task<List<T>?> TryAsync<T>(List<string> unavailable, string name, Func<Task<List<T>>> run)
    {
        try { return await run(); }
        catch (NpgsqlException) { unavailable.Add(name); return null; }
    }

    /// <summary>Try a section, and leave it out on a database or mapping error (a table missing on an old tenant, say).</summary>
    private static async Task<T?> TryAsync<T>(List<string> unavailable, string name, Func<Task<T?>> run) where T : class
    {
        // Reference-type overload: also catches InvalidOperationException and
        // InvalidCastException, as thrown for example by QuerySingleAsync on an unexpected row
        // count or by Dapper on a type mismatch.
        try { return await run(); }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or InvalidCastException)
        { unavailable.Add(name); return null; }
    }

    /// <summary>
    /// Dapper maps the sales query columns by their aliases onto these properties; Docs and Rows
    /// are long because COUNT returns bigint.
    /// </summary>
    private sealed class SalesRow
    {
        public decimal Net { get; set; }
        public decimal Gp { get; set; }
        public long Docs { get; set; }
        public decimal NetY { get; set; }
        public decimal GpY { get; set; }
        public decimal NetW { get; set; }
        public decimal GpW { get; set; }
        public decimal Mtd { get; set; }
        public decimal Lmtd { get; set; }
        public long Rows { get; set; }
    }

    // ---------------- shared ----------------

    private const string DigestKey = "owner.digest";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, used for both saving and
    /// loading the settings JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims and drops empty entries, then
    /// de-duplicates ignoring case: "a, b; A" gives "a" and "b".
    /// </summary>
    internal static IEnumerable<string> Split(string? raw)
        => (raw ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only digits, so "+", spaces and dashes are ignored in the length check.
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>
    /// An empty or missing date gives the default and succeeds; otherwise only an exact yyyy-MM-dd
    /// (after trimming) parses, so a month without a leading zero fails.
    /// </summary>
    private static bool TryDate(string? raw, DateOnly dflt, out DateOnly d)
    {
        if (string.IsNullOrWhiteSpace(raw)) { d = dflt; return true; }
        return DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
    }
}
