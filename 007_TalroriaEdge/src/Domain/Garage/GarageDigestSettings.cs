using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The daily office report, stored as one JSON document under a single
/// company's setting key. While it is enabled, it is sent at the configured
/// time on the chosen days to the people listed on the Settings page.
///
/// The stored shape mirrors the DTO, property for property, so a new
/// field is a new field here and on the contract — never a second copy
/// of the same question.
/// </summary>
public static class GarageDigestSettings
{
    /// <summary>
    /// Together with company_id this key is the upsert's conflict target, so each company holds at
    /// most one report document.
    /// </summary>
    public const string SettingKey = "garage.dailyReport";

    // ---- Channels a line can deliver on ---------------------------------
    // email over our SMTP, whatsappAuto through a provider, whatsappLink as
    // a wa.me hand-off.
    public const string ChannelEmail        = "EMAIL";
    /// <summary>
    /// These strings are persisted inside recipient channel lists, so renaming one makes stored
    /// documents fail validation on their next save.
    /// </summary>
    public const string ChannelWhatsappAuto = "WHATSAPP_AUTO";
    public const string ChannelWhatsappLink = "WHATSAPP_LINK";

    // ---- How automatic WhatsApp is sent ----------------------------------
    public const string ProviderNone    = "NONE";
    /// <summary>
    /// Read coerces any value other than CLOUD or WEBHOOK to NONE, so a renamed constant silently
    /// switches stored documents to NONE.
    /// </summary>
    public const string ProviderCloud   = "CLOUD";
    public const string ProviderWebhook = "WEBHOOK";

    /// <summary>
    /// Validate rejects any recipient channel that is not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Channels =
        [ChannelEmail, ChannelWhatsappAuto, ChannelWhatsappLink];

    // ---- What is stored when nothing has been saved yet ------------------
    // Off, to nobody, but with every section ticked and all seven days on —
    // so the moment an owner adds a line or switches it on, they get the
    // full report rather than an empty one. Cloud destinations are absent
    // until somebody fills them in.
    public static DailyReportSettingsDto Defaults { get; } = new(
        Enabled:          false,
        SendTime:         "21:00",
        Days:             [1, 2, 3, 4, 5, 6, 7],
        Sections:         GarageDailyDigest.SectionKeys.ToList(),
        Recipients:       Array.Empty<DailyReportRecipientDto>(),
        WhatsappProvider: ProviderNone,
        PhoneNumberId:    null,
        TemplateName:     null,
        TemplateLang:     null,
        WebhookUrl:       null);

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively, so the stored
    /// JSON keys follow that casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ---- Read -----------------------------------------------------------

    public static async Task<DailyReportSettingsDto> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // Soft-deleted rows are ignored, so a deleted setting loads as Defaults.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = SettingKey }, tx, cancellationToken: ct));

        // A missing row and a blank value both fall back to Defaults.
        if (string.IsNullOrWhiteSpace(raw)) return Defaults;

        try
        {
            // A stored JSON null deserialises to null, which Read turns into Defaults.
            return Read(JsonSerializer.Deserialize<DailyReportSettingsDto>(raw, Json));
        }
        catch (JsonException)
        {
            // A corrupt row must never take the page or the job down.
            return Defaults;
        }
    }

    // ---- Write ----------------------------------------------------------

    public static async Task SaveAsync(
        NpgsqlConnection conn, Guid companyId, Guid? userId, DailyReportSettingsDto settings, CancellationToken ct)
    {
        // This runs without a transaction, and the upsert clears is_deleted, so saving revives a
        // soft-deleted row instead of inserting a second one.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """,
            new
            {
                C = companyId,
                K = SettingKey,
                V = JsonSerializer.Serialize(settings, Json),
                U = userId
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// Read-time preparation: drop whatever a hand-edited or older document
    /// holds that is not a valid value, coerce an unknown WhatsApp provider
    /// to none (so an old document can never strand itself unreadable), mint
    /// an id for any recipient that somehow lost theirs. Never throws —
    /// LoadAsync promises a settings page can always render something.
    /// Mirrors <see cref="Validate"/> cleaning rather than checking: a save
    /// has already been vetted, a load may not have been.
    /// </summary>
    public static DailyReportSettingsDto Read(DailyReportSettingsDto? s)
    {
        // A null document can come from a stored JSON null.
        if (s is null) return Defaults;

        // Out-of-range values are dropped, then the rest are deduplicated and sorted; for example
        // [7, 0, 3, 3] becomes [3, 7]. An enabled report may end up with no days here.
        var days = (s.Days ?? Array.Empty<int>())
            .Where(d => d is >= 1 and <= 7).Distinct().OrderBy(d => d).ToList();

        // Unknown sections are dropped, and the first occurrence of each known key keeps its
        // place.
        var sections = (s.Sections ?? Array.Empty<string>())
            .Where(GarageDailyDigest.SectionKeys.Contains).Distinct().ToList();

        // TimePattern is declared lower in the class, but this only runs after all static fields
        // are initialised.
        var sendTime = s.SendTime is not null && TimePattern.IsMatch(s.SendTime)
            ? s.SendTime
            : "21:00";

        // Only blank ids are replaced, and duplicates are left as they are; Validate is the step
        // that makes ids unique.
        var recipients = (s.Recipients ?? Array.Empty<DailyReportRecipientDto>())
            .Select(r => r with { Id = string.IsNullOrWhiteSpace(r.Id) ? Guid.NewGuid().ToString() : r.Id })
            .ToList();

        // Both a missing provider and an unknown one become NONE.
        var provider = s.WhatsappProvider is ProviderCloud or ProviderWebhook
            ? s.WhatsappProvider!
            : ProviderNone;

        return new DailyReportSettingsDto(s.Enabled, sendTime, days, sections, recipients,
            provider, s.PhoneNumberId, s.TemplateName, s.TemplateLang, s.WebhookUrl);
    }

    // ---- Validation (the route runs this before it stores anything) -----

    /// <summary>Most people one report goes to. A leash, not a feature — a
    /// mistyped value here turns into a mail storm if it is left unbounded.</summary>
    public const int MaxRecipients = 10;

    /// <summary>
    /// This requires a two-digit 24-hour time, so "9:00" and "24:00" both fail.
    /// </summary>
    private static readonly Regex TimePattern     = new(@"^([01]\d|2[0-3]):[0-5]\d$", RegexOptions.CultureInvariant);
    /// <summary>
    /// This requires exactly one @ with a dot after it, and rejects spaces, commas, semicolons and
    /// angle brackets, so a field can hold only one address.
    /// </summary>
    private static readonly Regex EmailPattern    = new(@"^[^@\s,;<>]+@[^@\s,;<>]+\.[^@\s,;<>]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only lower-case names are accepted; upper-case input is rejected, not folded.
    /// </summary>
    private static readonly Regex TemplatePattern = new(@"^[a-z0-9_]{1,512}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// This accepts a two-letter language with an optional upper-case region, such as en or en_US.
    /// </summary>
    private static readonly Regex LangPattern     = new(@"^[a-z]{2}(_[A-Z]{2})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the cleaned settings, or the code and message for the first
    /// invalid value. Cleaning is the validator's second job: every stored
    /// value is trimmed here, so loading is plain reading.
    /// </summary>
    public static (DailyReportSettingsDto? Clean, string? Error, string? Code) Validate(DailyReportSettingsDto input, string dialCode)
    {
        if (input is null) return (null, "SETTINGS_REQUIRED", "The settings are missing.");

        if (!TimePattern.IsMatch(input.SendTime ?? ""))
            return (null, "TIME_INVALID", "The send time must be written HH:mm (for example 21:00).");

        // Duplicates are removed before the range check, so [3, 3] is stored as [3].
        var days = (input.Days ?? Array.Empty<int>()).Distinct().OrderBy(d => d).ToList();
        if (days.Any(d => d is < 1 or > 7))
            return (null, "DAYS_INVALID", "Days are 1 (Monday) to 7 (Sunday).");

        // A disabled report may be saved with no days.
        if (input.Enabled && days.Count == 0)
            return (null, "DAYS_REQUIRED", "Pick at least one day, or switch the daily report off.");

        var sections = (input.Sections ?? Array.Empty<string>()).Distinct().ToList();
        if (sections.Any(s => !GarageDailyDigest.SectionKeys.Contains(s)))
            return (null, "SECTION_INVALID", "Unknown report section.");

        var recipients = input.Recipients ?? Array.Empty<DailyReportRecipientDto>();
        // This limit counts the recipient rows as submitted.
        if (recipients.Count > MaxRecipients)
            return (null, "TOO_MANY_RECIPIENTS", $"At most {MaxRecipients} people can receive the report.");

        // Cloud sending settings, each checked on its own so the Settings
        // page can name the matching problem.
        var provider = input.WhatsappProvider ?? ProviderNone;
        // A null provider is treated as NONE.
        if (provider is not (ProviderNone or ProviderCloud or ProviderWebhook))
            return (null, "PROVIDER_INVALID", "Unknown WhatsApp provider.");

        var phoneNumberId = Clean(input.PhoneNumberId);
        // When set, the id must be 5 to 30 digits; a blank value becomes null and passes.
        if (phoneNumberId is not null && !Regex.IsMatch(phoneNumberId, @"^\d{5,30}$"))
            return (null, "PHONE_NUMBER_ID_INVALID", "The phone-number id is digits only (from your WhatsApp Business account).");

        var templateName = Clean(input.TemplateName);
        if (templateName is not null && !TemplatePattern.IsMatch(templateName))
            return (null, "TEMPLATE_INVALID", "The template name is lower-case letters, digits and underscores.");

        var templateLang = Clean(input.TemplateLang);
        if (templateLang is not null && !LangPattern.IsMatch(templateLang))
            return (null, "TEMPLATE_LANG_INVALID", "The template language looks like en, ar or en_US.");

        var webhookUrl = Clean(input.WebhookUrl);
        if (webhookUrl is not null &&
            (!Uri.TryCreate(webhookUrl, UriKind.Absolute, out var webhookUri) ||
             (webhookUri.Scheme != Uri.UriSchemeHttp && webhookUri.Scheme != Uri.UriSchemeHttps) ||
             webhookUrl.Length > 500))
            return (null, "WEBHOOK_URL_INVALID", "The webhook address must be a full http:// or https:// address.");

        // Automatic WhatsApp over a provider needs that provider's address.
        if (provider == ProviderCloud && input.Enabled &&
            recipients.Any(r => (r.Channels ?? Array.Empty<string>()).Contains(ChannelWhatsappAuto)) &&
            phoneNumberId is null)
            return (null, "PHONE_NUMBER_ID_REQUIRED", "Automatic WhatsApp through the Business Cloud API needs the phone-number id.");

        if (provider == ProviderWebhook && input.Enabled &&
            recipients.Any(r => (r.Channels ?? Array.Empty<string>()).Contains(ChannelWhatsappAuto)) &&
            webhookUrl is null)
            return (null, "WEBHOOK_URL_REQUIRED", "Automatic WhatsApp through a webhook needs the webhook address.");

        var cleaned = new List<DailyReportRecipientDto>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in recipients)
        {
            var name = (r.Name ?? "").Trim();
            // The name is checked after trimming, so a name of only spaces is rejected.
            if (name.Length is > 80 or 0)
                return (null, "RECIPIENT_NAME_INVALID", "Each person needs a name (up to 80 characters).");

            var email = Clean(r.Email);
            if (email is not null && (email.Length > 200 || !EmailPattern.IsMatch(email)))
                return (null, "EMAIL_INVALID", $"'{email}' is not a valid e-mail address.");

            // An unknown or missing language quietly becomes "en" rather than raising an error.
            var lang = r.Lang is "en" or "ar" or "both" ? r.Lang! : "en";

            var channels = (r.Channels ?? Array.Empty<string>()).Distinct().ToList();
            if (channels.Any(c => !Channels.Contains(c)))
                return (null, "CHANNEL_INVALID", "Unknown channel.");

            // Normalise at save time so the job can send without re-parsing
            // the number every time.
            string? whatsapp = null;
            var rawWhatsapp = Clean(r.Whatsapp);
            if (rawWhatsapp is not null)
            {
                // A null result from GaragePhone.ToWhatsApp rejects the whole save, and a number
                // that passes is stored with a leading "+".
                var digits = GaragePhone.ToWhatsApp(rawWhatsapp, dialCode);
                if (digits is null)
                    return (null, "WHATSAPP_INVALID", $"'{rawWhatsapp}' is not a phone number WhatsApp can use. Write it with the country code.");
                whatsapp = "+" + digits;
            }

            if (channels.Contains(ChannelEmail) && email is null)
                return (null, "EMAIL_REQUIRED", $"{name}: add an e-mail address, or untick E-mail.");

            if ((channels.Contains(ChannelWhatsappAuto) ||
                 channels.Contains(ChannelWhatsappLink)) && whatsapp is null)
                return (null, "WHATSAPP_REQUIRED", $"{name}: add a WhatsApp number, or untick WhatsApp.");

            // Ids must be unique within the list; a repeat gets a fresh one
            // so two rows can never collide on one identity.
            var id = string.IsNullOrWhiteSpace(r.Id) || !Guid.TryParse(r.Id, out var g)
                ? Guid.NewGuid().ToString()
                : g.ToString();
            // The set ignores case, but ids are already in normalised form by this point.
            if (!seen.Add(id)) id = Guid.NewGuid().ToString();

            cleaned.Add(new DailyReportRecipientDto(id, name, email, whatsapp, lang, channels, r.ShowAmounts));
        }

        // SendTime is stored exactly as it was matched; the anchored pattern leaves no room for
        // surrounding whitespace.
        return (new DailyReportSettingsDto(input.Enabled, input.SendTime!, days, sections, cleaned,
                    provider, phoneNumberId, templateName, templateLang, webhookUrl),
                null, null);
    }

    /// <summary>
    /// Blank optional fields are stored as null rather than "", which is why the checks above test
    /// only for null.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Garage days are Monday-first (1..7), not .NET's Sunday-first.</summary>
    public static int IsoDay(DateOnly d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// <summary>The configured send time, or 21:00 when it cannot be read.</summary>
    public static TimeOnly SendTimeOf(DailyReportSettingsDto s) =>
        TimeOnly.TryParseExact(s.SendTime, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t) ? t : new TimeOnly(21, 0);
}
