/*
 * Holds SMTP sender settings plus per-event sharing rules, with a four-event default set and a
 * Normalized pass that fills gaps and tidies the text.
 */
namespace Talroria.Contracts;

/// <summary>
/// Settings key: <c>sharing.defaults</c>.
/// </summary>
public record SharingSettingsDto(
    SmtpSettingsDto? Smtp = null,
    List<SharingEventSettingsDto>? Events = null)
{
    public const string SettingKey = "sharing.defaults";
    public const int MaxRecipientsLength = 500;

    /// <summary>
    /// All four default events start disabled, and only DBS_DAILY and STATEMENT_MONTHLY carry a
    /// schedule.
    /// </summary>
    public static SharingSettingsDto Defaults { get; } = new(
        Smtp: new SmtpSettingsDto(Port: 587, EnableSsl: true),
        Events:
        [
            new SharingEventSettingsDto("DBS_DAILY", false, "", "", "0 21 * * *"),
            new SharingEventSettingsDto("INVOICE_SUBMIT", false, "", "", ""),
            new SharingEventSettingsDto("STATEMENT_MONTHLY", false, "", "", "0 9 1 * *"),
            new SharingEventSettingsDto("PAYSLIP_READY", false, "", "", "")
        ]);

    /// <summary>
    /// A null Smtp becomes a default SmtpSettingsDto, and a null or empty Events list falls back to
    /// Defaults.Events. Each event's strings are trimmed with null turned into empty, and EventType
    /// is uppercased, so " dbs_daily " becomes "DBS_DAILY".
    /// </summary>
    public SharingSettingsDto Normalized() => new(
        Smtp ?? new SmtpSettingsDto(),
        (Events is { Count: > 0 } ? Events : Defaults.Events)!
            .Select(e => e with
            {
                EventType = (e.EventType ?? "").Trim().ToUpperInvariant(),
                EmailTo = (e.EmailTo ?? "").Trim(),
                WhatsAppTo = (e.WhatsAppTo ?? "").Trim(),
                ScheduleCron = (e.ScheduleCron ?? "").Trim()
            }).ToList());
}
