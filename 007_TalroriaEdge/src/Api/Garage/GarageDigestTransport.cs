/*
 * Sends the daily report by email or WhatsApp and turns every attempt into a DigestSendOutcome.
 * Email is handed to SharingApi with the company's SMTP secrets. WhatsApp takes one of two HTTP
 * paths, chosen by the settings' provider: the cloud API (a template message or a plain text
 * message) or a company webhook. Missing configuration yields Skipped instead of Failed. Both HTTP
 * paths end in PostAsync, which maps status codes, timeouts and network errors to short reasons
 * and masks the bearer token if the server echoes it back.
 */
using System.Dynamic;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The transport behind the daily report: email through the company's mail server, WhatsApp through
/// the cloud API or a webhook.
/// </summary>
public sealed class GarageDigestTransport : IDigestTransport
{
    /// <summary>
    /// Base of the cloud messages endpoint; SendCloudAsync appends the escaped phone-number id and
    /// "/messages".
    /// </summary>
    public const string CloudApiRoot = "https://graph.facebook.com/v21.0";

    private readonly SmtpSecretStore            _smtpSecrets;
    /// <summary>
    /// Per-company secrets read by key name: "wa-token" for the cloud API, "webhook-token" for the
    /// webhook.
    /// </summary>
    private readonly DigestSecretStore          _secrets;
    private readonly HttpClient          _http;
    private readonly ILogger<GarageDigestTransport> _log;

    public GarageDigestTransport(SmtpSecretStore smtpSecrets, DigestSecretStore secrets, HttpClient http, ILogger<GarageDigestTransport> log)
    {
        _smtpSecrets = smtpSecrets;
        _secrets     = secrets;
        _http        = http;
        _log         = log;
    }

    public Task<bool> EmailReadyAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => SharingApi.SmtpReadyAsync(conn, companyId, ct);

    public async Task<DigestSendOutcome> SendEmailAsync(NpgsqlConnection conn, Guid companyId, string to, DigestMessage message, CancellationToken ct)
    {
        // SendHtmlMailAsync reports success plus an optional reason, and a fixed sentence stands
        // in when a failure comes without one.
        var (ok, why) = await SharingApi.SendHtmlMailAsync(conn, companyId, to, message.Subject, message.Text, message.Html, message.LogoDataUri, _smtpSecrets, ct);
        return ok ? DigestSendOutcome.Sent : DigestSendOutcome.Failed(why ?? "The mail server did not accept the message.");
    }

    /// <summary>
    /// The provider is matched exactly and case-sensitively, so null or any other value (such as
    /// "cloud") skips WhatsApp instead of failing it.
    /// </summary>
    public Task<DigestSendOutcome> SendWhatsAppAsync(NpgsqlConnection conn, Guid companyId, DailyReportSettingsDto settings, string toDigits, string text, string lang, CancellationToken ct)
        => settings.WhatsappProvider switch
        {
            "CLOUD"   => SendCloudAsync(companyId, settings, toDigits, text, lang, ct),
            "WEBHOOK" => SendWebhookAsync(companyId, settings, toDigits, text, ct),
            _         => Task.FromResult(DigestSendOutcome.Skipped("Automatic WhatsApp is not set up.")),
        };

    /// <summary>
    /// One line where the text has lines: a template parameter carries no line break, so the lines
    /// are joined with " | " and the result is kept to 1024 characters.
    /// </summary>
    internal static string FlattenForTemplate(string text)
    {
        // CRs are dropped and tabs become spaces, then each line break, with its surrounding
        // spaces and any blank lines after it, becomes one " | ": "Total 5 \n\n  Jobs 2" gives
        // "Total 5 | Jobs 2".
        var single = Regex.Replace(text.Replace("\r", "").Replace("\t", " "), @"[ ]*\n(?:[ ]*\n)*[ ]*", " | ");
        // Leftover runs of two or more whitespace characters shrink to a single space, then the
        // ends are trimmed.
        single = Regex.Replace(single, @"\s{2,}", " ").Trim();
        // A longer result keeps 1023 characters plus one ellipsis, so it stays at exactly 1024.
        return single.Length > 1024 ? single[..1023] + "…" : single;
    }

    internal static string CloudBody(DailyReportSettingsDto s, string toDigits, string text, string lang)
    {
        // Without a template name, the full text goes as a plain text message with its line breaks
        // kept. Otherwise it becomes the template's single body parameter, flattened. The template
        // language is TemplateLang when set, else "ar" for an Arabic report and "en" for anything
        // else.
        object body = string.IsNullOrWhiteSpace(s.TemplateName)
            ? new
            {
                messaging_product = "whatsapp",
                to = toDigits,
                type = "text",
                text = new { preview_url = false, body = text },
            }
            : new
            {
                messaging_product = "whatsapp",
                to = toDigits,
                type = "template",
                template = new
                {
                    name = s.TemplateName,
                    language = new { code = string.IsNullOrWhiteSpace(s.TemplateLang) ? (lang == "ar" ? "ar" : "en") : s.TemplateLang },
                    components = new object[]
                    {
                        new { type = "body", parameters = new object[] { new { type = "text", text = FlattenForTemplate(text) } } },
                    },
                },
            };
        return JsonSerializer.Serialize(body, Web);
    }

    private async Task<DigestSendOutcome> SendCloudAsync(Guid companyId, DailyReportSettingsDto s, string toDigits, string text, string lang, CancellationToken ct)
    {
        // The phone-number id is checked before the token is read, so a company missing both is
        // told about the id first.
        if (string.IsNullOrWhiteSpace(s.PhoneNumberId))
            return DigestSendOutcome.Skipped("Automatic WhatsApp needs the phone-number id (Settings > Workshop > Daily report).");
        var token = _secrets.Read(companyId, "wa-token");
        if (string.IsNullOrEmpty(token))
            return DigestSendOutcome.Skipped("Automatic WhatsApp needs the access token (Settings > Workshop > Daily report).");

        using var request = new HttpRequestMessage(HttpMethod.Post,
            CloudApiRoot + "/" + Uri.EscapeDataString(s.PhoneNumberId) + "/messages")
        { Content = new StringContent(CloudBody(s, toDigits, text, lang), Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The token goes along so PostAsync can blank it out of any response body it quotes.
        return await PostAsync(request, "WhatsApp", token, ct);
    }

    /// <summary>
    /// The number and the text, as given.
    /// </summary>
    internal static string WebhookBody(string toDigits, string text)
        => JsonSerializer.Serialize(new { to = toDigits, text }, Web);

    private async Task<DigestSendOutcome> SendWebhookAsync(Guid companyId, DailyReportSettingsDto s, string toDigits, string text, CancellationToken ct)
    {
        // A blank, relative or malformed address counts as not set up: the result is Skipped and
        // no request is made.
        if (string.IsNullOrWhiteSpace(s.WebhookUrl) || !Uri.TryCreate(s.WebhookUrl, UriKind.Absolute, out var uri))
            return DigestSendOutcome.Skipped("The webhook address is missing (Settings > Workshop > Daily report).");

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        { Content = new StringContent(WebhookBody(toDigits, text), Encoding.UTF8, "application/json") };
        // The webhook token is optional; without one the request goes out with no Authorization
        // header and nothing is masked.
        var token = _secrets.Read(companyId, "webhook-token");
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        return await PostAsync(request, "The webhook", token, ct);
    }

    private async Task<DigestSendOutcome> PostAsync(HttpRequestMessage request, string who, string? secret, CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(request, ct);
            // Any 2xx status counts as delivered, and the body is not read.
            if (response.IsSuccessStatusCode) return DigestSendOutcome.Sent;
            var body = Brief(await ReadBriefAsync(response, secret, ct));
            // The reason reads like "The webhook answered 401 Unauthorized: …", leaving out the
            // body part when the body is empty.
            var reason = response.StatusCode == HttpStatusCode.OK ? who + " refused the message: " + body : who + " answered " + (int)response.StatusCode + " " + response.ReasonPhrase + (body.Length > 0 ? ": " + body : "");
            return DigestSendOutcome.Failed(reason);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return DigestSendOutcome.Failed(who + " did not answer in time.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Daily report: {Who} could not be reached.", who);
            return DigestSendOutcome.Failed(who + " could not be reached: " + Brief(ex.Message));
        }
    }

    private static async Task<string> ReadBriefAsync(HttpResponseMessage response, string? secret, CancellationToken ct)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // The secret is replaced before shortening, so a token cut at the 160-character limit
            // cannot leak in part. A body that cannot be read yields "".
            return Brief(string.IsNullOrEmpty(secret) ? body : body.Replace(secret, "***", StringComparison.Ordinal));
        }
        catch (Exception) { return ""; }
    }

    private static string Brief(string text)
    {
        // Whitespace runs, line breaks included, collapse to one space; null becomes "".
        var one = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        // At most 160 characters plus an ellipsis, for example a 500-character error page becomes
        // 161 characters.
        return one.Length > 160 ? one[..160] + "…" : one;
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
