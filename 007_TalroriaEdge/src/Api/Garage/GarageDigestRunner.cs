using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Sends the daily garage report to the recipients of every active company that has it enabled.
///
/// When the local time has reached the configured send time on a configured day and today's report
/// has not gone out to a recipient on a channel, the runner builds the report and delivers it by
/// e-mail, by automatic WhatsApp or as a click-to-send WhatsApp link. Automatic deliveries that fail
/// are queued and retried every 10 minutes (every 30 minutes from the sixth attempt on), for up to
/// 24 hours after the first attempt. The retry anchor and the attempt count live in the audit_log,
/// so nothing needs a table of its own.
/// </summary>
public sealed class GarageDigestRunner
{
    /// <summary>How long a digest that failed to deliver is kept before it gives up.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(24);
    public const string Event = "garage.digest.send";
    public const string Entity = "garage.digest";
    public const string StatusSent = "SENT";
    public const string StatusQueued = "QUEUED";
    public const string StatusGaveUp = "GAVE_UP";
    public const string StatusSkipped = "SKIPPED";
    public const string StatusLinkReady = "LINK_READY";
    public const string StatusLinkOpened = "LINK_OPENED";
    public const string StatusFailed = "FAILED";

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly NpgsqlDataSource db;
    private readonly IDigestTransport transport;
    private readonly ILogger<GarageDigestRunner> log;

    public GarageDigestRunner(NpgsqlDataSource db, IDigestTransport transport, ILogger<GarageDigestRunner> log)
    {
        this.db = db;
        this.transport = transport;
        this.log = log;
    }

    /// <summary>The wait before the next retry, given the number of attempts already made.</summary>
    public static TimeSpan Backoff(int attempt) => attempt switch
    {
        >= 6 => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// One tick for every active company with the report enabled: send today's report to a recipient
    /// that has not been sent yet when the due time has passed, then retry what is queued.
    /// <paramref name="onlyCompany"/> restricts the work to one company.
    /// </summary>
    public async Task<int> TickAsync(DateTimeOffset nowUtc, TimeZoneInfo zone, CancellationToken ct, Guid? onlyCompany = null)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var companies = (await conn.QueryAsync<Guid>(
            """
            SELECT c.id FROM company c
            JOIN app_setting s ON s.company_id = c.id AND s.key = @Key AND NOT s.is_deleted
            WHERE NOT c.is_deleted AND c.is_active AND s.value->>'enabled' = 'true' AND (@Only::uuid IS NULL OR c.id = @Only)
            """, new { Key = "garage.dailyReport", Only = onlyCompany }, cancellationToken: ct)).ToList();
        var attempts = 0;
        foreach (var companyId in companies)
        {
            // The count returned is the number of delivery attempts made, skipped and link entries
            // included, not the number of successful sends.
            try { attempts += await TickCompanyAsync(conn, companyId, nowUtc, zone, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                // One company that cannot be read or written must not stop the others.
                log.LogWarning(exception, "Daily report tick failed for company {CompanyId}; will retry on the next tick.", companyId);
            }
        }
        return attempts;
    }

    private async Task<int> TickCompanyAsync(NpgsqlConnection conn, Guid companyId, DateTimeOffset nowUtc, TimeZoneInfo zone, CancellationToken ct)
    {
        var settings = await GarageDigestSettings.LoadAsync(conn, null, companyId, ct);
        if (!settings.Enabled || settings.Recipients.Count == 0) return 0;

        var clock = await GarageClock.CreateAsync(conn, null, companyId, nowUtc, zone, ct);
        var today = clock.Today;
        var localTime = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, clock.Zone).DateTime);
        // Days are ISO weekday numbers of the company's local date, and the send time is compared
        // against local wall-clock time.
        var due = settings.Days.Contains(GarageDigestSettings.IsoDay(today)) && localTime >= GarageDigestSettings.SendTimeOf(settings);

        // Markers reach back two days so that a queued entry made before midnight is still retried
        // today; with a 24-hour give-up window, two days covers every entry that can still be
        // live.
        var markers = await MarkersAsync(conn, companyId, today.AddDays(-2), ct);
        // The cache is shared by the first-send and retry passes of this company's tick, so
        // recipients with the same day and amount setting reuse one build.
        var cache = new Dictionary<(string Day, bool Amounts), DigestModel>();
        string? logo = null;
        var logoLoaded = false;
        var attempts = 0;

        // The logo is loaded lazily, so a tick that delivers nothing makes no extra query.
        async Task<int> DeliverOnceAsync(DailyReportRecipientDto recipient, string channel, DateOnly date, int attempt, DateTime firstAt)
        {
            if (!logoLoaded)
            {
                logo = await LogoAsync(conn, companyId, ct);
                logoLoaded = true;
            }
            // The due time is checked in the company's clock zone; nowUtc is still what gets
            // stored, so markers compare in UTC.
            await DeliverAsync(conn, companyId, settings, recipient, channel, date, attempt, firstAt, nowUtc.UtcDateTime, manual: false, test: false, cache, logo, ct);
            return 1;
        }

        // 1. Send today's report to everyone who has not been sent to yet, after the due time.
        if (due)
        {
            foreach (var r in settings.Recipients)
            foreach (var channel in r.Channels)
            {
                // A marker of any status for today, including SKIPPED, GAVE_UP or LINK_READY,
                // counts as handled, so each recipient and channel gets at most one automatic
                // first attempt per day, however many ticks pass after the due time.
                if (markers.ContainsKey((Guid.Parse(r.Id), Day(today), channel))) continue;
                attempts += await DeliverOnceAsync(r, channel, today, attempt: 1, firstAt: nowUtc.UtcDateTime);
            }
        }

        // 2. Retry what is queued; stop after 24 hours. A queued entry belongs to the day it was made
        //    for, so it is retried against that day even after midnight.
        foreach (var marker in markers.Values.Where(m => m.Status == StatusQueued))
        {
            var r = settings.Recipients.FirstOrDefault(r => string.Equals(r.Id, marker.RecipientId.ToString(), StringComparison.OrdinalIgnoreCase));
            // A recipient or channel removed from the settings ends its queue with a GAVE_UP
            // entry. That entry becomes the newest marker, so the pair is not picked up again.
            if (r == null || !r.Channels.Contains(marker.Channel))
            {
                await AppendAsync(conn, companyId, null, marker.RecipientId, new Dictionary<string, object?>
                {
                    ["date"] = marker.Date, ["channel"] = marker.Channel, ["status"] = StatusGaveUp,
                    ["attempt"] = marker.Attempt, ["error"] = "The recipient or channel was removed from the settings.",
                    ["firstAt"] = Iso(marker.FirstAt), ["manual"] = false,
                }, nowUtc.UtcDateTime, ct);
                continue;
            }
            // The 24 hours are counted from firstAt, which every retry copies forward, so the
            // window does not restart with each attempt.
            if (nowUtc.UtcDateTime - marker.FirstAt >= GiveUpAfter)
            {
                await AppendAsync(conn, companyId, null, marker.RecipientId, new Dictionary<string, object?>
                {
                    ["date"] = marker.Date, ["channel"] = marker.Channel, ["status"] = StatusGaveUp,
                    ["attempt"] = marker.Attempt, ["error"] = "Gave up after 24 hours without a successful send.",
                    ["firstAt"] = Iso(marker.FirstAt), ["manual"] = false,
                }, nowUtc.UtcDateTime, ct);
                continue;
            }
            // The wait is measured from the latest entry, not from the first, so attempt 2 goes
            // out at least 10 minutes after attempt 1; from attempt 6 on, the gap is 30 minutes.
            if (nowUtc.UtcDateTime - marker.At < Backoff(marker.Attempt)) continue;
            attempts += await DeliverOnceAsync(r, marker.Channel,
                DateOnly.ParseExact(marker.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture), attempt: marker.Attempt + 1, firstAt: marker.FirstAt);
        }
        return attempts;
    }

    /// <summary>
    /// The sending itself for the manual "send now" case. A failed manual send is not queued, because
    /// the person is there to press the button again. <paramref name="test"/> marks the message as a test.
    /// </summary>
    public async Task<IReadOnlyList<DailyReportSendResultDto>> SendNowAsync(Guid companyId, Guid? userId, DateOnly? day, Guid? recipientId, bool test, string? onlyChannel, DateTimeOffset nowUtc, TimeZoneInfo zone, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await GarageDigestSettings.LoadAsync(conn, null, companyId, ct);
        var clock = await GarageClock.CreateAsync(conn, null, companyId, nowUtc, zone, ct);
        var date = day ?? clock.Today;
        var targets = settings.Recipients.Where(r => recipientId == null || string.Equals(r.Id, recipientId.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
        var results = new List<DailyReportSendResultDto>();
        var cache = new Dictionary<(string Day, bool Amounts), DigestModel>();
        string? logo = await LogoAsync(conn, companyId, ct);
        foreach (var r in targets)
        foreach (var channel in r.Channels.Where(c => onlyChannel == null || c == onlyChannel))
        {
            // A manual send always starts at attempt 1 and is tagged manual, so MarkersAsync
            // ignores it and it never starts or resumes a retry queue.
            var result = await DeliverAsync(conn, companyId, settings, r, channel, date, attempt: 1, firstAt: nowUtc.UtcDateTime, nowUtc.UtcDateTime, manual: true, test, cache, logo, ct, userId);
            results.Add(new DailyReportSendResultDto(r.Name, channel, result.Status, result.Error, result.Link));
        }
        return results;
    }

    /// <summary>
    /// Sends the daily report to a recipient on one channel and records the attempt. Returns the
    /// status and the click-to-send link when one applies.
    /// </summary>
    private async Task<Delivered> DeliverAsync(NpgsqlConnection conn, Guid companyId, DailyReportSettingsDto settings, DailyReportRecipientDto r, string channel, DateOnly date, int attempt, DateTime firstAt, DateTime nowUtc, bool manual, bool test, Dictionary<(string Day, bool Amounts), DigestModel> cache, string? logo, CancellationToken ct, Guid? userId = null)
    {
        string? link = null;
        string status;
        string? error;
        try
        {
            var digest = await DigestFor(conn, companyId, date, r.ShowAmounts, cache, ct);
            var message = Compose(digest, settings, r, test, logo);
            var recipientId = Guid.Parse(r.Id);

            DigestSendOutcome outcome;
            switch (channel)
            {
                case "EMAIL":
                    if (string.IsNullOrWhiteSpace(r.Email))
                        outcome = DigestSendOutcome.Skipped("No e-mail address for this person.");
                    else if (!await transport.EmailReadyAsync(conn, companyId, ct))
                        outcome = DigestSendOutcome.Skipped("Set up e-mail in Settings > Sharing.");
                    else
                        outcome = await transport.SendEmailAsync(conn, companyId, r.Email!, message, ct);
                    break;

                case "WHATSAPP_AUTO":
                    var automaticDigits = Digits(r.Whatsapp);
                    if (automaticDigits == null)
                        outcome = DigestSendOutcome.Skipped("No WhatsApp number for this person.");
                    else if (settings.WhatsappProvider == "NONE")
                        outcome = DigestSendOutcome.Skipped("Automatic WhatsApp is not set up (it needs internet and a WhatsApp Business account). Use click-to-send instead.");
                    else
                        outcome = await transport.SendWhatsAppAsync(conn, companyId, settings, automaticDigits, message.WhatsAppText, r.Lang, ct);
                    break;

                case "WHATSAPP_LINK":
                    var clickDigits = Digits(r.Whatsapp);
                    if (clickDigits == null)
                    {
                        outcome = DigestSendOutcome.Skipped("No WhatsApp number for this person.");
                    }
                    else
                    {
                        link = GarageDigestRenderers.WaMeLink(clickDigits, message.WhatsAppText);
                        outcome = new DigestSendOutcome(StatusLinkReady, null);
                    }
                    break;

                default:
                    outcome = DigestSendOutcome.Skipped("Unknown channel.");
                    break;
            }

            // A manual press is reported back; an automatic attempt that failed is queued for a retry.
            status = outcome.Status == StatusFailed ? (manual ? StatusFailed : StatusQueued) : outcome.Status;
            error = outcome.Error;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Anything the transport does not expect is still a failed send, recorded like one.
            status = manual ? StatusFailed : StatusQueued;
            error = "Could not build or send the report: " + Trim(exception.Message);
            log.LogWarning(exception, "Daily report delivery failed ({Channel}).", channel);
        }

        // Every outcome writes an entry, and this audit row is the only state the runner keeps.
        // Dropping it for any status would make the next tick send again.
        await AppendAsync(conn, companyId, userId, Guid.Parse(r.Id), new Dictionary<string, object?>
        {
            ["date"] = Day(date), ["channel"] = channel, ["status"] = status, ["attempt"] = attempt,
            ["error"] = error, ["firstAt"] = Iso(firstAt), ["manual"] = manual, ["test"] = test,
            ["recipient"] = r.Name,
        }, nowUtc, ct);
        return new Delivered(status, error, link);
    }

    internal sealed record Delivered(string Status, string? Error, string? Link);

    /// <summary>
    /// A cached digest for the report. Several recipients can share the same day's report, so it is
    /// built once per day per amount visibility, in one read-only transaction.
    /// </summary>
    private async Task<DigestModel> DigestFor(NpgsqlConnection conn, Guid companyId, DateOnly date, bool amounts, Dictionary<(string Day, bool Amounts), DigestModel> cache, CancellationToken ct)
    {
        if (cache.TryGetValue((Day(date), amounts), out var digest)) return digest;
        // RepeatableRead keeps every query inside BuildAsync on one snapshot, so the sections of a
        // report agree with each other.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        await using (var ro = new NpgsqlCommand("SET TRANSACTION READ ONLY", conn, tx))
            await ro.ExecuteNonQueryAsync(ct);
        // The cache key includes the amount flag because the access level decides which rows the
        // digest reads. One built with amounts must never be reused for a recipient who is not
        // meant to see them.
        var access = amounts
            ? DigestAccess.Owner
            : new DigestAccess(CanSeePrices: false, CanSeeCost: false, AllBranches: true, Array.Empty<Guid>());
        var built = await GarageDailyDigest.BuildAsync(conn, tx, companyId, date, access, ct);
        await tx.CommitAsync(ct);
        // The cache lives for one tick or one manual call only, so a report is never reused from
        // an earlier run.
        cache[(Day(date), amounts)] = built;
        return built;
    }

    /// <summary>The message for one recipient, with the test prefix applied to the subject and texts.</summary>
    internal static DigestMessage Compose(DigestModel digest, DailyReportSettingsDto settings, DailyReportRecipientDto r, bool test, string? logo)
    {
        // The sections the sender chose apply to every recipient alike; only the amounts and the
        // language are per recipient, and the amount visibility was already decided when the digest
        // read its rows.
        var options = new DigestRenderOptions(r.Lang, settings.Sections, logo);
        // The HTML body gets no prefix; only the subject and the two plain texts are marked as a
        // test.
        var prefix = test ? "[Test] " : "";
        return new DigestMessage(
            prefix + GarageDigestRenderers.Subject(digest, r.Lang),
            prefix + GarageDigestRenderers.Text(digest, options),
            GarageDigestRenderers.Html(digest, options),
            prefix + GarageDigestRenderers.WhatsApp(digest, r.Lang, settings.Sections),
            logo);
    }

    /// <summary>
    /// The latest state of the deliveries for the given days – the most recent entry of every
    /// (person, day, channel) combination. Manual sends, tests included, are ignored.
    /// </summary>
    internal static async Task<Dictionary<(Guid RecipientId, string Date, string Channel), Marker>> MarkersAsync(NpgsqlConnection conn, Guid companyId, DateOnly since, CancellationToken ct)
    {
        // DISTINCT ON together with ORDER BY at DESC, id DESC keeps the newest row per (recipient,
        // day, channel); id breaks ties between entries written with the same timestamp. Manual
        // entries are filtered out, so a manual send never blocks or completes an automatic one.
        var rows = await conn.QueryAsync<(Guid RecipientId, string Day, string Channel, string Status, int Attempt, DateTime At, string? FirstAt)>(
            """
            SELECT DISTINCT ON (a.entity_id, a.data->>'date', a.data->>'channel')
                   a.entity_id, a.data->>'date', a.data->>'channel', a.data->>'status',
                   COALESCE((a.data->>'attempt')::int, 1), a.at, a.data->>'firstAt'
            FROM audit_log a
            WHERE a.company_id = @C AND a.event = @Event AND NOT a.is_deleted AND a.entity_id IS NOT NULL
              AND COALESCE(a.data->>'manual', 'false') <> 'true' AND a.data->>'date' >= @Since
            ORDER BY a.entity_id, a.data->>'date', a.data->>'channel', a.at DESC, a.id DESC
            """, new { C = companyId, Event, Since = Day(since) }, cancellationToken: ct);
        return rows.ToDictionary(x => (x.RecipientId, x.Day, x.Channel),
            x => new Marker(x.RecipientId, x.Day, x.Channel, x.Status, x.Attempt, DateTime.SpecifyKind(x.At, DateTimeKind.Utc),
                DateTime.TryParse(x.FirstAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var f) ? f : DateTime.SpecifyKind(x.At, DateTimeKind.Utc)));
    }

    /// <summary>The most recent delivery entries, newest first.</summary>
    public static async Task<IReadOnlyList<DailyReportLogDto>> RecentLogAsync(NpgsqlConnection conn, Guid companyId, int take, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<(DateTime At, string? Day, string? Recipient, string? Channel, string? Status, string? Error, string? Manual, int Attempt)>(
            """
            SELECT a.at, a.data->>'date', a.data->>'recipient', a.data->>'channel', a.data->>'status', a.data->>'error', a.data->>'manual',
                   COALESCE((a.data->>'attempt')::int, 1)
            FROM audit_log a
            WHERE a.company_id = @C AND a.event = @Event AND NOT a.is_deleted
            ORDER BY a.at DESC, a.id DESC
            LIMIT @Take
            """, new { C = companyId, Event, Take = take }, cancellationToken: ct);
        return rows.Select(x => new DailyReportLogDto(Iso(x.At), x.Day ?? "", x.Recipient ?? "", x.Channel ?? "", x.Status ?? "", x.Error,
            string.Equals(x.Manual, "true", StringComparison.OrdinalIgnoreCase), x.Attempt)).ToList();
    }

    /// <summary>One recipient's WhatsApp text and the link that opens it, for the click-to-send fallback.</summary>
    public async Task<(string Link, string Text, string Name)?> WhatsAppLinkAsync(Guid companyId, Guid recipientId, DateOnly? day, DateTimeOffset nowUtc, TimeZoneInfo zone, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await GarageDigestSettings.LoadAsync(conn, null, companyId, ct);
        var r = settings.Recipients.FirstOrDefault(x => string.Equals(x.Id, recipientId.ToString(), StringComparison.OrdinalIgnoreCase));
        var digits = Digits(r?.Whatsapp);
        if (r == null || digits == null) return null;
        var clock = await GarageClock.CreateAsync(conn, null, companyId, nowUtc, zone, ct);
        // A fresh cache is used because this path builds a single digest.
        var digest = await DigestFor(conn, companyId, day ?? clock.Today, r.ShowAmounts, new Dictionary<(string, bool), DigestModel>(), ct);
        // The link is built from the untagged text, since this path never marks a message as a
        // test.
        var text = GarageDigestRenderers.WhatsApp(digest, r.Lang, settings.Sections);
        return (GarageDigestRenderers.WaMeLink(digits, text), text, r.Name);
    }

    internal static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string Iso(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);
    /// <summary>
    /// Error text is cut to 200 characters before it is written to the audit log.
    /// </summary>
    private static string Trim(string s) => s.Length > 200 ? s[..200] : s;

    /// <summary>Keeps only the digits of a phone number; <c>null</c> when there are none.</summary>
    private static string? Digits(string? raw)
    {
        // Everything except digits is removed, so "+44 (20) 1234" becomes "44201234". A number
        // with no digits gives null, and the channel is skipped.
        var d = new string((raw ?? "").Where(char.IsDigit).ToArray());
        return d.Length == 0 ? null : d;
    }

    /// <summary>Appends one delivery entry to the audit log.</summary>
    internal static Task AppendAsync(NpgsqlConnection conn, Guid companyId, Guid? userId, Guid recipientId, Dictionary<string, object?> data, DateTime atUtc, CancellationToken ct) =>
        conn.ExecuteAsync(
            """
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
            VALUES (@C, @U, @Event, @Entity, @R, @Data::jsonb, @U, @At)
            """, new
            {
                C = companyId, U = userId, Event, Entity,
                R = recipientId, Data = JsonSerializer.Serialize(data, Web), At = DateTime.SpecifyKind(atUtc, DateTimeKind.Utc),
            }, cancellationToken: ct);

    /// <summary>One automatic (or click-to-send) report delivery, the latest state of it.</summary>
    internal sealed record Marker(Guid RecipientId, string Date, string Channel, string Status, int Attempt, DateTime At, DateTime FirstAt);

    /// <summary>The logo as a data URL for the e-mail header, or null when the company has none.</summary>
    private static async Task<string?> LogoAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var logo = await conn.QuerySingleOrDefaultAsync<(byte[]? Logo, string? Mime)>(
            "SELECT logo, logo_mime FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct);
        // An empty logo, or one over 120,000 bytes, is left out instead of being embedded as
        // base64 in every e-mail. Base64 makes it about a third larger.
        if (logo.Logo is not { Length: > 0 } || logo.Logo.Length > 120_000) return null;
        // Only these three image types are embedded; any other MIME type means no logo.
        if (logo.Mime is not ("image/png" or "image/jpeg" or "image/gif")) return null;
        return "data:" + logo.Mime + ";base64," + Convert.ToBase64String(logo.Logo);
    }
}
