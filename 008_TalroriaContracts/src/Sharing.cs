/*
 * Records carrying the settings for sending documents by mail and WhatsApp, plus the connection
 * settings for an e-invoicing provider. Each Normalized method returns a copy with text trimmed,
 * codes upper-cased and blank values replaced by defaults, and leaves the original untouched.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

public record WhatsAppApiSettingsDto(
    bool Enabled = false,
    string PhoneNumberId = "",
    string ApiVersion = "v21.0",
    string TemplateName = "",
    string TemplateLanguage = "en",
    bool HasToken = false,
    string? NewToken = null);

public record SharingEventSettingsDto(
    string EventType = "DBS_DAILY",
    bool Enabled = false,
    string EmailTo = "",
    string WhatsAppTo = "",
    string ScheduleCron = "0 21 * * *",
    bool DesktopAssist = true,
    bool ApiEnabled = false);

public record SharingSettingsDto(SmtpSettingsDto? Smtp = null, List<SharingEventSettingsDto>? Events = null, WhatsAppApiSettingsDto? WhatsApp = null, WhatsAppCrmSettingsDto? WhatsAppCrm = null)
{
    public const string SettingKey = "sharing.defaults";
    public const int MaxRecipientsLength = 500;

    /// <summary>
    /// The four built-in events Normalized falls back on when no events are given.
    /// </summary>
    public static SharingSettingsDto Defaults { get; } = new(
        new SmtpSettingsDto(),
        new List<SharingEventSettingsDto>
        {
            new("DBS_DAILY", false, "", "", "0 21 * * *", true, false),
            new("INVOICE_SUBMIT", false, "", "", "", true, false),
            new("STATEMENT_MONTHLY", false, "", "", "0 9 1 * *", true, false),
            new("PAYSLIP_READY", false, "", "", "", true, false)
        },
        new WhatsAppApiSettingsDto());

    public SharingSettingsDto Normalized()
    {
        var smtp = Smtp ?? new SmtpSettingsDto();
        // A null list makes Events?.Count null, and null > 0 is false, so a null or empty list
        // takes the defaults. An event type of " dbs_daily " becomes "DBS_DAILY".
        var events = (Events?.Count > 0 ? Events : Defaults.Events)!.Select(e => e with
        {
            EventType = (e.EventType ?? "").Trim().ToUpperInvariant(),
            EmailTo = (e.EmailTo ?? "").Trim(),
            WhatsAppTo = (e.WhatsAppTo ?? "").Trim(),
            ScheduleCron = (e.ScheduleCron ?? "").Trim()
        }).ToList();
        // The with-copy keeps Enabled, HasToken and NewToken from the input. A blank ApiVersion
        // becomes "v21.0" and a blank TemplateLanguage becomes "en".
        var wa = (WhatsApp ?? new WhatsAppApiSettingsDto()) with
        {
            PhoneNumberId = (WhatsApp?.PhoneNumberId ?? "").Trim(),
            ApiVersion = string.IsNullOrWhiteSpace(WhatsApp?.ApiVersion) ? "v21.0" : WhatsApp!.ApiVersion!.Trim(),
            TemplateName = (WhatsApp?.TemplateName ?? "").Trim(),
            TemplateLanguage = string.IsNullOrWhiteSpace(WhatsApp?.TemplateLanguage) ? "en" : WhatsApp!.TemplateLanguage!.Trim()
        };
        return new SharingSettingsDto(smtp, events, wa, WhatsAppCrm);
    }
}
