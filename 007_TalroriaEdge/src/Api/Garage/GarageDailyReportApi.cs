namespace Talroria.Edge.Api.Garage;

using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;


/// <summary>The daily report's settings and the "Try now" — manager permission.
/// Secrets (WhatsApp token/webhook token) never go out: the state says only whether each is saved,
/// and the secret itself is accepted on PUT.</summary>
public static class GarageDailyReportApi
{
    /// <summary>The permission the daily report endpoints require.</summary>
    public const string ManagerKey = "settings.amend";

    /// <summary>How many run-log lines the modal shows with the settings (the ledger keeps everything).</summary>
    private const int LogLines = 14;

    /// <summary>Registers the endpoints into /garage.</summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/daily-report", GetAsync);
        api.MapPut("/garage/daily-report", PutAsync);
        api.MapPost("/garage/daily-report/send", SendAsync);
        api.MapGet("/garage/daily-report/whatsapp-ready", WhatsappReadyAsync);
        api.MapGet("/garage/daily-report/whatsapp-link", WhatsappLinkAsync);
        api.MapPost("/garage/daily-report/whatsapp-opened", WhatsappOpenedAsync);
    }

    /// <summary>Entitlement, then the manager permission.</summary>
    private static async Task<IResult?> GuardAsync(IEntitlements ent, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        return user is null || user.Has(ManagerKey)
            ? null
            : ApiErrors.Forbidden("Missing permission " + ManagerKey + ": the daily report is set up by the owner.");
    }

    /// <summary>The country's WhatsApp dial code (from the company's country on file).</summary>
    private static async Task<string> DialCodeAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var country = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT country FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct));
        return GaragePhone.DialCodeFor(country);
    }

    /// <summary>The settings as found, the secret flags, the local clock reading and the run log.</summary>
    public static Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, DigestSecretStore secrets, CancellationToken ct)
        => GetCoreAsync(ent, db, scope, secrets, null, DateTimeOffset.UtcNow, ct);

    /// <summary>GET with injectable bench clocks; null zone = the garage's own zone (the clock reading is informational).</summary>
    internal static async Task<IResult> GetCoreAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        DigestSecretStore secrets, TimeZoneInfo? zone, DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (await GuardAsync(ent, scope, ct) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await StateAsync(conn, companyId, secrets, zone, nowUtc, ct));
    }

    /// <summary>Settings + secret flags + recent log + the local clock, as one object.</summary>
    private static async Task<DailyReportStateDto> StateAsync(NpgsqlConnection conn, Guid companyId, DigestSecretStore secrets,
        TimeZoneInfo? zone, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var settings = await GarageDigestSettings.LoadAsync(conn, null, companyId, ct);
        var clock = await GarageClock.CreateAsync(conn, null, companyId, nowUtc, zone, ct);
        var local = TimeZoneInfo.ConvertTime(nowUtc, clock.Zone).ToString("HH:mm", CultureInfo.InvariantCulture);
        return new DailyReportStateDto(
            settings,
            await SharingApi.SmtpReadyAsync(conn, companyId, ct),
            secrets.Has(companyId, "wa-token"),
            secrets.Has(companyId, "webhook-token"),
            await GarageDigestRunner.RecentLogAsync(conn, companyId, LogLines, ct),
            GarageDailyDigest.Day(clock.Today),
            local);
    }

    /// <summary>Saves the settings, stores the secrets, then returns the same as the GET.</summary>
    public static async Task<IResult> PutAsync(DailyReportSaveRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, DigestSecretStore secrets, CancellationToken ct)
    {
        if (await GuardAsync(ent, scope, ct) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (validated, error, field) = GarageDigestSettings.Validate(req?.Settings, await DialCodeAsync(conn, companyId, ct));
        if (validated is null) return GarageErrors.Validation(error!, field);
        // The secrets go first: if they cannot be stored the settings are unchanged server-side, so the form is okay.
        if (req!.WhatsappToken is not null && !secrets.Save(companyId, "wa-token", req.WhatsappToken))
            return GarageErrors.Validation("SECRET_NOT_SAVED", "The WhatsApp token could not be stored on this computer. Check the Edge log and try again.");
        if (req.WebhookToken is not null && !secrets.Save(companyId, "webhook-token", req.WebhookToken))
            return GarageErrors.Validation("SECRET_NOT_SAVED", "The webhook token could not be stored on this computer. Check the Edge log and try again.");
        await GarageDigestSettings.SaveAsync(conn, companyId, userId, validated, ct);
        return Results.Ok(await StateAsync(conn, companyId, secrets, null, DateTimeOffset.UtcNow, ct));
    }

    /// <summary>"Try now": at most the chosen recipient, an extra date or a test version — added to the ledger as manual.</summary>
    public static Task<IResult> SendAsync(DailyReportSendRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageDigestRunner runner, CancellationToken ct)
        => SendCoreAsync(req, ent, scope, runner, null, DateTimeOffset.UtcNow, ct);

    /// <summary>
    /// POST /garage/daily-report/send with injectable bench clocks: an unparseable day, an unparseable recipient id
    /// and a channel that is not one of the codes are validation errors (400, not a 500 from a crash inside the
    /// parser). null day = today in the chosen zone.
    /// </summary>
    internal static async Task<IResult> SendCoreAsync(DailyReportSendRequest req, IEntitlements ent, RequestScope scope,
        GarageDigestRunner runner, TimeZoneInfo? zone, DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (await GuardAsync(ent, scope, ct) is { } deny) return deny;
        DateOnly? day = null;
        if (!string.IsNullOrWhiteSpace(req?.Date))
        {
            if (!DateOnly.TryParseExact(req.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var preformed))
                return GarageErrors.Validation("DATE_INVALID", "date must be written yyyy-MM-dd.");
            day = preformed;
        }

        Guid? recipient = null;
        if (!string.IsNullOrWhiteSpace(req?.RecipientId))
        {
            if (!Guid.TryParse(req.RecipientId, out var parsed))
                return GarageErrors.Validation("RECIPIENT_INVALID", "Unknown recipient.");
            recipient = parsed;
        }

        var channel = req?.Channel;
        if (channel is not null && !GarageDigestSettings.Channels.Contains(channel))
            return GarageErrors.Validation("CHANNEL_INVALID", "Unknown channel.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        return Results.Ok(await runner.SendNowAsync(companyId, userId, day, recipient, req?.Test ?? false, channel, nowUtc, zone, ct));
    }

    /// <summary>Whether the launcher has a WhatsApp link to open: enabled, the send time has passed, today is a chosen weekday, and some recipient still has no open marker.</summary>
    public static Task<IResult> WhatsappReadyAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => WhatsappReadyCoreAsync(ent, db, scope, null, DateTimeOffset.UtcNow, ct);

    /// <summary>GET with bench clocks: the local time and today's weekday drive the gate.</summary>
    internal static async Task<IResult> WhatsappReadyCoreAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, TimeZoneInfo? zone, DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (await GuardAsync(ent, scope, ct) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await GarageDigestSettings.LoadAsync(conn, null, companyId, ct);
        var none = new DailyReportWhatsappReadyDto(false, null, null, null);
        if (!settings.Enabled) return Results.Ok(none);

        var clock = await GarageClock.CreateAsync(conn, null, companyId, nowUtc, zone, ct);
        var localNow = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, clock.Zone).DateTime);
        // Only on a chosen weekday, and not before the send time.
        if (!settings.Days.Contains(GarageDigestSettings.IsoDay(clock.Today)) || localNow < GarageDigestSettings.SendTimeOf(settings))
            return Results.Ok(none);

        var markers = await GarageDigestRunner.MarkersAsync(conn, companyId, clock.Today, ct);
        var date = GarageDailyDigest.Day(clock.Today);
        // The first WhatsApp recipient with no open marker — enabled or paused: a missed day still gets its link, the
        // user decides ("Link today" opens it on demand anyway, see WhatsappLinkAsync).
        foreach (var r in settings.Recipients.Where(r => r.Channels.Contains("WHATSAPP_LINK") && !string.IsNullOrWhiteSpace(r.Whatsapp)))
        {
            var opened = markers.TryGetValue((Guid.Parse(r.Id), date, "WHATSAPP_LINK"), out var state) && state.Status == "LINK_OPENED";
            if (!opened) return Results.Ok(new DailyReportWhatsappReadyDto(true, date, r.Id, r.Name));
        }
        return Results.Ok(none);
    }

    /// <summary>Fetches the wa.me link for the launcher: the recipient's number plus the message text, on demand (including paused recipients — "Link today" ignores the enabled flag).</summary>
    public static Task<IResult> WhatsappLinkAsync(string? recipientId, string? date, IEntitlements ent, RequestScope scope, GarageDigestRunner runner, CancellationToken ct)
        => WhatsappLinkCoreAsync(recipientId, date, ent, scope, runner, null, DateTimeOffset.UtcNow, ct);

    /// <summary>
    /// GET whatsapp-link with the bench clocks: an unparseable recipient id or day is a validation error (400,
    /// not a 500 from a crash inside the parser); an unknown recipient or one without a number yields the no-link
    /// error; the bench clocks set now and zone for the text selection.
    /// </summary>
    internal static async Task<IResult> WhatsappLinkCoreAsync(string? recipientId, string? date, IEntitlements ent,
        RequestScope scope, GarageDigestRunner runner, TimeZoneInfo? zone, DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (await GuardAsync(ent, scope, ct) is { } deny) return deny;
        if (!Guid.TryParse(recipientId, out var rid))
            return GarageErrors.Validation("RECIPIENT_INVALID", "Unknown recipient.");
        DateOnly? day = null;
        if (!string.IsNullOrWhiteSpace(date))
        {
            if (!DateOnly.TryParseExact(date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var preformed))
                return GarageErrors.Validation("DATE_INVALID", "date must be written yyyy-MM-dd.");
            day = preformed;
        }
        var companyId = await scope.CompanyIdAsync(ct);
        var link = await runner.WhatsAppLinkAsync(companyId, rid, day, nowUtc, zone, ct);
        return link is null
            ? GarageErrors.Validation("RECIPIENT_NO_WHATSAPP", "That person has no WhatsApp number in the daily report settings.")
            : Results.Ok(new DailyReportWhatsappLinkDto(link.Value.Item1, link.Value.Item2, link.Value.Item3));
    }

    /// <summary>Writes the link-opened marker for a recipient and day through the server.</summary>
    public static Task<IResult> WhatsappOpenedAsync(DailyReportOpenedRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => WhatsappOpenedCoreAsync(req, ent, db, scope, null, DateTimeOffset.UtcNow, ct);

    /// <summary>POST whatsapp-opened with the bench clocks: an unparseable recipient id or day, and a recipient id not in the settings, are validation errors (400 VALIDATION, not a 500 from a crash inside the parser).</summary>
    internal static async Task<IResult> WhatsappOpenedCoreAsync(DailyReportOpenedRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, TimeZoneInfo? zone, DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (await GuardAsync(ent, scope, ct) is { } deny) return deny;
        if (!Guid.TryParse(req?.RecipientId, out var rid))
            return GarageErrors.Validation("RECIPIENT_INVALID", "Unknown recipient.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await GarageDigestSettings.LoadAsync(conn, null, companyId, ct);
        var recipient = settings.Recipients.FirstOrDefault(x => string.Equals(x.Id, rid.ToString(), StringComparison.OrdinalIgnoreCase));
        if (recipient is null)
            return GarageErrors.Validation("RECIPIENT_INVALID", "Unknown recipient.");
        var clock = await GarageClock.CreateAsync(conn, null, companyId, nowUtc, zone, ct);
        var date = string.IsNullOrWhiteSpace(req!.Date) ? GarageDailyDigest.Day(clock.Today) : req.Date.Trim();
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return GarageErrors.Validation("DATE_INVALID", "date must be written yyyy-MM-dd.");
        // firstAt is the time of the tap.
        await GarageDigestRunner.AppendAsync(conn, companyId, userId, rid, new Dictionary<string, object?>
        {
            ["date"] = date,
            ["channel"] = "WHATSAPP_LINK",
            ["status"] = "LINK_OPENED",
            ["attempt"] = 1,
            ["manual"] = false,
            ["recipient"] = recipient.Name,
            ["firstAt"] = nowUtc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
        }, nowUtc.UtcDateTime, ct);
        return Results.Ok(new { opened = true });
    }
}
