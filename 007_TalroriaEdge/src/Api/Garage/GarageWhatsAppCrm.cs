/*
 * Stores a per-company on/off switch, CRM base address and fallback flag as one JSON row in
 * app_setting, while the CRM access key lives in the local secret store under one fixed name. The
 * three endpoints read, save and test these settings. Saving normalizes the address and refuses to
 * switch routing on without both an address and a key. At send time ActiveAsync rebuilds a Config
 * from the row and the key, and SendAsync posts either a PDF or plain text to the CRM's ext/v1
 * routes through the single shared HttpClient. Every outcome is written back to the share_log row
 * as sent, failed with a retry time, or re-queued as a by-hand link when the CRM itself is
 * unusable.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Lets the garage send its customer papers - estimates, service orders, invoices - as a real WhatsApp
/// message through the box's own WhatsApp CRM, the same instance the rest of the business uses.
///
/// The CRM has one WhatsApp connection and no per-company routing, so the garage reaches it over HTTP as
/// itself: the CRM address and an API key the operator creates inside the CRM (Settings > Integrations).
/// The key is saved on this computer, never in the database.
/// </summary>
public static class GarageWhatsAppCrm
{
    /// <summary>
    /// Row key in app_setting for each company's JSON settings; ReadAsync and SaveAsync both use
    /// it, so changing it leaves saved settings unread.
    /// </summary>
    public const string SettingsKey = "garage.whatsapp-crm";
    public const string Channel = "WHATSAPP_CRM";

    /// <summary>
    /// Name under which the API key is kept in the local secret store, per company; every Has, Read
    /// and Save call in this class uses this same name.
    /// </summary>
    private const string CrmKey = "crm-key";

    /// <summary>
    /// Web defaults write the settings row and request bodies with camelCase names and read JSON
    /// back regardless of property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The one place that talks to the CRM, so the test and the send cannot drift. Replaced in a test with a fake.
    /// </summary>
    internal static HttpClient Http { get; set; } =
        new() { Timeout = TimeSpan.FromSeconds(40) };

    /// <summary>
    /// All three routes share one path relative to the group behind api: GET reads, PUT saves, POST
    /// /test probes the CRM.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("sharing/crm", GetAsync);
        api.MapPut("sharing/crm", SaveAsync);
        api.MapPost("sharing/crm/test", TestAsync);
    }

    /// <summary>
    /// Shape of the JSON row. FallbackToLink is nullable so a row without that property reads as
    /// null, and every reader here then treats it as true.
    /// </summary>
    private sealed class Stored
    {
        public bool Enabled { get; set; }
        public string? BaseUrl { get; set; }
        public bool? FallbackToLink { get; set; }
    }

    /// <summary>
    /// The stored row, or a default (switched off, no address) the first time the screen opens.
    /// </summary>
    private static async Task<Stored> ReadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Yields null both when no row exists and when the row is soft-deleted.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT value::text FROM app_setting
            WHERE company_id = @C AND key = @K AND NOT is_deleted
            """,
            new { C = companyId, K = SettingsKey }, cancellationToken: ct));
        // A missing row and unparsable JSON both fall back to defaults rather than failing, so a
        // damaged row shows as switched-off settings instead of an error.
        if (string.IsNullOrWhiteSpace(raw))
        { return new Stored(); }
        try { return JsonSerializer.Deserialize<Stored>(raw, Json) ?? new Stored(); }
        catch (JsonException) { return new Stored(); }
    }

    /// <summary>
    /// The CRM base address, or null when <paramref name="raw"/> is not a web address.
    ///
    /// A pasted path is cut away: an address copied out of a browser often carries routes and a query
    /// after the host, and keeping them would point every call at a page instead of the CRM system.
    /// </summary>
    internal static string? NormalizeUrl(string raw)
    {
        var s = (raw ?? "").Trim();
        // Blank input yields an empty string, not null, so a caller can clear the address; null is
        // kept for an address that cannot be used.
        if (s.Length == 0) { return ""; }
        if (!s.Contains("://", StringComparison.Ordinal)) { s = "http://" + s; }
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) { return null; }
        // Rejects other schemes such as ftp, addresses carrying user:password@ credentials, and
        // addresses with no host.
        if (uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0 || uri.Host.Length == 0)
        { return null; }
        // Trailing slashes go so that CallAsync's "/ext/v1/" never doubles a slash; a trailing
        // /ext/v1 goes too, because CallAsync adds it itself.
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/ext/v1", StringComparison.OrdinalIgnoreCase))
        { path = path[..^"/ext/v1".Length]; }
        return $"{uri.Scheme}://{uri.Authority}{path}";
    }

    /// <summary>
    /// Returns only whether a key is stored, never the key itself; an unset fallback flag is
    /// reported as true.
    /// </summary>
    public static async Task<IResult> GetAsync(NpgsqlDataSource db, RequestScope scope,
        DigestSecretStore secrets, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var s = await ReadAsync(conn, companyId, ct);
        return Results.Ok(new CrmSettingsDto(
            s.Enabled, s.BaseUrl ?? "", s.FallbackToLink ?? true, secrets.Has(companyId, CrmKey)));
    }

    public sealed record CrmSettingsDto(bool Enabled, string BaseUrl, bool FallbackToLink, bool HasKey);

    /// <summary>
    /// Every field is nullable so the client can send only what changed; null keeps the stored
    /// value, and ClearKey true removes the stored key.
    /// </summary>
    public sealed record SaveCrmRequest(bool? Enabled, string? BaseUrl, bool? FallbackToLink,
        string? ApiKey, bool? ClearKey);

    public static async Task<IResult> SaveAsync(SaveCrmRequest req, NpgsqlDataSource db,
        RequestScope scope, DigestSecretStore secrets, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var current = await ReadAsync(conn, companyId, ct);

        // A null BaseUrl keeps the stored address; otherwise NormalizeUrl decides, where "" clears
        // the address and null rejects the input.
        var url = req.BaseUrl is null ? current.BaseUrl ?? "" : NormalizeUrl(req.BaseUrl);
        if (url is null)
        { return ApiErrors.Validation("The CRM address must look like http://192.168.1.20:5180 or https://wcrm.talroria.app."); }

        var key = req.ApiKey?.Trim();
        // After trimming, a key must be 8 to 300 characters with no whitespace inside; an empty
        // key means keep the existing one.
        if (!string.IsNullOrEmpty(key) && (key.Length is < 8 or > 300 || key.Any(char.IsWhiteSpace)))
        { return ApiErrors.Validation("That does not look like an API key. Copy it again from the CRM (Settings > Integrations)."); }

        var enabled = req.Enabled ?? current.Enabled;
        // Predicts whether a key will exist after this save: a new key, or a stored one not being
        // cleared. ClearKey true with a new ApiKey still counts, because the clear runs before the
        // new key is saved.
        var hasKey = !string.IsNullOrEmpty(key) || (secrets.Has(companyId, CrmKey) && req.ClearKey != true);
        // Only switching on needs a complete setup; while disabled, a partial address or missing
        // key can be saved.
        if (enabled && (url.Length == 0 || !hasKey))
        { return ApiErrors.Validation("Enter the CRM address and the API key before switching it on."); }

        // The clear must run before the save below, or sending ClearKey with a new key would wipe
        // the new key.
        if (req.ClearKey == true) { secrets.Save(companyId, CrmKey, null); }
        if (!string.IsNullOrEmpty(key) && !secrets.Save(companyId, CrmKey, key))
        { return ApiErrors.Validation("The API key could not be saved on this computer."); }

        // Fallback precedence is request, then stored value, then true.
        var next = new Stored { Enabled = enabled, BaseUrl = url,
            FallbackToLink = req.FallbackToLink ?? current.FallbackToLink ?? true };
        // The upsert resets is_deleted, since ReadAsync skips deleted rows and a revived row would
        // otherwise stay invisible.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """,
            new { C = companyId, K = SettingsKey, U = userId,
                V = JsonSerializer.Serialize(next, Json) }, cancellationToken: ct));

        // HasKey is read after the secret changes above, so it reflects a clear or a new key from
        // this request.
        return Results.Ok(new CrmSettingsDto(next.Enabled, next.BaseUrl ?? "",
            next.FallbackToLink ?? true, secrets.Has(companyId, CrmKey)));
    }

    /// <summary>
    /// Fallback carries the stored FallbackToLink; TestAsync builds one with true because a test
    /// never falls back.
    /// </summary>
    internal sealed record Config(string BaseUrl, string Key, bool Fallback);

    /// <summary>
    /// What the shared sender uses to route a message - null unless routing to the CRM is switched on and
    /// completely configured. Read fresh on every send, so an operator saving the key takes effect at once.
    /// </summary>
    internal static async Task<Config?> ActiveAsync(NpgsqlConnection conn, Guid companyId,
        DigestSecretStore? secrets, CancellationToken ct)
    {
        // Without a secret store no key can be read, so routing to the CRM counts as off.
        if (secrets is null) { return null; }
        var s = await ReadAsync(conn, companyId, ct);
        // A whitespace-only address counts as unset.
        if (!s.Enabled || string.IsNullOrWhiteSpace(s.BaseUrl)) { return null; }
        var key = secrets.Read(companyId, CrmKey);
        // An empty key also means off, so SendAsync is only reached with an address and a key.
        return string.IsNullOrEmpty(key) ? null : new Config(s.BaseUrl, key, s.FallbackToLink ?? true);
    }

    /// <summary>One thing the CRM can send from: a number with a name. Only the first twenty are shown.</summary>
    public sealed record CrmNumberDto(string? Name, string? Phone, string? Status, bool Connected);

    /// <summary>
    /// Ok means the CRM answered with a 2xx status; Connected means it also reported its WhatsApp
    /// link as up.
    /// </summary>
    public sealed record CrmTestDto(bool Ok, bool Connected, string Message,
        IReadOnlyList<CrmNumberDto> Numbers);

    /// <summary>
    /// Keeps CRM-supplied text short: a 250-character string becomes its first 200 characters plus
    /// "…".
    /// </summary>
    private static string? Cap(string? s) =>
        s is null ? null : s.Length <= 200 ? s : s[..200] + "…";

    /// <summary>One answer from the CRM, or a note on why there was none. Never throws for a network failure.</summary>
    private sealed record Reply(int Status, JsonElement? Body, string? NetworkError)
    {
        /// <summary>
        /// A network failure is recorded as status 0, so it is never Ok.
        /// </summary>
        public bool Ok => Status is >= 200 and < 300;

        /// <summary>
        /// Only an object body with a string "error" counts: {"error":"bad number"} gives "bad
        /// number", while {"error":5} gives null and Explain uses its own sentence.
        /// </summary>
        public string? ServerError => Body is { ValueKind: JsonValueKind.Object } b
            && b.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
            ? Cap(e.GetString()) : null;
    }

    private static async Task<Reply> CallAsync(Config cfg, HttpMethod method, string path,
        object? body, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(method, cfg.BaseUrl + "/ext/v1/" + path);
            // Adding without validation sends the key text as stored instead of throwing on
            // characters the typed header parser rejects.
            req.Headers.TryAddWithoutValidation("X-Api-Key", cfg.Key);
            if (body is not null)
            {
                req.Content = new StringContent(JsonSerializer.Serialize(body, Json),
                    System.Text.Encoding.UTF8, "application/json");
            }
            // No success check is made here, so error statuses come back as a Reply carrying their
            // body instead of as exceptions.
            using var res = await Http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonElement? parsed = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Clone gives an element that no longer depends on the parsed document.
                try { using var doc = JsonDocument.Parse(text); parsed = doc.RootElement.Clone(); }
                catch (JsonException) { /* a proxy error page is not JSON - the status is what matters */ }
            }
            return new Reply((int)res.StatusCode, parsed, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException)
        {
            // A timeout arrives as TaskCanceledException while the caller's token is still live,
            // so it reads as "did not answer in time"; a caller's own cancellation keeps the
            // exception message. Both become status 0.
            return new Reply(0, null, ex is TaskCanceledException && !ct.IsCancellationRequested
                ? "it did not answer in time" : ex.Message);
        }
    }

    /// <summary>
    /// Arms are tried in order: 0, 401 and 503 always use fixed advice, while the refusal codes and
    /// any other status prefer the CRM's own error text, e.g. a bare 500 gives "answered HTTP 500".
    /// </summary>
    private static string Explain(Reply r, string baseUrl) => r switch
    {
        { Status: 0 } => $"The WhatsApp CRM at {baseUrl} could not be reached ({Cap(r.NetworkError)}). Check that it is running and the address is right.",
        { Status: 401 } => "The WhatsApp CRM did not accept the API key. Create a new key in the CRM (Settings > Integrations) and paste it in Settings > Sharing.",
        { Status: 503 } => "WhatsApp is not linked in the CRM yet. Open the CRM and scan its QR code with the phone.",
        { Status: 404 } => r.ServerError ?? "The WhatsApp CRM could not find that number.",
        { Status: 400 or 409 or 422 } => r.ServerError ?? "The WhatsApp CRM did not accept this message.",
        _ => r.ServerError ?? $"The WhatsApp CRM answered HTTP {r.Status}.",
    };

    /// <summary>True when the CRM itself is the problem - gone, misconfigured or not linked - so the
    /// safety net of sending a plain WhatsApp message by hand is worth offering.</summary>
    private static bool CrmUnavailable(Reply r) => r is { Status: >= 500 or 0 or 401 };

    /// <summary>
    /// Tests whatever is saved, even while routing is switched off, and never writes anything.
    /// </summary>
    public static async Task<IResult> TestAsync(NpgsqlDataSource db, RequestScope scope,
        DigestSecretStore secrets, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var s = await ReadAsync(conn, companyId, ct);
        var key = secrets.Read(companyId, CrmKey);
        if (string.IsNullOrWhiteSpace(s.BaseUrl) || string.IsNullOrEmpty(key))
        { return Results.Ok(new CrmTestDto(false, false, "Save the CRM address and the API key first.", [])); }

        var cfg = new Config(s.BaseUrl, key, true);
        // One GET to the status route is the whole test; a non-2xx answer is explained instead of
        // parsed.
        var reply = await CallAsync(cfg, HttpMethod.Get, "status", null, ct);
        if (!reply.Ok)
        { return Results.Ok(new CrmTestDto(false, false, Explain(reply, cfg.BaseUrl), [])); }

        var numbers = new List<CrmNumberDto>();
        var connected = false;
        if (reply.Body is { ValueKind: JsonValueKind.Object } body)
        {
            // Only a JSON true counts; a missing, string or numeric "connected" reads as not
            // linked.
            connected = body.TryGetProperty("connected", out var c) && c.ValueKind == JsonValueKind.True;
            if (body.TryGetProperty("numbers", out var nums) && nums.ValueKind == JsonValueKind.Array)
            {
                // At most twenty numbers are returned, whatever the CRM lists.
                foreach (var n in nums.EnumerateArray().Take(20))
                {
                    numbers.Add(new CrmNumberDto(
                        Str(n, "name"), Str(n, "phone"), Str(n, "status"),
                        n.TryGetProperty("connected", out var nc) && nc.ValueKind == JsonValueKind.True));
                }
            }
        }
        // Ok stays true even when not linked, because the CRM did answer; Connected separates the
        // two messages.
        return Results.Ok(new CrmTestDto(true, connected,
            connected ? "Connected. The CRM is ready to send."
                : "The CRM answered, but WhatsApp is not linked yet. Open the CRM and scan its QR code.",
            numbers));
    }

    /// <summary>
    /// Returns null for a non-object, a missing property or a non-string value; numbers are not
    /// converted to text.
    /// </summary>
    private static string? Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? Cap(v.GetString()) : null;

    /// <summary>
    /// Both allowFallback from the caller and the stored fallback flag must be true before a
    /// failure can turn into a by-hand link.
    /// </summary>
    internal static async Task<ShareDispatchResultDto> SendAsync(NpgsqlConnection conn, Guid companyId,
        Guid userId, ShareLogDto log, Config cfg, bool allowFallback, CancellationToken ct, Action<int?>? httpStatus = null)
    {
        // The company's country picks the dial code GaragePhone.DialCodeFor supplies, which is
        // passed with the recipient; a null result becomes "".
        var country = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT country FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct));
        var phone = GaragePhone.ToWhatsApp(log.To, GaragePhone.DialCodeFor(country)) ?? "";
        // Under seven characters, including the empty case, marks the log FAILED without any CRM
        // call, and FinishAsync schedules a retry.
        if (phone.Length < 7)
        { return await FinishAsync(conn, companyId, userId, log, "FAILED", "WhatsApp recipient must be a phone number in international format.", null, ct); }

        var message = SharingApi.ComposeMessage(log);
        // Customer name and code go to the CRM as name and externalRef; either may be null for
        // records CustomerOfAsync does not know.
        var (customerCode, customerName) = await CustomerOfAsync(conn, companyId, log.Id, ct);

        string path;
        object body;
        // An attachment path whose file no longer exists quietly falls through to a text-only
        // message.
        if (!string.IsNullOrEmpty(log.AttachmentPath) && File.Exists(log.AttachmentPath))
        {
            byte[] bytes;
            try { bytes = await File.ReadAllBytesAsync(log.AttachmentPath, ct); }
            catch (IOException ex)
            { return await FinishAsync(conn, companyId, userId, log, "FAILED", "The PDF could not be read: " + ex.Message, null, ct); }

            // The PDF travels inline as base64 with the composed message as its caption, marked to
            // arrive as a document.
            path = "messages/file";
            body = new
            {
                to = "+" + phone,
                fileName = FileNameFor(log),
                mimeType = "application/pdf",
                base64 = Convert.ToBase64String(bytes),
                caption = message,
                asDocument = true,
                name = customerName,
                externalRef = customerCode,
            };
        }
        else
        {
            path = "messages/text";
            body = new
            {
                to = "+" + phone,
                text = message,
                name = customerName,
                externalRef = customerCode,
            };
        }

        var reply = await CallAsync(cfg, HttpMethod.Post, path, body, ct);
        httpStatus?.Invoke(reply.Status);
        if (reply.Ok)
        {
            string? providerId = null;
            if (reply.Body is { ValueKind: JsonValueKind.Object } b)
            {
                // The first string found among id, messageId and message_id is kept as the
                // provider id.
                foreach (var k in new[] { "id", "messageId", "message_id" })
                {
                    var id = Str(b, k);
                    if (id is not null) { providerId = id; break; }
                }
            }
            // Without an id in the answer the log still records "crm" as the provider id.
            return await FinishAsync(conn, companyId, userId, log, "SENT", null, providerId ?? "crm", ct);
        }

        var why = Explain(reply, cfg.BaseUrl);
        // The CRM being unusable is the safety net's whole reason for existing. Only those cases fall back -
        // a message the CRM refused to send must not quietly go out a second, different way.
        if (allowFallback && cfg.Fallback && CrmUnavailable(reply))
        {
            // Link for sending by hand: the number, then the message escaped as a query value so
            // spaces and line breaks survive.
            var url = "https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(message);
            // The row moves to the desktop channel and is queued rather than failed, so
            // next_attempt_at is not touched and no automatic retry is scheduled; the link is kept
            // in provider_msg_id and the reason in error_text.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE share_log
                SET channel = 'WHATSAPP_DESKTOP', status = 'QUEUED', attempts = attempts + 1, provider_msg_id = @Url,
                    error_text = @Why, updated_by = @U
                WHERE id = @Id AND company_id = @C
                """,
                new { Id = log.Id, C = companyId, U = userId, Url = url, Why = why }, cancellationToken: ct));
            return new ShareDispatchResultDto(log.Id, "WHATSAPP_DESKTOP", "QUEUED", url, log.AttachmentPath, url, why);
        }

        // Refusals such as 400, 404, 409 or 422, and a disabled fallback, end here as FAILED.
        return await FinishAsync(conn, companyId, userId, log, "FAILED", why, null, ct);
    }

    /// <summary>
    /// Attempts always increase. COALESCE keeps an earlier provider id when none is passed, sent_at
    /// is set only for SENT, and FAILED schedules a retry 15 minutes later while any other status
    /// clears it.
    /// </summary>
    private static async Task<ShareDispatchResultDto> FinishAsync(NpgsqlConnection conn, Guid companyId,
        Guid userId, ShareLogDto log, string status, string? error, string? providerMsgId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE share_log
            SET status = @Status, attempts = attempts + 1, error_text = @Error, provider_msg_id = COALESCE(@Msg, provider_msg_id),
                sent_at = CASE WHEN @Status = 'SENT' THEN now() ELSE sent_at END,
                next_attempt_at = CASE WHEN @Status = 'FAILED' THEN now() + interval '15 minutes' ELSE NULL END,
                updated_by = @U
            WHERE id = @Id AND company_id = @C
            """,
            new { Id = log.Id, C = companyId, U = userId, Status = status, Error = error, Msg = providerMsgId }, cancellationToken: ct));
        // The log's channel is returned unchanged, unlike the fallback path, which reports
        // WHATSAPP_DESKTOP.
        return new ShareDispatchResultDto(log.Id, log.Channel, status, null, log.AttachmentPath, providerMsgId, error);
    }

    /// <summary>A safe name for the PDF, taken from the document subject when one was given.</summary>
    private static string FileNameFor(ShareLogDto log)
    {
        var subject = (log.Subject ?? "").Trim();
        // A subject is used only when it is 1 to 60 characters after trimming; otherwise the
        // attachment's file name without extension is used.
        var stem = subject is { Length: > 0 and <= 60 } ? subject : Path.GetFileNameWithoutExtension(log.AttachmentPath ?? "document");
        // Any other character becomes a hyphen, then edge spaces, hyphens and dots are trimmed:
        // "Estimate #12/A" becomes "Estimate -12-A".
        stem = new string(stem.Select(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '_' ? ch : '-').ToArray()).Trim(' ', '-', '.');
        // A stem trimmed to nothing becomes "document.pdf".
        return (stem.Length == 0 ? "document" : stem) + ".pdf";
    }

    /// <summary>
    /// The customer code and name behind this message, taken from the record being sent - a document or a
    /// garage estimate revision - and null for any other kind of record.
    /// </summary>
    private static async Task<(string? Code, string? Name)> CustomerOfAsync(NpgsqlConnection conn,
        Guid companyId, Guid logId, CancellationToken ct)
    {
        // The lookup is filtered by company as well as id, so another company's log row is never
        // read.
        var src = await conn.QuerySingleOrDefaultAsync<(string? EntityType, Guid? EntityId)>(new CommandDefinition(
            "SELECT entity_type, entity_id FROM share_log WHERE id = @Id AND company_id = @C",
            new { Id = logId, C = companyId }, cancellationToken: ct));
        if (src.EntityId is not { } id) { return (null, null); }

        // A GARAGE_ESTIMATE_REVISION reaches its customer through garage_job_id, joined to doc and
        // then to party.
        string? sql = src.EntityType switch
        {
            "DOC" =>
                "SELECT p.code, p.name FROM doc d JOIN party p ON p.id = d.party_id WHERE d.id = @Id AND d.company_id = @C",
            "GARAGE_ESTIMATE_REVISION" =>
                """
                SELECT p.code, p.name FROM garage_estimate_revision r JOIN doc d ON d.id = r.garage_job_id JOIN party p ON p.id = d.party_id
                WHERE r.id = @Id AND r.company_id = @C
                """,
            _ => null,
        };
        if (sql is null) { return (null, null); }
        // No matching record yields the default tuple, so both values come back null.
        return await conn.QuerySingleOrDefaultAsync<(string? Code, string? Name)>(new CommandDefinition(
            sql, new { Id = id, C = companyId }, cancellationToken: ct));
    }
}
